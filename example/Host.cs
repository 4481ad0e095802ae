// The host program's part: what the loader and the game do for the mod. It starts Main, loads a
// level with the player rig, runs frames and the physics step, and carries out typed commands.
using System;
using System.Globalization;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;

namespace RadioStrike.Example
{
    public static class Host
    {
        /// <summary>
        /// Two clocks: rendered frames run at 90 Hz and physics steps at 50 Hz, so one physics step
        /// falls on about every 1.8 frames.
        /// </summary>
        public const float FrameDt = 1f / 90f, FixedDt = 1f / 50f;
        public static Main Mod { get; private set; }
        public static Gun Gun { get; private set; }
        /// <summary>
        /// Frame time that no physics step has used up yet. It carries over between Run calls, so
        /// short runs still add up to the right number of fixed steps.
        /// </summary>
        private static float _fixedDue;

        public static void Start()
        {
            // A second Start does nothing, so Main is never registered or initialised twice.
            if (Mod != null) return;
            // The order matters: BoneLib and LabFusion are registered, then Main is registered and
            // initialised, and the level loads last. This way the mod's level-loaded handlers are
            // in place before the hook fires.
            MelonBase.Register(new BoneLibMod(), "BoneLib", "3.0.0");
            MelonBase.Register(new LabFusion.FusionMod(), "LabFusion", "1.0.0");
            Mod = MelonBase.Register(new Main(), "RadioStrike", "1.0.0");
            Mod.OnInitializeMelon();
            LoadLevel();
        }

        // A floor, the shelter at x = 20 (roof and walls, door gap towards the origin), one NPC
        // body at (0, 0, 40) and the player rig at the origin.
        public static void LoadLevel()
        {
            // Loading is cleared before RaiseLevelLoaded, so handlers see a finished level.
            HelperMethods.Loading = true;
            Player.BuildRig();
            Box("Shelter Roof", new Vector3(20f, 3f, 0f), new Vector3(4f, 0.2f, 4f));
            Box("Shelter Wall East", new Vector3(22f, 1.5f, 0f), new Vector3(0.2f, 3f, 4f));
            Box("Shelter Wall North", new Vector3(20f, 1.5f, 2f), new Vector3(4f, 3f, 0.2f));
            Box("Shelter Wall South", new Vector3(20f, 1.5f, -2f), new Vector3(4f, 3f, 0.2f));
            // The west wall comes in two 1.5 m pieces centred at z = ±1.25. Each spans 0.5 to 2.0
            // from the centre line, which leaves a 1 m door gap from z = -0.5 to 0.5.
            Box("Shelter Wall West", new Vector3(18f, 1.5f, 1.25f), new Vector3(0.2f, 3f, 1.5f));
            Box("Shelter Wall West", new Vector3(18f, 1.5f, -1.25f), new Vector3(0.2f, 3f, 1.5f));
            var npc = new GameObject("NPC");
            npc.transform.position = new Vector3(0f, 0f, 40f);
            npc.AddComponent<AIBrain>();
            var puppet = npc.AddComponent<PuppetMaster>();
            var body = new GameObject("NPC Body");
            body.transform.SetParent(npc.transform, false);
            // With its centre at 0.9 and a height of 1.8, the capsule runs from the feet at y = 0
            // to 1.8 m.
            var col = body.AddComponent<CapsuleCollider>();
            col.center = new Vector3(0f, 0.9f, 0f);
            col.height = 1.8f;
            col.radius = 0.3f;
            // The broadcaster is tied to the PuppetMaster on the NPC root, so hits on the body
            // collider reach that puppet.
            var muscle = body.AddComponent<MuscleCollisionBroadcaster>();
            muscle.puppetMaster = puppet;
            body.AddComponent<SkinnedMeshRenderer>();
            Gun = new GameObject("Gun").AddComponent<Gun>();
            // The gun's own transform is its fire point, so the fire command only has to move the
            // gun to the hand.
            Gun.firePointTransform = Gun.transform;
            HelperMethods.Loading = false;
            Hooking.RaiseLevelLoaded(new LevelInfo("Test Level"));
        }

        private static void Box(string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        public static void ReloadLevel()
        {
            // The unload hook fires first, then the engine is reset, then the level is rebuilt and
            // the load hook fires.
            Hooking.RaiseLevelUnloaded();
            Engine.Reset(true);
            LoadLevel();
        }

        public static void Run(float seconds)
        {
            // The frame count is seconds / FrameDt, rounded and at least 1. For example, 1 s gives
            // 90 frames and 0 s gives 1 frame.
            for (int i = 0, n = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameDt)); i < n; i++)
            {
                Engine.Frame(FrameDt);
                // Each frame adds 1/90 s to the accumulator, and a fixed step runs each time it
                // reaches 1/50 s. Over 90 frames that makes 50 steps, and the remainder stays for
                // the next frame.
                for (_fixedDue += FrameDt; _fixedDue >= FixedDt; _fixedDue -= FixedDt)
                    Engine.FixedStep(FixedDt, Mod.OnFixedUpdate);
                // The loopback network is pumped after physics and before the mod's per-frame
                // update.
                LoopbackLayer.Update();
                Mod.OnUpdate();
            }
        }

