/*
 * Stand-in for the running Cimatron application (the CAD system the add-in lives in): the part
 * read from a small text file, its entities, the fixed view, the STEP export, and the host-facing
 * calls (load a part, set the main window and the output, and the user's clicks, drags and Esc).
 *
 * Part file, one item a line ('#' at the line start = comment, numbers invariant, colours #RRGGBB):
 *   title <name>                     document title
 *   type cmPart|cmAssembly           document type
 *   box <name> x0 y0 z0 x1 y1 z1 <colour> [<side>=<colour> ...]
 *                                    axis-aligned box body, six faces; side is one of
 *                                    -X +X -Y +Y -Z +Z (the face whose outward normal it is)
 *   ucs <name> ox oy oz xx xy xz yx yy yz [active]
 *                                    UCS frame: origin, X and Y axis (Z = X x Y); the one marked
 *                                    active (else the first) is the active UCS
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using interop.CIMMiscAPI;
using interop.CimatronE;
using interop.CimServicesAPI;

namespace CimatronStandIn
{
    /// <summary>The running stand-in application; the host loads a part and passes the user's actions.</summary>
    public sealed class StandInApp : IApplication
    {
        /// <summary>A point counts as lying on a face within this distance (mm).</summary>
        public const double FaceTolerance = 0.01;

        internal readonly List<DisplayFigure> Figures = new List<DisplayFigure>();
        internal int LastFigureId;
        internal InteractiveSelectionClass Selection;
        private readonly View _view;

        private StandInApp(Part part)
        {
            Part = part;
            _view = new View(this);
        }

        /// <summary>The application the API's access routes return; null until a part is loaded.</summary>
        public static StandInApp Running { get; private set; }

        /// <summary>Reads the part file and makes it the running application's active document.</summary>
        public static StandInApp Load(string partPath)
        {
            return Running = new StandInApp(Part.Read(partPath));
        }

        public Part Part { get; }
        public IntPtr MainWindow { get; set; }
        /// <summary>Where RedrawFrame writes its line.</summary>
        public TextWriter Output { get; set; } = Console.Out;

        public string Version => "1.0 (stand-in)";
        public int GetMainHWND() => unchecked((int)MainWindow.ToInt64());
        public ICimDocument GetActiveDoc() => Part;
        public object GetDI() => new DataInterface();
        public object GetActiveViewOpenGlService() => _view;

        /// <summary>A click at a model point: "Pressed", then the pick there.</summary>
        public void Click(double[] point)
        {
            Mouse("Pressed", point);
            Pick(point);
        }

        /// <summary>"Pressed" at from, "Dragged" at to, then the pick at to.</summary>
        public void Drag(double[] from, double[] to)
        {
            Mouse("Pressed", from);
            Mouse("Dragged", to);
            Pick(to);
        }

        /// <summary>Esc ends picking.</summary>
        public void Escape()
        {
            Selection?.Stop();
        }

        private void Mouse(string kind, double[] point)
        {
            _view.ToScreen(point, out double x, out double y);
            Selection?.RaiseMouse(kind, (int)Math.Round(x), (int)Math.Round(y), Part.FaceAt(point, out _, out _));
        }

        private void Pick(double[] point)
        {
            var face = Part.FaceAt(point, out double u, out double v);
            if (face != null)
                Selection?.RaiseFace(face, u, v);
            else
                Mouse("NoEntity", point);
        }
    }

    /// <summary>The active document: bodies with their faces, and UCS frames.</summary>
    public sealed class Part : ICimDocument
    {
        private readonly string _path;

        private Part(string path)
        {
            _path = Path.GetFullPath(path);
        }

        public string Title { get; private set; }
        public DocumentEnumType Type { get; private set; }
        internal List<Body> Bodies { get; } = new List<Body>();
        internal List<Ucs> Frames { get; } = new List<Ucs>();
        internal Ucs ActiveUcs { get; private set; }

        public string GetPath() => _path;
        /// <summary>The stand-in never edits the part.</summary>
        public bool IsModified() => false;

        public static Part Read(string path)
        {
            var part = new Part(path) { Title = Path.GetFileNameWithoutExtension(path) };
            int n = 0;
            foreach (var line in File.ReadAllLines(path))
            {
                n++;
                var t = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0 || t[0].StartsWith("#"))
                    continue;
                try
                {
                    switch (t[0])
                    {
                        case "title": part.Title = t[1]; break;
                        case "type": part.Type = (DocumentEnumType)Enum.Parse(typeof(DocumentEnumType), t[1]); break;
                        case "box": part.Bodies.Add(new Body(t)); break;
                        case "ucs":
                            var ucs = new Ucs(t[1], Nums(t, 2, 3), Nums(t, 5, 3), Nums(t, 8, 3));
                            part.Frames.Add(ucs);
                            if (t.Length > 11 && t[11] == "active") part.ActiveUcs = ucs;
                            break;
                        default: throw new FormatException("unknown item '" + t[0] + "'");
                    }
                }
                catch (Exception ex)
                {
                    throw new FormatException(path + ":" + n + ": " + ex.Message, ex);
                }
            }
            part.ActiveUcs = part.ActiveUcs ?? part.Frames.FirstOrDefault();
            return part;
        }

        internal static double[] Nums(string[] t, int start, int count)
        {
            return t.Skip(start).Take(count).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>The nearest face within FaceTolerance of the point (first of equals), or null.</summary>
        internal Face FaceAt(double[] point, out double u, out double v)
        {
            Face best = null;
            double bestDistance = StandInApp.FaceTolerance;
            u = v = 0;
            foreach (var f in Bodies.SelectMany(b => b.Faces))
            {
                double d = f.Distance(point, out double fu, out double fv);
                if (d <= bestDistance && (best == null || d < bestDistance))
                {
                    best = f; bestDistance = d; u = fu; v = fv;
                }
            }
            return best;
        }
    }

    /// <summary>An entity as both interop.CimServicesAPI and interop.CIMMiscAPI see it.</summary>
    internal class Entity : interop.CimServicesAPI.ICimEntity, interop.CIMMiscAPI.ICimEntity
    {
        public string Name { get; protected set; }
        public int Color { get; protected set; }
        public virtual object Geometry => null;
        public override string ToString() => Name;
    }

    /// <summary>An axis-aligned box made of six rectangular faces.</summary>
    internal sealed class Body : Entity
    {
        public readonly List<Face> Faces = new List<Face>();

        public Body(string[] t)
        {
            Name = t[1];
            double[] min = Part.Nums(t, 2, 3), max = Part.Nums(t, 5, 3);
            Color = Win32(t[8]);
            var sideColors = t.Skip(9).Select(s => s.Split('=')).ToDictionary(s => s[0], s => Win32(s[1]));
            for (int a = 0; a < 3; a++)
            {
                // Outward normal +a: origin on the max side, edges along the next two axes in
                // cyclic order (e_b x e_c = e_a); -a: origin at min, edges swapped.
                int b = (a + 1) % 3, c = (a + 2) % 3;
                double[] eb = Axis(b, max[b] - min[b]), ec = Axis(c, max[c] - min[c]);
                var top = (double[])min.Clone();
                top[a] = max[a];
                foreach (var plus in new[] { false, true })
                {
                    string side = (plus ? "+" : "-") + "XYZ"[a];
                    Faces.Add(new Face(Name + " " + side, plus ? top : min, plus ? eb : ec, plus ? ec : eb,
                                       sideColors.TryGetValue(side, out int clr) ? clr : Color));
                }
            }
        }

        public double[] Box() => Faces.Select(f => f.Box()).Aggregate((p, q) =>
            new[] { Math.Min(p[0], q[0]), Math.Min(p[1], q[1]), Math.Min(p[2], q[2]),
                    Math.Max(p[3], q[3]), Math.Max(p[4], q[4]), Math.Max(p[5], q[5]) });

        private static double[] Axis(int i, double length)
        {
            var a = new double[3];
            a[i] = length;
            return a;
        }

        private static int Win32(string html) => ColorTranslator.ToWin32(ColorTranslator.FromHtml(html));
    }

    /// <summary>Planar rectangle O + u*U + v*V, u and v in [0, 1], U perpendicular to V; U x V points out.</summary>
    internal sealed class Face : Entity, IGeom3DSurface
    {
        public readonly double[] O, U, V, N;

        public Face(string name, double[] o, double[] u, double[] v, int color)
        {
            Name = name; O = o; U = u; V = v; Color = color;
            N = Vec.Unit(Vec.Cross(u, v));
        }

        public override object Geometry => this;
        public T_SurfaceSense Sense => T_SurfaceSense.SURF_RIGHT_START;
        public T_SurfaceType SurfaceType => T_SurfaceType.Plane;
        public double[] NormalFromPoint(double x, double y, double z) => (double[])N.Clone();

        public double[] Box()
        {
            var corners = Corners();
            return Enumerable.Range(0, 6).Select(i => i < 3 ? corners.Min(p => p[i]) : corners.Max(p => p[i - 3])).ToArray();
        }

        public double[][] Corners() => new[] { O, Vec.Add(O, U),
            Vec.Add(O, Vec.Add(U, V)), Vec.Add(O, V) };

        /// <summary>Exact distance to the rectangle; u, v of the nearest point.</summary>
        public double Distance(double[] p, out double u, out double v)
        {
            var w = Vec.Sub(p, O);
            u = Math.Max(0, Math.Min(1, Vec.Dot(w, U) / Vec.Dot(U, U)));
            v = Math.Max(0, Math.Min(1, Vec.Dot(w, V) / Vec.Dot(V, V)));
            var q = Vec.Add(O, Vec.Add(Vec.Mul(U, u), Vec.Mul(V, v)));
            return Vec.Length(Vec.Sub(p, q));
        }
    }

    internal sealed class Ucs : Entity, IUcs
    {
        public readonly double[] Origin, X, Y, Z;

        public Ucs(string name, double[] origin, double[] x, double[] y)
        {
            Name = name; Origin = origin; X = Vec.Unit(x); Y = Vec.Unit(y); Z = Vec.Cross(X, Y);
        }
    }

    internal sealed class EntityList : interop.CimServicesAPI.ICimEntityList, interop.CIMMiscAPI.ICimEntityList
    {
        public readonly List<Entity> Items;

        public EntityList(IEnumerable<Entity> items)
        {
            Items = items.ToList();
        }

        public int Count => Items.Count;
        public void Remove(interop.CIMMiscAPI.ICimEntity entity) => Items.Remove((Entity)entity);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>Fixed top view: 4 px per mm, model (50, 30) at screen (400, 300), screen y down.</summary>
    internal sealed class View : IOpenGLService
    {
        private const double Scale = 4, CenterX = 50, CenterY = 30, ScreenX = 400, ScreenY = 300;
        private readonly StandInApp _app;

        public View(StandInApp app)
        {
            _app = app;
        }

        public void ToScreen(double[] world, out double x, out double y)
        {
            x = ScreenX + (world[0] - CenterX) * Scale;
            y = ScreenY - (world[1] - CenterY) * Scale;
        }

        public void ConvertWorldPointToDrawablePoint(double[] world, ref double x, ref double y) => ToScreen(world, out x, out y);

        public object ConvertDrawablePointToWorldPoint(int x, int y) =>
            new[] { CenterX + (x - ScreenX) / Scale, CenterY - (y - ScreenY) / Scale, 0.0 };

        /// <summary>"RedrawFrame: figures 2, sphere #32CD32 x2, cylinder #1E90FF x2" (shown figures only).</summary>
        public void RedrawFrame()
        {
            var shown = _app.Figures.Where(f => f.Show != 0).ToList();
            var kinds = shown.SelectMany(f => f.Primitives)
                             .GroupBy(p => string.Format("{0} #{1:X2}{2:X2}{3:X2}", p.Kind, p.Color & 0xFF, (p.Color >> 8) & 0xFF, (p.Color >> 16) & 0xFF))
                             .Select(g => ", " + g.Key + " x" + g.Count());
            _app.Output.WriteLine("RedrawFrame: figures " + shown.Count + string.Concat(kinds));
        }
    }

    /// <summary>STEP export: a PLANE with its AXIS2_PLACEMENT_3D and four corner points per face.</summary>
    internal sealed class DataInterface : IDI
    {
        public void Export(string eltPath, string basePath, EDIApplicationType type)
        {
            var part = Part.Read(eltPath);
            Write(basePath, part.Bodies.SelectMany(b => b.Faces), part.Frames);
        }

        public void ExportEntities(interop.CIMMiscAPI.ICimEntityList entities, string basePath, EDIApplicationType type)
        {
            Write(basePath, ((EntityList)entities).Items.SelectMany(e => (e as Body)?.Faces ?? new List<Face> { (Face)e }), new Ucs[0]);
        }

        private static void Write(string basePath, IEnumerable<Face> faces, IEnumerable<Ucs> frames)
        {
            var data = new List<string>();
            Func<string, string> add = record => { data.Add("#" + (data.Count + 1) + "=" + record + ";"); return "#" + data.Count; };
            Func<double[], string> nums = a => "(" + string.Join(",", a.Select(x => x.ToString("0.0#####", CultureInfo.InvariantCulture))) + ")";
            Func<string, double[], double[], double[], string> placement = (name, o, z, x) =>
                add("AXIS2_PLACEMENT_3D('" + name + "'," + add("CARTESIAN_POINT(''," + nums(o) + ")") + "," +
                    add("DIRECTION(''," + nums(z) + ")") + "," + add("DIRECTION(''," + nums(x) + ")") + ")");
            foreach (var f in faces)
            {
                add("PLANE('" + f.Name + "'," + placement("", f.O, f.N, Vec.Unit(f.U)) + ")");
                foreach (var c in f.Corners())
                    add("CARTESIAN_POINT(''," + nums(c) + ")");
            }
            foreach (var u in frames)
                placement(u.Name, u.Origin, u.Z, u.X);
            File.WriteAllLines(basePath + ".stp", new[]
            {
                "ISO-10303-21;", "HEADER;",
                "FILE_DESCRIPTION(('Cimatron stand-in export'),'2;1');",
                "FILE_NAME('" + Path.GetFileName(basePath) + ".stp','" + DateTime.Now.ToString("s", CultureInfo.InvariantCulture) +
                "',(''),(''),'CimatronStandIn','CimatronStandIn','');",
                "FILE_SCHEMA(('CONFIG_CONTROL_DESIGN'));", "ENDSEC;", "DATA;",
            }.Concat(data).Concat(new[] { "ENDSEC;", "END-ISO-10303-21;" }));
        }
    }

    /// <summary>Vector arithmetic on double[3].</summary>
    internal static class Vec
    {
        public static double[] Add(double[] a, double[] b) => new[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] };
        public static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        public static double[] Mul(double[] a, double s) => new[] { a[0] * s, a[1] * s, a[2] * s };
        public static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        public static double Length(double[] a) => Math.Sqrt(Dot(a, a));
        public static double[] Unit(double[] a) => Mul(a, 1 / Length(a));
        public static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }
}
