/*
 * Spawns explosion effects from a content mod's crates, scales their damage, force and reach, and
 * plays distance-shaped explosion sounds. Outside a lobby an effect is spawned here through
 * SpawnCrate; inside one, each spawn call leaves a Claim, each lobby-spawned object reported to
 * OnNetArrived leaves an Arrival, and whichever comes second pairs with the nearest earlier one of
 * the same barcode within the match distance. Tick must run regularly: it expires claims and
 * arrivals and fires delayed nuke follow-ups. Clear empties all four collections after a map
 * reload.
 */
using System.Collections.Generic;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.VoidLogic;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace RadioStrike;

internal static class Effects
{
    /// <summary>
    /// Crate barcodes handed to Has and the spawn methods.
    /// </summary>
    public const string SmallBigDamage = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage";
    public const string MedBigDamage = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMedBigDamge";
    public const string Missile = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMissile";
    public const string MicroNuke = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMicroNuke";
    public const string SmokeGrenade = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmokeGrenade";

    private const float SpeedOfSound = 343f;
    /// <summary>
    /// Set once the missing-effect warning has been shown; Clear leaves it set, so the warning
    /// appears at most once per run.
    /// </summary>
    private static bool _warnedMissing;
    /// <summary>
    /// Counts play failures in PlayNow so only the first three are logged.
    /// </summary>
    private static int _audioWarn;

    // --- spawning ---

    /// <summary>Is an effect crate present in the game's warehouse? Checking this never loads a thing.</summary>
    public static bool Has(string barcode)
    {
        // With the effect-mod setting off every barcode counts as missing, which sends callers to
        // their fallback.
        if (!Settings.UseEffectMod.Value || string.IsNullOrEmpty(barcode)) return false;
        try
        {
            var ws = AssetWarehouse.Instance;
            return ws != null && ws.HasCrate(new Barcode(barcode));
        }
        catch { return false; }
    }

    public static void WarnIfMissing()
    {
        if (_warnedMissing) return;
        // Only MedBigDamage is probed; if it is present nothing is reported, whatever the other
        // barcodes.
        if (!Settings.UseEffectMod.Value || Has(MedBigDamage)) return;
        _warnedMissing = true;
        Main.Log.Warning("Miscellaneous Explosive Devices (BaBaCorp) not found. Using the built-in fallback explosions.");
        Radio.Notify("Frontline", "Install 'Miscellaneous Explosive Devices' for real explosions.", NotificationType.Warning, 3f);
    }

    /// <summary>
    /// Spawn the visual explosion. Returns false if the effect isn't available,
    /// so the caller can use the fallback instead.
    /// In a lobby the host spawns it for everyone; the arriving object is matched
    /// to this call and gets its scale, multipliers and extras here.
    /// </summary>
    public static bool SpawnExplosion(string barcode, Vector3 pos, bool muteEffectSound, float scale,
        float radiusScale, StrikeParams P, System.Action<GameObject> onSpawned = null,
        float matchDistance = 3f)
    {
        if (P == null) P = new StrikeParams();
        if (Net.InLobby)
        {
            // The host needs the crate itself, while a client only needs the setting on, as it
            // just waits for the host's copy to arrive.
            if (Net.IsHost && !Has(barcode)) return false;
            if (!Net.IsHost && !Settings.UseEffectMod.Value) return false;
            SoundDelay.Expect(pos, muteEffectSound, P.Loudness, P.SoundRange);
            // The claim lives 8 seconds; Tick drops it after that if nothing matching arrived.
            var claim = new Claim { Match = matchDistance, Barcode = barcode, Pos = pos, Scale = scale,
                RadiusScale = radiusScale, P = P, OnSpawned = onSpawned, Until = Time.time + 8f };
            // An object that arrived before this call is used at once; otherwise the claim waits
            // for OnNetArrived.
            if (!TryMatchArrival(claim)) Claims.Add(claim);
            // If the host can't broadcast the spawn, the claim is withdrawn and the effect is
            // spawned only here; Remove does nothing when the claim was already matched.
            if (Net.IsHost && !Net.SpawnForLobby(barcode, pos))
            {
                Claims.Remove(claim);
                return SpawnLocal(barcode, pos, scale, radiusScale, P, onSpawned);
            }
            return true;
        }
        if (!Has(barcode)) return false;
        SoundDelay.Expect(pos, muteEffectSound, P.Loudness, P.SoundRange);
        return SpawnLocal(barcode, pos, scale, radiusScale, P, onSpawned);
    }