        // Points a controller where the head looks: at what the gaze hits, or 100 m out.
        private static void PointHand(BaseController c)
        {
            Transform head = Player.Head;
            // The gaze ray reaches 2000 m. On a miss, the hand aims at a point 100 m along the
            // gaze.
            Vector3 at = Physics.Raycast(head.position, head.forward, out RaycastHit hit, 2000f)
                ? hit.point : head.position + head.forward * 100f;
            Vector3 dir = at - c.transform.position;
            // A controller already at the target would give LookRotation a zero vector, so its
            // rotation is left as it is.
            if (dir.sqrMagnitude > 0.0001f) c.transform.rotation = Quaternion.LookRotation(dir);
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on any system locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // One command line; false when it asks to quit.
        public static bool Exec(string line)
        {
            string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            // rest is the trimmed text after the command word, with inner spaces kept. For
            // example, "press Radio/Call A-10" gives "Radio/Call A-10".
            string rest = line.Trim().Substring(a[0].Length).Trim();
            try
            {
                switch (a[0])
                {
                    case "quit": return false;
                    case "menu": Console.Write(Page.Root.Tree()); break;
                    case "press":
                        if (rest.Length == 0) { Console.WriteLine("usage: press <page/.../element>"); break; }
                        Page.Press(rest);
                        break;
                    case "set":
                    {
                        // The last space splits the path from the value, so the path itself may
                        // contain spaces. For example, "set Radio/Max Range 300" gives path
                        // "Radio/Max Range" and value "300". With no space, cut is -1 and the
                        // usage text is printed.
                        int cut = rest.LastIndexOf(' ');
                        if (cut <= 0) { Console.WriteLine("usage: set <page/.../element> <value>"); break; }
                        Page.Set(rest.Substring(0, cut), rest.Substring(cut + 1));
                        Console.WriteLine(Page.FindPath(rest.Substring(0, cut)));
                        break;
                    }
                    // With no argument, run advances one second.
                    case "run": Run(a.Length > 1 ? F(a[1]) : 1f); break;
                    case "scene":
                        // The live objects are copied first, then matched by name, ignoring case.
                        // An empty filter matches every object.
                        foreach (var go in GameObject.Live.ToArray())
                            if (go != null && go.name.Contains(rest, StringComparison.OrdinalIgnoreCase))
                                Console.WriteLine(go.name + (go.activeInHierarchy ? "" : " (inactive)") + " " + go.transform.position.ToString("F1"));
                        break;
                    case "head":
                    {
                        Transform root = Player.RigManager.transform, head = Player.Head;
                        var to = new Vector3(F(a[1]), F(a[2]), F(a[3]));
                        // The whole rig is shifted by the difference, so the head ends up exactly
                        // at the given point.
                        root.position += to - head.position;
                        // The fourth number is the yaw and the fifth the pitch; either one
                        // defaults to 0 when left out.
                        head.rotation = Quaternion.Euler(a.Length > 5 ? F(a[5]) : 0f, a.Length > 4 ? F(a[4]) : 0f, 0f);
                        PointHand(Player.LeftController);
                        PointHand(Player.RightController);
                        break;
                    }
                    case "hand":
                    {
                        var c = a[1] == "left" ? Player.LeftController : Player.RightController;
                        // The three numbers are an offset in the head's local space, so "0 -0.3
                        // 0.4" puts the hand in front of and below the eyes.
                        c.transform.position = Player.Head.TransformPoint(new Vector3(F(a[2]), F(a[3]), F(a[4])));
                        PointHand(c);
                        break;
                    }
                    case "button":
                    {
                        var c = a[1] == "left" ? Player.LeftController : Player.RightController;
                        float v = F(a[3]);
                        switch (a[2])
                        {
                            case "trigger": c.Trigger = v; break;
                            case "grip": c.Grip = v; break;
                            // On/off buttons count as pressed when the value is above 0.5.
                            case "a": c.A = v > 0.5f; break;
                            case "b": c.B = v > 0.5f; break;
                            case "menu": c.Menu = v > 0.5f; break;
                            // The x and y buttons each set one stick axis and keep the other.
                            case "x": c.Stick = new Vector2(v, c.Stick.y); break;
                            case "y": c.Stick = new Vector2(c.Stick.x, v); break;
                            default: Console.WriteLine("buttons: trigger grip a b menu x y"); break;
                        }
                        break;
                    }
                    case "key":
                        // Key names are parsed ignoring case. The key goes up only when the third
                        // word is "up"; otherwise it is held down.
                        Input.SetKey(Enum.Parse<KeyCode>(a[1], true), a.Length < 3 || a[2] != "up");
                        break;
                    case "fire":
                    {
                        Transform hand = Player.RightController.transform;
                        // The gun is moved to the right hand's pose before the post-fire hook, so
                        // handlers read where the shot came from.
                        Gun.transform.SetPositionAndRotation(hand.position, hand.rotation);
                        Hooking.RaisePostFireGun(Gun);
                        break;
                    }
                    case "level": ReloadLevel(); break;
                    case "lobby":
                        if (a.Length > 2 && a[1] == "host") LoopbackLayer.Host(int.Parse(a[2]));
                        else if (a.Length > 2 && a[1] == "join") LoopbackLayer.Join(int.Parse(a[2]));
                        else if (a.Length > 1 && a[1] == "leave") LoopbackLayer.Leave();
                        else Console.WriteLine("usage: lobby host <port> | lobby join <port> | lobby leave");
                        break;
                    default:
                        Console.WriteLine("commands: menu, press, set, run, scene, head, hand, button, key, fire, lobby, level, quit");
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                Console.WriteLine("error: " + e.Message);
            }
            // Returning true tells the reader loop to take the next line.
            return true;
        }
    }
}
