using UnityEngine;

namespace RadioStrike
{
    internal static class VecExt
    {
        /// <summary>
        /// Returns a copy with Y replaced; the vector passed in is left as it is.
        /// </summary>
        public static Vector3 WithY(this Vector3 v, float y)
        {
            v.y = y;
            return v;
        }
    }
}
