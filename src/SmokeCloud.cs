using System;
using System.Collections.Generic;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// Spawns one big, sparse, picture-like cloud of the BaBaCorp smoke at the impact. We borrow the BaBaCorp
/// effect prefab (its smoke is authentic), pull out its particle emitter, clone it, retune it into a slow
/// billowing column, and let it bloom at several heights as it climbs, then self-destruct.
/// </summary>
internal static class SmokeCloud
{
    /// <summary>A clone of the smoke particle emitter from the BaBaCorp effect, found once and reused.</summary>
    private static ParticleSystem _template;
    /// <summary>A looping fire emitter borrowed from an effect, used as the base for rocket flames.</summary>
    private static ParticleSystem _fire;

    /// <summary>The loaded smoke emitter, for scaling the initial pillar to the rocket.</summary>
    public static ParticleSystem Template { get { return _template; } }
    /// <summary>The loaded fire emitter (null if the missile effect has none), for building flames.</summary>
    public static ParticleSystem FireTemplate { get { return _fire; } }

    public static void FromEffect(GameObject effect, Vector3 ground, StrikeParams P)
    {
        try
        {
            var smoke = FindSmoke(effect);
            if (smoke == null) { if (Settings.DebugLogging.Value) Main.Log.Warning("Smoke cloud: no smoke emitter found in the effect."); return; }

            // The clamp keeps the cloud between half and three times size. For example, a Radius
            // of 10 gives scale 3, so the top puff sits at 48*3 = 144 units.
            float scale   = Mathf.Clamp(P.Radius, 0.5f, 3f);                  // a bigger explosion -> a wider, taller cloud
            // The duration is clamped to 0.2–20 so a zero or huge setting can't make clones that
            // vanish instantly or live forever.
            float dur     = Mathf.Clamp(P.SmokeDuration, 0.2f, 20f);          // and a longer-lived column
            var puffs = new[]
            {
                new Puff { Height = 1f,  Spread = 6f, Size = 0.9f, Speed = 0.35f, Lifetime = 3.0f, Delay = 0f,   Rate = 6, Rise = -0.01f },
                new Puff { Height = 6f,  Spread = 3f, Size = 0.7f, Speed = 0.10f, Lifetime = 3.2f, Delay = 0.2f, Rate = 4, Rise = -0.06f },
                new Puff { Height = 18f, Spread = 3f, Size = 0.8f, Speed = 0.10f, Lifetime = 3.2f, Delay = 0.6f, Rate = 4, Rise = -0.05f },
                new Puff { Height = 30f, Spread = 4f, Size = 0.9f, Speed = 0.12f, Lifetime = 3.2f, Delay = 1.0f, Rate = 4, Rise = -0.04f },
                new Puff { Height = 44f, Spread = 8f, Size = 1.4f, Speed = 0.25f, Lifetime = 3.4f, Delay = 1.5f, Rate = 5, Rise = -0.03f },
                new Puff { Height = 48f, Spread = 14f,Size = 1.3f, Speed = 0.20f, Lifetime = 3.4f, Delay = 2.0f, Rate = 4, Rise = -0.02f },
            };
            // Keep the whole column close to the impact so it doesn't drift off to fill the sky as the
            // cloud rises. The horizontal scatter is scaled right back, so the puffs stay near the blast.
            const float Widen = 0.3f;
            foreach (var p in puffs)
            {
                // The scatter is Spread × 0.3 × scale. For example, the top puff with Spread 14 at
                // scale 3 lands within 12.6 units of the impact horizontally.
                Vector2 ring = UnityEngine.Random.insideUnitCircle * p.Spread * Widen * scale;
                var pos = ground + new Vector3(ring.x, p.Height * scale, ring.y);
                Emit(smoke, pos, p, scale, dur);
            }
        }
        catch (Exception ex) { if (Settings.DebugLogging.Value) Main.Log.Warning("Smoke cloud failed: " + ex.Message); }
    }

