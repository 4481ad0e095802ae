using MelonLoader;

namespace RadioStrike
{
    /// <summary>
    /// A bundle of MelonPreferences entries for one normal radio button.
    /// </summary>
    internal sealed class TypeSettings
    {
        public MelonPreferences_Entry<int> Rounds;
        public MelonPreferences_Entry<float> CloseRange;
        public MelonPreferences_Entry<float> Spread;
        public MelonPreferences_Entry<float> Interval;
        public MelonPreferences_Entry<float> Damage;
        public MelonPreferences_Entry<float> Force;
        public MelonPreferences_Entry<float> Radius;
        public MelonPreferences_Entry<float> MaxRange;
        public MelonPreferences_Entry<float> MinRange;
        public MelonPreferences_Entry<float> Loudness;
        public MelonPreferences_Entry<float> SoundRange;
        public MelonPreferences_Entry<float> Debris;
        public MelonPreferences_Entry<float> Cooldown;

        /// <summary>Whether the Rounds entry applies to this type.</summary>
        public bool HasRounds;
    }
}
