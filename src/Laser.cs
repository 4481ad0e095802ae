using UnityEngine;

namespace RadioStrike
{
    /// <summary>Cosmetic laser pointer: a thin line + small pulsing dot along a ray, coloured by whether
    /// the target is valid. Pure visual.</summary>
    internal sealed class Laser
    {
        private GameObject _beam;
        private GameObject _dot;
        private bool _ok = true;

        public void Show(Vector3 from, Vector3 to, bool ok)
        {
            // Either object lost with the scene: both are rebuilt in the ok colour, with _ok to match.
            if (_beam == null || _dot == null) Destroy();
            if (_beam == null) _beam = Fx.Primitive(PrimitiveType.Cylinder, Fx.LaserOk, true, "RadioStrike_Laser");
            if (_dot == null) _dot = Fx.Primitive(PrimitiveType.Sphere, Fx.LaserOk, true, "RadioStrike_Reticle");

            // Both objects start in the ok colour with _ok true, so colours are only reset when
            // validity flips.
            if (ok != _ok)
            {
                _ok = ok;
                Fx.SetColor(_beam, ok ? Fx.LaserOk : Fx.LaserBad, true);
                Fx.SetColor(_dot, ok ? Fx.LaserOk : Fx.LaserBad, true);
            }

            Vector3 d = to - from;
            float len = Mathf.Max(0.01f, d.magnitude);

            _beam.SetActive(true); _dot.SetActive(true);
            _beam.transform.position = from + d * 0.5f;
            // d / len is a unit direction; the 0.01 floor on len keeps this division finite when
            // from and to coincide.
            _beam.transform.rotation = Quaternion.FromToRotation(Vector3.up, d / len);
            // Unity's cylinder primitive is two units tall, so a Y scale of len * 0.5 spans
            // exactly from to to, centred at the midpoint.
            _beam.transform.localScale = new Vector3(0.012f, len * 0.5f, 0.012f);

            // Dot size grows with distance (clamped 0.15 to 3) and pulses ±15%; at 50 units the
            // base is 0.6, swinging 0.51 to 0.69.
            float pulse = Mathf.Clamp(len * 0.012f, 0.15f, 3f) * (1f + 0.15f * Mathf.Sin(Time.time * 10f));
            _dot.transform.position = to;
            _dot.transform.localScale = Vector3.one * pulse;
        }

        public void Hide()
        {
            if (_beam != null) _beam.SetActive(false);
            if (_dot != null) _dot.SetActive(false);
        }

        public void Destroy()
        {
            if (_beam != null) Object.Destroy(_beam);
            if (_dot != null) Object.Destroy(_dot);
            _beam = null; _dot = null; _ok = true;
        }
    }
}
