// Stand-in for the host's UI API (Autodesk.Revit.UI): the application and document the commands
// get, selection and picks, task dialogs and external events. The host's own part (answers the
// user would give, idle time) is StandIn below, filled by the example or a test. Not the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler h) { handler = h; }
        public static ExternalEvent Create(IExternalEventHandler h) { return new ExternalEvent(h); }
        /// <summary>Runs the handler at the next idle time of the host (StandIn.Idle).</summary>
        public ExternalEventRequest Raise()
        {
            if (StandIn.Pending.Contains(handler)) return ExternalEventRequest.Pending;
            StandIn.Pending.Add(handler);
            return ExternalEventRequest.Accepted;
        }
        public bool IsPending { get { return StandIn.Pending.Contains(handler); } }
        public void Dispose() { StandIn.Pending.Remove(handler); }
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication a) { Application = a; }
        public UIApplication Application { get; }
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public class UIApplication
    {
        internal UIDocument Active;
        public UIApplication(Autodesk.Revit.ApplicationServices.Application app) { Application = app; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get { return Active; } }
        /// <summary>The host's main window, which owns the add-in's modeless windows (StandIn.MainWindow).</summary>
        public IntPtr MainWindowHandle { get { return StandIn.MainWindow.Handle; } }
        public event EventHandler<IdlingEventArgs> Idling;
        internal void RaiseIdling() { Idling?.Invoke(this, new IdlingEventArgs()); }
        /// <summary>Opens a model file and makes it the active document, its active view and selection as the file names them.</summary>
        public UIDocument OpenAndActivateDocument(string path)
        {
            Active = new UIDocument(Application.OpenDocumentFile(path));
            return Active;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document d) { Document = d; }
        public Document Document { get; }
        public Selection.Selection Selection { get { return new Selection.Selection(Document); } }
        public View ActiveView
        {
            get { return Document.ActiveView; }
            set { Document.ActiveViewId = value.IdValue; }
        }
        /// <summary>
        /// This does nothing in the stub, while the host redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
        public void RequestViewChange(View v) { Document.ActiveViewId = v.IdValue; }
        /// <summary>
        /// Only the active view is listed, unlike the host, which lists every open view window of
        /// the document.
        /// </summary>
        public IList<UIView> GetOpenUIViews() { return Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView.Id) }; }
        /// <summary>
        /// This does nothing in the stub, while the host zooms and scrolls to show the given
        /// elements.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { }
    }

    public class UIView
    {
        internal UIView(ElementId id) { ViewId = id; }
        public ElementId ViewId { get; }
        internal XYZ ZoomMin, ZoomMax;
        public void ZoomAndCenterRectangle(XYZ a, XYZ b) { ZoomMin = a; ZoomMax = b; }
    }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    /// <summary>Writes itself to standard output and answers from StandIn.DialogAnswers, else with its first command link or default button.</summary>
    public class TaskDialog
    {
        readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();
        public TaskDialog(string title) { Title = title; }
        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public string ExpandedContent { get; set; }
        public string VerificationText { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }
        public void AddCommandLink(TaskDialogCommandLinkId id, string main) { AddCommandLink(id, main, null); }
        public void AddCommandLink(TaskDialogCommandLinkId id, string main, string more)
        { links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, main + (string.IsNullOrEmpty(more) ? "" : " - " + more))); }

        public static TaskDialogResult Show(string title, string main) { return new TaskDialog(title) { MainInstruction = main }.Show(); }
        public static TaskDialogResult Show(string title, string main, TaskDialogCommonButtons b) { return new TaskDialog(title) { MainInstruction = main, CommonButtons = b }.Show(); }

        public TaskDialogResult Show()
        {
            var text = new List<string> { "[TaskDialog] " + Title };
            if (!string.IsNullOrEmpty(MainInstruction)) text.Add(MainInstruction);
            if (!string.IsNullOrEmpty(MainContent)) text.Add(MainContent);
            foreach (var l in links) text.Add("  (" + l.Key + ") " + l.Value);
            if (CommonButtons != TaskDialogCommonButtons.None) text.Add("  [" + CommonButtons + "]");
            if (!string.IsNullOrEmpty(FooterText)) text.Add(FooterText);
            TaskDialogResult r;
            if (StandIn.DialogAnswers.Count > 0) r = StandIn.DialogAnswers.Dequeue();
            else if (links.Count > 0) r = (TaskDialogResult)(int)links[0].Key;
            else if (DefaultButton != TaskDialogResult.None) r = DefaultButton;
            else r = FirstButton();
            text.Add("  -> " + r);
            var all = string.Join(Environment.NewLine, text);
            StandIn.Dialogs.Add(all);
            Console.WriteLine(all);
            return r;
        }

        TaskDialogResult FirstButton()
        {
            var b = CommonButtons;
            if (b.HasFlag(TaskDialogCommonButtons.Ok)) return TaskDialogResult.Ok;
            if (b.HasFlag(TaskDialogCommonButtons.Yes)) return TaskDialogResult.Yes;
            if (b.HasFlag(TaskDialogCommonButtons.No)) return TaskDialogResult.No;
            if (b.HasFlag(TaskDialogCommonButtons.Retry)) return TaskDialogResult.Retry;
            if (b.HasFlag(TaskDialogCommonButtons.Cancel)) return TaskDialogResult.Cancel;
            if (b.HasFlag(TaskDialogCommonButtons.Close)) return TaskDialogResult.Close;
            return TaskDialogResult.Close;
        }
    }

    /// <summary>
    /// Not the host's API: the part the host plays around a command, for the example and tests.
    /// Answers the user would give (dialogs, picks), idle time, and the command data to call with.
    /// </summary>
    public static class StandIn
    {
        /// <summary>Answers for the next task dialogs, in order.</summary>
        public static readonly Queue<TaskDialogResult> DialogAnswers = new Queue<TaskDialogResult>();
        /// <summary>What each task dialog showed, with the answer it got.</summary>
        public static readonly List<string> Dialogs = new List<string>();
        /// <summary>Answers for the next picks: an ElementId (PickObject), a list of ElementIds (PickObjects) or an XYZ (PickPoint). Empty: Esc.</summary>
        public static readonly Queue<object> Picks = new Queue<object>();
        internal static readonly List<IExternalEventHandler> Pending = new List<IExternalEventHandler>();

        public static ExternalCommandData CommandData(UIApplication app) { return new ExternalCommandData(app); }

        [ThreadStatic] static System.Windows.Forms.Form main;
        /// <summary>A hidden window standing for the host's main window (one per UI thread).</summary>
        public static System.Windows.Forms.Form MainWindow
        {
            get { if (main == null || main.IsDisposed) main = new System.Windows.Forms.Form { Text = "Host", ShowInTaskbar = false }; return main; }
        }

        /// <summary>The user draws an element: one element given as in the model file (Model.cs), inside an open transaction.</summary>
        public static Element Draw(Document doc, string json) { return Model.AddElement(doc, Newtonsoft.Json.Linq.JObject.Parse(json)); }

        /// <summary>One idle time of the host: raises Idling, then runs the external events raised since.</summary>
        public static void Idle(UIApplication app)
        {
            app.RaiseIdling();
            var run = Pending.ToList(); Pending.Clear();
            foreach (var h in run) h.Execute(app);
        }

        public static void Reset() { DialogAnswers.Clear(); Dialogs.Clear(); Picks.Clear(); Pending.Clear(); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs
    {
        /// <summary>
        /// This is empty in the stub. In the host it asks for the next Idling event to be raised
        /// without the usual delay.
        /// </summary>
        public void SetRaiseWithoutDelay() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }
    [Flags]
    public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512, CentersOf = 1024 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public class Selection
    {
        readonly Document doc;
        internal Selection(Document d) { doc = d; }
        public ICollection<ElementId> GetElementIds() { return doc.Selection.Where(id => doc.Get(id) != null).Select(id => new ElementId(id)).ToList(); }
        public void SetElementIds(ICollection<ElementId> ids) { doc.Selection = ids.Select(i => i.Value).ToList(); }

        object Next(string prompt)
        {
            Console.WriteLine("[Pick] " + prompt);
            if (StandIn.Picks.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return StandIn.Picks.Dequeue();
        }
        /// <summary>
        /// The ObjectType argument of the pick methods never reaches here, so every pick becomes a
        /// whole-element reference. The host would give a face, edge or point reference for those
        /// types.
        /// </summary>
        IList<Reference> Refs(object a, ISelectionFilter f)
        {
            var ids = a is ElementId one ? new List<ElementId> { one } : a is IEnumerable<ElementId> many ? many.ToList() : new List<ElementId>();
            return ids.Select(doc.GetElement).Where(e => e != null && (f == null || f.AllowElement(e))).Select(e => new Reference(e)).ToList();
        }
        public Reference PickObject(ObjectType t, string prompt) { return PickObject(t, null, prompt); }
        public Reference PickObject(ObjectType t, ISelectionFilter f, string prompt)
        {
            var r = Refs(Next(prompt), f);
            if (r.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("Nothing was picked.");
            return r[0];
        }
        public IList<Reference> PickObjects(ObjectType t, string prompt) { return PickObjects(t, null, prompt); }
        public IList<Reference> PickObjects(ObjectType t, ISelectionFilter f, string prompt) { return Refs(Next(prompt), f); }
        public XYZ PickPoint(string prompt) { return PickPoint(ObjectSnapTypes.None, prompt); }
        /// <summary>
        /// The snap types are ignored here, unlike the host, which snaps the picked point to the
        /// kinds asked for.
        /// </summary>
        public XYZ PickPoint(ObjectSnapTypes s, string prompt)
        {
            if (doc.ActiveView != null && doc.ActiveView.SketchPlane == null && !(doc.ActiveView is ViewPlan))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The active view has no work plane.");
            return Next(prompt) as XYZ ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException("No point was picked.");
        }
    }
}
