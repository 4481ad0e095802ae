/*
 * Polls game controllers and publishes the sticks, triggers and button presses of one chosen
 * controller as static fields for the drone code. Poll rescans every two seconds, keeping a
 * dictionary of devices keyed by backend and slot. It reads every device once to refresh its
 * activity time, picks the highest Score, then reads that device again to fill the outputs. The
 * three readers (Unity input system, XInput, winmm) each map their own layout onto the same
 * fields, while Scan adds new devices, announces them and drops any not seen. All state is static,
 * with no locking.
 */
using BoneLib.Notifications;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace RadioStrike;

/// <summary>
/// The flight controller for the FPV drone, read from three sources:
///   - Unity's input system: the only route that sees PS4 / PS5 pads.
///   - XInput (Xbox-family pads): fixed buttons ABXY / bumpers / triggers and two sticks.
///   - Plain winmm joysticks (a radio, a flight stick): generic HID axes in the order
///     Windows reports them.
/// The most recently used controller wins.
/// </summary>
internal static class Pad
{
    /// <summary>
    /// Left and Right hold the chosen device's sticks in -1..1 with up positive; for a radio, Left
    /// is yaw and throttle and Right is roll and pitch.
    /// </summary>
    public static Vector2 Left;
    public static Vector2 Right;
    /// <summary>
    /// 0..1 levels: Detonate follows the right trigger and Turbo the left, and some winmm layouts
    /// also force 1 from a button; a radio sets Turbo to 0 and takes Detonate from switch 2.
    /// </summary>
    public static float Detonate;
    public static float Turbo;
    public static float LT, RT;
    /// <summary>
    /// Boom is a held state, not an edge.
    /// </summary>
    public static bool Boom;
    /// <summary>
    /// These flags are true only on the applied read where the button went down (DisarmPressed:
    /// radio switch 1 going off), so each lasts one Poll.
    /// </summary>
    public static bool ArmPressed, DisarmPressed, ExitPressed, StartPressed, ThermalPressed;
    public static bool PlayStation;
    /// <summary>
    /// Unscaled time of the chosen device's last activity; the -100 start reads as long ago until a
    /// controller is used.
    /// </summary>
    public static float LastUse = -100f;
    /// <summary>
    /// Poll does not reset this; it keeps the value from the last applied read, and only a radio
    /// read sets it true.
    /// </summary>
    public static bool AbsoluteThrottle;      // raw 0..1 throttle, no bungee (FPV radio)

    public enum Kind { None, Gamepad, Radio }
    /// <summary>
    /// Set on every Poll; None when the setting is off or no device answers.
    /// </summary>
    public static Kind Active { get; private set; }
    /// <summary>
    /// Poll does not clear this, so it keeps the last chosen device's name while Active is None.
    /// </summary>
    public static string ActiveName { get; private set; } = "";
    /// <summary>
    /// Selects how Scan classifies a joystick, applied only when that joystick is first found.
    /// </summary>
    public enum PadType { Auto, Gamepad, FpvRadio }

    /// <summary>
    /// One entry per device per backend: "u" plus the Unity device id, "x" plus the XInput slot,
    /// "j" plus the winmm id. A pad visible to both Unity and XInput gets two entries, and Score
    /// chooses between them.
    /// </summary>
    private static readonly Dictionary<string, Dev> Devices = new();   // key: "x0", "j3", "u12"
    /// <summary>
    /// Reused scratch list of keys to remove, so Devices is never changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<string> _gone = new();
    /// <summary>
    /// Unscaled time of the next automatic scan; 0 forces a scan on the next Poll.
    /// </summary>
    private static float _nextScan;
    /// <summary>
    /// Set once a backend's native call throws; from then on that backend is skipped for the rest
    /// of the session.
    /// </summary>
    private static bool _xinputMissing;
    private static bool _winmmMissing;

    // XINPUT_GAMEPAD wButtons bits.
    private const ushort BtnStart = 0x0010, BtnBack = 0x0020;
    /// <summary>
    /// The face buttons occupy the high four bits of the 16-bit mask; the extra leading zeros do
    /// not change the values.
    /// </summary>
    private const ushort BtnA = 0x00001000, BtnB = 0x00002000, BtnX = 0x00004000, BtnY = 0x00008000;
    private const ushort BtnRB = 0x0200;

