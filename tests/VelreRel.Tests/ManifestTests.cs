/*
 * Cross-checks the VelreRel.addin manifest beside the test assembly against the assembly holding
 * LicenseCommand. Every Command entry's FullClassName must name an IExternalCommand there, and
 * every concrete IExternalCommand class must be listed. Every AvailabilityClassName must implement
 * IExternalCommandAvailability.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using Xunit;

namespace VelreRel.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void EveryManifestCommandIsACommandInTheAssembly()
        {
            var asm = typeof(LicenseCommand).Assembly;
            var addin = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelreRel.addin"));
            var names = addin.Root.Elements("AddIn").Where(a => (string)a.Attribute("Type") == "Command")
                .Select(a => (string)a.Element("FullClassName")).ToList();
            Assert.NotEmpty(names);
            foreach (var n in names)
            {
                // GetType returns null for a name not in the assembly, and the next assert then
                // fails with that name as its message.
                var t = asm.GetType(n);
                Assert.True(t != null, n + " is not in VelreRel.dll");
                Assert.True(typeof(IExternalCommand).IsAssignableFrom(t), n + " is no IExternalCommand");
            }
            // and every command class of the assembly is offered by the manifest
            var missing = asm.GetTypes().Where(t => typeof(IExternalCommand).IsAssignableFrom(t) && !t.IsAbstract && !names.Contains(t.FullName)).Select(t => t.FullName);
            Assert.Empty(missing);
            var avail = addin.Root.Elements("AddIn").Select(a => (string)a.Element("AvailabilityClassName")).Where(x => x != null);
            foreach (var n in avail) Assert.True(typeof(IExternalCommandAvailability).IsAssignableFrom(asm.GetType(n)), n);
        }
    }
}
