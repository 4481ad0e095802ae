/*
 * Turns raw gamepad stick readings into calibrated values and runs the calibration that measures
 * them. For each axis it subtracts a measured resting centre and divides by the reach measured on
 * that side of the centre. Calibration is a small state machine: Start arms it, and Tick must then
 * be called every frame to average a still period and record the extremes of a circling period.
 * When it finishes, the twelve numbers are written to a settings string. Apply reads that string
 * on first use, and Reset restores centre 0 and reach 1 on every axis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RadioStrike
{

    /// <summary>Measured stick centres and reach, saved: the resting drift is subtracted and
    /// each half-axis is scaled by its measured reach.
    /// Indices 0..3: left x, left y, right x, right y; gamepads (Xbox, PlayStation, Steam
    /// Deck) report inconsistent radius, hence measured range rather than a stock deadzone.</summary>
    internal static class PadCal
    {
        /// <summary>
        /// True in both calibration phases. While it is true, Apply leaves the vectors untouched.
        /// </summary>
        public static bool Running => _step != Step.Off;

        public static void Apply(ref Vector2 l, ref Vector2 r)
        {
            // The values from the previous calibration are not applied while a new one runs, so
            // callers get raw input until it ends.
            if (Running) return;
            // Only the first call reads the saved string. Later calls use the arrays in memory.
            if (!_loaded) Load();
            l = new Vector2(Fix(l.x, 0), Fix(l.y, 1));
            r = new Vector2(Fix(r.x, 2), Fix(r.y, 3));
        }

        /// <summary>
        /// An input equal to the centre uses the positive reach. Example: centre 0.05 and Pos 0.9
        /// give 0.45 / 0.9 = 0.5 for a raw 0.5, and 0.95 / 0.9 clamped to 1 for a raw 1.0.
        /// </summary>
        private static float Fix(float v, int a)
        {
            float c = v - Centre[a];
            float reach = (c >= 0 ? Pos[a] : Neg[a]);
            // A reach under 0.2, including zero, is treated as 1, so a bad stored value cannot
            // blow up the division.
            if (reach < 0.2f) reach = 1f;
            return Mathf.Clamp(c / reach, -1f, 1f);
        }

        private static void Load()
        {
            // Set before parsing so a failed load is not retried on every Apply.
            _loaded = true;
            try
            {
                // A null setting becomes an empty string, which splits into one element and leaves
                // the defaults in place.
                string[] t = (Settings.PadCalibration.Value ?? "").Split(',');
                // The layout is four centres, then four positive reaches, then four negative
                // reaches. Any other count keeps the current arrays, and a parse failure resets
                // all axes without a notification.
                if (t.Length == 12)
                    for (int a = 0; a < 4; a++)
                    {
                        Centre[a] = float.Parse(t[a], CultureInfo.InvariantCulture);
                        Pos[a] = float.Parse(t[4 + a], CultureInfo.InvariantCulture);
                        Neg[a] = float.Parse(t[8 + a], CultureInfo.InvariantCulture);
                    }
            }
            catch { Reset(false); }
        }

        private static void Save()
        {
            // Invariant culture keeps a locale's comma decimal separator from corrupting the
            // comma-separated list.
            var ci = CultureInfo.InvariantCulture;
            var s = new string[12];
            for (int a = 0; a < 4; a++)
            {
                s[a] = Centre[a].ToString("0.000", ci);
                s[4 + a] = Pos[a].ToString("0.000", ci);
                s[8 + a] = Neg[a].ToString("0.000", ci);
            }
            // Three decimals per value, in the same order that Load reads.
            Settings.PadCalibration.Value = string.Join(",", s);
            Settings.Save();
        }

        public static void Reset(bool tell = true)
        {
            // Centre 0 and reach 1 make Fix a plain clamp of the raw value.
            for (int a = 0; a < 4; a++) { Centre[a] = 0; Pos[a] = 1; Neg[a] = 1; }
            _loaded = true;
            // The empty string makes the next Load keep these defaults.
            Settings.PadCalibration.Value = "";
            Settings.Save();
            if (tell) Radio.Notify("Calibration", "Controller calibration cleared.", BoneLib.Notifications.NotificationType.Information, 2f);
        }

        public static void Start()
        {
            if (!Main.IsWindows)
            {
                Radio.Notify("Calibration", "Controller support is PC only.", BoneLib.Notifications.NotificationType.Information, 2.5f);
                return;
            }
            // Calibrating implies using the controller: turn the setting on and save it now.
            if (!Settings.PilotPad.Value) { Settings.PilotPad.Value = true; Settings.Save(); }
            // Everything from here runs only on Windows. It resets the timer, sample count and
            // sums, so a restarted calibration begins clean.
            Pad.Rescan();
            _step = Step.Centre;
            _stepAt = Time.unscaledTime;
            _nextNote = 0f;
            _samples = 0;
            for (int a = 0; a < 4; a++) Sum[a] = 0f;
            Radio.Notify("Calibration 1/2", "LET GO of both sticks and leave them still...",
                BoneLib.Notifications.NotificationType.Information, 3f);
        }

        /// <summary>Two phases, both driven by frames actually arriving: the stillness phase
        /// averages resting positions (drift), the 5 s of circles records min/max per axis.
        /// If no gamepad shows up the whole thing cancels rather than saving nonsense.</summary>
        public static void Tick()
        {
            // Nothing happens until Start sets a step.
            if (_step == Step.Off) return;
            float now = Time.unscaledTime;
            // Time since the current phase began. It uses unscaled time, so a paused or slowed
            // game still advances calibration.
            float t = now - _stepAt;
            Pad.Poll();
            // The 6 s limit counts from the start of the current phase, so a controller lost
            // during the circles also cancels. Nothing is saved in that case.
            if (Pad.Active != Pad.Kind.Gamepad)
            {
                if (t > 6f)
                {
                    _step = Step.Off;
                    Radio.Notify("Calibration", "No controller found. Plug it in (USB or Bluetooth) and try again.", BoneLib.Notifications.NotificationType.Warning, 3.5f);
                }
                return;
            }
            var v = new[] { Pad.Left.x, Pad.Left.y, Pad.Right.x, Pad.Right.y };
            if (_step == Step.Centre)
            {
                // Samples are summed from 0.8 s to 2.6 s, about 1.8 s of frames.
                if (t < 0.8f) return; // let go of the stick before the sampling counts
                for (int a = 0; a < 4; a++) Sum[a] += v[a];
                _samples++;
                if (t < 2.6f) return;
                // Min and max start at the centre, so the circling phase measures reach from zero.
                for (int a = 0; a < 4; a++) { Centre[a] = _samples > 0 ? Sum[a] / _samples : 0f; Min[a] = Centre[a]; Max[a] = Centre[a]; }
                _step = Step.Circles;
                _stepAt = now;
                Radio.Notify("Calibration 2/2", "Now spin BOTH sticks in big circles, all the way to the edge...",
                    BoneLib.Notifications.NotificationType.Information, 5f);
                return;
            }
            // Step 2: 5 seconds of circles, recording the reach per axis
            for (int a = 0; a < 4; a++) { Min[a] = Mathf.Min(Min[a], v[a]); Max[a] = Mathf.Max(Max[a], v[a]); }
            if (t < 5f)
                return;
            string[] names = { "left stick left/right", "left stick up/down", "right stick left/right", "right stick up/down" };
            var weak = new List<string>();
            for (int a = 0; a < 4; a++)
            {
                // Example: centre 0.02, max 0.98 and min -0.9 give up 0.96, so Pos is 0.912, and
                // down 0.92, so Neg is 0.874.
                float up = Max[a] - Centre[a], down = Centre[a] - Min[a];
                // Both directions must move at least 0.25, otherwise the axis is reported as weak.
                if (up < 0.25f || down < 0.25f)
                {
                    // an axis that barely moved keeps the default reach
                    weak.Add(names[a]);
                    Pos[a] = 1f;
                    Neg[a] = 1f;
                    continue;
                }
                Pos[a] = Mathf.Clamp(up * 0.95f, 0.25f, 1.5f); // 5% tolerance below the outermost measured value
                Neg[a] = Mathf.Clamp(down * 0.95f, 0.25f, 1.5f);
            }
            // Keeps Apply from calling Load afterwards.
            _loaded = true;
            Save();
            _step = Step.Off;
            Main.Log.Msg("Controller calibrated (" + Pad.ActiveName + "): " + Settings.PadCalibration.Value + (weak.Count > 0 ? "  NOT MOVING: " + string.Join(", ", weak) : ""));
            if (weak.Count == 0)
                Radio.Notify("Calibration done", Pad.ActiveName + ": both sticks calibrated.", BoneLib.Notifications.NotificationType.Success, 3f);
            else
                Radio.Notify("Calibration done", "These didn't reach the mod: " + string.Join(", ", weak)
                    + ". Try again moving them all the way, or check 'Controller Type'.",
                    BoneLib.Notifications.NotificationType.Warning, 6f);
        }

        private static bool _loaded;
        /// <summary>
        /// Off is the enum's default, so nothing runs until Start.
        /// </summary>
        private static Step _step;
        private static float _stepAt;
        private static float _nextNote;
        private static int _samples;

        private static readonly float[] Centre = new float[4];
        /// <summary>
        /// Start at 1, so Fix divides by 1 before anything is loaded.
        /// </summary>
        private static readonly float[] Pos = { 1, 1, 1, 1 }, Neg = { 1, 1, 1, 1 };
        /// <summary>
        /// Working buffers that hold the centre-phase sums and the circling-phase extremes.
        /// </summary>
        private static readonly float[] Sum = new float[4], Min = new float[4], Max = new float[4];

        private enum Step { Off, Centre, Circles }
    }
}
