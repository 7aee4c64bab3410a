/*
 * J1 and J2: the host's button opens the dialog owned by the host window, a second click brings the
 * same one back, a failed connection is logged without a dialog; Load fills settings, UCS list (the
 * UcsNameFilter preferred), type, Z clearance and the info line.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CimatronStandIn;
using MeasPoints.Settings;
using Xunit;

namespace MeasPoints.Tests
{
    /// <summary>
    /// Each test creates its own AddIn and disposes it at the end of the using block. Control state
    /// is read inside addIn.Get, and the dialog is opened through addIn.Open, which returns the
    /// form or null.
    /// </summary>
    public class DialogTests
    {
        [Fact]
        public void CommandOpensDialogOnceAndLoadFillsIt()
        {
            using (var addIn = new AddIn())
            {
                var form = addIn.Open();
                Assert.NotNull(form);
                // Assert.Same compares references, so the form's owner must be the very
                // Ui.HostWindow object. A separate top-level window would fail here.
                Assert.Same(Ui.HostWindow, addIn.Get(() => form.Owner));
                // A second Open must return the same instance as the first, not a newly built
                // dialog.
                Assert.Same(form, addIn.Open());

                // The UCS box is found by its content rather than by a control name: it is the
                // first combo whose first item mentions Zakladni.
                var ucs = addIn.Get(() => addIn.Find<ComboBox>(c => c.Items.Count > 0 && c.Items[0].ToString().Contains("Zakladni")));
                // The active UCS comes first and carries the "(aktivní)" suffix, followed by
                // Top_1.
                Assert.Equal(new[] { "Zakladni (aktivní)", "Top_1" }, addIn.Get(() => ucs.Items.Cast<object>().Select(o => o.ToString()).ToArray()));
                var info = addIn.Get(() => addIn.Find<Label>(l => l.Text.StartsWith("Cimatron")).Text);
                Assert.Contains("Cimatron 1.0 (stand-in) | cmPart | " + addIn.PartPath, info);
                Assert.Contains("SharedSettings.xml", info);
                Assert.Equal("Horní plocha", addIn.Get(() => addIn.Find<Button>(b => b.Name == "" && b.Text == "Horní plocha").Text));
                // Model top in Zakladni is the plate at Z 10, plus ZClearOffset 10.
                Assert.Equal(20m, addIn.Get(() => addIn.Find<NumericUpDown>(n => n.Minimum == -10000m).Value));
            }
        }

        [Fact]
        public void UcsNameFilterIsPreferredOverTheActiveUcs()
        {
            using (var addIn = new AddIn())
            {
                // Debug local settings point SharedSettingsPath at a file in the add-in's own
                // directory, so this test writes its shared settings there.
                var local = new LocalSettings { Debug = true, SharedSettingsPath = Path.Combine(addIn.Dir, "shared.xml") };
                // The shared defaults are loaded with default LocalSettings, and both out values
                // are discarded.
                var shared = AppSettings.LoadShared(new LocalSettings(), out _, out _);
                // The filter has surrounding spaces and lower case, yet Top_1 must still be
                // chosen. The match therefore has to tolerate both.
                shared.Defaults.UcsNameFilter = " top ";
                AppSettings.SaveShared(local, shared);
                // Both settings files are saved before Open, because the dialog reads them when it
                // loads.
                addIn.SaveLocal(local);
                addIn.Open();
                Assert.Equal("Top_1", addIn.Get(() => addIn.Find<ComboBox>(c => c.Items.Count == 2 && c.Items[1].ToString() == "Top_1").Text));
            }
        }

        [Fact]
        public void FailedConnectionIsLoggedAndOpensNoDialog()
        {
            using (var addIn = new AddIn())
            {
                // GetSetMethod(true) also returns a non-public setter. Invoking it with a null
                // target sets the static Running property to null, so the connection finds no
                // running application.
                typeof(StandInApp).GetProperty("Running").GetSetMethod(true).Invoke(null, new object[] { null });
                // The log's length before Open marks where reading starts, so only lines written
                // by this failed Open are checked.
                long start = new FileInfo(Log.FilePath).Length;
                Assert.Null(addIn.Open());
                // FileShare.ReadWrite lets the test read the log even if the logger still has it
                // open for writing.
                using (var log = new StreamReader(new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    log.BaseStream.Seek(start, SeekOrigin.Begin);
                    string text = log.ReadToEnd();
                    Assert.Contains("ERROR Execute selhal", text);
                    Assert.Contains("Připojení přes ApiShellApp.GetCimApp: null", text);
                }
            }
        }
    }
}
