/*
 * Carries a strike plan over the LabFusion network and turns a received one back into a plan.
 * StrikeNetData.From copies a local plan and its blast parameters, Serialize writes or reads the
 * fields in one fixed order used by both sides, and ToPlan clamps each received parameter into a
 * bounded range before building a StrikePlan. StrikeMessage accepts data only from the host,
 * discards unknown strike types and hands the plan to Net.Receive.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using UnityEngine;

namespace RadioStrike;

/// <summary>A strike plan as sent over the network: type, aim, the rounds' impacts and times, and the caller's blast settings.</summary>
public class StrikeNetData : INetSerializable
{
    /// <summary>
    /// Sent as a byte; the handler drops any value that is not a defined StrikeType.
    /// </summary>
    public byte Type;
    public Vector3 Target, Aim, Caller;
    public float NukeSize = 1f;
    /// <summary>
    /// Empty rather than null by default, so a fresh instance serializes a count of 0.
    /// </summary>
    public Vector3[] Impacts = System.Array.Empty<Vector3>();
    public float[] Times = System.Array.Empty<float>();
    public float Damage = 1f, Force = 1f, Radius = 1f, Loudness = 1f, SoundRange = 12f;
    public float Debris = 1f, SmokeAmount = 1f, SmokeSeconds = 90f, SmokeDuration = 1f;
    public bool GroundSmoke = true;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Type);
        serializer.SerializeValue(ref Target);
        serializer.SerializeValue(ref Aim);
        serializer.SerializeValue(ref Caller);
        serializer.SerializeValue(ref NukeSize);
        // Writing sends the array length. Reading replaces it with the received count, clamped to
        // 0..64, and allocates fresh arrays of that size for the loop to fill. The field order
        // here is the wire format, so writer and reader must keep it identical.
        int count = Impacts != null ? Impacts.Length : 0;
        serializer.SerializeValue(ref count);
        if (serializer.IsReader)
        {
            count = Mathf.Clamp(count, 0, 64);
            Impacts = new Vector3[count];
            Times = new float[count];
        }
        // Each round's impact and time are interleaved, so when writing, Times must be at least as
        // long as Impacts.
        for (int i = 0; i < count; i++)
        {
            serializer.SerializeValue(ref Impacts[i]);
            serializer.SerializeValue(ref Times[i]);
        }
        serializer.SerializeValue(ref Damage);
        serializer.SerializeValue(ref Force);
        serializer.SerializeValue(ref Radius);
        serializer.SerializeValue(ref Loudness);
        serializer.SerializeValue(ref SoundRange);
        serializer.SerializeValue(ref Debris);
        serializer.SerializeValue(ref SmokeAmount);
        serializer.SerializeValue(ref SmokeSeconds);
        serializer.SerializeValue(ref SmokeDuration);
        serializer.SerializeValue(ref GroundSmoke);
    }

    internal static StrikeNetData From(StrikePlan p)
    {
        // A plan without Params falls back to the type's defaults, so the receiver always gets a
        // full set of values.
        StrikeParams prm = p.Params ?? StrikeParams.From(p.Type);
        // Impacts and Times are the plan's own arrays, assigned by reference rather than copied.
        return new StrikeNetData
        {
            Type = (byte)p.Type,
            Target = p.Target,
            Aim = p.Aim,
            Caller = p.Caller,
            NukeSize = p.NukeSize,
            Impacts = p.Impacts,
            Times = p.Times,
            Damage = prm.Damage,
            Force = prm.Force,
            Radius = prm.Radius,
            Loudness = prm.Loudness,
            SoundRange = prm.SoundRange,
            Debris = prm.Debris,
            SmokeAmount = prm.SmokeAmount,
            SmokeSeconds = prm.SmokeSeconds,
            SmokeDuration = prm.SmokeDuration,
            GroundSmoke = prm.GroundSmoke,
        };
    }

    internal StrikePlan ToPlan()
    {
        // Every received value is clamped to a fixed range: a Damage of 50 arrives as 20 and a
        // Radius of 0 as 0.1. Ground smoke needs both the sender's choice and the local
        // GroundSmoke setting.
        return new StrikePlan
        {
            Type = (StrikeType)Type,
            Target = Target,
            Aim = Aim,
            Caller = Caller,
            NukeSize = NukeSize,
            Impacts = Impacts ?? System.Array.Empty<Vector3>(),
            Times = Times ?? System.Array.Empty<float>(),
            Params = new StrikeParams
            {
                Damage = Mathf.Clamp(Damage, 0f, 20f),
                Force = Mathf.Clamp(Force, 0f, 20f),
                Radius = Mathf.Clamp(Radius, 0.1f, 10f),
                Loudness = Mathf.Clamp(Loudness, 0f, 6f),
                SoundRange = Mathf.Clamp(SoundRange, 1f, 2000f),
                Debris = Mathf.Clamp(Debris, 0f, 10f),
                NukeSize = Mathf.Clamp(NukeSize, 1f, 6f),
                SmokeAmount = Mathf.Clamp(SmokeAmount, 0f, 6f),
                SmokeSeconds = Mathf.Clamp(SmokeSeconds, 5f, 900f),
                SmokeDuration = Mathf.Clamp(SmokeDuration, 0.2f, 20f),
                GroundSmoke = GroundSmoke && Settings.GroundSmoke.Value,
            },
        };
    }
}

/// <summary>Receives strike plans sent by the host and runs them.</summary>
public class StrikeMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Messages without a sender id are ignored.
        if (!received.Sender.HasValue)
            return;
        if (received.Sender.Value != 0) // Only from player 0, the host.
            return;

        // Null data or a type byte outside StrikeType drops the message before any plan is built.
        StrikeNetData data = received.ReadData<StrikeNetData>();
        if (data == null || !System.Enum.IsDefined(typeof(StrikeType), (int)data.Type))
            return;

        Net.Receive(data.ToPlan());
    }
}
