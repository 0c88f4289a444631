namespace VelreRel
{
    /// <summary>
    /// Service words and written parameters for DU AUTO FLOW. A system is named by the words of
    /// its system name and duct system type: the groups are tried press, kitchen, fresh, toilet,
    /// (any other EXHAUST), return, supply, and the first group with a word wins.
    /// </summary>
    public static class DuAutoFlowSettings
    {
        /// <summary>
        /// Words are upper-case, as the system text is upper-cased before the test. A word of three
        /// characters or fewer must be a whole token ("SA" matches "SA-01", not "SAFETY"); longer
        /// words match anywhere in the text.
        /// </summary>
        public static readonly string[] Supply = new string[] { "SUPPLY", "SA" };
        public static readonly string[] Return = new string[] { "RETURN", "RA" };
        public static readonly string[] Fresh = new string[] { "FRESH", "OUTDOOR", "OUTSIDE", "FA", "OA" };
        // Tried before the generic EXHAUST, so a toilet exhaust is not taken as other exhaust.
        public static readonly string[] Toilet = new string[] { "TOILET", "BATH", "WC", "TEA" };
        public static readonly string[] Kitchen = new string[] { "KITCHEN", "KEA", "KEX" };
        public static readonly string[] Press = new string[] { "PRESS" };
        /// <summary>Systems left out of the run whatever else they name (smoke extract).</summary>
        public static readonly string[] Exclude = new string[] { "SMOKE" };

        /// <summary>
        /// Parameters the computed flow is written to on ducts, flex and return grilles; the first
        /// one counts the written elements. "FLOW DU" is also the grille flow it reads, and is
        /// copied from the supply and exhaust grilles to the others.
        /// </summary>
        public static readonly string[] Targets = new string[] { "FLOW DU", "Flow MP" };
    }
}
