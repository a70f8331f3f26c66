// Stand-in for MelonLoader's preferences: categories of entries kept in UserData/MelonPreferences.cfg,
// one "[Category]" line and then "Entry = value" lines (values in JSON), editable by hand.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using MelonLoader.Utils;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Stored = new Dictionary<string, Dictionary<string, string>>();
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        private static string FilePath
        {
            get { return Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"); }
        }

        /// <summary>
        /// display_name is ignored here; MelonLoader keeps it as the category's display name.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            MelonPreferences_Category category = Categories.Find(c => c.Identifier == identifier);
            if (category != null) return category;

            category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        /// <summary>
        /// Reads the file; the host calls it at start, before any category is created.
        /// </summary>
        public static void Load()
        {
            Stored.Clear();
            Categories.Clear();
            if (!File.Exists(FilePath)) return;

            Dictionary<string, string> section = null;
            foreach (string rawLine in File.ReadAllLines(FilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = GetSection(line.Substring(1, line.Length - 2).Trim());
                    continue;
                }

                int equals = line.IndexOf('=');
                if (section != null && equals > 0) section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public static void Save()
        {
            foreach (MelonPreferences_Category category in Categories)
            {
                foreach (MelonPreferences_Entry entry in category.Entries) GetSection(category.Identifier)[entry.Identifier] = entry.Serialize();
            }

            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, Dictionary<string, string>> section in Stored)
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (KeyValuePair<string, string> value in section.Value) text.AppendLine(value.Key + " = " + value.Value);
                text.AppendLine();
            }

            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, text.ToString());
        }

        internal static bool TryGetStored<T>(string category, string identifier, out T value)
        {
            value = default;
            if (!Stored.TryGetValue(category, out Dictionary<string, string> section) || !section.TryGetValue(identifier, out string stored)) return false;

            try
            {
                // Values are read as JSON, where MelonLoader's file is TOML; a value that is not
                // valid JSON leaves the default in place.
                value = JsonSerializer.Deserialize<T>(stored);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static Dictionary<string, string> GetSection(string category)
        {
            if (!Stored.TryGetValue(category, out Dictionary<string, string> section))
            {
                section = new Dictionary<string, string>();
                Stored[category] = section;
            }
            return section;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            // A saved value wins over the default.
            T value;
            if (!MelonPreferences.TryGetStored(Identifier, identifier, out value)) value = default_value;

            MelonPreferences_Entry<T> entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = value };
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }

        internal abstract string Serialize();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }

        internal override string Serialize()
        {
            return JsonSerializer.Serialize(Value);
        }
    }
}
