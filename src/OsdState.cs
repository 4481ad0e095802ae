/*
 * A snapshot of display readings held as a plain mutable struct with public fields and no methods;
 * copying it copies every number and flag, while Clock and the other text fields share their
 * string references.
 */
using UnityEngine;

namespace RadioStrike
{
    internal struct OsdState
    {
        public float Now, SinceVideo;
        public float Battery, Signal, Alt, Speed, Thrust01, FlightSecs, Dist, HomeAngle, Mah;
        public float Heading, Pitch, Roll, Vario;
        // Cosmetic readouts.
        public float EscTemp;
        public double Lat, Lon;
        public int Sats;
        public string Clock;
        public bool Falling, BodyHit, DroneHit, Acro, Pad, PlayStation, Thermal, Turbo, ShowHelp, Armed, Fiber;
        public string Craft;
        public DroneKind Kind;
        public string FallReason, LostTitle, LostReason;
        public float MaxSpeed, MaxAlt, MaxDist, MinCell;
    }
}
