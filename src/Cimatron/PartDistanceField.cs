/*
 * Distance of a model point from the part: the smallest GeomServices distance over all faces, read
 * with their boxes once in the constructor through SurfaceService.CollectFaces (inside RunInContext,
 * like every Distance call). Faces are queried by box distance until the next box is no nearer
 * than the best distance found.
 */
using System;
using System.Collections.Generic;
using ApiShell;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>Vzdálenostní pole dílu nad jeho plochami (souřadnice modelu).</summary>
    internal sealed class PartDistanceField : IDistanceField
    {
        private readonly IGeomServices _geomServices;
        private readonly List<ICimEntity> _faces;
        // skříňka plochy _faces[i]; null = nelze načíst (plocha se prověří vždy)
        private readonly List<Box3> _boxes;

        public PartDistanceField(GeomData geom, IGeomServices geomServices)
        {
            _geomServices = geomServices;
            SurfaceService.CollectFaces(geom, out _faces, out _boxes);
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
                candidates.Add(new KeyValuePair<double, int>(SurfaceService.BoxDistance(_boxes[i], p), i));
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
    }
}
