/*
 * Keeps the last sheet export choices as key=value lines in a text file under the user's roaming
 * application data folder: Load rebuilds a Settings from that file, and Save writes every field
 * back. Row is a separate plain holder of values for each sheet.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace VelreRel
{
    /// <summary>
    /// The choices from the last sheet export.
    /// Stored as a plain text file in %AppData%\VelreRel\settings.txt.
    /// </summary>
    public class Settings
    {
        public string SetName = "";
        public string Folder = "";
        public string Template = "{Sheet Number} - {Sheet Name}";
        public string DwgSetup = "";
        public string Paper = "Default";
        public bool Pdf = true;
        public bool Dwg = true;
        public bool Overwrite;

        /// <summary>
        /// Each read creates the folder when it is missing, so both Load and Save can use the path
        /// directly.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "settings.txt");
            }
        }

        /// <summary>
        /// Starts from the field defaults, so a missing file, a missing key or an unknown key
        /// leaves those defaults in place. Any read error is swallowed, and the method returns
        /// whatever was parsed up to that point.
        /// </summary>
        public static Settings Load()
        {
            Settings s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    // Skips lines that have no '=' or start with '='. Splitting at the first '='
                    // lets a value itself contain '='. Keys and values are both trimmed.
                    if (i <= 0) continue;
                    string key = line.Substring(0, i).Trim();
                    string val = line.Substring(i + 1).Trim();
                    switch (key)
                    {
                        case "set": s.SetName = val; break;
                        case "folder": s.Folder = val; break;
                        case "template": s.Template = val; break;
                        case "setup": s.DwgSetup = val; break;
                        case "paper": s.Paper = val; break;
                        // Only exactly "1" means true; any other text, such as "true", reads as
                        // false.
                        case "pdf": s.Pdf = val == "1"; break;
                        case "dwg": s.Dwg = val == "1"; break;
                        case "overwrite": s.Overwrite = val == "1"; break;
                    }
                }
            }
            catch { }
            return s;
        }

        public void Save()
        {
            try
            {
                var b = new System.Text.StringBuilder();
                b.AppendLine("set=" + SetName);
                b.AppendLine("folder=" + Folder);
                b.AppendLine("template=" + Template);
                b.AppendLine("setup=" + DwgSetup);
                b.AppendLine("paper=" + Paper);
                b.AppendLine("pdf=" + (Pdf ? "1" : "0"));
                b.AppendLine("dwg=" + (Dwg ? "1" : "0"));
                b.AppendLine("overwrite=" + (Overwrite ? "1" : "0"));
                // Any write error is swallowed, and the caller is not told.
                File.WriteAllText(FilePath, b.ToString());
            }
            catch { }
        }
    }

    public class Row
    {
        public string Number = "";
        public string Name = "";
        /// <summary>
        /// Pdf and Dwg start as "-" until a value is assigned, and Errors starts as an empty list
        /// rather than null.
        /// </summary>
        public string Pdf = "-";
        public string Dwg = "-";
        public string PdfPath = "";
        public string DwgPath = "";
        public double Seconds;
        public List<string> Errors = new List<string>();
    }
}
