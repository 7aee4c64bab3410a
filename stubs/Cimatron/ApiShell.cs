/*
 * Stand-in for the Cimatron API's ApiShell helpers: GeomData (entity lists, boxes, UCS frames and
 * face evaluation of the active part) and GeomServicesClass (exact point-to-entity distance).
 * Everything is computed from the part loaded into the running stand-in application.
 */
using System;
using System.Linq;
using CimatronStandIn;
using interop.CimatronE;
using interop.CimServicesAPI;

namespace ApiShell
{
    public sealed class GeomData
    {
        private readonly Part _part;

        public GeomData(IApplication app)
        {
            _part = ((StandInApp)app).Part;
        }

        /// <summary>False when the part has no UCS.</summary>
        public bool GetActiveUCSParameters(out double[] xDir, out double[] yDir, out double[] zDir,
                                           out double[] origin, out string name)
        {
            var ucs = _part.ActiveUcs;
            xDir = ucs?.X; yDir = ucs?.Y; zDir = ucs?.Z; origin = ucs?.Origin; name = ucs?.Name;
            return ucs != null;
        }

        /// <summary>A new list on every call: bodies (= solids), faces or UCS frames.</summary>
        public ICimEntityList GetEntitiesListByFilter(EntityEnumType type)
        {
            switch (type)
            {
                case EntityEnumType.cmBody:
                case EntityEnumType.cmSolid: return new EntityList(_part.Bodies);
                case EntityEnumType.cmFace: return new EntityList(_part.Bodies.SelectMany(b => b.Faces));
                case EntityEnumType.cmUcs: return new EntityList(_part.Frames);
                default: return new EntityList(new Entity[0]);
            }
        }

        /// <summary>The faces of a body; empty for anything else.</summary>
        public ICimEntityList GetEntitiesRelatedByFilter(ICimEntity entity, EntityEnumType type)
        {
            return new EntityList(entity is Body b && type == EntityEnumType.cmFace ? b.Faces : new Face[0]);
        }

        /// <summary>Min X, Y, Z and max X, Y, Z of a face or body; null for other entities.</summary>
        public double[] GetEntity_Box_Param(ICimEntity entity)
        {
            return (entity as Face)?.Box() ?? (entity as Body)?.Box();
        }

        public bool GetUCSParameters(ICimEntity entity, ref double[] xDir, ref double[] yDir,
                                     ref double[] zDir, ref double[] origin)
        {
            if (!(entity is Ucs ucs))
                return false;
            xDir = ucs.X; yDir = ucs.Y; zDir = ucs.Z; origin = ucs.Origin;
            return true;
        }

        /// <summary>Point (0-2), d/du (3-5) and d/dv (6-8); d/du x d/dv points out of the body.</summary>
        public double[] GetFaceEvaluate(ICimEntity face, double u, double v)
        {
            var f = (Face)face;
            return Vec.Add(f.O, Vec.Add(Vec.Mul(f.U, u), Vec.Mul(f.V, v))).Concat(f.U).Concat(f.V).ToArray();
        }
    }

    public interface IGeomServices
    {
        double GetEntityPointDistance(ICimEntity entity, double[] point, out IPointData data);
    }

    public sealed class GeomServicesClass : IGeomServices
    {
        /// <summary>Exact distance to a face (rectangle) or body (nearest of its faces).</summary>
        public double GetEntityPointDistance(ICimEntity entity, double[] point, out IPointData data)
        {
            data = null;
            switch (entity)
            {
                case Face f: return f.Distance(point, out _, out _);
                case Body b: return b.Faces.Min(f => f.Distance(point, out _, out _));
                default: throw new ArgumentException("Entity has no distance: " + entity);
            }
        }
    }
}