    /// <summary>
    /// Aftermath smoke spawned after the initial column: several billowing "first clouds" that roll along a
    /// shared drift, and a fan of long-running rising-and-spreading puffs a moment after landing (the classic
    /// blast cloud). Spread grows with the blast radius, duration with the strike's smoke duration.
    /// </summary>
    public static void Aftermath(GameObject effect, Vector3 ground, float radius, StrikeParams P)
    {
        try
        {
            var smoke = FindSmoke(effect);
            if (smoke == null) return;
            // Radius is clamped to 10–60. Even a tiny blast gets a cloud spread of at least 8
            // units, from big*0.8.
            float big = Mathf.Clamp(radius, 10f, 60f);
            float dur = Mathf.Clamp(P.SmokeDuration, 0.2f, 20f);

            // A. "First clouds" — a handful of large puffs that roll up and spread right after landing (the air-strike burst).
            // Only the direction of the random circle point is kept. The drift speed then comes
            // from the 1.2–2.6 range on the next line. A zero-length point normalizes to zero,
            // which means no drift.
            Vector2 windJitter = UnityEngine.Random.insideUnitCircle.normalized;
            var wind = new Vector3(windJitter.x, 0f, windJitter.y) * UnityEngine.Random.Range(1.2f, 2.6f);
            for (int i = 0; i < 6; i++)
            {
                var pos = SnapToGround(ground + Scatter(big * 0.8f)) + Vector3.up * 1.2f;
                var clone = Clone(smoke, pos);
                var ps = clone.GetComponent<ParticleSystem>();
                var main = ps.main;
                main.loop = false;
                main.duration = 45f * dur;
                main.startDelayMultiplier = UnityEngine.Random.Range(0.5f, 3.0f);
                // The prefab lifetime is floored at 1 before scaling, so an emitter with a short
                // lifetime still gives puffs that live at least 3.5 seconds.
                main.startLifetimeMultiplier = 3.5f * Mathf.Max(1f, main.startLifetimeMultiplier);
                main.startSizeMultiplier *= UnityEngine.Random.Range(0.4f, 0.6f);
                main.startSpeedMultiplier *= 0.02f;
                main.gravityModifierMultiplier = -0.004f;     // rises across the whole ground
                // Local space lets the particles move with the clone while Drift pushes the clone
                // downwind. In World space the puffs would stay behind.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.maxParticles = 120;
                SmokeCloud.TrySetColor(main, new Color(0.86f, 0.86f, 0.84f, 0.42f));
                Spread(ps, big * 0.35f);
                // The drift lasts for the emit duration plus the particle lifetime, and the
                // destroy call below waits 8 seconds more. That way the clone stops moving before
                // it is removed.
                Drift(clone, wind, main.duration + main.startLifetimeMultiplier);
                var em = ps.emission; em.enabled = true; em.rateOverTimeMultiplier = 1.2f;
                ps.Play(true);
                UnityEngine.Object.Destroy(clone, main.duration + main.startLifetimeMultiplier + 8f);
            }

            // B. A fan of long-running puffs that rise and spread — the classic blast cloud.
            for (int i = 0; i < 8; i++)
            {
                var pos = SnapToGround(ground + Scatter(big)) + Vector3.up * 0.4f;
                var clone = Clone(smoke, pos);
                var ps = clone.GetComponent<ParticleSystem>();
                var main = ps.main;
                main.loop = false;
                main.duration = UnityEngine.Random.Range(40f, 70f) * dur;
                main.startDelayMultiplier = UnityEngine.Random.Range(1.0f, 6.0f);
                main.startLifetimeMultiplier = 1.8f * Mathf.Max(1f, main.startLifetimeMultiplier);
                main.startSizeMultiplier *= UnityEngine.Random.Range(0.08f, 0.14f);
                main.startSpeedMultiplier *= 0.02f;
                main.gravityModifierMultiplier = -UnityEngine.Random.Range(0.025f, 0.04f);   // each puff rises at its own pace
                // World space means these puffs stay where they were born, since these clones are
                // not drifted.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 90;
                SmokeCloud.TrySetColor(main, (i % 3 == 0)
                    ? new Color(0.42f, 0.45f, 0.52f, 0.55f)
                    : new Color(0.8f, 0.8f, 0.79f, 0.5f));
                Spread(ps, 0.8f);
                var em = ps.emission; em.enabled = true; em.rateOverTimeMultiplier = 2.5f;
                ps.Play(true);
                // The destroy time covers the emit duration, the particle lifetime and 13 seconds
                // of slack. The start delay, up to 6 seconds, fits inside that slack.
                UnityEngine.Object.Destroy(clone, (main.duration + 8f) + main.startLifetimeMultiplier + 5f);   // after its own duration + life
            }
        }
        catch (Exception ex) { if (Settings.DebugLogging.Value) Main.Log.Warning("Aftermath smoke failed: " + ex.Message); }
    }

