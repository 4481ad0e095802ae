using System;
using UnityEngine;

namespace RadioStrike
{
    internal static class BombSkin
    {
        public static Material BodyMaterial() => throw new NotImplementedException("issue 11");
        public static Material PartMaterial() => throw new NotImplementedException("issue 11");
    }
}
