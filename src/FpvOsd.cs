/*
 * Draws a first-person drone on-screen display on an 800×450 canvas through the Osd drawing
 * helpers, with one entry point per link phase: connecting, connected, flying, clean and lost.
 * Each phase clears the canvas and redraws everything from an OsdState snapshot, so it is meant to
 * be called once per frame. Blinking and animation come only from the time value passed in,
 * through Blink. Flying hands the fiber-optic KVN drone kind to a separate layout built from
 * sprites in the "kvn" pack. Both flying layouts show at most one warning, chosen by a fixed
 * priority.
 */
using System;
using UnityEngine;

namespace RadioStrike
{
    internal static class FpvOsd
    {
        /// <summary>
        /// CX and CY are half of W and H, the canvas centre that the crosshair, horizon and centred
        /// text use.
        /// </summary>
        private const int W = 800, H = 450, CX = 400, CY = 225;
        /// <summary>
        /// Each column sits 34 px in from an edge: text at L is drawn with alignment -1 and text at
        /// R with alignment 1.
        /// </summary>
        private const int L = 34, R = 766;                                 // safe-area columns
        private const int T1 = 26, T2 = 62, T3 = 98;                       // top rows
        private const int B3 = 330, B2 = 366, B1 = 402;                    // bottom rows
        private static readonly Color32 Wht = new Color32(255, 255, 255, 255);
        private const string Craft = "FPV-7", Pack = "kvn";
        /// <summary>
        /// Extra horizontal gap in the KVN layout between a sprite and the text drawn beside it.
        /// </summary>
        private const int KAdv = 8;

        private static readonly Color32 KvnGreen = new Color32(0x34, 0x8A, 0x3C, 255);

