/*
 * Builds the preset points in UCS coordinates: two points on each of the four side walls of the
 * top face box (at the edge offset from the corners and the depth below the top, normals pointing
 * out of the box), the four "Rovina Z" points mirrored from one picked point about the UCS X and
 * Y axes, and the nominal centre of the top face.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeasPoints.Model
{
    /// <summary>Body presetu: čtyři přímky na stěnách pod horní plochou a rovina Z.</summary>
    public static class PresetGenerator
    {
        /// <summary>Prvek s body roviny Z.</summary>
        public const string PlaneFeature = "Rovina Z";

        /// <summary>Název přímky i = 1..4; přímka 1 (L0001) určuje směr C.</summary>
        public static string LineLabel(int i) => "Přímka " + i;

        /// <summary>
        /// Body přímek: po dvou na každé stěně (odstup od rohů, hloubka pod horní plochou), normála ven ze skříňky.
        /// </summary>
        public static List<MeasPoint> LinePoints(Box3 top, double edgeOffset, double depth)
        {
            double sx = top.Max.X - top.Min.X, sy = top.Max.Y - top.Min.Y;
            if (sx < 2 * edgeOffset || sy < 2 * edgeOffset)
                throw new InvalidOperationException(string.Format(
                    "Horní plocha ({0:0.###} × {1:0.###} mm) je pro odstup bodů od okraje {2:0.###} mm příliš malá.",
                    sx, sy, edgeOffset));
            Vec3 a = top.Min, b = top.Max;
            double z = b.Z - depth, e = edgeOffset;
            // Counter-clockwise seen from above: 1 wall Y = min (along +X), 2 X = max, 3 Y = max, 4 X = min.
            var points = new List<MeasPoint>();
            AddLine(points, 1, new Vec3(a.X + e, a.Y, z), new Vec3(b.X - e, a.Y, z), new Vec3(0, -1, 0));
            AddLine(points, 2, new Vec3(b.X, a.Y + e, z), new Vec3(b.X, b.Y - e, z), new Vec3(1, 0, 0));
            AddLine(points, 3, new Vec3(b.X - e, b.Y, z), new Vec3(a.X + e, b.Y, z), new Vec3(0, 1, 0));
            AddLine(points, 4, new Vec3(a.X, b.Y - e, z), new Vec3(a.X, a.Y + e, z), new Vec3(-1, 0, 0));
            return points;
        }

        /// <summary>Body roviny Z: zvolený bod zrcadlený podle os X a Y UCS – (x,y), (−x,y), (−x,−y), (x,−y).</summary>
        public static List<MeasPoint> MirrorPlanePoints(Vec3 point, Vec3 normal)
        {
            return new[] { (1, 1), (-1, 1), (-1, -1), (1, -1) }
                .Select(s => new MeasPoint
                {
                    Feature = PlaneFeature,
                    Position = new Vec3(s.Item1 * point.X, s.Item2 * point.Y, point.Z),
                    Normal = normal
                })
                .ToList();
        }

        /// <summary>Nominál presetu: střed horní plochy.</summary>
        public static Vec3 Nominal(Box3 top) =>
            new Vec3((top.Min.X + top.Max.X) / 2, (top.Min.Y + top.Max.Y) / 2, top.Max.Z);

        private static void AddLine(List<MeasPoint> points, int line, Vec3 p1, Vec3 p2, Vec3 normal)
        {
            points.Add(new MeasPoint { Feature = LineLabel(line), Position = p1, Normal = normal });
            points.Add(new MeasPoint { Feature = LineLabel(line), Position = p2, Normal = normal });
        }
    }
}
