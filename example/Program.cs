// The host's part, in short: reads the add-in manifest, loads the add-in from the manifest's
// folder, opens a model file through the host stand-in, calls the named command's Execute (the
// licence check included), keeps a message loop running while a window of the add-in is open,
// then saves the model and prints the Result.
//
//   VelreRel.Example.exe <VelreRel.addin> <Command.FullClassName> <model.json> <out.json> [answers and picks]
//
// Answers and picks, in the order they are asked for:
//   answer=CommandLink2   a TaskDialog answer (a TaskDialogResult name: CommandLink1-4, Ok, Yes, No, Cancel, Close)
//   pick=100              PickObject: one element id
//   pick=100,101          PickObjects: several element ids
//   point=0,0,3000        PickPoint: a point in millimetres
// With no answer left a TaskDialog takes its first command link or default button; with no pick
// left a pick is cancelled (Esc).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Form = System.Windows.Forms.Form;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VelreRel.Example
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: VelreRel.Example.exe <VelreRel.addin> <Command.FullClassName> <model.json> <out.json> [answer=X] [pick=id[,id...]] [point=x,y,z]");
                return 2;
            }
            string manifest = Path.GetFullPath(args[0]), command = args[1];

            // The manifest names each command: its assembly (beside the manifest) and class.
            var entry = XDocument.Load(manifest).Root.Elements("AddIn")
                .FirstOrDefault(a => (string)a.Attribute("Type") == "Command" && (string)a.Element("FullClassName") == command);
            if (entry == null) { Console.Error.WriteLine(command + " is not a command of " + manifest); return 2; }
            var asm = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest), (string)entry.Element("Assembly")));
            var cmd = (IExternalCommand)Activator.CreateInstance(asm.GetType(command, true));

            foreach (var a in args.Skip(4))
            {
                int eq = a.IndexOf('=');
                string key = eq < 0 ? a : a.Substring(0, eq), val = eq < 0 ? "" : a.Substring(eq + 1);
                var nums = val.Split(',');
                if (key == "answer") StandIn.DialogAnswers.Enqueue((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), val, true));
                else if (key == "pick" && nums.Length == 1) StandIn.Picks.Enqueue(new ElementId(long.Parse(val)));
                else if (key == "pick") StandIn.Picks.Enqueue(nums.Select(n => new ElementId(long.Parse(n))).ToList());
                else if (key == "point") StandIn.Picks.Enqueue(new XYZ(Mm(nums[0]), Mm(nums[1]), Mm(nums[2])));
                else { Console.Error.WriteLine("unknown argument: " + a); return 2; }
            }

            // The model file names the active view and the selection; opening it makes them current.
            var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
            var doc = uiapp.OpenAndActivateDocument(args[2]).Document;

            // Names each window of the add-in as it opens: a modal one holds Execute until it is
            // closed, which under xvfb-run nobody can do.
            var shown = new System.Collections.Generic.HashSet<Form>();
            Application.Idle += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Visible && shown.Add(f)) Console.WriteLine("Window open: " + f.GetType().FullName + " \"" + f.Text + "\"");
            };

            string message = "";
            Result r;
            try { r = cmd.Execute(StandIn.CommandData(uiapp), ref message, new ElementSet()); }
            catch (Exception ex) { r = Result.Failed; message = ex.GetType().Name + ": " + ex.Message; }

            // Idle time for the add-in while its windows are open (modeless windows, external
            // events), and a few idle rounds after, for work it left to the next idle calls.
            int calm = 0;
            Application.Idle += (s, e) =>
            {
                StandIn.Idle(uiapp);
                if (Application.OpenForms.Cast<Form>().Any(f => f.Visible)) calm = 0;
                else if (++calm >= 3) Application.ExitThread();
            };
            using (var tick = new Timer { Interval = 50 })   // keeps messages, and so idle times, coming
            {
                tick.Start();
                Application.Run();
            }

            doc.SaveAs(args[3]);
            Console.WriteLine("Result: " + r + (string.IsNullOrEmpty(message) ? "" : "  message: " + message));
            return 0;
        }

        static double Mm(string v) { return double.Parse(v, System.Globalization.CultureInfo.InvariantCulture) / 304.8; }
    }
}
