using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// What a blast feels like from where the player stands. Controller rumble fades with distance and arrives
/// at the speed of sound. Loose physics bodies in reach get a short series of shoves, and the player's own
/// rig is left alone.
/// </summary>
internal static class Rumble
{
    /// <summary>
    /// Start and End are absolute Time.time values. NextKick limits shoves to one every 0.07 s per
    /// shake.
    /// </summary>
    private sealed class Shake { public Vector3 Center; public float Radius; public float Start, End, Strength, NextKick; public List<Rigidbody> Bodies; }

    /// <summary>
    /// Shakes are kept across frames until their End passes or Clear empties the list.
    /// </summary>
    private static readonly List<Shake> Active = [];

    public static void Clear() => Active.Clear();

    public static void At(Vector3 pos, float blastRadius)
    {
        var head = Player.Head;
        if (head == null) return;

        var dist = Vector3.Distance(head.position, pos);
        // Radius 4 gives a reach of max(4, 6) * 6 = 36 m, so blasts smaller than 6 m all feel the
        // same.
        var reach = Mathf.Max(blastRadius, 6f) * 6f;                    // how far you could be and still feel it
        // For example, 18 m away with a 36 m reach gives close = 0.5. At or beyond the reach it is
        // 0.
        var close = Mathf.Clamp01(1f - dist / reach);              // linear falloff with distance
        if (close <= 0.02f) return;

        // 18 m at 343 m/s gives a delay of about 0.052 s.
        var delay = dist / AirSound.SpeedOfSound;                                 // it's sound, so it arrives the way sound does
        Controllers(delay, close);

        var bodies = new List<Rigidbody>();
        try
        {
            // the push covers a smaller radius than the rumble
            var push = Mathf.Max(blastRadius, 6f) * 3f;
            // The inverted mask leaves out layer 8 and hits every other layer.
            var hits = Physics.OverlapSphere(pos, push, ~256, QueryTriggerInteraction.Ignore);
            var seen = new HashSet<int>();
            var me = Player.RigManager != null ? Player.RigManager.transform : null;

            foreach (var h in hits)
            {
                var rb = h != null ? h.attachedRigidbody : null;
                if (rb == null || rb.isKinematic) continue;
                // One rigidbody can own several colliders, so each body is collected once.
                if (!seen.Add(rb.GetInstanceID())) continue;
                if (me != null && rb.transform.IsChildOf(me)) continue;        // don't hurl the player around
                bodies.Add(rb);
                // At most 80 bodies are shoved per blast.
                if (bodies.Count >= 80) break;
            }

            // With close = 0.5, the shake lasts 0.5 + 0.35 = 0.85 s after the delay, at strength
            // 0.6 + 0.7 = 1.3.
            Active.Add(new Shake
            {
                Center = pos, Radius = push, Start = Time.time + delay, End = Time.time + delay + 0.5f + close * 0.7f,
                Strength = 0.6f + close * 1.4f, Bodies = bodies
            });
        }
        catch { }
    }

    private static void Controllers(float delay, float close)
    {
        try
        {
            var left = Player.LeftController;
            var right = Player.RightController;
            // several pulses with jitter, so it's a blast and not a buzz — arriving a hair after the flash
            var pulses = 4 + Mathf.RoundToInt(close * 10f);
            // Pulses are 0.085 s apart and each lasts 0.085 s, so they play back to back.
            // Amplitude ramps down linearly, scaled by a random 75–100%.
            for (var i = 0; i < pulses; i++)
            {
                var t = delay + i * 0.085f;
                var amp = close * (1f - (float)i / pulses) * (0.75f + Random.value * 0.25f);
                var freq = Random.Range(25f, 55f);
                if (left != null) left.HapticAction(t, 0.085f, freq, amp);
                if (right != null) right.HapticAction(t, 0.085f, freq, amp);
            }
        }
        catch { }
    }

    public static void Tick()
    {
        var now = Time.time;
        var kick = default(Vector3);
        // The loop runs backwards so RemoveAt doesn't skip the next shake.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            var s = Active[i];
            if (now > s.End) { Active.RemoveAt(i); continue; }
            if (now < s.Start || now < s.NextKick) continue;
            // The next kick is scheduled before any body is touched, so a throwing body can't
            // cause the shake to repeat every frame.
            s.NextKick = now + 0.07f;

            // fade goes from 1 at Start to 0 at End.
            var fade = 1f - Mathf.InverseLerp(s.Start, s.End, now);
            foreach (var rb in s.Bodies)
            {
                try
                {
                    // A body collected at blast time may have been destroyed or made kinematic
                    // since.
                    if (rb == null || rb.isKinematic) continue;
                    // Bodies that have moved outside the push radius get nothing.
                    var f = 1f - Mathf.Clamp01(Vector3.Distance(rb.worldCenterOfMass, s.Center) / s.Radius);
                    if (f <= 0f) continue;

                    // The random direction always has an upward part of 0.2–1, so loose objects
                    // hop rather than sink.
                    kick = new Vector3(Random.Range(-0.6f, 0.6f), Random.Range(0.2f, 1f), Random.Range(-0.6f, 0.6f));
                    // VelocityChange ignores mass, so light and heavy objects jump alike.
                    rb.AddForce(kick * s.Strength * f * fade, ForceMode.VelocityChange);
                }
                catch { }
            }
        }
    }
}
