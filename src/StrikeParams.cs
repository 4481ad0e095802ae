/*
 * Builds the tuning values for one strike from the settings. It reads the per-type entries for the
 * given strike type and shared global entries for nuke size and ground smoke, then forces each
 * value into a fixed range.
 */
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// The tuning values of a strike, resolved from the settings and clamped.
/// </summary>
internal sealed class StrikeParams
{
    /// <summary>
    /// These defaults hold only for an instance built directly; From overwrites every field.
    /// </summary>
    public float Damage = 1f;
    public float Force = 1f;
    public float Radius = 1f;
    public float Loudness = 1f;
    public float SoundRange = 12f;
    public float Debris = 1f;
    public float NukeSize = 1f;
    public float SmokeAmount = 1f;
    public float SmokeSeconds = 90f;
    public float SmokeDuration = 1f;
    public bool GroundSmoke = true;

    /// <summary>
    /// Radius is clamped to 0.1–10, so a setting of 25 yields 10 and -3 yields 0.1. SmokeAmount is
    /// floored at zero before being scaled by Perf.SmokeMul. NukeSize, GroundSmoke and the three
    /// smoke values ignore the type and come from the shared settings.
    /// </summary>
    public static StrikeParams From(StrikeType type)
    {
        var s = Settings.For(type);
        return new StrikeParams
        {
            Damage = Mathf.Max(0f, s.Damage.Value),
            Force = Mathf.Max(0f, s.Force.Value),
            Radius = Mathf.Clamp(s.Radius.Value, 0.1f, 10f),
            Loudness = Mathf.Max(0f, s.Loudness.Value),
            SoundRange = Mathf.Max(1f, s.SoundRange.Value),
            Debris = Mathf.Max(0f, s.Debris.Value),
            NukeSize = Mathf.Clamp(Settings.NukeSize.Value, 1f, 6f),
            GroundSmoke = Settings.GroundSmoke.Value,
            SmokeAmount = Mathf.Max(0f, Settings.GroundSmokeAmount.Value) * Perf.SmokeMul,
            SmokeSeconds = Mathf.Max(5f, Settings.GroundSmokeSeconds.Value),
            SmokeDuration = Mathf.Clamp(Settings.SmokeDuration.Value, 0.2f, 20f),
        };
    }
}