    /// <summary>Spawn for looks only: the explosion's force and damage are turned off.</summary>
    public static void SpawnForLooks(string barcode, Vector3 pos, float scale)
    {
        if (!Has(barcode)) return;
        // With Damage and Force at 0, ApplyMultipliers zeroes the effect's damage and push, while
        // Radius 1 leaves its reach at the default.
        var P = new StrikeParams { Damage = 0f, Force = 0f, Radius = 1f, Loudness = 1.6f, SoundRange = 150f };
        SoundDelay.Expect(pos, false, P.Loudness, P.SoundRange);
        SpawnLocal(barcode, pos, scale, 1f, P, null);
    }

    /// <summary>
    /// Spawn the effect locally only, with the given multipliers.
    /// Returns false if the effect isn't available.
    /// </summary>
    public static bool SpawnHere(string barcode, Vector3 pos, float scale, StrikeParams P)
    {
        if (!Has(barcode)) return false;
        return SpawnLocal(barcode, pos, scale, 1f, P, null);
    }

    private static bool SpawnLocal(string barcode, Vector3 pos, float scale, float radiusScale, StrikeParams P,
        System.Action<GameObject> onSpawned)
    {
        try
        {
            // Scale is floored at 0.1; the callback scales the spawned object before the caller's
            // extras see it, and extras that throw are caught and logged only with debug logging
            // on.
            HelperMethods.SpawnCrate(barcode, pos, Quaternion.identity, Vector3.one * Mathf.Max(0.1f, scale),
                true, (System.Action<GameObject>)(go =>
                {
                    ApplyMultipliers(go, radiusScale, P);
                    try { onSpawned?.Invoke(go); }
                    catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Explosion extras failed: " + e.Message); }
                }));
            return true;
        }
        catch (System.Exception e)
        {
            // Only a throw from SpawnCrate itself lands here; failures inside the callback are
            // handled there.
            Main.Log.Warning("Spawning " + barcode + " failed: " + e.Message);
            return false;
        }
    }

    /// <summary>A lobby effect arrived. Match it to the nearest claim; otherwise keep it for a claim that comes later.</summary>
    public static void OnNetArrived(string barcode, GameObject go)
    {
        // With extras disallowed or the mod disabled, arriving objects get neither scaling nor
        // extras.
        if (go == null || !Net.ExtrasAllowed || !Settings.Enabled.Value) return;
        try
        {
            var pos = go.transform.position;
            // Scale is reset to 1 so an unmatched object starts plain; Finish rescales it only
            // when its claim asks for another scale.
            go.transform.localScale = Vector3.one;
            Claim best = null;
            var bestD = float.MaxValue;
            foreach (var c in Claims)
            {
                if (c.Barcode != barcode) continue;
                var d = (c.Pos - pos).sqrMagnitude;
                // Distances are compared squared: with Match 3, an object 2.5 away (6.25 < 9)
                // qualifies, and the closest qualifying claim wins.
                if (d < c.Match * c.Match && d < bestD) { bestD = d; best = c; }
            }
            if (best != null)
            {
                Claims.Remove(best);
                Finish(best, go);
                return;
            }
            // An unclaimed object is kept 6 seconds, or until destroyed, for a later
            // SpawnExplosion call to pick up.
            Arrivals.Add(new Arrival { Barcode = barcode, Go = go, Pos = pos, Until = Time.time + 6f });
        }
        catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Lobby explosion pickup failed: " + e.Message); }
    }

