/*
 * J9, J10 and J11: "Export XML" in Kontrola and in Preset checks the points and writes the FENVIVIA
 * XML, the project file and (preset) the STEP model in the UCS into t-cmm beside the part; a new
 * dialog loads the saved project and notes what no longer matches it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using MeasPoints.Export;
using MeasPoints.Settings;
using Xunit;

namespace MeasPoints.Tests
{
    /// <summary>
    /// Each test works in its own temp folder that holds a copy of sample.elt and its settings, and
    /// it drives the dialog on the harness's UI thread, so file paths and messages from one test
    /// cannot reach another.
    /// </summary>
    public class ExportTests
    {
        /// <summary>
        /// The combo is found by its "Kontrola" item rather than by a name, and the first match in
        /// the control tree is used. Index 0 is the Kontrola type.
        /// </summary>
        private static ComboBox TypeCombo(AddIn addIn) => addIn.Find<ComboBox>(c => c.Items.Contains("Kontrola"));

        /// <summary>
        /// Answers go to the message boxes in the order they open, and OK is used once they run
        /// out. The returned list holds the text of every box shown during the click and the few
        /// DoEvents passes after it, so Equal and Single also check that no other message appeared.
        /// </summary>
        private static List<string> Export(AddIn addIn, params DialogResult[] answers) =>
            addIn.Do(() => addIn.Find<Button>(b => b.Text == "Export XML").PerformClick(), answers);

        /// <summary>Kontrola with a point on the plate top (UCS 0,0,10) and one on the block top (UCS 25,-40,0).</summary>
        private static void MeasurePoints(AddIn addIn)
        {
            addIn.Do(() => TypeCombo(addIn).SelectedIndex = 0);
            addIn.Button("Přidat body");
            // Traced through Zakladni: (50,30,50) minus the origin (50,30,40) is (0,0,10).
            // (90,55,40) minus the origin is (40,25,0), and its dot products with X (0,1,0) and Y
            // (-1,0,0) give 25 and -40.
            addIn.Click(50, 30, 50);
            addIn.Click(90, 55, 40);
            addIn.Do(() => addIn.App.Escape());
        }

        [Fact]
        public void ExportMeasureChecksWritesXmlAndProjectAndAsksBeforeOverwriting()
        {
            using (var addIn = new AddIn())
            {
                // Shared settings without probes: the empty list is reported first, then the missing probe.
                var local = new LocalSettings { Debug = true, SharedSettingsPath = Path.Combine(addIn.Dir, "empty.xml") };
                addIn.SaveLocal(local);
                AppSettings.SaveShared(local, new SharedSettings());
                addIn.Open();
                addIn.Do(() => TypeCombo(addIn).SelectedIndex = 0);
                // With no points, only the empty-list message appears; the probe check is reached
                // only after a point exists.
                Assert.Equal(new[] { "Seznam bodů je prázdný." }, Export(addIn));
                addIn.Button("Přidat body");
                addIn.Click(50, 30, 50);
                Assert.Equal(new[] { "Není zvolen dotyk." }, Export(addIn));
            }
            // The second run uses a fresh folder that holds only the debug local settings, so the
            // default shared settings supply the probe and the tolerances.
            using (var addIn = new AddIn())
            {
                addIn.Open();
                MeasurePoints(addIn);
                string xml = Path.Combine(addIn.Dir, "t-cmm", "sample_Measure_Q.xml");
                Assert.StartsWith("Exportováno 2 bodů", Export(addIn).Single());
                // These three bytes are the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(xml).Take(3));
                var points = XDocument.Load(xml).Descendants("localPoint").ToList();
                // The file holds UCS coordinates, not model ones. The trailing 0.0 makes the array
                // a double[], so it compares with the parsed attributes.
                Assert.Equal(new[] { 0, 0, 10, 25, -40, 0.0 },
                    points.SelectMany(p => new[] { (double)p.Attribute("X"), (double)p.Attribute("Y"), (double)p.Attribute("Z") }));
                // The orange plate top gets TOL_0.05 and the grey block top gets TOL_0.1.
                Assert.Equal(new[] { "TOL_0.05", "TOL_0.1" }, XDocument.Load(xml).Descendants("toleranceLabelRef").Select(t => t.Value));
                Assert.Equal(2, ProjectFile.Load(Path.Combine(addIn.Dir, "t-cmm", "sample_Measure_Q.project.xml")).Points.Count);

                File.WriteAllText(xml, "old");
                // Answering No to the overwrite question must leave the earlier content in place.
                Assert.Contains("Přepsat?", Export(addIn, DialogResult.No).Single());
                Assert.Equal("old", File.ReadAllText(xml));

                // Beside the plate wall the ball hits the wall, and reversed it lies in the block: B3 stays faulty.
                addIn.Button("Přidat body");
                addIn.Click(19, 30, 40);
                // Single() shows that a faulty point stops the export before any overwrite
                // question is asked, even though the file exists.
                string stop = Export(addIn).Single();
                Assert.StartsWith("Export zastaven", stop);
                Assert.Contains("B3: ", stop);
                Assert.DoesNotContain("B1: ", stop);
                Assert.Equal("old", File.ReadAllText(xml));
            }
        }

        [Fact]
        public void ExportPresetNeedsTopAndPlaneWritesXmlProjectAndStepInUcs()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                // No top face has been picked yet, and the type combo is left at the dialog's
                // initial choice.
                Assert.Equal(new[] { "Vyberte horní plochu." }, Export(addIn));
                addIn.Button("Horní plocha");
                addIn.Click(50, 30, 50); // plate top; the Z-plane pick starts by itself
                Assert.Equal(new[] { "Vyberte bod roviny Z." }, Export(addIn));
                // (45,25,50) lies on the plate top at UCS (-5,5,10). Mirroring it gives the
                // plane's four points.
                addIn.Click(45, 25, 50);
                string xml = Path.Combine(addIn.Dir, "t-cmm", "sample_Preset_P.xml");
                string stp = Path.ChangeExtension(xml, ".stp");
                // The STEP path appears on the line after its label in the single success message.
                Assert.Contains("Model STEP:" + Environment.NewLine + stp, Export(addIn).Single());

                var features = XDocument.Load(xml).Descendants().Where(e => e.Name == "Plane" || e.Name == "Line").ToList();
                Assert.Equal(new[] { "Plane", "Line", "Line", "Line", "Line" }, features.Select(f => f.Name.LocalName));
                Assert.Equal(new[] { 4, 2, 2, 2, 2 }, features.Select(f => f.Descendants("localPoint").Count()));
                // A missing attribute casts to null, so only the first Line carries UseForC="Y".
                Assert.Equal(new[] { null, "Y", null, null, null }, features.Select(f => (string)f.Attribute("UseForC")));
                Assert.True(File.Exists(Path.Combine(addIn.Dir, "t-cmm", "sample_Preset_P.project.xml")));

                // The block's model corner (0,0,0) lies at (-30,50,-40) in Zakladni.
                var corners = Regex.Matches(File.ReadAllText(stp), @"CARTESIAN_POINT\('[^']*',\(([^)]*)\)\)").Cast<Match>()
                    .Select(m => m.Groups[1].Value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray());
                // Trace: (0,0,0) minus (50,30,40) is (-50,-30,-40). Its dot products with X
                // (0,1,0) and Y (-1,0,0) give -30 and 50, and Z stays -40. The sum of the absolute
                // differences must stay below 1e-6.
                Assert.Contains(corners, c => Math.Abs(c[0] + 30) + Math.Abs(c[1] - 50) + Math.Abs(c[2] + 40) < 1e-6);

                Assert.Equal(0, addIn.Get(() => TypeCombo(addIn).SelectedIndex));
                // After a preset export, the dialog shows Kontrola again with an empty list.
                Assert.Equal(0, addIn.Get(() => addIn.Points.Count));

                // J2: a dialog opened anew loads the saved project of its type, Preset.
                addIn.Dispose();
                addIn.Open();
                // The count is 12: the four plane points plus two points on each of the four
                // walls.
                Assert.Equal(12, addIn.Get(() => addIn.Points.Count));
            }
        }

        [Fact]
        public void SavedProjectLoadsInNewDialogWithNotesForWhatChanged()
        {
            using (var addIn = new AddIn())
            {
                addIn.Open();
                MeasurePoints(addIn);
                Export(addIn);
                // Name, position, tolerance and probe name are joined for each point, so one array
                // comparison checks all four fields.
                Func<string[]> rows = () => addIn.Get(() => addIn.Points.Select(p => p.Name + p.Position + p.ToleranceLabel + p.Probe.Name).ToArray());
                Func<List<string>> reopen = () =>
                {
                    addIn.Do(() => addIn.Form.Close());
                    addIn.Open();
                    // The project notes show up when Kontrola is selected, which is when the saved
                    // project of that type loads; the returned list holds those messages.
                    return addIn.Do(() => TypeCombo(addIn).SelectedIndex = 0);
                };
                string[] saved = rows();
                // A project that still matches the part and the settings loads without any
                // message.
                Assert.Empty(reopen());
                Assert.Equal(saved, rows());

                string path = Path.Combine(addIn.Dir, "t-cmm", "sample_Measure_Q.project.xml");
                ProjectFile file = ProjectFile.Load(path);
                file.Ucs.Origin.X += 1;
                file.Probe.Name = "T9";
                file.Points[0].Tolerance = "TOL_X";
                // Raising B2 by 5 mm moves it off its face, which produces its own note.
                file.Points[1].Z += 5;
                file.Save(path);
                // Single() requires all four differences to be reported together in one message.
                string notes = reopen().Single();
                Assert.Contains("UCS „Zakladni“ se od uložení posunul", notes);
                Assert.Contains("Dotyk „T9“ v databázi není", notes);
                Assert.Contains("B1: tolerance „TOL_X“ v nastavení není", notes);
                Assert.Contains("Nedotýká se plochy", notes);
                Assert.Contains("): B2 – ", notes);
            }
        }
    }
}
