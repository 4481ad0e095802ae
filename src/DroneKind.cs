/*
 * Lists the five drone kinds that an OsdState records as Kind.
 */
using BoneLib;

namespace RadioStrike
{
    internal enum DroneKind { Quad_7_Inch, KVN_Fiber_Optic, Ukraine_FPV, VT40, Quad_No_Bomb }
}
