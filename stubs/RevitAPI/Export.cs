// Stand-in for the host's API (Autodesk.Revit.DB): export option bags (PDF, DWG, NWC) and the
// extensible-storage schemas. Document.Export (Document.cs) writes a small text file per export
// in place of the host's renderers. Not the host.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ExportPaperFormat { Default, ISO_A0, ISO_A1, ISO_A2, ISO_A3, ISO_A4 }
    public enum PageOrientationType { Portrait, Landscape, Auto }
    public enum PaperPlacementType { Center, LowerLeft, Margins }
    public enum ZoomType { FitToPage, Zoom }
    public enum RasterQualityType { Low, Medium, High, Presentation }
    public enum ColorDepthType { BlackLine, GrayScale, Color }
    public enum PDFExportQualityType { DPI72, DPI150, DPI300, DPI600, DPI1200, DPI2400, DPI4000 }

    public class PDFExportOptions
    {
        public bool AlwaysUseRaster { get; set; }
        public bool Combine { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideReferencePlane { get; set; }
        public bool HideScopeBoxes { get; set; }
        public bool HideUnreferencedViewTags { get; set; }
        public bool MaskCoincidentLines { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool StopOnError { get; set; }
        public bool ViewLinksInBlue { get; set; }
        public ColorDepthType ColorDepth { get; set; }
        public double OriginOffsetX { get; set; }
        public double OriginOffsetY { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public PageOrientationType PaperOrientation { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public PDFExportQualityType ExportQuality { get; set; }
        public RasterQualityType RasterQuality { get; set; }
        public string FileName { get; set; }
        public ZoomType ZoomType { get; set; }
    }

    public class BaseExportOptions
    {
        public static IList<string> GetPredefinedSetupNames(Document d) { return d.DwgSetups.ToList(); }
    }

    public class DWGExportOptions : BaseExportOptions
    {
        public bool MergedViews { get; set; }
        internal string Setup;
        public static DWGExportOptions GetPredefinedOptions(Document d, string name)
        {
            return d.DwgSetups.Contains(name) ? new DWGExportOptions { Setup = name } : null;
        }
    }

    public enum NavisworksExportScope { Model, View, SelectedElements }
    public enum NavisworksCoordinates { Internal, Shared }
    public enum NavisworksParameters { None, Elements, All }

    public class NavisworksExportOptions
    {
        public NavisworksExportScope ExportScope { get; set; }
        public ElementId ViewId { get; set; }
        public NavisworksCoordinates Coordinates { get; set; } = NavisworksCoordinates.Shared;
        public NavisworksParameters Parameters { get; set; } = NavisworksParameters.All;
        public bool ExportParts { get; set; }
        public bool ExportElementIds { get; set; } = true;
        public bool ConvertElementProperties { get; set; }
        public bool ConvertLights { get; set; }
        public bool ConvertLinkedCADFormats { get; set; } = true;
        public bool ExportLinks { get; set; }
        public bool ExportRoomAsAttribute { get; set; } = true;
        public bool ExportUrls { get; set; } = true;
        public bool DivideFileIntoLevels { get; set; } = true;
        public bool ExportRoomGeometry { get; set; } = true;
        public double FacetingFactor { get; set; } = 1.0;
        public bool FindMissingMaterials { get; set; } = true;
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string n, Type t) { FieldName = n; ValueType = t; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class FieldBuilder
    {
        internal readonly Field F;
        internal FieldBuilder(Field f) { F = f; }
    }

    /// <summary>Schemas live for the session, as in the host; entities are kept per element and saved with it.</summary>
    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> All = new Dictionary<Guid, Schema>();
        internal readonly List<Field> Fields = new List<Field>();
        internal Schema(Guid g, string name) { GUID = g; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public static Schema Lookup(Guid g) { return All.TryGetValue(g, out var s) ? s : null; }
        public Field GetField(string n) { return Fields.FirstOrDefault(f => f.FieldName == n); }
    }

    public class SchemaBuilder
    {
        readonly Guid g; string name = "";
        readonly List<Field> fields = new List<Field>();
        public SchemaBuilder(Guid g) { this.g = g; }
        public SchemaBuilder SetSchemaName(string n) { name = n; return this; }
        /// <summary>
        /// The read and write access levels and the vendor id are accepted but discarded. The
        /// Schema that is built enforces no access rules, unlike the host's.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel a) { return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel a) { return this; }
        public SchemaBuilder SetVendorId(string v) { return this; }
        public FieldBuilder AddSimpleField(string n, Type t) { var f = new Field(n, t); fields.Add(f); return new FieldBuilder(f); }
        public Schema Finish()
        {
            var s = new Schema(g, name);
            s.Fields.AddRange(fields);
            Schema.All[g] = s;
            return s;
        }
    }

    public class Entity
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema s) { Schema = s; }
        public Schema Schema { get; }
        public bool IsValid() { return Schema != null; }
        /// <summary>
        /// Set stores the value under the field's name without checking that the field belongs to
        /// this entity's schema or that the value type matches it, checks the host makes.
        /// </summary>
        public void Set<FieldType>(Field f, FieldType v) { Values[f.FieldName] = v; }
        public void Set<FieldType>(string f, FieldType v) { Values[f] = v; }
        public FieldType Get<FieldType>(Field f) { return Values.TryGetValue(f.FieldName, out var v) ? (FieldType)v : default(FieldType); }
        public FieldType Get<FieldType>(string f) { return Values.TryGetValue(f, out var v) ? (FieldType)v : default(FieldType); }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }
    public enum RegenerationOption { Automatic, Manual }
    public enum JournalingMode { UsingCommandData, NoCommandData }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute { public TransactionAttribute(TransactionMode m) { Mode = m; } public TransactionMode Mode { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute { public RegenerationAttribute(RegenerationOption o) { Option = o; } public RegenerationOption Option { get; } }
    [AttributeUsage(AttributeTargets.Class)]
    public class JournalingAttribute : Attribute { public JournalingAttribute(JournalingMode m) { Mode = m; } public JournalingMode Mode { get; } }
}
