namespace VelreRel
{
    /// <summary>
    /// Options for the chilled water and drainage flow arrows, kept as key=value lines in a small
    /// text file under the user's application data folder. The keys shared with the drainage
    /// arrows are read and written by ArrowsSettings.
    /// </summary>
    public class MPPipeArrowsSettings : ArrowsSettings
    {
        /// <summary>
        /// These defaults apply when the file is missing or a key is absent or unreadable.
        /// </summary>
        public bool DoChw = true;
        public string ChwFamily = "PDP-ARROW", DrainFamily = "PDP-ARROW";
        public double RiserMm = 100;

        static readonly string[] Rules = { "reading+", "reading-", "pipe+", "pipe-" };
        private const string FileName = "mppipearrows_settings.txt";

        public MPPipeArrowsSettings() { SizeTolPct = 15; }

        public static MPPipeArrowsSettings Load()
        {
            var o = new MPPipeArrowsSettings();
            o.Read(FileName, Rules);
            return o;
        }

        protected override bool ReadOwn(string k, string v)
        {
            switch (k)
            {
                case "dochw": DoChw = v == "1"; return true;
                case "chwfamily": if (v.Length > 0) ChwFamily = v; return true;
                case "drainfamily": if (v.Length > 0) DrainFamily = v; return true;
                case "riser": RiserMm = Num(v, RiserMm); return true;
                default: return false;
            }
        }

        public void Save()
        {
            Write(FileName, "dochw=" + B(DoChw), "chwfamily=" + ChwFamily, "drainfamily=" + DrainFamily, "riser=" + N(RiserMm));
        }
    }
}
