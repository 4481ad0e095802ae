// Stand-in for UnityEngine.Rendering and UnityEngine.Rendering.Universal (shadows, volumes, post-processing overrides, URP camera data).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum VolumeFrameworkUpdateMode { EveryFrame, ViaScripting, UsePipelineSettings }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();

        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides = false)
        {
            foreach (var c in components) if (c.GetType() == type.SystemType) throw new InvalidOperationException("Component already exists in the volume");
            var comp = (VolumeComponent)Activator.CreateInstance(type.SystemType);
            comp.name = type.SystemType.Name;
            if (overrides) comp.SetAllOverridesTo(true);
            components.Add(comp);
            return comp;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
        public IEnumerable<VolumeParameter> parameters
        {
            get
            {
                foreach (var f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (f.GetValue(this) is VolumeParameter p) yield return p;
            }
        }

        public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        private T _value;
        public VolumeParameter(T value, bool overrideState = false) { _value = value; this.overrideState = overrideState; }
        public virtual T value { get => _value; set => _value = value; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector2Parameter : VolumeParameter<Vector2> { public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { } }
    public class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { } }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, min, max); }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ChannelMixer : VolumeComponent
    {
        public ClampedFloatParameter redOutRedIn = new(100f, -200f, 200f), redOutGreenIn = new(0f, -200f, 200f), redOutBlueIn = new(0f, -200f, 200f);
        public ClampedFloatParameter greenOutRedIn = new(0f, -200f, 200f), greenOutGreenIn = new(100f, -200f, 200f), greenOutBlueIn = new(0f, -200f, 200f);
        public ClampedFloatParameter blueOutRedIn = new(0f, -200f, 200f), blueOutGreenIn = new(0f, -200f, 200f), blueOutBlueIn = new(100f, -200f, 200f);
    }

    public class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new(0f);
        public ClampedFloatParameter contrast = new(0f, -100f, 100f), hueShift = new(0f, -180f, 180f), saturation = new(0f, -100f, 100f);
        public ColorParameter colorFilter = new(Color.white);
    }

    public class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new(new Vector4(1f, 1f, 1f, 0f)), gamma = new(new Vector4(1f, 1f, 1f, 0f)), gain = new(new Vector4(1f, 1f, 1f, 0f));
    }

    public class FilmGrain : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, 0f, 1f), response = new(0.8f, 0f, 1f);
    }

    public class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f, -1f, 1f), scale = new(1f, 0.01f, 5f);
    }

    public class Vignette : VolumeComponent
    {
        public ColorParameter color = new(Color.black);
        public Vector2Parameter center = new(new Vector2(0.5f, 0.5f));
        public ClampedFloatParameter intensity = new(0f, 0f, 1f), smoothness = new(0.2f, 0.01f, 1f);
        public BoolParameter rounded = new(false);
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool renderPostProcessing { get; set; }
        public VolumeFrameworkUpdateMode volumeFrameworkUpdateModeOption { get; set; } = VolumeFrameworkUpdateMode.UsePipelineSettings;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
            => camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        public static VolumeFrameworkUpdateMode GetVolumeFrameworkUpdateMode(this Camera camera) => camera.GetUniversalAdditionalCameraData().volumeFrameworkUpdateModeOption;
        public static void SetVolumeFrameworkUpdateMode(this Camera camera, VolumeFrameworkUpdateMode mode) => camera.GetUniversalAdditionalCameraData().volumeFrameworkUpdateModeOption = mode;
        /// <summary>
        /// This stub leaves the body empty, so calling it changes nothing. In URP it makes the
        /// volume system recompute the camera's volume stack, which matters when the camera's
        /// update mode is ViaScripting.
        /// </summary>
        public static void UpdateVolumeStack(this Camera camera) { }
    }
}
