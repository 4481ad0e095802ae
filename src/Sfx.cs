/*
 * Synthesises every sound effect at runtime, caches the clips and plays them through AudioSources.
 * Public entry points either return a clip built lazily through Get, or create an AudioSource and
 * configure it with Setup, which applies the user volume, 3D logarithmic rolloff and the BoneLib
 * gunshot mixer group. Each builder fills a float buffer with filtered noise and phase-accumulated
 * tones, then ToClip peak-normalizes it and uploads it as a mono clip. Every builder and the
 * explosion-variant pick draw from the one shared Rng, so the exact samples depend on the order in
 * which clips are first built. Setup resets Doppler to zero, so callers that want Doppler must set
 * it after calling Setup.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;

namespace RadioStrike;

// Procedural one-shot sounds. No audio assets are shipped: every effect below is synthesised
// sample by sample into an AudioClip at first use and cached.
internal static class Sfx
{
    /// <summary>
    /// Sample rate for every buffer and clip. Buf, S and all the phase increments convert seconds
    /// and hertz with this value.
    /// </summary>
    private const int Rate = 44100;
    /// <summary>
    /// Fixed seed, shared by all synthesis and by the explosion-variant choice, so each draw
    /// advances the same sequence.
    /// </summary>
    private static readonly System.Random Rng = new(1337);

    /// <summary>
    /// Lazily built cache slots, each filled through Get on first use.
    /// </summary>
    private static AudioClip? _keyOn;
    private static AudioClip? _confirm;
    private static AudioClip? _negative;
    private static AudioClip? _cancel;
    private static AudioClip? _distantGun;
    private static AudioClip? _buildingRumble;
    private static AudioClip? _jet;
    private static AudioClip? _cannon;
    private static AudioClip? _missileLaunch;
    private static AudioClip? _rotor;

    public static AudioClip? JetRoarClip() => Get(ref _jet, BuildJet);
    public static AudioClip? CannonClip() => Get(ref _cannon, BuildCannon);
    public static AudioClip? MissileLaunchClip() => Get(ref _missileLaunch, BuildMissileLaunch);
    public static AudioClip? RotorClip() => Get(ref _rotor, BuildRotor);

    // Dry 25mm burst: low body + noise crack, pulsed at the firing cadence.
    private static AudioClip? BuildCannon()
    {
        // Buf(1.10f) gives 48510 samples.
        var d = Buf(1.10f);
        float body = 0f, lp = 0f;
        double subP = 0;
        for (int q = 0; q < d.Length; q++)
        {
            float t = q / (float)Rate;
            float n = Noise();
            // One-pole low-pass (x += (in - x) * a). A second stage with a smaller coefficient
            // follows, giving a darker layer.
            body += (n - body) * 0.25f;
            lp += (body - lp) * 0.12f;
            // Mathf.Repeat gives a 0..1 sawtooth at 68 Hz. The pulse is 1 at each cycle start and
            // decays towards exp(-9) by the cycle's end.
            float pulse = Mathf.Exp(-Mathf.Repeat(t * 68f, 1f) * 9f);   // ~68/s cadence
            // The phase is accumulated rather than computed as sin(2πft), which keeps the waveform
            // continuous.
            subP += 2 * Math.PI * 95.0 / Rate;
            float thump = (float)Math.Sin(subP) * 0.6f;
            // 10 ms attack, flat until 0.85 s, then a linear fade that reaches zero at 1.10 s,
            // exactly the buffer end.
            float env = Mathf.Min(1f, t / 0.01f) * (t < 0.85f ? 1f : Mathf.Max(0f, 1f - (t - 0.85f) / 0.25f));
            d[q] = (body * 1.4f + lp * 2.2f + thump) * (0.35f + pulse * 0.9f) * env;
        }
        return ToClip("RS_Cannon", d);
    }

    // Missile launch: rocket-motor roar fading out, over the slap of ordnance leaving the rails.
    private static AudioClip? BuildMissileLaunch()
    {
        // Buf(2.2f) gives 97020 samples.
        var d = Buf(2.2f);
        float lpA = 0f, lpB = 0f, dc = 0f;
        for (int q = 0; q < d.Length; q++)
        {
            float t = q / (float)Rate;
            float n = Noise();
            // Leaky integrator of white noise, which gives a low, brown-noise rumble used as a
            // bed.
            dc = (dc + 0.02f * n) / 1.02f;
            float bright = Mathf.Lerp(0.55f, 0.08f, Mathf.Clamp01(t / 2f)); // dulls as the motor clears
            // Coefficient falls from 0.55 to 0.08 over the first 2 s. lpA - lpB is the band
            // between the two low-passes, so it narrows and darkens.
            lpA += (n - lpA) * bright;
            lpB += (lpA - lpB) * 0.05f;
            float slap = Mathf.Exp(-t / 0.03f) * n * 1.2f;                 // rail-slap at launch
            // 20 ms attack, then exponential decay with a 0.9 s time constant. The slap is added
            // outside this envelope.
            float env = Mathf.Min(1f, t / 0.02f) * Mathf.Exp(-t / 0.9f);
            d[q] = ((lpA - lpB) * 1.6f + dc * 2f) * env + slap;
        }
        return ToClip("RS_MissileLaunch", d);
    }

    // Helicopter ambience: ~18 Hz blade-passage beat, turbine hiss through a one-pole low-pass.
    private static AudioClip? BuildRotor()
    {
        // Three seconds of audio with no crossfade at its ends.
        var d = Buf(3.0f);
        float hp = 0f, lp = 0f, lp2 = 0f;
        double engP = 0, tailP = 0;
        for (int q = 0; q < d.Length; q++)
        {
            float t = q / (float)Rate;
            float n = Noise();
            // Two chained low-passes at 0.06 form the low rotor-wash noise that the blade beat
            // modulates.
            hp += (n - hp) * 0.06f;
            lp += (hp - lp) * 0.06f;
            // lp2 tracks the noise closely, so n - lp2 is a faint high-passed hiss.
            lp2 += (n - lp2) * 0.5f;
            // Sawtooth phase of the 18 Hz blade cycle. The beat and the whomp both decay from each
            // cycle start.
            float bp = Mathf.Repeat(t * 18f, 1f);
            float beat = Mathf.Exp(-bp * 7f);                               // fat blade-passage pulse
            float whomp = Mathf.Exp(-bp * 30f) * (n * 0.6f);                // nearest-blade whomp
            // Tail-rotor tone.
            tailP += 2 * Math.PI * 80.0 / Rate;
            // Amplitude swings between 0.2 and 1.0 of 0.12 at 22 Hz.
            float tail = (float)Math.Sin(tailP) * 0.12f * (0.6f + 0.4f * Mathf.Sin(t * 2f * Mathf.PI * 22f));
            // Engine-shaft whine.
            engP += 2 * Math.PI * 1850.0 / Rate;
            float eng = (float)Math.Sin(engP) * 0.03f;
            // lp is gained by 6 because the double low-pass leaves the noise very quiet.
            d[q] = (lp * 6f) * (0.25f + beat) + whomp + tail + eng + (n - lp2) * 0.04f;
        }
        return ToClip("RS_Rotor", d);
    }

    public static AudioSource? AttachJetRoar(GameObject jet, float volume = 1f)
    {
        // Builds the jet clip on first call. The clip's volume and position come only from the
        // source set up below.
        var clip = Get(ref _jet, BuildJet);
        if (clip == null || jet == null) return null;
        var s = jet.AddComponent<AudioSource>();
        // Min distance 45 m and max 3000 m, so the roar stays audible far away.
        Setup(s, clip, volume, 45f, 3000f, 1f);
        s.loop = true;
        s.dopplerLevel = 1f;     // the shriek shifts on the way in and again on the way out
        s.spread = 60f;
        s.time = (float)(Rng.NextDouble() * clip.length * 0.9); // start mid-roar each pass
        s.Play();
        return s;
    }

    public static AudioClip? BuildingRumbleClip() => Get(ref _buildingRumble, BuildBuildingRumble);

    public static void RadioKeyOn(Transform at) => PlayAttached(Get(ref _keyOn, BuildKeyOn), at, 0.55f);
    public static void RadioConfirm(Transform at) => PlayAttached(Get(ref _confirm, BuildConfirm), at, 0.55f);
    public static void RadioNegative(Transform at) => PlayAttached(Get(ref _negative, BuildNegative), at, 0.5f);
    public static void RadioCancel(Transform at) => PlayAttached(Get(ref _cancel, BuildCancel), at, 0.5f);

    public static void DistantGuns(Vector3 listenerPos, Vector3 fromDir)
    {
        // Placed 60 m from the listener along fromDir, then played as a one-shot at that spot.
        var pos = listenerPos + fromDir.normalized * 60f;
        PlayAt(Get(ref _distantGun, BuildDistantGun), pos, 0.8f, 30f, 600f, 1f);
    }

    // Gunfire heard from the given direction, placed 40 m off the listener (behind if no direction).
    public static void GunsFiring(AudioClip clip, Vector3 listenerPos, Vector3 fromDir)
    {
        var dir = fromDir.sqrMagnitude > 0.0001f ? fromDir.normalized : Vector3.back;
        PlayAt(clip, listenerPos + dir * 40f, 0.9f, 40f, 800f, 1f);
    }

    // Positional flyby on the jet: delayed until startAt, or joined mid-clip if that time has passed.
    public static void ScheduleFlyby(GameObject jet, AudioClip clip, float startAt, float volume)
    {
        // Returns silently when the jet or the clip is missing.
        if (jet == null || clip == null) return;
        var s = jet.AddComponent<AudioSource>();
        // The volume is capped at 1 here before Setup multiplies it by the user setting.
        Setup(s, clip, Mathf.Min(1f, volume), 160f, 4000f, 1f);
        s.spread = 40f;
        float now = Time.time;
        // A start time still ahead is handled by scheduling playback on the source itself.
        if (startAt >= now)
        {
            s.PlayDelayed(startAt - now);
            return;
        }
        // For example, startAt = 10 and now = 11.5 start the clip 1.5 s in.
        float elapsed = now - startAt;
        // Returns without playing once less than 0.2 s of the clip would remain.
        if (elapsed >= clip.length - 0.2f) return;
        s.time = elapsed;
        s.Play();
    }

    // Strike impact: air-crack + body + rumble + debris, one of 3 variants.
    public static void Explosion(Vector3 pos, float size)
    {
        // Picks one of the 3 variants and builds it on first use unless Warmup already did.
        int v = Rng.Next(_booms.Length);
        if (_booms[v] == null) _booms[v] = Persist(BuildExplosion(v));
        // For example, size 10 gives pitch 0.9. Size 0 or less stays at 1.15, and size 18 or more
        // reaches the 0.7 floor.
        float pitch = Mathf.Clamp(1.15f - size * 0.025f, 0.7f, 1.15f); // big rounds hit lower
        Effects.PlayDistant(_booms[v], pos, 1f, 6f + size, pitch);
    }

    /// <summary>
    /// One slot per explosion variant, indexed by the variant number passed to BuildExplosion.
    /// </summary>
    private static readonly AudioClip?[] _booms = new AudioClip?[3];

    // Per-round whistle so each impact lands on its own downward slide.
    public static AudioSource? AttachWhistle(GameObject shell, float seconds, float startHz, float endHz)
    {
        // Seconds are rounded to two decimals and hertz to whole numbers. Requests that round
        // alike share the clip built from the first request's exact values.
        string key = $"{seconds:0.00}_{startHz:0}_{endHz:0}";
        // Builds the clip again when the key is absent or the cached clip has become null.
        if (!_whistles.TryGetValue(key, out var clip) || clip == null)
        {
            clip = Persist(BuildWhistle(seconds, startHz, endHz));
            _whistles[key] = clip;
        }
        // The source stays on the shell object, so it travels with the shell and is removed with
        // it.
        var s = shell.AddComponent<AudioSource>();
        Setup(s, clip, 0.9f, 12f, 350f, 1f);
        s.dopplerLevel = 0.4f;
        s.Play();
        return s;
    }

    /// <summary>
    /// Whistle clips keyed by the formatted seconds and start/end frequencies.
    /// </summary>
    private static readonly Dictionary<string, AudioClip?> _whistles = new();

    // arrival cue: on a live round (falls through to `fallback`).
    public static void AttachClip(GameObject? shell, Vector3 fallback, AudioClip? clip,
        float minDistance, float volume = 1f)
    {
        // Without a clip nothing is created, not even the fallback object.
        if (clip == null) return;
        GameObject go;
        // A live shell carries the cue, so it moves and Doppler-shifts with the round.
        if (shell != null)
        {
            go = shell;
        }
        else
        {
            go = new GameObject("RadioStrike_Incoming");
            go.transform.position = fallback;
            // The temporary fallback object outlives the clip by 0.3 s.
            UnityEngine.Object.Destroy(go, clip.length + 0.3f);
        }
        var s = go.AddComponent<AudioSource>();
        Setup(s, clip, volume, minDistance, 1500f, 1f);
        s.dopplerLevel = 0.3f;
        s.Play();
    }

    /// <summary>
    /// Builds the radio cues and all explosion variants up front. The jet, cannon, missile, rotor,
    /// rumble, distant-gun and whistle clips are still built on first use.
    /// </summary>
    public static void Warmup()
    {
        Get(ref _keyOn, BuildKeyOn);
        Get(ref _confirm, BuildConfirm);
        Get(ref _negative, BuildNegative);
        Get(ref _cancel, BuildCancel);
        for (int i = 0; i < _booms.Length; i++) if (_booms[i] == null) _booms[i] = Persist(BuildExplosion(i));
    }

    /// <summary>
    /// Radio cues ride along on the given transform and are not left at a fixed world point.
    /// </summary>
    private static void PlayAttached(AudioClip? clip, Transform? parent, float vol)
    {
        if (clip == null || parent == null) return;
        var go = new GameObject("RadioStrike_Radio");
        // With worldPositionStays false, the child sits at the parent's origin.
        go.transform.SetParent(parent, false);
        var s = go.AddComponent<AudioSource>();
        Setup(s, clip, vol, 0.3f, 6f, 1f);
        // Set after Setup, which forces 1. At 0.7 the cue is mostly 3D but keeps some
        // non-positional level.
        s.spatialBlend = 0.7f;
        s.Play();
        // The holder object outlives the clip by 0.2 s.
        UnityEngine.Object.Destroy(go, clip.length + 0.2f);
    }

    /// <summary>
    /// Fire-and-forget one-shot at a world position, on a new object that destroys itself.
    /// </summary>
    internal static void PlayAt(AudioClip? clip, Vector3 pos, float vol, float minDist, float maxDist, float pitch)
    {
        if (clip == null) return;
        var go = new GameObject("RadioStrike_Sfx") { transform = { position = pos } };
        var s = go.AddComponent<AudioSource>();
        Setup(s, clip, vol, minDist, maxDist, pitch);
        s.Play();
        // The lifetime is scaled by pitch because lower pitch plays longer. A 3.4 s clip at pitch
        // 0.7 lives about 5.16 s. The 0.1 floor keeps the division bounded.
        UnityEngine.Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.3f);
    }

    /// <summary>
    /// Common source configuration. Callers change spatialBlend, Doppler, spread, loop or time only
    /// after this call, because it overwrites those fields.
    /// </summary>
    private static void Setup(AudioSource src, AudioClip clip, float vol, float minDist, float maxDist, float pitch)
    {
        src.clip = clip;
        src.playOnAwake = false;
        src.priority = 0;      // top of the pool (0 = most important)
        // Final volume = requested volume × user setting, clamped to 0..1.
        src.volume = Mathf.Clamp01(vol * Settings.Volume.Value);
        src.pitch = pitch;
        src.spatialBlend = 1f; // 3D
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = minDist;
        src.maxDistance = maxDist;
        src.dopplerLevel = 0f;
        // If the gunshot group is unavailable or throws, the exception is swallowed and the source
        // keeps its default output.
        try
        {
            var g = BoneLib.Audio.Gunshot;
            if (g != null) src.outputAudioMixerGroup = g;
        }
        catch
        {
        }
    }

    // --- caching/persist ---
    private static AudioClip? Get(ref AudioClip? slot, Func<AudioClip?> build)
    {
        // Unity's == treats a destroyed clip as null, so a destroyed clip is rebuilt. If build
        // returns null, the slot stays empty and the next call tries again.
        if (slot == null) slot = Persist(build());
        return slot;
    }

    private static AudioClip? Persist(AudioClip? c)
    {
        // Stops Resources.UnloadUnusedAssets from freeing the cached clip when nothing references
        // it.
        if (c != null) c.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return c;
    }

    private static AudioClip? ToClip(string name, float[] data)
    {
        Normalize(data, 0.95f);
        // Mono, at Rate, not streamed, so the whole buffer is uploaded at once.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        // The managed array is wrapped in an Il2Cpp array for the interop SetData call.
        clip.SetData(new Il2CppStructArray<float>(data), 0);
        return clip;
    }

    // --- noise / synthesis helpers ---
    private static float Noise() => (float)(Rng.NextDouble() * 2.0 - 1.0);

    /// <summary>
    /// Always at least one sample. For example, Buf(0.45f) gives 19845.
    /// </summary>
    private static float[] Buf(float seconds) => new float[Math.Max(1, (int)(seconds * Rate))];

    /// <summary>
    /// Adds band-passed, crackling noise into b starting at sample start, mixing with what is
    /// already there.
    /// </summary>
    private static void AddStatic(float[] b, int start, float seconds, float amp)
    {
        // Clamped to the space left in b, so a burst that would run past the end is cut short.
        int n = Math.Min(b.Length - start, (int)(seconds * Rate));
        float hp = 0, lp = 0, gate = 1f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float r = Noise();
            hp += (r - hp) * 0.35f;
            lp += (hp - lp) * 0.04f;
            // Every 400 samples (about 9 ms) there is a 15% chance of dropping to quarter level,
            // which gives the crackle.
            if (i % 400 == 0) gate = Rng.NextDouble() < 0.15 ? 0.25f : 1f;
            // 10 ms fade-in and 30 ms fade-out around the burst.
            float env = Mathf.Min(1f, t / 0.01f) * Mathf.Min(1f, (seconds - t) / 0.03f);
            b[start + i] += (hp - lp) * amp * gate * env;
        }
    }

    /// <summary>
    /// Adds a tone burst into b with 5 ms ramps at each end, clamped to the buffer like AddStatic.
    /// </summary>
    private static void AddBeep(float[] b, int start, float seconds, float hz, float amp)
    {
        int n = Math.Min(b.Length - start, (int)(seconds * Rate));
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            float env = Mathf.Min(1f, t / 0.005f) * Mathf.Min(1f, (seconds - t) / 0.005f);
            float tone = Mathf.Sin(2f * Mathf.PI * hz * t);
            b[start + i] += Mathf.Sign(tone) * Mathf.Pow(Mathf.Abs(tone), 0.6f) * amp * env; // light square
        }
    }

    /// <summary>
    /// Seconds to a sample offset, truncated. For example, S(0.38f) = 16758.
    /// </summary>
    private static int S(float seconds) => (int)(seconds * Rate);

    // --- radio cues ---
    private static AudioClip? BuildKeyOn()
    {
        // Beep from 0 to 0.07 s, then static from 0.08 to 0.43 s, inside a 0.45 s buffer.
        var b = Buf(0.45f);
        AddBeep(b, 0, 0.07f, 1400f, 0.5f);
        AddStatic(b, S(0.08f), 0.35f, 1.2f);
        return ToClip("RS_KeyOn", b);
    }

    private static AudioClip? BuildConfirm()
    {
        // Static first, then two 1150 Hz pips at 0.38 s and 0.52 s.
        var b = Buf(0.75f);
        AddStatic(b, 0, 0.35f, 1.1f);
        AddBeep(b, S(0.38f), 0.09f, 1150f, 0.5f);
        AddBeep(b, S(0.52f), 0.09f, 1150f, 0.5f);
        return ToClip("RS_Confirm", b);
    }

    private static AudioClip? BuildNegative()
    {
        // Static, then one long low 420 Hz tone from 0.28 to 0.53 s.
        var b = Buf(0.6f);
        AddStatic(b, 0, 0.25f, 1.1f);
        AddBeep(b, S(0.28f), 0.25f, 420f, 0.5f);
        return ToClip("RS_Negative", b);
    }

    private static AudioClip? BuildCancel()
    {
        // A falling pair of pips, 1400 Hz then 900 Hz, followed by static.
        var b = Buf(0.4f);
        AddBeep(b, 0, 0.07f, 1400f, 0.45f);
        AddBeep(b, S(0.1f), 0.07f, 900f, 0.45f);
        AddStatic(b, S(0.18f), 0.2f, 0.9f);
        return ToClip("RS_Cancel", b);
    }

    // --- world effects ---
    // Incoming whistle: a slide from startHz to endHz with vibrato and a band of noise,
    // swelling towards the end so the cue peaks at the impact moment.
    private static AudioClip? BuildWhistle(float seconds, float startHz, float endHz)
    {
        var b = Buf(seconds);
        double toneP = 0;
        float hp = 0;
        for (int i = 0; i < b.Length; i++)
        {
            // u runs from 0 to 1 across the clip and drives both the slide and the swell.
            float t = i / (float)Rate, u = t / seconds;
            // The power 1.4 holds the pitch near startHz early and speeds the slide late. For
            // example, with 2 s, 1200→400 Hz and t = 1, u^1.4 ≈ 0.379, giving about 897 Hz.
            float hz = Mathf.Lerp(startHz, endHz, Mathf.Pow(u, 1.4f)) * (1f + 0.012f * Mathf.Sin(43.9823f * t)); // ~7 Hz warble
            // Accumulated phase keeps the sliding tone free of clicks.
            toneP += 2.0 * Math.PI * hz / Rate;
            float tone = (float)Math.Sin(toneP) + 0.25f * (float)Math.Sin(toneP * 2);
            float n = Noise();
            hp += (n - hp) * 0.1f;
            float hiss = (n - hp) * 0.25f;
            // The level rises from 0.15 to 1 with u^1.6, and a 20 ms fade avoids a click at the
            // end.
            float env = Mathf.Lerp(0.15f, 1f, Mathf.Pow(u, 1.6f)) * Mathf.Min(1f, (seconds - t) / 0.02f);
            b[i] = (tone * 0.75f + hiss) * env;
        }
        return ToClip("RS_Whistle", b);
    }

    // Explosion: filtered-noise rumble, a body tone dropping in pitch, a short crack and falling debris,
    // soft-clipped together.
    private static AudioClip? BuildExplosion(int variant)
    {
        // 3.4 s per variant. Variants differ in pitch and in their random draws.
        var b = Buf(3.4f);
        float crackLp = 0, deb = 0, dc = 0;
        double bodyP = 0;
        // Variant 2 gives subHz 91 and bodyHz 38. The body tone starts at subHz and settles to
        // bodyHz.
        float subHz = 75f + variant * 8f, bodyHz = 30f + variant * 4f;
        for (int i = 0; i < b.Length; i++)
        {
            float t = i / (float)Rate;
            float n = Noise();
            dc = (dc + 0.02f * n) / 1.02f;
            // 4 ms attack, a fast 0.5 s decay, and a 0.22-weighted 1.7 s tail that carries the
            // rumble.
            float env = Mathf.Min(1f, t / 0.004f) * (Mathf.Exp(-t / 0.5f) + 0.22f * Mathf.Exp(-t / 1.7f));
            float rumble = dc * 4.5f * env;
            // The weight starts at 1 and decays with a 0.12 s time constant, so most of the drop
            // happens within about 0.3 s.
            float bodyHzT = Mathf.Lerp(bodyHz, subHz, Mathf.Exp(-t / 0.12f));   // pitch drop
            bodyP += 2.0 * Math.PI * bodyHzT / Rate;
            float body = (float)Math.Sin(bodyP) * Mathf.Exp(-t / 0.3f) * Mathf.Min(1f, t / 0.003f);
            crackLp += (n - crackLp) * 0.5f;
            float crack = crackLp * Mathf.Exp(-t / 0.025f) * 0.9f;
            // Debris tail: individual pieces raining down for the opening ~2 s.
            if (Rng.NextDouble() < 0.0025 * Math.Exp(-t / 0.9)) deb = Noise() * 0.6f;
            // Each debris hit starts as a random amplitude and decays per sample. New hits get
            // rarer as the chance per sample shrinks.
            deb *= 0.985f;
            float s = rumble + body * 1.1f + crack + deb;
            // The tanh soft clip bounds the summed layers to (-1, 1) before normalization.
            b[i] = (float)Math.Tanh(s * 1.6f);
        }
        return ToClip("RS_Boom" + variant, b);
    }

    // Sustained turbulence + engine whine with doppler stand-in shape; ~3.5 s loop body.
    private static AudioClip? BuildJet()
    {
        // Buf(4f) gives 176400 samples, and 22050 of them are later folded into the head.
        var d = Buf(4f);
        float g = 0, lpA = 0, hpA = 0, hpB = 0, dc = 0;
        double engP = 0, hissP = 0;
        int i;
        for (i = 0; i < d.Length; i++)
        {
            float t = i / (float)Rate;
            float n = Noise();
            dc = (dc + 0.02f * n) / 1.02f;
            g += (n - g) * 0.05f;
            lpA += (g - lpA) * 0.05f;
            hpA += (n - hpA) * 0.35f;
            hpB += (hpA - hpB) * 0.08f;
            float band = hpA - hpB;
            // Slow 0.5 Hz and 1.75 Hz swells of the low roar, at up to ±18%.
            float dopN = 1 + 0.12f * Mathf.Sin(t * Mathf.PI * 2f * 0.5f) + 0.06f * Mathf.Sin(t * Mathf.PI * 2f * 1.75f);
            // A 2300 Hz whine with a slow ±0.4% pitch drift.
            engP += 2.0 * Math.PI * 2300.0 * (1 + 0.004 * Math.Sin(t * 3.1)) / Rate;
            hissP += 2.0 * Math.PI * 3480.0 / Rate;
            float whine = (float)(Math.Sin(engP) * 0.05 + Math.Sin(hissP) * 0.025);
            d[i] = (lpA * 5.5f + dc * 3.2f) * dopN + band * 0.9f + whine;
        }
        // Half a second at Rate. The clip comes out 154350 samples long, about 3.5 s.
        int fade = 22050;
        for (i = 0; i < fade; i++)
        {
            float w = i / (float)fade;
            // At i = 0 the sample comes wholly from the dropped tail, and at i = fade it comes wholly
            // from the head. This means the join at the loop point is continuous on both sides.
            d[i] = d[i] * w + d[d.Length - fade + i] * (1f - w);
        }
        // This needs d.Length > fade, which holds only because Buf(4f) gives 176400 samples. A clip
        // shorter than 0.5 s would give a negative length here.
        var loop = new float[d.Length - fade];
        Array.Copy(d, loop, loop.Length);
        return ToClip("RS_JetRoar", loop);
    }

    private static AudioClip? BuildDistantGun()
    {
        var b = Buf(1.6f);
        double toneP = 0;
        float dc = 0;
        for (int i = 0; i < b.Length; i++)
        {
            float t = i / (float)Rate;
            dc = (dc + 0.02f * Noise()) / 1.02f;
            // The tone falls from 55 Hz to 38 Hz with a 0.08 s time constant, a dull thud under
            // brown-noise rumble.
            toneP += 2.0 * Math.PI * Mathf.Lerp(38f, 55f, Mathf.Exp(-t / 0.08f)) / Rate;
            float env = Mathf.Min(1f, t / 0.01f) * Mathf.Exp(-t / 0.35f);
            b[i] = ((float)Math.Sin(toneP) * 0.8f + dc * 2.5f) * env;
        }
        return ToClip("RS_DistantGun", b);
    }

    // Collapsing-building rumble: low grind, creaks and falling debris.
    private static AudioClip? BuildBuildingRumble()
    {
        // 4.5 s, ending in a linear fade.
        var b = Buf(4.5f);
        float lp = 0, lp2 = 0, deb = 0, deb2 = 0, hp = 0;
        double grindP = 0;
        for (int i = 0; i < b.Length; i++)
        {
            float t = i / (float)Rate;
            float n = Noise();
            // Two very slow low-pass stages give a deep rumble. The gain of 26 on the next lines
            // makes up for their loss.
            lp += (n - lp) * 0.012f;
            lp2 += (lp - lp2) * 0.012f;
            float swell = Mathf.Min(1f, t / 0.15f) * Mathf.Exp(-t / 1.6f);
            float gravel = lp2 * 26f * swell;
            grindP += 2.0 * Math.PI * (48f + 6f * Mathf.Sin(t * 2.3f)) / Rate; // slow judder
            float grind = (float)Math.Sin(grindP) * 0.35f * Mathf.Exp(-t / 1.2f) * Mathf.Min(1f, t / 0.2f);
            // A creak sets deb to 1, and deb then gates high-passed noise as it decays.
            if (Rng.NextDouble() < 0.0009 * Math.Exp(-t / 1.4)) deb = 1f; // creak/crumple
            // Decays slowly, so each creak lasts a fraction of a second.
            deb *= 0.9975f;
            hp += (n - hp) * 0.3f;
            float crumple = (n - hp) * deb * 0.35f;
            // Small debris hits begin only after 0.6 s and fade out at random.
            if (t > 0.6f && Rng.NextDouble() < 0.004 * Math.Exp(-(t - 0.6f) / 1.8f)) deb2 = Noise() * 0.25f;
            deb2 *= 0.93f;
            b[i] = (float)Math.Tanh((gravel + grind + crumple + deb2) * 1.4f);
        }
        int fade = S(0.4f);
        // i = 0 is the last sample, which gets weight 0. The fade rises to full at 0.4 s before
        // the end.
        for (int i = 0; i < fade; i++) b[b.Length - 1 - i] *= i / (float)fade;
        return ToClip("RS_BuildingRumble", b);
    }

    // peak-normalize a buffer to a target level (keeps relative dynamics)
    private static void Normalize(float[] b, float peak)
    {
        float m = 0f;
        for (int i = 0; i < b.Length; i++) m = Mathf.Max(m, Mathf.Abs(b[i]));
        // Near-silent buffers are left unscaled, which keeps the division bounded. For example,
        // peak 2.0 gives k = 0.475.
        if (m < 1e-5f) return;
        float k = peak / m;
        for (int i = 0; i < b.Length; i++) b[i] *= k;
    }
}
