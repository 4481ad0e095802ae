using UnityEngine;

namespace RadioStrike;

/// <summary>
/// Ringing ears after a close blast: starts when the blast's sound would arrive,
/// ducks the rest of the game's audio for a while and fades out again.
/// </summary>
internal static class EarRing
{
    private const float SpeedOfSound = 343f;

    private static bool _pending;
    private static float _due;
    private static float _close;
    private static string _clipName;
    private static GameObject _go;
    private static AudioSource _src;
    private static float _start;
    private static float _duration;
    private static float _peak;
    private static float _duck;
    private static bool _ducking;

    /// <summary>A blast at pos; within range it makes the ears ring, the closer the stronger.</summary>
    public static void At(Vector3 pos, float range, string clipName)
    {
        var head = BoneLib.Player.Head;
        if (head == null || range <= 0f) return;
        var d = Vector3.Distance(head.position, pos);
        // Closeness runs 0 at the edge of range to 1 at the blast; with range 20 and 5 m away it
        // is 0.75.
        var close = Mathf.Clamp01(1f - d / range);
        if (close <= 0.01f) return;
        // A weaker blast doesn't replace a ring that is already due or playing.
        if ((_pending || _src != null) && close <= _close) return;
        _pending = true;
        // Delay is the sound's travel time: 343 m away rings one second later.
        _due = Time.time + d / SpeedOfSound;
        _close = close;
        _clipName = clipName;
    }

    public static void Tick()
    {
        var now = Time.time;
        if (_pending && now >= _due)
        {
            _pending = false;
            Begin();
        }

        if (_src == null) return;
        // Progress through the ring, 0 at start to 1 at the end; at 1 the ring stops and the
        // listener volume is restored.
        var t = (now - _start) / _duration;
        if (t >= 1f)
        {
            Stop();
            return;
        }

        var since = now - _start;
        // Listener volume drops to the duck level over the first 0.35 s, then eases back to 1
        // between 10% and 90% of the duration.
        var listener = since < 0.35f
            ? Mathf.Lerp(1f, _duck, since / 0.35f)
            : Mathf.Lerp(_duck, 1f, Smooth(Mathf.InverseLerp(0.1f, 0.9f, t)));
        AudioListener.volume = listener;
        _ducking = true;

        var fadeIn = Smooth(Mathf.Clamp01(since / 0.6f));
        var level = _peak * fadeIn * (1f - Smooth(Mathf.InverseLerp(0.2f, 1f, t)));
        // The ring itself isn't ducked: make up for the lowered listener volume.
        _src.volume = Mathf.Clamp01(level / Mathf.Max(0.2f, listener)) * Settings.Volume.Value;
    }

    private static void Begin()
    {
        var clip = CustomSounds.Get(_clipName);
        var head = BoneLib.Player.Head;
        if (clip == null || head == null) return;

        // Stop clears the closeness, so it is kept across the call.
        var close = _close;
        Stop();
        _close = close;

        _go = new GameObject("RadioStrike_EarRing");
        _go.transform.SetParent(head, false);
        _src = _go.AddComponent<AudioSource>();
        _src.clip = clip;
        _src.spatialBlend = 0f;
        _src.playOnAwake = false;
        _src.loop = false;
        try { var inHead = BoneLib.Audio.InHead; if (inHead != null) _src.outputAudioMixerGroup = inHead; } catch { }

        _start = Time.time;
        // With closeness 1: peak 0.4, up to 10 s long, game audio ducked to 0.35; near the edge:
        // 0.1, 3.5 s, 0.85.
        _peak = Mathf.Lerp(0.1f, 0.4f, Mathf.Pow(_close, 0.8f));
        _duration = Mathf.Min(clip.length, Mathf.Lerp(3.5f, 10f, _close));
        _duck = Mathf.Lerp(0.85f, 0.35f, _close);
        _src.volume = 0f;
        _src.Play();
        Vignette.Begin(_close, Mathf.Lerp(2f, 6f, _close));
    }

    private static void Stop()
    {
        if (_go != null) Object.Destroy(_go);
        _go = null;
        _src = null;
        _close = 0f;
        // The global listener volume is reset only if this ring changed it.
        if (_ducking)
        {
            AudioListener.volume = 1f;
            _ducking = false;
        }
    }

    public static void Clear()
    {
        _pending = false;
        Stop();
    }

    /// <summary>
    /// Smoothstep: 0 and 1 map to themselves with flat ends; 0.5 stays 0.5.
    /// </summary>
    private static float Smooth(float x) => x * x * (3f - 2f * x);
}
