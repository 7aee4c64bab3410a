/*
 * Reads coordinate systems and the part's bounding box from the open model through GeomData and
 * returns them as UcsFrame and Box3 values. GetActiveUcs is also the first step of GetAllUcs, so
 * the active frame is in that list even when enumerating UCS entities fails. GetModelBox joins the
 * boxes of all solids after moving their corners into a given UCS.
 */
using System;
using System.Collections.Generic;
using ApiShell;
using interop.CimBaseAPI;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// Načítání UCS z modelu Cimatronu: aktivní UCS, všechny UCS dílu a obálka modelu v UCS.
    /// </summary>
    public sealed class UcsService
    {
        private readonly CimatronSession _session;

        public UcsService(CimatronSession session)
        {
            _session = session;
        }

        public UcsFrame GetActiveUcs()
        {
            return _session.RunInContext<UcsFrame>(delegate
            {
                var geom = new GeomData(_session.App);
                double[] origin, xAxis, yAxis, zAxis;
                string name;
                // The exception is not caught here, so GetAllUcs, which calls this method outside
                // its try block, throws as well.
                if (!geom.GetActiveUCSParameters(out xAxis, out yAxis, out zAxis, out origin, out name))
                {
                    throw new InvalidOperationException("GetActiveUCSParameters vrátil false.");
                }

                // UcsFrame takes the origin before the axes, while the API returns the axes first
                // and the origin last.
                var ucs = new UcsFrame(name, Vec3.FromArray(origin), Vec3.FromArray(xAxis),
                                        Vec3.FromArray(yAxis), Vec3.FromArray(zAxis));
                Log.Info("Aktivní UCS: " + ucs);
                return ucs;
            });
        }

        /// <summary>
        /// Všechny UCS dílu. Jména se berou z IUcs.Name, bez jména "?". Aktivní UCS se přidá
        /// na začátek, pokud v seznamu není. Selhání čtení seznamu se jen zapíše do logu.
        /// </summary>
        public List<UcsFrame> GetAllUcs(out string activeName)
        {
            // A failure to read the active UCS propagates to the caller, unlike a failure while
            // reading the list below.
            var active = GetActiveUcs();
            activeName = active.Name;

            var result = new List<UcsFrame>();
            try
            {
                _session.RunInContext<bool>(delegate
                {
                    var geom = new GeomData(_session.App);
                    foreach (ICimEntity entity in geom.GetEntitiesListByFilter((EntityEnumType)EType.UCS))
                    {
                        string name = (entity as IUcs)?.Name;
                        double[] o = null, x = null, y = null, z = null;
                        // The parameters come back in the order x, y, z, origin. An entity whose
                        // parameters cannot be read is skipped without a log entry.
                        if (geom.GetUCSParameters(entity, ref x, ref y, ref z, ref o))
                        {
                            result.Add(new UcsFrame(name ?? "?", Vec3.FromArray(o), Vec3.FromArray(x), Vec3.FromArray(y), Vec3.FromArray(z)));
                        }
                    }
                    return true;
                });
            }
            catch (Exception ex)
            {
                // After a failure, result keeps the frames added before the exception.
                Log.Error("Načtení seznamu UCS selhalo", ex);
            }

            // Matching is by name only: another UCS with the active name counts as present, and
            // duplicate names are kept. A missing active frame goes to index 0.
            if (!result.Exists(delegate(UcsFrame u) { return u.Name == active.Name; }))
            {
                result.Insert(0, active);
            }

            Log.Info("UCS dílu: " + string.Join(", ", result.ConvertAll(delegate(UcsFrame u) { return u.Name; })) +
                     " (aktivní: " + active.Name + ")");
            return result;
        }

        /// <summary>
        /// Obálka modelu v daném UCS: rohy skříněk těles v globálních souřadnicích se
        /// převedou do UCS a vezme se z nich skříňka. Null, když ji nelze určit.
        /// </summary>
        public Box3 GetModelBox(UcsFrame ucs)
        {
            return _session.RunInContext(delegate
            {
                var geom = new GeomData(_session.App);

                var bodies = geom.GetEntitiesListByFilter((EntityEnumType)EType.Solid);

                Vec3? min = null;
                Vec3? max = null;
                int nLogged = 0;
                foreach (object o in bodies)
                {
                    double[] raw;
                    try
                    {
                        // A solid whose box call throws is logged and skipped; the others still
                        // contribute.
                        raw = geom.GetEntity_Box_Param((ICimEntity)o);
                    }
                    catch (Exception ex)
                    {
                        Log.Info("GetEntity_Box_Param selhal: " + ex.GetType().Name + ": " + ex.Message);
                        continue;
                    }
                    // Only the first three returned boxes are logged; calls that threw are not
                    // counted.
                    if (nLogged++ < 3)
                    {
                        Log.Info("GetEntity_Box_Param: " + (raw == null ? "null" : "[" + string.Join("; ", raw) + "]"));
                    }
                    if (raw == null || raw.Length < 6)
                    {
                        continue;
                    }
                    var bMin = Vec3.FromArray(raw, 0);
                    var bMax = Vec3.FromArray(raw, 3);
                    // An inverted box is skipped, so it cannot widen the result.
                    if (bMin.X > bMax.X || bMin.Y > bMax.Y || bMin.Z > bMax.Z)
                    {
                        continue;
                    }

                    // roh skříňky v globálních souřadnicích převedený do UCS
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick min or max for X, Y and Z. i = 0 is the
                        // all-min corner, i = 7 the all-max corner, and i = 5 takes max X, min Y
                        // and max Z. All eight corners are needed because in a rotated UCS any of
                        // them can be extreme, so the result encloses the global box and may be
                        // larger than the part.
                        var corner = new Vec3((i & 1) == 0 ? bMin.X : bMax.X,
                                              (i & 2) == 0 ? bMin.Y : bMax.Y,
                                              (i & 4) == 0 ? bMin.Z : bMax.Z);
                        Vec3 local = ucs.ToLocalPoint(corner);
                        min = min.HasValue ? new Vec3(Math.Min(min.Value.X, local.X), Math.Min(min.Value.Y, local.Y), Math.Min(min.Value.Z, local.Z)) : local;
                        max = max.HasValue ? new Vec3(Math.Max(max.Value.X, local.X), Math.Max(max.Value.Y, local.Y), Math.Max(max.Value.Z, local.Z)) : local;
                    }
                }

                // null when no solid gave a valid box.
                var box = min.HasValue ? new Box3(min.Value, max.Value) : null;
                Log.Info(string.Format("Obálka modelu v UCS {0}: těles={1} → {2}",
                                       ucs.Name, bodies?.Count, box != null ? box.ToString() : "nelze určit"));
                return box;
            });
        }

    }
}
