// Stand-in for MelonLoader: melons (registered by the host), the logger and the environment folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// downloadLink is ignored and not kept, unlike MelonLoader's attribute, which keeps it as
        /// its DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        private static readonly List<MelonBase> Melons = new();

        public static IReadOnlyList<MelonBase> RegisteredMelons => Melons;

        public MelonInfoAttribute Info { get; private set; }
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }

        // The host's part: names the melon (else from its [assembly: MelonInfo], else its type) and lists it.
        public static T Register<T>(T melon, string name = null, string version = null, string author = null) where T : MelonBase
        {
            var type = melon.GetType();
            var attr = type.Assembly.GetCustomAttribute<MelonInfoAttribute>();
            melon.Info = new MelonInfoAttribute(type, name ?? attr?.Name ?? type.Name,
                version ?? attr?.Version ?? type.Assembly.GetName().Version?.ToString(3) ?? "1.0.0", author ?? attr?.Author ?? "");
            melon.LoggerInstance = new MelonLogger.Instance(melon.Info.Name);
            melon.HarmonyInstance = new HarmonyLib.Harmony(melon.Info.Name);
            Melons.Add(melon);
            return melon;
        }

        public static void Unregister(MelonBase melon) => Melons.Remove(melon);

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        private static readonly object Gate = new();

        public static void Print(string melon, string level, string text)
        {
            lock (Gate) Console.WriteLine("[" + melon + "] " + (level != null ? "[" + level + "] " : "") + text);
        }

        public class Instance
        {
            public Instance(string name) { Name = name; }

            public string Name { get; }

            public void Msg(string text) => Print(Name, null, text);
            public void Warning(string text) => Print(Name, "Warning", text);
            public void Error(string text) => Print(Name, "Error", text);
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// The game root here is the process's current directory, so it follows wherever the
        /// process was started; MelonLoader takes it from the folder the game itself is installed
        /// in.
        /// </summary>
        public static string GameRootDirectory => Directory.GetCurrentDirectory();
        public static string ModsDirectory => Path.Combine(GameRootDirectory, "Mods");
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
    }
}
