/*
 * Describes strikes in two ways. StrikePlan is a per-strike record of type, target, aim, caller
 * position, resolved parameters and arrays of impact points and times. StrikeProfile.For maps each
 * strike type to fixed constants: the effect spawnable, sound names, crater size, round count,
 * spread, timing, damage and whistle pitch. Any type without its own arm, Artillery included,
 * takes the default arm. Fields an arm does not set keep their zero, null or false defaults.
 */
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// Params holds the clamped settings; NukeSize is a separate field defaulting to 1, independent of
/// Params.NukeSize.
/// </summary>
internal sealed class StrikePlan
{
    public StrikeType Type;
    public Vector3 Target;
    public Vector3 Aim;
    public Vector3 Caller;
    public StrikeParams Params;
    public Vector3[] Impacts;
    public float[] Times;
    public float NukeSize = 1f;
}

/// <summary>
/// The gun run arm sets only name, effect, rounds, radius, damage and force. Its FallTime,
/// KillZone, crater and sound fields therefore stay 0 or null.
/// </summary>
internal sealed class StrikeProfile
{
    public string Name;
    public string Effect;
    public string Sound;
    public string Incoming;
    public string Ring;
    /// <summary>
    /// Artillery and the bomber raid set CloseReplaces to true alongside CloseSounds. The mini
    /// missile also has CloseSounds but leaves CloseReplaces false.
    /// </summary>
    public string[] CloseSounds;
    /// <summary>
    /// The default of 12 matches StrikeParams.SoundRange and applies to mortar, artillery and the
    /// gun run.
    /// </summary>
    public float SoundRange = 12f;
    public float Volume = 1f;
    public float IncomingVolume = 1f;
    /// <summary>
    /// Only the mini missile arm sets IsNuke and Ring.
    /// </summary>
    public bool IsNuke;
    public bool CloseReplaces;
    public int DebrisCount;
    public float DebrisSize = 1f;
    public float DebrisSpeed = 1f;
    /// <summary>
    /// Only the precision bomb arm sets BigSmoke.
    /// </summary>
    public bool BigSmoke;
    public float CraterRadius;
    public float CraterDepth;
    /// <summary>
    /// Mortar uses 5 rounds with Interval 0.8 and Spread 7, and artillery uses 8 rounds with
    /// Interval 0.5 and Spread 12. Every other type has 1 round with no spread or interval.
    /// </summary>
    public int Rounds;
    public float Spread;
    /// <summary>
    /// No arm sets Spacing, so it is 0 for every profile.
    /// </summary>
    public float Spacing;
    public float Interval;
    public float FallTime;
    public float Radius;
    public float Damage;
    public float Force;
    public float KillZone;
    /// <summary>
    /// In each arm that sets them, the start pitch is above the end pitch, e.g. 2100 to 1100 Hz for
    /// the mortar.
    /// </summary>
    public float WhistleStartHz;
    public float WhistleEndHz;

    /// <summary>
    /// A new instance is built on every call, so changing a returned profile does not affect later
    /// calls.
    /// </summary>
    public static StrikeProfile For(StrikeType t) => t switch
    {
        StrikeType.Mortar => new StrikeProfile
        {
            Name = "Mortar",
            Volume = 2f,
            IncomingVolume = 0.5f,
            Effect = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage",
            Sound = "mortarboom",
            Incoming = "mortarfall",
            CraterRadius = 1.4f,
            CraterDepth = 0.45f,
            Rounds = 5,
            Spread = 7f,
            Interval = 0.8f,
            FallTime = 1.6f,
            Radius = 4f,
            Damage = 40f,
            Force = 12f,
            KillZone = 0.5f,
            WhistleStartHz = 2100f,
            WhistleEndHz = 1100f
        },
        StrikeType.PrecisionBomb => new StrikeProfile
        {
            Name = "Precision Bomb",
            Effect = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMissile",
            CraterRadius = 14f,
            CraterDepth = 4f,
            Sound = "bigbomb",
            Incoming = "bombhiss",
            SoundRange = 200f,
            DebrisCount = 140,
            DebrisSize = 0.55f,
            DebrisSpeed = 1.7f,
            BigSmoke = true,
            Rounds = 1,
            Spread = 0f,
            Interval = 0f,
            FallTime = 3f,
            Radius = 45f,
            Damage = 500f,
            Force = 35f,
            KillZone = 0.8f,
            WhistleStartHz = 1300f,
            WhistleEndHz = 420f
        },
        StrikeType.MiniMissile => new StrikeProfile
        {
            Name = "Mini Missile",
            Effect = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMicroNuke",
            CraterRadius = 3f,
            CraterDepth = 1.1f,
            Sound = "nukeboom",
            CloseSounds = ["nukeclose1", "nukeclose2"],
            Incoming = "nukehiss",
            Ring = "earring",
            IsNuke = true,
            SoundRange = 120f,
            Rounds = 1,
            Spread = 0f,
            Interval = 0f,
            FallTime = 3.4f,
            Radius = 15f,
            Damage = 300f,
            Force = 30f,
            KillZone = 0.6f,
            WhistleStartHz = 1200f,
            WhistleEndHz = 380f
        },
        StrikeType.A10GunRun => new StrikeProfile
        {
            Name = "A-10 Gun Run",
            Effect = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionSmallBigDamage",
            Rounds = 1,
            Radius = 4f,
            Damage = 40f,
            Force = 10f
        },
        StrikeType.BomberRaid => new StrikeProfile
        {
            Name = "Bomber Raid (D-Day)",
            Effect = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMedBigDamge",
            Sound = "artyfar",
            CloseSounds = ["artyclose"],
            CloseReplaces = true,
            SoundRange = 40f,
            Volume = 1.3f,
            CraterRadius = 3.4f,
            CraterDepth = 1.2f,
            DebrisCount = 10,
            DebrisSize = 0.8f,
            DebrisSpeed = 1.2f,
            Rounds = 1,
            FallTime = 6f,
            Radius = 16f,
            Damage = 160f,
            Force = 22f,
            KillZone = 0.6f,
            WhistleStartHz = 1500f,
            WhistleEndHz = 520f
        },
        _ => new StrikeProfile
        {
            Name = "Artillery",
            Effect = "BaBaCorp.MiscExplosiveDevices.Spawnable.ExplosionMedBigDamge",
            Sound = "artyfar",
            CloseSounds = ["artyclose"],
            CloseReplaces = true,
            Incoming = "artyfall",
            CraterRadius = 2.6f,
            CraterDepth = 0.9f,
            Rounds = 8,
            Spread = 12f,
            Interval = 0.5f,
            FallTime = 2.3f,
            Radius = 13f,
            Damage = 120f,
            Force = 18f,
            KillZone = 0.6f,
            WhistleStartHz = 1700f,
            WhistleEndHz = 650f
        }
    };
}
