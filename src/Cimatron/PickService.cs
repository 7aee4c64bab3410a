/*
 * Interactive picking in the CAD view over Cimatron's selection API (one selection object, created
 * by the first Start). Its events come on the UI thread and are forwarded there: a picked face
 * becomes a PickedPoint (FaceEvaluator) in PickMode.PointOnFace or a PickedFace in PickMode.Face.
 * Every call into the API runs inside the session's RunInContext.
 */
using System;
using System.Drawing;
using ApiShell;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>Interaktivní výběr bodu na ploše nebo celé plochy v okně Cimatronu.</summary>
    public sealed class PickService
    {
        private readonly CimatronSession _session;
        // created by the first Start; until then Stop does nothing
        private IInteractiveSelection _selection;
        private PickMode _mode;

        public PickService(CimatronSession session)
        {
            _session = session;
        }

        /// <summary>Vybraný bod na ploše (režim PointOnFace).</summary>
        public event Action<PickedPoint> PointPicked;
        /// <summary>Vybraná plocha (režim Face).</summary>
        public event Action<PickedFace> FacePicked;
        /// <summary>Myš během výběru: druh ("Pressed", "Dragged", "NoEntity"), x, y, popis entity nebo null.</summary>
        public event Action<string, int, int, string> MouseEvent;
        /// <summary>Výběr právě končí (Stop nebo Esc).</summary>
        public event Action PickingEnding;
        /// <summary>Výběr skončil.</summary>
        public event Action PickingEnded;

        public bool IsActive
        {
            get { return _selection != null && _session.RunInContext(() => _selection.IsActive); }
        }

        /// <summary>Spustí výběr (výjimku API zachytí volající).</summary>
        public void Start(PickMode mode)
        {
            _session.RunInContext(delegate
            {
                if (_selection == null)
                {
                    _selection = new InteractiveSelectionClass();
                    _selection.FacePicked += OnFacePicked;
                    _selection.MouseEvent += OnMouseEvent;
                    _selection.Ending += delegate { PickingEnding?.Invoke(); };
                    _selection.Ended += delegate { Log.Info("Výběr v Cimatronu ukončen"); PickingEnded?.Invoke(); };
                }
                _mode = mode;
                _selection.Start(mode == PickMode.Face ? SelectionMode.Face : SelectionMode.PointOnFace);
                return true;
            });
            Log.Info("Výběr v Cimatronu spuštěn: " + mode);
        }

        /// <summary>Ukončí výběr; API pak vyvolá PickingEnding a PickingEnded.</summary>
        public void Stop()
        {
            if (_selection == null)
            {
                return;
            }
            try
            {
                _session.RunInContext(delegate { _selection.Stop(); return true; });
            }
            catch (Exception ex)
            {
                Log.Error("Ukončení výběru selhalo", ex);
            }
        }

        /// <summary>
        /// The geometry is read inside RunInContext and the event raised after it. A face without a
        /// usable normal raises nothing; a failure (also in a handler) is logged, never thrown to the API.
        /// </summary>
        private void OnFacePicked(ICimEntity face, double u, double v)
        {
            try
            {
                if (_mode == PickMode.Face)
                {
                    PickedFace picked = _session.RunInContext<PickedFace>(delegate
                    {
                        double[] raw = new GeomData(_session.App).GetEntity_Box_Param(face);
                        var surface = face.Geometry as IGeom3DSurface;
                        return new PickedFace(new Box3(Vec3.FromArray(raw, 0), Vec3.FromArray(raw, 3)),
                                              surface != null && surface.SurfaceType == T_SurfaceType.Plane);
                    });
                    Log.Info(string.Format("Vybrána plocha: {0}, rovinná {1}", picked.ModelBox, picked.IsPlanar));
                    FacePicked?.Invoke(picked);
                    return;
                }

                PickedPoint point = _session.RunInContext<PickedPoint>(delegate
                {
                    Vec3 p, n, cross;
                    T_SurfaceSense? sense;
                    if (!FaceEvaluator.Evaluate(new GeomData(_session.App), face, u, v, out p, out n, out cross, out sense))
                    {
                        Log.Info(string.Format("Vybraný bod {0}: normálu plochy nelze určit (u={1}, v={2})", p, u, v));
                        return null;
                    }
                    return new PickedPoint(p, n, ColorTranslator.FromWin32(face.Color));
                });
                if (point == null)
                {
                    return;
                }
                Log.Info(string.Format("Vybraný bod {0}, normála {1}, barva {2}", point.Point, point.Normal, point.FaceColor));
                PointPicked?.Invoke(point);
            }
            catch (Exception ex)
            {
                Log.Error("Zpracování vybrané plochy selhalo", ex);
            }
        }

        private void OnMouseEvent(string kind, int x, int y, ICimEntity entity)
        {
            try
            {
                string description = entity == null ? null : _session.RunInContext(() =>
                    "plocha " + ((entity.Geometry as IGeom3DSurface)?.SurfaceType.ToString() ?? "?"));
                MouseEvent?.Invoke(kind, x, y, description);
            }
            catch (Exception ex)
            {
                Log.Error("Zpracování události myši selhalo", ex);
            }
        }
    }
}