    /// <summary>
    /// Field order and sizes must match the native XINPUT_GAMEPAD: a 16-bit button mask, two 0..255
    /// triggers and four signed 16-bit stick axes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger, bRightTrigger;
        public short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
    }

    /// <summary>
    /// dwPacketNumber is never read; only Gamepad is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    /// <summary>
    /// Both imports share one signature, and _use910 picks which one GetX calls.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState14(uint user, out XINPUT_STATE state);
    // Older systems only have the 9.1.0 backend; it exports the same function.
    [DllImport("xinput9_1_0.dll", EntryPoint = "XInputGetState")]
    private static extern uint XInputGetState910(uint user, out XINPUT_STATE state);
    /// <summary>
    /// Becomes true after the first exception from xinput1_4 and never goes back.
    /// </summary>
    private static bool _use910;
    /// <summary>
    /// Return code of the last XInputGetState call; 0 means connected, and Scan logs any other
    /// value.
    /// </summary>
    private static uint _lastXCode;

    /// <summary>
    /// Mirrors the Unicode joyGetDevCapsW layout, with fixed 32- and 260-character string buffers;
    /// its marshalled size is passed to the call so both sides agree.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JOYCAPS
    {
        public ushort wMid, wPid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
        public uint wXmin, wXmax, wYmin, wYmax, wZmin, wZmax, wNumButtons;
        public uint wPeriodMin, wPeriodMax, wRmin, wRmax, wUmin, wUmax, wVmin, wVmax, wCaps;
        public uint wMaxAxes, wNumAxes, wMaxButtons;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szRegKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szOEMVxD;
    }

    /// <summary>
    /// dwSize must hold the struct size before each joyGetPosEx call, and dwFlags selects which
    /// fields are filled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JOYINFOEX
    {
        public uint dwSize, dwFlags, dwXpos, dwYpos, dwZpos, dwRpos, dwUpos, dwVpos;
        public uint dwButtons, dwButtonNumber, dwPOV, dwReserved1, dwReserved2;
    }
    /// <summary>
    /// Asks joyGetPosEx for every position and button field.
    /// </summary>
    private const uint JOY_RETURNALL = 0xFF;

    [DllImport("winmm.dll")] private static extern uint joyGetPosEx(uint id, ref JOYINFOEX info);
    [DllImport("winmm.dll")] private static extern uint joyGetNumDevs();
    [DllImport("winmm.dll", EntryPoint = "joyGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern uint joyGetDevCaps(UIntPtr id, ref JOYCAPS caps, uint size);

    /// <summary>
    /// One discovered controller plus the state that outlives a single poll: backend flags, winmm
    /// axis ranges, previous button masks for press edges, and the time it was last moved.
    /// </summary>
    private sealed class Dev
    {
        public bool XInput;
        /// <summary>
        /// XInput slot or winmm joystick id, depending on the backend.
        /// </summary>
        public uint Id;
        public string Name = "";
        public bool Radio;
        /// <summary>
        /// Axis ranges captured at discovery; ReadJoy scales raw positions against them.
        /// </summary>
        public JOYCAPS Caps;
        /// <summary>
        /// winmm button mask from the last applied read (or from discovery), used to find bits that
        /// just went down.
        /// </summary>
        public uint LastButtons;
        public ushort LastXButtons;
        public bool XboxAxes;     // Xbox-style layout; both triggers rest on Z
        /// <summary>
        /// -1 before any activity, so a newly found idle device scores below one that has been
        /// used.
        /// </summary>
        public float LastActive = -1f;
        // unity input system gamepad
        public bool Unity;
        public UnityEngine.InputSystem.Gamepad Gp;
        public bool PlayStation;
    }

    /// <summary>Forget what we learned; the next poll scans again.</summary>
    public static void Rescan()
    {
        // With the dictionary cleared, every device counts as new on the next scan and is
        // announced again.
        Devices.Clear();
        _nextScan = 0;
    }

    /// <summary>Scans without notifications and names every controller found.</summary>
    public static List<string> List()
    {
        // The scan runs without notifications but still updates Devices, so disconnected devices
        // are dropped here too.
        Scan(false);
        var list = new List<string>();
        foreach (var d in Devices.Values)
            list.Add((d.XInput ? "Xbox / Steam pad " + (d.Id + 1) : d.Name) +
                     (d.Radio ? " (FPV radio)" : ""));
        return list;
    }

    public static void Poll()
    {
        // Every output except AbsoluteThrottle is cleared first, so when the setting is off or no
        // device answers, the drone gets neutral input.
        StartPressed = ExitPressed = DisarmPressed = ArmPressed = ThermalPressed = false;
        PlayStation = false;
        Active = Kind.None;
        Left = Right = Vector2.zero;
        Detonate = Turbo = LT = RT = 0;
        Boom = false;

        // With the setting off, no scan runs and the outputs stay cleared.
        if (!Settings.PilotPad.Value) return;

        try
        {
            float now = Time.unscaledTime;
            // Device enumeration runs at most once every two seconds of unscaled time; the first
            // Poll scans at once because _nextScan starts at 0.
            if (now >= _nextScan)
            {
                _nextScan = now + 2f;
                Scan(true);
            }
            if (Devices.Count == 0) return;

            // The most recently used controller wins: moving an Xbox pad beats a radio that happens
            // to be connected but resting, and vice versa.
            Dev best = null;
            foreach (var d in Devices.Values)
            {
                // This first pass, with apply false, only refreshes LastActive; a device that
                // fails to read, such as an empty XInput slot, is not a candidate.
                if (!Read(d, now, false)) continue;
                // Score adds a backend bonus to LastActive. XInput used at 10.0 s scores 10.5 and
                // a Unity pad used at 9.6 s scores 10.6, so the Unity entry wins unless the other
                // was used more than 0.5 s later.
                if (best == null || Score(d) > Score(best)) best = d;
            }
            if (best == null) return;
            // The second read of the winner fills the outputs; it polls the device again, so
            // values can differ slightly from the scoring pass.
            Read(best, now, true);
            // Calibration applies only to pad sticks; radio axes pass through unchanged.
            if (!best.Radio) PadCal.Apply(ref Left, ref Right);
            LastUse = best.LastActive;
            Active = best.Radio ? Kind.Radio : Kind.Gamepad;
            ActiveName = best.XInput ? "Xbox pad" : best.Name;
            PlayStation = best.PlayStation;
        }
        catch { }
    }

    // Most recent activity wins; on a near tie the Unity input system beats XInput, which beats winmm.
    private static float Score(Dev d) => d.LastActive + (d.Unity ? 1f : d.XInput ? 0.5f : 0f);

    /// <summary>
    /// Builds the set of keys seen in this scan across all three backends, adds new devices, then
    /// removes every earlier key that was not seen. With announce true, each addition and removal
    /// also shows a notification.
    /// </summary>
    private static void Scan(bool announce)
    {
        var seen = new HashSet<string>();

        // Unity's input system first: the only route that sees PS4 / PS5 pads.
        ScanUnity(seen, announce);

        // Xbox-family pads: XInput slots 0..3. Say WHY when XInput is not available.
        if (_xinputMissing) Diag("XInput not available in this game (" + _xinputWhy + ")");
        if (!_xinputMissing)
        {
            // Slots are probed on every scan; a slot returning a non-zero code is logged with that
            // code and left out of seen, so a pad found earlier is dropped.
            for (uint i = 0; i < 4; i++)
            {
                if (!GetX(i, out var st))
                {
                    string why = _xinputMissing
                        ? "unavailable (" + _xinputWhy + ")"
                        : "code " + _lastXCode;
                    Diag("XInput slot " + i + ": " + why);
                    continue;
                }
                Diag("XInput slot " + i + ": connected");
                var key = "x" + i;
                seen.Add(key);
                if (!Devices.ContainsKey(key))
                {
                    // LastXButtons starts at the current mask, so buttons held while connecting do
                    // not count as a press on the first applied read.
                    Devices[key] = new Dev { XInput = true, Id = i, Name = "Xbox controller", LastXButtons = st.Gamepad.wButtons };
                    Found("Xbox controller", false, announce);
                }
            }
        }

        // Everything winmm-visible. A Valve (Steam) controller is skipped, and so is an
        // Xbox pad that XInput already reads.
        if (!_winmmMissing)
        {
            // An exception from any winmm call sets _winmmMissing and ends probing for the
            // session; keys not yet marked seen in this scan are then removed below.
            try
            {
                // At most 16 winmm ids are probed.
                uint n = Math.Min(joyGetNumDevs(), 16);
                Diag("plain joystick slots: " + n);
                // One JOYINFOEX is reused across ids; only the call's success and, for new
                // devices, dwButtons are used.
                var fi = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNALL };
                for (uint i = 0; i < n; i++)
                {
                    // A non-zero result means nothing answers on that id; the key stays out of
                    // seen and is removed if it was known.
                    if (joyGetPosEx(i, ref fi) != 0) continue;
                    string key = "j" + i;
                    // Known joysticks are kept without rereading their capabilities, so name,
                    // radio flag and ranges stay as they were at discovery, and a changed pad type
                    // setting takes effect only after Rescan.
                    if (Devices.ContainsKey(key)) { seen.Add(key); continue; }
                    var caps = new JOYCAPS();
                    if (joyGetDevCaps((UIntPtr)i, ref caps, (uint)Marshal.SizeOf<JOYCAPS>()) != 0) continue;

                    // Vendor 0x28DE is treated as a Valve controller and is never added. When any
                    // XInput pad exists, it is taken to be read through Steam Input; otherwise a
                    // one-time hint is shown.
                    if (caps.wMid == 0x28DE)
                    {
                        bool steamVirtual = false;
                        foreach (var v in Devices.Values) if (v.XInput) { steamVirtual = true; break; }
                        if (!steamVirtual && !_steamTipShown && announce)
                        {
                            _steamTipShown = true;
                            Radio.Notify("Steam Controller",
                                "Turn on Steam Input for BONELAB (Steam > BONELAB > Properties > Controller) " +
                                "and it flies the drone like an Xbox pad.",
                                NotificationType.Information, duration: 5f);
                        }
                        Diag("joystick " + i + " is a Valve (Steam) controller" +
                             (steamVirtual ? ", read through Steam Input" : ", Steam Input looks off"));
                        continue;
                    }

                    // Readers use at least X, Y, Z and R, so a device with fewer than four axes is
                    // ignored and not added to seen.
                    if (caps.wNumAxes < 4) continue;

                    string name = string.IsNullOrWhiteSpace(caps.szPname) ? "Controller " + (i + 1) : caps.szPname.Trim();
                    string lower = name.ToLowerInvariant();

                    // An Xbox-family joystick is the same pad XInput already reads.
                    bool alsoReadViaXInput = false;
                    // Any XInput entry counts, not only one matching this joystick.
                    foreach (var v in Devices.Values) if (v.XInput) { alsoReadViaXInput = true; break; }
                    // Xbox-style means the name matches, or the vendor is 0x045E with at most six
                    // axes.
                    bool xboxAxes = lower.Contains("xbox") || lower.Contains("xinput") ||
                                    (caps.wMid == 0x045E && caps.wNumAxes <= 6);
                    // A name containing "radio" is never skipped here, even if it also looks like
                    // an Xbox pad.
                    if (alsoReadViaXInput && xboxAxes && !lower.Contains("radio"))
                    {
                        Diag("joystick " + i + " \"" + name + "\" skipped (same pad as XInput)");
                        continue;
                    }

                    // Auto marks a radio when any RadioWords fragment occurs in the lowercased
                    // name, so "usb simulator" matches "simulator"; FpvRadio marks every joystick,
                    // and Gamepad marks none.
                    bool isRadio = Settings.PilotPadTypeMode switch
                    {
                        PadType.Auto => Array.Exists(RadioWords, lower.Contains),
                        PadType.FpvRadio => true,
                        _ => false,
                    };
                    seen.Add(key);
                    bool isPs = caps.wMid == 0x054C;
                    // A PlayStation pad read through winmm gets a fixed name from its product id.
                    // It uses the generic axis order because XboxAxes is false for it.
                    if (isPs && !isRadio) name = caps.wPid is 0x0CE6 or 0x0DF2 ? "PS5 controller" : "PS4 controller";
                    // XboxAxes requires a device that is neither a radio nor PlayStation, plus an
                    // Xbox-like name or exactly five axes; LastButtons takes the mask read above,
                    // so held buttons do not fire.
                    Devices[key] = new Dev
                    {
                        Id = i, Name = name, Radio = isRadio, Caps = caps, LastButtons = fi.dwButtons,
                        XboxAxes = !isRadio && !isPs && (xboxAxes || caps.wNumAxes == 5),
                        PlayStation = !isRadio && isPs,
                    };
                    Main.Log.Msg(
                        $"FPV drone: joystick {i}: \"{name}\" vendor 0x{caps.wMid:X4} product 0x{caps.wPid:X4}, " +
                        $"{caps.wNumAxes} axes, {caps.wNumButtons} buttons");
                    Found(name, isRadio, announce);
                }
            }
            catch { _winmmMissing = true; }
        }

        // Unplugged since the last scan.
        _gone.Clear();
        // Keys are collected first and removed afterwards, because a Dictionary cannot be modified
        // while it is enumerated.
        foreach (var kv in Devices)
            if (!seen.Contains(kv.Key)) _gone.Add(kv.Key);
        foreach (var k in _gone)
        {
            // The entry is fetched before removal so its name can go into the notice.
            var d = Devices[k];
            Devices.Remove(k);
            if (announce)
                Radio.Notify("Controller", (d.XInput ? "Xbox controller" : d.Name) + " disconnected.",
                             NotificationType.Warning, duration: 2f);
        }
    }

    /// <summary>
    /// Always logs the find, and shows a notification only when announce is true.
    /// </summary>
    private static void Found(string name, bool radio, bool announce)
    {
        Main.Log.Msg("FPV drone: found " + (radio ? "an FPV radio" : "a controller") + ": " + name);
        if (announce)
            Radio.Notify("Controller connected",
                         name + (radio ? " (FPV radio)" : "") + " can fly the FPV drone.",
                         NotificationType.Success, duration: 2.5f);
    }

    /// <summary>
    /// Unity entries are checked first, then XInput; everything else is a winmm joystick.
    /// </summary>
    private static bool Read(Dev d, float now, bool apply)
    {
        return d.Unity ? ReadUnity(d, now, apply) : d.XInput ? ReadX(d, now, apply) : ReadJoy(d, now, apply);
    }

    /// <summary>
    /// Returns true only when XInputGetState returns 0, and other codes are kept in _lastXCode. The
    /// first exception from xinput1_4 switches to xinput9_1_0 for good; if that also throws, XInput
    /// is marked missing and both exception type names are stored.
    /// </summary>
    private static bool GetX(uint i, out XINPUT_STATE st)
    {
        st = default;
        if (_xinputMissing) return false;
        try
        {
            _lastXCode = _use910 ? XInputGetState910(i, out st) : XInputGetState14(i, out st);
            return _lastXCode == 0;
        }
        catch (Exception e1) when (!_use910)
        {
            // xinput1_4 can be absent; fall back to the older backend before giving up.
            _use910 = true;
            try
            {
                _lastXCode = XInputGetState910(i, out st);
                return _lastXCode == 0;
            }
            catch (Exception e2)
            {
                _xinputMissing = true;
                _xinputWhy = e1.GetType().Name + " / " + e2.GetType().Name;
                return false;
            }
        }
        catch (Exception e)
        {
            _xinputMissing = true;
            _xinputWhy = e.GetType().Name;
            return false;
        }
    }

    // Once per (distinct) line, bounded.
    private static readonly HashSet<string> _diagSeen = new();
    /// <summary>
    /// Exception type names explaining why XInput is off, shown by Scan.
    /// </summary>
    private static string _xinputWhy = "";
    /// <summary>
    /// Limits the Steam Input hint to once per session; Rescan does not reset it.
    /// </summary>
    private static bool _steamTipShown;
    /// <summary>
    /// Logs each distinct line once, so repeated two-second scans do not repeat messages; after 201
    /// distinct lines, nothing more is logged.
    /// </summary>
    private static void Diag(string line)
    {
        if (_diagSeen.Count > 200 || !_diagSeen.Add(line)) return;
        Main.Log.Msg("FPV drone controllers: " + line);
    }

    /// <summary>
    /// A device counts as active with a stick past magnitude 0.3 (squared 0.09), any button down,
    /// or a trigger above 60 of 255 (about 0.24).
    /// </summary>
    private static bool ReadX(Dev d, float now, bool apply)
    {
        if (!GetX(d.Id, out var st)) return false;
        var g = st.Gamepad;
        Vector2 lf = new(Stick(g.sThumbLX), Stick(g.sThumbLY));
        Vector2 rf = new(Stick(g.sThumbRX), Stick(g.sThumbRY));
        if (lf.sqrMagnitude > 0.09f || rf.sqrMagnitude > 0.09f || g.wButtons != 0 ||
            g.bLeftTrigger > 60 || g.bRightTrigger > 60)
            d.LastActive = now;
        // The scoring pass stops here, so edge state advances only on applied reads; a button
        // still held when this device is next chosen fires then.
        if (!apply) return true;

        Left = lf; Right = rf;
        Detonate = g.bRightTrigger / 255f;
        Turbo = g.bLeftTrigger / 255f;
        LT = g.bLeftTrigger / 255f;
        RT = g.bRightTrigger / 255f;
        // Boom holds while RB or X is down.
        Boom = (g.wButtons & (BtnRB | BtnX)) != 0;

        // Buttons: fire the action on the press (held-button double-fires are worse than a missed tap).
        ushort pressed = (ushort)(g.wButtons & ~d.LastXButtons);
        ArmPressed = (pressed & BtnA) != 0;
        ExitPressed = (pressed & (BtnB | BtnBack)) != 0;
        // Y fires both Start and Thermal on the same press.
        StartPressed = (pressed & (BtnY | BtnStart)) != 0;
        ThermalPressed = (pressed & BtnY) != 0;
        d.LastXButtons = g.wButtons;
        AbsoluteThrottle = false;
        return true;
    }

    private static float Stick(short v)
    {
        // Dividing by 32767 makes -32768 slightly below -1, so the result is clamped.
        return Mathf.Clamp(v / 32767f, -1f, 1f);
    }

    private static bool ReadJoy(Dev d, float now, bool apply)
    {
        // A fresh struct with dwSize set on every call.
        var st = new JOYINFOEX { dwSize = (uint)Marshal.SizeOf<JOYINFOEX>(), dwFlags = JOY_RETURNALL };
        // An exception marks winmm missing, and Scan stops probing it from then on.
        try
        {
            if (joyGetPosEx(d.Id, ref st) != 0) return false;
        }
        catch { _winmmMissing = true; return false; }

        // Ranges come from discovery; they change only when the device is found again.
        var c = d.Caps;
        uint buttons = st.dwButtons;

        if (!d.Radio)
        {
            // An Xbox-family pad read through winmm keeps its own layout: XInput-
            // style axes, both triggers on Z. A plain stick keeps the generic assignment.
            if (d.XboxAxes)
            {
                // The Y axes are negated so pushing up reads as positive.
                Vector2 l = new(Axis(st.dwXpos, c.wXmin, c.wXmax), -Axis(st.dwYpos, c.wYmin, c.wYmax));
                Vector2 r = new(Axis(st.dwRpos, c.wRmin, c.wRmax), -Axis(st.dwUpos, c.wUmin, c.wUmax));
                // Both triggers share Z: one side of centre is the left trigger and the other the
                // right, so zt 0.6 gives LT 0.6 and RT 0. Z alone does not mark the device active.
                float zt = Axis(st.dwZpos, c.wZmin, c.wZmax);
                if (l.sqrMagnitude > 0.09f || r.sqrMagnitude > 0.09f || buttons != 0)
                    d.LastActive = now;
                if (!apply) return true;
                uint justPressed = buttons & ~d.LastButtons;
                d.LastButtons = buttons;
                Left = l; Right = r;
                // Button bit 16 also forces Turbo to 1, and bit 32 forces Detonate to 1.
                Turbo = Mathf.Max(Mathf.Max(0, zt), (buttons & 16u) != 0 ? 1f : 0f);
                Detonate = Mathf.Max(Mathf.Max(0, -zt), (buttons & 32u) != 0 ? 1f : 0f);
                LT = Mathf.Max(0, zt);
                RT = Mathf.Max(0, -zt);
                // Masks combine winmm button bits: Boom 36 = 4 + 32, Exit 66 = 2 + 64, Start 136 =
                // 8 + 128, so bit 8 fires both Start and Thermal.
                Boom = (buttons & 36u) != 0;
                ArmPressed = (justPressed & 1u) != 0;
                ExitPressed = (justPressed & 66u) != 0;
                StartPressed = (justPressed & 136u) != 0;
                ThermalPressed = (justPressed & 8u) != 0;
                AbsoluteThrottle = false;
                return true;
            }

            // Generic HID order: left stick on X / Y, right stick on Z / R, triggers on U / V
            // when the stick reports six axes.
            Vector2 lf = new(Axis(st.dwXpos, c.wXmin, c.wXmax), -Axis(st.dwYpos, c.wYmin, c.wYmax));
            Vector2 rf = new(Axis(st.dwZpos, c.wZmin, c.wZmax), -Axis(st.dwRpos, c.wRmin, c.wRmax));
            // Triggers are read only with six or more axes; otherwise the trigger outputs come
            // from buttons alone.
            bool six = c.wNumAxes >= 6;
            float lt = six ? Trigger(st.dwUpos, c.wUmin, c.wUmax) : 0;
            float rt = six ? Trigger(st.dwVpos, c.wVmin, c.wVmax) : 0;

            // Trigger movement alone does not mark the device active here.
            if (lf.sqrMagnitude > 0.09f || rf.sqrMagnitude > 0.09f || buttons != 0)
                d.LastActive = now;
            if (!apply) return true;

            uint pressed = buttons & ~d.LastButtons;
            d.LastButtons = buttons;
            Left = lf; Right = rf;
            // 80 = 16 + 64 and 160 = 32 + 128, so Turbo also follows bits 16 and 64 and Detonate
            // bits 32 and 128, while LT and RT take only 64 and 128.
            Turbo = Mathf.Max(lt, (buttons & 80u) != 0 ? 1f : 0f);
            Detonate = Mathf.Max(rt, (buttons & 160u) != 0 ? 1f : 0f);
            LT = Mathf.Max(lt, (buttons & 64u) != 0 ? 1f : 0f);
            RT = Mathf.Max(rt, (buttons & 128u) != 0 ? 1f : 0f);
            // Boom 33 = 1 + 32, Exit 260 = 4 + 256, Start 520 = 8 + 512; bit 8 also fires Thermal.
            Boom = (buttons & 33u) != 0;
            ArmPressed = (pressed & 2u) != 0;
            ExitPressed = (pressed & 260u) != 0;
            StartPressed = (pressed & 520u) != 0;
            ThermalPressed = (pressed & 8u) != 0;
            AbsoluteThrottle = false;
            return true;
        }

        // Radio: raw axes, throttle on Z, yaw on R, roll and pitch on X / Y.
        float X = Axis(st.dwXpos, c.wXmin, c.wXmax);
        float Y = -Axis(st.dwYpos, c.wYmin, c.wYmax);
        float Z = Axis(st.dwZpos, c.wZmin, c.wZmax);
        float R = Axis(st.dwRpos, c.wRmin, c.wRmax);
        // With the setting on, the two negations cancel and Y equals the scaled raw axis.
        if (Settings.PilotRadioInvertPitch.Value) Y = -Y;

        // Activity means X, Y or R beyond 0.3, or any change in the button mask, including a
        // switch going off; throttle on Z is not counted.
        if (Mathf.Abs(X) > 0.3f || Mathf.Abs(Y) > 0.3f || Mathf.Abs(R) > 0.3f ||
            buttons != d.LastButtons)
            d.LastActive = now;
        if (!apply) return true;

        uint edge = buttons & ~d.LastButtons;        // pressed this poll
        // Bits set on the last applied read and clear now, i.e. switches just turned off.
        uint edgeOff = d.LastButtons & ~buttons;      // released
        d.LastButtons = buttons;

        // Z goes out without the dead band; the other three axes pass through Dead, so small
        // centre offsets read as 0.
        Left = new(Dead(R), Z);
        Right = new(Dead(X), Dead(Y));
        AbsoluteThrottle = true;
        // Boom, LT, RT and ThermalPressed are not set on this path and keep Poll's cleared values.
        Turbo = 0;

        // Switch 1 arms when flipped on and disarms when flipped off, switch 2 holds
        // detonate, button 3 exits and button 4 starts.
        ArmPressed = (edge & 1) != 0;
        DisarmPressed = (edgeOff & 1) != 0;
        // Detonate holds while bit 2 is set; it is a level, not an edge.
        Detonate = (buttons & 2) != 0 ? 1f : 0f;
        ExitPressed = (edge & 4) != 0;
        StartPressed = (edge & 8) != 0;
        return true;
    }

    /// <summary>
    /// Maps min..max onto -1..1: with 0..65535, v 0 gives -1, v 65535 gives 1, and v 32767 gives
    /// about 0. A range whose max is not above min falls back to 0..65535, which also avoids
    /// dividing by zero.
    /// </summary>
    private static float Axis(uint v, uint min, uint max)
    {
        if (max <= min) { min = 0; max = 65535; }
        float f = (v - (float)min) / (max - min) * 2f - 1f;
        return Mathf.Clamp(f, -1f, 1f);
    }

    /// <summary>
    /// Same fallback as Axis, but maps onto 0..1.
    /// </summary>
    private static float Trigger(uint v, uint min, uint max)
    {
        if (max <= min) { min = 0; max = 65535; }
        return Mathf.Clamp01((v - (float)min) / (max - min));
    }

    /// <summary>
    /// Values within 0.04 of centre become 0.
    /// </summary>
    private static float Dead(float v) => Mathf.Abs(v) < 0.04f ? 0f : v;

    // ---- Unity input system backend (PS4 / PS5 and any other pad it sees) ----

    private static bool _uisReady, _uisFailed;

    /// <summary>When the game's input settings list supported devices but leave gamepads
    /// out, add "Gamepad" so pads are seen. Returns whether the input system can be used.</summary>
    private static bool UnityInputReady()
    {
        // The outcome is cached: after one success or failure, the settings are not touched again.
        if (_uisReady) return true;
        if (_uisFailed) return false;
        try
        {
            var settings = UnityEngine.InputSystem.InputSystem.settings;
            var set = new List<string>();
            bool gamepad = false;
            foreach (var s in settings.supportedDevices)
            {
                set.Add(s);
                if (s == "Gamepad") gamepad = true;
            }
            // An empty list is left as it is; only a non-empty list without "Gamepad" is extended.
            if (set.Count > 0 && !gamepad)
            {
                set.Add("Gamepad");
                // The list is copied into an IL2CPP string array, the type the game's input
                // settings take.
                settings.supportedDevices = new(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStringArray(set.ToArray()));
                Main.Log.Msg("FPV drone: gamepads switched on in the game's input system (PS5 / PS4 / Xbox / Switch pads).");
            }
            _uisReady = true;
        }
        catch (Exception e)
        {
            _uisFailed = true;
            Diag("Unity input system not usable: " + e.Message);
        }
        return _uisReady;
    }

    private static void ScanUnity(HashSet<string> seen, bool announce)
    {
        if (!UnityInputReady()) return;
        try
        {
            foreach (var gp in UnityEngine.InputSystem.Gamepad.all)
            {
                if (gp == null) continue;
                // Keys use the input system device id, and a known id keeps the entry made when it
                // was first found.
                string key = "u" + gp.deviceId;
                seen.Add(key);
                if (Devices.ContainsKey(key)) continue;
                // TryCast is the IL2CPP type test: a DualShock-type pad counts as PlayStation, and
                // DualSenseGamepadHID narrows it to PS5.
                bool isPs = gp.TryCast<UnityEngine.InputSystem.DualShock.DualShockGamepad>() != null;
                string name = isPs
                    ? gp.TryCast<UnityEngine.InputSystem.DualShock.DualSenseGamepadHID>() != null
                        ? "PS5 controller" : "PS4 controller"
                    : string.IsNullOrEmpty(gp.displayName) ? "Gamepad" : gp.displayName;
                Devices[key] = new Dev { Unity = true, Gp = gp, Name = name, PlayStation = isPs };
                Diag("input system pad " + gp.deviceId + ": \"" + gp.displayName + "\" layout " + gp.layout
                     + (isPs ? " (PlayStation)" : ""));
                Found(name, false, announce);
            }
        }
        catch (Exception e) { Diag("input system scan failed: " + e.Message); }
    }

    private static bool ReadUnity(Dev d, float now, bool apply)
    {
        var gp = d.Gp;
        if (gp == null) return false;
        try
        {
            // A gamepad no longer added to the input system reads as absent, and the next scan
            // drops its entry.
            if (!gp.added) return false;
            Vector2 l = gp.leftStick.ReadValue();
            Vector2 r = gp.rightStick.ReadValue();
            float lt = gp.leftTrigger.ReadValue();
            float rt = gp.rightTrigger.ReadValue();
            bool any = gp.buttonSouth.isPressed || gp.buttonEast.isPressed || gp.buttonWest.isPressed ||
                       gp.buttonNorth.isPressed || gp.leftShoulder.isPressed || gp.rightShoulder.isPressed ||
                       gp.startButton.isPressed || gp.selectButton.isPressed;
            // Unlike the winmm paths, a trigger past 0.25 counts as activity.
            if (l.sqrMagnitude > 0.09f || r.sqrMagnitude > 0.09f || lt > 0.25f || rt > 0.25f || any)
                d.LastActive = now;
            if (!apply) return true;

            Left = l;
            Right = r;
            LT = lt; RT = rt;
            Turbo = lt;
            Detonate = rt;
            Boom = gp.rightShoulder.isPressed || gp.buttonWest.isPressed;
            // South = arm, East or Select = exit, North = a thermal scan (and start), Start = start.
            ArmPressed = gp.buttonSouth.wasPressedThisFrame;
            ExitPressed = gp.buttonEast.wasPressedThisFrame || gp.selectButton.wasPressedThisFrame;
            ThermalPressed = gp.buttonNorth.wasPressedThisFrame;
            StartPressed = gp.startButton.wasPressedThisFrame || gp.buttonNorth.wasPressedThisFrame;
            AbsoluteThrottle = false;
            return true;
        }
        catch { return false; }
    }

    // Name fragments that mark a joystick as an FPV radio, including simulators.
    private static readonly string[] RadioWords =
    {
        "edgetx", "opentx", "radiomaster", "tx16", "tx12", "zorro", "boxer", "pocket",
        "frsky", "taranis", "horus", "jumper", "t-lite", "t-pro", "tango", "crossfire",
        "betafpv", "literadio", "flysky", "futaba", "spektrum", "radio", "rc ", "simulator",
    };
}
