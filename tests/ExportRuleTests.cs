/*
 * Export rules: the FENVIVIA XML of a Kontrola (probe groups, feature IDs, contact point, moves,
 * tolerances) and of a preset (plane and lines, UseForC, compact empty elements, BOM); the STEP
 * file turned into the UCS in place; the project file's round trip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MeasPoints.Export;
using MeasPoints.Model;
using Xunit;

namespace MeasPoints.Tests
{
    /// <summary>
    /// Each test builds export data in memory, writes it to a stream or temp file, and checks both
    /// the parsed structure and the exact text or bytes.
    /// </summary>
    public class ExportRuleTests
    {
        /// <summary>
        /// Data uses this probe as the project probe. Point C later reuses its name with a
        /// different instance.
        /// </summary>
        private static readonly Probe T1 = new Probe { Name = "T1", Diameter = 3, Sensor = "S1" };

        private static MeasPoint Point(string name, double x, double y, double z, string tolerance = "TOL", Probe probe = null)
        {
            return new MeasPoint { Name = name, Position = new Vec3(x, y, z), Normal = new Vec3(0, 0, 1), ToleranceLabel = tolerance, Probe = probe };
        }

        /// <summary>
        /// The date is fixed so the output does not depend on the clock. ZClear 50, approach 2 and
        /// feed 500 are the values the move assertions trace.
        /// </summary>
        private static FenviviaExportData Data(List<MeasPoint> points) => new FenviviaExportData
        {
            Date = new DateTime(2024, 3, 5, 14, 7, 9), UcsName = "Zakladni", Probe = T1, ApproachDistance = 2,
            ZClear = 50, Feed = 500, Points = points,
            Tolerances = new List<ToleranceDef> { new ToleranceDef { Label = "TOL", Upper = 0.1, Lower = -0.05 } }
        };

        /// <summary>
        /// The written bytes are kept for the BOM and formatting checks, and the parsed document
        /// for the structure checks. ToArray still works if the writer has closed the stream, and
        /// the new stream starts at position zero.
        /// </summary>
        private static (byte[] bytes, XDocument doc) Write(Action<MemoryStream> write)
        {
            var ms = new MemoryStream();
            write(ms);
            byte[] bytes = ms.ToArray();
            return (bytes, XDocument.Load(new MemoryStream(bytes)));
        }

        /// <summary>
        /// The explicit string cast of a missing attribute gives null, which is how an absent
        /// UseForC shows up.
        /// </summary>
        private static string[] Attrs(IEnumerable<XElement> elements, string name) => elements.Select(e => (string)e.Attribute(name)).ToArray();

        [Fact]
        public void MeasureGroupsPointsByProbeWithContactAndMoves()
        {
            var t2 = new Probe { Name = "T2", Diameter = 1 };
            // C has its own Probe instance named T1 and lands in A's group, so points are grouped
            // by probe name, not by reference. IDs follow the groups: A is P0001, C is P0002 and B
            // is P0003.
            var data = Data(new List<MeasPoint>
            {
                Point("A", 10, 20, 5), Point("B", 1, 1, 1, probe: t2), Point("C", 0, 0, 0, probe: new Probe { Name = "T1", Diameter = 3 })
            });
            XDocument doc = Write(ms => FenviviaWriter.WriteMeasure(data, ms)).doc;

            // Each probe name appears once in the header, in group order.
            Assert.Equal(new[] { "T1", "T2" }, Attrs(doc.Descendants("Header").Elements("Probe"), "name"));
            var groups = doc.Descendants("Features").Elements("Points").ToList();
            Assert.Equal(new[] { "P0001", "P0002" }, Attrs(groups[0].Elements("Point"), "featureID"));
            Assert.Equal(new[] { "P0003" }, Attrs(groups[1].Elements("Point"), "featureID"));
            Assert.Equal("T2", (string)groups[1].Element("Point").Attribute("probe"));
            Assert.Equal("50", (string)doc.Descendants("Operation").Single().Attribute("ZClear"));

            XElement a = groups[0].Element("Point");
            XElement inner = a.Element("Point");
            // Local coordinates are written with four decimals, and normal components with eight.
            Assert.Equal(new[] { "10.0000", "20.0000", "5.0000" }, new[] { "X", "Y", "Z" }.Select(n => (string)inner.Element("localPoint").Attribute(n)));
            Assert.Equal("1.00000000", (string)inner.Element("localNormal").Attribute("DZ"));
            Assert.Equal("TOL", (string)inner.Descendants("toleranceLabelRef").Single());
            // Ball centre 1.5 above, approach 2 further, clearance at ZClear; retract the other way.
            Assert.Equal(new[] { "50.0000", "8.5000" }, Attrs(a.Element("ApproachMoves").Descendants("Point"), "Z"));
            // Retract reverses the approach: from the ball centre at 5 + 1.5 + 2 = 8.5 back up to
            // ZClear 50, each move at Feed 500.
            Assert.Equal(new[] { "8.5000", "50.0000" }, Attrs(a.Element("RetractMoves").Descendants("Point"), "Z"));
            Assert.Equal(new[] { "500", "500" }, Attrs(a.Element("RetractMoves").Descendants("Point"), "Feed"));

            XElement tol = doc.Root.Element("Tolerances").Element("TOLPOS");
            // isDefault is written as False for a tolerance defined in the list.
            Assert.Equal(new[] { "TOL", "0.1", "-0.05", "False" }, new[] { "label", "upperTol", "lowerTol", "isDefault" }.Select(n => (string)tol.Attribute(n)));

            // A point without a tolerance stops the export before anything is written.
            data.Points.Add(Point("D", 0, 0, 0, tolerance: ""));
            var empty = new MemoryStream();
            // D has an empty tolerance label, and the writer throws naming the point.
            Assert.Equal("Bod D nemá toleranci.", Assert.Throws<InvalidOperationException>(() => FenviviaWriter.WriteMeasure(data, empty)).Message);
            // An empty stream proves that validation runs before any output is written.
            Assert.Equal(0, empty.Length);
        }

        [Fact]
        public void PresetWritesPlaneAndLinesCompactWithBom()
        {
            // Preset data has no Points list, because its points come from the features.
            var data = Data(null);
            data.Nominal = new Vec3(0, 0, 10);
            data.Features = new List<FenviviaFeature>
            {
                new FenviviaFeature { Kind = FenviviaFeatureKind.Plane, Label = "Rovina Z", FeatureId = "N0001",
                                      Points = Enumerable.Range(0, 4).Select(i => Point("Z" + i, i, i, 10, null)).ToList() },
                new FenviviaFeature { Kind = FenviviaFeatureKind.Line, Label = "Přímka 1", FeatureId = "L0001", UseForC = true,
                                      Points = new List<MeasPoint> { Point("L1", -10, -30, 7, null), Point("L2", 10, -30, 7, null) } },
                new FenviviaFeature { Kind = FenviviaFeatureKind.Line, Label = "Přímka 2", FeatureId = "L0002",
                                      Points = new List<MeasPoint> { Point("L3", 15, -25, 7, null) } }
            };
            var (bytes, doc) = Write(ms => FenviviaWriter.WritePreset(data, ms));

            // The output begins with the UTF-8 byte order mark EF BB BF. The text check below
            // decodes after those three bytes.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            string text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            Assert.Contains("<toleranceLabelRef/>", text);
            // Empty elements are written as <name/> with no space before the slash.
            Assert.DoesNotContain(" />", text);

            var features = doc.Descendants("Features").Single().Elements().ToList();
            Assert.Equal(new[] { "Plane", "Line", "Line" }, features.Select(f => f.Name.LocalName));
            Assert.Equal(new[] { "N0001", "L0001", "L0002" }, Attrs(features, "featureID"));
            // UseForC is written as "Y" only when set, and is omitted otherwise.
            Assert.Equal(new[] { null, "Y", null }, Attrs(features, "UseForC"));
            Assert.Equal("Přímka 1", (string)features[1].Element("Points").Attribute("label"));
            // Point IDs run on across features: the plane's four points take P0001–P0004, so the
            // first line's points become P0005 and P0006.
            Assert.Equal(new[] { "P0005", "P0006" }, Attrs(features[1].Element("Points").Elements("Point"), "featureID"));
            XElement step = doc.Descendants("step").Single();
            // NominalZ comes from Nominal.Z, which is 10 here.
            Assert.Equal(new[] { "preset", "10.0000" }, new[] { (string)step.Attribute("type"), (string)step.Attribute("NominalZ") });
            Assert.Single(doc.Descendants("Header").Elements("Probe"));
        }

        [Fact]
        public void StepPointsAndDirectionsTurnIntoTheUcsInPlace()
        {
            // The header file name and the first point's label contain a semicolon and
            // parentheses, and a comment holds a DIRECTION. Only real entity lists may be changed.
            const string head = "ISO-10303-21;\r\nHEADER;\r\nFILE_NAME('díl;1.stp','2024',(''),(''),'a','b','');\r\nENDSEC;\r\nDATA;\r\n";
            const string data = "#1=CARTESIAN_POINT('p;(1.,2.,3.)',\r\n  ({0}));\r\n/* #9=DIRECTION('',(1.,0.,0.)); */\r\n" +
                                "#2=DIRECTION('',({1}));\r\n#3=CARTESIAN_POINT('',(1.5,2.5));\r\n#4=PLANE('',#5);\r\nENDSEC;\r\nEND-ISO-10303-21;\r\n";
            string path = Path.Combine(Path.GetTempPath(), "measpoints-" + Guid.NewGuid().ToString("N") + ".stp");
            File.WriteAllBytes(path, Encoding.UTF8.GetBytes(head + string.Format(data, "50.,30.,50.", "1.,0.,0.")));

            Assert.True(StepTransform.TransformToUcs(path, ModelTests.Zakladni, out string summary), summary);
            // The comparison is byte-exact. Only the two number lists change: (50,30,50) becomes
            // (0,0,10) and (1,0,0) becomes (0,-1,0). The line breaks, the commented entity and the
            // 2D point stay as they were.
            Assert.Equal(Encoding.UTF8.GetBytes(head + string.Format(data, "0.,0.,10.", "0.,-1.,0.")), File.ReadAllBytes(path));
            Assert.Contains("4 entit, 1 CARTESIAN_POINT, 1 DIRECTION, 1 2D ponecháno", summary);

            // Without a DATA section the transform returns false and reports why in the summary.
            File.WriteAllText(path, head.Replace("DATA;", "") + "END-ISO-10303-21;\r\n");
            Assert.False(StepTransform.TransformToUcs(path, ModelTests.Zakladni, out summary));
            Assert.Contains("nemá sekci DATA", summary);
        }

        [Fact]
        public void ProjectFileRoundTripsUcsTopAndPoints()
        {
            var t2 = new Probe { Name = "T2" };
            // 0.1 + 0.2 is not exactly 0.3, so the saved ZClear must keep full double precision to
            // compare equal after loading.
            var project = new MeasProject { Type = MeasType.Preset, Probe = T1, ZClear = 0.1 + 0.2 };
            project.ChangeUcs(ModelTests.Zakladni);
            project.SetPresetTop(new Box3(new Vec3(-15, -30, 0), new Vec3(15, 30, 10.123456789)), 5, 3);
            // 1/3 has no short decimal form, so the position also checks full precision.
            var free = Point("X", 1.0 / 3, 2, 3, "TOL", t2);
            free.FaceColor = Color.FromArgb(255, 128, 0);
            project.Points.Add(free);
            string path = Path.Combine(Path.GetTempPath(), "measpoints-" + Guid.NewGuid().ToString("N") + ".project.xml");

            ProjectFile.FromProject(project, "part.elt").Save(path);
            ProjectFile file = ProjectFile.Load(path);

            Assert.Equal((MeasType.Preset, "T1", 0.1 + 0.2), (file.Type, file.Probe.Name, file.Values.ZClear));
            UcsFrame ucs = file.GetUcs();
            Assert.Equal("Zakladni", ucs.Name);
            Assert.Equal(new[] { ModelTests.Zakladni.Origin, ModelTests.Zakladni.XAxis, ModelTests.Zakladni.YAxis, ModelTests.Zakladni.ZAxis },
                         new[] { ucs.Origin, ucs.XAxis, ucs.YAxis, ucs.ZAxis });
            Assert.Equal((project.PresetTop.Min, project.PresetTop.Max), (file.GetPresetTop().Min, file.GetPresetTop().Max));

            var asked = new List<string>();
            // The resolver records every name it is asked for. It returns t2 for "T2" and null
            // otherwise, so the loaded point's probe must be that same instance.
            List<MeasPoint> points = file.GetPoints(name => { asked.Add(name); return name == "T2" ? t2 : null; });
            Assert.Equal(project.Points.Select(p => (p.Name, p.Feature, p.Position, p.Normal, p.FaceColor.ToArgb(), p.ToleranceLabel, p.Probe)),
                         points.Select(p => (p.Name, p.Feature, p.Position, p.Normal, p.FaceColor.ToArgb(), p.ToleranceLabel, p.Probe)));
            // The resolver is asked with a null name exactly eight times, so points saved without
            // a probe still pass through it.
            Assert.Equal(8, asked.Count(n => n == null));
            // ToArgb cannot tell Color.Empty from transparent black, so IsEmpty checks that an
            // unset colour loads back as Empty.
            Assert.True(points[0].FaceColor.IsEmpty);
        }
    }
}
