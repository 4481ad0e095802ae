using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// A sound source that travels with an aircraft along its predicted path: one per
    /// airframe, with an engine loop and an optional scheduled clip.
    /// </summary>
    internal sealed class AirSound
    {
        public const float SpeedOfSound = 343f;

        public delegate Vector3 PathFn(float t, out Vector3 vel);

        readonly PathFn _path;
        readonly float _tMin;
        readonly float _release;
        readonly GameObject _proxy;
        readonly AudioSource _loop;
        readonly AudioLowPassFilter _lp;
        readonly float _loopVol;
        readonly float _c;
        readonly bool _background;
        AudioSource _clipSrc;
        float _clipOffset;
        float _clipVol;
        float _clipFade = 0.08f;
        public float MaxLookback = 30f;
        public float VolumeScale = 1f;
        float _clipAt = float.MaxValue;
        float _clipStarted = -1f;

        /// <param name="path">Predicted path: position and velocity on global time.</param>
        /// <param name="tMin">Global time at which the path starts; the source is placed there.</param>
        /// <param name="release">Release time in seconds.</param>
        public AirSound(PathFn path, float tMin, float release, AudioClip loop,
                        float loopVolume, float soundSpeed = 343f, bool background = false, bool estimateCaps = true)
        {
            _background = background;

            // Clamped to at least 50 m/s so that delays computed from it stay bounded.
            _c       = Mathf.Max(50f, soundSpeed);
            _path    = path;
            _tMin    = tMin;
            _release = release;
            _loopVol = loopVolume;

            _proxy = new GameObject("RadioStrike_AirSound");
            // Placed at the path's start so the first frame does not play from the origin.
            _proxy.transform.position = path(tMin, out _);

            if (loop != null)
            {
                _loop = _proxy.AddComponent<AudioSource>();
                Setup(_loop, loop, 50f);
                _loop.loop   = true;
                _loop.volume = 0f;                 // starts silent
                // Each aircraft starts the loop at its own random point in the cycle.
                _loop.time = Random.value * loop.length * 0.9f;
                _loop.Play();
            }

            // Per-aircraft low-pass filter.
            _lp = _proxy.AddComponent<AudioLowPassFilter>();
            // 22 kHz leaves the filter effectively open to begin with.
            _lp.cutoffFrequency = 22000f;
        }

        void Setup(AudioSource src, AudioClip clip, float minDist)
        {
            if (_background)
            {
                // Background sources take the shared battle settings, including the low priority,
                // instead of the foreground setup below.
                BattleAudio.Setup(src, clip, minDist);
                return;
            }
            src.clip             = clip;
            src.playOnAwake      = false;
            // Priority 0 is the highest, so the engine keeps this voice when voices run short.
            src.priority         = 0;
            src.spatialBlend     = 1f;
            src.rolloffMode      = AudioRolloffMode.Logarithmic;
            src.minDistance      = minDist;
            src.maxDistance      = 5000f;
            // Doppler is turned off so that motion of the proxy causes no pitch shift.
            src.dopplerLevel     = 0f;
            src.spread           = 50f;
            // Route through the game's gunshot mixer group.
            try
            {
                // If the mixer group is unavailable or throws, the source keeps the default
                // output.
                var gun = BoneLib.Audio.Gunshot;
                if (gun != null) src.outputAudioMixerGroup = gun;
            }
            catch { }
        }

        public void ScheduleClip(AudioClip clip, float playAt, float offset, float volume,
                                 float fadeIn = 0.08f)
        {
            // The fade is saved even when the call then returns early; it never drops below 20 ms.
            _clipFade = Mathf.Max(0.02f, fadeIn);
            if (clip == null || _proxy == null) return;
            _clipSrc = _proxy.AddComponent<AudioSource>();
            Setup(_clipSrc, clip, 160f);
            // A priority set earlier is reapplied here, since this source is created after that
            // setting.
            if (_prio >= 0) _clipSrc.priority = _prio;
            _clipAt     = playAt;
            // Clamping to 0.1 s before the end leaves some clip to play; with a clip shorter than
            // 0.1 s the upper bound is negative.
            _clipOffset = Mathf.Clamp(offset, 0f, clip.length - 0.1f);
            _clipVol    = volume;
        }

        /// <summary>Audio priority for the loop and the scheduled clip.</summary>
        public int Priority { set {
            _prio = value;
            if (_loop    != null) _loop.priority    = value;
            if (_clipSrc != null) _clipSrc.priority = value;
        } }
        /// <summary>
        /// -1 means unset, which keeps the priority that Setup gave.
        /// </summary>
        private int _prio = -1;

        /// <summary>The moving source's transform, so effects can be parented to it.</summary>
        public Transform Source => _proxy != null ? _proxy.transform : null;

        /// <summary>Destroys the source after the given delay.</summary>
        public void Release(float after)
        {
            if (_proxy != null) Object.Destroy(_proxy, after);
        }

        public void Kill() { if (_proxy != null) Object.Destroy(_proxy); }

        public void Update(float now) => throw new System.NotImplementedException("issue 10");

        public static float Closest(PathFn path, float from, float to, Vector3 ear, out float dist) => throw new System.NotImplementedException("issue 10");
    }
}