    // How many wisps can exist at once — the eldest is retired before a new one is born at the cap.
    private const int MaxSeepers = 160;

    /// <summary>
    /// Scatters self-moving smoke wisps over the blast area. It clones the discovered smoke emitter into many
    /// small looped wisps with their own life, each of which starts its own billow, rises at its own pace and
    /// thins out until it's destroyed. Many wisps with random positions/timing read as natural ground smoke.
    /// </summary>
    public static void Seep(GameObject effect, Vector3 ground, float radius, StrikeParams P)
    {
        try
        {
            var smoke = FindSmoke(effect);
            if (smoke == null) return;
            float amount = Mathf.Max(0f, P.SmokeAmount);
            // The count is clamped by radius first and then scaled by SmokeAmount, which is
            // floored at 0. An amount of 0 gives no wisps. For example, radius 20 → 9 × amount 1.5
            // → 14 wisps.
            int count = Mathf.RoundToInt(Mathf.Clamp(radius * 0.45f, 3f, 16f) * amount);
            float spread = Mathf.Clamp(radius * 0.75f, 3f, 40f);
            // Wisp life is never under 5 seconds, which keeps the division in TickSeepers well
            // away from zero.
            float life = Mathf.Max(5f, P.SmokeSeconds);
            for (int i = 0; i < count; i++)
            {
                var pos = SnapToGround(ground + Scatter(spread)) + Vector3.up * 0.1f;   // ride the slope, little lift so the wisps sit on the ground (not floating, not buried)
                bool dark = UnityEngine.Random.value < 0.3f;
                Wisp(smoke, pos, 1f, 2.2f, 0.03f, 0.06f, UnityEngine.Random.Range(3f, 5f), life * UnityEngine.Random.Range(0.75f, 1.25f),
                    dark ? new Color(0.45f, 0.46f, 0.5f, 0.6f) : new Color(0.82f, 0.82f, 0.8f, 0.55f), UnityEngine.Random.Range(0.3f, 0.9f), 60);
            }
            Log("ground smoke: " + count + " wisps from '" + smoke.gameObject.name + "' for " + life.ToString("0") + "s");
        }
        catch (Exception ex) { Main.Log.Warning("Ground smoke failed: " + ex.Message); }
    }

    /// <summary>
    /// Smoke that seeps out of the crater where the rocket hit the terrain: a ring of smoke wisps over the
    /// crater plus a few dark raised pillar cores at the strike point, so something smoky is always seen
    /// where the crater is.
    /// </summary>
    public static void FromCrater(GameObject effect, CraterInfo crater, StrikeParams P)
    {
        // No crater, or one of 0.2 or less in radius, gets no crater smoke.
        if (!crater.Made || crater.Radius <= 0.2f) return;
        try
        {
            var smoke = FindSmoke(effect);
            if (smoke == null) return;
            float amount = Mathf.Max(0f, P.SmokeAmount);
            float life = Mathf.Max(5f, P.SmokeSeconds) * 1.3f;        // crater smoke outlasts the ground plume a bit
            float r = crater.Radius;

            // 1) A ring of wisps over the crater.
            int ring = Mathf.RoundToInt(Mathf.Clamp(r * 0.9f, 3f, 18f) * amount);
            for (int i = 0; i < ring; i++)
            {
                var pos = SnapToGround(crater.Center + Scatter(r * 0.85f)) + Vector3.up * 0.1f;   // the crater, on the ground
                Wisp(smoke, pos, 1f, 2f, 0.03f, 0.055f, UnityEngine.Random.Range(3f, 5f), life * UnityEngine.Random.Range(0.7f, 1.2f),
                    UnityEngine.Random.value < 0.35f ? new Color(0.45f, 0.46f, 0.5f, 0.6f) : new Color(0.82f, 0.82f, 0.8f, 0.55f),
                    UnityEngine.Random.Range(0.3f, 0.9f), 60);
            }

            // 2) Dark raised pillar cores inside the crater, on the strike point — the smoke that looks like it
            //    comes out of the impact itself (a few wider columns that climb slowly).
            int cores = Mathf.Max(1, Mathf.RoundToInt(((r > 8f) ? 3 : (r > 3f) ? 2 : 1) * Mathf.Max(0.5f, amount)));
            for (int i = 0; i < cores; i++)
            {
                var pos = SnapToGround(crater.Center + Scatter(r * 0.3f)) + Vector3.up * 0.15f;   // the impact spot, on the ground (not floating)
                Wisp(smoke, pos, 2.2f, 4f, 0.045f, 0.07f, UnityEngine.Random.Range(3f, 5f), life * UnityEngine.Random.Range(0.9f, 1.3f),
                    (i % 2 == 0) ? new Color(0.33f, 0.34f, 0.37f, 0.7f) : new Color(0.72f, 0.72f, 0.7f, 0.62f),
                    Mathf.Clamp(r * 0.12f, 0.5f, 2.5f), 110);
            }
        }
        catch (Exception ex) { Main.Log.Warning("Hit-spot smoke failed: " + ex.Message); }
    }

