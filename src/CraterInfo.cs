using UnityEngine;

namespace RadioStrike
{
    /// <summary>
    /// Outcome of a crater attempt: whether one was made, where, and how wide.
    /// </summary>
    internal struct CraterInfo
    {
        public bool Made;
        public Vector3 Center;
        public float Radius;
    }
}
