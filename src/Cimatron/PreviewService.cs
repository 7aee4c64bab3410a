/*
 * Rebuilds the live preview of every measurement point in the CAD view, as one display figure per
 * point. Each figure holds a sphere for the probe ball, a travel cylinder and an approach
 * cylinder, and optionally frustums for the probe shape. All geometry is computed in the
 * measurement UCS and converted with ToModelPoint just before a primitive is placed. Every pushed
 * figure is kept in _figures so that the next Update or Clear can pop it. Figures left in the
 * factory's FigureList are purged when the factory is created and on Clear. Both public methods
 * run inside the session's RunInContext and log failures instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ApiShell;
using interop.CimatronE;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// Dynamický náhled pomocí DisplayFigure API.
    /// Body a dráhy se počítají v UCS měření a do modelu se převádějí přes UcsFrame.ToModelPoint.
    /// </summary>
    public sealed class PreviewService
    {
        private readonly CimatronSession _session;
        /// <summary>
        /// Created lazily by EnsureFactory on the first Update; until then Clear does nothing.
        /// </summary>
        private IDisplayFigureFactory _factory;
        /// <summary>
        /// Figures pushed by this instance, in push order; RemoveAll pops them newest first and
        /// then empties the list.
        /// </summary>
        private readonly List<DisplayFigure> _figures = new List<DisplayFigure>();
        /// <summary>
        /// Project percentage divided by 100 (for example 40 becomes 0.4); Push reads it for every
        /// figure and uses it to choose the render mode.
        /// </summary>
        private double _transparency;

        public PreviewService(CimatronSession session) { _session = session; }

        public void Update(MeasProject project)
        {
            // All previous figures are removed first, so each call replaces the whole preview
            // rather than adding to it.
            try { _session.RunInContext(() => { EnsureFactory();  RemoveAll();

                // Must be set before the loop because Push reads it for every figure.
                _transparency = project.PreviewTransparency / 100.0;
                var ucs = project.Ucs;

                foreach (var pt in project.Points)
                {
                    double r = project.RadiusOf(pt);
                    // Path cylinders are 8% of the ball radius, never below 0.010; r = 2 gives
                    // 0.16, while r = 0.1 gives 0.008, which is raised to 0.010.
                    double w = Math.Max(r * 0.08, 0.010);                 // tloušťka válce
                    var path = project.GetPath(pt);

                    var fig = _factory.NewFigure();

                    // A point with no collision result counts as Unknown, which never gets the
                    // warning colour.
                    var coll = pt.Collision?.Status ?? CollisionStatus.Unknown;
                    bool error = pt.HasError;
                    // Error colour for this point: blue when it lies off the surface, otherwise
                    // red.
                    Color offClr = pt.OffSurface ? OffSurfaceColor: CollisionColor;
                    // Precedence is selection, then error, then a collision or normal warning,
                    // then the default green; a selected point with an error is still magenta.
                    Color ballClr = pt == project.Selected       ? SelectedColor
                                  : error                        ? offClr
                                  : (coll == CollisionStatus.Warning
                                     || pt.NormalWarning)        ? WarningColor
                                  :                                BallColor;

                    AddSphere (fig, ucs.ToModelPoint(path.BallCenter), r,             ballClr);
                    // Travel runs from the clearance point to the approach point, and the approach
                    // runs from there to the ball centre; AddSegment skips any zero-length piece.
                    AddSegment(fig, ucs.ToModelPoint(path.Clearance),  ucs.ToModelPoint(path.Approach),   w, TravelColor);
                    AddSegment(fig, ucs.ToModelPoint(path.Approach),   ucs.ToModelPoint(path.BallCenter), w, ApproachColor);

                    // Probe solids are built in UCS coordinates along +Z from the ball centre;
                    // they take the error colour but never the selection colour.
                    if (project.ShowProbeShape)
                        foreach (var s in ProbeGeometry.GetSolids(project.ProbeOf(pt), path.BallCenter, new Vec3(0, 0, 1)))
                            AddFrustum(fig, ucs.ToModelPoint(s.Bottom), ucs.ToModelPoint(s.Top),
                                       s.BottomRadius, s.TopRadius, error ? offClr : ProbeShapeColor);

                    // Pushed once all its primitives are added.
                    Push(fig);
                }

                // The factory is refreshed and the view redrawn once, after all points are pushed.
                _factory.Refresh(); RedrawView(); return true;
            } ); }
            catch (Exception ex) { Log.Error("Aktualizace náhledu selhala", ex); }
        }


        /// <summary>
        /// Unlike Update, this also purges leftovers from the factory's FigureList.
        /// </summary>
        public void Clear()
        {
            if (_factory == null) return;
            try { _session.RunInContext(() =>
            {
                RemoveAll();
                PurgeFigureList();
                _factory.Refresh();
                RedrawView();
                return true;
            }); }
            catch (Exception ex) { Log.Error("Odstranění náhledu selhalo", ex); }
        }

        private void EnsureFactory()
        {
            // The factory is created only once per service; purging right after creation removes
            // figures its FigureList already held.
            if (_factory != null) return;
            _factory = new DisplayFigureFactoryClass();
            PurgeFigureList();
        }

        /// <summary>Odstraní VŠECHNY dosud přidané figury.</summary>
        private void RemoveAll()
        {
            // Runs newest first; a failed hide or pop is only logged, and the list is cleared
            // regardless.
            for (int i = _figures.Count - 1; i >= 0; i--) RemoveFigure(_figures[i]);
            _figures.Clear();
        }

        private void RemoveFigure(DisplayFigure f)
        {
            // Hide and pop each have their own try, so a failed hide still lets PopFigure run.
            try { f.Show = 0; } catch (Exception ex) { Log.Error("Skrytí figury selhalo", ex); }
            try { _factory.PopFigure(f); }
            catch (Exception ex) { Log.Error("PopFigure selhal", ex); }
        }

        /// <summary>
        /// Odstraní i figury, které zůstaly ve FigureList factory.
        /// </summary>
        private void PurgeFigureList()
        {
            // The list is copied before any removal, so popping figures never alters the
            // collection being walked.
            var snapshot = GetFigureList();
            for (int i = snapshot.Count - 1; i >= 0; i--)
            {
                var f = snapshot[i] as DisplayFigure;
                // Entries may be figure objects or integer IDs; IDs are resolved through
                // GetFigureByID, and anything else is skipped.
                if (f == null && snapshot[i] is int id) f = _factory.GetFigureByID(id);
                if (f != null) RemoveFigure(f);
            }
            // The logged count is the snapshot size, so it includes entries that could not be
            // resolved.
            if (snapshot.Count > 0) Log.Info($"Náhled: uklizeno {snapshot.Count} figur z FigureList");
        }

        private List<object> GetFigureList()
        {
            var list = new List<object>();
            // A non-enumerable FigureList or an ArgumentException both give an empty list; any
            // other exception propagates to the caller.
            try { if (_factory.FigureList is System.Collections.IEnumerable e) foreach (var o in e) list.Add(o); }
            catch (ArgumentException) { /* prázdné */ }
            return list;
        }

        private void RedrawView()
        {
            // Nothing happens if the active view service is not an IOpenGLService; failures are
            // logged at info level only.
            try { (_session.App.GetActiveViewOpenGlService() as IOpenGLService)?.RedrawFrame(); }
            catch (Exception ex) { Log.Info("RedrawFrame selhal: " + ex.GetType().Name + ": " + ex.Message); }
        }

        // ── přidání figury ───────────────────────────────────────────────────

        private void Push(DisplayFigure fig)
        {
            // RenderMode a průhlednost se nastavují před PushFigure i po něm.
            RenderOption mode = _transparency > 0 ? RenderOption.DIS_CLEAR_DEPTH : RenderOption.DRAWN_ACTIVE_ONLY;
            // Depth-clearing mode is used only when transparency is above zero, otherwise
            // DRAWN_ACTIVE_ONLY.
            fig.RenderMode = mode;
            fig.Transparency = _transparency;
            fig.Show = 1;
            _factory.PushFigure(fig);
            // Tracked here so the next Update or Clear can pop it.
            _figures.Add(fig);
            fig.RenderMode = mode;
            fig.Transparency = _transparency;
        }

        // ── primitiva ────────────────────────────────────────────────────────

        private static void AddSphere(DisplayFigure fig, Vec3 center, double radius, Color color)
        {
            // A sphere needs no orientation, so no direction is passed and SetPlacement only moves
            // it to the centre.
            var attr = fig.CreatePrimitive(PrimitiveType.DSPPRM_SPHERE);
            ((IDisplayFigureSphere)attr).Radius = radius;
            SetPlacement(attr, center, null, color);
        }

        private static void AddSegment(DisplayFigure fig, Vec3 from, Vec3 to, double radius, Color color)
        {
            var diff = to - from; double len = diff.Length;
            // Segments shorter than 1e-6 are dropped, so coincident clearance and approach points
            // draw no travel cylinder.
            if (len < 1e-6) return;
            var attr = fig.CreatePrimitive(PrimitiveType.DSPPRM_CYLINDER);
            var cyl = (IDisplayFigureCylinder)attr;
            cyl.Radius = radius; cyl.Height = len;
            // The cylinder's height is the segment length, and its local Z is turned onto the unit
            // direction before it is moved to from.
            SetPlacement(attr, from, diff / len, color);
        }

        /// <summary>Komolý kužel mezi dvěma bázemi. Při rovnosti poloměrů se kreslí DSPPRM_CYLINDER.</summary>
        private static void AddFrustum(DisplayFigure fig, Vec3 bottom, Vec3 top, double r0, double r1, Color color)
        {
            var diff = top - bottom; double len = diff.Length;
            if (len < 1e-6) return;
            // Radii equal within 1e-9 fall back to a plain cylinder of radius r0.
            if (Math.Abs(r0 - r1) < 1e-9) { AddSegment(fig, bottom, top, r0, color); return; }

            var attr = fig.CreatePrimitive(PrimitiveType.DSPPRM_CONE);
            var cone = (IDisplayFigureCone)attr;
            // Radius1 belongs to the bottom base and Radius2 to the top, because the axis is
            // turned to point from bottom to top.
            cone.Radius1 = r0; cone.Radius2 = r1; cone.Height = len;
            SetPlacement(attr, bottom, diff / len, color);
        }

        /// <summary>
        /// Natočení primitiva osou Z podél zadaného směru, pak posun do zadaného bodu a nastavení barvy.
        /// </summary>
        private static void SetPlacement(IDisplayFigureAttribute attr, Vec3 origin, Vec3? zDir, Color color)
        {
            // A primitive without a transform cannot be placed, so this throws instead of drawing
            // it at the origin.
            IModelTransformation t = attr.Transform ?? throw new InvalidOperationException("Primitivum nemá transformaci (attr.Transform == null).");

            if (zDir is Vec3 dir)
            {
                var zDefault = new Vec3(0, 0, 1);
                var to = dir.Normalized();
                // Angle in degrees between +Z and the direction; the dot product is clamped to
                // [-1, 1] so rounding cannot make Acos return NaN. For (1,0,0) the dot is 0, the
                // angle 90 and the axis Z×X = (0,1,0).
                double angle = Math.Acos(Math.Max(-1, Math.Min(1, zDefault.Dot(to)))) * 180 / Math.PI;
                var axisRot = zDefault.Cross(to);
                // For directions parallel to Z the cross product vanishes; X is used instead so
                // that a 180° turn towards -Z still has an axis, while +Z gives angle 0 and no
                // rotation.
                if (axisRot.Length < 1e-9) axisRot = new Vec3(1, 0, 0);
                if (angle > 1e-9) t.Rotate(angle, axisRot.X, axisRot.Y, axisRot.Z);
            }
            // The move follows the rotation, and the modified transform is then written back to
            // the primitive.
            t.Move(origin.X, origin.Y, origin.Z);
            attr.Transform = t;
            // The primitive takes the colour as a Win32 integer.
            attr.Color = ColorTranslator.ToWin32(color);
        }

        // ── barvy ────────────────────────────────────────────────────────────
        private static readonly Color BallColor    = Color.LimeGreen;
        private static readonly Color TravelColor  = Color.DodgerBlue;   // svislý výjezd a sjezd
        private static readonly Color ApproachColor= Color.Orange;       // sjezd k měřicímu bodu
        private static readonly Color ProbeShapeColor = Color.Silver;    // kužel + tyč
        private static readonly Color CollisionColor = Color.Red;        // chyba bodu
        private static readonly Color OffSurfaceColor = Color.Blue;      // bod mimo plochu
        private static readonly Color WarningColor = Color.Gold;         // varování kolize nebo normály
        /// <summary>
        /// Overrides every other ball colour.
        /// </summary>
        private static readonly Color SelectedColor = Color.Magenta;
    }
}