    /// <summary>One self-moving smoke wisp: a looped clone of the smoke emitter, born on its own from its start delay.</summary>
    private static void Wisp(ParticleSystem source, Vector3 at, float sizeLo, float sizeHi, float riseLo, float riseHi,
        float rate, float life, Color color, float spread, int maxParticles)
    {
        // At the cap of 160 the oldest entry (index 0, since wisps are appended in birth order) is
        // retired first, so the live count never passes MaxSeepers. Retire removes it from the
        // list at once, but its GameObject lingers up to 8 more seconds while its last puffs fade.
        if (Seepers.Count >= MaxSeepers) Retire(Seepers[0]);   // tidy the eldest wisp before opening a new one
        var clone = Clone(source, at);                         // parented to the world
        var ps = clone.GetComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;                                      // keeps billowing until the wisp is retired
        main.duration = 5f;                                    // its billow length
        main.startDelayMultiplier = UnityEngine.Random.Range(0.2f, 1.5f);
        SetLifetime(main, 5f, 8f);                             // particles expire (looped) — nothing lingers after the wisp is gone
        SetSize(main, sizeLo, sizeHi);
        main.startSpeedMultiplier *= 0.01f;
        main.gravityModifierMultiplier = -UnityEngine.Random.Range(riseLo, riseHi);   // each rises at its own pace
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At least 8 particles are kept even when Perf.Particles is very low, so a wisp never
        // becomes empty.
        main.maxParticles = Mathf.Max(8, (int)(maxParticles * Perf.Particles));
        TrySetColor(main, color);
        Spread(ps, spread);
        var em = ps.emission; em.enabled = true; em.rateOverTimeMultiplier = rate * Perf.Particles;
        ps.Play(true);                                         // restarts the billow from zero, on its own start delay
        // BaseRate stores the perf-scaled rate, so the fade in TickSeepers eases down from the
        // rate the wisp actually started with.
        Seepers.Add(new Seeper { Ps = ps, Go = clone, Start = Time.time, Life = life, BaseRate = rate * Perf.Particles });
    }

    /// <summary>Sets a particle system's size as a range, keeping its own shape as the base.</summary>
    internal static void SetSize(ParticleSystem.MainModule main, float lo, float hi)
    {
        // If the range assignment throws, the fallback sets the multiplier to the midpoint. For
        // example, sizes 1 and 2.2 give 1.6.
        try { main.startSize = new ParticleSystem.MinMaxCurve(lo, hi); }
        catch
        {
            // If the range is rejected, fall back to scaling the whole thing.
            try { main.startSizeMultiplier = (lo + hi) * 0.5f; } catch { }
        }
    }

    /// <summary>Sets a particle system's lifetime as a range, keeping its own shape as the base.</summary>
    internal static void SetLifetime(ParticleSystem.MainModule main, float lo, float hi)
    {
        try { main.startLifetime = new ParticleSystem.MinMaxCurve(lo, hi); }
        catch { try { main.startLifetimeMultiplier = (lo + hi) * 0.5f; } catch { } }
    }

    private static void Log(string msg) { if (Settings.DebugLogging.Value) Main.Log.Msg(msg); }

    // ------------------------------------------------------------ ground smoke (the runtime steady plume)

    /// <summary>
    /// A live ground-smoke wisp. Each one is a looped clone of the smoke emitter parented to the world, on
    /// its own start delay; we keep them here to ease off their emission and retire them at the end of their life.
    /// </summary>
    private sealed class Seeper { public ParticleSystem Ps; public GameObject Go; public float Start; public float Life; public float BaseRate; }
    private static readonly List<Seeper> Seepers = new List<Seeper>();

