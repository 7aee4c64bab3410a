/*
 * The outcome of a collision check for one point: its status and a short Czech text for the grid.
 * CollisionResult.Unknown stands for a point that has not been checked yet.
 */
namespace MeasPoints.Model
{
    /// <summary>Výsledek kontroly kolize bodu.</summary>
    public sealed class CollisionResult
    {
        /// <summary>Bod zatím neověřený.</summary>
        public static CollisionResult Unknown { get; } = new CollisionResult(CollisionStatus.Unknown, "neověřeno");

        public CollisionResult(CollisionStatus status, string shortText)
        {
            Status = status;
            ShortText = shortText;
        }

        public CollisionStatus Status { get; }
        public string ShortText { get; }

        /// <summary>Kolize v dotyku nebo na dráze – bod je chybný.</summary>
        public bool IsCollision => Status == CollisionStatus.ContactCollision || Status == CollisionStatus.PathCollision;
    }
}
