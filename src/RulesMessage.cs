using System;
using System.IO.Compression;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace RadioStrike;

/// <summary>
/// The host's rules for radio strikes: which players may use them, whether popups are hidden and
/// whether pilots are allowed.
/// </summary>
public class RulesData : INetSerializable
{
    /// <summary>
    /// Starts empty, so a reader that never fills it still has a non-null array.
    /// </summary>
    public byte[] Allowed = [];
    public bool HidePopups;
    public bool Pilots;

    public void Serialize(INetSerializer serializer)
    {
        serializer.SerializeValue(ref Allowed);
        serializer.SerializeValue(ref HidePopups);
        // Pilots is read last, so it has to stay the final field. A missing value falls back to
        // false without losing the fields before it.
        if (serializer.IsReader)
        {
            // A host built before the pilot toggle existed doesn't send it
            try { serializer.SerializeValue(ref Pilots); }
            catch { Pilots = false; }
        }
        else serializer.SerializeValue(ref Pilots);
    }
}

public class RulesMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Only messages from sender 0 are applied. Anything else can't change the local
        // permissions.
        if (!received.Sender.HasValue || received.Sender.Value != 0) return;

        var data = received.ReadData<RulesData>();
        if (data == null) return;
        // A null or empty list means the local player isn't allowed.
        var allowed = data.Allowed != null && Array.IndexOf(data.Allowed, FusionSync.LocalId) >= 0;
        Net.SetHostHidesPopups(data.HidePopups);
        Net.SetHostAllowsPilots(data.Pilots);
        // Allowed is applied after the popup and pilot settings.
        Net.SetAllowedByHost(allowed);
    }
}
