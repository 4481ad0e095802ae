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
                        float loopVolume, float soundSpeed = SpeedOfSound, bool background = false, bool estimateCaps = true)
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

        /// <summary>
        /// Once a frame: places the proxy where the sound now heard at the head left the path,
        /// fades the loop, muffles it with distance and runs the scheduled clip.
        /// </summary>
        public void Update(float now)
        {
            if (_proxy == null) return;
            var head = BoneLib.Player.Head;
            // Path time now and the earliest emission looked at; with no head there is no delay.
            float hi = now - _release, lo = Mathf.Max(_tMin, hi - MaxLookback);
            Vector3 ear = head != null ? head.position : _path(hi, out _);
            // Emission time te solves now - (te + release) = |path(te) - ear| / c. The left side
            // minus the right falls as te grows (the aircraft is slower than _c), so bisect.
            bool heard = hi >= lo && Lag(lo, hi, ear) >= 0f;
            float te = lo;
            if (heard)
            {
                float a = lo, b = hi;
                for (int i = 0; i < 18; i++)
                {
                    float m = (a + b) * 0.5f;
                    if (Lag(m, hi, ear) >= 0f) a = m; else b = m;
                }
                te = a;
            }
            // Sound from beyond the look-back is still heard, from the oldest point looked at;
            // only the path's start not yet having reached the ear keeps the loop silent.
            else heard = lo > _tMin;
            Vector3 pos = _path(te, out _);
            _proxy.transform.position = pos;
            float dist = Vector3.Distance(pos, ear);

            if (_loop != null)
            {
                float target = heard ? Mathf.Clamp01(_loopVol * VolumeScale * Settings.Volume.Value) : 0f;
                _loop.volume = Mathf.MoveTowards(_loop.volume, target, Time.deltaTime * 0.5f);
            }
            // farther sounds lose their highs, as in BattleAudio
            _lp.cutoffFrequency = Mathf.Clamp(22000f * 30f / Mathf.Max(30f, dist), 500f, 22000f);

            if (_clipSrc == null) return;
            // A later ScheduleClip moves _clipAt past the last start, so this also starts the
            // next clip. A late start skips ahead by the lateness so the peak stays on time.
            if (_clipStarted < _clipAt && now >= _clipAt)
            {
                _clipStarted = now;
                float from = _clipOffset + (now - _clipAt);
                if (from < _clipSrc.clip.length)
                {
                    _clipSrc.volume = 0f;
                    _clipSrc.time   = from;
                    _clipSrc.Play();
                }
            }
            if (_clipStarted < _clipAt) return;
            if (_clipSrc.isPlaying)
            {
                _clipSrc.volume = _clipVol * VolumeScale * Mathf.Clamp01((now - _clipStarted) / _clipFade);
                return;
            }
            // Finished: drop it with any other spent clip source left by earlier ScheduleClip calls.
            foreach (var src in _proxy.GetComponents<AudioSource>())
                if (src != _loop && !src.isPlaying) Object.Destroy(src);
            _clipSrc = null;
        }

        // How long ago the sound sent at path time t reached the ear; negative while still on its way.
        float Lag(float t, float hi, Vector3 ear) => hi - t - Vector3.Distance(_path(t, out _), ear) / _c;

        /// <summary>
        /// Path time of the closest approach to the ear within [from, to], and its distance.
        /// </summary>
        public static float Closest(PathFn path, float from, float to, Vector3 ear, out float dist)
        {
            // Coarse samples, then a search that halves its step around the best one.
            const int Samples = 48;
            float step = (to - from) / Samples, best = from, bestSq = float.MaxValue;
            for (int i = 0; i <= Samples; i++)
            {
                float t = from + step * i, d = (path(t, out _) - ear).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = t; }
            }
            for (int k = 0; k < 14 && step > 0f; k++)
            {
                step *= 0.5f;
                float c = best;
                for (int side = -1; side <= 1; side += 2)
                {
                    float t = c + side * step;
                    if (t < from || t > to) continue;
                    float d = (path(t, out _) - ear).sqrMagnitude;
                    if (d < bestSq) { bestSq = d; best = t; }
                }
            }
            dist = Mathf.Sqrt(bestSq);
            return best;
        }
    }
}
