using UnityEngine;
using UnityEngine.Rendering;
namespace RadioStrike
{

    /// <summary>
    /// Per-feature performance budget, chosen by platform: off Windows (a standalone headset)
    /// the Lite values cut unit counts, effects and shadows.
    /// </summary>
    internal static class Perf
    {
        /// <summary>
        /// Read once at start-up; every budget below depends on it and stays fixed for the session.
        /// </summary>
        public static readonly bool Lite = !Main.IsWindows;

        public static int Dogfighters => Lite ? 2 : 6;
        public static int MaxOverhead => Lite ? 1 : 4;
        /// <summary>
        /// Gaps are multipliers: in Lite mode overhead passes are spaced 2.2 times further apart
        /// and helicopter passes 1.8 times.
        /// </summary>
        public static float OverheadGap => Lite ? 2.2f : 1f;
        public static float HeliGap => Lite ? 1.8f : 1f;
        public static bool Vapour => !Lite;
        /// <summary>How many radio voices may play at once during a battle.</summary>
        public static int BattleVoices => Lite ? 3 : 7;

        // Effect multipliers and caps for explosions, debris and smoke.
        public static float Particles => Lite ? 0.3f : 1f;
        public static float DebrisMul => Lite ? 0.3f : 1f;
        /// <summary>
        /// int.MaxValue means there is no debris cap on Windows.
        /// </summary>
        public static int DebrisCap => Lite ? 80 : int.MaxValue;
        public static float SmokeMul => Lite ? 0.4f : 1f;

        /// <summary>Shadow casting for built meshes: off in Lite mode.</summary>
        public static ShadowCastingMode Shadows => Lite ? ShadowCastingMode.Off : ShadowCastingMode.On;

        /// <summary>How many terrain samples the map refresh tests per frame.</summary>
        public static int MapScanPerFrame => Lite ? 150 : 500;

        /// <summary>Cap on enemy drones alive at once.</summary>
        public static int MaxEnemyDrones => Lite ? 1 : 2;

    }
}
