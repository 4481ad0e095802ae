// Stand-in for UnityEngine: Input and KeyCode, UnityEngine.InputSystem (keyboard, gamepads) and UnityEngine.SceneManagement.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, RightShift = 303, LeftShift, RightControl, LeftControl
    }

    // Keys hold what the host sets; a press or release counts as this frame's edge in the next Engine.Frame.
    public static class Input
    {
        private static readonly Dictionary<KeyCode, (bool held, int down, int up)> Keys = new();

        public static void SetKey(KeyCode key, bool down)
        {
            Keys.TryGetValue(key, out var k);
            if (down == k.held) return;
            Keys[key] = down ? (true, Time.frameCount + 1, k.up) : (false, k.down, Time.frameCount + 1);
        }

        public static bool GetKey(KeyCode key) => Keys.TryGetValue(key, out var k) && k.held;
        public static bool GetKeyDown(KeyCode key) => Keys.TryGetValue(key, out var k) && k.down == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => Keys.TryGetValue(key, out var k) && k.up == Time.frameCount;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        /// <summary>
        /// This always gives a scene named "Level", while Unity returns whichever scene is actually
        /// active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Level" };
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public ReadOnlyArray(IEnumerable<T> items) { _items = new List<T>(items).ToArray(); }
        public int Count => _items?.Length ?? 0;
        public T this[int i] => _items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem
{
    using Il2CppInterop.Runtime.InteropTypes;
    using UnityEngine.InputSystem.Utilities;

    public class InputSettings
    {
        public ReadOnlyArray<string> supportedDevices { get; set; } = new ReadOnlyArray<string>(Array.Empty<string>());
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; set; } = new InputSettings();
    }

    // A button: pressed while the host holds it; wasPressedThisFrame in the frame after the press (see Input.SetKey).
    public class ButtonControl
    {
        private bool _held;
        private int _down;
        public virtual bool isPressed => _held;
        public virtual bool wasPressedThisFrame => _held && _down == Time.frameCount;
        public float value { get; set; }
        public float ReadValue() => isPressed ? 1f : value;
        public void Set(bool down) { if (down && !_held) _down = Time.frameCount + 1; _held = down; }
    }

    public class KeyControl : ButtonControl
    {
        public KeyCode keyCode { get; }
        public KeyControl(KeyCode key) { keyCode = key; }
        public override bool isPressed => Input.GetKey(keyCode);
        public override bool wasPressedThisFrame => Input.GetKeyDown(keyCode);
    }

    public class StickControl
    {
        public Vector2 value { get; set; }
        public Vector2 ReadValue() => value;
    }

    public class InputDevice : Il2CppObjectBase
    {
        public int deviceId { get; set; }
        public string displayName { get; set; }
        public string layout { get; set; } = "Gamepad";
        public bool added { get; set; } = true;
    }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// Here a keyboard is always present unless the host sets current to null, while in Unity's
        /// Input System current is null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard { displayName = "Keyboard", layout = "Keyboard" };
        public KeyControl nKey { get; } = new KeyControl(KeyCode.N);
    }

    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> Pads = new();
        /// <summary>
        /// This lists just the pads the host has passed to Add, while Unity's Gamepad.all lists the
        /// gamepads connected to the system.
        /// </summary>
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(Pads);
        public static void Add(Gamepad pad) => Pads.Add(pad);
        public static void Remove(Gamepad pad) => Pads.Remove(pad);
        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public ButtonControl leftTrigger { get; } = new ButtonControl();
        public ButtonControl rightTrigger { get; } = new ButtonControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl();
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl buttonWest { get; } = new ButtonControl();
        public ButtonControl buttonNorth { get; } = new ButtonControl();
        public ButtonControl leftShoulder { get; } = new ButtonControl();
        public ButtonControl rightShoulder { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
        public ButtonControl selectButton { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad { }

    public class DualSenseGamepadHID : DualShockGamepad { }
}
