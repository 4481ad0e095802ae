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

            Vector3 d = Fast.Vector3__op_Subtraction(to, from);
            float len = Fast.Mathf__Max(0.01f, Fast.Vector3__get_magnitude(ref d));

            _beam.SetActive(true); _dot.SetActive(true);
            _beam.transform.position = Fast.Vector3__op_Addition(from, Fast.Vector3__op_Multiply(d, 0.5f));
            // d / len is a unit direction; the 0.01 floor on len keeps this division finite when
            // from and to coincide.
            _beam.transform.rotation = Fast.Quaternion__FromToRotation(Fast.Vector3__get_up(), Fast.Vector3__op_Division(d, len));
            // Unity's cylinder primitive is two units tall, so a Y scale of len * 0.5 spans
            // exactly from to to, centred at the midpoint.
            _beam.transform.localScale = Fast.Vector3__new(0.012f, len * 0.5f, 0.012f);

            // Dot size grows with distance (clamped 0.15 to 3) and pulses ±15%; at 50 units the
            // base is 0.6, swinging 0.51 to 0.69.
            float pulse = Fast.Mathf__Clamp(len * 0.012f, 0.15f, 3f) * (1f + 0.15f * Fast.Mathf__Sin(Time.time * 10f));
            _dot.transform.position = to;
            _dot.transform.localScale = Fast.Vector3__op_Multiply(Fast.Vector3__get_one(), pulse);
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
