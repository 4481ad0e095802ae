using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// The passenger NVG's mode.
    /// </summary>
    public enum NvgModeKind { Green, White, GreenThermal, WhiteThermal }
}
