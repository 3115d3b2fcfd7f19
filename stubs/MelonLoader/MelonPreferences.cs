// Stand-in for the mod loader's preferences (MelonLoader): categories of typed entries, saved in
// UserData/MelonPreferences.cfg under the working directory, a TOML file read and written through
// Samboy063.Tomlet, one table per category.
using System;
using System.Collections.Generic;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        /// <summary>A new category takes its saved values from the file; one of the same identifier is replaced.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            TomlTable saved = null;
            if (File.Exists(FilePath))
            {
                TomlDocument document = TomlParser.ParseFile(FilePath);
                if (document.ContainsKey(identifier))
                    saved = document.GetSubTable(identifier);
            }

            var category = new MelonPreferences_Category(identifier, saved);
            // The stub drops any earlier category with the same identifier and makes a new one, so
            // entries created on the old category are no longer saved; MelonLoader's own
            // CreateCategory returns the category that already exists. display_name is ignored
            // here.
            Categories.RemoveAll(c => c.Identifier == identifier);
            Categories.Add(category);
            return category;
        }

        /// <summary>Writes every category and entry back to the file; other tables in it stay.</summary>
        public static void Save()
        {
            TomlDocument document = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
            foreach (var category in Categories)
            {
                var table = new TomlTable { ForceNoInline = true };
                foreach (var entry in category.Entries)
                    table.PutValue(entry.Identifier, entry.ToToml());
                document.PutValue(category.Identifier, table);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, document.SerializedValue);
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly TomlTable _saved;

        internal MelonPreferences_Category(string identifier, TomlTable saved)
        {
            Identifier = identifier;
            _saved = saved;
        }

        public string Identifier { get; }
        internal List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            T value = default_value;
            if (_saved != null && _saved.ContainsKey(identifier))
                value = TomletMain.To<T>(_saved.GetValue(identifier));

            var entry = new MelonPreferences_Entry<T>(identifier, value);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract TomlValue ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value)
        {
            Identifier = identifier;
            Value = value;
        }

        public T Value { get; set; }

        internal override TomlValue ToToml() => TomletMain.ValueFrom(Value);
    }
}
