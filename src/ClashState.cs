/*
 * Holds the saved clash review of one document: rounds, records by key, a string snapshot map and
 * a set of long ids. ToJson and FromJson turn it into JSON through MiniJson. Write saves through a
 * temp file and keeps a .bak copy, and Read falls back to that copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace VelreRel
{
    class ClashState
    {
        public const int Version = 2;

        public string Doc = "", DocId = "", Coord = "", SnapDate = "";
        public int Ver = Version;
        public List<ClashRound> Rounds = new List<ClashRound>();
        public Dictionary<string, ClashRec> Records = new Dictionary<string, ClashRec>();
        public Dictionary<string, string> Snap = new Dictionary<string, string>();
        public HashSet<long> Changed = new HashSet<long>();

        public string ToJson()
        {
            // Numbers are written as doubles, and changed ids are sorted so the output stays
            // stable between saves.
            var records = new Dictionary<string, object>();
            foreach (var kv in Records) records[kv.Key] = kv.Value.ToDict();
            var snap = new Dictionary<string, object>();
            foreach (var kv in Snap) snap[kv.Key] = kv.Value;
            var d = new Dictionary<string, object>
            {
                { "version", (double)Ver },
                { "doc", Doc },
                { "doc_id", DocId },
                { "coord", string.IsNullOrEmpty(Coord) ? null : Coord },
                { "rounds", Rounds.Select(x => x.ToDict()).ToList() },
                { "records", records },
                { "snap", snap },
                { "snap_date", SnapDate },
                { "changed", Changed.OrderBy(x => x).Select(x => (object)(double)x).ToList() },
            };
            return MiniJson.Write(d);
        }

        public static ClashState FromJson(string json)
        {
            var d = MiniJson.Parse(json) as Dictionary<string, object>;
            if (d == null) return null;
            var s = new ClashState
            {
                Ver = (int)MiniJson.N(d, "version").GetValueOrDefault(),
                Doc = MiniJson.S(d, "doc", ""),
                DocId = MiniJson.S(d, "doc_id", ""),
                Coord = MiniJson.S(d, "coord", ""),
                SnapDate = MiniJson.S(d, "snap_date", ""),
            };
            foreach (var row in MiniJson.A(d, "rounds"))
                s.Rounds.Add(ClashRound.From(row as Dictionary<string, object>));
            foreach (var kv in MiniJson.O(d, "records"))
            {
                var r = ClashRec.From(kv.Value as Dictionary<string, object>);
                // Records that do not have exactly two items are dropped.
                if (r.Items.Count == 2) s.Records[kv.Key] = r;
            }
            foreach (var kv in MiniJson.O(d, "snap"))
                s.Snap[kv.Key] = kv.Value == null ? "" : kv.Value.ToString();
            foreach (var v in MiniJson.A(d, "changed"))
                if (v is double) s.Changed.Add((long)(double)v);
            return s;
        }

        public static ClashState Read(string path)
        {
            // Tries the main file, then the .bak; a missing, unreadable or unparsable file falls
            // through, and null means both failed.
            foreach (var p in new[] { path, path + ".bak" })
            {
                try
                {
                    if (!File.Exists(p)) continue;
                    var s = FromJson(File.ReadAllText(p, Encoding.UTF8));
                    if (s != null) return s;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Write via a temp file, keeping the last good copy as ".bak".</summary>
        public void Write(string path)
        {
            // Writing to a temp file first means a failed write leaves the existing file whole;
            // the encoding adds no BOM.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, ToJson(), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try { File.Replace(tmp, path, path + ".bak", true); }
                catch
                {
                    // Fallback when File.Replace fails: copy the old file to .bak if possible,
                    // then swap the temp file in.
                    try { File.Copy(path, path + ".bak", true); } catch { }
                    File.Delete(path);
                    File.Move(tmp, path);
                }
            }
            else File.Move(tmp, path);
        }
    }
}
