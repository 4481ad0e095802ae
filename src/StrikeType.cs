using BoneLib;
using UnityEngine;
using MelonLoader;

namespace RadioStrike
{
    /// <summary>
    /// Which kind of strike/ordnance a one-shot radio-button press produces.
    /// </summary>
    public enum StrikeType
    {
        Artillery = 0,
        Mortar = 1,
        PrecisionBomb = 2,
        MiniMissile = 4,
        A10GunRun = 5,
        BomberRaid = 6,
    }
}
