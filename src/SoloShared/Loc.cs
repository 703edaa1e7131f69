/*
 * Translates English label strings using a table loaded from a text file picked by the game's
 * selected locale, and falls back to the English wherever no translation exists. Init stores the
 * mod name, log callbacks and the dll's folder, then loads the current language. Tick rechecks the
 * locale at most every two seconds and reloads when it differs from the loaded one. T and F read
 * the shared table, which Reload replaces whole. With collection on, T records each requested
 * string, and DumpSeen writes them out as a blank template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SoloShared
{
    /// <summary>
    /// Translations for a mod's labels, read from lang/&lt;language code&gt;.txt
    /// beside the mod's dll and kept in memory. Optionally collects every English
    /// line it was asked for, so a translator can get a list to fill in.
    /// </summary>
    internal static class Loc
    {
        /// <summary>
        /// Keys match exactly and case-sensitively. Reload fills a new dictionary and only then
        /// assigns it here.
        /// </summary>
        private static Dictionary<string, string> _table = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string _mod = "Solo";
        private static string _folder;
        /// <summary>
        /// Stays empty until the first Reload, so Language reports "en" before Init.
        /// </summary>
        private static string _loaded = "";
        /// <summary>
        /// Starts at zero, so the first Tick always checks the locale.
        /// </summary>
        private static float _nextCheck;
        private static Action<string> _log = _ => { };
        private static Action<string> _warn = _ => { };

        internal static void Init(string modName, string dllPath, Action<string> log, Action<string> warn, bool collectStrings = false)
        {
            _mod = modName ?? "Solo";
            _log = log ?? (_ => { });
            _warn = warn ?? (_ => { });
            _collect = collectStrings;
            // A null folder turns off both loading translation files and DumpSeen.
            try { _folder = Path.GetDirectoryName(dllPath); } catch { _folder = null; }
            Reload(CurrentLanguage());
        }

        internal static string Language => _loaded.Length > 0 ? _loaded : "en";

        /// <summary>The translation, or the English if there isn't one.</summary>
        internal static string T(string english)
        {
            // Null or empty input is returned unchanged and is not recorded.
            if (string.IsNullOrEmpty(english)) return english;
            if (_collect) lock (_seen) _seen.Add(english);
            return _table.TryGetValue(english, out var t) && t.Length > 0 ? t : english;
        }

        /// <summary>String.Format over the translation, falling back to the English
        /// when the translated format string does not fit the arguments.</summary>
        internal static string F(string english, params object[] args)
        {
            var s = T(english);
            // If a translation uses {2} but only two arguments are passed, Format throws and the
            // English is formatted instead. If that also fails, the raw English is returned.
            try { return string.Format(s, args); } catch { try { return string.Format(english, args); } catch { return english; } }
        }

        /// <summary>Call every few seconds, because the player can change the game's
        /// language while it is running.</summary>
        internal static void Tick(float unscaledTime)
        {
            if (unscaledTime < _nextCheck) return;
            // A check at 10.0 sets the next one to 12.0, so calls in between return early.
            _nextCheck = unscaledTime + 2f;
            var now = CurrentLanguage();
            if (now != _loaded) Reload(now);
        }

        // The language the game's localization settings have selected.
        private static string CurrentLanguage()
        {
            try
            {
                var locale = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale;
                var code = locale != null ? locale.Identifier.Code : "";
                return string.IsNullOrEmpty(code) ? "en" : code;
            }
            catch { return "en"; }
        }

        private static void Reload(string code)
        {
            _loaded = code ?? "en";

            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            // Any code starting with "en", such as "en-GB", gets an empty table and reads no file.
            if (!string.IsNullOrEmpty(_folder) && !_loaded.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                var dir = Path.Combine(_folder, "lang");

                // The exact code first, then the bare language, then any regional file of that language.
                foreach (var cand in Candidates(_loaded, dir))
                {
                    // The first candidate whose file exists is the only one loaded, because of the
                    // break below.
                    var file = Path.Combine(dir, cand + ".txt");
                    if (!File.Exists(file)) continue;
                    var n = Read(file, table);
                    _log($"[{_mod}] Language {cand}: {n} line(s) from {Path.GetFileName(file)}.");
                    break;
                }
            }
            _table = table;

            if (table.Count > 0) _log($"[{_mod}] Following the game's language: {_loaded}.");
            if (table.Count == 0 && !_loaded.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                _log($"[{_mod}] No translation file for '{_loaded}' — showing English. Add lang/{_loaded}.txt beside the mod to change that.");
        }

        private static IEnumerable<string> Candidates(string code, string dir)
        {
            // For "pt-BR" this yields "pt-BR", then "pt", then each "pt-*.txt" found, such as
            // "pt-PT". A code with no dash skips the bare-language step.
            yield return code;
            var language = code;
            var dash = code.IndexOf('-');
            if (dash > 0) { language = code.Substring(0, dash); yield return language; }

            string[] any;
            // If the folder can't be listed, only the code-based candidates are tried.
            try { any = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.txt") : new string[0]; } catch { yield break; }
            foreach (var f in any)
            {
                var name = Path.GetFileNameWithoutExtension(f);
                // The dash in the prefix keeps "pt" from matching a file named "ptx".
                if (name.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase)) yield return name;
            }
        }

        private static int Read(string path, Dictionary<string, string> into)
        {
            var added = 0;
            try
            {
                string key = null;
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    // A new "=" line replaces any pending key, so a key with no ">" line is
                    // dropped.
                    if (line[0] == '=') { key = Unescape(line.Substring(1).Trim()); continue; }
                    // A ">" line with no pending key is skipped. Clearing the key below also means
                    // only the first ">" after a key counts.
                    if (line[0] == '>' && key != null)
                    {
                        // Only the sequence \n is unescaped. A later entry for the same key
                        // overwrites the earlier one.
                        var value = Unescape(line.Substring(1).Trim());

                        // An empty > line keeps the English.
                        if (value.Length > 0) { into[key] = value; added++; }
                        key = null;
                    }
                }
            }
            catch (Exception e) { _warn($"[{_mod}] Couldn't read {Path.GetFileName(path)}: {e.Message}"); }
            // After a read error, pairs read before the failure stay in the table and are counted.
            return added;
        }

        private static string Unescape(string s) => s.Replace("\\n", "\n");
        private static string Escape(string s) => s.Replace("\n", "\\n");

        // Every line the mod was asked to show this session.
        private static readonly SortedSet<string> _seen = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// T and DumpSeen both lock _seen before touching it.
        /// </summary>
        private static bool _collect;

        internal static void DumpSeen()
        {
            if (!_collect || string.IsNullOrEmpty(_folder)) return;
            try
            {
                var dir = Path.Combine(_folder, "lang");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "_english.txt");
                var doc = new StringBuilder();
                doc.AppendLine($"# Every line {_mod} has shown this session.");
                doc.AppendLine($"# Copy this file to <language code>.txt and fill in the > lines.");
                doc.AppendLine($"# Leave a > line empty to keep the English.");
                doc.AppendLine();
                lock (_seen)
                {
                    // Entries come out in ordinal sort order, each followed by an empty ">" line
                    // to fill in.
                    foreach (var s in _seen) { doc.Append("= ").AppendLine(Escape(s)); doc.AppendLine("> "); }
                    // Written as UTF-8 without a byte-order mark, and it replaces any earlier
                    // list.
                    File.WriteAllText(file, doc.ToString(), new UTF8Encoding(false));
                    _log($"[{_mod}] Wrote {_seen.Count} line(s) to lang/_english.txt.");
                }
            }
            catch (Exception e) { _warn($"[{_mod}] Couldn't write the English list: {e.Message}"); }
        }
    }
}
