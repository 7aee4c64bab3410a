/*
 * Collision outcomes; Unknown comes first, so it is the default value.
 */
namespace MeasPoints.Model
{
    public enum CollisionStatus
    {
        Unknown,
        Ok,
        Warning,
        ContactCollision,
        PathCollision
    }
}
