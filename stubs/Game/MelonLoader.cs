// Stand-in for MelonLoader: the mod base class, its logger, preferences and the MelonInfo attribute.
// Members are only the ones the mod and the host call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }

        /// <summary>
        /// Keeps only the mod type and name, and drops the version, author and download link,
        /// whereas MelonLoader's attribute exposes them as properties.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }
        public HarmonyLib.Harmony HarmonyInstance { get; private set; }

        /// <summary>Called by the host (the loader) before OnInitializeMelon.</summary>
        public void Setup(string name)
        {
            LoggerInstance = new MelonLogger.Instance(name);
            HarmonyInstance = new HarmonyLib.Harmony(name);
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string msg) => Console.WriteLine($"[{_name}] {msg}");
            public void Warning(string msg) => Console.WriteLine($"[{_name}] [WARN] {msg}");
            public void Error(string msg) => Console.WriteLine($"[{_name}] [ERROR] {msg}");
        }
    }

    /// <summary>Preferences kept in UserData/MelonPreferences.cfg under the working folder.</summary>
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new();

        internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            if (!_categories.TryGetValue(identifier, out var cat))
                _categories[identifier] = cat = new MelonPreferences_Category(identifier);
            return cat;
        }
    }

    public class MelonPreferences_Category
    {
        private readonly string _id;
        // Values read from the file for this category, as written there.
        private readonly Dictionary<string, string> _stored = new();
        private readonly List<(string Key, Func<object> Get)> _entries = new();

        /// <summary>
        /// Reads only one-line key = value pairs under this category's exact header, stripping one
        /// pair of surrounding quotes. MelonLoader reads the file as TOML, so escapes, comments
        /// after a value, arrays and multi-line values are not understood here.
        /// </summary>
        internal MelonPreferences_Category(string identifier)
        {
            _id = identifier;
            if (!File.Exists(MelonPreferences.FilePath)) return;
            bool inside = false;
            foreach (string line in File.ReadAllLines(MelonPreferences.FilePath))
            {
                string t = line.Trim();
                if (IsHeader(t)) { inside = t == Header; continue; }
                int eq = t.IndexOf('=');
                if (inside && eq > 0 && !t.StartsWith('#'))
                    _stored[t[..eq].Trim()] = t[(eq + 1)..].Trim();
            }
        }

        private string Header => "[" + _id + "]";

        /// <summary>Returns the entry, holding the file's value for the key when it has a readable one.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (_stored.TryGetValue(identifier, out string raw) && TryParse(Unquote(raw), out T value))
                entry.Value = value;
            _entries.RemoveAll(e => e.Key == identifier);
            _entries.Add((identifier, () => entry.Value));
            return entry;
        }

        /// <summary>Writes this category's section, keeping the file's other sections.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            string path = MelonPreferences.FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();

            int start = lines.FindIndex(l => l.Trim() == Header);
            if (start >= 0)
            {
                int end = start + 1;
                while (end < lines.Count && !IsHeader(lines[end].Trim())) end++;
                lines.RemoveRange(start, end - start);
            }
            else
            {
                start = lines.Count;
                if (start > 0 && lines[^1].Trim().Length > 0) { lines.Add(""); start++; }
            }

            var section = new List<string> { Header };
            var written = new HashSet<string>();
            foreach (var (key, get) in _entries)
            {
                _stored[key] = Format(get());
                section.Add($"{key} = {_stored[key]}");
                written.Add(key);
            }
            foreach (var kv in _stored)
                if (!written.Contains(kv.Key))
                    section.Add($"{kv.Key} = {kv.Value}");
            section.Add("");
            lines.InsertRange(start, section);
            File.WriteAllLines(path, lines);

            if (printmsg) Console.WriteLine($"[MelonLoader] Saved {_id} to {path}");
        }

        private static bool IsHeader(string t) => t.StartsWith('[') && t.EndsWith(']');

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

        /// <summary>
        /// Strings and enum names are quoted with no escaping, unlike a TOML writer, so a string
        /// holding a quote or backslash is written in a form TOML would read differently.
        /// </summary>
        private static string Format(object v) => v switch
        {
            string s => "\"" + s + "\"",
            Enum e => "\"" + e + "\"",
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };

        private static bool TryParse<T>(string raw, out T value)
        {
            try
            {
                Type t = typeof(T);
                object o = t.IsEnum ? Enum.Parse(t, raw, true)
                    : t == typeof(string) ? raw
                    : Convert.ChangeType(raw, t, CultureInfo.InvariantCulture);
                value = (T)o;
                return true;
            }
            catch (Exception)
            {
                value = default;
                return false;
            }
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
