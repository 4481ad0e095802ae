using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RadioStrike;

// Sounds live in the DLL as .pcm; loaded on demand, decoded to mono and played as ordinary clips.
internal static class CustomSounds
{
    // Concurrent, because the background decode reads it while the main thread adds to it.
    private static readonly ConcurrentDictionary<string, AudioClip> Cache = new();
    // Floats decoded in the background wait here until the main thread turns them into clips in Get().
    private static readonly ConcurrentDictionary<string, float[]> Decoded = new();
    private static readonly ConcurrentQueue<string> Ready = new();
    private static bool _bgStarted;
    /// <summary>
    /// The rate must match the decode path, since Lite halves the sample count.
    /// </summary>
    private static int Rate => Perf.Lite ? 22050 : 44100;   // Lite decodes at half rate

    private static List<string> Names()
    {
        var list = new List<string>();
        foreach (var raw in typeof(CustomSounds).Assembly.GetManifestResourceNames())
            if (raw.StartsWith("RadioStrike.Sounds.") && raw.EndsWith(".pcm"))
                list.Add(raw.Substring("RadioStrike.Sounds.".Length, raw.Length - "RadioStrike.Sounds.".Length - 4));
        return list;
    }

    // Decode everything off-thread once, handing finished floats over.
    // Get() finds them ready and only pays the cheap AudioClip.Create.
    public static void StartBackgroundDecode()
    {
        if (_bgStarted) return;
        _bgStarted = true;
        var names = Names();
        Main.Log.Msg("Sounds: " + names.Count + " built-in sounds found.");
        System.Threading.Tasks.Task.Run(() =>
        {
            foreach (var name in names)
            {
                try
                {
                    // Get on the main thread may have loaded a sound already; such sounds are
                    // skipped.
                    if (Cache.ContainsKey(name) || Decoded.ContainsKey(name)) continue;
                    var data = Decode(name);
                    // TryAdd keeps only the first decode, so each name is queued at most once.
                    if (data != null && Decoded.TryAdd(name, data)) Ready.Enqueue(name);
                }
                catch { }
            }
        });
    }

    // One clip per call at most, so building clips in advance doesn't stall a frame.
    public static void Trickle()
    {
        // A name already in the cache is dropped from the queue without building a second clip.
        if (Ready.TryDequeue(out var name) && !Cache.ContainsKey(name)) Get(name);
    }

    // μ-law with a "ULW1" header, otherwise 16-bit little-endian PCM; Lite averages sample pairs.
    private static float[] Decode(string name)
    {
        using var s = typeof(CustomSounds).Assembly.GetManifestResourceStream("RadioStrike.Sounds." + name + ".pcm");
        if (s == null) return null;
        var raw = new byte[s.Length];
        int at = 0, r;
        while (at < raw.Length && (r = s.Read(raw, at, raw.Length - at)) > 0) at += r;

        if (at >= 4 && raw[0] == 85 && raw[1] == 76 && raw[2] == 87 && raw[3] == 49)   // "ULW1" + μ-law bytes
        {
            // Everything after the 4-byte header is one sample per byte; an odd count in Lite
            // drops the last byte.
            int n = at - 4;
            if (Perf.Lite)
            {
                var m = new float[n / 2];
                // Two samples are summed and divided by twice 32768, which averages them and
                // scales the result into -1 to 1.
                for (int j = 0; j < m.Length; j++) m[j] = (Ulaw(raw[4 + j * 2]) + Ulaw(raw[5 + j * 2])) / 65536f;
                return m;
            }
            var f = new float[n];
            for (int j = 0; j < n; j++) f[j] = Ulaw(raw[4 + j]) / 32768f;
            return f;
        }
        int samples = at / 2;
        if (Perf.Lite)
        {
            // Each output sample reads 4 bytes (two 16-bit samples); an odd trailing sample is
            // dropped.
            var m = new float[samples / 2];
            for (int j = 0; j < m.Length; j++)
            {
                int k = j * 4;
                float l = (short)(raw[k] | (raw[k + 1] << 8));
                float rr = (short)(raw[k + 2] | (raw[k + 3] << 8));
                m[j] = (l + rr) / 65536f;
            }
            return m;
        }
        var d = new float[samples];
        for (int j = 0; j < samples; j++) d[j] = (short)(raw[j * 2] | (raw[j * 2 + 1] << 8)) / 32768f;
        return d;
    }

    private static float Ulaw(byte b)
    {
        int v = ~b & 0xFF, exp = (v >> 4) & 7;
        // 132 is the standard μ-law bias; the result lies in ±32124 and is scaled by 32768 by the
        // callers.
        int t = (((v & 15) << 3) + 132 << exp) - 132;
        return (v & 128) != 0 ? -t : t;
    }

    public static AudioClip Get(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (Cache.TryGetValue(name, out var cached) && cached != null) return cached;
        try
        {
            // A background result is taken only once; otherwise the sound is decoded here on the
            // calling thread.
            if (!Decoded.TryRemove(name, out var data)) data = Decode(name);
            if (data == null)
            {
                Main.Log.Warning("Sound '" + name + "' is missing from the mod.");
                return null;
            }
            var clip = AudioClip.Create("RS_" + name, data.Length, 1, Rate, false);
            clip.SetData(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>(data), 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;   // a cached clip must not join the big level sweep
            Cache[name] = clip;
            return clip;
        }
        catch (System.Exception e)
        {
            Main.Log.Warning("Could not load sound '" + name + "': " + e.Message);
            return null;
        }
    }

    // Loads every built-in sound up front so none is decoded mid-fight.
    public static void Warmup()
    {
        foreach (var raw in typeof(CustomSounds).Assembly.GetManifestResourceNames())
            if (raw.StartsWith("RadioStrike.Sounds.") && raw.EndsWith(".pcm"))
                Get(raw.Substring("RadioStrike.Sounds.".Length, raw.Length - "RadioStrike.Sounds.".Length - 4));
    }
}
