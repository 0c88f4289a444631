/*
 * Opens one modeless clash window per Revit project and runs work queued from it inside Revit's
 * API context. The command checks the licence and requires a project document. It then reuses or
 * replaces any open window, loads settings and any saved clash state for the document, and lists
 * the 3D views. Queued actions run in order when the external event fires, and an exception in one
 * is shown without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel
{
    internal class ClashEventHandler : IExternalEventHandler
    {
        readonly Queue<Action<UIApplication>> _q = new Queue<Action<UIApplication>>();
        readonly object _lock = new object();
        public void Add(Action<UIApplication> a) { lock (_lock) _q.Enqueue(a); }
        public void Execute(UIApplication app)
        {
            while (true)
            {
                Action<UIApplication> a;
                // The lock is held only to dequeue, so an action may enqueue more work, and the
                // loop keeps draining until the queue is empty.
                lock (_lock) { if (_q.Count == 0) break; a = _q.Dequeue(); }
                try { a(app); }
                catch (Exception ex) { MessageBox.Show(ex.ToString(), "OBNEVAN Clash Manager - error"); }
            }
        }
        public string GetName() => "OBNEVAN Clash Manager";
    }

    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class ClashManagerCommand : IExternalCommand
    {
        internal static ClashManagerForm Open; // one live window at a time

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (!ObnevanLicense.EnsureLicensed()) return Result.Cancelled;
            return ExecuteLicensed(commandData, ref message, elements);
        }

        internal Result ExecuteLicensed(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Clash Manager", "Open a project (the MEP model) first.");
                return Result.Cancelled;
            }
            var doc = uidoc.Document;
            // A window for the same document is restored and focused; a window for another
            // document is closed so a fresh one replaces it.
            if (Open != null && !Open.IsDisposed)
            {
                if (Open.DocId == ClashEngine.Identity(doc))
                {
                    if (Open.WindowState == FormWindowState.Minimized) Open.WindowState = FormWindowState.Normal;
                    Open.Activate();
                    return Result.Succeeded;
                }
                Open.Close();
            }
            var s = ClashManagerSettings.Load();
            var eng = new ClashEngine { Doc = doc, S = s };
            eng.DocTitle = ClashEngine.Title(doc); eng.DocId = ClashEngine.Identity(doc); eng.DocHash = ClashEngine.Md5(eng.DocId);
            string sp;
            // Saved state is used only if settings map this identity to an existing file that
            // StateOk accepts; otherwise new state starts.
            if (s.StatePaths.TryGetValue(eng.DocId, out sp) && File.Exists(sp))
            {
                var st = ClashState.Read(sp);
                if (eng.StateOk(st)) { eng.St = st; eng.StatePath = sp; }
            }
            if (eng.St == null) eng.St = new ClashState { Doc = eng.DocTitle, DocId = eng.DocId };
            // Non-template 3D view names, with the settings view first and the rest
            // case-insensitively sorted: saved "Coord" with "b", "Coord", "A" gives "Coord", "A",
            // "b".
            var views = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate).Select(v => v.Name)
                .OrderBy(n => n == s.View ? 0 : 1).ThenBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
            var handler = new ClashEventHandler();
            // ExternalEvent.Create links ev to handler, so raising ev makes Revit call
            // handler.Execute in a valid API context.
            var ev = ExternalEvent.Create(handler);
            Open = new ClashManagerForm(eng, handler, ev, views, uiapp.Application);
            // Revit's main window owns the form, so it stays above Revit, and Show returns at
            // once.
            Open.Show(new RevitWindow(uiapp.MainWindowHandle));
            return Result.Succeeded;
        }

        class RevitWindow : IWin32Window { public RevitWindow(IntPtr h) { Handle = h; } public IntPtr Handle { get; private set; } }
    }
}
