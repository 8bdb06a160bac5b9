/*
 * Loads the English text table once, when the class is first used, and answers lookups from it. A
 * lookup with no entry returns its key, so when the file is missing the keys themselves are shown.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrilaLix.hyperDroid.Locale
{
    // The user-facing texts, from Locale/en-US.txt (key=value lines) beside the programs.
    public static class Strings
    {
        private static readonly Dictionary<string, string> sStrings = Load();

        public static string AndroidDataBackUpFailed
        {
            get { return GetLocalizedString("AndroidDataBackUpFailed"); }
        }

        // the key itself when there is no text for it
        public static string GetLocalizedString(string key)
        {
            string value;
            return sStrings.TryGetValue(key, out value) ? value : key;
        }

        private static Dictionary<string, string> Load()
        {
            Dictionary<string, string> strings = new Dictionary<string, string>();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.Combine("Locale", "en-US.txt"));
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // Only the first '=' splits a line, so A=b=c maps A to b=c. Lines without '=',
                    // or starting with it, are skipped, and a later duplicate key wins.
                    int i = line.IndexOf('=');
                    if (i > 0)
                    {
                        strings[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                    }
                }
            }
            return strings;
        }
    }
}
