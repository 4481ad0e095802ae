using UnityEngine;

namespace RadioStrike
{
    // Indoor hearing of blasts: whether the listener is inside a building, and the rumble of the
    // building itself that Effects.PlayNow adds under its muffled blast.
    internal static class Indoors
    {
        private static float _nextRumble;

        // Indoors means a roof overhead and a wall in the straight line to the blast; under an
        // open roof, or looking out through a door or window at the blast, it is heard plainly.
        public static bool Shielded(Vector3 listener, Vector3 source)
        {
            // A ceiling up to 20 m overhead covers hangars and halls as well as rooms.
            if (!Gunship.Roof(listener, 17.5f))
            {
                return false;
            }
            // The line ends a metre above the blast so the ground it sits on is not taken for a
            // wall. Only static geometry counts: a loose crate is no wall.
            Vector3 line = source + Vector3.up - listener;
            foreach (var hit in Physics.RaycastAll(listener, line, line.magnitude, -257, QueryTriggerInteraction.Ignore))
            {
                if (Gunship.Solid(hit.collider))
                {
                    return true;
                }
            }
            return false;
        }

        public static void BuildingRumble(float distance, float volume)
        {
            var head = BoneLib.Player.Head;
            // A barrage lands a round every second or less; one rumble per 1.5 s keeps the 4.5 s
            // clips from piling up into a drone.
            bool rumble = head != null && Time.time >= _nextRumble;
            if (Settings.DebugLogging.Value)
            {
                Main.Log.Msg($"Indoors: blast {distance:0} m away muffled{(rumble ? ", the building rumbles" : "")}.");
            }
            if (!rumble)
            {
                return;
            }
            _nextRumble = Time.time + 1.5f;
            // Full strength within 30 m, down to a fifth by 600 m: a near hit shakes the walls, a
            // far one only hums in them.
            float near = Mathf.Lerp(1f, 0.2f, Mathf.InverseLerp(30f, 600f, distance));
            // Played at the listener, not at the blast: the building around them is what sounds.
            Sfx.PlayAt(Sfx.BuildingRumbleClip(), head.position, volume * near, 3f, 60f, 1f);
        }
    }
}
