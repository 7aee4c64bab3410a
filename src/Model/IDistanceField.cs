/*
 * Single-method contract that maps a model point to a distance.
 */
namespace MeasPoints.Model
{
    /// <summary>
    /// Distance field: distance of a point from the workpiece.
    /// </summary>
    public interface IDistanceField
    {
        double Distance(Vec3 p);
    }
}
