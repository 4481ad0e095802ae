using System;
using UnityEngine;

namespace RadioStrike
{
    internal static class Indoors
    {
        public static bool Shielded(Vector3 listener, Vector3 source) => throw new NotImplementedException("issue 11");
        public static void BuildingRumble(float distance, float volume) => throw new NotImplementedException("issue 11");
    }
}
