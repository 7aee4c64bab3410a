/*
 * Evaluates a face at (u, v) and returns the point, the raw derivative cross product, and a unit
 * normal flipped for faces whose sense is SURF_LEFT_START.
 */
using ApiShell;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>
    /// Vyhodnocení plochy v parametrických souřadnicích (u,v):
    ///   GetFaceEvaluate: pozice 0–2, derivace podle u 3–5, derivace podle v 6–8
    ///   – vektory nejsou normalizované.
    /// Normála je vektorový součin derivací; u plochy se Sense=SURF_LEFT_START se otáčí.
    /// </summary>
    internal static class FaceEvaluator
    {
        public static bool Evaluate(GeomData geom, ICimEntity face, double u, double v,
                                    out Vec3 point, out Vec3 normal, out Vec3 crossNormal,
                                    out T_SurfaceSense? sense)
        {
            double[] e = geom.GetFaceEvaluate(face, u, v);
            point = Vec3.FromArray(e, 0);
            crossNormal = Vec3.FromArray(e, 3).Cross(Vec3.FromArray(e, 6));
            normal = default;
            sense = (face.Geometry as IGeom3DSurface)?.Sense;
            // Parallel or zero derivatives give no usable normal; the method returns false with
            // normal left default, though point, crossNormal and sense are still set.
            if (crossNormal.Length < 1e-12) return false;
            normal = crossNormal.Normalized();
            // A face whose geometry is not an IGeom3DSurface has a null sense and is never
            // flipped.
            if (sense == T_SurfaceSense.SURF_LEFT_START) normal = -normal;
            return true;
        }
    }
}
