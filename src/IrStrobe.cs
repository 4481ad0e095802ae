using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// Other players' helmet IR strobes. A player whose goggles are down (and who wears the strobe)
    /// tells the lobby so; here each such player gets a small blinking glow on the back of the
    /// helmet, seen only while our own goggles are down, as an IR strobe is invisible to the eye.
    /// </summary>
    internal static class IrStrobe
    {
        /// <summary>One blink a second, lit for a tenth of it.</summary>
        const float Period = 1f, Lit = 0.1f;

        sealed class Strobe
        {
            public bool On;
            public GameObject Go;
            public Mesh M;
            public MeshRenderer R;
        }

        // Fusion hands messages over on its own thread; the states wait here for the main thread.
        static readonly ConcurrentQueue<(byte id, bool on)> _inbox = new ConcurrentQueue<(byte id, bool on)>();
        static readonly Dictionary<byte, Strobe> _strobes = new Dictionary<byte, Strobe>();
        static readonly List<byte> _gone = new List<byte>();

        public static void Receive(byte sender, bool on)
        {
            _inbox.Enqueue((sender, on));
        }

        public static void Tick()
        {
            if (!Net.InLobby)
            {
                if (_strobes.Count > 0 || !_inbox.IsEmpty) Clear();
                return;
            }
            while (_inbox.TryDequeue(out var m))
            {
                if (!_strobes.TryGetValue(m.id, out var s)) _strobes[m.id] = s = new Strobe();
                s.On = m.on;
            }
            if (_strobes.Count == 0) return;

            // Players who left take their strobe with them.
            var here = Net.Players();
            _gone.Clear();
            foreach (var id in _strobes.Keys)
                if (!here.Exists(p => p.id == id)) _gone.Add(id);
            foreach (var id in _gone) { Drop(_strobes[id]); _strobes.Remove(id); }

            var eye = Nvg.EyeTransform();
            bool seeing = Nvg.Seeing && eye != null;
            foreach (var kv in _strobes)
            {
                var s = kv.Value;
                Transform head = null;
                bool show = seeing && s.On && Net.TryGetHeadTransform(kv.Key, out head) && head != null;
                if (!show)
                {
                    if (s.Go != null) s.Go.SetActive(false);
                    continue;
                }
                if (s.Go == null)
                {
                    s.Go = NvgFusion.Billboard("RadioStrike_IrStrobe", NvgFusion.GlowMat(), out s.M);
                    if (s.Go == null) continue;
                    s.R = s.Go.GetComponent<MeshRenderer>();
                }
                // On the back of the helmet, facing the eye. It grows with distance so a far
                // strobe still reads as a point of light rather than vanishing.
                var pos = head.position + head.up * 0.1f - head.forward * 0.08f;
                var to = pos - eye.position;
                float size = Mathf.Max(0.12f, to.magnitude * 0.012f);
                s.Go.SetActive(true);
                s.Go.transform.position = pos;
                if (to.sqrMagnitude > 0.0001f) s.Go.transform.rotation = Quaternion.LookRotation(to.normalized);
                s.Go.transform.localScale = new Vector3(size, size, size);
                // Each player's strobe runs on its own phase, so several don't blink as one.
                s.R.enabled = Mathf.Repeat(Time.time + kv.Key * 0.37f, Period) < Lit;
            }
        }

        public static void Clear()
        {
            foreach (var s in _strobes.Values) Drop(s);
            _strobes.Clear();
            while (_inbox.TryDequeue(out _)) { }
        }

        static void Drop(Strobe s)
        {
            try { if (s.Go != null) Object.Destroy(s.Go); if (s.M != null) Object.Destroy(s.M); }
            catch { }
            s.Go = null;
            s.M = null;
        }
    }
}
