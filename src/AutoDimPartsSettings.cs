using System.Text;

namespace VelreRel
{
    /// <summary>What the last AUTO DIM PARTS run used: the AUTO DIM settings plus the shortest pipe piece, in a file of its own.</summary>
    public class AutoDimPartsSettings : AutoDimSettings
    {
        public double MinLenMm = 300;

        protected override string FileName { get { return "autodimparts_settings.txt"; } }

        public static new AutoDimPartsSettings Load() { return Load(new AutoDimPartsSettings()); }

        protected override void Read(string k, string v)
        {
            if (k == "minlen") MinLenMm = Num(v, MinLenMm);
            else base.Read(k, v);
        }

        protected override void Write(StringBuilder t)
        {
            base.Write(t);
            t.AppendLine("minlen=" + N(MinLenMm));
        }
    }
}
