/*
 * J8 and J13: the "Nastavení…" dialog edits probes, tolerances, defaults and the shared file path,
 * OK saves them and the measuring dialog applies them; the log writes Info lines only with Debug
 * on in the local settings, errors always.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MeasPoints.Model;
using MeasPoints.Settings;
using MeasPoints.UI;
using Xunit;

namespace MeasPoints.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Flattens the control tree depth first, each control before its children, so controls
        /// inside tab pages are found as well.
        /// </summary>
        private static IEnumerable<Control> All(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        /// <summary>
        /// The callback in WhenShown runs from a posted message, where a throw would not reach the
        /// test; it keeps the exception here, and the test resets it before the dialog and asserts
        /// it is null after.
        /// </summary>
        private static Exception _error;

        /// <summary>
        /// Picks the column by its DataPropertyName rather than by position; Single throws if no
        /// column, or more than one, binds the property.
        /// </summary>
        private static DataGridViewCell Cell(DataGridView grid, int row, string property) =>
            grid.Rows[row].Cells[grid.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == property).Index];

        /// <summary>
        /// Runs act on the modal form of type T once it is shown (posted before the click opens it);
        /// a failure closes the form and is kept in _error.
        /// </summary>
        private static void WhenShown<T>(Action<T> act) where T : Form
        {
            T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
            // While the modal form is not yet visible, the helper posts itself again on the host
            // window, so it retries on each pass of the message loop until the dialog opened by
            // the click is up.
            if (form == null)
            {
                Ui.HostWindow.BeginInvoke(new Action(() => WhenShown(act)));
                return;
            }
            try
            {
                act(form);
            }
            catch (Exception ex)
            {
                _error = ex;
                // Closing the form ends its modal loop, so the click returns and the test fails on
                // _error instead of hanging.
                form.Close();
            }
        }

        [Fact]
        public void SettingsDialogSavesAndMeasuringDialogAppliesThem()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                addIn.Button("Horní plocha");
                addIn.Click(50, 30, 50);
                addIn.Do(() => addIn.App.Escape());
                // The smallest X of the "Přímka 1" points sits the edge offset in from the plate
                // edge at -15: -10 with offset 5, -7 once the offset is 8.
                Func<double> line1X = () => addIn.Get(() => addIn.Points.Where(p => p.Feature == "Přímka 1").Min(p => p.X));
                Assert.Equal(-10, line1X()); // plate top X -15..15 in the UCS, edge offset 5

                string shared = Path.Combine(addIn.Dir, "shared.xml");
                _error = null;
                Assert.Empty(addIn.Do(() =>
                {
                    // The callback is posted before the click below, because PerformClick opens
                    // the dialog modally and returns only after it closes.
                    WhenShown<SettingsForm>(form =>
                    {
                        var controls = All(form).ToList();
                        var tabs = controls.OfType<TabControl>().Single();
                        // The text box holding the default "SharedSettings.xml" path is redirected
                        // to the test's own shared file.
                        controls.OfType<TextBox>().First(t => t.Text.EndsWith("SharedSettings.xml")).Text = shared;
                        tabs.SelectedIndex = 0;
                        // "Přidat" adds a second probe row: row 0 (T1) gets diameter 4 and the new
                        // row is named T2.
                        controls.OfType<Button>().First(b => b.Text == "Přidat").PerformClick();
                        var probes = controls.OfType<DataGridView>().First();
                        Cell(probes, 0, "Diameter").Value = 4.0;
                        Cell(probes, 1, "Name").Value = "T2";
                        tabs.SelectedIndex = 1;
                        // The second grid holds the tolerances; only the first label is changed,
                        // so the second stays TOL_0.05.
                        Cell(controls.OfType<DataGridView>().Skip(1).First(), 0, "Label").Value = "TOL_0.2";
                        ((SettingsDefaults)controls.OfType<PropertyGrid>().Single().SelectedObject).PresetEdgeOffset = 8;
                        controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                    });
                    addIn.Find<Button>(b => b.Text == "Nastavení…").PerformClick();
                }));
                Assert.Null(_error);
                Assert.Equal(shared, AppSettings.LoadLocal().SharedSettingsPath);
                SettingsSource source;
                string message;
                // Reading back from the path now kept in the local settings shows OK wrote the
                // shared file there.
                SharedSettings saved = AppSettings.LoadShared(AppSettings.LoadLocal(), out source, out message);
                Assert.Equal(new[] { "T1", "T2" }, saved.Probes.Select(p => p.Name));
                Assert.Equal(4, saved.Probes[0].Diameter);
                Assert.Equal(new[] { "TOL_0.2", "TOL_0.05" }, saved.Tolerances.Select(t => t.Label));
                Assert.Equal(8, saved.Defaults.PresetEdgeOffset);
                Assert.Contains("Nastavení uloženo: " + shared, addIn.Get(() => addIn.Find<Label>(l => l.Text.StartsWith("Cimatron")).Text));

                // The probe combo box is the one whose first item is a Probe; it lists both probes
                // and keeps T1's new diameter.
                var probe = addIn.Get(() => addIn.Find<ComboBox>(c => c.Items.Count > 0 && c.Items[0] is Probe));
                Assert.Equal(new[] { "T1", "T2" }, addIn.Get(() => probe.Items.Cast<Probe>().Select(p => p.Name).ToArray()));
                Assert.Equal(4, addIn.Get(() => ((Probe)probe.SelectedItem).Diameter));
                Assert.Equal(new[] { "TOL_0.2", "TOL_0.05" }, addIn.Get(() => addIn.Grid.Columns.OfType<DataGridViewComboBoxColumn>()
                    .Single(c => c.DataPropertyName == "ToleranceLabel").Items.Cast<string>().ToArray()));
                // The line points already placed now use edge offset 8: -15 + 8 = -7.
                Assert.Equal(-7, line1X());
            }
        }

        [Fact]
        public void InfoLinesOnlyWithDebugOnErrorsAlways()
        {
            Func<bool, string> run = debug =>
            {
                // The log file grows across runs, so reading from its previous length, or 0 when
                // it does not exist yet, keeps only this run's lines.
                long start = File.Exists(Log.FilePath) ? new FileInfo(Log.FilePath).Length : 0;
                // The Debug value comes from the local settings saved next, not from the
                // constructor argument, which is false for both runs.
                using (var addIn = new AddIn(debug: false))
                {
                    // A missing shared file is an error; opening the dialog writes Info lines.
                    addIn.SaveLocal(new LocalSettings { Debug = debug, SharedSettingsPath = Path.Combine(addIn.Dir, "missing.xml") });
                    addIn.Open();
                }
                using (var s = File.OpenRead(Log.FilePath))
                {
                    s.Position = start;
                    return new StreamReader(s, Encoding.UTF8).ReadToEnd();
                }
            };
            // With Debug off the missing file still logs an ERROR line but no INFO line; with
            // Debug on INFO lines appear.
            string off = run(false);
            Assert.Contains(" ERROR Sdílené nastavení nelze načíst", off);
            Assert.DoesNotContain(" INFO ", off);
            Assert.Contains(" INFO ", run(true));
        }
    }
}
