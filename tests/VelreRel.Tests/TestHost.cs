using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;
using WinForms = System.Windows.Forms;

// The tests share the host stand-in's queues and open real windows: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelreRel.Tests
{
    /// <summary>
    /// Plays the host's part for a test: a model from JSON text, the command data, the settings
    /// folder in a temporary place, and a hand that presses a window's OK when it opens.
    /// </summary>
    internal static class TestHost
    {
        internal static readonly string Home = Path.Combine(Path.GetTempPath(), "velrerel-tests-" + Guid.NewGuid().ToString("N"));

        static TestHost()
        {
            Directory.CreateDirectory(Home);
            // Settings and reports go under the user's application-data folder: here, a temporary one.
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        }

        /// <summary>The application-data folder of the add-in (settings files, reports).</summary>
        internal static string AppData { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelreRel"); } }

        /// <summary>Opens a model given as JSON text (Model.cs in the stand-in describes it) and makes it active.</summary>
        internal static UIApplication Open(string json)
        {
            string f = Path.Combine(Home, "model-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(f, json.Replace('\'', '"'));
            StandIn.Reset();
            var ui = new UIApplication(new Application());
            ui.OpenAndActivateDocument(f);
            return ui;
        }

        internal static ExternalCommandData Data(UIApplication ui) { return StandIn.CommandData(ui); }

        /// <summary>Writes a settings file under the add-in's folder (key=value lines).</summary>
        internal static void Settings(string file, params string[] lines)
        {
            Directory.CreateDirectory(AppData);
            File.WriteAllLines(Path.Combine(AppData, file), lines);
        }

        /// <summary>When a window of type T opens, lets act change it, then presses its OK (accept) button, or its cancel button when ok is false.</summary>
        internal static void OnForm<T>(Action<T> act = null, bool ok = true) where T : WinForms.Form
        {
            EventHandler h = null;
            h = (s, e) =>
            {
                var f = WinForms.Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                WinForms.Application.Idle -= h;
                act?.Invoke(f);
                if (!ok) { if (f.CancelButton != null) f.CancelButton.PerformClick(); else f.Close(); return; }
                var accept = f.AcceptButton as WinForms.IButtonControl
                    ?? All(f).OfType<WinForms.Button>().FirstOrDefault(b => b.DialogResult == WinForms.DialogResult.OK);
                if (accept != null) accept.PerformClick(); else f.DialogResult = WinForms.DialogResult.OK;
            };
            WinForms.Application.Idle += h;
        }

        static System.Collections.Generic.IEnumerable<WinForms.Control> All(WinForms.Control c)
        {
            return c.Controls.Cast<WinForms.Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        /// <summary>Answers for the next task dialogs, in order.</summary>
        internal static void Answer(params TaskDialogResult[] rs) { foreach (var r in rs) StandIn.DialogAnswers.Enqueue(r); }

        internal static T El<T>(Document d, long id) where T : Element { return (T)d.GetElement(new ElementId(id)); }
    }
}
