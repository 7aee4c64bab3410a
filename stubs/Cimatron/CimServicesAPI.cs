/*
 * Stand-in for the Cimatron API interop assembly interop.CimServicesAPI: entities and entity
 * lists, face geometry, the view's OpenGL service, and the interactive selection in the view.
 * The stand-in's objects behind these interfaces are in StandIn.cs.
 */
using System;
using System.Collections;
using CimatronStandIn;

namespace interop.CimServicesAPI
{
    /// <summary>Entity types; cmSolid and cmUcs equal EType.Solid and EType.UCS.</summary>
    public enum EntityEnumType
    {
        cmBody = 1,
        cmFace = 2,
        cmSolid = 3,
        cmUcs = 4,
    }

    public interface ICimEntity
    {
        /// <summary>Win32 COLORREF (ColorTranslator.FromWin32).</summary>
        int Color { get; }
        /// <summary>IGeom3DSurface for a face, null otherwise.</summary>
        object Geometry { get; }
    }

    public interface ICimEntityList : IEnumerable
    {
        int Count { get; }
    }

    public interface IUcs
    {
        string Name { get; }
    }

    public enum T_SurfaceSense
    {
        SURF_RIGHT_START,
        SURF_LEFT_START,
        NormalReverseVertex,
    }

    public enum T_SurfaceType
    {
        Plane,
        Other,
    }

    public interface IGeom3DSurface
    {
        T_SurfaceSense Sense { get; }
        T_SurfaceType SurfaceType { get; }
        /// <summary>Unit normal of the surface at (or nearest to) the point.</summary>
        double[] NormalFromPoint(double x, double y, double z);
    }

    /// <summary>Extra data of a distance query (the stand-in gives none).</summary>
    public interface IPointData
    {
    }

    /// <summary>The active view: one fixed orthographic top view, screen y pointing down.</summary>
    public interface IOpenGLService
    {
        void ConvertWorldPointToDrawablePoint(double[] world, ref double x, ref double y);
        /// <summary>double[3], the point of the view plane Z = 0.</summary>
        object ConvertDrawablePointToWorldPoint(int x, int y);
        /// <summary>Writes one line describing the shown figures to StandInApp.Output.</summary>
        void RedrawFrame();
    }

    public enum SelectionMode
    {
        Face,
        PointOnFace,
    }

    public delegate void SelectionFaceHandler(ICimEntity face, double u, double v);

    /// <summary>kind "Pressed", "Dragged" or "NoEntity"; x, y drawable (screen) coordinates.</summary>
    public delegate void SelectionMouseHandler(string kind, int x, int y, ICimEntity entity);

    public interface IInteractiveSelection
    {
        void Start(SelectionMode mode);
        void Stop();
        bool IsActive { get; }
        event SelectionFaceHandler FacePicked;
        event SelectionMouseHandler MouseEvent;
        event Action Ending;
        event Action Ended;
    }

    /// <summary>
    /// Picking in the running application's view. Only one selection is active at a time: Start
    /// stops another active one. The user's actions (StandInApp.Click, Drag, Escape) raise the
    /// events on the caller's (UI) thread.
    /// </summary>
    public class InteractiveSelectionClass : IInteractiveSelection
    {
        public event SelectionFaceHandler FacePicked;
        public event SelectionMouseHandler MouseEvent;
        public event Action Ending;
        public event Action Ended;

        public bool IsActive => StandInApp.Running?.Selection == this;

        /// <summary>Both modes pick a face with its (u, v).</summary>
        public void Start(SelectionMode mode)
        {
            var app = StandInApp.Running ?? throw new InvalidOperationException("No stand-in application is running.");
            if (app.Selection != this)
                app.Selection?.Stop();
            app.Selection = this;
        }

        public void Stop()
        {
            if (!IsActive)
                return;
            StandInApp.Running.Selection = null;
            Ending?.Invoke();
            Ended?.Invoke();
        }

        internal void RaiseMouse(string kind, int x, int y, ICimEntity entity) => MouseEvent?.Invoke(kind, x, y, entity);

        internal void RaiseFace(ICimEntity face, double u, double v) => FacePicked?.Invoke(face, u, v);
    }
}
