using System.Collections.Generic;

namespace VelreRel
{
    /// <summary>
    /// Options for the drainage flow arrows, and for the water arrows in a file of their own,
    /// kept as key=value lines under the user's application data folder. In water mode Drain
    /// and Vent hold the cold and hot systems, VentRiserMm the smallest riser size and FlatPct
    /// the shortest riser length in mm. The keys shared with the MP pipe arrows are read and
    /// written by ArrowsSettings.
    /// </summary>
    public class DrainArrowsSettings : ArrowsSettings
    {
        /// <summary>
        /// These defaults apply when the file is missing or a key is absent or unreadable.
        /// </summary>
        public string Family = "PDP-ARROW";
        public bool FromLink;
        public string LinkName = "";
        public string Master = "";
        public bool OnMaster;
        public bool Water;

        static readonly string[] Rules = { "auto", "reading+", "reading-", "pipe+", "pipe-" };

        private static string FileName(bool water)
        {
            return water ? "waterarrows_settings.txt" : "drainarrows_settings.txt";
        }

        /// <summary>
        /// Reads the drain file or, with water, the water file. The water defaults differ: the
        /// drain system list starts empty and FlatPct holds a riser length of 1500 mm.
        /// </summary>
        public static DrainArrowsSettings Load(bool water)
        {
            var o = new DrainArrowsSettings { Water = water };
            if (!water) o.Drain = new List<string> { "CGP", "CPP", "CDP", "WP", "SP", "STP" };
            else o.FlatPct = 1500;
            o.Read(FileName(water), Rules);
            return o;
        }

        protected override bool ReadOwn(string k, string v)
        {
            switch (k)
            {
                case "family": if (v.Length > 0) Family = v; return true;
                case "fromlink": FromLink = v == "1"; return true;
                case "link": LinkName = v; return true;
                case "master": Master = v; return true;
                case "onmaster": OnMaster = v == "1"; return true;
                default: return false;
            }
        }

        /// <summary>Writes the file that Water names.</summary>
        public void Save()
        {
            Write(FileName(Water), "family=" + Family, "fromlink=" + B(FromLink), "link=" + LinkName,
                "master=" + Master, "onmaster=" + B(OnMaster));
        }
    }
}
