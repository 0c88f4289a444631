/*
 * Reads an html clash report into tests of clash records and merges each test into a saved state,
 * one round per import. Parse cuts the html into test sections and viewpoints and builds a
 * ClashRec with exactly two ClashItems, each keyed by link id and element id. Check compares a
 * parsed test with the latest stored round of the same test. Merge then adds a round, matches
 * clashes by their sorted item-key pair, reopens finished ones and handles open ones that are
 * missing. Hits, HitsOf and Filter only read the merged records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace VelreRel
{
    /// <summary>
    /// One clash test of a Clash Detective html report, with the clashes read from it.
    /// No Revit API is needed - the export holds element IDs, links and coordinates.
    /// </summary>
    class ClashTest
    {
        /// <summary>
        /// These are kept as the report's own text; Check reduces Total to its digits and TolMm
        /// converts Tolerance to mm.
        /// </summary>
        public string Test = "", Tolerance = "", Type = "", Total = "";
        /// <summary>
        /// Counts viewpoints that looked like clashes but could not yield two items with numeric
        /// element ids.
        /// </summary>
        public int Skipped;
        public List<ClashRec> Clashes = new List<ClashRec>();
    }

    static class ClashData
    {
        /// <summary>
        /// Statuses in Manual are neither open nor done, so Merge never reopens them and never
        /// marks them missing.
        /// </summary>
        public static readonly string[] Open = { "Open", "Reopened", "Modified", "New (local)" };
        public static readonly string[] Done = { "Resolved", "Resolved?", "Resolved (NW)", "Fixed" };
        public static readonly string[] Manual = { "Ignored", "Approved" };
        public static readonly string[] All = Open.Concat(Done).Concat(Manual).ToArray();
        /// <summary>
        /// Sort order for statuses; Rank gives 99 to any status not listed, so unknown statuses
        /// sort last.
        /// </summary>
        public static readonly string[] Order = { "Reopened", "New (local)", "Modified", "Open", "Resolved?", "Resolved", "Fixed", "Resolved (NW)", "Approved", "Ignored" };
        /// <summary>
        /// Records of this test are matched by item pair in Merge and handed over to the report
        /// test that finds the same pair.
        /// </summary>
        public const string ScanTest = "OBNEVAN Scan";

        public static bool IsOpen(string s) { return Array.IndexOf(Open, s) >= 0; }
        public static bool IsDone(string s) { return Array.IndexOf(Done, s) >= 0; }
        public static int Rank(string s) { int i = Array.IndexOf(Order, s); return i >= 0 ? i : 99; }
        /// <summary>
        /// Invariant culture keeps history timestamps in one format whatever the machine's locale.
        /// </summary>
        public static string Now() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture); }

        static string Clean(string v)
        {
            // Tags become spaces, entities are decoded and whitespace runs collapse, so
            // "<b>A&amp;B</b>\n x" gives "A&B x".
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(v, "<[^>]+>", " ")), @"\s+", " ").Trim();
        }
        public static double? NumUnit(string txt)
        {
            // Only a number at the start is read; text that does not start with one gives null,
            // and so does a match such as "1.2.3", which TryParse rejects.
            var m = Regex.Match(txt ?? "", @"^\s*(-?[\d.]+)\s*(mm|cm|m|ft|in)?");
            double n;
            if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return null;
            string u = m.Groups[2].Success ? m.Groups[2].Value : "m";
            // The result is in mm: "12.5 cm" gives 125, "3 ft" gives 914.4, and a bare "0.05" is
            // taken as metres and gives 50.
            switch (u) { case "mm": return n; case "cm": return n * 10; case "ft": return n * 304.8; case "in": return n * 25.4; default: return n * 1000; }
        }
        static Dictionary<string, string> Pairs(string frag)
        {
            var d = new Dictionary<string, string>();
            // Singleline lets a name or value span lines; a later pair with the same name
            // overwrites the earlier one.
            foreach (Match m in Regex.Matches(frag, "<span class=\"name\">(.*?)</span>\\s*<span class=\"value\">(.*?)</span>", RegexOptions.Singleline))
                d[Clean(m.Groups[1].Value)] = Clean(m.Groups[2].Value);
            return d;
        }
        /// <summary>
        /// A missing key gives "", so callers never get null.
        /// </summary>
        static string G(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }

        /// <summary>canonical per-document identity of a link: source file (model number) + federation name, no counters</summary>
        public static string LinkId(string linkName)
        {
            // Keeps the first two " : " parts, so "A.rvt : Fed : location 3" gives "A.rvt : Fed";
            // a name with no separator is returned whole and trimmed.
            var p = linkName.Split(new[] { " : " }, StringSplitOptions.None).Select(x => x.Trim()).ToArray();
            return p.Length >= 2 ? p[0] + " : " + p[1] : p[0];
        }

        static ClashItem Item(Dictionary<string, string> f)
        {
            // For a path such as "P -> X-MDL-ME-01.nwc -> B.rvt -> L1 -> Ducts", the .nwc part is
            // at index 1 and the .rvt part at 2. The category is taken two steps after the .rvt
            // part (here "Ducts"), or two after the .nwc part when there is no .rvt part.
            var parts = G(f, "Path").Split(new[] { "->" }, StringSplitOptions.None).Select(x => x.Trim()).ToList();
            int nwc = parts.FindIndex(x => x.ToLowerInvariant().EndsWith(".nwc"));
            int rvt = parts.FindIndex(x => x.ToLowerInvariant().Contains(".rvt"));
            string nwcf = nwc >= 0 ? parts[nwc].Substring(0, parts[nwc].Length - 4) : "";
            string linkf = rvt >= 0 ? parts[rvt] : "";
            int ci = rvt >= 0 ? rvt + 2 : nwc >= 0 ? nwc + 2 : -1;
            string cat = ci >= 0 && ci < parts.Count ? parts[ci] : "";
            var dm = Regex.Match(nwcf, "-MDL-([A-Z]{2})-");
            // With the name above, Disc is "ME". Without the -MDL- pattern it is the first six
            // characters of the .nwc name, or "?" when there is no .nwc part.
            string disc = dm.Success ? dm.Groups[1].Value : (nwcf.Length > 0 ? nwcf.Substring(0, Math.Min(6, nwcf.Length)) : "?");
            // Digits only; if none are left, Id becomes null, and Parse then skips the clash.
            string id = Regex.Replace(G(f, "Element ID"), @"[^\d]", "");
            // Items without a .rvt part get the doc "H". Because K joins doc and id, the same
            // element id in two links stays distinct.
            string lid = linkf.Length > 0 ? LinkId(linkf) : "H";
            return new ClashItem
            {
                Id = long.TryParse(id, out long q) ? q : (long?)null, Doc = lid, Link = linkf, Nwc = nwcf, Disc = disc, Cat = cat,
                Name = G(f, "Item Name"), K = lid + ":" + id,
            };
        }

        /// <summary>Parse one Clash Detective .html report into tests and clashes.</summary>
        public static List<ClashTest> Parse(string path)
        {
            string html = File.ReadAllText(path, Encoding.UTF8);
            string dir = Path.GetDirectoryName(path);
            // Each test section starts at an animation div with an h3 test name and runs to the
            // next section or to the end of the html.
            var sects = Regex.Matches(html, "<div class=\"animation\">\\s*<h3>(.*?)</h3>", RegexOptions.Singleline).Cast<Match>().ToList();
            var tests = new List<ClashTest>();
            for (int s = 0; s < sects.Count; s++)
            {
                int a = sects[s].Index + sects[s].Length, b = s + 1 < sects.Count ? sects[s + 1].Index : html.Length;
                string body = html.Substring(a, b - a);
                int vi = body.IndexOf("<div class=\"viewpoint\">", StringComparison.Ordinal);
                // Header pairs are read only before the first viewpoint, so clash fields such as
                // Name do not leak into the test header.
                var tinfo = Pairs(vi >= 0 ? body.Substring(0, vi) : body);
                var t = new ClashTest { Test = Clean(sects[s].Groups[1].Value), Tolerance = G(tinfo, "Tolerance"), Type = G(tinfo, "Type"), Total = G(tinfo, "Total") };
                // Piece 0 is the header, so the loop starts at 1.
                var vps = body.Split(new[] { "<div class=\"viewpoint\">" }, StringSplitOptions.None);
                for (int v = 1; v < vps.Length; v++)
                {
                    string vp = vps[v];
                    var objs = vp.Split(new[] { "<h4 class=\"clashobject\">" }, StringSplitOptions.None);
                    // A viewpoint with fewer than two clash-object headings is not a pair; it
                    // counts as skipped only if it shows Name and Distance fields, as a clash
                    // would.
                    if (objs.Length < 3)
                    {
                        if (vp.Contains("class=\"name\">Name<") && vp.Contains("Distance")) t.Skipped++;
                        continue;
                    }
                    // objs[0] holds the clash's own fields, and objs[1] and objs[2] hold the two
                    // items.
                    var rf = Pairs(objs[0]);
                    var items = new List<ClashItem> { Item(Pairs(objs[1])), Item(Pairs(objs[2])) };
                    if (items.Any(x => !x.Id.HasValue)) { t.Skipped++; continue; }
                    var png = Regex.Match(objs[0], "<img src=\"([^\"]+)\"");
                    double[] pt = null;
                    // The first three numbers are x, y and z, and the unit of the first applies to
                    // all three; with fewer than three numbers Pt stays null.
                    var pm = Regex.Matches(G(rf, "Clash Point"), @"(-?[\d.]+)\s*(mm|m|ft)?").Cast<Match>().ToList();
                    if (pm.Count >= 3)
                    {
                        string u = pm[0].Groups[2].Success && pm[0].Groups[2].Value.Length > 0 ? pm[0].Groups[2].Value : "m";
                        // Converts to feet: "3.048 m" times 1/0.3048 gives 10; mm also divides by
                        // 1000.
                        double f = u == "mm" ? 0.001 / 0.3048 : u == "ft" ? 1.0 : 1d / 0.3048;
                        pt = pm.Take(3).Select(m => double.Parse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture) * f).ToArray();
                    }
                    // "C-4 : Level 2" splits into Grid "C-4" and Level "Level 2"; without the
                    // separator the whole text goes to Grid.
                    string gl = G(rf, "Grid Location"); int gi = gl.IndexOf(" : ", StringComparison.Ordinal);
                    t.Clashes.Add(new ClashRec
                    {
                        Name = G(rf, "Name"), Dist = NumUnit(G(rf, "Distance")),
                        Grid = gi >= 0 ? gl.Substring(0, gi).Trim() : gl.Trim(), Level = gi >= 0 ? gl.Substring(gi + 3).Trim() : "",
                        Pt = pt, Img = png.Success ? Path.Combine(dir, png.Groups[1].Value.Replace('/', '\\')) : "",
                        NwDate = G(rf, "Date Created"), Items = items,
                    });
                }
                // A test is added even when it has no clashes, so Merge can still close or mark
                // its absent records.
                tests.Add(t);
            }
            return tests;
        }

        /// <summary>Tolerance of the test in mm, as given in the report.</summary>
        public static double TolMm(ClashTest t)
        {
            double? x = NumUnit(t.Tolerance);
            // An unreadable tolerance counts as 0 mm; a sign is dropped.
            return x.HasValue ? Math.Abs(x.Value) : 0;
        }
        public static string KeyOf(string test, IEnumerable<ClashItem> items) { return test + "|" + PairKey(items); }
        /// <summary>
        /// Sorting the item keys ordinally gives A-B and B-A the same key; KeyOf adds the test
        /// name, so one pair in two tests makes two records.
        /// </summary>
        public static string PairKey(IEnumerable<ClashItem> items) { return string.Join("|", items.Select(x => x.K).OrderBy(x => x, StringComparer.Ordinal)); }
        /// <summary>
        /// Rounds are numbered per test; with none stored it returns 0, so the first Merge makes
        /// round 1.
        /// </summary>
        public static int LatestRound(ClashState st, string test) { return st.Rounds.Where(r => r.Test == test).Select(r => r.N).DefaultIfEmpty(0).Max(); }

        public static List<string> Check(ClashState st, ClashTest t)
        {
            // Returns warnings only and changes no state. It compares with the last stored round
            // of the test, so it belongs before Merge; after Merge that round is the new one and
            // matches itself.
            var issues = new List<string>();
            int total;
            // A Total of "1,234" becomes 1234; an empty Total fails TryParse and raises no
            // warning.
            if (int.TryParse(Regex.Replace(t.Total ?? "", @"[^\d]", ""), out total) && total != t.Clashes.Count)
                issues.Add("report says " + total + " clashes, " + t.Clashes.Count + " were read");
            if (t.Skipped > 0) issues.Add(t.Skipped + " clashes could not be read");
            var prev = st.Rounds.Where(r => r.Test == t.Test).ToList();
            if (prev.Count > 0)
            {
                var pr = prev[prev.Count - 1];
                if (!string.IsNullOrEmpty(pr.Type) && pr.Type != t.Type) issues.Add("test type changed: " + pr.Type + " -> " + t.Type);
                if (pr.TolMm.HasValue && Math.Abs(pr.TolMm.Value - TolMm(t)) > 1e-6) issues.Add("tolerance changed: " + pr.TolMm.Value + " -> " + TolMm(t) + " mm");
            }
            return issues;
        }

        /// <summary>
        /// cnt must not be null; its six counters are reset here. The round is stored before any
        /// record is touched. The returned list holds each key found in this report once, in report
        /// order.
        /// </summary>
        public static List<string> Merge(ClashState st, ClashTest t, string file, bool closeAbsent, out int round, Dictionary<string, int> cnt)
        {
            string test = t.Test;
            round = LatestRound(st, test) + 1;
            double tol = TolMm(t);
            st.Rounds.Add(new ClashRound { N = round, Test = test, File = file, Date = Now(), Count = t.Clashes.Count, Type = t.Type, TolMm = tol, Total = t.Total, Skipped = t.Skipped, ClosedAbsent = closeAbsent });
            foreach (var k in new[] { "new", "reopened", "still", "gone", "dup", "absent" }) cnt[k] = 0;

            var paired = new Dictionary<string, string>();
            // Indexes scan-test records by pair key; if two share a pair, the one enumerated later
            // wins.
            foreach (var kv in st.Records) if (kv.Value.Test == ScanTest) paired[PairKey(kv.Value.Items)] = kv.Key;
            var seen = new HashSet<string>();
            var found = new List<string>();
            foreach (var c in t.Clashes)
            {
                string key = KeyOf(test, c.Items);
                // A repeat within the same report keeps the first occurrence's data and only bumps
                // Dup on the record the first occurrence already stored.
                if (seen.Contains(key)) { cnt["dup"]++; st.Records[key].Dup++; continue; }
                seen.Add(key);
                ClashRec rec;
                if (!st.Records.TryGetValue(key, out rec))
                {
                    rec = new ClashRec { Key = key, Test = test, Status = "Open", First = round };
                    string old;
                    if (paired.TryGetValue(PairKey(c.Items), out old))
                    { // the review already has this clash from the OBNEVAN scan - take over its analysis
                        // The new report record takes over the scan record's history, and the scan
                        // record is removed, so the pair lives under one key only.
                        rec.Hist.AddRange(st.Records[old].Hist); rec.Hist.Add(Now() + " found by OBNEVAN scan first");
                        st.Records.Remove(old);
                    }
                    st.Records[key] = rec; cnt["new"]++;
                }
                else
                {
                    // Only done statuses reopen. Modified returns to Open, and every other status,
                    // Manual ones included, is kept.
                    if (IsDone(rec.Status)) { rec.Hist.Add(Now() + " Reopened (was " + rec.Status + ") - in report round " + round); rec.Status = "Reopened"; cnt["reopened"]++; }
                    else { if (rec.Status == "Modified") rec.Status = "Open"; cnt["still"]++; }
                    // Dup restarts at 1 each round that finds the record, so it counts only this
                    // report's copies.
                    rec.Dup = 1;
                }
                // Report data replaces the stored values every round, and PtInternal is cleared
                // because Pt now comes from the report.
                rec.Name = c.Name; rec.Dist = c.Dist; rec.Grid = c.Grid; rec.Level = c.Level; rec.Pt = c.Pt; rec.PtInternal = false;
                rec.Img = c.Img; rec.Items = c.Items; rec.Last = round; rec.NwDate = c.NwDate;
                rec.TType = t.Type; rec.TolMm = tol;
                rec.Absent = null; // present again - whatever happened, it is not "missing" any more
                found.Add(key);
            }
            foreach (var rec in st.Records.Values)
            {
                // Only open records of this test that were not in the report are handled; done and
                // manual records are left as they are.
                if (rec.Test != test || seen.Contains(rec.Key) || !IsOpen(rec.Status)) continue;
                // No verified export in this round: it may be missing, garbled or simply unread - that is NOT evidence the clash was fixed. Only a verified export can close it.
                if (closeAbsent)
                {
                    rec.Status = "Resolved (NW)";
                    rec.Hist.Add(Now() + " not in report round " + round + " -> Resolved (NW)"); cnt["gone"]++;
                }
                else
                {
                    // The status stays open, so the record still counts as open; Absent is cleared
                    // when a later round finds the clash again.
                    rec.Absent = round;
                    rec.Note = "missing from round " + round + " - not closed (report not confirmed)";
                    rec.Hist.Add(Now() + " " + rec.Note); cnt["absent"]++;
                }
            }
            return found;
        }

        /// <summary>how many OPEN clashes involve each element across the whole state - clusters
        /// of clashes on one element are one modelling problem, not N rules to review</summary>
        public static Dictionary<string, int> Hits(ClashState st)
        {
            var h = new Dictionary<string, int>();
            foreach (var r in st.Records.Values) if (IsOpen(r.Status))
                foreach (var it in r.Items) { int c; h.TryGetValue(it.K, out c); h[it.K] = c + 1; }
            return h;
        }
        public static int HitsOf(ClashRec r, Dictionary<string, int> hits)
        {
            int best = 0;
            // The record's score is its busiest item's count, or 0 if neither item is in hits.
            foreach (var it in r.Items) { int c; if (hits.TryGetValue(it.K, out c) && c > best) best = c; }
            return best;
        }

        public static List<ClashRec> Filter(ClashState st, string test, string status, string pair, string text, bool onlyNew)
        {
            var rows = new List<ClashRec>();
            string q = (text ?? "").Trim().ToLowerInvariant();
            foreach (var r in st.Records.Values)
            {
                // "All tests", "All" and "All pairs" switch a filter off; "Focus (open)" keeps any
                // open status.
                if (test != "All tests" && r.Test != test) continue;
                if (status == "Focus (open)") { if (!IsOpen(r.Status)) continue; }
                else if (status != "All" && r.Status != status) continue;
                if (pair != "All pairs" && r.Pair != pair) continue;
                if (onlyNew)
                {
                    int latest = LatestRound(st, r.Test);
                    // Keeps New (local) records and those first seen in their test's latest round.
                    // In round 1 every record would qualify, so round 1 shows only New (local).
                    if (r.Status != "New (local)" && (r.First != latest || latest <= 1)) continue;
                }
                // A case-insensitive substring search over name, grid, level, note and each item's
                // id, category, name and discipline.
                if (q.Length > 0 && !(r.Name + " " + r.Grid + " " + r.Level + " " + r.Note + " " + string.Join(" ", r.Items.Select(x => x.Id + " " + x.Cat + " " + x.Name + " " + x.Disc))).ToLowerInvariant().Contains(q)) continue;
                rows.Add(r);
            }
            return rows;
        }
    }
}
