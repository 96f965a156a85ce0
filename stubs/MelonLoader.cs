// Stand-in for MelonLoader (the mod loader can't be had here): the mod's base class, its logger and
// preferences, which are read from UserData/MelonPreferences.cfg when that file is present.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        /// <summary>
        /// The name, version and author are dropped here, while MelonLoader's attribute keeps them
        /// as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }
        public HarmonyLib.Harmony HarmonyInstance { get; }

        protected MelonMod()
        {
            LoggerInstance = new MelonLogger.Instance(GetType().Name);
            HarmonyInstance = new HarmonyLib.Harmony(GetType().FullName);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Prints bare text to standard output, without the timestamps, colouring and log file of
        /// MelonLoader's logger.
        /// </summary>
        public static void Msg(string text) => Console.WriteLine(text);
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
        public static void Error(string text) => Console.WriteLine("[Error] " + text);

        public class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => MelonLogger.Msg($"[{_name}] {text}");
            public void Warning(string text) => MelonLogger.Warning($"[{_name}] {text}");
            public void Error(string text) => MelonLogger.Error($"[{_name}] {text}");
        }
    }

    public static class MelonPreferences
    {
        const string FilePath = "UserData/MelonPreferences.cfg";
        static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            if (!Categories.TryGetValue(identifier, out var c)) { Categories[identifier] = c = new MelonPreferences_Category(identifier, display_name); }
            return c;
        }

        public static MelonPreferences_Category GetCategory(string identifier) => Categories.GetValueOrDefault(identifier);

        /// <summary>The value written for category.entry in the file, or null.</summary>
        internal static string Saved(string category, string entry)
        {
            // The file is only read here, as plain section lines and key = value lines with outer
            // quotes stripped, and nothing is written back. MelonLoader parses the file as TOML
            // and saves entries to it.
            if (!File.Exists(FilePath)) { return null; }
            string section = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (section == category && eq > 0 && line[..eq].Trim() == entry) { return line[(eq + 1)..].Trim().Trim('"'); }
            }
            return null;
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        readonly Dictionary<string, object> _entries = new();

        internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            var saved = MelonPreferences.Saved(Identifier, identifier);
            var value = saved == null ? default_value : (T)Convert.ChangeType(saved, typeof(T), CultureInfo.InvariantCulture);
            var entry = new MelonPreferences_Entry<T> { Value = value };
            _entries[identifier] = entry;
            return entry;
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier) => _entries.GetValueOrDefault(identifier) as MelonPreferences_Entry<T>;
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value;
    }
}
