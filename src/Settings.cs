/*
 * Declares every MelonLoader preference the mod reads, all in one category, and wraps the string-
 * and int-backed entries in typed properties that fall back to a default when the stored text
 * doesn't parse. Init must run before anything else here is used, because every entry field is
 * null until it runs. Init also lets RcCar, SupplyDrop and Gunship add their own entries to the
 * same category. Per-strike-type entries are built by AddType into a dictionary that For reads.
 * Typed setters write their entry and then call Save, which writes the category to disk.
 */
using MelonLoader;

namespace RadioStrike
{
    internal static class Settings
    {
        /// <summary>
        /// The category holding every entry, including those added by the three InitSettings calls.
        /// It is assigned only in Init; until then Save hits a null here inside its try and does
        /// nothing.
        /// </summary>
        private static MelonPreferences_Category _cat;

        /// <summary>
        /// Several of these fields are stored under a different key than their field name (JetFlyby
        /// as MiniMissileJet, PilotSeeDrone as PilotSeeWarhead, AllowPilots as AllowPilotsInLobby,
        /// PilotFullView as PilotView360, PilotPad as UseControllers), so look up the key in Init
        /// when matching a saved file.
        /// </summary>
        public static MelonPreferences_Entry<bool> Enabled, InOtherLobbies, AllowPlayers, ShowPopups, JetFlyby, AirBattle, Dogfights, JetsOverYou, HeliFlyovers, FpvDrones, DroneDamage, DroneSync, BomberFlyby, BombCam, PilotDamage, PilotSound, PilotSeeDrone, PilotSync, AllowPilots, PilotAcro, PilotCleanOsd, PilotFullView, PilotPad, PilotRadioInvertPitch, ThermalPeople;
        public static MelonPreferences_Entry<string> PadCalibration, PilotDroneModel;
        public static MelonPreferences_Entry<float> GoggleSize, PilotRange, PilotCamTilt, PilotCamBack, StickSens, StickExpo, StickDeadzone, TurnSpeed, TiltAmount;
        public static MelonPreferences_Entry<bool> AnalogLook, NvgGesture, NvgWhite;
        /// <summary>
        /// Raw stored integer for the night vision look; read it through NvgMode, which clamps
        /// out-of-range values.
        /// </summary>
        public static MelonPreferences_Entry<int> NvgModeRaw;
        public static NvgModeKind NvgMode
        {
            // Any stored value outside 0 to 3 reads as 0, so a hand-edited 7 or -1 comes back as
            // mode 0 rather than an undefined enum value.
            get { int m = NvgModeRaw.Value; if (m < 0 || m > 3) m = 0; return (NvgModeKind)m; }
            // Keeps the NvgWhite flag in step with the mode: White and WhiteThermal set it true,
            // the other two set it false. Unlike the other typed setters, this one doesn't call
            // Save.
            set { NvgModeRaw.Value = (int)value; NvgWhite.Value = value == NvgModeKind.White || value == NvgModeKind.WhiteThermal; }
        }
        public static MelonPreferences_Entry<bool> HotGuns, NvgIrStrobe;
        public static MelonPreferences_Entry<float> NvgThermalSize;
        public static MelonPreferences_Entry<bool> PilotHearDrone;
        public static MelonPreferences_Entry<float> NvgBrightness;
        public static MelonPreferences_Entry<string> PilotPadType;
        public static MelonPreferences_Entry<bool> HidePopupsForPlayers;
        public static MelonPreferences_Entry<string> Strike;
        public static MelonPreferences_Entry<bool> UseEffectMod;
        public static MelonPreferences_Entry<bool> DebrisEnabled;
        public static MelonPreferences_Entry<float> DebrisAmount, DebrisSize, DebrisForce, DebrisLifetime, DebrisMax;
        public static MelonPreferences_Entry<bool> GroundSmoke;
        public static MelonPreferences_Entry<float> GroundSmokeAmount, GroundSmokeSeconds;
        public static MelonPreferences_Entry<float> NukeSize, NukeRingRange, NukeCloseSoundRange;
        public static MelonPreferences_Entry<float> EarDistance;
        public static MelonPreferences_Entry<string> RadioButtonPref;
        public static MelonPreferences_Entry<float> AimPitch;
        public static MelonPreferences_Entry<float> Volume;
        public static MelonPreferences_Entry<bool> DebugLogging;
        public static MelonPreferences_Entry<float> SmokeDuration;
        public static MelonPreferences_Entry<bool> IndoorMuffle;

