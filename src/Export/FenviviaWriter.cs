/*
 * Serializes probe export data into a FENVIVIAData XML document, either as a point measurement or as a
 * preset made of planes and lines. Each public entry point validates its input. It then hands the
 * shared Write method its step labels, nominal offset, formatting choices and a callback that
 * writes the Features content. Write lays out a fixed skeleton in this order: header, one sequence
 * step, one operation, then the tolerance list. Every point goes through WritePoint, which
 * computes its contact and move points from the probe radius, and the output is UTF-8 with a byte
 * order mark.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using MeasPoints.Model;

namespace MeasPoints.Export
{
    /// <summary>
    /// Zapisuje kompletní FENVIVIA dokument — kořen, hlavička (soubor, UCS, sondy, verze),
    /// operace/kroky a tolerance.
    /// </summary>
    public static class FenviviaWriter
    {
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in every number written.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Used only for the header Date attribute.
        /// </summary>
        private static readonly CultureInfo Cz = CultureInfo.GetCultureInfo("cs-CZ");

        /// <summary>
        /// Creates or overwrites the file at path and closes it when writing ends, including when
        /// an exception is thrown.
        /// </summary>
        public static void WriteMeasure(FenviviaExportData data, string path)
        {
            using (var fs = File.Create(path))
                WriteMeasure(data, fs);
        }

        public static void WriteMeasure(FenviviaExportData data, Stream stream)
        {
            // Throws before any XML is built, so invalid data puts nothing into the stream.
            ValidateMeasure(data);

            // Groups points by probe name in the order each name first appears, keyed by the first
            // Probe object met with that name. Points A and C on T1 and B on T2, given as A, B, C,
            // give the groups T1: A, C and T2: B.
            var groups = new List<KeyValuePair<Probe, List<MeasPoint>>>();
            foreach (var p in data.Points)
            {
                var probe = ProbeOf(data, p);
                // Matching is by Name only, so two Probe objects with the same name share a
                // group and only the first one reaches the header.
                var idx = groups.FindIndex(x => x.Key.Name == probe.Name);
                if (idx < 0)
                    groups.Add(new KeyValuePair<Probe, List<MeasPoint>>(probe, new List<MeasPoint> { p }));
                else
                    groups[idx].Value.Add(p);
            }
            // One header Probe entry per group, in group order.
            var probes = groups.ConvertAll(x => x.Key);

            // Measurement uses a zero nominal offset and two-space indentation, and keeps the "
            // />" form of empty elements.
            Write(data, probes, stream,
                "QMeasure", "measure", "QUALITYMEASURE",
                new Vec3(0, 0, 0),
                indentChars: "  ",
                compactEmptyElements: false,
                writeFeatures: w =>
                {
                    // The counter runs across all groups, so point indices and P-numbered feature
                    // IDs are unique in the file; in the example above, A, C and B get 1, 2 and 3.
                    int n = 0;
                    foreach (var group in groups)
                    {
                        // Body se seskupují do <Points> podle sondy.
                        w.WriteStartElement("Points");
                        WriteAttr(w, "version", "1");
                        WriteAttr(w, "label", "Points");
                        WriteAttr(w, "featureID", "T0000");
                        WriteAttr(w, "guid", "1");
                        foreach (var p in group.Value)
                            WritePoint(w, data, p, ++n, "FM");
                        w.WriteEndElement();
                    }
                });
        }

        public static void WritePreset(FenviviaExportData data, string path)
        {
            using (var fs = File.Create(path))
                WritePreset(data, fs);
        }

        public static void WritePreset(FenviviaExportData data, Stream stream)
        {
            ValidatePreset(data);
            // The header lists only data.Probe, and the step offset comes from data.Nominal;
            // output uses tab indentation and compact empty elements.
            Write(data, new List<Probe> { data.Probe }, stream,
                "Preset4LinesZPlane", "preset", "PRESET4LINESZPLANE",
                data.Nominal,
                indentChars: "\t",
                compactEmptyElements: true,
                writeFeatures: w =>
                {
                    // Numbering is shared by all features, so the first point of the second
                    // feature continues after the last point of the first.
                    int n = 0;
                    foreach (var f in data.Features)
                    {
                        // Any kind other than Plane is written as Line.
                        w.WriteStartElement(f.Kind == FenviviaFeatureKind.Plane ? "Plane" : "Line");
                        WriteAttr(w, "version", "1");
                        WriteAttr(w, "label", f.Label);
                        WriteAttr(w, "featureID", f.FeatureId);
                        WriteAttr(w, "guid", "1");
                        // When UseForC is false the attribute is left out entirely rather than
                        // written as N.
                        if (f.UseForC)
                            WriteAttr(w, "UseForC", "Y");

                        // Each feature wraps its points in a Points element labelled like the
                        // feature itself.
                        w.WriteStartElement("Points");
                        WriteAttr(w, "version", "1");
                        WriteAttr(w, "label", f.Label);
                        foreach (var p in f.Points)
                            WritePoint(w, data, p, ++n, "F");
                        w.WriteEndElement();

                        w.WriteEndElement();
                    }
                });
        }

        // ---------------- společné ----------------

        private static void Write(
            FenviviaExportData data, IList<Probe> probes, Stream stream,
            string stepName, string stepType, string template, Vec3 nominal,
            string indentChars, bool compactEmptyElements,
            Action<XmlWriter> writeFeatures)
        {
            // This encoding has no byte order mark; the mark is written by hand together with the
            // final text.
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = indentChars,
                NewLineChars = "\r\n",
                Encoding = new UTF8Encoding(false)
            };

            // XmlWriter jen do paměti — výsledný text se pak ještě upraví.
            var ms = new MemoryStream();
            string body;
            // Disposing the writer at the end of this block flushes its buffered output into ms,
            // which is why the bytes are read only after the block.
            using (var w = XmlWriter.Create(ms, settings))
            {
                w.WriteStartDocument();
                w.WriteStartElement("FENVIVIAData");

                // Elements under the root must come in the order Header, Sequence, Operations,
                // Tolerances.
                WriteHeader(w, data, probes);

                // <Sequence>
                w.WriteStartElement("Sequence");
                // The single step points to the single operation OP0 written below; both must
                // carry that identifier to stay linked.
                w.WriteStartElement("step");
                WriteAttr(w, "index", "1");
                WriteAttr(w, "name", stepName);
                WriteAttr(w, "type", stepType);
                WriteAttr(w, "template", template);
                // Nominal values use four decimals, like all other coordinates.
                WriteAttr(w, "NominalX", Coord(nominal.X));
                WriteAttr(w, "NominalY", Coord(nominal.Y));
                WriteAttr(w, "NominalZ", Coord(nominal.Z));
                WriteAttr(w, "operationRef", "OP0");
                WriteAttr(w, "version", "1");
                WriteAttr(w, "guid", "0");
                w.WriteEndElement();
                w.WriteEndElement();

                // <Operations>
                w.WriteStartElement("Operations");
                w.WriteStartElement("Operation");
                WriteAttr(w, "version", "1");
                WriteAttr(w, "operationID", "OP0");
                WriteAttr(w, "guid", "12");
                // ZClear appears with the same value on both Operation and OperationHeader.
                WriteAttr(w, "ZClear", Num(data.ZClear));

                w.WriteStartElement("OperationHeader");
                WriteAttr(w, "ZClear", Num(data.ZClear));
                WriteAttr(w, "description", "");
                WriteAttr(w, "version", "1");
                w.WriteEndElement();

                w.WriteStartElement("Features");
                WriteAttr(w, "version", "1");
                // The callback must leave the writer at the depth it found it, because the
                // following WriteEndElement calls close Features, Operation and Operations.
                writeFeatures(w);
                w.WriteEndElement();

                w.WriteEndElement();
                w.WriteEndElement();

                // <Tolerances>
                WriteTolerances(w, data.Tolerances);

                w.WriteEndElement();
                w.WriteEndDocument();
            }

            // Decoded to a string so the text can still be adjusted; the writer emitted no
            // preamble, so none ends up in body.
            body = Encoding.UTF8.GetString(ms.ToArray());
            // For example, <toleranceLabelRef /> becomes <toleranceLabelRef/>.
            if (compactEmptyElements)
            {
                // Preset používá prázdné elementy bez mezery před „/>".
                body = body.Replace(" />", "/>");
            }

            // The mark goes first and the text after it, so the output always starts with a UTF-8
            // byte order mark; the stream is written but not closed here.
            var bom = new UTF8Encoding(true).GetPreamble();
            stream.Write(bom, 0, bom.Length);
            var bytes = new UTF8Encoding(false).GetBytes(body);
            stream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteHeader(XmlWriter w, FenviviaExportData d, IList<Probe> probes)
        {
            w.WriteStartElement("Header");
            // Null paths and names become empty attributes instead of being left out.
            WriteAttr(w, "partName", d.PartPath ?? "");
            WriteAttr(w, "xmlName", d.XmlPath ?? "");
            WriteAttr(w, "postOutputFile", "dummy");
            WriteAttr(w, "postProcessor", "dummy");
            // Day and month without leading zeros and a 24-hour clock, using Czech culture.
            WriteAttr(w, "Date", d.Date.ToString("d.M.yyyy H:mm:ss", Cz));
            WriteAttr(w, "User", "");
            WriteAttr(w, "version", "10");

            w.WriteStartElement("UCS");
            WriteAttr(w, "name", d.UcsName ?? "");
            // An identity rotation and a zero translation are always written; only the UCS name
            // comes from the data.
            WriteAttr(w, "Rotation", "1.00 0.00 0.00 0.00 1.00 0.00 0.00 0.00 1.00");
            WriteAttr(w, "Translation", "0.00 0.00 0.00");
            WriteAttr(w, "version", "1");
            w.WriteEndElement();

            foreach (var p in probes)
            {
                w.WriteStartElement("Probe");
                WriteAttr(w, "name", p.Name ?? "");
                WriteAttr(w, "Description", p.Description ?? "");
                WriteAttr(w, "Diameter", Num(p.Diameter));
                // An empty or null probe type defaults to Sphere.
                WriteAttr(w, "ProbeType", string.IsNullOrEmpty(p.ProbeType) ? "Sphere" : p.ProbeType);
                // Probe distances go through Num, so they carry up to 15 significant digits rather
                // than a fixed number of decimals.
                WriteAttr(w, "APPRCH", Num(p.Approach));
                WriteAttr(w, "RETRCT", Num(p.Retract));
                WriteAttr(w, "SEARCH", Num(p.Search));
                WriteAttr(w, "SENSOR", p.Sensor ?? "");
                WriteAttr(w, "toolNumber", p.ToolNumber.ToString(Inv));
                w.WriteEndElement();
            }

            w.WriteEndElement();
        }

        /// <summary>
        /// Writes one Point element with its geometry, tolerance link, and approach and retract
        /// moves. The index feeds both the index attribute and the feature ID: 7 gives index 7 and
        /// featureID P0007.
        /// </summary>
        private static void WritePoint(XmlWriter w, FenviviaExportData d, MeasPoint mp, int index, string selectClass)
        {
            var probe = ProbeOf(d, mp);
            // The path calculation takes a radius, so the diameter is halved: a 6 mm sphere gives
            // 3.
            double radius = probe.Diameter / 2;
            // Takes the point position, normal, probe radius, the export-wide approach distance
            // and ZClear, and yields the Contact, Approach and Clearance points used below.
            ProbePath path = PathCalculator.Compute(mp.Position, mp.Normal, radius, d.ApproachDistance, d.ZClear);

            // One export-wide value fills approach, retract and search on every point, apart from
            // the probe's own distances written in the header.
            var legacyDistance = Num(d.ApproachDistance);

            w.WriteStartElement("Point");
            WriteAttr(w, "version", "1");
            WriteAttr(w, "prompt", "Point");
            WriteAttr(w, "selectClass", selectClass);
            WriteAttr(w, "State", "P");
            WriteAttr(w, "guid", "1");
            WriteAttr(w, "featureID", "P" + index.ToString("0000", Inv));
            WriteAttr(w, "index", index.ToString(Inv));
            WriteAttr(w, "figID", "1");
            WriteAttr(w, "sensorID", probe.Sensor ?? "");
            WriteAttr(w, "probe", probe.Name ?? "");
            WriteAttr(w, "approach", legacyDistance);
            WriteAttr(w, "retract", legacyDistance);
            WriteAttr(w, "search", legacyDistance);
            WriteAttr(w, "zclear", Num(d.ZClear));
            WriteAttr(w, "gap", "0");
            WriteAttr(w, "manual", "N");

            w.WriteStartElement("Point");
            w.WriteStartElement("localPoint");
            // The written local point is the computed contact point, not the raw position.
            WriteAttr(w, "X", Coord(path.Contact.X));
            WriteAttr(w, "Y", Coord(path.Contact.Y));
            WriteAttr(w, "Z", Coord(path.Contact.Z));
            w.WriteEndElement();

            w.WriteStartElement("localNormal");
            // The normal is written as given, with eight decimals.
            WriteAttr(w, "DX", Vector(mp.Normal.X));
            WriteAttr(w, "DY", Vector(mp.Normal.Y));
            WriteAttr(w, "DZ", Vector(mp.Normal.Z));
            w.WriteEndElement();

            w.WriteStartElement("tolerances");
            w.WriteStartElement("toleranceLabelRef");
            // With no label the element stays empty.
            if (!string.IsNullOrEmpty(mp.ToleranceLabel))
                w.WriteString(mp.ToleranceLabel);
            w.WriteEndElement();
            w.WriteEndElement();

            w.WriteEndElement();

            string feed = Num(d.Feed);

            // Approach goes from the clearance point to the approach point; retract walks the same
            // two points in reverse, all at one feed.
            w.WriteStartElement("ApproachMoves");
            WriteMove(w, path.Clearance, feed);
            WriteMove(w, path.Approach, feed);
            w.WriteEndElement();

            w.WriteStartElement("RetractMoves");
            WriteMove(w, path.Approach, feed);
            WriteMove(w, path.Clearance, feed);
            w.WriteEndElement();

            w.WriteEndElement();
        }

        /// <summary>
        /// Each move is a move element wrapping a Point with the feed and four-decimal coordinates.
        /// </summary>
        private static void WriteMove(XmlWriter w, Vec3 p, string feed)
        {
            w.WriteStartElement("move");
            WriteAttr(w, "version", "1");
            w.WriteStartElement("Point");
            WriteAttr(w, "Feed", feed);
            WriteAttr(w, "X", Coord(p.X));
            WriteAttr(w, "Y", Coord(p.Y));
            WriteAttr(w, "Z", Coord(p.Z));
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void WriteTolerances(XmlWriter w, IList<ToleranceDef> tolerances)
        {
            // Every tolerance gets isDefault False; an empty list still writes an empty Tolerances
            // element.
            w.WriteStartElement("Tolerances");
            foreach (var t in tolerances)
            {
                w.WriteStartElement("TOLPOS");
                WriteAttr(w, "version", "1");
                WriteAttr(w, "label", t.Label);
                WriteAttr(w, "upperTol", Num(t.Upper));
                WriteAttr(w, "lowerTol", Num(t.Lower));
                WriteAttr(w, "isDefault", "False");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        // ---------------- pomocné ----------------

        private static Probe ProbeOf(FenviviaExportData d, MeasPoint p)
        {
            // A point's own probe wins; otherwise the export's default probe is used, which may
            // itself be null.
            return p.Probe ?? d.Probe;
        }

        private static void ValidateMeasure(FenviviaExportData d)
        {
            // Measurement needs at least one point, and each point needs a probe, its own or the
            // default, and a non-empty tolerance label. The first failing point stops the check,
            // with its name in the message.
            if (d.Points == null || d.Points.Count == 0)
                throw new InvalidOperationException("Seznam bodů je prázdný.");
            foreach (var p in d.Points)
            {
                if (ProbeOf(d, p) == null)
                    throw new InvalidOperationException("Bod " + p.Name + " nemá dotyk.");
                if (string.IsNullOrEmpty(p.ToleranceLabel))
                    throw new InvalidOperationException("Bod " + p.Name + " nemá toleranci.");
            }
        }

        private static void ValidatePreset(FenviviaExportData d)
        {
            // Preset needs the default probe and at least one feature, each with at least one
            // point. Tolerance labels are not checked here, so preset points may write an empty
            // toleranceLabelRef.
            if (d.Probe == null)
                throw new InvalidOperationException("Není zvolen dotyk.");
            if (d.Features == null || d.Features.Count == 0)
                throw new InvalidOperationException("Preset nemá žádné prvky.");
            foreach (var f in d.Features)
            {
                if (f.Points == null || f.Points.Count == 0)
                    throw new InvalidOperationException("Prvek „" + f.Label + "“ nemá body.");
            }
        }

        private static void WriteAttr(XmlWriter w, string name, string value)
        {
            w.WriteAttributeString(name, value);
        }

        private static string Coord(double v)
        {
            // Four fixed decimals: 0.123456 becomes 0.1235.
            return Fixed(v, 4);
        }

        private static string Vector(double v)
        {
            // Normal components get eight fixed decimals.
            return Fixed(v, 8);
        }

        private static string Fixed(double v, int decimals)
        {
            // Rounds first, with midpoints away from zero, so the printed digits come from this
            // rounding rather than from the formatter.
            v = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
            // Replaces a negative zero, such as -0.00003 rounded to -0, with positive zero so it
            // formats as 0.0000.
            if (v == 0) v = 0;
            return v.ToString("F" + decimals, Inv);
        }

        private static string Num(double v)
        {
            // Values within 1e-12 of zero, floating-point noise included, are written as 0.
            if (Math.Abs(v) < 1e-12) v = 0;
            // G15 drops trailing zeros and binary noise: 0.1 + 0.2 is written as 0.3, and 5.0 as
            // 5.
            return v.ToString("G15", Inv);
        }
    }
}
