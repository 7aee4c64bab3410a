/*
 * The work-in-progress project saved beside each export (<xml name>.project.xml) and loaded when
 * the dialog opens or the type changes: type, save time, part, UCS (name, origin, axes), probe
 * name, approach and clearance, the preset top box and the points. Plain XmlSerializer XML; numbers
 * are invariant and round-trip, face colours are stored as ARGB hex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using MeasPoints.Model;

namespace MeasPoints.Export
{
    /// <summary>Soubor rozpracovaného projektu (uloží se s exportem, načte se při otevření dialogu).</summary>
    [XmlRoot("MeasPointsProject")]
    public sealed class ProjectFile
    {
        /// <summary>
        /// Stored as an attribute holding the enum member name, so renaming a MeasType member stops
        /// older files from loading.
        /// </summary>
        [XmlAttribute] public MeasType Type { get; set; }
        /// <summary>
        /// Local time from DateTime.Now at FromProject, not at Save, so it marks when the snapshot
        /// was taken.
        /// </summary>
        [XmlAttribute] public DateTime Saved { get; set; }
        [XmlAttribute] public string PartPath { get; set; }
        public ProbeRef Probe { get; set; }
        public ProjectValues Values { get; set; }
        public UcsData Ucs { get; set; }
        public BoxData PresetTop { get; set; }
        /// <summary>
        /// The initializer lets FromProject add points without creating the list first, and a file
        /// with no Points element loads as an empty list rather than null.
        /// </summary>
        [XmlArrayItem("Point")] public List<PointData> Points { get; set; } = new List<PointData>();

        /// <summary>Soubor projektu vedle XML exportu: díl_Measure_Q.xml → díl_Measure_Q.project.xml.</summary>
        public static string PathForXml(string xmlPath)
        {
            // Path.ChangeExtension replaces only the last extension, so "part.v2.xml" becomes
            // "part.v2.project.xml"; a path without an extension just gets ".project.xml"
            // appended.
            return Path.ChangeExtension(xmlPath, ".project.xml");
        }

        public static ProjectFile FromProject(MeasProject project, string partPath)
        {
            // project.Ucs is dereferenced without a check, so a project without a UCS throws here.
            UcsFrame u = project.Ucs;
            // A null probe name or a null PresetTop is left out of the XML, and loading it back
            // gives null again.
            var file = new ProjectFile
            {
                Type = project.Type,
                Saved = DateTime.Now,
                PartPath = partPath,
                Probe = new ProbeRef { Name = project.Probe?.Name },
                Values = new ProjectValues { ApproachDistance = project.ApproachDistance, ZClear = project.ZClear },
                Ucs = new UcsData
                {
                    Name = u.Name, Origin = new Xyz(u.Origin), XAxis = new Xyz(u.XAxis),
                    YAxis = new Xyz(u.YAxis), ZAxis = new Xyz(u.ZAxis)
                },
                PresetTop = project.PresetTop == null
                    ? null
                    : new BoxData { Min = new Xyz(project.PresetTop.Min), Max = new Xyz(project.PresetTop.Max) }
            };
            // Points are copied in project order, and GetPoints rebuilds them in the same order;
            // Collision is not stored, so it is not restored.
            foreach (MeasPoint p in project.Points)
                file.Points.Add(new PointData
                {
                    Name = p.Name, Feature = p.Feature,
                    X = p.Position.X, Y = p.Position.Y, Z = p.Position.Z,
                    NX = p.Normal.X, NY = p.Normal.Y, NZ = p.Normal.Z,
                    Color = p.FaceColor.IsEmpty ? "" : p.FaceColor.ToArgb().ToString("X8", CultureInfo.InvariantCulture),
                    Tolerance = p.ToleranceLabel,
                    Probe = p.Probe?.Name
                });
            return file;
        }

        public void Save(string path)
        {
            // UTF8Encoding(false) writes no byte-order mark, and Indent keeps the file readable.
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            // XmlWriter.Create overwrites an existing file, and disposing the writer flushes it.
            using (var w = XmlWriter.Create(path, settings))
                new XmlSerializer(typeof(ProjectFile)).Serialize(w, this);
        }

        public static ProjectFile Load(string path)
        {
            // A missing file or malformed XML is not caught here; the exception reaches the
            // caller.
            using (var r = File.OpenRead(path))
                return (ProjectFile)new XmlSerializer(typeof(ProjectFile)).Deserialize(r);
        }

        public UcsFrame GetUcs()
        {
            // This expects the Ucs element and all four vectors to be present; a file that lacks
            // any of them throws a NullReferenceException.
            return new UcsFrame(Ucs.Name, Ucs.Origin.ToVec3(), Ucs.XAxis.ToVec3(), Ucs.YAxis.ToVec3(), Ucs.ZAxis.ToVec3());
        }

        /// <summary>Horní plocha presetu (souřadnice UCS), null když nebyla vybrána.</summary>
        public Box3 GetPresetTop()
        {
            // Once PresetTop is present, Min and Max are expected too.
            return PresetTop == null ? null : new Box3(PresetTop.Min.ToVec3(), PresetTop.Max.ToVec3());
        }

        /// <summary>Body projektu; dotyk bodu se dohledá podle uloženého jména (i prázdného) přes resolveProbe.</summary>
        public List<MeasPoint> GetPoints(Func<string, Probe> resolveProbe)
        {
            var points = new List<MeasPoint>();
            // Every point's probe is looked up through resolveProbe by its stored name, which is
            // null when the Probe attribute is missing.
            foreach (PointData p in Points)
                points.Add(new MeasPoint
                {
                    Name = p.Name,
                    Feature = p.Feature,
                    Position = new Vec3(p.X, p.Y, p.Z),
                    Normal = new Vec3(p.NX, p.NY, p.NZ),
                    FaceColor = string.IsNullOrEmpty(p.Color)
                        ? Color.Empty
                        : Color.FromArgb(int.Parse(p.Color, NumberStyles.HexNumber, CultureInfo.InvariantCulture)),
                    ToleranceLabel = p.Tolerance,
                    Probe = resolveProbe(p.Probe)
                });
            return points;
        }

        public sealed class ProbeRef
        {
            [XmlAttribute] public string Name { get; set; }
        }

        public sealed class ProjectValues
        {
            [XmlAttribute] public double ApproachDistance { get; set; }
            [XmlAttribute] public double ZClear { get; set; }
        }

        public sealed class UcsData
        {
            [XmlAttribute] public string Name { get; set; }
            public Xyz Origin { get; set; }
            public Xyz XAxis { get; set; }
            public Xyz YAxis { get; set; }
            public Xyz ZAxis { get; set; }
        }

        public sealed class BoxData
        {
            public Xyz Min { get; set; }
            public Xyz Max { get; set; }
        }

        public sealed class Xyz
        {
            [XmlAttribute] public double X { get; set; }
            [XmlAttribute] public double Y { get; set; }
            [XmlAttribute] public double Z { get; set; }

            /// <summary>
            /// XmlSerializer needs this parameterless constructor because Xyz also declares the
            /// Vec3 constructor.
            /// </summary>
            public Xyz() { }
            public Xyz(Vec3 v) { X = v.X; Y = v.Y; Z = v.Z; }
            public Vec3 ToVec3() => new Vec3(X, Y, Z);
        }

        /// <summary>Bod: jméno, prvek (null u volného bodu), poloha a normála v UCS, barva plochy (ARGB hex), tolerance, dotyk.</summary>
        public sealed class PointData
        {
            [XmlAttribute] public string Name { get; set; }
            /// <summary>
            /// A free point has a null Feature, so the attribute is left out and loads back as
            /// null.
            /// </summary>
            [XmlAttribute] public string Feature { get; set; }
            [XmlAttribute] public double X { get; set; }
            [XmlAttribute] public double Y { get; set; }
            [XmlAttribute] public double Z { get; set; }
            [XmlAttribute] public double NX { get; set; }
            [XmlAttribute] public double NY { get; set; }
            [XmlAttribute] public double NZ { get; set; }
            [XmlAttribute] public string Color { get; set; }
            [XmlAttribute] public string Tolerance { get; set; }
            [XmlAttribute] public string Probe { get; set; }
        }
    }
}
