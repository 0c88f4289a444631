namespace VelreRel
{
    /// <summary>
    /// Options for tagging sloped pipes of the model itself: the keys and defaults of
    /// SlopeLinksTagSettings less the links, kept in a file of their own.
    /// </summary>
    public class SlopeTagSettings : SlopeLinksTagSettings
    {
        // No links: with Links null the key is neither read nor written.
        public SlopeTagSettings() { Links = null; }

        protected override string FileName { get { return "slopetag_settings.txt"; } }

        public static new SlopeTagSettings Load() { return Load(new SlopeTagSettings()); }
    }
}