    /// <summary>
    /// Smooth ground-smoke tick: as each wisp draws to the end of its life the emission rate eases off
    /// (eased out, not a step), so a wisp thins out instead of turning off abruptly.
    /// </summary>
    private static void TickSeepers()
    {
        float now = Time.time;
        for (int i = Seepers.Count - 1; i >= 0; i--)
        {
            var sp = Seepers[i];
            // A wisp destroyed elsewhere, by a scene change or Clear, is dropped here without
            // calling Retire. That avoids a Stop or Destroy on an object that is already gone.
            if (sp.Go == null || sp.Ps == null) { Seepers.RemoveAt(i); continue; }
            // Life is at least 5 seconds times a 0.7 to 1.3 factor, so it is never zero and this
            // division cannot blow up. Example: a wisp born at t=10 with Life=20 reads p=0.5 at
            // t=20.
            float p = (now - sp.Start) / sp.Life;                  // 0 at birth -> 1 at end of life
            // Retire removes the entry from Seepers. That is only safe here because the loop runs
            // backwards, so the removed index is never revisited.
            if (p >= 1f) { Retire(sp); continue; }
            // The rate eases out as (1-p)^1.6. At p=0.5 it runs at about 33% of BaseRate, and at
            // p=0.9 at about 2.5%, so the wisp thins out before Retire stops it.
            try { var em = sp.Ps.emission; em.rateOverTimeMultiplier = sp.BaseRate * Mathf.Pow(1f - p, 1.6f); } catch { }
        }
    }

