/*
 * Snaps measurement points onto the nearest faces of the part, and checks existing points for
 * contact and normal deviation, writing the results back into each MeasPoint. Both public
 * operations first collect every face with its box, once per call, through CollectFaces. For each
 * point they convert the position from the project's UCS to model coordinates and rank the faces
 * by BoxDistance. They query exact distances from GeomServices only until the remaining boxes can
 * no longer matter. SnapPoint moves a point only when it lies beyond tolerance, and uses
 * TryNearest to find the foot point. A failure on one point is logged and marks that point without
 * stopping the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ApiShell;
using interop.CimBaseAPI;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// Geometrie dílu pro měření: přichycení bodů na plochu, kontrola dotyku a vzdálenosti
    /// od plochy. Pracuje přes GeomServices Cimatronu.
    /// </summary>
    public sealed class SurfaceService
    {
        /// <summary>
        /// Every geometry call of both public methods goes through this session's RunInContext
        /// delegate.
        /// </summary>
        private readonly CimatronSession _session;

        public SurfaceService(CimatronSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Přichytí body na nejbližší plochy modelu. Body dál než maxDistance označí jako mimo plochu.
        /// </summary>
        public List<SnapResult> SnapToSurface(MeasProject project, IList<MeasPoint> points,
                                              double tolerance, double maxDistance)
        {
            // Holds one entry per input point, in input order; the caller gets it back after the
            // delegate has finished.
            var results = new List<SnapResult>();

            // The bool returned by the delegate only satisfies RunInContext's signature; the
            // results reach the caller through the captured list.
            _session.RunInContext<bool>(delegate
            {
                var geom = new GeomData(_session.App);
                var geomServices = new GeomServicesClass();

                List<ICimEntity> faces;
                List<Box3> boxes;
                // faces and boxes are parallel lists: boxes[i] belongs to faces[i], or is null
                // when that face has no usable box.
                CollectFaces(geom, out faces, out boxes);

                Log.Info(string.Format("Přichycení na plochy: {0} bodů, ploch {1}, tolerance {2}, max. {3} mm",
                                       points.Count, faces.Count, tolerance, maxDistance));

                foreach (var point in points)
                {
                    var result = new SnapResult { Point = point };
                    // The entry is added before the snap is attempted, so a point whose snap
                    // throws still appears in the results, with its Distance set to NaN in the
                    // catch below.
                    results.Add(result);
                    try
                    {
                        // project.Ucs is the frame in which the point's Position and Normal are
                        // stored; SnapPoint converts them to model coordinates and back.
                        SnapPoint(project.Ucs, point, result, geom, geomServices, faces, boxes,
                                  tolerance, maxDistance);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Přichycení bodu " + point.Name + " selhalo", ex);
                        result.Distance = double.NaN;
                        // A failed point is treated as off surface with an unknown distance; any
                        // later consumer sees NaN rather than a stale distance.
                        point.OffSurface = true;
                        point.SurfaceDistance = double.NaN;
                    }
                }

                return true;
            });

            return results;
        }

        /// <summary>
        /// Zjistí dotyk a odchylku normály bodu od plochy a výsledky zapíše do bodů.
        /// Kandidátní plochy se hledají skříňkou a procházejí se podle vzdálenosti skříňky;
        /// odchylka normály se bere na plochách v toleranci.
        /// </summary>
        public void CheckContact(MeasProject project, IList<MeasPoint> points, double tolerance)
        {
            // An empty list returns before any session call, so no faces are collected and nothing
            // is logged.
            if (points.Count == 0)
            {
                return;
            }

            _session.RunInContext<bool>(delegate
            {
                var geom = new GeomData(_session.App);
                var geomServices = new GeomServicesClass();

                List<ICimEntity> faces;
                List<Box3> boxes;
                CollectFaces(geom, out faces, out boxes);

                int offCount = 0, normalCount = 0;
                foreach (var point in points)
                {
                    try
                    {
                        // Face boxes and GeomServices distances work in model coordinates, so the
                        // local position and normal are converted first.
                        var pointModel = project.Ucs.ToModelPoint(point.Position);
                        var normalModel = project.Ucs.ToModelVector(point.Normal);
                        double[] pointD = { pointModel.X, pointModel.Y, pointModel.Z };

                        // kandidátní plochy skříňkou, seřazené podle vzdálenosti skříňky
                        var candidates = new List<KeyValuePair<double, int>>();
                        for (int i = 0; i < faces.Count; i++)
                        {
                            double db = BoxDistance(boxes[i], pointModel);
                            // Only faces whose box lies within ContactSearchWindow (5 mm) are
                            // considered, whatever the tolerance. A point farther than that from
                            // every box ends with a distance of +Infinity and counts as off
                            // surface.
                            if (db <= ContactSearchWindow)
                            {
                                candidates.Add(new KeyValuePair<double, int>(db, i));
                            }
                        }
                        candidates.Sort(delegate(KeyValuePair<double, int> a, KeyValuePair<double, int> b)
                                        { return a.Key.CompareTo(b.Key); });

                        double distance = double.PositiveInfinity;
                        double bestNormalDeviation = double.NaN;
                        foreach (var candidate in candidates)
                        {
                            double boxDist = candidate.Key;
                            int idx = candidate.Value;
                            // The candidates are sorted by box distance in ascending order, so
                            // once a box lies beyond tolerance and is no closer than the best
                            // distance found, no later face can change the result. Boxes within
                            // tolerance are always queried, so every face the point may touch
                            // feeds the normal deviation. Example: with tolerance 0.01 and a best
                            // distance of 0.002, a box at 0.005 is still queried, while a box at
                            // 0.3 ends the loop.
                            if (boxDist > tolerance && boxDist >= distance)
                            {
                                break;
                            }

                            IPointData pd;
                            double d = geomServices.GetEntityPointDistance(faces[idx], pointD, out pd);
                            // distance is the minimum over all queried faces, independent of which
                            // face later gives the best normal deviation.
                            distance = Math.Min(distance, d);

                            if (!(d > tolerance))
                            {
                                double deviation = NormalAngle(faces[idx], pointModel, normalModel);
                                // Among all faces within tolerance, the smallest deviation is
                                // kept. NaN results from NormalAngle are ignored, so one face
                                // without a normal does not hide another face that has one.
                                if (!double.IsNaN(deviation) && (double.IsNaN(bestNormalDeviation) || deviation < bestNormalDeviation))
                                {
                                    bestNormalDeviation = deviation;
                                }
                            }
                        }

                        point.SurfaceDistance = distance;
                        // When no candidate was found, distance stays +Infinity and the point is
                        // off surface. A NaN distance also fails the <= test and marks the point
                        // off surface.
                        point.OffSurface = !(distance <= tolerance);
                        // Off-surface points get NaN. A point on the surface may also get NaN when
                        // no face within tolerance yielded a normal.
                        point.NormalDeviation = point.OffSurface ? double.NaN : bestNormalDeviation;
                        if (point.OffSurface)
                        {
                            offCount++;
                        }
                        else if (point.NormalWarning)
                        {
                            normalCount++;
                        }
                        if (point.OffSurface || point.NormalWarning)
                        {
                            Log.Info(string.Format("  Dotyk {0}: vzdálenost od plochy {1:0.####} mm, odchylka normály {2:0.##}°",
                                                   point.Name, distance, bestNormalDeviation));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Kontrola dotyku bodu " + point.Name + " selhala", ex);
                        // A failed check leaves no contact: the point counts as off surface.
                        point.SurfaceDistance = double.NaN;
                        point.OffSurface = true;
                        offCount++;
                        point.NormalDeviation = double.NaN;
                    }
                }

                Log.Info(string.Format("Kontrola dotyku: {0} bodů, ploch {1}, nedotýká se {2}, odchylka normály {3}",
                                       points.Count, faces.Count, offCount, normalCount));
                return true;
            });
        }

        /// <summary>
        /// Odchylka normály plochy v bodě od normály bodu [°], bez ohledu na orientaci.
        /// NaN, když normálu plochy nelze určit.
        /// </summary>
        private static double NormalAngle(ICimEntity face, Vec3 m, Vec3 pointNormal)
        {
            try
            {
                var surface = face.Geometry as IGeom3DSurface;
                double[] nArr = ToDoubles(surface != null ? surface.NormalFromPoint(m.X, m.Y, m.Z) : null);
                if (nArr == null || nArr.Length < 3)
                {
                    return double.NaN;
                }
                var n = new Vec3(nArr[0], nArr[1], nArr[2]);
                if (n.Length < 1e-9 || pointNormal.Length < 1e-9)
                {
                    return double.NaN;
                }
                // The absolute value of the dot product ignores orientation, so opposite normals
                // give 0° and the result always lies in 0..90°. Math.Min clamps rounding above 1,
                // which would make Acos return NaN. Example: c = 0.5 gives 60°.
                double c = Math.Abs(n.Normalized().Dot(pointNormal.Normalized()));
                return Math.Acos(Math.Min(1.0, c)) * 180.0 / Math.PI;
            }
            catch (Exception ex)
            {
                Log.Info("    NormalFromPoint nelze použít: " + ex.GetType().Name + ": " + ex.Message);
                return double.NaN;
            }
        }

        /// <summary>
        /// Reads every face entity of the model into faces and builds boxes in the same order, one
        /// entry per face. GetEntity_Box_Param is read as min X, Y, Z followed by max X, Y, Z. A
        /// box is kept only when the call returns at least six values and min is not above max on
        /// any axis. Otherwise, or when the call throws, null is stored; the face is still listed,
        /// and BoxDistance treats it as distance 0.
        /// </summary>
        internal static void CollectFaces(GeomData geom,
                                         out List<ICimEntity> faces, out List<Box3> boxes)
        {
            faces = new List<ICimEntity>();
            boxes = new List<Box3>();

            var list = geom.GetEntitiesListByFilter((EntityEnumType)EType.Face);
            foreach (ICimEntity face in list)
            {
                faces.Add(face);

                Box3 box = null;
                try
                {
                    double[] raw = geom.GetEntity_Box_Param(face);
                    if (raw != null && raw.Length >= 6 &&
                        raw[0] <= raw[3] && raw[1] <= raw[4] && raw[2] <= raw[5])
                    {
                        box = new Box3(Vec3.FromArray(raw, 0), Vec3.FromArray(raw, 3));
                    }
                }
                catch
                {
                }
                // Adding even a null box keeps boxes[i] aligned with faces[i]; both search loops
                // index the two lists together.
                boxes.Add(box);
            }
        }

        // CheckContact: kandidátní plochy, jejichž skříňka je od bodu nejvýše takto daleko [mm]
        private const double ContactSearchWindow = 5.0;

        // Vzdálenost bodu od skříňky plochy; plocha bez skříňky má 0, prověří se tedy vždy
        internal static double BoxDistance(Box3 b, Vec3 p)
        {
            if (b == null)
            {
                return 0.0;
            }
            // The distance is computed per axis: it is zero inside the [min, max] interval and the
            // overshoot outside it. Example: a box spanning X 0..10 and a point at X = 12 give dx
            // = max(max(-12, 0), 2) = 2; with dy = dz = 0 the result is 2. Both search loops rely
            // on this value not exceeding the real distance to the face, because they use it as a
            // lower bound.
            double dx = Math.Max(Math.Max(b.Min.X - p.X, 0.0), p.X - b.Max.X);
            double dy = Math.Max(Math.Max(b.Min.Y - p.Y, 0.0), p.Y - b.Max.Y);
            double dz = Math.Max(Math.Max(b.Min.Z - p.Z, 0.0), p.Z - b.Max.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Finds the closest face to one point. When that face is farther than tolerance but within
        /// maxDistance, moves the point onto it and replaces the point's normal, recording the
        /// distance and the change of normal in result. SurfaceDistance and OffSurface are written
        /// on every path that returns normally.
        /// </summary>
        private static void SnapPoint(UcsFrame ucs, MeasPoint point, SnapResult result,
                                      GeomData geom, IGeomServices geomServices,
                                      List<ICimEntity> faces, List<Box3> boxes,
                                      double tolerance, double maxDistance)
        {
            Vec3 m = ucs.ToModelPoint(point.Position);
            double[] mArr = { m.X, m.Y, m.Z };

            // plochy seřazené podle vzdálenosti jejich skříňky od bodu – až po tomhle se hledá
            // nejkratší skutečná vzdálenost, a to končí, jakmile jsou zbylé skříňky dál než
            // nejlepší zjištěná vzdálenost
            var candidates = new List<KeyValuePair<double, int>>();
            for (int i = 0; i < faces.Count; i++)
            {
                double db = BoxDistance(boxes[i], m);
                // Faces whose box is farther than maxDistance are never queried, since their real
                // distance can only be larger.
                if (db <= maxDistance)
                {
                    candidates.Add(new KeyValuePair<double, int>(db, i));
                }
            }
            candidates.Sort(delegate(KeyValuePair<double, int> a, KeyValuePair<double, int> b) { return a.Key.CompareTo(b.Key); });

            double distance = double.PositiveInfinity;
            int best = -1;
            foreach (var candidate in candidates)
            {
                double boxDist = candidate.Key;
                int idx = candidate.Value;
                // Unlike CheckContact, this loop has no tolerance term, because only the single
                // nearest face is needed. Example: once the first face gives 0.4, a next box at
                // 0.5 ends the search.
                if (boxDist >= distance)
                {
                    break;
                }
                IPointData pd;
                double d = geomServices.GetEntityPointDistance(faces[idx], mArr, out pd);
                // The strict comparison means a tie keeps the face met first, which is the one
                // with the closer box.
                if (d < distance)
                {
                    distance = d;
                    best = idx;
                }
            }

            result.Distance = distance;
            point.SurfaceDistance = distance;

            // best stays -1 when no box was within maxDistance; distance is then +Infinity.
            // distance can also exceed maxDistance even with a candidate, because the box distance
            // is only a lower bound.
            if (best < 0 || distance > maxDistance)
            {
                point.OffSurface = true;
                Log.Info(string.Format("  {0}: žádná plocha do {1} mm (nejbližší {2:0.####}) → mimo plochu",
                                       point.Name, maxDistance, distance));
                return;
            }
            point.OffSurface = false;

            // A point within tolerance counts as on surface and keeps its position and normal.
            if (distance <= tolerance)
            {
                return;
            }

            var face = faces[best];

            Vec3 nearest, normal;
            string how;
            // If the foot point cannot be found reliably, the point is marked off surface even
            // though a face lies within maxDistance.
            if (!TryNearest(geomServices, face, m, distance, out nearest, out normal, out how))
            {
                point.OffSurface = true;
                Log.Info(string.Format("  {0}: vzdálenost {1:0.####}, nejbližší bod plochy se nepodařilo určit → mimo plochu",
                                       point.Name, distance));
                return;
            }

            Vec3 oldNormal = ucs.ToModelVector(point.Normal);
            // The new normal is flipped to the side of the point's previous normal, so snapping
            // keeps the direction the point faced; the recorded angle therefore stays within
            // 0..90°.
            if (normal.Dot(oldNormal) < 0)
            {
                normal = -normal;
            }
            // Clamping to [-1, 1] stops rounding from pushing the dot product past the domain of
            // Acos and producing NaN.
            result.NormalAngle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, normal.Dot(oldNormal)))) * 180.0 / Math.PI;

            // The point stores UCS coordinates, so the model results are converted back before
            // they are assigned.
            point.Position = ucs.ToLocalPoint(nearest);
            point.Normal = ucs.ToLocalVector(normal).Normalized();
            result.Moved = true;

            Log.Info(string.Format("  {0}: vzdálenost {1:0.####} → přichycen na {2} ({3}), změna normály {4:0.##}°",
                                   point.Name, distance, point.Position, how, result.NormalAngle));
        }

        /// <summary>
        /// Nejbližší bod plochy a jednotková normála v něm.
        /// </summary>
        private static bool TryNearest(IGeomServices gs, ICimEntity face, Vec3 m, double distance,
                                       out Vec3 point, out Vec3 normal, out string how)
        {
            how = null;
            point = normal = default(Vec3);

            // This is the step for central differences. It is at most 0.001 mm and at most a
            // quarter of the distance, so every sample stays at least 3/4 of the distance away
            // from the face and on the point's side. Example: a distance of 0.002 gives eps
            // 0.0005; a distance of 1 gives eps 0.001.
            double eps = Math.Min(0.001, distance / 4.0);

            // gradient vzdálenosti od plochy – kolmo k ploše, ukazuje od plochy k bodu
            Vec3 gradient = new Vec3(
                DistAt(gs, face, m + new Vec3(eps, 0, 0)) - DistAt(gs, face, m - new Vec3(eps, 0, 0)),
                DistAt(gs, face, m + new Vec3(0, eps, 0)) - DistAt(gs, face, m - new Vec3(0, eps, 0)),
                DistAt(gs, face, m + new Vec3(0, 0, eps)) - DistAt(gs, face, m - new Vec3(0, 0, eps))) / (2.0 * eps);

            // Where the distance from a face is differentiable, its gradient has length 1. A
            // length below 0.5 means the samples disagree, for example near an edge, so no
            // direction is trusted and the caller marks the point off surface.
            if (gradient.Length < 0.5)
            {
                Log.Info(string.Format("    gradient vzdálenosti nelze určit ({0})", gradient));
                return false;
            }
            Vec3 fromFace = gradient.Normalized();

            // The foot point is the point moved back along the unit direction by the measured
            // distance. Example: m = (0, 0, 5), distance 5 and fromFace (0, 0, 1) give (0, 0, 0).
            point = m - fromFace * distance;

            // přichycený bod musí ležet na ploše (do 0,001 mm)
            double check = DistAt(gs, face, point);
            // A foot point more than 0.001 mm from the face is rejected, so an inexact gradient
            // never moves a point.
            if (check > 0.001)
            {
                Log.Info(string.Format("    bod {0} po přichycení je od plochy {1:0.#####} mm – nepřesné", point, check));
                return false;
            }
            how = "gradient";

            // Normála plochy v daném bodě z Cimatronu; když ji nelze získat, tak normála z gradientu
            try
            {
                var geom = face.Geometry as IGeom3DSurface;
                double[] nArr = ToDoubles(geom != null ? geom.NormalFromPoint(point.X, point.Y, point.Z) : null);
                if (nArr != null && nArr.Length >= 3)
                {
                    Vec3 surfaceNormal = new Vec3(nArr[0], nArr[1], nArr[2]);
                    if (surfaceNormal.Length > 1e-9)
                    {
                        normal = surfaceNormal.Normalized();
                        // When the surface's Sense reports NormalReverseVertex, the normal from
                        // NormalFromPoint is negated.
                        if (geom.Sense == T_SurfaceSense.NormalReverseVertex)
                        {
                            normal = -normal;
                        }
                        how += ", normála NormalFromPoint";
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("    NormalFromPoint nelze použít: " + ex.GetType().Name + ": " + ex.Message);
            }

            // The fallback is the gradient direction, which points from the face toward the
            // original point.
            normal = fromFace;
            how += ", normála z gradientu";
            return true;
        }

        /// <summary>
        /// Exact distance from p to the face through GeomServices; the point data output is
        /// discarded. TryNearest calls it seven times: six gradient samples and one final check.
        /// </summary>
        private static double DistAt(IGeomServices gs, ICimEntity face, Vec3 p)
        {
            IPointData pd;
            return gs.GetEntityPointDistance(face, new[] { p.X, p.Y, p.Z }, out pd);
        }

        /// <summary>
        /// Pole z COM přijde jako double[] nebo jako jiná kolekce čísel.
        /// </summary>
        private static double[] ToDoubles(object o)
        {
            var arr = o as double[];
            if (arr != null)
            {
                return arr;
            }
            var seq = o as IEnumerable;
            if (seq != null)
            {
                var list = new List<double>();
                foreach (var item in seq)
                {
                    list.Add(Convert.ToDouble(item));
                }
                return list.ToArray();
            }
            return null;
        }
    }
}
