/*
 * Persists launcher settings as one JSON object in a file under the data directory, loaded on
 * first access and then kept in memory. Every Set rewrites the whole file, and read or write
 * failures are swallowed so the launcher carries on with defaults. Lang and PlayStats sit on top
 * of Get and Set: Lang accepts only tr or en and otherwise follows the system UI culture.
 * PlayStats adds up rounded play seconds and stamps the time of the last session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SonDurakLauncher
{
    // Small key/value store for the launcher (language, the name handed to the game,
    // play time) — kept under DataDir.
    static class Prefs
    {
        static Dictionary<string, object> data;
        static string FilePath { get { return Path.Combine(Config.DataDir, "launcher.json"); } }
        /// <summary>
        /// Loaded on first use and cached for the rest of the process.
        /// </summary>
        static Dictionary<string, object> Data { get { return data ?? (data = Load()); } }

        static Dictionary<string, object> Load()
        {
            try
            {
                // Deserialize returns null for a file that holds a JSON null, hence the
                // empty-dictionary fallback.
                if (File.Exists(FilePath))
                    return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(FilePath, Encoding.UTF8)) ?? new Dictionary<string, object>();
            }
            catch { }
            return new Dictionary<string, object>();
        }

        public static object Get(string key)
        {
            object v; return Data.TryGetValue(key, out v) ? v : null;
        }

        public static void Set(string key, object value)
        {
            // The in-memory copy is updated before the write, so Get returns the new value even if
            // saving fails.
            Data[key] = value;
            try
            {
                Directory.CreateDirectory(Config.DataDir);
                File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(Data), Encoding.UTF8);
            }
            catch { }
        }
    }

    static class Lang
    {
        public static string Current
        {
            get
            {
                var stored = Prefs.Get("lang") as string;
                // Any other stored value, null included, falls through to the system language.
                if (stored == "tr" || stored == "en") return stored;
                // First launch: follow the overall language of the system.
                return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en";
            }
        }

        public static bool En { get { return Current == "en"; } }
        /// <summary>
        /// T(a, b) returns b when Current is en and a otherwise.
        /// </summary>
        public static string T(string tr, string en) { return En ? en : tr; }

        public static void Set(string lang)
        {
            // Other codes, null included, are ignored rather than stored.
            if (lang == "tr" || lang == "en") Prefs.Set("lang", lang);
        }
    }

    // Time spent actually playing — counted while the game window was up, folded in
    // when it closes.
    static class PlayStats
    {
        public static double Seconds
        {
            get
            {
                // A stored number is converted to double whatever numeric type it comes back as. A
                // missing key counts as 0, and a value that cannot be converted also gives 0.
                try { return Convert.ToDouble(Prefs.Get("playSeconds") ?? 0, System.Globalization.CultureInfo.InvariantCulture); }
                catch { return 0; }
            }
        }
        public static string LastPlayed { get { return Prefs.Get("lastPlayed") as string; } }

        public static void Add(TimeSpan played)
        {
            // Sessions shorter than one second are not recorded and do not touch lastPlayed.
            if (played.TotalSeconds < 1) return;
            // For example, 3600 seconds stored plus 90.4 seconds played saves 3690.
            Prefs.Set("playSeconds", Math.Round(Seconds + played.TotalSeconds));
            // The time is stored as round-trip UTC text, independent of the user's culture.
            Prefs.Set("lastPlayed", DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
