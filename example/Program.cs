// The host program: starts the mod as the loader does and reads commands from standard input.
using System;

namespace RadioStrike.Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.Start();
            string line;
            while ((line = Console.ReadLine()) != null && Host.Exec(line)) { }
        }
    }
}