        public static DroneKind DroneModel
        {
            // TryParse also accepts numeric text such as "99", which yields an undefined value;
            // the IsDefined check turns that into the Quad_7_Inch fallback too. Parsing ignores
            // case, so "quad_7_inch" still matches.
            get { return System.Enum.TryParse<DroneKind>(PilotDroneModel.Value, true, out var d) && System.Enum.IsDefined(typeof(DroneKind), d) ? d : DroneKind.Quad_7_Inch; }
            // Stores the enum name, not its number, so the file stays readable and the getter
            // parses it back by name.
            set { PilotDroneModel.Value = value.ToString(); Save(); }
        }

        public static Pad.PadType PilotPadTypeMode
        {
            // Case-insensitive parse; text that doesn't parse reads as Auto.
            get { return System.Enum.TryParse<Pad.PadType>(PilotPadType.Value, true, out var t) ? t : Pad.PadType.Auto; }
            // Pad.Rescan runs after the new value is saved, so it sees the updated type through
            // this property.
            set { PilotPadType.Value = value.ToString(); Save(); Pad.Rescan(); }
        }

        public static RadioButton RadioButtonMode
        {
            // Case-insensitive parse; text that doesn't parse reads as Normal.
            get { return System.Enum.TryParse<RadioButton>(RadioButtonPref.Value, true, out var b) ? b : RadioButton.Normal; }
            set { RadioButtonPref.Value = value.ToString(); Save(); }
        }

        public static StrikeType CurrentStrike
        {
            // the old MicroNuke preset is now the Mini Missile
            get
            {
                // Checked before TryParse so the legacy text is matched whatever its case, e.g.
                // "micronuke" gives MiniMissile. Any other text that doesn't parse gives
                // Artillery.
                if (string.Equals(Strike.Value, "MicroNuke", System.StringComparison.OrdinalIgnoreCase)) return StrikeType.MiniMissile;
                return System.Enum.TryParse<StrikeType>(Strike.Value, true, out var t) ? t : StrikeType.Artillery;
            }
            // Writing MiniMissile stores the enum name, so after one set the legacy text no longer
            // appears in this entry.
            set { Strike.Value = value.ToString(); Save(); }
        }

        /// <summary>
        /// Per-type entry sets, filled only by AddType during Init. Before Init it is empty, and
        /// For would throw on the Artillery lookup.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<StrikeType, TypeSettings> Types
            = new System.Collections.Generic.Dictionary<StrikeType, TypeSettings>();

        public static TypeSettings For(StrikeType t)
        {
            // A strike type with no AddType call gets Artillery's entries, so Artillery must
            // always be registered.
            return Types.TryGetValue(t, out var s) ? s : Types[StrikeType.Artillery];
        }