    private static bool TryMatchArrival(Claim c)
    {
        Arrival best = null;
        // Starting from the squared match distance makes it both the cut-off and the first best,
        // so only arrivals strictly closer than Match count.
        var bestD = c.Match * c.Match;
        foreach (var a in Arrivals)
        {
            if (a.Barcode != c.Barcode || a.Go == null) continue;
            var d = (a.Pos - c.Pos).sqrMagnitude;
            if (d < bestD) { bestD = d; best = a; }
        }
        if (best == null) return false;
        Arrivals.Remove(best);
        Finish(c, best.Go);
        return true;
    }

    private static void Finish(Claim c, GameObject go)
    {
        if (go == null) return;
        // Scale 1 is skipped because OnNetArrived already set it; the 0.1 floor matches
        // SpawnLocal.
        if (!Mathf.Approximately(c.Scale, 1f))
            go.transform.localScale = Vector3.one * Mathf.Max(0.1f, c.Scale);
        ApplyMultipliers(go, c.RadiusScale, c.P);
        try { c.OnSpawned?.Invoke(go); }
        catch (System.Exception e) { if (Settings.DebugLogging.Value) Main.Log.Warning("Explosion extras failed: " + e.Message); }
    }

    public static bool SpawnNuke(Vector3 p, float size, StrikeParams P, System.Action<GameObject> onSpawned = null)
    {
        // Size, clamped to 1..6, serves as both effect scale and radius scale.
        size = Mathf.Clamp(size, 1f, 6f);
        if (!SpawnExplosion(MicroNuke, p, true, size, size, P, onSpawned, 3f)) return false;

        // Follow-up blasts: size 3 gives round(2 × 3) = 6 extras on a ring of 12, each 7.2 to 12
        // out at 60-degree steps jittered by up to 0.3 rad and scaled 1.8; size 1 gives none and
        // size 6 gives 15, clamped to 12.
        var extra = Mathf.Clamp(Mathf.RoundToInt((size - 1f) * 3f), 0, 12);
        var ring = 4f * size;
        var hit = new RaycastHit();
        for (var i = 0; i < extra; i++)
        {
            var a = (float)i / extra * Mathf.PI * 2f + Random.Range(-0.3f, 0.3f);
            var local = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * ring * Random.Range(0.6f, 1f);
            var pos = p + local;
            // Each point drops to the first surface hit by a ray cast down from 20 above, skipping
            // layer 8 and triggers; with no hit within 50 it keeps the ring height.
            if (Physics.Raycast(pos + Vector3.up * 20f, Vector3.down, out hit, 50f,
                    ~(1 << 8),
                    QueryTriggerInteraction.Ignore))
                pos = hit.point;

            // Match is ring + 3 so a delayed lobby spawn still pairs with its spread-out arrival;
            // Tick fires each 0.05 to 0.45 s later with Mute set.
            Later.Add(new LaterSpawn
            {
                Match = ring + 3f, Barcode = MicroNuke, Pos = pos, Due = Time.time + Random.Range(0.05f, 0.45f),
                Mute = true, Scale = size * 0.6f, RadiusScale = size * 0.6f, P = P
            });
        }
        return true;
    }

    /// <summary>
    /// A pending request for a lobby-spawned effect: what was asked where, the scaling and extras
    /// to apply on arrival, and when it expires.
    /// </summary>
    private sealed class Claim
    {
        public string Barcode;
        public Vector3 Pos;
        public float Scale;
        public float RadiusScale;
        public float Until;
        public StrikeParams P;
        public System.Action<GameObject> OnSpawned;
        public float Match = 3f;
    }

    private sealed class Arrival { public string Barcode; public GameObject Go; public Vector3 Pos; public float Until; }
    private static readonly List<Claim> Claims = new();
    private static readonly List<Arrival> Arrivals = new();

    /// <summary>A visual explosion that is spawned a little after its strike.</summary>
    private struct LaterSpawn
    {
        public float Match;
        public string Barcode;
        public Vector3 Pos;
        public float Due;
        public bool Mute;
        public float Scale, RadiusScale;
        public StrikeParams P;
    }