        /// <summary>
        /// True for the first half of each period. With hz = 2 it is on for 0.25 s and then off for
        /// 0.25 s; at now = 1.3 and hz = 1 the remainder is 0.3, so it is on.
        /// </summary>
        private static bool Blink(float now, float hz = 1f) => now * hz % 1f < 0.5f;
        /// <summary>
        /// Per-cell voltage: Battery 1 gives 4.2 and Battery 0 gives 3.3, and full thrust takes off
        /// 0.22. At Battery 0.5, 0.5^0.7 ≈ 0.616, so the value is about 3.85, or 3.63 at full
        /// thrust.
        /// </summary>
        public static float Cell(in OsdState s)
        {
            float full = 3.3f + 0.9f * Mathf.Pow(Mathf.Clamp01(s.Battery), 0.7f);
            return full - s.Thrust01 * 0.22f;
        }
        /// <summary>
        /// Picks glyph 0xE000 plus ceil(level × 5). Level 0.41 gives ceil(2.05) = 3, so 0xE003; any
        /// positive level gives at least 0xE001.
        /// </summary>
        private static char BatteryIcon(float level) =>
            (char)(0xE000 + Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(level) * 5f), 0, 5));

        // ----- phases -----
        public static void Connecting(in OsdState s, float t)
        {
            Osd.Clear();
            Osd.PDot(40, 35, 4, Blink(t, 3f) ? Osd.Green : Osd.DimGreen, 2);
            Osd.PText(64, T1, "SEARCHING", Wht, -1, 2, 12);
            // Cycles through one, two and three dots, three steps per second.
            string dots = new string('.', 1 + ((int)(t * 3f)) % 3);
            // The text is centred on the width of "CONNECTING" without its dots, so it doesn't
            // shift as the dots grow.
            Osd.PText(CX - Osd.PWidth("CONNECTING", 3, 12) / 2, 185, "CONNECTING" + dots, Wht, -1, 3, 12);
            Osd.PText(CX, 245, s.Fiber ? "FIBER LINK" : "R:1:600  5.8G", Wht, 0, 2, 12);
        }
        public static void Connected(in OsdState s, float t)
        {
            // Draws the full flight display, then lays a blinking banner over it.
            Flying(s);
            bool bl = Blink(t, 2f);
            int w = Osd.PWidth("CONNECTED", 3, 12);
            int bx = CX - w / 2;
            // Text starts 16 px right of the centred position, which leaves room for the dot drawn
            // 26 px to its left.
            int x = bx + 16;
            Osd.PDot(x - 26, 117, 5, bl ? Osd.Green : Osd.DimGreen, 2);
            Osd.PText(x, 102, "CONNECTED", Osd.Green, -1, 3, 12);
        }

        public static void Flying(in OsdState s)
        {
            // The KVN fiber drone uses its own layout and skips everything below.
            if (s.Kind == DroneKind.KVN_Fiber_Optic) { Kvn(s); return; }
            Osd.Clear();
            float n = s.Now;
            var wh = Wht;
            bool weak = s.Signal < .35f;
            // Signal is scaled by 1.15 before clamping, so 0.87 or more reads 100%.
            int sigPct = Mathf.RoundToInt(Mathf.Clamp01(s.Signal * 1.15f) * 100f);
            float cell = Cell(s);
            // Shown current runs from 1.8 A at zero thrust up to 47.8 A at full thrust.
            float ampA = 1.8f + s.Thrust01 * 46f;
            // Negative flight time clamps to 0; 125 s is shown as "02:05".
            int fs = Math.Max(0, (int)Mathf.Floor(s.FlightSecs));
            // top row
            Osd.PText(L, T1, s.Fiber ? "FIBER" : "R:1:600", wh, -1);
            if (s.Thermal) Osd.PText(CX, T1, "WHT", wh, 0);
            Osd.PText(L, T2, "C" + (char)0xE010 + Mathf.RoundToInt(s.EscTemp) + "°C", wh, -1);
            // A null clock shows as empty text; "10:42 PM" is shown as "10:42P".
            Osd.PText(R, T1, (s.Clock ?? "").Replace(" ", "").Replace("AM", "A").Replace("PM", "P"), wh, 1);
            Osd.PText(R, T2, (char)0xE013 + $"{fs / 60:00}:{fs % 60:00}", wh, 1);
            string dist = Mathf.RoundToInt(s.Dist) + "m";
            Osd.PText(R, T3, dist, wh, 1);
            // The home arrow is placed left of the distance text, using that text's width, so the
            // two don't overlap.
            Osd.PArrow(R - Osd.PWidth(dist) - 30, 97, s.HomeAngle, wh, 2);
            // artificial horizon + crosshair
            Horizon(s.Pitch, s.Roll);
            Osd.PCrosshair(CX, CY, wh, 2);
            // side telemetry
            Osd.PText(L, 215, "\uE016" + Mathf.RoundToInt(s.Speed * 3.6f) + "k", wh, -1);
            Osd.PText(R, 215, "\uE015" + Mathf.RoundToInt(s.Alt) + "m", wh, 1);
            // bottom corners + centre
            Osd.PText(L, B3, "G" + (char)0xE011 + sigPct, wh, -1);
            // The per-cell value times four is shown as the pack voltage.
            Osd.PText(L, B2, BatteryIcon(s.Battery) + " " + (cell * 4f).ToString("0.0") + "v", wh, -1);
            Osd.PText(L, B1, ampA.ToString("0.00") + "a", wh, -1);
            Osd.PText(CX, B1, string.IsNullOrEmpty(s.Craft) ? Craft : s.Craft, wh);
            Osd.PText(R, B2, s.Acro ? "ACRO" : "ANGL", wh, 1);
            Osd.PText(R, B1, (char)0xE012 + " " + Mathf.RoundToInt(s.Thrust01 * 100f), wh, 1);
            if (s.Turbo) Osd.PText(R, B3, "TRBO", wh, 1);
            if (s.ShowHelp) Help(s);
            // While disarmed, only the arming hint shows, and the warning block below is never
            // reached.
            if (!s.Armed)
            {
                Osd.PText(CX, B3, "DISARMED", wh);
                if (Blink(n, 1.2f))
                    Osd.PText(CX, 265, !s.Pad ? "PRESS A TO ARM"
                        : !s.PlayStation ? (s.Acro ? "A OR THROTTLE UP TO ARM" : "A OR R-STICK UP TO ARM")
                        : (s.Acro ? "CROSS OR THROTTLE UP TO ARM" : "CROSS OR R-STICK UP TO ARM"), wh);
                return;
            }
            // Armed warnings
            string warn = null; var wc = wh;
            // Only the first matching condition is shown. A falling warning stays steady; the
            // others blink at 2 Hz.
            if (s.Falling) { warn = s.FallReason == "BATTERY DEAD" ? "BATTERY DEAD" : "HIT! LOSING CONTROL"; wc = Osd.Red; }
            else if (s.BodyHit) { warn = "YOUR BODY IS HIT"; wc = Osd.Red; }
            else if (s.DroneHit) { warn = "DRONE HIT"; wc = Osd.Red; }
            else if (s.Battery < .2f) warn = "LOW VOLTAGE";
            else if (weak) warn = s.Signal < .2f ? "RSSI CRITICAL" : "LINK WEAK";
            if (warn != null && (Blink(n, 2f) || s.Falling)) Osd.PText(CX, B2, warn, wc, 0);
        }

        /// Artificial horizon — six short dashes, shifted by pitch and tilted by roll.
        private static void Horizon(float pitch, float roll)
        {
            float tan = Mathf.Tan(Mathf.Clamp(-roll, -60f, 60f) * Mathf.Deg2Rad);
            int sh = Mathf.Clamp(Mathf.RoundToInt(-pitch * 2.2f), -120, 120);
            // Indices −1 to 1 are skipped, which leaves a gap around the crosshair.
            foreach (int i in new[] { -4, -3, -2, 2, 3, 4 })
            {
                float tx = i * 24;
                Osd.PDash(CX + (int)tx, CY + sh + (int)(tx * tan), Wht, 2);
            }
        }

        /// <summary>
        /// A minimal display with a crosshair, a link dot and at most one message. Unlike Flying,
        /// the disarmed message takes priority and stays steady.
        /// </summary>
        public static void Clean(in OsdState s)
        {
            Osd.Clear();
            Osd.PCrosshair(CX, CY, Wht, 2);
            // The dot blinks at 1 Hz and is amber when the signal is below 0.35.
            Osd.PDot(40, 35, 4, Blink(s.Now) ? (s.Signal < .35f ? Osd.Amber : Osd.Green) : Osd.DimGreen, 2);
            string m = null; var mc = Wht;
            if (!s.Armed) m = "DISARMED - PRESS A";
            else if (s.Falling) { m = s.FallReason == "BATTERY DEAD" ? "BATTERY DEAD" : "HIT"; mc = Osd.Red; }
            else if (s.BodyHit) { m = "YOUR BODY IS HIT"; mc = Osd.Red; }
            else if (s.Battery < .2f) m = "LOW VOLTAGE";
            else if (s.Signal < .35f) m = "LINK WEAK";
            if (m != null && (Blink(s.Now, 1.6f) || !s.Armed)) Osd.PText(CX, B2, m, mc, 0);
        }

        public static void Lost(in OsdState s, float t, bool clean)
        {
            Osd.Clear();
            // For the first 0.12 s the text flickers, shown on even thirtieths of a second; after
            // that it is steady.
            if (t > 0.12f || ((int)(t * 30f)) % 2 == 0)
                Osd.PText(CX, 195, "DISCONNECTED", Wht, 0, 3);
        }

        /// Control help — three lines of small text over the bottom rows.
        private static void Help(in OsdState s)
        {
            // The three help lines sit at y 281, 309 and 337, above the bottom rows.
            const int y1 = B3 - 49;
            // Gamepad labels split again between PlayStation and other pads; without a pad,
            // keyboard-style labels follow.
            if (s.Pad)
            {
                Osd.PText(CX, y1, s.Acro ? "L-STICK THR/YAW  R-STICK ROLL/PITCH" : "L-STICK FLY  R-STICK TURN/UP", Wht, 0, 2, 9);
                if (s.PlayStation)
                {
                    Osd.PText(CX, y1 + 28, "R2 SPEED  R1/SQUARE BOOM  CROSS ARM", Wht, 0, 2, 9);
                    Osd.PText(CX, y1 + 56, "TRIANGLE THERMAL  CIRCLE EXIT", Wht, 0, 2, 9);
                }
                else
                {
                    Osd.PText(CX, y1 + 28, "RT SPEED  RB/X BOOM  A ARM", Wht, 0, 2, 9);
                    Osd.PText(CX, y1 + 56, "Y THERMAL  B DISCONNECT", Wht, 0, 2, 9);
                }
                return;
            }
            if (s.Acro) Osd.PText(CX, y1, "L-STICK THR/YAW  R-STICK ROLL/PITCH", Wht, 0, 2, 9);
            else Osd.PText(CX, y1, "L-STICK CLIMB/TURN  R-STICK FLY", Wht, 0, 2, 9);
            Osd.PText(CX, y1 + 28, "A ARM  R-TRIG BOOM  L-TRIG TURBO", Wht, 0, 2, 9);
            Osd.PText(CX, y1 + 56, "X THERMAL  B/Y DISCONNECT", Wht, 0, 2, 9);
        }


        /// <summary>
        /// Maps signal 1 to −38 and signal 0 to −95, linearly in between.
        /// </summary>
        private static string Dbm(float signal) => (-38 - Mathf.RoundToInt((1f - Mathf.Clamp01(signal)) * 57f)).ToString();

        private static void Kvn(in OsdState s)
        {
            Osd.Clear();
            float n = s.Now;
            var g = KvnGreen;
            float cell = Cell(s);
            int fs = Math.Max(0, (int)Mathf.Floor(s.FlightSecs));
            // Row 1 — the compass tape.
            var dots = Osd.GetSprite(Pack, "dots");
            if (dots != null)
            {
                // step is one tick interval of the dots sprite at scale 0.48, taking the sprite's
                // width as 19 intervals.
                float step = (dots.W - 1) / 19f * .48f;
                // Heading is wrapped into 0–360, so −15 becomes 345. Its remainder within 10°
                // gives the scroll, here half a step; the tape moves one step per 10°.
                float shift = (s.Heading % 360 + 360) % 360 % 10f / 10f * step;
                int left = 200, right = 600;
                Osd.DrawSprite(dots, left - shift, 16, .48f, -1, -1, 1f, left, right);
                // A 3 px marker centred on x = 400.
                Osd.Rect(399, 12, 3, 20, Osd.White);
            }
            Osd.PText(CX, 38, Mathf.RoundToInt((s.Heading % 360 + 360) % 360).ToString("000"), g, 0, 2, 8);
            if (s.Thermal) Osd.DrawSprite(Osd.GetSprite(Pack, "teplo"), CX, 66, .75f, 0);
            var pult = Osd.GetSprite(Pack, "pult");
            Osd.DrawSprite(pult, L, 30, 1, -1);
            int sigPct = Mathf.RoundToInt(Mathf.Clamp01(s.Signal * 1.15f) * 100f);
            // Text follows the sprite's width plus the gap, with a fixed fallback width when the
            // sprite is missing.
            Osd.PText(L + (pult != null ? pult.W : 100) + KAdv + 4, 31, sigPct.ToString(), g, -1, 2, 8);
            var bpla = Osd.GetSprite(Pack, "bpla");
            Osd.DrawSprite(bpla, L, 62, 1, -1);
            // Below 20% battery, the voltage blinks red at 2 Hz.
            Osd.PText(L + (bpla != null ? bpla.W : 80) + KAdv + 4, 63, (cell * 4f).ToString("0.0") + "V",  s.Battery < .2f && Blink(n, 2f) ? Osd.Red : g, -1, 2, 8);
            var rec = Osd.GetSprite(Pack, "zapis");
            Osd.DrawSprite(rec, R, 30, 1, 1);
            // The red dot blinks at 1 Hz, left of the record sprite.
            if (Blink(n)) Osd.Dot(R - (rec != null ? rec.W : 120) - KAdv - 6, 41, 6, Osd.Red, true);
            Osd.PText(R, 63, $"{fs / 60:00}:{fs % 60:00}", g, 1, 2, 8);
            Osd.DrawSprite(Osd.GetSprite(Pack, "cross"), CX, CY, .8f, 0, 0);
            Osd.PText(L, 215, Mathf.RoundToInt(s.Speed * 3.6f) + "KM/H", g, -1, 2, 8);
            Osd.PText(R, 215, Mathf.RoundToInt(s.Alt) + "M", g, 1, 2, 8);
            if (s.Acro) Osd.PText(L, 399, "ACRO", g, -1, 2, 8);
            else Osd.DrawSprite(Osd.GetSprite(Pack, "stand"), L, 398, 1, -1);
            var nsu = Osd.GetSprite(Pack, "nsu");
            Osd.DrawSprite(nsu, R, 398, 1, 1);
            Osd.PText(R - (nsu != null ? nsu.W : 62) - KAdv - 4, 399, Mathf.RoundToInt(s.Dist) + "M", g, 1, 2, 8);
            if (s.Turbo) Osd.PText(L, B2, "TURBO", g, -1, 2, 8);
            if (s.ShowHelp) Help(s);
            var w = Wht;
            if (!s.Armed)
            {
                Osd.PText(CX, B3, "DISARMED", w);
                if (Blink(n, 1.2f)) Osd.PText(CX, 285, !s.Pad ? "PRESS A TO ARM" : s.PlayStation ? "CROSS TO ARM" : "A TO ARM", w);
                return;
            }
            // Same priority as Flying, but without the weak-link warnings.
            string warn = null;
            var wc = w;
            if (s.Falling) { warn = s.FallReason == "BATTERY DEAD" ? "BATTERY DEAD" : "HIT! LOSING CONTROL"; wc = Osd.Red; }
            else if (s.BodyHit) { warn = "YOUR BODY IS HIT"; wc = Osd.Red; }
            else if (s.DroneHit) { warn = "DRONE HIT"; wc = Osd.Red; }
            else if (s.Battery < .2f) warn = "LOW VOLTAGE";
            if (warn != null && (Blink(n, 2f) || s.Falling)) Osd.PText(CX, B2, warn, wc);
        }
    }
}
