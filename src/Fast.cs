using UnityEngine;

namespace RadioStrike
{
    // Forwarders to the engine math member of the same name: T__M for a static method,
    // T__get_P for a property, T__op_X for an operator, T__new and T__ctor for constructors.
    internal static class Fast
    {
        public static float Mathf__Abs(float f) => Mathf.Abs(f);
        public static float Mathf__Asin(float f) => Mathf.Asin(f);
        public static float Mathf__Atan2(float y, float x) => Mathf.Atan2(y, x);
        public static float Mathf__Clamp(float v, float min, float max) => Mathf.Clamp(v, min, max);
        public static int Mathf__Clamp(int v, int min, int max) => Mathf.Clamp(v, min, max);
        public static float Mathf__Clamp01(float v) => Mathf.Clamp01(v);
        public static float Mathf__Cos(float f) => Mathf.Cos(f);
        public static float Mathf__DeltaAngle(float current, float target) => Mathf.DeltaAngle(current, target);
        public static float Mathf__Exp(float f) => Mathf.Exp(f);
        public static float Mathf__InverseLerp(float a, float b, float v) => Mathf.InverseLerp(a, b, v);
        public static float Mathf__Lerp(float a, float b, float t) => Mathf.Lerp(a, b, t);
        public static float Mathf__Max(float a, float b) => Mathf.Max(a, b);
        public static int Mathf__Max(int a, int b) => Mathf.Max(a, b);
        public static float Mathf__Max(params float[] values) => Mathf.Max(values);
        public static float Mathf__Min(float a, float b) => Mathf.Min(a, b);
        public static float Mathf__MoveTowards(float current, float target, float maxDelta) => Mathf.MoveTowards(current, target, maxDelta);
        public static float Mathf__Pow(float f, float p) => Mathf.Pow(f, p);
        public static int Mathf__RoundToInt(float f) => Mathf.RoundToInt(f);
        public static float Mathf__Sin(float f) => Mathf.Sin(f);
        public static float Mathf__SmoothStep(float from, float to, float t) => Mathf.SmoothStep(from, to, t);
        public static float Mathf__Sqrt(float f) => Mathf.Sqrt(f);
        public static float Mathf__Tan(float f) => Mathf.Tan(f);

        public static Vector3 Vector3__new(float x, float y, float z) => new Vector3(x, y, z);
        public static void Vector3__ctor(ref Vector3 self, float x, float y, float z) => self = new Vector3(x, y, z);
        public static Vector3 Vector3__get_up() => Vector3.up;
        public static Vector3 Vector3__get_down() => Vector3.down;
        public static Vector3 Vector3__get_forward() => Vector3.forward;
        public static Vector3 Vector3__get_one() => Vector3.one;
        public static float Vector3__get_magnitude(ref Vector3 self) => self.magnitude;
        public static float Vector3__get_sqrMagnitude(ref Vector3 self) => self.sqrMagnitude;
        public static Vector3 Vector3__get_normalized(ref Vector3 self) => self.normalized;
        public static Vector3 Vector3__op_Addition(Vector3 a, Vector3 b) => a + b;
        public static Vector3 Vector3__op_Subtraction(Vector3 a, Vector3 b) => a - b;
        public static Vector3 Vector3__op_Multiply(Vector3 a, float d) => a * d;
        public static Vector3 Vector3__op_Division(Vector3 a, float d) => a / d;
        public static float Vector3__Distance(Vector3 a, Vector3 b) => Vector3.Distance(a, b);
        public static Vector3 Vector3__ClampMagnitude(Vector3 v, float max) => Vector3.ClampMagnitude(v, max);
        public static Vector3 Vector3__Scale(Vector3 a, Vector3 b) => Vector3.Scale(a, b);
        public static Vector3 Vector3__Min(Vector3 a, Vector3 b) => Vector3.Min(a, b);
        public static Vector3 Vector3__Max(Vector3 a, Vector3 b) => Vector3.Max(a, b);

        public static Vector2 Vector2__new(float x, float y) => new Vector2(x, y);
        public static Vector2 Vector2__op_Multiply(Vector2 a, float d) => a * d;
        public static float Vector2__get_magnitude(ref Vector2 self) => self.magnitude;
        public static Vector2 Vector2__get_normalized(ref Vector2 self) => self.normalized;

        public static Quaternion Quaternion__Euler(float x, float y, float z) => Quaternion.Euler(x, y, z);
        public static Quaternion Quaternion__LookRotation(Vector3 forward, Vector3 up) => Quaternion.LookRotation(forward, up);
        public static Quaternion Quaternion__FromToRotation(Vector3 from, Vector3 to) => Quaternion.FromToRotation(from, to);
        public static Quaternion Quaternion__get_identity() => Quaternion.identity;
        public static Quaternion Quaternion__op_Multiply(Quaternion a, Quaternion b) => a * b;

        public static Color Color__new(float r, float g, float b) => new Color(r, g, b);
        public static Color Color__new(float r, float g, float b, float a) => new Color(r, g, b, a);
        public static Color Color__get_black() => Color.black;
        public static float Color__get_maxColorComponent(ref Color self) => self.maxColorComponent;
    }
}
