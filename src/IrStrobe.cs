using System;
using UnityEngine;

namespace RadioStrike
{
    internal static class IrStrobe
    {
        public static void Receive(byte sender, bool on) => throw new NotImplementedException("issue 9");
        public static void Tick() => throw new NotImplementedException("issue 9");
        public static void Clear() => throw new NotImplementedException("issue 9");
    }
}