    private static readonly List<LaterSpawn> Later = new();

    public static void Tick()
    {
        var now = Time.time;
        // Lists run backwards so RemoveAt doesn't skip the next entry.
        for (var i = Claims.Count - 1; i >= 0; i--) if (now > Claims[i].Until) Claims.RemoveAt(i);
        for (var i = Arrivals.Count - 1; i >= 0; i--)
            if (now > Arrivals[i].Until || Arrivals[i].Go == null) Arrivals.RemoveAt(i);
        // Due follow-ups go through SpawnExplosion, so in a lobby they create claims of their own
        // with their wider Match; one that fails to spawn is dropped, not retried.
        for (var i = Later.Count - 1; i >= 0; i--)
        {
            if (now < Later[i].Due) continue;
            var l = Later[i];
            Later.RemoveAt(i);
            SpawnExplosion(l.Barcode, l.Pos, l.Mute, l.Scale, l.RadiusScale, l.P, null, l.Match);
        }
    }

    /// <summary>
    /// Scales an explosion's lethality (Damage), knockback (Force) and reach
    /// (Radius). Values are relative to the effect's own defaults, so 1 leaves
    /// the mod's explosion untouched. Radius also widens the trigger volume.
    /// </summary>
    private static void ApplyMultipliers(GameObject go, float radiusScale, StrikeParams P)
    {
        if (go == null) return;
        // Negative multipliers become 0; each radius factor is floored at 0.1, so Radius 2 with
        // radiusScale 1.5 gives 3.
        var dmgMul = Mathf.Max(0f, P.Damage);
        var forceMul = Mathf.Max(0f, P.Force);
        var radMul = Mathf.Max(0.1f, P.Radius) * Mathf.Max(0.1f, radiusScale);
        // Nothing happens when all factors are 1 and the object was never scaled; an object
        // already in Originals goes on, so factors of 1 restore its first-seen values.
        if (Mathf.Approximately(dmgMul, 1f) && Mathf.Approximately(forceMul, 1f)
            && Mathf.Approximately(radMul, 1f) && !Originals.ContainsKey(go.GetInstanceID())) return;
        try
        {
            var id = go.GetInstanceID();
            var dv = go.GetComponentInChildren<DamageVolume>(true);
            var esf = go.GetComponentInChildren<SimpleExplosionForce>(true);
            var trigger = dv != null ? dv.GetComponent<SphereCollider>() : null;

            // The first values seen for an object are stored by instance id and every later call
            // scales from those, so applying 2× twice still gives 2×, not 4×.
            if (!Originals.TryGetValue(id, out var o))
            {
                o = new Original();
                if (dv != null)
                {
                    o.Damage = dv._damage;
                    o.MapHigh = dv._mapHigh;
                    o.Effective = dv._effectiveDistance;
                    o.DistMin = dv.distanceMinimum;
                    o.DistMax = dv.distanceMaximum;
                }
                if (esf != null) { o.Power = esf.power; o.ForceRadius = esf.radius; }
                if (trigger != null) o.TriggerRadius = trigger.radius;
                Originals[id] = o;
            }

            if (dv != null)
            {
                dv._damage = o.Damage * dmgMul;
                dv._mapHigh = o.MapHigh * dmgMul;
                dv._effectiveDistance = o.Effective * radMul;
                dv.distanceMinimum = o.DistMin * radMul;
                dv.distanceMaximum = o.DistMax * radMul;
            }
            if (esf != null) { esf.power = o.Power * forceMul; esf.radius = o.ForceRadius * radMul; }
            if (trigger != null) trigger.radius = o.TriggerRadius * radMul;
        }
        catch (System.Exception e)
        {
            if (Settings.DebugLogging.Value) Main.Log.Warning("Could not scale explosion: " + e.Message);
        }
    }

    private sealed class Original
    {
        public float Damage, MapHigh, Effective, DistMin, DistMax, Power, ForceRadius, TriggerRadius;
    }
    /// <summary>
    /// Keyed by GetInstanceID; entries stay until Clear.
    /// </summary>
    private static readonly Dictionary<int, Original> Originals = new();

