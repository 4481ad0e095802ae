using System;
using System.IO;
using UnityEngine;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace RadioStrike
{
    /// <summary>
    /// Procedural aircraft loops: a bomber drone (beating low partials with a blade
    /// murmur) and a C-17 turbofan wash (filtered noise with a blade-pass tone).
    /// </summary>
    static class AircraftSounds
    {
        static AudioClip _drone;
        static AudioClip _c17;
        const int Sr = 44100;

        public static AudioClip BomberDrone()
        {
            // Built once and cached; the clip is flagged DontUnloadUnusedAsset so later calls can
            // reuse it across scene changes.
            if (_drone == null) _drone = Loop("RS_BomberDrone", 8f, BuildDrone);
            return _drone;
        }
        public static AudioClip C17()
        {
            if (_c17 == null) _c17 = Loop("RS_C17", 6f, BuildC17);
            return _c17;
        }

        /// <summary>
        /// Crossfades the section into the next copy of itself so the loop point
        /// disappears, then normalizes the peak.
        /// </summary>
        static AudioClip Loop(string name, float seconds, Action<float[], System.Random> build)
        {
            // Example: 8 s at 44100 Hz gives core = 352800 samples, and the buffer is built 44100
            // samples longer to supply the crossfade tail.
            int core   = (int)(Sr * seconds);
            int fade   = Sr;                          // 1 s of tail under the head
            var all    = new float[core + fade];
            // The seed depends only on the name length, so the same name always rebuilds the same
            // waveform.
            build(all, new System.Random(name.Length * 977));

            var data   = new float[core];
            Array.Copy(all, data, core);
            // The head fades in while the samples that follow the end fade out, so playback
            // wrapping from core-1 to 0 continues the waveform without a click.
            for (int i = 0; i < fade; i++)
            {
                float w = (float)i / fade;
                data[i] = data[i] * w + all[core + i] * (1f - w);
            }

            // Starting at 1e-4 keeps the gain finite for a silent buffer; the gain is then at most
            // 9000.
            float peak = 1e-4f;
            for (int i = 0; i < core; i++) peak = Math.Max(peak, Math.Abs(data[i]));
            // Scales the loudest sample to 0.9, leaving headroom below full scale.
            float gain = 0.9f / peak;
            for (int i = 0; i < core; i++) data[i] *= gain;

            var clip = AudioClip.Create(name, core, 1, Sr, false);
            clip.SetData(new Il2CppStructArray<float>(data), 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }

        static float White(System.Random r) => (float)(r.NextDouble() * 2 - 1);

        // -------------------------------------------------------------
        //  Bomber: 12 slightly-detuned low partials beating against
        //  each other, each with its own slow pitch drift, plus a 5x
        //  "blade passing" murmur.
        // -------------------------------------------------------------
        static void BuildDrone(float[] b, System.Random r)
        {
            // Partials spaced about 0.3 to 3 Hz apart beat against each other, giving the slow
            // throb of a multi-engine drone.
            double[] f = { 70.8, 71.3, 71.9, 72.4, 70.5, 72.9, 71.6, 72.1,
                           70.2, 73.2, 71.1, 72.6 };
            var ph  = new double[f.Length];
            var driftPhase = new double[f.Length];
            for (int i = 0; i < f.Length; i++)
            {
                // Random start phases and drift phases keep the partials from lining up at t = 0.
                ph[i]  = r.NextDouble() * 6.283;
                driftPhase[i] = r.NextDouble() * 6.283;
            }
            float n1A = 0, n1B = 0, n2A = 0, n2B = 0, murmur = 0;
            for (int i = 0; i < b.Length; i++)
            {
                double t = i / (double)Sr;
                float v = 0f, amp = 0f;
                for (int k = 0; k < f.Length; k++)
                {
                    // Each partial drifts in pitch by up to ±0.4% at its own rate, between about
                    // 0.21 and 0.62 Hz, so the beating never repeats exactly.
                    double fk = f[k] * (1.0 + 0.004 * Math.Sin(t * (0.21 + k * 0.037) * 6.283 + driftPhase[k]));
                    // Phase is accumulated sample by sample rather than computed as f*t, so
                    // changing the frequency stays continuous and does not jump.
                    ph[k] += 6.283185307 * fk / Sr;
                    double p = ph[k];
                    v += (float)(0.50 * Math.Sin(p) + 0.30 * Math.Sin(2 * p + 0.7)
                               + 0.17 * Math.Sin(3 * p + 1.9) + 0.07 * Math.Sin(4 * p + 2.6));
                    double gate = 0.5 + 0.5 * Math.Cos(5 * p + k);       // each partial's own 5x LFO
                    // The sixth power sharpens the raised cosine into short pulses, five per cycle
                    // of the partial.
                    amp += (float)(gate * gate * gate * gate * gate * gate);
                }
                float w = White(r);
                // One-pole smoothing of the noise gated by the pulses, so the murmur follows the
                // blade rhythm.
                murmur += ((w * amp * 0.5f) - murmur) * 0.18f;            // airy blade-murmur bed

                // quiet high-altitude turbine wash
                n1A += (w - n1A) * 0.012f;  n1B += (n1A - n1B) * 0.020f;
                // Subtracting the two cascaded low-passes leaves a band-pass of the noise.
                n2A += (w - n2A) * 0.080f;  n2B += (n2A - n2B) * 0.080f;

                // The mix weights are relative only, because Loop normalizes the peak afterwards.
                b[i] = v * 0.10f + murmur * 0.35f + n1B * 3.5f + (n2A - n2B) * 0.5f;
            }
        }

        // -------------------------------------------------------------
        //  C-17: grayish-brown low rumble plus a high airy turbulence
        //  wash, with a blade-pass tone (two close partials and an
        //  octave, slowly level-modulated).
        // -------------------------------------------------------------
        static void BuildC17(float[] b, System.Random r)
        {
            float roA = 0, roB = 0;                       // low rumble (inlet suck)
            float tuA = 0, tuB = 0;                       // high turbulence band
            float wide = 0;                               // fast wideband component
            double pA = 0, pB = 0, pC = 0, pD = 0;
            for (int i = 0; i < b.Length; i++)
            {
                double t = i / (double)Sr;
                float w = White(r);

                // the low rumble and the turbulence bands: colored noise
                roA += (w - roA) * 0.010f;  roB += (roA - roB) * 0.015f;
                tuA += (w - tuA) * 0.060f;  tuB += (tuA - tuB) * 0.060f;
                wide += (w - wide) * 0.35f;

                // blade pass tone with a slow pitch wobble
                double vib = 1.0 + 0.006 * Math.Sin(t * 0.7) + 0.003 * Math.Sin(t * 1.9 + 1.0);
                // These phases advance in cycles per sample, not radians, so Math.Sin receives
                // them unscaled; the tone wobbles in pitch by about ±0.9%.
                pA += 8702.211650195 * vib / Sr;
                pB += 8746.193947344 * vib / Sr;
                pC += 17448.405597539 * vib / Sr;
                // A fixed per-sample increment with no wobble, giving a steady low tone.
                pD += 0.008263599723492065;
                float bp = (float)(Math.Sin(pA) * 0.50 + Math.Sin(pB) * 0.40 + Math.Sin(pC) * 0.18)
                           * (0.75f + 0.25f * (float)Math.Sin(t * 3.1));
                float jet = (float)(Math.Sin(pD) * 0.5 + Math.Sin(2 * pD + 0.4) * 0.30);

                b[i] = (
                      roB * 6.4f              // the body: a low, gravelly rumble
                    + (tuA - tuB) * 3.6f      // airy band: the "suu" wash
                    + (wide - tuA) * 0.28f    // turbulent shimmer
                    + bp * 0.08f              // the blade tone (quiet, a background)
                    + jet * 0.07f
                );
            }
        }
    }
}
