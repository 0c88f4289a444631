using System;
using System.Collections.Generic;
using System.IO;

namespace VelreRel
{
    /// <summary>
    /// A key=value settings file under the user's application data folder, read and written in
    /// one place for the settings classes that share it.
    /// </summary>
    internal static class SettingsFile
    {
        /// <summary>The file's path in %AppData%\VelreRel; the folder is made when missing.</summary>
        internal static string PathOf(string name)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// The file's key=value lines in order, key and value trimmed; a line without '=' or
        /// starting with it is passed over. None when the file is missing or cannot be read.
        /// </summary>
        internal static List<KeyValuePair<string, string>> Read(string name)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            try
            {
                string path = PathOf(name);
                if (!File.Exists(path)) return pairs;
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0) pairs.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            catch { }
            return pairs;
        }

        /// <summary>Writes the lines; an error in making them or in writing is ignored.</summary>
        internal static void Write(string name, Func<IEnumerable<string>> lines)
        {
            try { File.WriteAllLines(PathOf(name), lines()); }
            catch { }
        }
    }
}
