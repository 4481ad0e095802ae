using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.SFX;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// Explosion audio for strikes.
///   • A strike registers each round's expected blast: place, time window, loudness and range.
///   • A Harmony prefix on <see cref="TriggeredAudio.PlayAudio()"/> matches a sound to an
///     expected blast by position. A matched sound is played through Effects.PlayDistant
///     instead, or muted when the strike plays its own sound.
///   Sounds that match no expected blast play as usual.
/// Schedule queues a clip to play after a delay.
/// </summary>
internal static class SoundDelay
{
    /// <summary>
    /// One blast a strike expects, kept until Until and matched to sounds that start within Reach2
    /// of Pos.
    /// </summary>
    private sealed class Pending
    {
        public Vector3 Pos;
        public float Until;
        public bool Mute;
        public float Loudness = 1f, Range = 10f;
        /// <summary>
        /// A squared distance, so the default of 25 matches sounds within 5 units.
        /// </summary>
        public float Reach2 = 25f;
    }

    private static readonly List<Pending> Expected = new List<Pending>();
    private static int _logged;

    public static void Expect(Vector3 pos, bool mute, float loudness, float range)
    {
        // Stays matchable for 6 seconds from now and keeps the default reach.
        Expected.Add(new Pending { Pos = pos, Until = Time.time + 6f, Mute = mute, Loudness = loudness, Range = range });
    }

    /// <summary>
    /// Expect a blast until an absolute time, matching sounds within the given reach of it.
    /// </summary>
    public static void ExpectUntil(Vector3 pos, bool mute, float loudness, float range, float until, float reach)
    {
        Expected.Add(new Pending
        {
            Pos = pos, Until = until, Mute = mute, Loudness = loudness, Range = range,
            Reach2 = reach * reach,
        });
    }

    private struct Queued
    {
        public AudioClip Clip;
        public Vector3 Pos;
        public float Volume, MinDist, Pitch, Due;
    }

    /// <summary>
    /// Clips waiting on their due time, played from Tick.
    /// </summary>
    private static readonly List<Queued> Queue = new List<Queued>();

    public static void Schedule(AudioClip clip, Vector3 pos, float volume, float minDist, float pitch, float delay)
    {
        // The first few scheduled clips: which clip, when, and at what level.
        if (_logged < 6)
        {
            // Counts calls rather than time, so only the first six clips in the session are
            // logged.
            _logged++;
            Main.Log.Msg($"Strike audio: '{clip.name}' in {delay:0.0}s, volume {volume * Settings.Volume.Value:0.00}"
                         + (Settings.Volume.Value <= 0.01f ? " (the mod's Volume is at 0!)" : ""));
        }

        // Keep the clip from being unloaded before it plays.
        clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Queue.Add(new Queued { Clip = clip, Pos = pos, Volume = volume, MinDist = minDist, Pitch = pitch, Due = Time.time + delay });
    }

    /// <summary>Everything, on a disconnect: stale blasts must not play out of context on another server.</summary>
    public static void Clear()
    {
        Expected.Clear();
        Queue.Clear();
    }

    public static void Tick()
    {
        float now = Time.time;
        // Walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = Expected.Count - 1; i >= 0; i--)
            if (now > Expected[i].Until) Expected.RemoveAt(i);

        for (int i = Queue.Count - 1; i >= 0; i--)
        {
            Queued q = Queue[i];
            if (now < q.Due)
                continue;
            // Removed before playing, so a clip that throws is dropped rather than retried every
            // frame.
            Queue.RemoveAt(i);
            try { if (q.Clip != null) Effects.PlayNow(q.Clip, q.Pos, q.Volume, q.MinDist, q.Pitch); }
            catch { /* never throw out of Update */ }
        }
    }

    private static Pending Find(Vector3 pos)
    {
        // The first expected blast in reach wins, in the order the blasts were added.
        for (int k = 0; k < Expected.Count; k++)
            if ((Expected[k].Pos - pos).sqrMagnitude < Expected[k].Reach2)
                return Expected[k];
        return null;
    }

    public static bool TriggeredAudioPrefix(TriggeredAudio __instance)
    {
        try
        {
            // With nothing expected every sound plays as usual, which keeps the common case cheap.
            if (__instance == null || Expected.Count == 0)
                return true;

            Vector3 pos = __instance.transform.position;
            Pending blast = Find(pos);
            if (blast == null)
                return true;

            if (blast.Mute)
                return false; // the strike plays its own sound

            Il2CppReferenceArray<AudioClip> clips = __instance.audioClips;
            if (clips == null || clips.Length == 0)
                return true;

            AudioClip clip = clips[Random.Range(0, clips.Length)];
            // The range never falls below the sound's own min_distance, and a pitch of 0 or less
            // plays at 1.
            Effects.PlayDistant(clip, pos, __instance.volume * blast.Loudness,
                Mathf.Max(__instance.min_distance, blast.Range),
                __instance.pitch <= 0f ? 1f : __instance.pitch);
            return false;
        }
        catch
        {
            // On any error the original PlayAudio still runs, so a failed match never silences a
            // sound.
            return true;
        }
    }

    public static void Patch(HarmonyLib.Harmony harmony)
    {
        // Not hooked off Windows, so expected blasts are still recorded but never matched there.
        if (!Main.IsWindows)
        {
            Main.Log.Msg("Quest/Android: explosion sounds play instantly (no speed-of-sound delay).");
            return;
        }

        try
        {
            var target = HarmonyLib.AccessTools.Method(typeof(TriggeredAudio), "PlayAudio");
            var prefix = new HarmonyLib.HarmonyMethod(typeof(SoundDelay), nameof(TriggeredAudioPrefix));
            harmony.Patch(target, prefix: prefix);
            Main.Log.Msg("Distance-delayed explosion audio ready.");
        }
        catch (System.Exception e)
        {
            Main.Log.Warning("Could not hook explosion audio (sounds will play instantly): " + e.Message);
        }
    }
}
