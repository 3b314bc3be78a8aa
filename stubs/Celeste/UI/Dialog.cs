// Stand-in for Celeste's Dialog: reads the mod's Dialog/English.txt and the stand-in's vanilla keys (Content/Dialog.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Celeste {
    public static class Dialog {
        private static Dictionary<string, string> entries;
        private static string loadedRoot;
        private static readonly Regex keyLine = new Regex(@"^(\w+)\s*=(.*)$");
        private static readonly Regex include = new Regex(@"\{\+\s*(\w+)\s*\}");
        private static readonly Regex command = new Regex(@"\{[^}]*\}|\[[^\]]*\]");

        /// <summary>
        /// Only English text is read here; the game's Dialog loads every language file and looks
        /// keys up in the chosen language.
        /// </summary>
        public static void Load() {
            entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            loadedRoot = global::Celeste.Mod.Everest.ModRoot;
            ReadFile(Path.Combine(AppContext.BaseDirectory, "Content", "Dialog.txt"));
            if (!string.IsNullOrEmpty(loadedRoot))
                ReadFile(Path.Combine(loadedRoot, "Dialog", "English.txt"));
        }

        // Celeste's format: KEY= starts an entry, the following lines are its text (each line a page), # lines are comments.
        private static void ReadFile(string path) {
            if (!File.Exists(path))
                return;
            string key = null;
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Match m = keyLine.Match(line);
                if (m.Success) {
                    key = m.Groups[1].Value;
                    entries[key] = m.Groups[2].Value.Trim();
                } else if (key != null) {
                    string text = entries[key];
                    entries[key] = text.Length == 0 || text.EndsWith("{break}") ? text + line : text + "{break}" + line;
                }
            }
        }

        private static Dictionary<string, string> Entries {
            get {
                if (entries == null || loadedRoot != global::Celeste.Mod.Everest.ModRoot)
                    Load();
                return entries;
            }
        }

        public static bool Has(string name) => name != null && Entries.ContainsKey(name);

        public static string Get(string name) {
            if (!Has(name)) {
                Trace.Log("missing dialog " + name);
                return "[" + name + "]";
            }
            return include.Replace(Entries[name], m => Get(m.Groups[1].Value));
        }

        public static string Clean(string name) {
            if (!Has(name)) {
                Trace.Log("missing dialog " + name);
                return "{" + name + "}";
            }
            return CleanText(Get(name));
        }

        public static string CleanText(string text) {
            text = text.Replace("{n}", "\n").Replace("{break}", "\n");
            return command.Replace(text, "").Trim();
        }
    }
}
