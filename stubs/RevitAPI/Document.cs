// Stand-in for the host's API (Autodesk.Revit.DB.Document and the application): a model kept in
// memory, read from and saved to the small JSON file described in Model.cs. Not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        internal readonly Dictionary<long, Element> Elements = new Dictionary<long, Element>();
        internal long NextId = 1000000;
        internal Units UnitsValue = new Units();
        internal string TitleValue = "Model";
        internal string Path = "";
        internal long ActiveViewId = -1;
        internal List<long> Selection = new List<long>();
        internal Autodesk.Revit.ApplicationServices.Application App;
        internal bool Linked;
        /// <summary>Predefined DWG export setup names the model file lists.</summary>
        internal List<string> DwgSetups = new List<string>();
        internal Newtonsoft.Json.Linq.JObject Extra;

        // ---- transactions ----
        internal readonly List<Snapshot> Open = new List<Snapshot>();
        internal int TxOpen;
        internal HashSet<long> ModifiedIds = new HashSet<long>();

        public Document() { App = new Autodesk.Revit.ApplicationServices.Application(); }

        public Autodesk.Revit.ApplicationServices.Application Application { get { return App; } }
        public Autodesk.Revit.Creation.Document Create { get { return new Autodesk.Revit.Creation.Document(this); } }
        public string Title { get { return TitleValue; } }
        public string PathName { get { return Path; } }
        /// <summary>
        /// These four flags are fixed in this stub: it never reports a family, read-only or
        /// workshared document, and every document is always valid, while the host reports each
        /// from the actual document.
        /// </summary>
        public bool IsFamilyDocument { get { return false; } }
        public bool IsLinked { get { return Linked; } }
        public bool IsReadOnly { get { return false; } }
        public bool IsWorkshared { get { return false; } }
        public bool IsValidObject { get { return true; } }
        public bool IsModifiable { get { return TxOpen > 0; } }
        public ModelPath GetWorksharingCentralModelPath() { return null; }
        public Units GetUnits() { return UnitsValue; }
        public View ActiveView { get { return Get(ActiveViewId) as View; } }
        /// <summary>The model's ProjectInfo element; a model file without one has an empty one, as every host model has it.</summary>
        public ProjectInfo ProjectInformation { get { return All().OfType<ProjectInfo>().FirstOrDefault() ?? new ProjectInfo { Doc = this }; } }
        public ProjectLocation ActiveProjectLocation { get { return All().OfType<ProjectLocation>().FirstOrDefault() ?? new ProjectLocation { Doc = this }; } }

        public Element GetElement(ElementId id) { return id == null ? null : Get(id.Value); }
        public Element GetElement(Reference r) { return r == null ? null : Get(r.ElementId.Value); }
        internal Element Get(long id) { return Elements.TryGetValue(id, out var e) && e.Alive ? e : null; }
        internal IEnumerable<Element> All() { return Elements.Values.Where(e => e.Alive); }

        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            var e = Get(id.Value);
            if (e == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            var gone = new List<ElementId>();
            Remove(e, gone);
            return gone;
        }

        /// <summary>Removes e and what depends on it (tags of it, its insulation, views' own annotations).</summary>
        void Remove(Element e, List<ElementId> gone)
        {
            if (!e.Alive) return;
            e.Alive = false;
            gone.Add(e.Id);
            if (e is MEPCurve || e is FamilyInstance)
                foreach (var c in Connector.Of(e)) foreach (var o in c.Refs.ToList()) c.DisconnectFrom(o);
            foreach (var d in All().ToList())
                if ((d is IndependentTag t && t.Tagged.Contains(e.IdValue) && t.Tagged.Count == 1)
                    || (d is InsulationLiningBase i && i.HostIdValue == e.IdValue)
                    || d.OwnerViewIdValue == e.IdValue)
                    Remove(d, gone);
        }

        /// <summary>
        /// Regenerate does nothing in this stub; the host brings the model's geometry and dependent
        /// elements up to date here.
        /// </summary>
        public void Regenerate() { }
        /// <summary>Writes the model file (Model.cs describes it).</summary>
        public void SaveAs(string path) { Model.Save(this, path); }

        internal void Add(Element e, long id = 0)
        {
            CheckModifiable();
            e.Doc = this;
            e.IdValue = id > 0 ? id : NextId++;
            Elements[e.IdValue] = e;
            e.Init();
            if (Open.Count > 0) Open[Open.Count - 1].Added.Add(e.IdValue);
        }

        internal void CheckModifiable()
        {
            if (Loading) return;
            if (TxOpen <= 0) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }
        internal bool Loading;

        internal void Touch(Element e)
        {
            if (e == null || Loading) return;
            ModifiedIds.Add(e.IdValue);
        }

        internal string IntText(Parameter p)
        {
            var d = p.Definition as InternalDefinition;
            if (d != null && (d.BuiltInParameter == BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT || d.BuiltInParameter == BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL))
                return p.AsInteger() != 0 ? "Yes" : "No";
            return p.AsInteger().ToString();
        }

        // ---- export (a stand-in for the host's renderers: each writes a small text file listing what it exported) ----
        public bool Export(string folder, IList<ElementId> views, PDFExportOptions o)
        {
            // Only FileName is used, and the ".pdf" extension is added when it is missing. Every
            // other PDFExportOptions setting is ignored, and the call always returns true, whereas
            // the host applies these settings when it renders.
            string name = string.IsNullOrEmpty(o.FileName) ? TitleValue : o.FileName;
            return WriteExport(System.IO.Path.Combine(folder, name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? name : name + ".pdf"), "PDF", views);
        }
        /// <summary>
        /// The DWGExportOptions argument, including the setup it names, has no effect on the output
        /// in this stub, and the call always returns true.
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions o)
        {
            name = name.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
            // The host's DWG export also leaves a plot configuration file (.pcp) beside the drawing.
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, name + ".pcp"), "Stand-in plot configuration\n");
            return WriteExport(System.IO.Path.Combine(folder, name + ".dwg"), "DWG", views);
        }
        /// <summary>
        /// Of all the Navisworks options, only ExportScope and ViewId are read, and only to list
        /// the single view. Coordinates, parameters and the other settings change nothing in the
        /// written file.
        /// </summary>
        public void Export(string folder, string name, NavisworksExportOptions o)
        {
            var ids = o.ExportScope == NavisworksExportScope.View && o.ViewId != null ? new List<ElementId> { o.ViewId } : new List<ElementId>();
            WriteExport(System.IO.Path.Combine(folder, name.EndsWith(".nwc", StringComparison.OrdinalIgnoreCase) ? name : name + ".nwc"), "NWC", ids);
        }
        bool WriteExport(string file, string kind, IEnumerable<ElementId> views)
        {
            var lines = new List<string> { "Stand-in " + kind + " export of " + TitleValue + " (not a real " + kind + " file)" };
            foreach (var id in views) { var v = GetElement(id); lines.Add(id.Value + "\t" + (v is ViewSheet s ? s.SheetNumber + " - " : "") + v?.Name); }
            System.IO.File.WriteAllLines(file, lines);
            return true;
        }

        // ---- events ----
        internal void RaiseChanged(Snapshot s)
        {
            var added = s.Added.Where(id => Get(id) != null).Select(id => new ElementId(id)).ToList();
            var deleted = s.Elements.Keys.Where(id => Get(id) == null).Select(id => new ElementId(id)).ToList();
            var modified = s.Modified.Where(id => Get(id) != null && !s.Added.Contains(id)).Select(id => new ElementId(id)).ToList();
            App.RaiseDocumentChanged(new DocumentChangedEventArgs(this, added, modified, deleted));
        }
    }

    public class ModelPath { }
    public static class ModelPathUtils
    {
        /// <summary>
        /// This stub always returns an empty string for any ModelPath, unlike the host, which
        /// returns the path as shown to the user.
        /// </summary>
        public static string ConvertModelPathToUserVisiblePath(ModelPath p) { return ""; }
    }

    /// <summary>The state of a model at a transaction's start, put back by RollBack.</summary>
    internal class Snapshot
    {
        internal readonly Dictionary<long, Element> Elements;
        internal readonly Dictionary<long, object> States = new Dictionary<long, object>();
        internal readonly HashSet<long> Added = new HashSet<long>();
        internal HashSet<long> Modified = new HashSet<long>();
        internal readonly long NextId;
        internal readonly List<long> Selection;

        internal Snapshot(Document d)
        {
            Elements = d.Elements.Where(kv => kv.Value.Alive).ToDictionary(kv => kv.Key, kv => kv.Value);
            foreach (var kv in Elements) States[kv.Key] = StateUtil.Save(kv.Value);
            NextId = d.NextId;
            Selection = d.Selection.ToList();
        }

        internal void Restore(Document d)
        {
            foreach (var kv in d.Elements.ToList())
                if (!Elements.ContainsKey(kv.Key)) { kv.Value.Alive = false; d.Elements.Remove(kv.Key); }
            foreach (var kv in Elements)
            {
                d.Elements[kv.Key] = kv.Value;
                StateUtil.Restore(kv.Value, States[kv.Key]);
                kv.Value.Alive = true;
            }
        }
    }

    /// <summary>Saves and restores an element's fields; its parameters, connectors and location with it.</summary>
    internal static class StateUtil
    {
        static readonly Dictionary<Type, System.Reflection.FieldInfo[]> Fields = new Dictionary<Type, System.Reflection.FieldInfo[]>();

        static System.Reflection.FieldInfo[] Of(Type t)
        {
            if (Fields.TryGetValue(t, out var f)) return f;
            var l = new List<System.Reflection.FieldInfo>();
            for (var x = t; x != null && x != typeof(object); x = x.BaseType)
                l.AddRange(x.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly));
            return Fields[t] = l.ToArray();
        }

        static object Copy(object v)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            var t = v.GetType();
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(HashSet<>) || t.GetGenericTypeDefinition() == typeof(Dictionary<,>)))
                return Activator.CreateInstance(t, v);
            if (v is Array a) return a.Clone();
            return v;
        }

        internal static object Shallow(object o) { return Of(o.GetType()).Select(f => Copy(f.GetValue(o))).ToArray(); }
        internal static void PutBack(object o, object s)
        {
            var vals = (object[])s; var fs = Of(o.GetType());
            for (int i = 0; i < fs.Length; i++) fs[i].SetValue(o, Copy(vals[i]));
        }

        internal static object Save(Element e)
        {
            return new object[]
            {
                Shallow(e),
                e.Params.Select(p => p.Stored).ToArray(),
                e.Loc == null ? null : Shallow(e.Loc),
                Connector.Of(e).Select(Shallow).ToArray(),
            };
        }

        internal static void Restore(Element e, object s)
        {
            var a = (object[])s;
            PutBack(e, a[0]);
            var ps = (object[])a[1];
            for (int i = 0; i < ps.Length && i < e.Params.Count; i++) e.Params[i].Stored = ps[i];
            if (e.Loc != null && a[2] != null) PutBack(e.Loc, a[2]);
            var cs = Connector.Of(e).ToList(); var cv = (object[])a[3];
            for (int i = 0; i < cs.Count && i < cv.Length; i++) PutBack(cs[i], cv[i]);
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ModificationOutsideTransactionException : ModificationForbiddenException { public ModificationOutsideTransactionException(string m) : base(m) { } }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public string Username { get; set; } = Environment.UserName;
        /// <summary>
        /// VersionNumber and VersionBuild are fixed strings here and do not come from a running
        /// host.
        /// </summary>
        public string VersionNumber { get { return "2025"; } }
        public string VersionBuild { get { return "25.0.0.0"; } }
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        internal void RaiseDocumentChanged(DocumentChangedEventArgs a) { DocumentChanged?.Invoke(this, a); }

        /// <summary>Opens a model file (Model.cs describes it).</summary>
        public Document OpenDocumentFile(string path) { var d = Model.Load(path); d.App = this; return d; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        readonly Document doc; readonly ICollection<ElementId> added, modified, deleted;
        internal DocumentChangedEventArgs(Document d, ICollection<ElementId> a, ICollection<ElementId> m, ICollection<ElementId> x) { doc = d; added = a; modified = m; deleted = x; }
        public Document GetDocument() { return doc; }
        public ICollection<ElementId> GetAddedElementIds() { return added; }
        public ICollection<ElementId> GetModifiedElementIds() { return modified; }
        public ICollection<ElementId> GetDeletedElementIds() { return deleted; }
    }
}
