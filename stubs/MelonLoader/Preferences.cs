// Stand-in for MelonLoader's preferences: typed entries in categories, kept in UserData/MelonPreferences.cfg
// as "category.id = value" lines.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new();
        private static Dictionary<string, string> _saved;

        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            var cat = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (cat == null) Categories.Add(cat = new MelonPreferences_Category(identifier, displayName ?? identifier));
            return cat;
        }

        // Reads the file again; entries created from now on take their saved values.
        public static void Load()
        {
            _saved = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.StartsWith("#")) continue;
                var value = line.Substring(eq + 1);
                _saved[line.Substring(0, eq).Trim()] = Unescape(value.StartsWith(" ") ? value.Substring(1) : value);
            }
        }

        internal static bool TryGetSaved(string key, out string value)
        {
            if (_saved == null) Load();
            return _saved.TryGetValue(key, out value);
        }

        // Writes every entry; saved lines of entries not created this session are kept.
        public static void Save()
        {
            if (_saved == null) Load();
            foreach (var c in Categories)
                foreach (var e in c.Entries) _saved[c.Identifier + "." + e.Identifier] = e.ValueText;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, _saved.Select(kv => kv.Key + " = " + Escape(kv.Value)));
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length) { c = s[++i]; c = c == 'n' ? '\n' : c == 'r' ? '\r' : c; }
                b.Append(c);
            }
            return b.ToString();
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public string Identifier { get; }
        public string DisplayName { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> old) return old;
            var entry = new MelonPreferences_Entry<T>(identifier, display_name ?? identifier, description, default_value);
            if (MelonPreferences.TryGetSaved(Identifier + "." + identifier, out var text)) entry.Parse(text);
            Entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// printmsg is ignored and nothing is printed, while MelonLoader logs a message about the
        /// save when printmsg is true.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        internal abstract string ValueText { get; }
        internal abstract void Parse(string text);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, string displayName, string description, T defaultValue)
        {
            Identifier = identifier;
            DisplayName = displayName;
            Description = description;
            DefaultValue = Value = defaultValue;
        }

        public T Value { get; set; }
        public T DefaultValue { get; }

        internal override string ValueText => Convert.ToString(Value, CultureInfo.InvariantCulture) ?? "";

        // An unreadable saved value leaves the default.
        internal override void Parse(string text)
        {
            try
            {
                Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true)
                    : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { }
        }
    }
}
