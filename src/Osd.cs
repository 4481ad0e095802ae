using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// The goggle OSD canvas: 800×450 pixels drawn on the CPU and pushed to the screen by
    /// FpvGoggles.Upload. Coordinates are ints, y down. The "P" members draw with a black outline,
    /// as real OSD chips do, so the white text reads over a bright sky.
    /// </summary>
    internal static class Osd
    {
        internal sealed class OsdSprite
        {
            public int W, H;
            /// <summary>Top row first, unlike the texture it came from.</summary>
            public Color32[] Px;
        }

        public const int W = 800, H = 450;
        public static readonly Color32 Green = new Color32(70, 255, 90, 255), DimGreen = new Color32(20, 90, 30, 255),
            Red = new Color32(255, 45, 35, 255), Amber = new Color32(255, 175, 0, 255), White = new Color32(255, 255, 255, 255);
        private static readonly Color32 Black = new Color32(0, 0, 0, 255);

        /// <summary>
        /// The canvas, stored bottom row first so that it goes to Texture2D.SetPixels32 as it is.
        /// </summary>
        internal static readonly Color32[] Px = new Color32[W * H];

        // 5×7 glyphs, one hex pair per row from the top, bit 4 the left column. Printable ASCII
        // from the space on.
        private static readonly string[] Ascii =
        {
            "00000000000000", "04040404040004", "0A0A0000000000", "0A0A1F0A1F0A0A", "040F140E051E04", "18190204081303",
            "0C12140815120D", "04040000000000", "02040808080402", "08040202020408", "0004150E150400",
            "0004041F040400", "000000000C0408", "0000001F000000", "00000000000C0C", "00010204081000", "0E11131519110E",
            "040C040404040E", "0E11010204081F", "1F02040201110E", "02060A121F0202",
            "1F101E0101110E", "0608101E11110E", "1F010204080808", "0E11110E11110E", "0E11110F01020C", "000C0C000C0C00",
            "000C0C000C0408", "02040810080402", "00001F001F0000", "08040201020408", "0E110102040004", "0E11010D15150E",
            "0E1111111F1111", "1E11111E11111E", "0E11101010110E", "1C12111111121C", "1F10101E10101F",
            "1F10101E101010", "0E11101711110F", "1111111F111111", "0E04040404040E", "0702020202120C",
            "11121418141211", "1010101010101F", "111B1515111111", "11111915131111", "0E11111111110E", "1E11111E101010",
            "0E11111115120D", "1E11111E141211", "0F10100E01011E", "1F040404040404", "1111111111110E", "11111111110A04",
            "1111111515150A", "11110A040A1111", "1111110A040404", "1F01020408101F", "0E08080808080E", "00100804020100",
            "0E02020202020E", "040A1100000000", "0000000000001F", "08040200000000", "00000E010F110F", "1010161911111E",
            "00000E1010110E", "01010D1311110F", "00000E111F100E", "0609081C080808", "000F11110F010E", "10101619111111",
            "04000C0404040E", "0200060202120C", "10101214181412", "0C04040404040E", "00001A15151111", "00001619111111",
            "00000E1111110E", "00001E111E1010", "00000D130F0101", "00001619101010", "00000E100E011E", "08081C08080906",
            "0000111111130D", "00001111110A04", "0000111115150A", "0000110A040A11", "000011110F010E",
            "00001F0204081F", "02040408040402", "04040404040404", "08040402040408", "00000815020000",
        };
        private static readonly Dictionary<char, byte[]> Font = BuildFont();
        private static readonly Dictionary<string, OsdSprite> Sprites = new Dictionary<string, OsdSprite>();

        private static Dictionary<char, byte[]> BuildFont()
        {
            var f = new Dictionary<char, byte[]>();
            byte[] Hex(string s)
            {
                var g = new byte[7];
                for (int r = 0; r < 7; r++) g[r] = Convert.ToByte(s.Substring(r * 2, 2), 16);
                return g;
            }
            for (int i = 0; i < Ascii.Length; i++) f[(char)(' ' + i)] = Hex(Ascii[i]);
            f['°'] = Hex("0C12120C000000");
            // Battery 0-5: a cup under its terminal, filled from the bottom one row per step.
            for (int lvl = 0; lvl <= 5; lvl++)
            {
                var g = new byte[7];
                g[0] = 0x0E; g[6] = 0x1F;
                for (int r = 1; r <= 5; r++) g[r] = (byte)(r >= 6 - lvl ? 0x1F : 0x11);
                f[(char)(0xE000 + lvl)] = g;
            }
            f['\uE010'] = Hex("040A0A0E0E1F0E");   // thermometer: ESC temperature
            f['\uE011'] = Hex("01010505151515");   // rising bars: signal
            f['\uE012'] = Hex("0E0E0404041F1F");   // stick on its gimbal: throttle
            f['\uE013'] = Hex("0E040E1517110E");   // stopwatch: flight time
            f['\uE015'] = Hex("040E150404001F");   // arrow off the ground: altitude
            f['\uE016'] = Hex("00140A050A1400");   // chevrons: speed
            return f;
        }

        /// <summary>
        /// Canvas pixels per glyph pixel: size is the nominal glyph height at scale 1, over the 8
        /// rows of a text line; scale 2 at size 12 gives 3, so text is 21 px high.
        /// </summary>
        private static float Unit(int scale, int size) => scale * size / 8f;

        public static void Clear() => Array.Clear(Px, 0, Px.Length);

        private static void Put(int x, int y, Color32 c)
        {
            if ((uint)x < W && (uint)y < H) Px[(H - 1 - y) * W + x] = c;
        }

        /// <summary>Fills [x0, x1) × [y0, y1), clipped to the canvas.</summary>
        private static void Fill(int x0, int y0, int x1, int y1, Color32 c)
        {
            x0 = Math.Max(x0, 0); y0 = Math.Max(y0, 0); x1 = Math.Min(x1, W); y1 = Math.Min(y1, H);
            for (int y = y0; y < y1; y++)
            {
                int row = (H - 1 - y) * W;
                for (int x = x0; x < x1; x++) Px[row + x] = c;
            }
        }

        public static void Rect(int x, int y, int w, int h, Color32 c) => Fill(x, y, x + w, y + h, c);

        /// <summary>
        /// Text with its top at y; align -1 puts x at the left, 0 at the centre, 1 at the right.
        /// Characters without a glyph leave their space blank.
        /// </summary>
        public static void PText(int x, int y, string s, Color32 c, int align = 0, int scale = 2, int size = 12)
        {
            if (string.IsNullOrEmpty(s)) return;
            float k = Unit(scale, size);
            if (align >= 0) x -= align == 0 ? PWidth(s, scale, size) / 2 : PWidth(s, scale, size);
            int o = (scale + 1) / 2;
            // The whole outline goes down first, so no character's border covers its neighbour.
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < s.Length; i++)
                {
                    if (!Font.TryGetValue(s[i], out byte[] g)) continue;
                    for (int r = 0; r < 7; r++)
                        for (int b = 0; b < 5; b++)
                        {
                            if ((g[r] >> (4 - b) & 1) == 0) continue;
                            int x0 = x + (int)((i * 6 + b) * k), x1 = x + (int)((i * 6 + b + 1) * k);
                            int y0 = y + (int)(r * k), y1 = y + (int)((r + 1) * k);
                            if (pass == 0) Fill(x0 - o, y0 - o, x1 + o, y1 + o, Black);
                            else Fill(x0, y0, x1, y1, c);
                        }
                }
        }

        /// <summary>
        /// The filled width PText draws: six glyph columns a character, less the blank one after
        /// the last. The outline lies outside it.
        /// </summary>
        public static int PWidth(string s, int scale = 2, int size = 12) =>
            string.IsNullOrEmpty(s) ? 0 : (int)((s.Length * 6 - 1) * Unit(scale, size));

        /// <summary>
        /// Colours the pixels within r of (x, y) that the test takes, and paints black those
        /// within o of one of them.
        /// </summary>
        private static void Shape(int x, int y, int r, Func<int, int, bool> inside, Color32 c, int o)
        {
            for (int py = -r - o; py <= r + o; py++)
                for (int px = -r - o; px <= r + o; px++)
                {
                    if (inside(px, py)) { Put(x + px, y + py, c); continue; }
                    bool near = false;
                    for (int dy = -o; dy <= o && !near; dy++)
                        for (int dx = -o; dx <= o && !near; dx++)
                            near = inside(px + dx, py + dy);
                    if (near) Put(x + px, y + py, Black);
                }
        }

        public static void PDot(int x, int y, int r, Color32 c, int outline = 2) =>
            Shape(x, y, r, (px, py) => px * px + py * py <= r * r + r, c, outline);

        public static void Dot(int x, int y, int r, Color32 c, bool filled) =>
            Shape(x, y, r, (px, py) => px * px + py * py <= r * r + r
                && (filled || px * px + py * py >= (r - 2) * (r - 2)), c, 0);

        /// <summary>
        /// The home arrow in an 11·scale box whose top left is (x, y), as text is placed; at 0° it
        /// points up and positive angles turn it clockwise (y runs down).
        /// </summary>
        public static void PArrow(int x, int y, float angleDeg, Color32 c, int scale)
        {
            float a = angleDeg * Mathf.Deg2Rad, sin = Mathf.Sin(a), cos = Mathf.Cos(a), len = 5f * scale;
            int half = (int)(5.5f * scale);
            Shape(x + half, y + half, half, (px, py) =>
            {
                float along = px * sin - py * cos, side = Mathf.Abs(px * cos + py * sin);
                // A head over the front half, a shaft one scale wide behind it.
                return along >= 0f ? along <= len && side <= (len - along) * 0.9f
                                   : along >= -len && side <= scale * 0.5f + 0.5f;
            }, c, (scale + 1) / 2);
        }

        /// <summary>Four arms around a centre dot, centred on (x, y).</summary>
        public static void PCrosshair(int x, int y, Color32 c, int scale)
        {
            int h = scale / 2, gap = 2 * scale, arm = 6 * scale;
            Shape(x, y, arm, (px, py) =>
            {
                int ax = Math.Abs(px), ay = Math.Abs(py);
                return ax <= h && ay <= h
                    || ax <= h && ay >= gap && ay <= arm
                    || ay <= h && ax >= gap && ax <= arm;
            }, c, (scale + 1) / 2);
        }

        /// <summary>A short level dash centred on (x, y), for the artificial horizon.</summary>
        public static void PDash(int x, int y, Color32 c, int scale)
        {
            int h = scale / 2, len = 4 * scale;
            Shape(x, y, len, (px, py) => Math.Abs(px) <= len && Math.Abs(py) <= h, c, (scale + 1) / 2);
        }

        /// <summary>
        /// A sprite of a pack, from the embedded RadioStrike.Osd.&lt;pack&gt;.&lt;name&gt;.png,
        /// cached; null when there is no such art, which the callers skip.
        /// </summary>
        public static OsdSprite GetSprite(string pack, string name)
        {
            string key = pack + "." + name;
            if (Sprites.TryGetValue(key, out OsdSprite sp)) return sp;
            sp = null;
            try
            {
                using (Stream stream = typeof(Osd).Assembly.GetManifestResourceStream("RadioStrike.Osd." + key + ".png"))
                {
                    if (stream != null)
                    {
                        var buffer = new MemoryStream();
                        stream.CopyTo(buffer);
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
                        if (ImageConversion.LoadImage(tex, new Il2CppStructArray<byte>(buffer.ToArray()), false))
                        {
                            Color32[] src = tex.GetPixels32();
                            sp = new OsdSprite { W = tex.width, H = tex.height, Px = new Color32[src.Length] };
                            for (int r = 0; r < sp.H; r++) Array.Copy(src, (sp.H - 1 - r) * sp.W, sp.Px, r * sp.W, sp.W);
                        }
                        UnityEngine.Object.Destroy(tex);
                    }
                }
            }
            catch (Exception e) { Main.Log.Warning("OSD sprite " + key + ": " + e.Message); }
            // A missing sprite is remembered too, so the lookup isn't repeated every OSD frame.
            Sprites[key] = sp;
            return sp;
        }

        /// <summary>
        /// Blends a sprite scaled by scale (nearest pixel); alignX/alignY -1, 0, 1 put (x, y) at
        /// its left/top, centre or right/bottom. Columns outside clipMinX..clipMaxX are skipped
        /// (the compass tape scrolls inside its window). A null sprite draws nothing.
        /// </summary>
        public static void DrawSprite(OsdSprite s, float x, float y, float scale, int alignX, int alignY = -1,
            float alpha = 1f, int clipMinX = int.MinValue, int clipMaxX = int.MaxValue)
        {
            if (s == null || scale <= 0f) return;
            float w = s.W * scale, h = s.H * scale;
            int x0 = Mathf.RoundToInt(x - w * (alignX + 1) * 0.5f), y0 = Mathf.RoundToInt(y - h * (alignY + 1) * 0.5f);
            int minX = Math.Max(Math.Max(x0, clipMinX), 0), maxX = Math.Min(Math.Min(x0 + (int)w, clipMaxX), W);
            int maxY = Math.Min(y0 + (int)h, H);
            for (int py = Math.Max(y0, 0); py < maxY; py++)
            {
                int sy = Math.Min(s.H - 1, (int)((py - y0) / scale));
                int row = (H - 1 - py) * W;
                for (int px = minX; px < maxX; px++)
                {
                    Color32 c = s.Px[sy * s.W + Math.Min(s.W - 1, (int)((px - x0) / scale))];
                    float a = c.a / 255f * alpha;
                    if (a <= 0f) continue;
                    // Straight alpha over what is there, the canvas's own alpha included, so a
                    // sprite on the clear canvas keeps its own transparency.
                    Color32 d = Px[row + px];
                    float da = d.a / 255f, oa = a + da * (1f - a);
                    Px[row + px] = new Color32((byte)((c.r * a + d.r * da * (1f - a)) / oa), (byte)((c.g * a + d.g * da * (1f - a)) / oa),
                        (byte)((c.b * a + d.b * da * (1f - a)) / oa), (byte)(oa * 255f));
                }
            }
        }
    }
}
