// Stand-in for UnityEngine (audio: sources, clips, filters, the listener, mixer groups); nothing is heard.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0 || frequency <= 0) throw new ArgumentException("Number of channels and frequency must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            float[] d = data;
            if (d == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            // Samples that run past the clip's end are dropped here, while Unity wraps the write
            // around and puts the rest at the start of the clip.
            Array.Copy(d, 0, _data, at, Math.Min(d.Length, _data.Length - at));
            return true;
        }

        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            float[] d = data;
            if (d == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int at = offsetSamples * channels;
            for (int i = 0; i < d.Length; i++) data[i] = _data[(at + i) % _data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _from, _at, _oneShotEnd = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // The play position: where playback started plus the time since, at the pitch, wrapping when looping.
        private float Elapsed => Math.Max(0f, Time.time - _at) * Math.Abs(pitch) + _from;

        public float time
        {
            get
            {
                if (!_playing || clip == null) return _from;
                float e = Elapsed;
                return loop ? e % clip.length : Math.Min(e, clip.length);
            }
            set { _from = clip == null ? 0f : Math.Clamp(value, 0f, clip.length); _at = Time.time; }
        }

        public bool isPlaying
        {
            get
            {
                if (Time.time < _oneShotEnd) return true;
                if (!_playing || clip == null) return false;
                if (!loop && Elapsed >= clip.length) { _playing = false; _from = 0f; }
                return _playing;
            }
        }

        public void Play() => PlayDelayed(0f);
        public void PlayDelayed(float delay) { if (clip == null) return; _playing = true; _at = Time.time + Math.Max(0f, delay); }
        public void Stop() { _playing = false; _from = 0f; _oneShotEnd = float.NegativeInfinity; }
        public void Pause() { if (_playing) { _from = time; _playing = false; } }
        public void UnPause() { if (!_playing && clip != null) { _playing = true; _at = Time.time; } }

        public void PlayOneShot(AudioClip c, float volumeScale = 1f)
        {
            if (c != null) _oneShotEnd = Math.Max(_oneShotEnd, Time.time + c.length / Math.Max(0.01f, Math.Abs(pitch)));
        }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
