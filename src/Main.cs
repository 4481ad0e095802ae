/*
 * Entry point of the mod under MelonLoader. On start-up it looks for other copies of itself, and
 * if one is already registered this copy does nothing for the whole session. Otherwise it runs
 * each setup piece in its own guard, builds the BoneMenu page, and hooks level load and unload to
 * clear per-scene state and queue prefab warm-ups. Every frame, OnUpdate walks a fixed array of
 * tick lambdas through Run, which switches off for good any step that hits a missing game type;
 * OnFixedUpdate ticks the RC car and gunship physics. Menu controls write straight into Settings
 * and usually save at once.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;

namespace RadioStrike
{
    /// <summary>
    /// Everything here is static. The MelonMod instance serves only as the entry point that
    /// MelonLoader calls, and it supplies the logger and the Harmony instance.
    /// </summary>
    public class Main : MelonMod
    {
        /// <summary>
        /// Stays null until OnInitializeMelon assigns it. Step, Run and the cleanup code all log
        /// through it, so it has to be set before any of them run.
        /// </summary>
        internal static MelonLogger.Instance Log;
        /// <summary>
        /// Built by the "radio" setup step. OnLevelChanged calls it through a null check; the
        /// per-frame radio step and the "Test: Strike" menu button call it directly.
        /// </summary>
        private static Radio _radio;
        /// <summary>
        /// The "Players" sub-page under Host Settings. It is null until BuildMenu gets that far,
        /// and RefreshPlayers returns early while it is null.
        /// </summary>
        private static Page _players;
        // A second copy of the mod is loaded (the package used to be installed
        // twice). This copy then stays off so the two don't fight.
        private static bool _inert;

        /// <summary>
        /// A backslash path separator is taken to mean a Windows PC, and anything else is treated
        /// as Quest/Android. This flag turns on per-step tracing in OnUpdate on non-Windows builds
        /// and gates the "Check Controllers" button.
        /// </summary>
        public static readonly bool IsWindows = System.IO.Path.DirectorySeparatorChar == '\\';

        /// <summary>
        /// The order matters. The duplicate check and the early return come before any hook or
        /// Harmony patch, so an inert copy never registers anything. Settings.Init runs before
        /// TryMenu because every menu control is created with the current setting value.
        /// </summary>
        public override void OnInitializeMelon()
        {
            // Assigned first because FindDuplicates and every Step call log through Log.
            Log = LoggerInstance;
            Log.Msg("Starting on " + (IsWindows ? "PC" : "Quest/Android") + ".");
            // Only collects and logs the duplicates it finds (registered melons and stray DLLs in
            // the Mods folder). The names it stores are shown to the player later, by Welcome. The
            // loop below is what actually decides whether this copy goes inert.
            FindDuplicates(this);
            // The first other registered melon whose name passes IsUs makes this copy inert, and
            // the method returns before anything is hooked. From then on, OnUpdate and
            // OnFixedUpdate return at once.
            foreach (MelonBase other in MelonBase.RegisteredMelons)
            {
                if (other == (MelonBase)this) continue;
                // Melons with no Info are skipped, so a melon without metadata can never switch
                // this copy off.
                if (other.Info == null || !IsUs(other.Info.Name)) continue;
                _inert = true;
                Log.Warning("Another copy of Frontline is already running (" + other.Info.Name
                    + " " + other.Info.Version + "). This copy stays off. Remove the extra one "
                    + "from your Mods folder.");
                return;
            }
            // Each Step is guarded on its own. If the settings step fails, the remaining steps
            // still run, but they read whatever state Settings was left in.
            Step("settings", Settings.Init);
            // The assignment sits inside the lambda, so a throwing constructor leaves _radio null
            // and is logged, without stopping the steps after it.
            Step("radio", () => _radio = new Radio());
            // If BuildMenu throws, this falls back to the basic menu. Welcome tries the full menu
            // again on the first level load.
            TryMenu();
            // BoneLib fires this on the first scene load and on every scene load.
            Hooking.OnLevelLoaded += _ => Welcome();
            // This second handler runs on every load, after the Welcome handler that was added
            // before it.
            Hooking.OnLevelLoaded += _ =>
            {
                // OnLevelChanged runs here and again from OnLevelUnloaded, so each Clear call may
                // run twice per map change. Each one therefore has to cope with being called when
                // there is nothing to clear.
                Step("level loaded: cleanup", OnLevelChanged);
                Step("level loaded: explosion check", Effects.WarnIfMissing);
                // The first body/muzzle/smoke hit on a scene paid for loading and
                // decoding those prefabs - a few frames of hitch mid-fight. Warming
                // them while the level loads pays it then instead, one per frame.
                _warm.Clear();
                // In Lite mode nothing is queued, so those prefabs load the first time they are
                // used.
                if (!Perf.Lite)
                {
                    _warm.Enqueue(SmokeCloud.Preload);
                    _warm.Enqueue(Bomb.Warmup);
                    _warm.Enqueue(Skin.Warmup);
                    _warm.Enqueue(Sfx.Warmup);
                }
                // An empty action that only prints "Step: level loaded: done". It marks in the log
                // that the whole handler finished.
                Step("level loaded: done", () => { });
                // Re-arms tracing, so a console build logs each tick step for the first three
                // frames that get past the loading check after every load.
                _traceFrames = 3;
            };
            // Clean up when the old scene is torn down.
            Hooking.OnLevelUnloaded += OnLevelChanged;
            // The audio, Fusion, gun and FPV pilot setups receive HarmonyInstance, so each can
            // apply its own patches. A failure in one leaves the others patched.
            Step("patch audio", () => SoundDelay.Patch(HarmonyInstance));
            Step("fusion", () => Net.Init(HarmonyInstance));
            Step("patch guns", () => Drone.Patch(HarmonyInstance));
            Step("thermal night vision", NvgFusion.Init);
            Step("fpv pilot", () => FpvPilot.Init(HarmonyInstance));
            if (!Perf.Lite)
            {
                // Only the background decode is skipped in Lite mode. The per-frame "sounds" step,
                // CustomSounds.Trickle, runs either way.
                Step("decode sounds in the background", CustomSounds.StartBackgroundDecode);
            }
            Log.Msg("Frontline loaded (formerly Radio Airstrike). Empty hand to your ear + trigger to call in a strike.");
        }

        /// <summary>
        /// Clearing is done in tiers. The first four calls each have their own guard. After them
        /// comes one outer guard, in which some calls have their own inner guard and the rest are
        /// bare. A throw from a bare call, such as Blast.Clear, skips every call after it,
        /// _radio.Reset included, and is logged as a single warning.
        /// </summary>
        private static void OnLevelChanged()
        {
            // Physics-critical state first, each on its own, so a throw further
            // down can't leave it behind for the next level.
            try { RcCar.Clear(); } catch { }
            try { SupplyDrop.Clear(); } catch { }
            try { Gunship.ClearAll(); } catch { }
            try { ThermalHeat.Clear(); } catch { }
            try
            {
                // Runs first inside the outer guard. If it throws, none of the Clear calls below
                // it run for this change.
                Strike.CancelAll();
                // The helicopter, drone-audio and night-vision teardowns each have their own
                // guard, so a failure in one cannot skip the next.
                try { Heli.ClearHawks(); } catch { }
                try { DroneEars.Detach(); } catch { }
                try { Nvg.Off(); } catch { }
                // These six share one guard. A throw in NvgFusion.Clear skips IrStrobe through
                // BomberRaid, but the bare calls on the following lines still run.
                try { NvgFusion.Clear(); IrStrobe.Clear(); NetEvents.Clear(); MuzzleFlash.ClearSmoke(); A10.Clear(); BomberRaid.Clear(); } catch { }
                // From here to _radio.Reset nothing has its own guard. Any throw jumps straight to
                // the outer catch, and the remaining clears are skipped.
                Blast.Clear(); Fx.Clear();
                Debris.Clear(); Rumble.Clear(); SoundDelay.Clear();
                EarRing.Clear(); Vignette.Clear(); SmokeCloud.Clear(); Net.Clear();
                Effects.Clear(); Missile.Clear(); Jet.Clear(); Bomber.Clear(); BombCam.Stop();
                AirBattle.Clear(); Drone.Clear(); FpvPilot.Clear(); MapScan.Clear();
                // Null-conditional, because _radio stays null if its setup step threw.
                _radio?.Reset();
            }
            catch (System.Exception ex) { Log.Warning("Cleanup on level change failed: " + ex.Message); }
        }

        // Run one piece of loading code in its own guard so a single broken
        // step (say another mod renamed a type) can't abort everything after
        // it.
        private static void Step(string what, System.Action a)
        {
            // The step's name is logged before it runs, so a crash that kills the process leaves
            // that name as the last log line.
            Log.Msg("Step: " + what);
            try { a(); }
            catch (System.Exception ex) { Log.Warning("Step '" + what + "' failed: " + ex.GetType().Name + ": " + ex.Message); }
        }

        // Exploding and knocking an RC car about has to happen in the fixed
        // physics step.
        public override void OnFixedUpdate()
        {
            // An inert duplicate copy does no physics work.
            if (_inert) return;
            // Both ticks share one guard. A throw in RcCar.FixedTick skips Gunship.FixedTick for
            // that physics step, and it is logged only while Debug Logging is on.
            try { RcCar.FixedTick(); Gunship.FixedTick(); }
            catch (System.Exception ex) { if (Settings.DebugLogging.Value) Log.Warning("RC car physics: " + ex.Message); }
        }

        /// <summary>
        /// Counts down only on frames that pass the loading check in OnUpdate. The first three
        /// playable frames of the session are traced as well, before any re-arm on level load.
        /// </summary>
        private static int _traceFrames = 3;

        // Static, not local, and cleared on each level load: warm-ups queued
        // on a map we never reach would otherwise run later, on the next map.
        private static readonly System.Collections.Generic.Queue<System.Action> _warm = new System.Collections.Generic.Queue<System.Action>();

        // The per-frame work is split into named steps, each run in its own guard
        // (to keep one break from taking the rest out) and, on a console build,
        // traced - so if a crash kills the game the last thing printed is the step
        // that did it, instead of an empty log.
        private static readonly string[] StepNames = { "radio", "sounds", "warmup", "net", "strike", "bombcam", "blast", "sounddelay", "effects", "missile", "jet", "bomber", "mapscan", "airbattle", "drone", "fpvpilot", "earring", "vignette", "smoke", "debris", "rumble", "fx", "nvg", "nvgfusion", "irstrobe", "lobbyevents", "gunsmoke", "a10", "bomberraid", "blackhawk", "rccar", "supplydrop", "gunship" };
        /// <summary>
        /// Matches StepNames index for index (33 entries each). OnUpdate reads StepNames[i] and
        /// _dead[i] without a bounds check, so a new step needs a name at the same position, and
        /// the array must stay within the 64 slots of _dead.
        /// </summary>
        private static readonly System.Action[] Steps = {
            () => { if (!FpvPilot.ControlsLocked && !RcCar.Driving && !Gunship.Aboard) _radio.Tick(); },
            () => CustomSounds.Trickle(),
            // Warm one queued prefab a frame so no level load ever lags from
            // the whole package loading at once.
            () => { if (_warm.Count > 0 && !HelperMethods.IsLoading()) _warm.Dequeue()(); },
            () => Net.Tick(),
            () => Strike.Tick(),
            () => BombCam.Tick(),
            () => Blast.Tick(),
            () => SoundDelay.Tick(),
            () => Effects.Tick(),
            () => Missile.Tick(),
            () => Jet.Tick(),
            () => Bomber.Tick(),
            // Map memory feeds the air-battle jet flyovers and the bomber's
            // route. When those are off, scanning for them would only cost
            // frames for nothing.
            () => { if (Settings.Enabled.Value && (Settings.AirBattle.Value || (!Perf.Lite && (Settings.JetFlyby.Value || Settings.BomberFlyby.Value)))) MapScan.Tick(); },
            () => AirBattle.Tick(),
            () => Drone.Tick(),
            () => FpvPilot.Tick(),
            () => EarRing.Tick(),
            () => Vignette.Tick(),
            () => { SmokeCloud.Tick(Time.deltaTime); Smoke.Tick(); },
            () => Debris.Tick(),
            () => Rumble.Tick(),
            () => Fx.Tick(Time.deltaTime),
            () => Nvg.Tick(),
            () => NvgFusion.Tick(),
            () => IrStrobe.Tick(),
            () => NetEvents.Tick(),
            () => MuzzleFlash.TickSmoke(),
            () => A10.Tick(),
            () => BomberRaid.Tick(),
            () => Heli.TickHawks(),
            () => RcCar.Tick(),
            () => SupplyDrop.Tick(),
            () => Gunship.Tick()
        };
        // A step that throws the same way every frame floods the log with the
        // identical lines. Report the first few, then one every 600 frames.
        private static int _errors;
        // Step indices that hit a missing game type (Pallet.Card on a removed
        // map, and the like). They stay off for the rest of the session.
        private static readonly bool[] _dead = new bool[64];
        /// <summary>
        /// Descriptions of the other copies that were found. FindDuplicates fills it, Welcome reads
        /// it, and a non-empty list changes the welcome popup into a warning.
        /// </summary>
        private static readonly List<string> _dupes = new List<string>();

        /// <summary>
        /// Steps run in array order once per frame. Each step goes through Run on its own, so one
        /// throwing step does not stop the steps after it.
        /// </summary>
        public override void OnUpdate()
        {
            if (_inert) return;
            // The game is binding the player's controllers and rigs around a
            // scene load; skip the frame then, and also when the check itself throws.
            try
            {
                // If the loading check itself throws, the whole frame is skipped as well, the same
                // as while loading.
                if (HelperMethods.IsLoading()) return;
            }
            catch { return; }
            // On a console build the first few frames after a load are traced
            // step by step.
            bool trace = !IsWindows && _traceFrames > 0;
            // One countdown per frame.
            if (trace) --_traceFrames;
            // A retired step is not run, but on traced frames it still prints both its "..." and
            // "ok" lines.
            for (int i = 0; i < Steps.Length; i++)
            {
                // Both trace lines sit outside Run. A step that kills the process leaves only its
                // "..." line in the log, with no "ok" after it.
                if (trace) Log.Msg("Tick: " + StepNames[i] + "...");
                if (!_dead[i]) Run(Steps[i], i);
                if (trace) Log.Msg("Tick: " + StepNames[i] + " ok");
            }
        }

        /// <summary>
        /// i defaults to -1 for a caller that has no step index. Such a call can never mark a slot
        /// in _dead, and its warning shows "?" as the name.
        /// </summary>
        private static void Run(System.Action a, int i = -1)
        {
            try
            {
                // Exceptions from missing types, members, files or static constructors retire the
                // step. Every other exception only logs, and the step keeps running every frame.
                a();
            }
            catch (System.Exception ex) when (ex is System.TypeLoadException || ex is System.MissingMethodException
                || ex is System.MissingFieldException || ex is System.TypeInitializationException
                || ex is System.IO.FileNotFoundException)
            {
                // A version-sensitive call or a type that this game build, the map
                // or another mod doesn't provide. It fails identically on every
                // later frame, so retire the step rather than spamming the log.
                if (i >= 0 && i < _dead.Length) _dead[i] = true;
                // The warning is printed once per step, since a retired step is never run again.
                Log.Warning("'" + (i >= 0 && i < StepNames.Length ? StepNames[i] : "?") + "' isn't available in this game build and is switched off: " + ex.GetType().Name + ": " + ex.Message);
            }
            catch (System.Exception ex)
            {
                // _errors++ is evaluated first, so the counter grows on every error. The first 20
                // errors are logged. After that, an error is logged only on frames divisible by
                // 600 (frame 1200 is, 1201 is not) or while Debug Logging is on.
                if (_errors++ < 20 || Time.frameCount % 600 == 0 || Settings.DebugLogging.Value)
                    Log.Warning("Update error: " + ex);
            }
        }

        /// <summary>
        /// Rebuilds the page from scratch each time. It clears it, adds the Refresh button (which
        /// calls this method again), then adds either one grey placeholder line or one toggle per
        /// player. BuildMenu calls it once; after that the list changes only when the player
        /// presses Refresh.
        /// </summary>
        private static void RefreshPlayers()
        {
            if (_players == null) return;
            _players.RemoveAll();
            _players.CreateFunction("Refresh List", Color.yellow, RefreshPlayers);
            // Outside a lobby, and for guests, only a placeholder with an empty action is shown,
            // so a non-host never gets toggles.
            if (!Net.InLobby)
            {
                _players.CreateFunction("(not in a lobby)", Color.gray, () => { });
                return;
            }
            if (!Net.IsHost)
            {
                _players.CreateFunction("(only the host can change this)", Color.gray, () => { });
                return;
            }
            // The byte Id is not used here. Each permission is read and written by the platform
            // string.
            List<(byte Id, string Platform, string Name)> list = Net.Players();
            if (list.Count == 0)
            {
                _players.CreateFunction("(nobody else here yet)", Color.gray, () => { });
                return;
            }
            foreach ((byte _, string platform, string name) in list)
            {
                string p = platform;
                // Each toggle starts at the player's current permission. Flipping it passes the
                // captured platform value straight to Net.SetAllowed.
                _players.CreateBool(name, Color.white, Net.IsAllowed(p), v => Net.SetAllowed(p, v));
            }
        }

        // Every name this mod has ever been released under. The next rename
        // must still know the old ones, or the stale copy won't be caught.
        private static bool IsUs(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // For example, "Radio_Air Strike" becomes "radioairstrike" and matches. "Frontline
            // Extra" becomes "frontlineextra", which matches none of the three tests.
            string n = name.ToLowerInvariant().Replace(" ", "").Replace("_", "");
            // "frontline" and "radiostrike" must match exactly, while "radioairstrike" only has to
            // appear somewhere in the name. The DLL scan in FindDuplicates uses broader tests, a
            // "frontline" prefix and "radiostrike" anywhere, so it can flag files that this check
            // would not.
            return n == "frontline" || n.Contains("radioairstrike") || n == "radiostrike";
        }

        // Find other copies of the mod, both registered and lying in the Mods
        // folder: the package used to be installed twice under two folder names.
        private static void FindDuplicates(MelonBase me)
        {
            // Cleared first so that a second call does not list the same copy twice.
            _dupes.Clear();
            try
            {
                // Unlike the loop in OnInitializeMelon, this does not stop at the first match. It
                // records every matching registered melon together with its version.
                foreach (MelonBase other in MelonBase.RegisteredMelons)
                {
                    if (other == me) continue;
                    if (other.Info != null && IsUs(other.Info.Name))
                        _dupes.Add(other.Info.Name + " " + other.Info.Version);
                }
            }
            catch { }
            try
            {
                // If this assembly's path cannot be read, own stays empty and the folder scan
                // below is skipped entirely. Without it the scan could not tell this file apart
                // from a stray copy.
                string own = "";
                try { own = System.IO.Path.GetFullPath(typeof(Main).Assembly.Location); } catch { }
                string dir = MelonLoader.Utils.MelonEnvironment.ModsDirectory;
                if (!string.IsNullOrEmpty(own) && !string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                {
                    // The search recurses into subfolders, so a copy buried in a nested folder
                    // under Mods is found too.
                    foreach (string file in System.IO.Directory.GetFiles(dir, "*.dll",
                        System.IO.SearchOption.AllDirectories))
                    {
                        string n = System.IO.Path.GetFileNameWithoutExtension(file).ToLowerInvariant().Replace(" ", "").Replace("_", "");
                        // File names get the same normalisation as IsUs, but are matched with a
                        // "frontline" prefix and with "radiostrike" or "radioairstrike" anywhere
                        // in the name.
                        if (!n.StartsWith("frontline") && !n.Contains("radiostrike") && !n.Contains("radioairstrike")) continue;
                        // This assembly's own file is skipped by comparing full paths, ignoring
                        // case.
                        if (string.Equals(System.IO.Path.GetFullPath(file), own, System.StringComparison.OrdinalIgnoreCase)) continue;
                        _dupes.Add(System.IO.Path.GetFileName(file));
                    }
                }
            }
            catch { }
            // Written to the log at start-up. The player sees the same list later, as Welcome's
            // notification.
            if (_dupes.Count > 0) Log.Warning("Frontline seems to be installed more than once: " + string.Join(", ", _dupes));
        }

        // Called at start-up and, if that failed, again from Welcome on the
        // first level load.
        private static void TryMenu()
        {
            // Once BuildMenu has succeeded, later calls do nothing, so the full page cannot be
            // created twice.
            if (_menuOk) return;
            // _menuError is cleared on success, so a menu that works on the retry in Welcome does
            // not show the earlier failure.
            try { BuildMenu(); _menuOk = true; _menuError = null; Log.Msg("BoneMenu page ready (BoneMenu > Frontline)."); }
            catch (System.Exception ex)
            {
                // Stored for Welcome, which puts it into the error notification.
                _menuError = ex.GetType().Name + ": " + ex.Message;
                Log.Error("The Frontline BoneMenu page couldn't be built: " + _menuError);
                // The basic menu is built right after the first failure. _basicMade stops the
                // retry from adding a second copy of it.
                try { BasicMenu(); } catch (System.Exception ex2) { Log.Error("The basic menu failed too: " + ex2.Message); }
            }
        }

        /// <summary>
        /// True once BuildMenu has completed without throwing. Welcome checks it to choose between
        /// retrying the menu and reporting success.
        /// </summary>
        private static bool _menuOk;
        private static string _menuError;
        /// <summary>
        /// Makes Welcome one-shot, although it is attached to every level load.
        /// </summary>
        private static bool _welcomed;
        private static bool _basicMade;

        // If the BoneMenu page doesn't exist, give the player a working way to
        // call a supply drop and a gunship.
        private static void BasicMenu()
        {
            // The flag is set before building, so even a BasicMenu that throws part-way is never
            // attempted again.
            if (_basicMade) return;
            _basicMade = true;
            Page root = Page.Root.CreatePage("Frontline (basic)", Color.red, 0, true);
            root.CreateFunction("Menu failed to load: update BoneLib", Color.yellow, () => { });
            root.CreateFunction("Call Supply Drop", Color.white, SupplyDrop.CallFromMenu);
            root.CreateFunction("Call Gunship", Color.white, Gunship.Call);
        }

        /// <summary>
        /// Looks for a registered melon named exactly "BoneLib" and returns its version. If none is
        /// found, or the lookup throws, it returns "?" so the welcome text still reads cleanly.
        /// </summary>
        private static string BoneLibVersion()
        {
            try { foreach (MelonBase m in MelonBase.RegisteredMelons) { if (m.Info != null && m.Info.Name == "BoneLib") return m.Info.Version; } } catch { }
            return "?";
        }

        // Runs once, on the first scene load of the session, so the player
        // learns whether the mod and its menu are ready.
        private static void Welcome()
        {
            // The flag is set before the retry and the notification, so even if they throw, no
            // later load repeats them.
            if (_welcomed) return;
            _welcomed = true;
            // If the menu build at start-up failed, try again now.
            if (!_menuOk) TryMenu();
            string ver = "";
            try { ver = " v" + typeof(Main).Assembly.GetName().Version.ToString(3); } catch { }
            // Only one popup is shown, chosen in order of priority: duplicate install, then menu
            // failure, then ready.
            if (_dupes.Count > 0)
            {
                Radio.Notify("Frontline installed twice", "Found: " + string.Join(", ", _dupes)
                    + ". Remove the extra copy from your Mods folder (or the old Radio Airstrike package) and restart.",
                    NotificationType.Warning, 9f, true);
            }
            else if (!_menuOk)
            {
                Radio.Notify("Frontline" + ver, "Loaded, but its BoneMenu page failed (" + _menuError
                    + "). Update BoneLib (you have " + BoneLibVersion() + ", needs 3.2.2+). "
                    + "A basic menu is under 'Frontline (basic)'.",
                    NotificationType.Error, 10f, true);
            }
            else
            {
                Radio.Notify("Frontline" + ver, "Ready. Open BoneMenu > Frontline.", NotificationType.Success, 4f, true);
            }
        }

        /// <summary>
        /// Builds the full page tree under BoneMenu's root. Most controls store a new value in its
        /// setting and call Settings.Save at once. The enum pickers for strike type, radio button,
        /// drone and controller type only assign a Settings property here. If anything throws,
        /// TryMenu catches it and falls back to the basic menu.
        /// </summary>
        private static void BuildMenu()
        {
            var orange = new Color(1f, 0.35f, 0.1f);
            var green = new Color(0.3f, 1f, 0.45f);
            var cyan = new Color(0.4f, 0.8f, 1f);
            var red = new Color(1f, 0.45f, 0.35f);
            var yellow = new Color(1f, 0.7f, 0.2f);

            // ---- Top level: short and easy to read. Details live one deep.
            Page root = Page.Root.CreatePage("Frontline", orange, 0, true);
            // A master switch. It also gates the MapScan tick step in OnUpdate.
            root.CreateBool("Mod On", Color.white, Settings.Enabled.Value,
                v => { Settings.Enabled.Value = v; Settings.Save(); });
            Page strikes = root.CreatePage("Airstrikes", orange, 0, true);
            Page support = root.CreatePage("Support", new Color(0.45f, 0.85f, 1f), 0, true);
            Page rides = root.CreatePage("Drones & Vehicles", green, 0, true);
            Page foes = root.CreatePage("Enemies", red, 0, true);
            Page gear = root.CreatePage("Gear", green, 0, true);
            Page net = root.CreatePage("Multiplayer", cyan, 0, true);
            Page setup = root.CreatePage("Settings", Color.cyan, 0, true);

            // ---- Support: the things you call in for yourself.
            Page drop = support.CreatePage("Supply Drop", new Color(0.45f, 0.85f, 1f), 0, true);
            drop.CreateFunction("Call Supply Drop", Color.green, SupplyDrop.CallFromMenu);
            drop.CreateFunction("(lands in front of you: ammo boxes + health)", Color.gray, () => { });
            Page dropSetup = drop.CreatePage("What's In A Drop (Host)", Color.white, 0, true);
            // The numeric controls follow BoneLib's argument order: starting value, increment,
            // minimum, maximum, then the change callback. Here that means 0 to 10 boxes in steps
            // of 1.
            dropSetup.CreateInt("Light Ammo Boxes", Color.white, SupplyDrop.LightBoxes.Value, 1, 0, 10,
                v => { SupplyDrop.LightBoxes.Value = v; Settings.Save(); });
            dropSetup.CreateInt("Medium Ammo Boxes", Color.white, SupplyDrop.MediumBoxes.Value, 1, 0, 10,
                v => { SupplyDrop.MediumBoxes.Value = v; Settings.Save(); });
            dropSetup.CreateInt("Heavy Ammo Boxes", Color.white, SupplyDrop.HeavyBoxes.Value, 1, 0, 10,
                v => { SupplyDrop.HeavyBoxes.Value = v; Settings.Save(); });
            dropSetup.CreateInt("Health Packs", Color.white, SupplyDrop.HealthPacks.Value, 1, 0, 10,
                v => { SupplyDrop.HealthPacks.Value = v; Settings.Save(); });
            // Adjusts in 10-second steps, between 10 s and 600 s.
            dropSetup.CreateFloat("Cooldown Per Person (s)", Color.white, SupplyDrop.Cooldown.Value, 10f, 10f, 600f,
                v => { SupplyDrop.Cooldown.Value = v; Settings.Save(); });
            dropSetup.CreateBool("Let Players Call Drops", Color.white, SupplyDrop.LetPlayers.Value,
                v => { SupplyDrop.LetPlayers.Value = v; Settings.Save(); });
            dropSetup.CreateFunction("(in a lobby the host's numbers count for everyone, host too)", Color.gray, () => { });

            // ---- Airstrikes: pick a strike, call it, tune it.
            strikes.CreateEnum("Strike Type", Color.yellow, Settings.CurrentStrike,
                v => Settings.CurrentStrike = (StrikeType)v);
            strikes.CreateFunction("(hand to your ear + trigger to call it in)", Color.gray, () => { });
            // Calls the radio directly, at a fixed 30 m ahead of the player.
            strikes.CreateFunction("Test: Strike 30m Ahead", red, () => _radio.CallAhead(30f));
            strikes.CreateFunction("A-10 Gun Run Where I'm Looking (BRRRT)", new Color(0.55f, 0.75f, 0.5f), A10.Call);
            strikes.CreateFunction("D-Day Bomber Raid Over Me", new Color(0.75f, 0.7f, 0.45f), BomberRaid.CallOverMe);
            strikes.CreateFunction("Cancel All Strikes", Color.white,
                () => { Strike.CancelAll(); Radio.Notify("Check fire", "All strikes cancelled.", NotificationType.Information, 1.5f); });
            strikes.CreateBool("Bomb Cam (B-2 drop)", new Color(0.4f, 0.75f, 1f), Settings.BombCam.Value,
                v => { Settings.BombCam.Value = v; Settings.Save(); Radio.Notify("Bomb Cam", v ? "On: when the B-2 drops a Precision Bomb, your spectator view follows it down." : "Bomb cam off.", NotificationType.Information, 2f); });

            Page strikeCfg = strikes.CreatePage("Strike Settings", yellow, 0, true);
            TypePage(strikeCfg, StrikeType.Artillery, new Color(1f, 0.55f, 0.3f));
            TypePage(strikeCfg, StrikeType.Mortar, new Color(0.9f, 0.8f, 0.3f));
            // TypePage returns the page it built, so controls that belong to only one strike type
            // can be added onto it here.
            Page bombCfg = TypePage(strikeCfg, StrikeType.PrecisionBomb, new Color(0.4f, 0.75f, 1f));
            bombCfg.CreateBool("Bomber Drops It", new Color(0.4f, 0.75f, 1f), Settings.BomberFlyby.Value,
                v => { Settings.BomberFlyby.Value = v; Settings.Save(); });
            Page missileCfg = TypePage(strikeCfg, StrikeType.MiniMissile, new Color(0.6f, 1f, 0.2f));
            missileCfg.CreateBool("Jet Drops It", Color.green, Settings.JetFlyby.Value,
                v => { Settings.JetFlyby.Value = v; Settings.Save(); });
            missileCfg.CreateFloat("Explosion Size", Color.green, Settings.NukeSize.Value, 0.5f, 1f, 6f,
                v => { Settings.NukeSize.Value = v; Settings.Save(); });
            missileCfg.CreateFloat("Ear Ring Range (m)", Color.green, Settings.NukeRingRange.Value, 10f, 0f, 500f,
                v => { Settings.NukeRingRange.Value = v; Settings.Save(); });
            missileCfg.CreateFloat("Close Sounds Range (m)", Color.green, Settings.NukeCloseSoundRange.Value, 10f, 0f, 1000f,
                v => { Settings.NukeCloseSoundRange.Value = v; Settings.Save(); });

            Page radioCfg = strikes.CreatePage("Radio Controls", Color.green, 0, true);
            radioCfg.CreateEnum("Radio Button", Color.yellow, Settings.RadioButtonMode, v =>
            {
                Settings.RadioButtonMode = (RadioButton)v;
                // Nested ternaries pick the popup text. TriggerOnly and OldButton each get their
                // own line, and any other value reads "Normal.".
                Radio.Notify("Radio Button", (RadioButton)v == RadioButton.TriggerOnly ? "Trigger only: gripping won't key the radio."
                    : (RadioButton)v == RadioButton.OldButton ? "Original button." : "Normal.", NotificationType.Information, 2f, true);
            });
            radioCfg.CreateFloat("Ear Distance (m)", Color.white, Settings.EarDistance.Value, 0.05f, 0.1f, 0.6f,
                v => { Settings.EarDistance.Value = v; Settings.Save(); });
            radioCfg.CreateFloat("Laser Tilt (deg)", Color.white, Settings.AimPitch.Value, 5f, -60f, 60f,
                v => { Settings.AimPitch.Value = v; Settings.Save(); });

            // ---- Drones & Vehicles: both rides in one page.
            Page pilotPage = rides.CreatePage("FPV Drone", green, 0, true);
            pilotPage.CreateFunction("Fly Drone", green, FpvPilot.Start);
            pilotPage.CreateFunction("Stop Flying", Color.white, FpvPilot.Stop);
            // Pick your drone.
            pilotPage.CreateEnum("Drone", Color.yellow, Settings.DroneModel, v =>
            {
                Settings.DroneModel = (DroneKind)v;
                // The popup shows the model's label. Two models get an extra note after it; every
                // other model gets just a full stop.
                Radio.Notify("FPV Drone", FpvModel.Label((DroneKind)v) + (((DroneKind)v == DroneKind.KVN_Fiber_Optic) ? ": fiber-optic link, the signal never cuts out."
                    : ((DroneKind)v == DroneKind.Quad_No_Bomb) ? ": no warhead, a plain FPV drone. It crashes instead of exploding."
                    : "."), NotificationType.Information, 2.5f, true);
            });
            Page pilotFly = pilotPage.CreatePage("Flying", green, 0, true);
            pilotFly.CreateBool("Acro Mode (Real FPV)", new Color(1f, 0.6f, 0.2f),
                Settings.PilotAcro.Value, v =>
                {
                    Settings.PilotAcro.Value = v;
                    Settings.Save();
                    Radio.Notify("FPV Drone", v ? "Acro: sticks spin it, nothing levels it for you. Gamepad: left stick throttle/yaw, right stick roll/pitch." : "Angle mode: it levels itself and holds height.", NotificationType.Information, 3f, true);
                });
            // 500 m steps between 500 and 10000 m.
            pilotFly.CreateFloat("Drone Range (m, max = unlimited)", green, Settings.PilotRange.Value, 500f, 500f, 10000f,
                v => { Settings.PilotRange.Value = v; Settings.Save(); });
            Page pilotSticks = pilotPage.CreatePage("Stick Settings", green, 0, true);
            pilotSticks.CreateFloat("Sensitivity", Color.white, Settings.StickSens.Value, 0.1f, 0.5f, 3f,
                v => { Settings.StickSens.Value = v; Settings.Save(); });
            pilotSticks.CreateFloat("Turn Speed", Color.white, Settings.TurnSpeed.Value, 0.1f, 0.5f, 2.5f,
                v => { Settings.TurnSpeed.Value = v; Settings.Save(); });
            pilotSticks.CreateFloat("Tilt / Flip Speed", Color.white, Settings.TiltAmount.Value, 0.1f, 0.5f, 1.5f,
                v => { Settings.TiltAmount.Value = v; Settings.Save(); });
            pilotSticks.CreateFloat("Expo (Softer Centre)", Color.white, Settings.StickExpo.Value, 0.05f, 0f, 1f,
                v => { Settings.StickExpo.Value = v; Settings.Save(); });
            pilotSticks.CreateFloat("Deadzone", Color.white, Settings.StickDeadzone.Value, 0.02f, 0f, 0.3f,
                v => { Settings.StickDeadzone.Value = v; Settings.Save(); });
            // Writes fixed defaults into the settings and saves. The controls already on screen
            // keep their old values until the page is reopened, which the popup tells the player.
            pilotSticks.CreateFunction("Reset Stick Settings", Color.yellow, () =>
            {
                Settings.StickSens.Value = 1.6f; Settings.TurnSpeed.Value = 1.3f;
                Settings.TiltAmount.Value = 1f; Settings.StickExpo.Value = 0.2f;
                Settings.StickDeadzone.Value = 0.08f; Settings.Save();
                Radio.Notify("Stick Settings", "Back to defaults (reopen this page to see them).", NotificationType.Information, 2f, true);
            });
            // A grey line with an empty action, used as help text like the other bracketed
            // entries.
            pilotSticks.CreateFunction("(Sensitivity 1.6 = full effect at about 2/3 stick)", Color.gray, () => { });
            // On = the warhead detonates where it is, which can kill you.
            pilotFly.CreateBool("Warhead Really Explodes", new Color(1f, 0.5f, 0.3f),
                Settings.PilotDamage.Value, v => { Settings.PilotDamage.Value = v; Settings.Save(); });
            pilotFly.CreateFunction("(VR: L-stick climb/turn, R-stick fly)", Color.gray, () => { });
            pilotFly.CreateFunction("(VR: A arm, R-trigger boom, L-trigger turbo, B exit)", Color.gray, () => { });
            Page pilotGoggles = pilotPage.CreatePage("Goggles & Sound", green, 0, true);
            pilotGoggles.CreateBool("360 View (Look Around)", green,
                Settings.PilotFullView.Value, v => { Settings.PilotFullView.Value = v; Settings.Save(); });
            pilotGoggles.CreateFloat("OSD Size", Color.white, Settings.GoggleSize.Value, 0.1f, 0.5f, 1.6f,
                v => { Settings.GoggleSize.Value = v; Settings.Save(); });
            pilotGoggles.CreateBool("See Warhead In Camera", Color.white, Settings.PilotSeeDrone.Value,
                v => { Settings.PilotSeeDrone.Value = v; Settings.Save(); });
            pilotGoggles.CreateFloat("Camera Angle (Down +)", Color.white, Settings.PilotCamTilt.Value, 5f, -20f, 40f,
                v => { Settings.PilotCamTilt.Value = v; Settings.Save(); });
            pilotGoggles.CreateFloat("Camera Further Back", Color.white, Settings.PilotCamBack.Value, 0.05f, 0f, 0.4f,
                v => { Settings.PilotCamBack.Value = v; Settings.Save(); });
            pilotGoggles.CreateBool("Analog Video Look", Color.white, Settings.AnalogLook.Value, v =>
            {
                Settings.AnalogLook.Value = v;
                Settings.Save();
                // While the drone is flying, pass the change to the goggles
                // straight away.
                try { if (FpvPilot.Flying) FpvGoggles.SetAnalog(v); } catch { }
            });
            pilotGoggles.CreateBool("Motor Sound In Goggles", Color.white, Settings.PilotSound.Value,
                v => { Settings.PilotSound.Value = v; Settings.Save(); });
            pilotGoggles.CreateBool("Hear Through The Drone", Color.white, Settings.PilotHearDrone.Value,
                v => { Settings.PilotHearDrone.Value = v; Settings.Save(); if (!v) DroneEars.Detach(); });
            pilotGoggles.CreateBool("Thermal: People Glow", Color.white, Settings.ThermalPeople.Value,
                v => { Settings.ThermalPeople.Value = v; Settings.Save(); if (!v) ThermalHeat.Clear(); });
            pilotGoggles.CreateFunction("(Thermal: left X / Y / Triangle while flying)", Color.gray, () => { });
            // Gamepad and FPV radio controls, for playing on PC.
            Page pilotPad = pilotPage.CreatePage("Controllers (PC)", cyan, 0, true);
            pilotPad.CreateBool("Use Controllers / FPV Radio", cyan, Settings.PilotPad.Value,
                v => { Settings.PilotPad.Value = v; Settings.Save();
                    // Say so - a flying player needs to learn why the stick that
                    // worked has stopped.
                    if (!v) Radio.Notify("Controllers", "Off: gamepads and FPV radios won't fly the drone (flat-screen mods then only pass the left stick).", NotificationType.Warning, 3.5f, true); });
            // Held sticks push a slightly different amount in every direction;
            // the drone can then never stop or hold height. Record the centre
            // once and measure from there (see PadCal).
            pilotPad.CreateFunction("Calibrate Controller", Color.yellow, () =>
            {
                // Calibration is refused while a drone is flying. The player is told to land
                // first, and nothing is recorded.
                if (FpvPilot.Flying) Radio.Notify("Calibration", "Land and stop flying first.", NotificationType.Warning, 2f, true);
                else PadCal.Start();
            });
            pilotPad.CreateFunction("Reset Calibration", Color.white, () => PadCal.Reset());
            pilotPad.CreateFunction("Check Controllers", Color.yellow, () =>
            {
                // On non-Windows builds this only explains that controller support is PC only. On
                // Windows it lists the pads found, and shows a warning popup with setup hints when
                // there are none.
                if (!IsWindows) Radio.Notify("Controllers", "Controller support is PC only. On Quest, fly with your Quest controllers.", NotificationType.Information, 3f, true);
                else { List<string> n = Pad.List(); Radio.Notify("Controllers", n.Count == 0 ? "No controllers found. Plug one in (USB or Bluetooth) and press again. Steam Controller / Steam Deck: turn on Steam Input for BONELAB in Steam (Properties > Controller)." : "Found: " + string.Join(", ", n), n.Count == 0 ? NotificationType.Warning : NotificationType.Success, 5f, true); }
            });
            // Force the controls instead of trusting the name we can read.
            pilotPad.CreateEnum("Controller Type", Color.white, Settings.PilotPadTypeMode,
                v => Settings.PilotPadTypeMode = (Pad.PadType)v);
            pilotPad.CreateFunction("(Pad: L-stick fly, R-stick turn / up-down)", Color.gray, () => { });
            pilotPad.CreateFunction("(Acro on: L-stick throttle/yaw, R-stick roll/pitch)", Color.gray, () => { });
            pilotPad.CreateFunction("(RT speed, RB/X boom, A arm, B exit, Start fly)", Color.gray, () => { });
            pilotPad.CreateFunction("(Xbox: Y thermal)", Color.gray, () => { });
            pilotPad.CreateFunction("(PS4/PS5: R2 speed, R1/Square boom, Cross arm)", Color.gray, () => { });
            pilotPad.CreateFunction("(PS4/PS5: Circle exit, Triangle thermal)", Color.gray, () => { });
            pilotPad.CreateBool("FPV Radio: Invert Pitch", Color.white, Settings.PilotRadioInvertPitch.Value,
                v => { Settings.PilotRadioInvertPitch.Value = v; Settings.Save(); });

            Page carPage = rides.CreatePage("RC Car", new Color(1f, 0.3f, 0.25f), 0, true);
            carPage.CreateFunction("Spawn RC Car", new Color(1f, 0.3f, 0.25f), RcCar.Spawn);
            carPage.CreateFunction("Drive RC Car", Color.green, RcCar.StartDriving);
            carPage.CreateFunction("Stop Driving", Color.white, () => RcCar.StopDriving());
            carPage.CreateFunction("Blow It Up", new Color(1f, 0.55f, 0.15f),
                () => { if (RcCar.Exists) RcCar.Explode(RcCar.Position); });
            carPage.CreateFunction("Remove RC Car", Color.gray, RcCar.Despawn);
            carPage.CreateBool("Explodes When It Hits Stuff", new Color(1f, 0.5f, 0.3f), RcCar.ExplodeOnHit.Value,
                v => { RcCar.ExplodeOnHit.Value = v; Settings.Save(); });
            carPage.CreateFloat("Top Speed (m/s)", Color.white, RcCar.TopSpeed.Value, 1f, 3f, 30f,
                v => { RcCar.TopSpeed.Value = v; Settings.Save(); });
            carPage.CreateFloat("Boom Hit Speed (m/s)", Color.white, RcCar.HitSpeed.Value, 0.5f, 1f, 15f,
                v => { RcCar.HitSpeed.Value = v; Settings.Save(); });
            carPage.CreateFunction("(Drive = camera on the car, B to exit)", Color.gray, () => { });
            carPage.CreateFunction("(R-trig gas, L-trig brake, L-stick steer, A flip)", Color.gray, () => { });

            Page gunship = support.CreatePage("Black Hawk Gunship (Mk 19)", Color.yellow, 0, true);
            gunship.CreateFunction("Call Gunship", Color.yellow, Gunship.Call);
            gunship.CreateFunction("Take Off", Color.green, Gunship.TakeOff);
            // Teleport onto the gun seat.
            gunship.CreateFunction("Get In (Teleport To The Gun)", Color.white, Gunship.GetIn);
            gunship.CreateFunction("Fly To Where I'm Looking", Color.green, Gunship.FlyToLook);
            gunship.CreateFunction("Circle Here", Color.white, Gunship.CircleHere);
            gunship.CreateFunction("Land & Get Off", Color.white, Gunship.LandAndGetOff);
            gunship.CreateFunction("Send It Home", Color.gray, Gunship.SendHome);
            gunship.CreateFloat("Orbit Radius (m)", Color.white, Gunship.OrbitRadius.Value, 5f, 15f, 150f,
                v => { Gunship.OrbitRadius.Value = v; Settings.Save(); });
            gunship.CreateFloat("Orbit Height (m)", Color.white, Gunship.OrbitHeight.Value, 2f, 12f, 100f,
                v => { Gunship.OrbitHeight.Value = v; Settings.Save(); });
            gunship.CreateFloat("Orbit Speed (m/s)", Color.white, Gunship.OrbitSpeed.Value, 2f, 4f, 30f,
                v => { Gunship.OrbitSpeed.Value = v; Settings.Save(); });
            gunship.CreateBool("Grenades Really Explode", new Color(1f, 0.5f, 0.3f), Gunship.GrenadeDamage.Value,
                v => { Gunship.GrenadeDamage.Value = v; Settings.Save(); });
            gunship.CreateInt("Wingmen (Formation)", Color.white, Gunship.Wingmen.Value, 1, 0, 4,
                v => { Gunship.Wingmen.Value = v; Settings.Save(); });
            gunship.CreateFunction("(wingmen fly a V on it and land beside it; sit in a seat to ride)", Color.gray, () => { });
            gunship.CreateFunction("(left door: 2 seats facing out, legs hanging outside)", Color.gray, () => { });
            gunship.CreateFunction("(walk up the step; walk into a seat to sit down)", Color.gray, () => { });
            gunship.CreateFunction("(door gun: grab the handles like a gun, trigger fires)", Color.gray, () => { });
            // Sits directly on the Support page, outside the gunship sub-page, and calls the Heli
            // landing Black Hawk rather than Gunship.
            support.CreateFunction("Call In Black Hawk (Lands)", Color.yellow, Heli.CallBlackHawk);

            // ---- The bits you wear and see through.
            Page nightPage = gear.CreatePage("Night Vision", green, 0, true);
            nightPage.CreateFunction("Flip Night Vision Down / Up", green, Nvg.Toggle);
            nightPage.CreateBool("Flick Gesture (VR)", Color.white, Settings.NvgGesture.Value,
                v => { Settings.NvgGesture.Value = v; Settings.Save(); });
            // Unlike the other enum pickers in this menu, this one saves straight after assigning.
            nightPage.CreateEnum("Look", Color.white, Settings.NvgMode, v => { Settings.NvgMode = (NvgModeKind)v; Settings.Save(); });
            nightPage.CreateFloat("Brightness", Color.white, Settings.NvgBrightness.Value, 0.1f, 0.3f, 2.5f,
                v => { Settings.NvgBrightness.Value = v; Settings.Save(); });
            nightPage.CreateFloat("Thermal Circle Size", Color.white, Settings.NvgThermalSize.Value, 1f, 6f, 35f,
                v => { Settings.NvgThermalSize.Value = v; Settings.Save(); });
            nightPage.CreateBool("Hot Guns (thermal)", Color.white, Settings.HotGuns.Value,
                v => { Settings.HotGuns.Value = v; Settings.Save(); });
            nightPage.CreateBool("My IR Strobe", Color.white, Settings.NvgIrStrobe.Value,
                v => { Settings.NvgIrStrobe.Value = v; Settings.Save(); });
            nightPage.CreateFunction("(Thermal looks: warm bodies and hot barrels glow in the middle circle)", Color.gray, () => { });
            nightPage.CreateFunction("(IR strobes: other players' strobes blink through your NVG)", Color.gray, () => { });
            nightPage.CreateFunction("(VR: empty hand to your forehead, flick down = on, up = off)", Color.gray, () => { });
            nightPage.CreateFunction("(Keyboard: N)", Color.gray, () => { });

            // The whole threat list: the air battle and the enemy drones.
            Page air = foes.CreatePage("Air Battle", red, 0, true);
            // This setting also feeds the MapScan condition in the per-frame steps, so turning it
            // on can start map scanning.
            air.CreateBool("Air Battle On", red, Settings.AirBattle.Value,
                v => { Settings.AirBattle.Value = v; Settings.Save();
                    Radio.Notify("Air Battle", v ? "Jets incoming. The fight is on." : "Air battle off.", NotificationType.Information, 1.5f); });
            air.CreateBool("Dogfights In The Sky", Color.white, Settings.Dogfights.Value,
                v => { Settings.Dogfights.Value = v; Settings.Save(); });
            air.CreateBool("Jets Flying Over You", Color.white, Settings.JetsOverYou.Value,
                v => { Settings.JetsOverYou.Value = v; Settings.Save(); });
            air.CreateBool("Helicopters", Color.white, Settings.HeliFlyovers.Value,
                v => { Settings.HeliFlyovers.Value = v; Settings.Save(); });
            // For when it's quiet and you want someone to pick on.
            air.CreateFunction("Send Attack Helicopters Now", Color.yellow, () =>
            {
                Transform h = BoneLib.Player.Head;
                // Skipped when there is no player head yet, for example before a rig exists.
                if (h != null) Heli.Flyover(h.position);
            });
            // The FPV drones that come at the player.
            Page drones = foes.CreatePage("Enemy Drones", new Color(1f, 0.8f, 0.2f), 0, true);
            drones.CreateBool("FPV Drones Attack You", new Color(1f, 0.8f, 0.2f), Settings.FpvDrones.Value,
                v => { Settings.FpvDrones.Value = v; Settings.Save();
                    Radio.Notify("FPV Drones", v ? "Drones incoming. Shoot them down!" : "No more drones.", NotificationType.Information, 2f); });
            drones.CreateBool("Drones Can Hurt You", Color.white, Settings.DroneDamage.Value,
                v => { Settings.DroneDamage.Value = v; Settings.Save(); });
            drones.CreateFunction("Send An Enemy Drone Now", Color.yellow, Drone.SendNow);
            drones.CreateFunction("Clear Enemy Drones", Color.white, Drone.Clear);
            foes.CreateFunction("Clear The Sky Now", Color.yellow, () =>
            {
                // Clears the same two systems that OnLevelChanged clears, without waiting for a
                // map change.
                AirBattle.Clear(); Drone.Clear();
                Radio.Notify("Air Battle", "Sky cleared.", NotificationType.Information, 1.5f);
            });

            // ---- Multiplayer.
            // Whether the mod runs in lobbies hosted by other people.
            net.CreateBool("Use In Other Lobbies", Color.cyan, Settings.InOtherLobbies.Value,
                v => { Settings.InOtherLobbies.Value = v; Settings.Save();
                    // When this is turned off while the player is a guest in someone else's lobby,
                    // strikes already called are cancelled straight away.
                    if (!v && Net.InLobby && !Net.IsHost) Strike.CancelAll();
                    Radio.Notify("Frontline", v ? "On in other people's lobbies: you get the full strike effects." : "Off in other people's lobbies: the mod stays out of the way there.", NotificationType.Information, 2f);
                });
            net.CreateBool("Show My Drone In Lobby", cyan, Settings.PilotSync.Value,
                v => { Settings.PilotSync.Value = v; Settings.Save(); });
            Page mpSetup = net.CreatePage("Host Settings", cyan, 0, true);
            mpSetup.CreateBool("Let Players Call Strikes", Color.white, Settings.AllowPlayers.Value,
                v => { Settings.AllowPlayers.Value = v; Settings.Save(); Net.RulesChanged();
                    Radio.Notify("Frontline", v ? "Players with the mod can call strikes in your lobby." : "Only you can call strikes in your lobby.", NotificationType.Information, 2f); });
            mpSetup.CreateBool("Let Players Fly Drones", Color.white, Settings.AllowPilots.Value,
                v => { Settings.AllowPilots.Value = v; Settings.Save(); Net.MarkRulesDirty();
                    Radio.Notify("Frontline", v ? "Players with the mod can fly FPV drones in your lobby." : "Only you can fly an FPV drone in your lobby.", NotificationType.Information, 2f); });
            mpSetup.CreateBool("Sync Enemy Drones", Color.white, Settings.DroneSync.Value,
                v => { Settings.DroneSync.Value = v; Settings.Save();
                    Radio.Notify("FPV Drones", v ? "Lobby drones: everyone sees them, and they hunt any player." : "Drones are only on your game.", NotificationType.Information, 2f); });
            mpSetup.CreateBool("Hide Popups For Players", Color.white, Settings.HidePopupsForPlayers.Value,
                v => { Settings.HidePopupsForPlayers.Value = v; Settings.Save(); Net.RulesChanged();
                    Radio.Notify("Frontline", v ? "Popups hidden for players in your lobby." : "Players in your lobby see popups again.", NotificationType.Information, 2f, true); });
            // Assigned before RefreshPlayers is called, because RefreshPlayers returns early while
            // _players is null.
            _players = mpSetup.CreatePage("Players (Who Can Call Strikes)", Color.cyan, 0, true);
            // The list shows the lobby state at the moment the menu is built. Later joins and
            // leaves appear only after Refresh List is pressed.
            RefreshPlayers();

            // ---- Setup.
            Page sound = setup.CreatePage("Effects & Sound", Color.cyan, 0, true);
            sound.CreateFloat("Volume", Color.white, Settings.Volume.Value, 0.1f, 0f, 1f,
                v => { Settings.Volume.Value = v; Settings.Save(); });
            sound.CreateBool("Muffled Indoors", Color.white, Settings.IndoorMuffle.Value,
                v => { Settings.IndoorMuffle.Value = v; Settings.Save(); });
            sound.CreateBool("Use Explosive Devices FX", Color.yellow, Settings.UseEffectMod.Value,
                v => { Settings.UseEffectMod.Value = v; Settings.Save(); });
            sound.CreateBool("Show Popups", Color.white, Settings.ShowPopups.Value,
                v => { Settings.ShowPopups.Value = v; Settings.Save(); if (v) Radio.Notify("Frontline", "Popups on.", NotificationType.Information, 1.5f); });
            Page fx = sound.CreatePage("Debris & Smoke", new Color(0.75f, 0.6f, 0.4f), 0, true);
            fx.CreateBool("Debris", Color.white, Settings.DebrisEnabled.Value,
                v => { Settings.DebrisEnabled.Value = v; Settings.Save(); });
            fx.CreateFloat("Debris Amount x", Color.white, Settings.DebrisAmount.Value, 0.5f, 0f, 30f,
                v => { Settings.DebrisAmount.Value = v; Settings.Save(); });
            fx.CreateFloat("Debris Size x", Color.white, Settings.DebrisSize.Value, 0.25f, 0.25f, 4f,
                v => { Settings.DebrisSize.Value = v; Settings.Save(); });
            fx.CreateFloat("Debris Force x", Color.white, Settings.DebrisForce.Value, 0.25f, 0.25f, 4f,
                v => { Settings.DebrisForce.Value = v; Settings.Save(); });
            fx.CreateFloat("Debris Lifetime (s)", Color.white, Settings.DebrisLifetime.Value, 5f, 5f, 120f,
                v => { Settings.DebrisLifetime.Value = v; Settings.Save(); });
            fx.CreateFloat("Max Debris", Color.white, Settings.DebrisMax.Value, 100f, 50f, 5000f,
                v => { Settings.DebrisMax.Value = v; Settings.Save(); });
            fx.CreateBool("Ground Smoke", Color.white, Settings.GroundSmoke.Value,
                v => { Settings.GroundSmoke.Value = v; Settings.Save(); });
            fx.CreateFloat("Ground Smoke Amount x", Color.white, Settings.GroundSmokeAmount.Value, 0.25f, 0f, 4f,
                v => { Settings.GroundSmokeAmount.Value = v; Settings.Save(); });
            fx.CreateFloat("Ground Smoke Time (s)", Color.white, Settings.GroundSmokeSeconds.Value, 15f, 5f, 600f,
                v => { Settings.GroundSmokeSeconds.Value = v; Settings.Save(); });
            fx.CreateFloat("Smoke Cloud Duration x", Color.white, Settings.SmokeDuration.Value, 0.25f, 0.25f, 10f,
                v => { Settings.SmokeDuration.Value = v; Settings.Save(); });
            // Once on, every update error in Run and every fixed-update error is logged, with no
            // rate limit.
            setup.CreateBool("Debug Logging", Color.gray, Settings.DebugLogging.Value,
                v => { Settings.DebugLogging.Value = v; Settings.Save(); });
        }

        // Sub-page for one strike type, shared by all the strike settings pages.
        private static Page TypePage(Page parent, StrikeType type, Color color)
        {
            // The settings object and the profile are both looked up by type. The callbacks below
            // capture t, so each page edits only its own type's values.
            TypeSettings t = Settings.For(type);
            Page p = parent.CreatePage(StrikeProfile.For(type).Name, color, 0, true);
            // Rounds, spread, interval and close-sound range are offered only for types that fire
            // more than one round, that is, when HasRounds is true.
            if (t.HasRounds)
            {
                // 1 to 40 rounds, in steps of 1.
                p.CreateInt("Rounds", Color.white, t.Rounds.Value, 1, 1, 40, v => { t.Rounds.Value = v; Settings.Save(); });
                p.CreateFloat("Spread (m)", Color.white, t.Spread.Value, 1f, 0f, 60f, v => { t.Spread.Value = v; Settings.Save(); });
                // Only used by a strike whose profile has a close-range sound.
                if (StrikeProfile.For(type).CloseReplaces)
                    p.CreateFloat("Close Sound Range (m)", Color.white, t.CloseRange.Value, 10f, 0f, 500f, v => { t.CloseRange.Value = v; Settings.Save(); });
                // Adjusts in 0.1 s steps, down to a 0.05 s minimum and up to 10 s.
                p.CreateFloat("Time Between Rounds (s)", Color.white, t.Interval.Value, 0.1f, 0.05f, 10f, v => { t.Interval.Value = v; Settings.Save(); });
            }
            // Every strike type gets the range, damage, force, radius, debris, loudness, sound
            // range and cooldown controls below.
            p.CreateFloat("Max Range (m)", Color.white, t.MaxRange.Value, 25f, 25f, 2000f, v => { t.MaxRange.Value = v; Settings.Save(); });
            p.CreateFloat("Min Range (m)", Color.white, t.MinRange.Value, 5f, 0f, 500f, v => { t.MinRange.Value = v; Settings.Save(); });
            p.CreateFloat("Damage x", Color.white, t.Damage.Value, 0.25f, 0f, 10f, v => { t.Damage.Value = v; Settings.Save(); });
            p.CreateFloat("Force x", Color.white, t.Force.Value, 0.25f, 0f, 10f, v => { t.Force.Value = v; Settings.Save(); });
            p.CreateFloat("Radius x", Color.white, t.Radius.Value, 0.25f, 0.25f, 5f, v => { t.Radius.Value = v; Settings.Save(); });
            p.CreateFloat("Debris x", Color.white, t.Debris.Value, 0.25f, 0f, 10f, v => { t.Debris.Value = v; Settings.Save(); });
            p.CreateFloat("Loudness", Color.white, t.Loudness.Value, 0.25f, 0f, 4f, v => { t.Loudness.Value = v; Settings.Save(); });
            p.CreateFloat("Full-Volume Range (m)", Color.white, t.SoundRange.Value, 5f, 1f, 1000f, v => { t.SoundRange.Value = v; Settings.Save(); });
            p.CreateFloat("Cooldown (s)", Color.white, t.Cooldown.Value, 1f, 0f, 120f, v => { t.Cooldown.Value = v; Settings.Save(); });
            // Returned so that BuildMenu can add controls for one strike type only, such as the
            // bomber and jet toggles.
            return p;
        }
    }
}
