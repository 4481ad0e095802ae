using System;
using UnityEngine;

namespace RadioStrike
{
    internal static class NvgFusion
    {
        public static void Init() => throw new NotImplementedException("issue 9");
        public static void Tick() => throw new NotImplementedException("issue 9");
        public static void Clear() => throw new NotImplementedException("issue 9");
        public static Mesh Quad(bool flag, float w, float h) => throw new NotImplementedException("issue 9");
        public static Texture2D GlowTex() => throw new NotImplementedException("issue 9");
    }
}