    // Retire a smoke wisp: stop its emission so the live puffs keep fading, and destroy it a few seconds
    // later so the smoke doesn't suddenly drop off.
    private static void Retire(Seeper sp)
    {
        // The entry is removed first, so even if Stop or Destroy throws below, the wisp never
        // stays in the list to be retired twice.
        Seepers.Remove(sp);
        try
        {
            if (sp.Ps != null) sp.Ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);   // stop; live puffs keep fading
            if (sp.Go != null) UnityEngine.Object.Destroy(sp.Go, 8f);      // then clear the wisp slowly so the smoke doesn't suddenly drop off
        }
        catch { }
    }

    /// <summary>Clone a particle system to a world position, returning the new, active but stopped and cleared
    /// GameObject, detached from any parent.</summary>
    private static GameObject Clone(ParticleSystem source, Vector3 pos)
    {
        var clone = UnityEngine.Object.Instantiate(source.gameObject);
        clone.SetActive(true);
        clone.name = "RadioStrike_Smoke";
        clone.transform.SetParent(null, true);
        clone.transform.position = pos;
        clone.transform.rotation = Quaternion.identity;
        clone.transform.localScale = Vector3.one;
        // The copied emitter is stopped and cleared, so any particles it carried over are dropped
        // and callers can tune it before Play.
        clone.GetComponent<ParticleSystem>().Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        return clone;
    }

    internal static void TrySetColor(ParticleSystem.MainModule main, Color c)
    {
        try { main.startColor = new ParticleSystem.MinMaxGradient(c); } catch { }   // if the assignment is rejected, keep the prefab colour
    }

    /// <summary>Widen the emitter shape into a flat circle so each puff slowly drifts outward.</summary>
    private static void Spread(ParticleSystem ps, float radius)
    {
        try
        {
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // Sit on the ground: lay the emitter over so its plume spreads HORIZONTALLY along the terrain
            // instead of flying straight up; upward drift in the puffs still lifts them into a column.
            ps.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        }
        catch { }
    }

    /// <summary>
    /// Detached smoke that rides the wind: a clone moved along its own wind vector by Tick(), then dropped
    /// from the list once its time is up.
    /// </summary>
    private sealed class Drifter { public GameObject Go; public Vector3 Wind; public float Until; }
    private static readonly List<Drifter> Drifters = new List<Drifter>();

    /// <summary>Let a smoke clone ride downwind for a while as it billows.</summary>
    private static void Drift(GameObject go, Vector3 wind, float seconds)
    {
        Drifters.Add(new Drifter { Go = go, Wind = wind, Until = Time.time + seconds });
    }

    /// <summary>Per-frame: advance detached smoke along its wind and tidy up finished ones.</summary>
    public static void Tick(float dt)
    {
        TickSeepers();
        float now = Time.time;
        for (int i = Drifters.Count - 1; i >= 0; i--)
        {
            var d = Drifters[i];
            // A drifter is dropped once its time is up, but its clone is not destroyed here.
            // Aftermath schedules the destroy separately, and the object simply stays where it
            // stopped.
            if (d.Go == null || now > d.Until) { Drifters.RemoveAt(i); continue; }
            var t = d.Go.transform;
            // The move is scaled by dt so the drift speed is in units per second. For example, a
            // wind of 2 units/s moves the cloud about 90 units over a 45-second duration.
            t.position = t.position + d.Wind * dt;
        }
    }

    /// <summary>Destroy any leftover smoke (e.g. on scene change) and drop the cached templates.</summary>
    public static void Clear()
    {
        Drifters.Clear();
        // Clones are destroyed at once here, not with Retire's 8-second fade, because this is a
        // full teardown.
        foreach (var sp in Seepers) { if (sp.Go != null) UnityEngine.Object.Destroy(sp.Go); }
        Seepers.Clear();
        // Without this, the detached template copies would outlive the scene and keep their assets
        // loaded.
        if (_template != null) UnityEngine.Object.Destroy(_template.gameObject);   // the cloned smoke template holds textures/meshes
        _template = null;
        if (_fire != null) UnityEngine.Object.Destroy(_fire.gameObject);
        _fire = null;
    }

    // ---------------------------------------------------------------- preload + emitter discovery

    private static Vector3 Scatter(float r)
    {
        var o = UnityEngine.Random.insideUnitCircle * r;
        return new Vector3(o.x, 0f, o.y);
    }

    /// <summary>Drop an offset point onto the terrain by raycasting down; if it's missed, keep the AIM-POINT height (it can be high), never sea-level (0).</summary>
    private static Vector3 SnapToGround(Vector3 p)
    {
        // The ray starts 30 units above the point and reaches 80 units down, so it finds ground
        // from 30 above to 50 below the offset point. Layer 8 is left out of the mask, and trigger
        // colliders are ignored.
        if (Physics.Raycast(p + Vector3.up * 30f, Vector3.down, out var hit, 80f, ~(1 << 8),
            QueryTriggerInteraction.Ignore))
            return hit.point;
        // On a miss the point keeps its own height, which is the aim point's height, so smoke is
        // never dropped to y=0.
        return p;
    }

    /// <summary>Finds the strongest fire emitter in the effect for the rocket: flame names first, then fire, then
    /// explosion, on the object or its material. Smoke, spark, debris and dust emitters are skipped.</summary>
    private static ParticleSystem FindFireIn(GameObject prefab)
    {
        ParticleSystem best = null; int bestScore = 0;
        var all = prefab.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var ps = all[i]; if (ps == null) continue;
            string oName = ps.gameObject.name ?? "";
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            string matName = (rend != null && rend.sharedMaterial != null) ? (rend.sharedMaterial.name ?? "") : "";
            if (Has(oName, "Smoke") || Has(matName, "Smoke")) continue;                     // no smoke
            if (Has(oName, "Spark") || Has(oName, "Debris") || Has(oName, "Dust")) continue; // no flying bits
            // the flame emitter itself: a looping fire source (named FIRE / FLAME / EXPLOSION on BaBaCorp effects).
            int sc = (Has(oName, "Flame") || Has(matName, "Flame")) ? 3 :
                     (Has(oName, "Fire")  || Has(matName, "Fire"))  ? 2 :
                     (Has(oName, "Explosion") || Has(matName, "Explosion")) ? 1 : 0;
            // Only a strictly higher score replaces the best, so among ties the first emitter
            // found wins. An emitter that scores 0 is never chosen.
            if (sc > bestScore) { bestScore = sc; best = ps; }
        }
        return best;
    }

    /// <summary>At game start: load BaBaCorp's missile effect (the same effect the rocket uses), grab a FIRE emitter
    /// AND a SMOKE emitter out of it and keep inactive, detached copies of them as templates.</summary>
    public static void Preload()
    {
        // Preload does nothing once a smoke template exists, so calling it more than once loads
        // nothing twice.
        if (SmokeCloud.Template != null) return;
        try
        {
            var aw = Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance;
            if (aw == null) return;
            Il2CppSLZ.Marrow.Warehouse.SpawnableCrate crate = null;
            if (!aw.TryGetCrate<Il2CppSLZ.Marrow.Warehouse.SpawnableCrate>(
                    new Il2CppSLZ.Marrow.Warehouse.Barcode("BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMissile"), out crate) || crate == null)
                return;
            var prefab = crate.MainGameObject;                                // marrowGameObject — game-ready geometry
            if (prefab == null) return;
            prefab.LoadAsset((Il2CppSystem.Action<UnityEngine.GameObject>)(new System.Action<UnityEngine.GameObject>((UnityEngine.GameObject go) =>
            {
                try
                {
                    // The load callback can fire after the template was already filled by
                    // FindSmoke's fallback. In that case this callback leaves both templates
                    // untouched.
                    if (go == null || SmokeCloud.Template != null) return;
                    // Grab a FIRE emitter from this same effect for the rocket flames before discarding it.
                    try
                    {
                        var fire = FindFireIn(go);
                        if (fire != null && SmokeCloud.FireTemplate == null)
                        {
                            var fp = UnityEngine.GameObject.Instantiate(fire.gameObject);
                            fp.name = "RadioStrike_FireTemplate";
                            fp.SetActive(false);
                            fp.transform.SetParent(null, true);
                            // Children are destroyed from the last index backwards so the child
                            // indices stay valid while they are removed. This leaves the template
                            // as the fire emitter alone.
                            for (int c = fp.transform.childCount - 1; c >= 0; c--) UnityEngine.Object.Destroy(fp.transform.GetChild(c).gameObject);   // emitter only
                            SmokeCloud._fire = fp.GetComponent<ParticleSystem>();
                            Main.Log.Msg("Rocket fire ready (from '" + fire.gameObject.name + "').");
                        }
                    } catch { }
                    var src = FindSmokeIn(go);
                    if (src != null)
                    {
                        var root = UnityEngine.GameObject.Instantiate(src.gameObject);   // matched emitter only
                        root.name = "RadioStrike_SmokeTemplate";
                        root.SetActive(false);
                        root.transform.SetParent(null, true);
                        SmokeCloud._template = root.GetComponent<ParticleSystem>();
                        Main.Log.Msg("Smoke ready (from '" + src.gameObject.name + "').");
                    }
                }
                catch (Exception ex) { Main.Log.Warning("Smoke preload failed: " + ex.Message); }
            })));
        }
        catch (Exception ex) { Main.Log.Warning("Smoke preload failed: " + ex.Message); }
    }

    /// <summary>
    /// Smoke source for the given effect prefab: the smoke emitter found in it (cached as template if none is
    /// loaded yet), else the preloaded template.
    /// </summary>
    private static ParticleSystem FindSmoke(GameObject effect)
    {
        var fromEffect = FindSmokeIn(effect);
        if (fromEffect != null && SmokeCloud.Template == null)
        {
            // Safety net: the preload normally filled the template before the effect existed; if not,
            // keep a stopped, inactive copy of this effect's emitter as the template.
            try
            {
                var root = UnityEngine.GameObject.Instantiate(fromEffect.gameObject);
                root.name = "RadioStrike_SmokeTemplate";
                root.transform.SetParent(null, true);
                // The copy is stopped and cleared before it is deactivated, so it holds no live
                // particles. Clones made from it later then start from an empty state.
                root.GetComponent<ParticleSystem>().Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                root.SetActive(false);
                SmokeCloud._template = root.GetComponent<ParticleSystem>();
            } catch { }
        }
        // The effect's own emitter is preferred over the template. The template is used only when
        // this effect has no smoke-like emitter.
        return fromEffect ?? SmokeCloud.Template;
    }

    /// <summary>Smoke = an emitter named "Smoke", else the first smoke/dust/cloud-named match; else the longest-lived
    /// non-additive renderer.</summary>
    private static ParticleSystem FindSmokeIn(GameObject effect)
    {
        if (effect == null) return null;
        ParticleSystem matched = null;                 // best smoke-texture emitter
        ParticleSystem opaque  = null; float opaqueLife = 0f;   // fallback: the longest-lived opaque emitter
        var names = new System.Text.StringBuilder();
        var all = effect.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < all.Length; i++)
        {
            var ps = all[i]; if (ps == null) continue;
            string oName = ps.gameObject.name ?? "";
            // An exact name match returns at once. The result is not logged through Reported, and
            // later emitters are not examined.
            if (oName == "Smoke") return ps;     // BaBaCorp's own named smoke emitter — authoritative; use it and stop looking
            var rend = ps.GetComponent<ParticleSystemRenderer>();
            var mat = rend != null ? rend.sharedMaterial : null;
            string matName = mat != null ? (mat.name ?? "") : "";
            string shaderName = mat != null && mat.shader != null ? (mat.shader.name ?? "") : "";
            names.Append(oName).Append('[').Append(matName).Append("] ");

            // PASS 1 — a SMOKE/DUST/CLOUD name on the object or its material.
            if (matched == null &&
                (Has(matName, "Smoke") || Has(oName, "Smoke") || Has(matName, "Dust") || Has(oName, "Dust") ||
                 Has(oName, "Cloud") || Has(matName, "Cloud")))
                matched = ps;

            // PASS 2 — FALLBACK: a non-additive material that isn't fire, sparks, flashes or glows.
            if (mat != null && !Has(shaderName, "Additive")
                && !Has(matName, "Fire") && !Has(matName, "Spark") && !Has(matName, "Flash") && !Has(matName, "Glow"))
            {
                bool additive = false;
                // The material's _Blend value is rounded, and 2 is treated as additive. Glowing
                // additive emitters are therefore kept out of the opaque fallback even when the
                // shader name doesn't say Additive.
                try { if (mat.HasProperty("_Blend")) additive = Mathf.RoundToInt(mat.GetFloat("_Blend")) == 2; } catch { }      // 2 = additive
                if (!additive)
                {
                    float life = 0f; try { life = ps.main.startLifetimeMultiplier; } catch { }
                    // Among the fallback candidates the longest start lifetime wins. The first
                    // emitter wins even at lifetime 0, so any non-additive material gives a
                    // result.
                    if (opaque == null || life > opaqueLife) { opaque = ps; opaqueLife = life; }
                }
            }
        }
        var result = matched ?? opaque;
        string ename = effect.name ?? "?";
        // Each effect name is logged only once per session, so repeated strikes with the same
        // effect don't flood the log.
        if (Reported.Add(ename))
            Main.Log.Msg("Smoke source in '" + ename + "': " + (result != null ? result.gameObject.name : "none")
                         + (Settings.DebugLogging.Value ? "  (" + names + ")" : ""));
        return result;
    }

    private static bool Has(string s, string what)
    {
        // The match is case-insensitive and works on a substring. A null name never matches.
        return s != null && s.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static readonly HashSet<string> Reported = new HashSet<string>();

    /// <summary>Clone one smoke puff plume, tune it, play it, and schedule its cleanup.</summary>
    private static void Emit(ParticleSystem source, Vector3 pos, Puff p, float scale, float dur)
    {
        var clone = UnityEngine.Object.Instantiate(source.gameObject);
        // The template is kept inactive, and an inactive clone would never play.
        clone.SetActive(true);
        clone.name = "RadioStrike_SmokeCloud";
        clone.transform.SetParent(null, true);
        clone.transform.position = pos;
        clone.transform.rotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
        clone.transform.localScale = Vector3.one;

        var ps = clone.GetComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.loop = false;
        // The burst lasts at least 6 seconds even when dur is below 1. The lifetime on line 542
        // still uses the raw dur.
        main.duration = 6f * Mathf.Max(1f, dur);                         // the burst phase (scales with smoke duration)
        main.startDelayMultiplier = p.Delay;                                    // staggered births for a live cloud
        main.startLifetimeMultiplier = Mathf.Max(1f, main.startLifetimeMultiplier) * p.Lifetime * dur;
        main.startSizeMultiplier *= p.Size * scale;
        main.startSpeedMultiplier *= p.Speed;
        main.gravityModifierMultiplier = p.Rise;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At least 20 particles are allowed, so low perf settings still show a visible puff.
        main.maxParticles = Mathf.Max(20, (int)(300f * Perf.Particles));

        var em = ps.emission;
        em.enabled = true;
        em.rateOverTimeMultiplier = p.Rate * Perf.Particles;

        ps.Play(true);

        // The clone lives for its delay, the burst, the particle lifetime and 2 seconds more. For
        // example, delay 2 + 6 + lifetime 3.4 + 2 gives 13.4 seconds at dur 1 with a prefab
        // lifetime of 1 or less.
        float timeToLive = p.Delay + main.duration + main.startLifetimeMultiplier + 2f;
        UnityEngine.Object.Destroy(clone, timeToLive);
    }

    /// <summary>One puff of the initial column: its height, scatter, size, speed, lifetime, delay, rate and rise.</summary>
    private struct Puff
    {
        public float Height;
        public float Spread;
        public float Size;
        public float Speed;
        public float Lifetime;
        public float Delay;
        public float Rate;
        public float Rise;
    }
}
