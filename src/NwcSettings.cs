/*
 * Keeps the NWC export choices between runs as key=value lines in a text file under the user's
 * application data folder. Load starts from the field defaults and overwrites only the keys it
 * finds, so a missing file or key keeps the default. The eleven option booleans are read and
 * written through BoolKeys, Bools and SetBool, which must keep the same index order. NwcViewSet
 * and NwcRow only hold data: a loaded view set and one exported view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.Revit.DB;

namespace VelreRel
{
    /// <summary>
    /// The choices from the last NWC export, with the exporter's own defaults.
    /// Stored as a plain text file in %AppData%\VelreRel\nwc_settings.txt.
    /// </summary>
    public class NwcSettings
    {
        public string SetName = "";
        public string Folder = "";
        public string Template = "{View Name}";
        public bool Overwrite;
        // Enum texts, matched by name when the options are built; an empty text matches the first.
        public string Coordinates = "Shared";
        public string Parameters = "All";
        public bool Parts;
        public bool ElementIds = true;
        public bool Properties;
        public bool Lights;
        public bool LinkedCad = true;
        public bool LinkedFiles;
        public bool RoomAsAttribute = true;
        public bool Urls = true;
        public bool DivideLevels = true;
        public bool RoomGeometry = true;
        public bool FindMaterials = true;
        // Set by reflection on a double property, so it stays a double.
        public double Faceting = 1.0;

        /// <summary>
        /// The folder is created on every access, so both Load and Save find it in place.
        /// </summary>
        private static string FilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "nwc_settings.txt");
            }
        }

        /// <summary>
        /// Index i names the value at Bools()[i] and the SetBool case i; for example, "cad" is
        /// index 4, LinkedCad.
        /// </summary>
        private static readonly string[] BoolKeys = { "parts", "ids", "props", "lights", "cad", "links", "roomattr", "urls", "levels", "roomgeo", "materials" };

        private bool[] Bools() { return new[] { Parts, ElementIds, Properties, Lights, LinkedCad, LinkedFiles, RoomAsAttribute, Urls, DivideLevels, RoomGeometry, FindMaterials }; }

        /// <summary>
        /// An index outside 0 to 10 changes nothing.
        /// </summary>
        private void SetBool(int i, bool v)
        {
            switch (i)
            {
                case 0: Parts = v; break; case 1: ElementIds = v; break; case 2: Properties = v; break;
                case 3: Lights = v; break; case 4: LinkedCad = v; break; case 5: LinkedFiles = v; break;
                case 6: RoomAsAttribute = v; break; case 7: Urls = v; break; case 8: DivideLevels = v; break;
                case 9: RoomGeometry = v; break; case 10: FindMaterials = v; break;
            }
        }

        public static NwcSettings Load()
        {
            NwcSettings s = new NwcSettings();
            // Any read error ends the loop and returns what was read so far; later keys keep their
            // defaults.
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    // Lines with no '=' are skipped, as are lines where '=' comes first, which
                    // would give an empty key.
                    if (i <= 0) continue;
                    // Only the first '=' splits the line, so a value may contain '='. For example,
                    // "template={A}={B}" keeps "{A}={B}".
                    string key = line.Substring(0, i).Trim(), val = line.Substring(i + 1).Trim();
                    int b = Array.IndexOf(BoolKeys, key);
                    // Only exactly "1" is true; any other text, such as "true", gives false.
                    if (b >= 0) { s.SetBool(b, val == "1"); continue; }
                    switch (key)
                    {
                        case "set": s.SetName = val; break;
                        case "folder": s.Folder = val; break;
                        case "template": s.Template = val; break;
                        case "overwrite": s.Overwrite = val == "1"; break;
                        case "coordinates": s.Coordinates = val; break;
                        case "parameters": s.Parameters = val; break;
                        case "faceting":
                            double f;
                            // Parsed in the invariant culture, as Save writes it. Zero, negative
                            // or unparsable values keep the current value, and a repeated key
                            // takes the last valid one.
                            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && f > 0) s.Faceting = f;
                            break;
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
                // Booleans are written as 1 or 0, the only form Load reads as true or false.
                b.AppendLine("overwrite=" + (Overwrite ? "1" : "0"));
                b.AppendLine("coordinates=" + Coordinates);
                b.AppendLine("parameters=" + Parameters);
                bool[] v = Bools();
                for (int i = 0; i < BoolKeys.Length; i++) b.AppendLine(BoolKeys[i] + "=" + (v[i] ? "1" : "0"));
                b.AppendLine("faceting=" + Faceting.ToString(CultureInfo.InvariantCulture));
                // The whole file is rewritten each time, and any write error is ignored.
                File.WriteAllText(FilePath, b.ToString());
            }
            catch { }
        }
    }

    /// <summary>The 3D views of a publish set (or of the model), and the names of the members left out.</summary>
    public class NwcViewSet
    {
        public List<View3D> Views = new List<View3D>();
        /// <summary>
        /// Names of set members not included in Views; the dialog shows up to four of them.
        /// </summary>
        public List<string> Skipped = new List<string>();
    }

    /// <summary>One exported view in the log.</summary>
    public class NwcRow
    {
        public string View = "";
        public string Status = "";
        public string File = "";
        public double Seconds;
        public List<string> Errors = new List<string>();
    }
}
