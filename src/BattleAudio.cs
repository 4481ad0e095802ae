/*
 * Plays one-shot battle sounds at world positions after the delay sound would take to reach the
 * player's head. Play only queues a request. Tick first frees finished voices, then starts due
 * requests as GameObjects with a spatial, low-passed AudioSource, and tracks each until its clip
 * has ended. Clear drops everything, and Setup is also used for AirSound's background sources.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// Distant battle sounds: queued with a speed-of-sound delay, capped in voice count,
    /// not repeated too quickly per clip and muffled with distance.
    /// </summary>
    static class BattleAudio
    {
        /// <summary>
        /// Unity gives 0 the highest priority and 256 the lowest, so these sources give way to most
        /// others when voices run short.
        /// </summary>
        public const int BackgroundPriority = 210;
        const int MaxVoices = 7;

        struct Queued
        {
            public AudioClip Clip;
            public Vector3 Pos;
            public float Volume;
            public float MinDist;
            public float Pitch;
            public float Due;
        }

        static readonly List<Queued> Queue = new List<Queued>();
        static readonly List<(GameObject Go, float Until)> Playing = new List<(GameObject Go, float Until)>();
        /// <summary>
        /// Holds the last start time for each clip instance and is used to throttle repeats.
        /// </summary>
        static readonly Dictionary<int, float> LastPlayed = new Dictionary<int, float>();

        public static void Play(AudioClip clip, Vector3 pos, float volume, float minDistance, float pitch)
        {
            if (clip == null) return;
            var head = BoneLib.Player.Head;
            float dist = head != null ? Vector3.Distance(head.position, pos) : 0f;
            // Sounds beyond 3500 m, or arriving when 25 are already waiting, are dropped outright.
            // At 686 m the sound is due 2 s later, and with no head it is due at once.
            if (dist > 3500f || Queue.Count > 24) return;
            Queue.Add(new Queued
            {
                Clip    = clip,
                Pos     = pos,
                Volume  = volume,
                MinDist = minDistance,
                Pitch   = pitch,
                Due     = Time.time + dist / AirSound.SpeedOfSound
            });
        }

        public static void Tick()
        {
            float now = Time.time;
            for (int i = Playing.Count - 1; i >= 0; i--)
            {
                var p = Playing[i];
                if (p.Go == null || now > p.Until)
                {
                    if (p.Go != null) Object.Destroy(p.Go);
                    Playing.RemoveAt(i);
                }
            }

            for (int i = Queue.Count - 1; i >= 0; i--)
            {
                var q = Queue[i];
                if (now < q.Due) continue;
                Queue.RemoveAt(i);
                // Due entries are removed even when they can't play, so a sound that is more than
                // 0.5 s late, has a destroyed clip or finds no free voice is lost, not retried.
                if (now - q.Due > 0.5f || q.Clip == null || Playing.Count >= Perf.BattleVoices) continue;

                int id = q.Clip.GetInstanceID();
                // The same clip starts at most once per 0.18 s, and the time is recorded only for
                // sounds that passed the voice check.
                if (LastPlayed.TryGetValue(id, out float last) && now - last < 0.18f) continue;
                LastPlayed[id] = now;
                Start(q, now);
            }
        }

        static void Start(Queued q, float now)
        {
            var head = BoneLib.Player.Head;
            float dist = head != null ? Vector3.Distance(head.position, q.Pos) : 0f;

            var go = new GameObject("RadioStrike_BattleSound");
            go.transform.position = q.Pos;
            var src = go.AddComponent<AudioSource>();
            Setup(src, q.Clip, Mathf.Max(1f, q.MinDist));
            // Pitch varies by ±4% per shot, and the volume is clamped to 0–1 after the user
            // setting is applied.
            src.pitch  = q.Pitch * (0.96f + Random.value * 0.08f);
            src.volume = Mathf.Clamp01(q.Volume * 0.8f * Settings.Volume.Value);

            // farther sounds lose their highs
            go.AddComponent<AudioLowPassFilter>().cutoffFrequency =
                Mathf.Clamp(22000f * (30f / Mathf.Max(30f, dist)), 500f, 22000f);
            src.Play();

            // The lifetime covers the clip at its played pitch plus 0.2 s, so a 2 s clip at pitch
            // 0.5 lives 4.2 s. The pitch floor of 0.1 keeps the division finite.
            float life = q.Clip.length / Mathf.Max(0.1f, src.pitch) + 0.2f;
            Playing.Add((go, now + life));
        }

        public static void Setup(AudioSource src, AudioClip clip, float minDistance)
        {
            src.clip         = clip;
            src.playOnAwake  = false;
            src.priority     = BackgroundPriority;
            src.spatialBlend = 1f;
            src.rolloffMode  = AudioRolloffMode.Logarithmic;
            src.minDistance  = minDistance;
            src.maxDistance  = 4000f;
            src.dopplerLevel = 0f;
            src.spread       = 40f;
        }

        public static void Clear()
        {
            Queue.Clear();
            foreach (var p in Playing)
                if (p.Go != null) Object.Destroy(p.Go);
            Playing.Clear();
            LastPlayed.Clear();
        }
    }
}
