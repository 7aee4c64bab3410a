/*
 * Results of an interactive pick in the CAD view: a point on a face with the face normal and
 * colour, or a whole face with its box in model coordinates and whether it is a plane.
 */
using System.Drawing;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>Vybraný bod plochy: pozice a normála v souřadnicích modelu, barva plochy.</summary>
    public sealed class PickedPoint
    {
        public PickedPoint(Vec3 point, Vec3 normal, Color faceColor)
        {
            Point = point;
            Normal = normal;
            FaceColor = faceColor;
        }

        public Vec3 Point { get; }
        public Vec3 Normal { get; }   // jednotková normála plochy (FaceEvaluator)
        public Color FaceColor { get; }
    }

    /// <summary>Vybraná plocha: obálka v souřadnicích modelu a zda je rovinná.</summary>
    public sealed class PickedFace
    {
        public PickedFace(Box3 modelBox, bool isPlanar)
        {
            ModelBox = modelBox;
            IsPlanar = isPlanar;
        }

        public Box3 ModelBox { get; }
        public bool IsPlanar { get; }
    }
}
