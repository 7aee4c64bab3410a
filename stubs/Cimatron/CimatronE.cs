/*
 * Stand-in for the Cimatron API interop assembly interop.CimatronE: the application and its
 * active document, and the display-figure API that draws temporary figures in the view. The
 * figures live in the running stand-in application; nothing is rendered, RedrawFrame of the view
 * service only reports them (see StandInApp).
 */
using System;
using System.Collections.Generic;
using CimatronStandIn;

namespace interop.CimatronE
{
    public enum DocumentEnumType
    {
        cmPart,
        cmAssembly,
    }

    public interface IApplication
    {
        string Version { get; }
        int GetMainHWND();
        ICimDocument GetActiveDoc();
        /// <summary>The data-interface service (interop.CIMMiscAPI.IDI).</summary>
        object GetDI();
        /// <summary>The active view's service (interop.CimServicesAPI.IOpenGLService).</summary>
        object GetActiveViewOpenGlService();
    }

    public interface ICimDocument
    {
        string Title { get; }
        DocumentEnumType Type { get; }
        string GetPath();
        bool IsModified();
    }

    public enum RenderOption
    {
        DRAWN_ACTIVE_ONLY,
        DIS_CLEAR_DEPTH,
    }

    public enum PrimitiveType
    {
        DSPPRM_SPHERE,
        DSPPRM_CYLINDER,
        DSPPRM_CONE,
    }

    /// <summary>Placement of a primitive: each call applies after the earlier ones.</summary>
    public interface IModelTransformation
    {
        /// <summary>Rotation by angle (degrees) about an axis through the origin.</summary>
        void Rotate(double angle, double x, double y, double z);
        void Move(double x, double y, double z);
    }

    public interface IDisplayFigureAttribute
    {
        IModelTransformation Transform { get; set; }
        /// <summary>Win32 COLORREF.</summary>
        int Color { get; set; }
    }

    public interface IDisplayFigureSphere
    {
        double Radius { get; set; }
    }

    public interface IDisplayFigureCylinder
    {
        double Radius { get; set; }
        double Height { get; set; }
    }

    public interface IDisplayFigureCone
    {
        double Radius1 { get; set; }
        double Radius2 { get; set; }
        double Height { get; set; }
    }

    public interface IDisplayFigureFactory
    {
        DisplayFigure NewFigure();
        void PushFigure(DisplayFigure figure);
        void PopFigure(DisplayFigure figure);
        void Refresh();
        /// <summary>The figures pushed into the view (DisplayFigure objects).</summary>
        object FigureList { get; }
        DisplayFigure GetFigureByID(int id);
    }

    /// <summary>A group of primitives shown together.</summary>
    public class DisplayFigure
    {
        internal readonly List<Primitive> Primitives = new List<Primitive>();

        internal DisplayFigure(int id)
        {
            Id = id;
        }

        internal int Id { get; }
        public int Show { get; set; }
        public RenderOption RenderMode { get; set; }
        public double Transparency { get; set; }

        public IDisplayFigureAttribute CreatePrimitive(PrimitiveType type)
        {
            Primitive p = type == PrimitiveType.DSPPRM_SPHERE ? new Sphere()
                        : type == PrimitiveType.DSPPRM_CYLINDER ? (Primitive)new Cylinder()
                        : new Cone();
            Primitives.Add(p);
            return p;
        }
    }

    /// <summary>Creates figures and pushes them into the running application's view.</summary>
    public class DisplayFigureFactoryClass : IDisplayFigureFactory
    {
        private readonly StandInApp _app = StandInApp.Running
            ?? throw new InvalidOperationException("No stand-in application is running.");

        public DisplayFigure NewFigure() => new DisplayFigure(++_app.LastFigureId);
        public void PushFigure(DisplayFigure figure) => _app.Figures.Add(figure);
        public void PopFigure(DisplayFigure figure) => _app.Figures.Remove(figure);
        public void Refresh() { /* the view reads the figures on RedrawFrame */ }
        public object FigureList => _app.Figures.ToArray();
        public DisplayFigure GetFigureByID(int id) => _app.Figures.Find(f => f.Id == id);
    }

    internal abstract class Primitive : IDisplayFigureAttribute
    {
        public IModelTransformation Transform { get; set; } = new Transformation();
        public int Color { get; set; }
        internal abstract string Kind { get; }
    }

    internal sealed class Sphere : Primitive, IDisplayFigureSphere
    {
        public double Radius { get; set; }
        internal override string Kind => "sphere";
    }

    internal sealed class Cylinder : Primitive, IDisplayFigureCylinder
    {
        public double Radius { get; set; }
        public double Height { get; set; }
        internal override string Kind => "cylinder";
    }

    internal sealed class Cone : Primitive, IDisplayFigureCone
    {
        public double Radius1 { get; set; }
        public double Radius2 { get; set; }
        public double Height { get; set; }
        internal override string Kind => "cone";
    }

    /// <summary>Affine map as rows of a 3x4 matrix (rotation | translation).</summary>
    internal sealed class Transformation : IModelTransformation
    {
        internal readonly double[,] M = { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 } };

        public void Rotate(double angle, double x, double y, double z)
        {
            double len = Math.Sqrt(x * x + y * y + z * z), a = angle * Math.PI / 180;
            double[] k = { x / len, y / len, z / len };
            double c = Math.Cos(a), s = Math.Sin(a);
            // Rodrigues: R = cI + s[k]x + (1 - c)kk^T, applied after the current map.
            var r = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = (i == j ? c : 0) + (1 - c) * k[i] * k[j];
            r[0, 1] -= s * k[2]; r[0, 2] += s * k[1];
            r[1, 0] += s * k[2]; r[1, 2] -= s * k[0];
            r[2, 0] -= s * k[1]; r[2, 1] += s * k[0];
            var old = (double[,])M.Clone();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                    M[i, j] = r[i, 0] * old[0, j] + r[i, 1] * old[1, j] + r[i, 2] * old[2, j];
        }

        public void Move(double x, double y, double z)
        {
            M[0, 3] += x; M[1, 3] += y; M[2, 3] += z;
        }
    }
}
