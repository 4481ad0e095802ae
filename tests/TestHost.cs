using System;
using System.IO;
using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using RadioStrike.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RadioStrike.Tests
{
    // Starts the mod once, as the host program does, and gives each test a fresh level with the
    // log and the notices of that test alone.
    public static class TestHost
    {
        private static readonly StringWriter Log = new StringWriter();
        private static readonly TextWriter Sync = TextWriter.Synchronized(Log);

        public static string Output { get { lock (Log) return Log.ToString(); } }

        // The mod's root page as the running mod named it in the BoneMenu tree; the tests write it <root>.
        public static string Root => Page.Root.Elements.OfType<Page>().First().Name;

        public static string Menu(string line) => line.Contains("<root>") ? line.Replace("<root>", Root) : line;

        public static string Notices => string.Join("\n", Notifier.Sent.Select(n => n.Title + ": " + n.Message));

        public static void Fresh()
        {
            if (Host.Mod == null)
            {
                Console.SetOut(Sync);
                Host.Start();
            }
            else Host.ReloadLevel();
            Notifier.Clear();
            lock (Log) Log.GetStringBuilder().Clear();
        }

        // Runs the commands as typed into the host program.
        public static void Do(params string[] lines)
        {
            foreach (var l in lines) Host.Exec(Menu(l));
        }
    }
}
