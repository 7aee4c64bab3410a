/*
 * Distance of a model point from the part: the smallest GeomServices distance over all faces, read
 * with their boxes once in the constructor (inside RunInContext, like every Distance call). Faces
 * are queried by box distance until the next box is no nearer than the best distance found.
 */
using System;
using System.Collections.Generic;
using ApiShell;
using interop.CimBaseAPI;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>Vzdálenostní pole dílu nad jeho plochami (souřadnice modelu).</summary>
    internal sealed class PartDistanceField : IDistanceField
    {
        private readonly IGeomServices _geomServices;
        private readonly List<ICimEntity> _faces = new List<ICimEntity>();
        // skříňka plochy _faces[i]; null = nelze načíst (plocha se prověří vždy)
        private readonly List<Box3> _boxes = new List<Box3>();

        public PartDistanceField(GeomData geom, IGeomServices geomServices)
        {
            _geomServices = geomServices;
            foreach (ICimEntity face in geom.GetEntitiesListByFilter((EntityEnumType)EType.Face))
            {
                Box3 box = null;
                try
                {
                    double[] raw = geom.GetEntity_Box_Param(face);
                    if (raw != null && raw.Length >= 6 && raw[0] <= raw[3] && raw[1] <= raw[4] && raw[2] <= raw[5])
                    {
                        box = new Box3(Vec3.FromArray(raw, 0), Vec3.FromArray(raw, 3));
                    }
                }
                catch
                {
                }
                _faces.Add(face);
                _boxes.Add(box);
            }
        }

        public int FaceCount
        {
            get { return _faces.Count; }
        }

        /// <summary>Vzdálenost bodu modelu od nejbližší plochy; +∞ u dílu bez ploch.</summary>
        public double Distance(Vec3 p)
        {
            // A box distance is a lower bound of its face's distance.
            var candidates = new List<KeyValuePair<double, int>>(_faces.Count);
            for (int i = 0; i < _faces.Count; i++)
            {
                candidates.Add(new KeyValuePair<double, int>(BoxDistance(_boxes[i], p), i));
            }
            candidates.Sort(delegate(KeyValuePair<double, int> a, KeyValuePair<double, int> b) { return a.Key.CompareTo(b.Key); });

            double[] pArr = { p.X, p.Y, p.Z };
            double distance = double.PositiveInfinity;
            foreach (var candidate in candidates)
            {
                if (candidate.Key >= distance)
                {
                    break;
                }
                IPointData pd;
                distance = Math.Min(distance, _geomServices.GetEntityPointDistance(_faces[candidate.Value], pArr, out pd));
            }
            return distance;
        }

        // vzdálenost bodu od skříňky (0 uvnitř a bez skříňky)
        private static double BoxDistance(Box3 b, Vec3 p)
        {
            if (b == null)
            {
                return 0.0;
            }
            double dx = Math.Max(Math.Max(b.Min.X - p.X, 0.0), p.X - b.Max.X);
            double dy = Math.Max(Math.Max(b.Min.Y - p.Y, 0.0), p.Y - b.Max.Y);
            double dz = Math.Max(Math.Max(b.Min.Z - p.Z, 0.0), p.Z - b.Max.Z);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
