/*
 * Places tags for pipes, mechanical equipment and pipe accessories in the active view, then
 * reports what it did. Run takes elements from the selection or the whole view and splits pipes
 * into horizontal runs and vertical risers. Risers are grouped into stacks with one tag per
 * diameter key, and each chosen element becomes a TagJob whose Payload is an Item. Tags are then
 * deleted, created or reused, measured with the leader to the right and then to the left, laid out
 * by AutoTagEngine, and written back as head, end and elbow positions. Every Say line collects in
 * the shared report list, which WriteReport saves and AskSave offers to open; the doc and view
 * fields must be set before Run, GeomJob or SystemText are called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    /// <summary>
    /// Tags pipes, mechanical equipment and pipe accessories in the active view.
    ///
    /// Vertical pipes are grouped into riser stacks, with one tag per
    /// diameter. Tags are placed, measured with a leader to either side,
    /// laid out by the engine and then moved once. A tag Revit has moved
    /// afterwards is put back once, counted and reported.
    /// </summary>
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    public partial class AutoTagCommand : IExternalCommand
    {
        private const string Title = "OBNEVAN Auto Tag";
        /// <summary>
        /// Lengths in feet times MM give mm, and mm divided by MM give feet, as in RiserTolMm / MM
        /// in Run.
        /// </summary>
        private const double MM = 304.8;     // 1 ft in mm
        /// <summary>
        /// Compared with the Z part of a unit direction, so 0.90 means steeper than about 64
        /// degrees from horizontal (asin 0.9).
        /// </summary>
        private const double VertZ = 0.90;   // |direction.Z| above which a pipe is vertical

        /// <summary>
        /// Read by GeomJob for view bounding boxes and by SystemText for type lookups, so both must
        /// be set before Run.
        /// </summary>
        private Document doc;
        private View view;
        /// <summary>
        /// Shared log for one command: Say appends lines and WriteReport joins them with newlines
        /// into the report file.
        /// </summary>
        private readonly List<string> report = new List<string>();

        /// <summary>One element and the tag that marks it.</summary>
        private class Item
        {
            public Element El;
            /// <summary>
            /// Null until an existing tag is reused or a new one is created; if Create fails the
            /// job is dropped rather than kept with a null tag.
            /// </summary>
            public IndependentTag Tag;
            /// <summary>
            /// First tagged reference, read back after the leader is switched on; SetLeaderEnd and
            /// SetLeaderElbow need it, so without it the leader is left alone.
            /// </summary>
            public Reference Ref;
            /// <summary>
            /// Tag type used to create a new tag; it stays null when an existing tag is only
            /// re-arranged.
            /// </summary>
            public FamilySymbol Sym;
            /// <summary>
            /// True when the tag was already in the view; Run counts these jobs as Reused and the
            /// rest as New.
            /// </summary>
            public bool Existing;
            /// <summary>Elevation of the tag head, as measured after placement.</summary>
            public double Hz;
        }

        /// <summary>What one run placed and measured.</summary>
        private class Summary
        {
            /// <summary>
            /// Jobs whose Done flag is set after layout.
            /// </summary>
            public int Placed;
            public int New;
            public int Reused;
            public int Deleted;
            public int Aside;
            public int InColumn;
            public int Columns;
            public int Forced;
            public int Crossings;
            /// <summary>
            /// Tags that were still off their laid-out head by more than 0.05 mm of paper after one
            /// retry.
            /// </summary>
            public int Drift;
            public int TextOver;
            public int LeaderOverText;
            public int Touching;
            /// <summary>
            /// Leader lengths in paper mm, taken as the X plus Y distance between head and anchor.
            /// </summary>
            public double AvgPaper, MaxPaper;
            /// <summary>
            /// Count of placed tags per job Kind, such as 'H-pipe' or 'V-pipe'.
            /// </summary>
            public Dictionary<string, int> ByKind = new Dictionary<string, int>();
            /// <summary>
            /// Only the first six are shown in the dialogue.
            /// </summary>
            public List<string> Warnings = new List<string>();
        }

        private void Say(string s)
        {
            // A null line is stored as empty text, so the joined report never contains null.
            report.Add(s ?? "");
        }

        private static string F0(double v)
        {
            // The invariant culture keeps a dot as the decimal sign whatever the Windows locale;
            // F1(12.36) gives '12.4'.
            return v.ToString("0", CultureInfo.InvariantCulture);
        }
        private static string F1(double v)
        {
            return v.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // ElementId.Value replaced IntegerValue in newer Revit releases, so both are read by name.
        private static long Id(ElementId id)
        {
            // The property is looked up on each call; when Value is absent the IntegerValue result
            // is widened to long.
            var a = typeof(ElementId).GetProperty("Value");
            if (a != null) return Convert.ToInt64(a.GetValue(id));
            return Convert.ToInt64(typeof(ElementId).GetProperty("IntegerValue").GetValue(id));
        }

        // ---- element classification -----------------------------------------

        private static readonly long CAT_PIPE, CAT_FLEX, CAT_EQUIP, CAT_ACC;

        private static long CatOf(Element e)
        {
            // An element with no category, or one whose category throws, gets 0.
            try { return e.Category != null ? Id(e.Category.Id) : 0L; }
            catch { return 0L; }
        }

        private static bool IsPipe(Element e)
        {
            // Rigid and flexible pipes are both handled as pipes.
            long c = CatOf(e);
            return c == CAT_PIPE || c == CAT_FLEX;
        }
        private static bool IsEquip(Element e)
        {
            return CatOf(e) == CAT_EQUIP;
        }
        private static bool IsAcc(Element e)
        {
            return CatOf(e) == CAT_ACC;
        }
        private static bool Taggable(Element e)
        {
            // Decides which existing tags may be deleted or re-arranged; a null element is never
            // taggable.
            return e != null && (IsPipe(e) || IsEquip(e) || IsAcc(e));
        }

        // ---- types -----------------------------------------------------------

        internal static string SymKey(FamilySymbol s)
        {
            // Family and type name joined with ' : '; this is both the report text and the key
            // Symbols uses to drop duplicates.
            return s.FamilyName + " : " + s.Name;
        }

        /// <summary>
        /// Tag types of the given categories, one per family and type name,
        /// sorted by that name.
        /// </summary>
        private static List<FamilySymbol> Symbols(Document d, params BuiltInCategory[] cats)
        {
            var all = new List<FamilySymbol>();
            foreach (var c in cats)
            {
                // A category that throws in the collector is skipped, so symbols of the other
                // categories are still returned.
                try
                {
                    all.AddRange(new FilteredElementCollector(d)
                        .OfClass(typeof(FamilySymbol))
                        .OfCategory(c)
                        .Cast<FamilySymbol>());
                }
                catch { }
            }
            // GroupBy keeps the first symbol found for each key, so a symbol collected under two
            // of the given categories appears once.
            return all.GroupBy(SymKey).Select(g => g.First()).OrderBy(SymKey).ToList();
        }

        // ---- the dialogue ----------------------------------------------------

        private bool AskSave(Summary s, string rpt)
        {
            // Loops so that opening the report returns to the same dialogue; only Save, Cancel or
            // closing the dialogue leave the loop.
            while (true)
            {
                var body = new StringBuilder();
                body.AppendLine("View: " + view.Name);
                body.AppendLine("Tags placed: " + s.Placed + "   (" + s.New + " new, " + s.Reused +
                                " re-arranged" + (s.Deleted > 0 ? ", " + s.Deleted + " old deleted" : "") + ")");
                // Kinds in ordinal-free alphabetical order by key, e.g. 'H-pipe 12,  V-pipe 3'.
                body.AppendLine("   " + string.Join(",  ", s.ByKind.OrderBy(k => k.Key).Select(k => k.Key + " " + k.Value)));
                body.AppendLine("In columns: " + s.InColumn + " (" + s.Columns + " columns)   beside element: " +
                                s.Aside + "   long leader: " + s.Forced);
                body.AppendLine("Clashes: text on text " + s.TextOver + ",  leader over text " + s.LeaderOverText);
                body.AppendLine("Leaders on paper: average " + F0(s.AvgPaper) + " mm, longest " + F0(s.MaxPaper) +
                                " mm,  " + s.Crossings + " leader crossing(s)");
                foreach (string w in s.Warnings.Take(6)) body.AppendLine("! " + w);

                var td = new TaskDialog(Title);
                td.MainInstruction = "Tags placed - keep them?";
                td.MainContent = body.ToString();
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Save", "Keep the tags in the model");
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel", "Undo everything");
                // The report link appears only when WriteReport produced a path; it returns empty
                // text when writing failed.
                if (rpt.Length > 0) td.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Open the full report");
                td.CommonButtons = TaskDialogCommonButtons.None;
                // Closing with Escape gives a result other than CommandLink1, which counts as not
                // keeping the tags.
                td.AllowCancellation = true;

                var r = td.Show();
                if (r == TaskDialogResult.CommandLink3)
                {
                    // The path is quoted so spaces in folder names stay one argument; if Notepad
                    // cannot start, the dialogue is simply shown again.
                    try { Process.Start("notepad.exe", "\"" + rpt + "\""); } catch { }
                    continue;
                }
                // True only for the Save link.
                return r == TaskDialogResult.CommandLink1;
            }
        }

        /// <summary>
        /// Writes the report to a txt file. If path is empty,
        /// creates a timestamped file in %APPDATA%\VelreRel\AutoTag\ and
        /// returns that path.
        /// </summary>
        private string WriteReport(string path = null)
        {
            // Any failure while creating the folder or writing yields an empty string, which
            // AskSave reads as no report.
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel", "AutoTag");
                    Directory.CreateDirectory(dir);
                    // Named by local time to the second, so two runs in the same second write one
                    // file and the later overwrites the earlier.
                    path = Path.Combine(dir, "AutoTag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                }
                // UTF8Encoding(true) writes a byte order mark ahead of the text.
                File.WriteAllText(path, string.Join(Environment.NewLine, report), new UTF8Encoding(true));
                return path;
            }
            catch { return ""; }
        }

        // ---- geometry of one element ----------------------------------------

        private static bool PipeDir(Element p, out XYZ a, out XYZ b, out XYZ d)
        {
            // All outputs are cleared first, so a false result never leaves values from an earlier
            // call.
            a = b = d = null;
            try
            {
                var c = p.Location as LocationCurve;
                // Only curve-based elements qualify; point-located elements return false.
                if (c == null || c.Curve == null) return false;
                a = c.Curve.GetEndPoint(0);
                b = c.Curve.GetEndPoint(1);
                var v = b - a;
                // A curve shorter than 1e-9 ft cannot give a direction, so it is rejected instead
                // of normalised.
                if (v.GetLength() < 1e-9) return false;
                d = v.Normalize();
                return true;
            }
            catch { return false; }
        }

        /// <summary>Diameter in mm, rounded to 0.1, for grouping a stack of risers.</summary>
        private static string DiameterKey(Element p)
        {
            try
            {
                var ff = p.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (ff != null && ff.HasValue && ff.StorageType == StorageType.Double)
                    return F1(ff.AsDouble() * MM);
            }
            catch { }
            try
            {
                // Falls back to the calculated size text; an element with neither value gets '?',
                // so all such risers in one stack share one tag.
                var s = p.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE);
                if (s != null && s.HasValue) return s.AsString() ?? "?";
            }
            catch { }
            return "?";
        }

        /// <summary>
        /// The text that says what an element carries: its element type
        /// name plus its system parameters, in lower case.
        /// </summary>
        private string SystemText(Element p)
        {
            var parts = new List<string>();
            try
            {
                // The type element's name goes first; a failed lookup only drops that part.
                Element t = doc.GetElement(p.GetTypeId());
                if (t != null) parts.Add(t.Name);
            }
            catch { }
            BuiltInParameter[] ids =
            {
                BuiltInParameter.RBS_SYSTEM_NAME_PARAM,
                BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,
                BuiltInParameter.ELEM_TYPE_PARAM
            };
            foreach (var id in ids)
            {
                try
                {
                    var par = p.get_Parameter(id);
                    if (par == null || !par.HasValue) continue;
                    // Both forms are added because an element-id parameter such as the system type
                    // or element type has no string value but does have a readable display value.
                    parts.Add(par.AsString() ?? "");
                    parts.Add(par.AsValueString() ?? "");
                }
                catch { }
            }
            // Empty parts are dropped and the whole is lower-cased, matching the lower-cased drain
            // words Run passes in, so a plain Contains is enough.
            return string.Join(" ", parts.Where(x => x.Length > 0)).ToLowerInvariant();
        }

        private bool IsDrain(Element p, XYZ d, string[] words, out string why)
        {
            // d is a unit vector, so dz is the sine of the slope; dz 0.01 gives why 'slope 1.0%',
            // while dz at or below 0.002 counts as level and only the text test applies.
            double dz = Math.Abs(d.Z);
            // A sloped pipe counts as drainage; otherwise its system text is searched for the drain words.
            if (dz > 0.002 && dz < VertZ) { why = "slope " + F1(dz * 100) + "%"; return true; }
            string t = SystemText(p);
            foreach (string w in words)
                if (t.Contains(w)) { why = "name '" + w + "'"; return true; }
            why = "";
            return false;
        }

        // ---- jobs ------------------------------------------------------------

        private TagJob GeomJob(Element el, string[] drainWords)
        {
            if (IsPipe(el))
            {
                XYZ a, b, d;
                if (!PipeDir(el, out a, out b, out d)) return null;
                // A riser becomes a single point at its start, so A, B and Anchor coincide; Run
                // may then replace all three with the stack position.
                if (Math.Abs(d.Z) >= VertZ)
                    return new TagJob { Kind = "V-pipe", A = new V2(a.X, a.Y), B = new V2(a.X, a.Y), Anchor = new V2(a.X, a.Y) };
                string why;
                bool drn = IsDrain(el, d, drainWords, out why);
                // Horizontal jobs span the whole pipe in plan with the anchor at the XY midpoint;
                // Ends and Why are set from the drainage test.
                return new TagJob
                {
                    Kind = drn ? "H-drain" : "H-pipe",
                    A = new V2(a.X, a.Y), B = new V2(b.X, b.Y),
                    Anchor = new V2((a.X + b.X) * 0.5, (a.Y + b.Y) * 0.5),
                    Ends = drn, Why = why
                };
            }
            if (IsEquip(el) || IsAcc(el))
            {
                string kind = IsEquip(el) ? "equipment" : "accessory";
                XYZ loc = null;
                try { loc = (el.Location as LocationPoint)?.Point; } catch { }
                BoundingBoxXYZ bb = el.get_BoundingBox(view);
                V2 c; double r = 0;
                // Accessories with an insertion point anchor there with R 0; otherwise the view
                // bounding box centre is used, with R half the Geo.Hypot of its width and depth.
                if (kind == "accessory" && loc != null) c = new V2(loc.X, loc.Y);
                else if (bb != null)
                {
                    c = new V2((bb.Min.X + bb.Max.X) * 0.5, (bb.Min.Y + bb.Max.Y) * 0.5);
                    r = 0.5 * Geo.Hypot(bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
                }
                else if (loc != null) c = new V2(loc.X, loc.Y);
                else return null;
                return new TagJob { Kind = kind, A = c, B = c, Anchor = c, R = r };
            }
            // Any other category gives null, which every caller skips.
            return null;
        }

        // ---- run -------------------------------------------------------------

        /// <summary>Places the tags for one settings block on the current view.</summary>
        private Summary Run(AutoTagSettings s, List<Element> picked,
            FamilySymbol symH, FamilySymbol symV, FamilySymbol symE, FamilySymbol symA)
        {
            var sum = new Summary();

            // At 1:100, vs is 100 and pmm is 100 / 304.8, about 0.328 ft, the model length of 1 mm
            // of paper; a scale below 1 is treated as 1.
            double vs = Math.Max(1, view.Scale);             // model mm per 1 mm of paper
            double pmm = vs / MM;                            // ft per 1 mm of paper
            // Settings are in model mm and are converted to feet here, e.g. RiserTolMm 50 gives
            // about 0.164 ft.
            double riserTol = s.RiserTolMm / MM;
            double minL = s.MinLenMm / MM;
            // Words may be separated by commas or semicolons: 'Drain; waste,' gives 'drain' and
            // 'waste', with empty pieces dropped.
            string[] drainWords = s.DrainWords.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0)
                                              .ToArray();
            const string BAR = "OBNEVAN AUTO TAG   ";

            Say(BAR + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            Say("View: " + view.Name + "   scale 1:" + F0(vs));
            Say("Layout '" + s.Layout + "'   leader end '" + (s.FreeEnd ? "free" : "attached") +
                "'   existing tags '" + s.Existing + "'");
            Say("Max leader " + F0(s.MaxLeadMm) + " mm (preference)   row gap " + F1(s.RowGapMm) +
                " mm   column gap " + F1(s.ColGapMm) + " mm   rows/column " + s.RowsPerCol);
            Say(new string('-', 62));
            Say("horizontal pipes : " + (symH != null ? SymKey(symH) : "(skipped)"));
            Say("vertical pipes   : " + (symV != null ? SymKey(symV) : "(skipped)"));
            Say("equipment        : " + (symE != null ? SymKey(symE) : "(skipped)"));
            Say("accessories      : " + (symA != null ? SymKey(symA) : "(skipped)"));
            Say(new string('-', 62));

            // ---- gather -----------------------------------------------------
            List<Element> src;
            // A selection is used as given, so elements of other categories are simply left out by
            // the filters that follow.
            if (picked.Count > 0)
            {
                src = picked;
                Say("Source: the " + picked.Count + " selected element(s)");
            }
            else
            {
                var cats = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves,
                    BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_PipeAccessory
                };
                src = new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .WherePasses(new ElementMulticategoryFilter(cats)).ToElements().ToList();
                Say("Source: everything visible in the active view");
            }
            var pipes = src.Where(IsPipe).ToList();
            var equips = src.Where(IsEquip).ToList();
            var access = src.Where(IsAcc).ToList();
            // Tags already in the view, by the element they tag.
            var tagOf = new Dictionary<long, IndependentTag>();
            var tagElem = new Dictionary<long, Element>();
            var existing = new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag)).Cast<IndependentTag>().ToList();
            // A tag may tag several elements; each element keeps only the first tag found, and ids
            // not above zero are ignored.
            foreach (var t in existing)
            {
                ICollection<ElementId> ids = null;
                try { ids = t.GetTaggedLocalElementIds(); } catch { }
                if (ids == null) continue;
                foreach (var id in ids)
                {
                    long key = Id(id);
                    if (key > 0 && !tagOf.ContainsKey(key))
                    {
                        tagOf[key] = t;
                        // The tagged element is kept too, so later steps can check its category
                        // without looking it up again.
                        tagElem[key] = doc.GetElement(id);
                    }
                }
            }

            // ---- split pipes into risers / real / too-short ------------------
            var real = new List<Element>();
            var risers = new List<Tuple<Element, XYZ>>();
            int shortSkip = 0;
            // Pipes that PipeDir rejects are dropped entirely, neither tagged nor counted.
            foreach (var p in pipes)
            {
                XYZ a, b, d;
                if (!PipeDir(p, out a, out b, out d)) continue;
                // Risers keep their start point for stacking; horizontal pipes shorter than minL
                // in plan are only counted, so they are neither tagged nor obstacles.
                if (Math.Abs(d.Z) >= VertZ) risers.Add(Tuple.Create(p, a));
                else if (Geo.Hypot(b.X - a.X, b.Y - a.Y) < minL) shortSkip++;
                else real.Add(p);
            }
            // group risers by position within riserTol, then diameter
            var stacks = new List<Tuple<V2, Dictionary<string, Element>>>();
            foreach (var r in risers)
            {
                var xy = new V2(r.Item2.X, r.Item2.Y);
                // A riser joins the first stack whose seed lies within riserTol, and the seed
                // never moves; with a tolerance of 50 mm, two risers 40 mm on either side of a
                // seed share a stack though 80 mm apart.
                var st = stacks.FirstOrDefault(q => Geo.Hypot(q.Item1.X - xy.X, q.Item1.Y - xy.Y) <= riserTol);
                if (st == null) { st = Tuple.Create(xy, new Dictionary<string, Element>()); stacks.Add(st); }
                string key = DiameterKey(r.Item1);
                Element prev;
                // One riser per diameter key per stack: on a repeated key the longer curve wins,
                // and if the cast throws the earlier riser is kept.
                if (!st.Item2.TryGetValue(key, out prev)) st.Item2[key] = r.Item1;
                else
                {
                    try
                    {
                        if (((LocationCurve)r.Item1.Location).Curve.Length >
                            ((LocationCurve)prev.Location).Curve.Length)
                            st.Item2[key] = r.Item1;
                    }
                    catch { }
                }
            }
            // Each stack gives one tag per distinct key, so risers.Count minus this is the number
            // of duplicate risers.
            int stackTags = stacks.Sum(q => q.Item2.Count);
            Say("Pipes: " + real.Count + " horizontal, " + shortSkip + " shorter than " +
                F0(s.MinLenMm) + " mm skipped");
            Say("       " + risers.Count + " vertical -> " + stacks.Count + " riser stack(s) -> " +
                stackTags + " riser tag(s) (" + (risers.Count - stackTags) + " duplicate vertical pipe(s) skipped)");
            Say("Mechanical equipment: " + equips.Count + "   valves / pipe accessories: " + access.Count);
            Say("Already in this view: " + existing.Count + " tag(s) on " + tagOf.Count + " element(s)");

            // ---- build jobs ---------------------------------------------------
            var symOf = new Dictionary<string, FamilySymbol>
            {
                { "H-pipe", symH }, { "H-drain", symH }, { "V-pipe", symV },
                { "equipment", symE }, { "accessory", symA }
            };
            var jobs = new List<TagJob>();
            var inJob = new HashSet<long>();
            var toDelete = new List<ElementId>();

            // Adds at most one job per element; ring is the riser's index in its stack, and
            // anchor, when given, replaces the element's own position.
            Action<Element, int, V2?> add = (el, ring, anchor) =>
            {
                long key = Id(el.Id);
                if (inJob.Contains(key)) return;
                var j = GeomJob(el, drainWords);
                if (j == null) return;
                j.Ring = ring;
                // Every point of a riser job moves to the stack seed, so all diameters of one
                // stack share an anchor.
                if (anchor.HasValue) j.A = j.B = j.Anchor = anchor.Value;
                var it = new Item { El = el };
                IndependentTag old;
                tagOf.TryGetValue(key, out old);
                // With 'skip' an already tagged element is left out and not marked in inJob.
                if (old != null && s.Existing == "skip") return;
                if (old != null && s.Existing == "relayout")
                {
                    it.Tag = old; it.Existing = true;
                }
                else
                {
                    // Every other mode, 'delete' included, queues the old tag for deletion and
                    // builds a new one.
                    if (old != null) toDelete.Add(old.Id);
                    FamilySymbol sym = symOf[j.Kind];
                    // The old tag is queued before this check, so it is queued even when the
                    // kind's tag type is null and no new tag follows.
                    if (sym == null) return;
                    it.Sym = sym;
                }
                j.Payload = it;
                jobs.Add(j);
                inJob.Add(key);
            };

            // plain pipes: 0; risers: index; equipment / accessories: 0
            foreach (var p in real) add(p, 0, null);
            foreach (var st in stacks)
            {
                int n = 0;
                // Keys are ordered ordinally, so ring numbers follow text order, e.g. '100.0' gets
                // ring 0 and '50.0' ring 1.
                foreach (var kv in st.Item2.OrderBy(k => k.Key, StringComparer.Ordinal))
                    add(kv.Value, n++, st.Item1);
            }
            foreach (var e in equips) add(e, 0, null);
            foreach (var a in access) add(a, 0, null);

            // "delete" also removes the remaining tags of taggable elements in the view (with a
            // selection, of the selected ones only).
            if (s.Existing == "delete")
                foreach (var kv in tagOf.OrderBy(k => k.Key))
                {
                    Element e;
                    // Tags of elements that got a job were already queued by add, and the Contains
                    // check keeps each tag id in the list once.
                    if (tagElem.TryGetValue(kv.Key, out e) && Taggable(e) && (picked.Count == 0 || picked.Any(p => Id(p.Id) == kv.Key)) && !toDelete.Contains(kv.Value.Id))
                        toDelete.Add(kv.Value.Id);
                }

            // "relayout" also re-arranges the existing tags of elements not yet
            // in a job, without recreating them. With a selection only the
            // selection is touched.
            if (s.Existing == "relayout" && picked.Count == 0)
                foreach (var kv in tagOf.OrderBy(k => k.Key))
                {
                    if (inJob.Contains(kv.Key)) continue;
                    Element e;
                    if (!tagElem.TryGetValue(kv.Key, out e) || !Taggable(e)) continue;
                    TagJob j = GeomJob(e, drainWords);
                    if (j == null) continue;
                    // These jobs keep Ring 0, their own geometry and no tag type, since the tag is
                    // only moved.
                    j.Payload = new Item { El = e, Tag = kv.Value, Existing = true };
                    jobs.Add(j);
                    inJob.Add(kv.Key);
                }

            sum.Reused = jobs.Count(j => ((Item)j.Payload).Existing);
            sum.New = jobs.Count - sum.Reused;
            Say("   " + sum.New + " new tag(s) to create, " + sum.Reused + " existing tag(s) re-arranged");
            if (toDelete.Count > 0) Say("   " + toDelete.Count + " existing tag(s) will be deleted and replaced");
            // Returning null here means nothing was deleted, created or moved, since all model
            // changes come later.
            if (jobs.Count == 0)
            {
                Say("[stop] nothing left to tag - every element is already tagged and 'skip' is chosen, or its tag type is set to skip");
                return null;
            }

            // Longest first, then top to bottom, left to right.
            jobs = jobs.OrderBy(j => -j.Length).ThenBy(j => -j.Anchor.Y).ThenBy(j => j.Anchor.X).ToList();
            int ends = jobs.Count(j => j.Ends);
            Say(new string('-', 62));
            Say("Tags to place: " + jobs.Count);
            // Up to eight drainage pipes are listed with the reason IsDrain gave.
            foreach (var j in jobs.Where(j => j.Ends).Take(8))
                Say("   drainage: pipe " + ((Item)j.Payload).El.Id + " - detected by " + j.Why);
            if (ends > 8) Say("   ... and " + (ends - 8) + " more drainage pipe(s)");

            // ---- placement --------------------------------------------------------
            var opt = new AutoTagOptions
            {
                Layout = s.Layout,
                PaperMm = pmm,
                LeadMm = s.LeadMm,
                GapMm = s.GapMm,
                ColGapMm = s.ColGapMm,
                RowGapMm = s.RowGapMm,
                ClusterMm = s.ClusterMm,
                MaxLeadMm = s.MaxLeadMm,
                RowsPerCol = Math.Max(2, s.RowsPerCol),
                GroupByKind = !s.MixKinds,
                TagAlignPass = s.AlignPass
            };
            // GAP is half the paper gap in feet, added around obstacles and measured tag boxes
            // alike; GapMm 2 at 1:100 gives about 0.328 ft. RowsPerCol above is raised to at least
            // 2.
            double GAP = pmm * s.GapMm * 0.5;
            var obs = new List<Obs>();
            // Only long enough horizontal pipes and equipment boxes become obstacles; risers and
            // accessories do not.
            foreach (var p in real)
            {
                XYZ a, b, d;
                if (PipeDir(p, out a, out b, out d))
                    obs.Add(new Obs(Geo.SegRect(new V2(a.X, a.Y), new V2(b.X, b.Y), GAP)));
            }
            foreach (var e in equips)
            {
                var bb = e.get_BoundingBox(view);
                // The equipment's plan box corners, counter-clockwise from the lower left, with no
                // gap added.
                if (bb != null)
                    obs.Add(new Obs(new[] { new V2(bb.Min.X, bb.Min.Y), new V2(bb.Max.X, bb.Min.Y),
                                            new V2(bb.Max.X, bb.Max.Y), new V2(bb.Min.X, bb.Max.Y) }));
            }
            var eng = new AutoTagEngine(opt, obs);

            // Activate the tag types once, then regenerate so the selected
            // family types are loaded and valid before Create.
            foreach (var sym in new[] { symH, symV, symE, symA })
                if (sym != null && !sym.IsActive) sym.Activate();
            doc.Regenerate();

            // Re-arrange: the old tags go, the new ones take their place.
            foreach (var did in toDelete)
            {
                // Each deletion is tried on its own; a failure is skipped and only successes count
                // as Deleted.
                try { doc.Delete(did); sum.Deleted++; }
                catch { }
            }
            // Regeneration after deleting happens only when something was queued.
            if (toDelete.Count > 0) doc.Regenerate();
            double planeZ = 0;
            // Tags are created at the view level's elevation, or at 0 when the view has no level
            // or reading it throws.
            try { if (view.GenLevel != null) planeZ = view.GenLevel.ProjectElevation; }
            catch { }
            var ready = new List<TagJob>();
            foreach (var j in jobs)
            {
                var it = (Item)j.Payload;
                // A reused tag loses its leader here so it goes through the same leader,
                // orientation and measuring steps as a new tag.
                if (it.Tag != null)
                {
                    try { it.Tag.HasLeader = false; } catch { }
                    ready.Add(j);
                    continue;
                }
                try
                {
                    // Each new tag starts without a leader, horizontal, at the job anchor on
                    // planeZ.
                    it.Tag = IndependentTag.Create(doc, it.Sym.Id, view.Id,
                        new Reference(it.El), false, TagOrientation.Horizontal,
                        new XYZ(j.Anchor.X, j.Anchor.Y, planeZ));
                }
                catch (Exception ex)
                {
                    // Only the first line of the exception message is logged, and the job is left
                    // out of ready.
                    Say("[skip] " + j.Kind + " id " + it.El.Id + " - " + ex.Message.Split('\n')[0]);
                    continue;
                }
                if (it.Tag == null)
                {
                    Say("[skip] " + j.Kind + " id " + it.El.Id + " - Create returned nothing");
                    continue;
                }
                ready.Add(j);
            }

            // Every tag is set horizontal, then gets a leader with a free end
            // and its tagged reference, so it can be measured below.
            doc.Regenerate();
            foreach (var j in ready)
                try { ((Item)j.Payload).Tag.TagOrientation = TagOrientation.Horizontal; } catch { }
            doc.Regenerate();
            foreach (var j in ready)
            {
                var it = (Item)j.Payload;
                try { it.Tag.HasLeader = true; } catch { }
                // A free end lets SetLeaderEnd below place the leader end away from the tagged
                // element.
                try { it.Tag.LeaderEndCondition = LeaderEndCondition.Free; } catch { }
                try
                {
                    var rr = it.Tag.GetTaggedReferences();
                    // Only the first reference is kept; a tag without one is still measured and
                    // moved, but its leader is never set.
                    if (rr != null && rr.Count > 0) it.Ref = rr[0];
                }
                catch { }
            }
            doc.Regenerate();

            // ---- measure: real bounding boxes at both leader ends ----------
            int noBox = 0;
            double pmin = pmm * 0.8;        // a smaller box is not a rendered tag
            Func<IndependentTag, XYZ, double[]> tagBox = (tag, hp) =>
            {
                BoundingBoxXYZ bb = tag.get_BoundingBox(view);
                // A box narrower or shorter than 0.8 mm of paper counts as missing.
                if (bb == null || bb.Max.X - bb.Min.X < pmin || bb.Max.Y - bb.Min.Y < pmin) return null;
                // Stored relative to the head and grown by GAP as left, bottom, right, top: head
                // (10, 5), box 9..11 by 4.8..5.2 and GAP 0.1 give -1.1, -0.3, 1.1, 0.3.
                return new[] { bb.Min.X - hp.X - GAP, bb.Min.Y - hp.Y - GAP,
                               bb.Max.X - hp.X + GAP, bb.Max.Y - hp.Y + GAP };
            };

            // Where each end puts the text is genuinely different, so it is measured, not guessed.
            double off = pmm * 1.2;
            // Side 1 puts the leader end 0.4 mm of paper right of the head and the elbow 0.2 mm;
            // side -1 mirrors both, and each pass regenerates once for all tags before their boxes
            // are read.
            foreach (double side in new double[] { 1, -1 })
            {
                foreach (var j in ready)
                {
                    var it = (Item)j.Payload;
                    if (it.Ref == null) continue;
                    try
                    {
                        var hd = it.Tag.TagHeadPosition;
                        it.Tag.SetLeaderEnd(it.Ref, hd + XYZ.BasisX * (side * 0.4 * pmm));
                        it.Tag.SetLeaderElbow(it.Ref, hd + XYZ.BasisX * (side * 0.2 * pmm));
                    }
                    catch { }
                }
                doc.Regenerate();
                foreach (var j in ready)
                {
                    var it = (Item)j.Payload;
                    var hd = it.Tag.TagHeadPosition;
                    // Hz keeps the head elevation so later moves leave the tag on its own plane.
                    it.Hz = hd.Z;
                    var bx = tagBox(it.Tag, hd);
                    if (side > 0) j.BoxRight = bx; else j.BoxLeft = bx;
                }
            }
            foreach (var j in ready)
            {
                // A tag with no box on either side gets a 26 by 9 mm paper box centred on the
                // head, plus GAP, for both sides.
                if (j.BoxRight == null && j.BoxLeft == null)
                {
                    noBox++;
                    double hw = pmm * 13, hh = pmm * 4.5;
                    j.BoxLeft = new[] { -hw - GAP, -hh - GAP, hw + GAP, hh + GAP };
                    j.BoxRight = j.BoxLeft;
                }
                // A missing side copies the other; the Rel values then take the union of both
                // boxes, so the text fits whichever way the leader points.
                j.BoxRight = j.BoxRight ?? j.BoxLeft;
                j.BoxLeft = j.BoxLeft ?? j.BoxRight;
                j.RelL = Math.Min(j.BoxRight[0], j.BoxLeft[0]);
                j.RelB = Math.Min(j.BoxRight[1], j.BoxLeft[1]);
                j.RelR = Math.Max(j.BoxRight[2], j.BoxLeft[2]);
                j.RelT = Math.Max(j.BoxRight[3], j.BoxLeft[3]);
            }
            if (ready.Count > 0)
            {
                Say("   measured tag box (leader on): " + F1(ready.Average(j => j.W - 2 * GAP) / pmm) + " x " +
                    F1(ready.Average(j => j.H - 2 * GAP) / pmm) + " mm on paper (average of " + ready.Count + ")");
                // The shift adds the left and bottom differences between the two measurements and
                // is only reported.
                double worstShift = ready.Max(j => Math.Abs(j.BoxRight[0] - j.BoxLeft[0]) +
                                                      Math.Abs(j.BoxRight[1] - j.BoxLeft[1]));
                Say("   text shift between a right and a left leader: up to " + F1(worstShift / pmm) + " mm");
            }
            if (noBox > 0) Say("   [warn] " + noBox + " tag(s) reported no bounding box - 26 x 9 mm assumed");

            // ---- what is already in the view is a hard obstacle ----------------
            var newIds = new HashSet<long>(ready.Select(j => Id(((Item)j.Payload).Tag.Id)));
            foreach (var t in existing)
            {
                // Tags deleted earlier are no longer valid objects and are skipped.
                if (!t.IsValidObject || newIds.Contains(Id(t.Id))) continue;
                BoundingBoxXYZ bb = t.get_BoundingBox(view);
                if (bb == null) continue;
                // Fixed text gets the same GAP margin as the measured boxes of this run's tags.
                eng.AddFixedText(new[] { new V2(bb.Min.X - GAP, bb.Min.Y - GAP), new V2(bb.Max.X + GAP, bb.Min.Y - GAP),
                                         new V2(bb.Max.X + GAP, bb.Max.Y + GAP), new V2(bb.Min.X - GAP, bb.Max.Y + GAP) });
            }

            // After this call the jobs' Done, Head, End and Elbow are read back, and the engine's
            // counters feed the report.
            eng.Run(ready);

            if (s.Layout != "columns")
                Say("   " + eng.Aside + " tag(s) sit beside their own element");
            if (s.Layout != "local")
                Say("   " + eng.InColumn + " tag(s) stacked in " + eng.Columns + " column(s)");
            if (eng.Forced > 0) Say("   " + eng.Forced + " tag(s) needed a long leader to find room");
            if (s.AlignPass) Say("   Tag Align pass: " + eng.Realigned + " of " + eng.Columns + " column(s) re-ordered to untangle their leaders");
            foreach (var j in eng.Tight)
                Say("[tight] " + j.Kind + " id " + ((Item)j.Payload).El.Id + " - no clear spot anywhere");

            // ---- apply ---------------------------------------------------------
            foreach (var j in ready)
            {
                // Jobs the engine did not place keep the head and leader left by the last
                // measuring pass, with the leader to the left.
                if (!j.Done) continue;
                var it = (Item)j.Payload;
                var tag = it.Tag;
                try
                {
                    // Only X and Y come from the layout; Z stays at the measured head elevation.
                    tag.TagHeadPosition = new XYZ(j.Head.X, j.Head.Y, it.Hz);
                    if (it.Ref != null)
                    {
                        // With FreeEnd the leader end goes to the engine's End point; otherwise
                        // the leader is re-attached to the element and End is not used.
                        if (s.FreeEnd) tag.SetLeaderEnd(it.Ref, new XYZ(j.End.X, j.End.Y, it.Hz));
                        else tag.LeaderEndCondition = LeaderEndCondition.Attached;
                        tag.SetLeaderElbow(it.Ref, new XYZ(j.Elbow.X, j.Elbow.Y, it.Hz));
                    }
                }
                catch (Exception ex)
                {
                    Say("[warn] could not move the tag of " + j.Kind + " id " + it.El.Id + " - " + ex.Message.Split('\n')[0]);
                }
            }
            doc.Regenerate();

            // ---- tags Revit moved are put back once, and their elbow re-levelled ----
            double worstDrift = 0;
            bool moved = false;
            foreach (var j in ready)
            {
                if (!j.Done) continue;
                var it = (Item)j.Payload;
                try
                {
                    var cur = it.Tag.TagHeadPosition;
                    double dr = Geo.Hypot(cur.X - j.Head.X, cur.Y - j.Head.Y);
                    // The tolerance is 0.05 mm of paper, about 0.016 ft at 1:100.
                    if (dr <= pmm * 0.05) continue;
                    // A drifting tag gets one more set and its own regeneration before it is
                    // counted.
                    it.Tag.TagHeadPosition = new XYZ(j.Head.X, j.Head.Y, it.Hz);
                    doc.Regenerate();
                    cur = it.Tag.TagHeadPosition;
                    dr = Geo.Hypot(cur.X - j.Head.X, cur.Y - j.Head.Y);
                    if (dr <= pmm * 0.05) continue;
                    sum.Drift++;        // Revit moved the tag despite our position - a model quirk, not a defect
                    worstDrift = Math.Max(worstDrift, dr);
                    // Re-level the leader elbow to the MEASURED box, so the arrow runs straight at the text.
                    double[] hb = j.Box(j.Elbow.X >= j.Head.X);
                    if (it.Ref != null)
                    {
                        // The elbow Y goes to the box's middle relative to the current head:
                        // bottom -0.3 and top 0.5 place it 0.1 ft above cur.Y.
                        it.Tag.SetLeaderElbow(it.Ref, new XYZ(j.Elbow.X, cur.Y + (hb[1] + hb[3]) * 0.5, it.Hz));
                        moved = true;
                    }
                }
                catch { }
            }
            if (moved) doc.Regenerate();

            // Count what was placed.
            var done = ready.Where(j => j.Done).ToList();
            sum.Placed = done.Count;
            sum.Aside = eng.Aside;
            sum.InColumn = eng.InColumn;
            sum.Columns = eng.Columns;
            sum.Forced = eng.Forced;
            sum.Crossings = eng.Crossings();
            sum.TextOver = eng.TextOverlaps(ready);
            sum.LeaderOverText = eng.LeaderTextClashes(ready);
            sum.Touching = eng.Touching;
            foreach (var j in done)
            {
                int v;
                sum.ByKind.TryGetValue(j.Kind, out v);
                sum.ByKind[j.Kind] = v + 1;
            }
            // Leader length here is X plus Y distance from anchor to head; 0.6 ft across and 0.4
            // ft down at 1:100 gives 1.0 / 0.328, reported as 3 mm on paper.
            var lens = done.Select(j => Math.Abs(j.Head.X - j.Anchor.X) + Math.Abs(j.Head.Y - j.Anchor.Y)).ToList();
            if (lens.Count > 0)
            {
                sum.AvgPaper = lens.Average() / pmm;
                sum.MaxPaper = lens.Max() / pmm;
            }

            Say(new string('-', 62));
            foreach (var kv in sum.ByKind.OrderBy(k => k.Key, StringComparer.Ordinal))
                Say("   " + kv.Key.PadRight(12) + " " + kv.Value + " tag(s)");
            Say("   layout      : '" + s.Layout + "'  -  " + sum.Aside + " beside their element, " + sum.InColumn +
                " in columns, " + sum.Forced + " needed a long leader");
            // AvgPaper and MaxPaper are paper mm, so multiplying by vs gives model mm.
            Say("   leaders     : average " + F0(sum.AvgPaper * vs) + " mm, longest " + F0(sum.MaxPaper * vs) +
                " mm on the model (" + F0(sum.AvgPaper) + " / " + F0(sum.MaxPaper) + " mm on paper), " +
                sum.Crossings + " crossing(s)");
            Say("   clashes     : text on text " + sum.TextOver + ", leader over another tag's text " +
                sum.LeaderOverText + "   (measured, not assumed)");
            if (sum.Forced > 0) sum.Warnings.Add(sum.Forced + " tag(s) did not fit a column and got a long leader");
            if (sum.Touching > 0) sum.Warnings.Add(sum.Touching + " tag(s) found no clean spot anywhere - check them");
            if (eng.Tight.Count > 0) sum.Warnings.Add(eng.Tight.Count + " tag(s) found no clear spot at all");
            if (noBox > 0) sum.Warnings.Add(noBox + " tag(s) had no size - 26 x 9 mm assumed");
            if (sum.Drift > 0)
            {
                // worstDrift is in feet, so MM turns it into model mm.
                string w = "Revit moved " + sum.Drift + " tag(s) after placement, worst " +
                           F0(worstDrift * MM) + " mm";
                Say("   [warn] " + w + " - their corners were re-levelled on the real text");
                sum.Warnings.Add(w);
            }

            // The caller can pass this summary to AskSave, along with the report path, to decide
            // whether the tags stay.
            return sum;
        }

    }
}