        public static void Init()
        {
            // Created first because every CreateEntry below, and the three InitSettings calls, add
            // to this category.
            _cat = MelonPreferences.CreateCategory("RadioStrike", "Frontline");
            RcCar.InitSettings(_cat);
            SupplyDrop.InitSettings(_cat);
            Gunship.InitSettings(_cat);
            Enabled = _cat.CreateEntry("Enabled", true, "Radio enabled");
            InOtherLobbies = _cat.CreateEntry("UseInOtherLobbies", true, "When you join someone else's Fusion lobby: show this mod's extras (sounds, smoke, debris, shells) for the host's strikes. Off = you just see what players without the mod see.");
            ShowPopups = _cat.CreateEntry("ShowPopups", true, "Show the on-screen popups (fire mission, cooldown, out of range...)");
            HidePopupsForPlayers = _cat.CreateEntry("HidePopupsForPlayers", false, "Hosting: hide this mod's popups for everyone in your lobby");
            AllowPlayers = _cat.CreateEntry("LetPlayersCallStrikes", false, "Hosting: let players who have this mod call strikes in your lobby (uses YOUR settings, you can still pick per player)");
            Strike = _cat.CreateEntry("StrikeType", StrikeType.Artillery.ToString(), "Strike type: Artillery, Mortar, PrecisionBomb, MiniMissile");
            UseEffectMod = _cat.CreateEntry("UseExplosiveDevicesMod", true, "Use the Miscellaneous Explosive Devices explosions when installed");
            DebrisEnabled = _cat.CreateEntry("Debris", true, "Throw chunks of the ground out of each impact");
            DebrisAmount = _cat.CreateEntry("DebrisAmount", 3f, "Debris: how many chunks (multiplier)");
            DebrisSize = _cat.CreateEntry("DebrisSize", 1f, "Debris: chunk size (multiplier)");
            DebrisForce = _cat.CreateEntry("DebrisForce", 1f, "Debris: how hard/far chunks are thrown (multiplier)");
            DebrisLifetime = _cat.CreateEntry("DebrisLifetime", 15f, "Debris: seconds before chunks fade away");
            DebrisMax = _cat.CreateEntry("DebrisMax", 1000f, "Debris: most chunks allowed at once (lower if your frame rate drops)");
            GroundSmoke = _cat.CreateEntry("GroundSmoke", true, "Smoke seeping out of the ground after impacts");
            GroundSmokeAmount = _cat.CreateEntry("GroundSmokeAmount", 1f, "Ground smoke: how many wisps (multiplier)");
            // The key ends in 2, so it is stored apart from any entry keyed GroundSmokeSeconds;
            // the 90-second default applies until this key has been saved.
            GroundSmokeSeconds = _cat.CreateEntry("GroundSmokeSeconds2", 90f, "Ground smoke: how long it keeps seeping (seconds)");
            SmokeDuration = _cat.CreateEntry("SmokeDuration", 1f, "How long the big smoke clouds hang around (multiplier)");
            IndoorMuffle = _cat.CreateEntry("IndoorMuffle", true, "Inside a building: explosions sound muffled and the building rumbles");
            JetFlyby = _cat.CreateEntry("MiniMissileJet", true, "Mini Missile: a jet swoops in, drops it, rolls and climbs away (adds about 4 seconds)");
            BomberFlyby = _cat.CreateEntry("PrecisionBomber", true, "Precision Bomb: a stealth bomber flies over and drops it (adds about 9 seconds)");
            BombCam = _cat.CreateEntry("BombCam", false, "Precision Bomb: when the B-2 drops it, the spectator (desktop) view follows the bomb down like in the movies. The headset view is not changed.");
            AirBattle = _cat.CreateEntry("AirBattle", false, "A dogfight going on in the sky around you, just for looks (only on your screen). Always starts off.");
            AirBattle.Value = false; // never carry this over: it has to be switched on each time
            Dogfights = _cat.CreateEntry("AirDogfights", true, "Air battle: jets dogfighting in the sky");
            JetsOverYou = _cat.CreateEntry("JetsOverYou", true, "Air battle: jets flying low right over you (some drop bombs)");
            HeliFlyovers = _cat.CreateEntry("HeliFlyovers", true, "Air battle: attack helicopters coming through");
            FpvDrones = _cat.CreateEntry("FpvDrones", false, "FPV kamikaze drones come hunting you (shoot them down!). Always starts off.");
            // Same start-of-session reset as AirBattle, applied after the saved value has been
            // loaded.
            FpvDrones.Value = false;
            DroneDamage = _cat.CreateEntry("DroneDamage", true, "FPV drones really explode when they reach you");
            DroneSync = _cat.CreateEntry("DroneSync", true, "Host: in a Fusion lobby, your FPV drones are synced: everyone with the mod sees and can shoot them, and they hunt any player");
            PilotDamage = _cat.CreateEntry("PilotDamage", true, "Your own FPV drone: the warhead really explodes when you detonate it or crash it into something");
            PilotSound = _cat.CreateEntry("PilotSound", true, "Your own FPV drone: hear the motors in the goggles while you fly");
            ThermalPeople = _cat.CreateEntry("ThermalPeople", true, "FPV thermal camera: players and NPCs glow white-hot");
            PilotSeeDrone = _cat.CreateEntry("PilotSeeWarhead", true, "Your own FPV drone: the camera sits back a little so you see the warhead (and props) in the picture, like real kamikaze footage");
            PilotSync = _cat.CreateEntry("PilotSync", true, "Your own FPV drone: in a Fusion lobby, other players with the mod see it and can shoot it down");
            AllowPilots = _cat.CreateEntry("AllowPilotsInLobby", false, "Hosting: let other players fly FPV drones in your lobby (off = only you, the host, can fly one; their explosions are real)");
            PilotAcro = _cat.CreateEntry("PilotAcro", false, "Your own FPV drone: Acro mode like a real FPV quad (sticks spin it, nothing levels it for you, flips and dives). Off = easy angle mode");
            PilotCleanOsd = _cat.CreateEntry("PilotCleanOsd", false, "Your own FPV drone: clean goggles screen (just the crosshair, link light and warnings) instead of the full OSD");
            PilotFullView = _cat.CreateEntry("PilotView360", true, "Your own FPV drone: 360 view (you see out of the drone all around you and look around with your head). Off = a flat screen that fills your whole view, like a flat-screen game");
            PilotPad = _cat.CreateEntry("UseControllers", true, "Your own FPV drone: also fly it with an Xbox-style controller or a real FPV radio plugged in by USB");
            // The default is stored as the enum name so that DroneModel's name parse reads it
            // back.
            PilotDroneModel = _cat.CreateEntry("PilotDroneModel", DroneKind.Quad_7_Inch.ToString(), "Your own FPV drone: which drone you fly (Quad_7_Inch, KVN_Fiber_Optic, Ukraine_FPV, VT40, Quad_No_Bomb)");
            // Empty text is the "no calibration" state described here, not a parse failure.
            PadCalibration = _cat.CreateEntry("PadCalibration", "", "Gamepad stick calibration (centre and reach of each stick axis). Set by Calibrate Controller; empty = none");
            PilotPadType = _cat.CreateEntry("PilotPadType", "Auto", "Your own FPV drone: what the USB controller is: Auto, Gamepad (PlayStation, Switch Pro, any pad) or FpvRadio");
            PilotRadioInvertPitch = _cat.CreateEntry("PilotRadioInvertPitch", false, "Your own FPV drone: flip the pitch stick of a USB FPV radio (if forward makes it fly backwards)");
            // Like GroundSmokeSeconds2, the 2 gives this a key separate from any older PilotRange
            // entry.
            PilotRange = _cat.CreateEntry("PilotRange2", 10000f, "Your own FPV drone: how far it can fly before the video link drops (metres; 10000 = unlimited)");
            // Forces the clean OSD off at every start, whatever was saved, the same way AirBattle
            // and FpvDrones are reset.
            PilotCleanOsd.Value = false;
            GoggleSize = _cat.CreateEntry("GoggleSize", 1f, "Your own FPV drone: size of the goggles screen (1 = normal)");
            NvgGesture = _cat.CreateEntry("NvgGesture", true, "Night vision: flick an empty hand down / up at your forehead to flip the goggles down / up");
            NvgWhite = _cat.CreateEntry("NvgWhite", false, "Night vision: white phosphor instead of green");
            // The default comes from NvgWhite's already-loaded value, so NvgWhite must be created
            // first. A file with NvgWhite true and no NvgMode key starts in mode 1; once NvgMode
            // is saved, its stored value wins.
            NvgModeRaw = _cat.CreateEntry("NvgMode", NvgWhite.Value ? 1 : 0, "Night vision look: 0 green, 1 white phosphor, 2 green + thermal, 3 white + thermal");
            HotGuns = _cat.CreateEntry("NvgHotGuns", true, "Thermal night vision: gun barrels heat up the more you fire and glow in the thermal circle, then cool down");
            NvgIrStrobe = _cat.CreateEntry("NvgIrStrobe", true, "Night vision: wear a blinking IR strobe on your helmet while your night vision is down (other players see it through theirs)");
            NvgThermalSize = _cat.CreateEntry("NvgThermalSize", 15f, "Thermal night vision: size of the thermal circle (degrees from the middle)");
            NvgBrightness = _cat.CreateEntry("NvgBrightness", 1f, "Night vision: brightness (1 = normal)");
            PilotHearDrone = _cat.CreateEntry("PilotHearDrone", true, "Your own FPV drone: hear what the drone hears while you fly (cuts out when the link drops)");
            AnalogLook = _cat.CreateEntry("AnalogLook", true, "Your own FPV drone: analog video look (washed-out colour, interference, fisheye)");
            StickSens = _cat.CreateEntry("StickSensitivity", 1.6f, "Your own FPV drone: stick sensitivity (higher = full effect with less stick)");
            StickExpo = _cat.CreateEntry("StickExpo", 0.2f, "Your own FPV drone: stick expo (0 = straight line, 1 = very soft around the centre)");
            StickDeadzone = _cat.CreateEntry("StickDeadzone", 0.08f, "Your own FPV drone: stick deadzone (how far you move the stick before it does anything)");
            TurnSpeed = _cat.CreateEntry("TurnSpeed", 1.3f, "Your own FPV drone: how fast it turns (yaw), 1 = old speed");
            TiltAmount = _cat.CreateEntry("TiltAmount", 1f, "Your own FPV drone: how far it leans / how fast it flips in Acro, 1 = normal");
            PilotCamTilt = _cat.CreateEntry("PilotCamTilt", 0f, "Your own FPV drone: camera tilted down this many degrees more (negative = up), to see more of the warhead");
            PilotCamBack = _cat.CreateEntry("PilotCamBack", 0f, "Your own FPV drone: camera moved back / up this many metres, to see more of the warhead");
            NukeSize = _cat.CreateEntry("NukeSize", 2.5f, "Mini Missile: how big the explosion is (1 = the mod's normal size)");
            NukeRingRange = _cat.CreateEntry("NukeEarRingRange", 70f, "Mini Missile: how close (metres) before your ears ring");
            NukeCloseSoundRange = _cat.CreateEntry("NukeCloseSoundRange", 150f, "Mini Missile: within this distance the rocky close-up explosion sounds can play");
            EarDistance = _cat.CreateEntry("EarDistance", 0.25f, "How close your hand must be to your head to use the radio (metres)");
            // Stored as text and parsed by RadioButtonMode; a value that doesn't parse reads as
            // Normal.
            RadioButtonPref = _cat.CreateEntry("RadioButton", "Normal", "Which button keys the radio: Normal (works for most people), TriggerOnly (if gripping keys the radio), OldButton (the original input)");
            AimPitch = _cat.CreateEntry("AimPitchDegrees", 0f, "Tilts the laser up (+) or down (-) if it doesn't line up with your hand");
            Volume = _cat.CreateEntry("Volume", 1f, "Volume of radio, whistles and explosions");
            DebugLogging = _cat.CreateEntry("DebugLogging", false, "Extra log output");

            // Artillery is registered first and must stay registered, since For falls back to it
            // for any missing type.
            AddType(StrikeType.Artillery, rounds: true, roundCount: 8, spread: 12f, interval: 0.5f, closeRange: 4f, maxRange: 400f, loud: 1.0f, soundRange: 12f, cooldown: 5f);
            AddType(StrikeType.Mortar, rounds: true, roundCount: 5, spread: 7f, interval: 0.8f, closeRange: 3f, maxRange: 300f, loud: 1.0f, soundRange: 10f, cooldown: 4f);
            // Single-shot types use rounds: false with roundCount 1 and zero spread and interval.
            // Rounds, Spread and Interval entries are still created for them so that every type has
            // the same set of keys.
            AddType(StrikeType.PrecisionBomb, rounds: false, roundCount: 1, spread: 0f, interval: 0f, closeRange: 4f, maxRange: 800f, loud: 2f, soundRange: 200f, cooldown: 10f);
            // Its entries are keyed with the MicroNuke prefix (see AddType), e.g.
            // MicroNuke_Cooldown, while the dictionary key is MiniMissile.
            AddType(StrikeType.MiniMissile, rounds: false, roundCount: 1, spread: 0f, interval: 0f, closeRange: 4f, maxRange: 800f, loud: 2f, soundRange: 120f, cooldown: 10f);
            AddType(StrikeType.A10GunRun, rounds: false, roundCount: 1, spread: 0f, interval: 0f, closeRange: 4f, maxRange: 1500f, loud: 1.0f, soundRange: 12f, cooldown: 8f);
            // BomberRaid has the longest cooldown here, 30 seconds against 8 to 10 for the other
            // single-shot types.
            AddType(StrikeType.BomberRaid, rounds: false, roundCount: 1, spread: 0f, interval: 0f, closeRange: 4f, maxRange: 1500f, loud: 1.3f, soundRange: 40f, cooldown: 30f);
        }

