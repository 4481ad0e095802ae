// Stand-in for UnityEngine (particles: ParticleSystem and its modules, curves, gradients); nothing is simulated.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSortMode { None, Distance, OldestInFront, YoungestInFront }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients }

    public class ParticleSystem : Component
    {
        private bool _playing;
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        /// <summary>
        /// particleCount changes only through Emit, Clear and Stop with StopEmittingAndClear in
        /// this stub, and playing adds no particles over time, unlike Unity, where a playing system
        /// emits, ages and removes particles every frame.
        /// </summary>
        public int particleCount { get; private set; }
        public bool isPlaying => _playing;
        public bool isEmitting => _playing && emission.enabled;
        public bool isStopped => !_playing && particleCount == 0;

        public void Play() => Play(true);
        public void Play(bool withChildren) => Each(withChildren, p => p._playing = true);
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
            => Each(withChildren, p => { p._playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.particleCount = 0; });
        public void Clear(bool withChildren = true) => Each(withChildren, p => p.particleCount = 0);
        public void Emit(int count) => particleCount = Math.Min(main.maxParticles, particleCount + Math.Max(0, count));

        private void Each(bool withChildren, Action<ParticleSystem> a)
        {
            if (!withChildren || gameObject == null) { a(this); return; }
            foreach (var p in gameObject.GetComponentsInChildren<ParticleSystem>(true)) a(p);
        }

        // Adding a particle system adds its renderer; it starts playing when it plays on awake.
        internal override void OnAttached()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            _playing = main.playOnAwake && gameObject.activeInHierarchy;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve, curveMin, curveMax;
            public MinMaxCurve(float constant) : this() { constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = this.curve = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = curve = max; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // The value behind a module's ...Multiplier: the constant, the larger of two constants (scaling both), or the curve's multiplier.
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.TwoConstants) { constantMin = constantMax != 0f ? constantMin * value / constantMax : value; constantMax = value; }
                    else if (mode == ParticleSystemCurveMode.Constant) constantMax = value;
                    else curveMultiplier = value;
                }
            }

            public float Evaluate(float time, float lerp = 1f) => mode switch
            {
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerp,
                ParticleSystemCurveMode.Curve => curveMultiplier * (curve?.Evaluate(time) ?? 1f),
                ParticleSystemCurveMode.TwoCurves => curveMultiplier * Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerp),
                _ => constantMax,
            };
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradientMax = gradient; }
            public Color color { get => colorMax; set => colorMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public float duration = 5f;
            public MinMaxCurve startDelay = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public float startDelayMultiplier { get => startDelay.Multiplier; set => startDelay.Multiplier = value; }
            public float startLifetimeMultiplier { get => startLifetime.Multiplier; set => startLifetime.Multiplier = value; }
            public float startSpeedMultiplier { get => startSpeed.Multiplier; set => startSpeed.Multiplier = value; }
            public float startSizeMultiplier { get => startSize.Multiplier; set => startSize.Multiplier = value; }
            public float startRotationMultiplier { get => startRotation.Multiplier; set => startRotation.Multiplier = value; }
            public float gravityModifierMultiplier { get => gravityModifier.Multiplier; set => gravityModifier.Multiplier = value; }
        }

        public class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public float rateOverTimeMultiplier { get => rateOverTime.Multiplier; set => rateOverTime.Multiplier = value; }
        }

        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float angle = 25f, radius = 1f;
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        public class NoiseModule
        {
            public bool enabled, damping = true;
            public MinMaxCurve strength = 1f, scrollSpeed = 0f;
            public float frequency = 0.5f;
        }

        public class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled;
            public MinMaxCurve z = 0f;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { foreach (var k in keys) AddKey(k); }
        public Keyframe[] keys { get => _keys.ToArray(); set { _keys.Clear(); foreach (var k in value) AddKey(k); } }
        public int length => _keys.Count;
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));

        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, s, s), new Keyframe(t1, v1, s, s));
        }

        public int AddKey(Keyframe k)
        {
            int i = _keys.FindIndex(x => x.time >= k.time);
            if (i >= 0 && _keys[i].time == k.time) return -1;
            if (i < 0) i = _keys.Count;
            _keys.Insert(i, k);
            return i;
        }

        // A key added by time and value gets the slope between its neighbours, so the curve runs smoothly through it.
        public int AddKey(float time, float value)
        {
            int i = AddKey(new Keyframe(time, value));
            if (i < 0 || _keys.Count < 2) return i;
            Keyframe a = _keys[Math.Max(0, i - 1)], b = _keys[Math.Min(_keys.Count - 1, i + 1)], k = _keys[i];
            k.inTangent = k.outTangent = (b.value - a.value) / (b.time - a.time);
            _keys[i] = k;
            return i;
        }

        // Hermite between keys with their tangents (linear for Linear, eased for EaseInOut); clamped at the ends.
        public float Evaluate(float t)
        {
            if (_keys.Count == 0) return 0f;
            if (t <= _keys[0].time) return _keys[0].value;
            if (t >= _keys[^1].time) return _keys[^1].value;
            int i = _keys.FindIndex(x => x.time > t);
            Keyframe a = _keys[i - 1], b = _keys[i];
            float d = b.time - a.time, u = (t - a.time) / d, u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * a.value + (u3 - 2 * u2 + u) * d * a.outTangent + (3 * u2 - 2 * u3) * b.value + (u3 - u2) * d * b.inTangent;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        /// <summary>
        /// In this stub colorKeys and alphaKeys can only be replaced through SetKeys, because their
        /// setters are private; Unity's Gradient also lets callers assign both arrays directly
        /// through public setters.
        /// </summary>
        public GradientColorKey[] colorKeys { get; private set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; private set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(Il2CppStructArray<GradientColorKey> colorKeys, Il2CppStructArray<GradientAlphaKey> alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])((GradientColorKey[])colorKeys).Clone();
            this.alphaKeys = (GradientAlphaKey[])((GradientAlphaKey[])alphaKeys).Clone();
            Array.Sort(this.colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(this.alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float t)
        {
            var c = Lerp(colorKeys, k => k.time, t, (a, b, u) => Color.Lerp(a.color, b.color, u));
            c.a = Lerp(alphaKeys, k => k.time, t, (a, b, u) => a.alpha + (b.alpha - a.alpha) * u);
            return c;
        }

        private static R Lerp<K, R>(K[] keys, Func<K, float> time, float t, Func<K, K, float, R> mix)
        {
            if (keys.Length == 0) return mix(default, default, 0f);
            int i = 0;
            while (i < keys.Length && time(keys[i]) < t) i++;
            if (i == 0) return mix(keys[0], keys[0], 0f);
            if (i == keys.Length) return mix(keys[^1], keys[^1], 0f);
            K a = keys[i - 1], b = keys[i];
            return mix(a, b, (t - time(a)) / (time(b) - time(a)));
        }
    }
}