    /// <summary>Forget scalings (call when the map reloads and the objects are gone).</summary>
    public static void Clear()
    {
        Originals.Clear();
        Later.Clear();
        Claims.Clear();
        Arrivals.Clear();
    }

    /// <summary>An explosion sound, heard after the time the sound takes to travel to the listener.</summary>
    public static void PlayDistant(AudioClip clip, Vector3 pos, float volume, float minDistance, float pitch)
    {
        if (clip == null) return;
        var head = BoneLib.Player.Head;
        var d = head != null ? Vector3.Distance(head.position, pos) : 0f;
        // The delay is distance over 343 m/s: 686 away waits 2 s; with no head the sound is
        // scheduled without delay.
        var travel = d / SpeedOfSound;
        SoundDelay.Schedule(clip, pos, volume, minDistance, pitch, travel);
    }

    /// <summary>The sound itself, now: see <see cref="PlayDistant"/> for the delayed version.</summary>
    internal static void PlayNow(AudioClip clip, Vector3 pos, float volume, float minDistance, float pitch)
    {
        var head = BoneLib.Player.Head;
        var d = head != null ? Vector3.Distance(head.position, pos) : 0f;
        var go = new GameObject("RadioStrike_Boom");
        go.transform.position = pos;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.playOnAwake = false;
        src.priority = 0; // always outrank normal game sounds
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = Mathf.Max(1f, minDistance);
        src.maxDistance = Mathf.Max(3000f, minDistance * 30f);
        src.dopplerLevel = 0f;
        src.pitch = pitch * (0.96f + UnityEngine.Random.value * 0.08f);

        // Make sure you always hear the hit, near or far.
        var close = Mathf.Lerp(1f, 0.55f, Mathf.InverseLerp(Mathf.Max(150f, minDistance * 2f), 2500f, d));
        var baseVol = Mathf.Max(0f, volume * close * Settings.Volume.Value);

        // Inside a building: muffle and lower it, plus a low rumble through the building.
        var cutoff = Mathf.Clamp(22000f * Mathf.Pow(25f / Mathf.Max(25f, d), 1.1f), 450f, 22000f);
        if (Settings.IndoorMuffle.Value && head != null && Indoors.Shielded(head.position, pos))
        {
            cutoff = Mathf.Min(cutoff, 650f);
            baseVol *= 0.55f;
            Indoors.BuildingRumble(d, volume);
        }
        src.volume = Mathf.Clamp01(baseVol);
        var low = go.AddComponent<AudioLowPassFilter>();
        low.cutoffFrequency = cutoff;

        // Play on the game's gunshot mixer group.
        try { var loudBus = BoneLib.Audio.Gunshot; if (loudBus != null) src.outputAudioMixerGroup = loudBus; } catch { }

        src.Play();
        if (!src.isPlaying && _audioWarn++ < 3)
            Main.Log.Warning($"Strike audio: '{clip.name}' didn't start playing (audio voices full or clip not loaded).");

        // Volume above 1 is played as extra overlapping copies.
        var extra = baseVol - 1f;
        // A baseVol of 2.5 plays the main source at 1 plus copies at 1 and 0.5; at most three
        // copies are added, so anything above 4 is lost.
        for (var i = 0; extra > 0.01f && i < 3; i++, extra--)
        {
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.playOnAwake = false; s.spatialBlend = 1f; s.priority = 0;
            s.rolloffMode = src.rolloffMode; s.minDistance = src.minDistance; s.maxDistance = src.maxDistance;
            s.dopplerLevel = 0f; s.pitch = src.pitch; s.volume = Mathf.Clamp01(extra);
            s.outputAudioMixerGroup = src.outputAudioMixerGroup; s.Play();
        }

        // The object and all its sources go once the clip ends at its pitch, plus half a second: a
        // 4 s clip at pitch 0.8 lasts 5.5 s.
        Object.Destroy(go, clip.length / Mathf.Max(0.1f, src.pitch) + 0.5f);
    }
}