        /// <summary>
        /// Creates the thirteen entries for one strike type, each keyed
        /// "&lt;id&gt;_&lt;setting&gt;". Damage, Force, Radius and Debris default to 1 for every
        /// type and MinRange to 0; only the arguments vary between types. Calling it again for the
        /// same type replaces its dictionary value with the new entries.
        /// </summary>
        private static void AddType(StrikeType t, bool rounds, int roundCount, float spread, float interval, float closeRange, float maxRange, float loud, float soundRange, float cooldown)
        {
            // MiniMissile keeps the MicroNuke prefix, so its keys are the same text CurrentStrike
            // maps back to MiniMissile. Every other type uses its enum name, e.g. "Mortar_Rounds".
            string id = t == StrikeType.MiniMissile ? "MicroNuke" : t.ToString();
            // Used only to build the description text shown with each entry, never as part of a
            // key.
            string fullName = StrikeProfile.For(t).Name;
            // HasRounds is a plain bool copied from the argument rather than a saved entry, so it
            // can't be changed in the preferences file.
            Types[t] = new TypeSettings
            {
                HasRounds = rounds,
                CloseRange = _cat.CreateEntry(id + "_CloseSoundRange", closeRange, fullName + ": within this distance you hear the rocky close-up explosion, further away the plain one"),
                Rounds = _cat.CreateEntry(id + "_Rounds", roundCount, fullName + ": shells per fire mission"),
                Spread = _cat.CreateEntry(id + "_Spread", spread, fullName + ": metres of scatter around the target"),
                Interval = _cat.CreateEntry(id + "_Interval", interval, fullName + ": seconds between rounds"),
                Damage = _cat.CreateEntry(id + "_Damage", 1.0f, fullName + ": damage (multiplier)"),
                Force = _cat.CreateEntry(id + "_Force", 1.0f, fullName + ": how hard things get thrown (multiplier)"),
                Radius = _cat.CreateEntry(id + "_Radius", 1.0f, fullName + ": blast radius (multiplier)"),
                MaxRange = _cat.CreateEntry(id + "_MaxRange", maxRange, fullName + ": furthest you can call it (metres)"),
                MinRange = _cat.CreateEntry(id + "_MinRange", 0f, fullName + ": closest you can call it (metres, 0 = no limit)"),
                Loudness = _cat.CreateEntry(id + "_Loudness", loud, fullName + ": explosion loudness (above 1 = extra loud)"),
                SoundRange = _cat.CreateEntry(id + "_SoundRange", soundRange, fullName + ": metres away it still sounds full volume"),
                Debris = _cat.CreateEntry(id + "_Debris", 1.0f, fullName + ": debris amount (multiplier)"),
                Cooldown = _cat.CreateEntry(id + "_Cooldown", cooldown, fullName + ": seconds after it ends before you can call again")
            };
        }

        public static void Save()
        {
            // Any exception is swallowed, so a failed write reports nothing and the changes stay
            // only in memory. Before Init, the null category throws inside this try and the call
            // does nothing.
            try { _cat.SaveToFile(false); } catch { }
        }
    }
}
