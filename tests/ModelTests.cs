/*
 * Model rules: UCS transforms and the box of a rotated face, the probe path, the preset points
 * (four walls, Z plane, nominal), the project's numbering, preset regeneration and top update,
 * collision reset and clearing, and a point's error and warning flags.
 */
using System;
using System.ComponentModel;
using System.Linq;
using MeasPoints.Model;
using Xunit;

namespace MeasPoints.Tests
{
    /// <summary>
    /// These tests use only the model types, with no dialog or CAD view.
    /// </summary>
    public class ModelTests
    {
        // The sample's "Zakladni": origin (50,30,40), X = model +Y, Y = model -X, Z up.
        internal static readonly UcsFrame Zakladni =
            new UcsFrame("Zakladni", new Vec3(50, 30, 40), new Vec3(0, 1, 0), new Vec3(-1, 0, 0), new Vec3(0, 0, 1));

        /// <summary>
        /// Top is the plate seen from Zakladni: 30 mm in X, 60 mm in Y and 10 mm high, as the first
        /// test confirms.
        /// </summary>
        private static readonly Box3 Top = new Box3(new Vec3(-15, -30, 0), new Vec3(15, 30, 10));

        [Fact]
        public void UcsAndBoxConvertThroughARotatedFrame()
        {
            // (60,35,50) minus the origin is (10,5,10). The dot products with X (0,1,0), Y
            // (-1,0,0) and Z give (5,-10,10).
            VecAssert.Near(new Vec3(5, -10, 10), Zakladni.ToLocalPoint(new Vec3(60, 35, 50)));
            // A vector skips the origin: (-1,0,0) dotted with X gives 0 and with Y gives 1.
            VecAssert.Near(new Vec3(0, 1, 0), Zakladni.ToLocalVector(new Vec3(-1, 0, 0)));
            // The axes are orthonormal (0.6²+0.8²=1), so converting to local and back must return
            // the input point and vector.
            var tilted = new UcsFrame("T", new Vec3(1, 2, 3), new Vec3(0.6, 0.8, 0), new Vec3(-0.8, 0.6, 0), new Vec3(0, 0, 1));
            var p = new Vec3(7, -4, 9.5);
            VecAssert.Near(p, tilted.ToModelPoint(tilted.ToLocalPoint(p)));
            VecAssert.Near(p, tilted.ToModelVector(tilted.ToLocalVector(p)));

            // The plate (model 20..80 x 15..45 x 40..50) seen from Zakladni.
            Box3 plate = new Box3(new Vec3(20, 15, 40), new Vec3(80, 45, 50)).ToLocal(Zakladni);
            VecAssert.Near(Top.Min, plate.Min);
            VecAssert.Near(Top.Max, plate.Max);
        }

        [Fact]
        public void PathRunsAlongTheUnitNormalUpToTheClearance()
        {
            // The normal (3,0,4) has length 5, so its unit form is (0.6,0,0.8). The ball centre is
            // 1.5 along it, giving (1.9,2,4.2), and the approach is 3.5 along it, giving
            // (3.1,2,5.8). The clearance keeps X and Y and takes Z = 20.
            ProbePath path = PathCalculator.Compute(new Vec3(1, 2, 3), new Vec3(3, 0, 4), 1.5, 2, 20);
            VecAssert.Near(new Vec3(1, 2, 3), path.Contact);
            VecAssert.Near(new Vec3(1.9, 2, 4.2), path.BallCenter);
            VecAssert.Near(new Vec3(3.1, 2, 5.8), path.Approach);
            VecAssert.Near(new Vec3(3.1, 2, 20), path.Clearance);
        }

        [Fact]
        public void PresetLinesLieOnTheWallsAndAPlanePointIsMirrored()
        {
            var project = new MeasProject();
            // With 5 and 3, each wall point sits 5 mm in from the face edges (±10 and ±25) and 3
            // mm below the top (Z = 7).
            project.SetPresetTop(Top, 5, 3);
            var expected = new[]
            {
                (1, -10, -30, 0, -1), (1, 10, -30, 0, -1), (2, 15, -25, 1, 0), (2, 15, 25, 1, 0),
                (3, 10, 30, 0, 1), (3, -10, 30, 0, 1), (4, -15, 25, -1, 0), (4, -15, -25, -1, 0)
            };
            Assert.Equal(expected.Length, project.Points.Count);
            for (int i = 0; i < expected.Length; i++)
            {
                var (line, x, y, nx, ny) = expected[i];
                MeasPoint p = project.Points[i];
                Assert.Equal(("B" + (i + 1), PresetGenerator.LineLabel(line)), (p.Name, p.Feature));
                VecAssert.Near(new Vec3(x, y, 7), p.Position);
                VecAssert.Near(new Vec3(nx, ny, 0), p.Normal);
            }

            // A face narrower than twice the edge offset throws and changes nothing.
            MeasPoint first = project.Points[0];
            // The face is 9 mm wide, which is less than 2 × 5.
            Assert.Throws<InvalidOperationException>(() => project.SetPresetTop(new Box3(new Vec3(0, 0, 0), new Vec3(9, 50, 5)), 5, 3));
            Assert.Same(Top, project.PresetTop);
            Assert.Same(first, project.Points[0]);

            var plane = PresetGenerator.MirrorPlanePoints(new Vec3(4, 5, 10), new Vec3(0, 0, 1));
            Assert.All(plane, p => Assert.Equal(("Rovina Z", 1.0), (p.Feature, p.NZ)));
            // The four points take the picked X and Y with every sign combination, in this order.
            Assert.Equal(new[] { "4 5", "-4 5", "-4 -5", "4 -5" }, plane.Select(p => p.X + " " + p.Y));
            // The nominal point is the centre of the top face.
            VecAssert.Near(new Vec3(0, 0, 10), PresetGenerator.Nominal(Top));
        }

        [Fact]
        public void RenumberOrdersByFeatureThenProbe()
        {
            var t1 = new Probe { Name = "T1", Diameter = 3 };
            var project = new MeasProject { Probe = t1 };
            var line2 = new MeasPoint { Feature = PresetGenerator.LineLabel(2) };
            var free = new MeasPoint { Probe = new Probe { Name = "T2" } };
            var line1 = new MeasPoint { Feature = PresetGenerator.LineLabel(1), Probe = t1 };
            var plane = new MeasPoint { Feature = "Rovina Z" };
            foreach (var p in new[] { line2, free, line1, plane }) project.Points.Add(p);

            project.Renumber();
            // The expected order puts the plane first, then the point with no feature, then the
            // lines by number.
            Assert.Equal(new[] { plane, free, line1, line2 }, project.Points);
            Assert.Equal(new[] { "B1", "B2", "B3", "B4" }, project.Points.Select(p => p.Name));
        }

        [Fact]
        public void PresetTopFollowsSnappedLinesAndRegenerationKeepsThePlane()
        {
            var project = new MeasProject();
            // With no top set, the update reports no change.
            Assert.False(project.UpdatePresetTopFromPoints());
            project.SetPresetTop(Top, 5, 3);
            var plane = PresetGenerator.MirrorPlanePoints(new Vec3(4, 5, 10), new Vec3(0, 0, 1));
            project.SetPresetPlane(plane);

            // Line 2 (wall X = max) snapped one mm out: only Max.X moves.
            foreach (var p in project.Points.Where(p => p.Feature == PresetGenerator.LineLabel(2)))
                p.Position = new Vec3(16, p.Y, p.Z);
            Assert.True(project.UpdatePresetTopFromPoints());
            VecAssert.Near(Top.Min, project.PresetTop.Min);
            VecAssert.Near(new Vec3(16, 30, 10), project.PresetTop.Max);
            // A second update with nothing moved returns false.
            Assert.False(project.UpdatePresetTopFromPoints());

            project.RegeneratePresetLines(2, 1);
            Assert.Equal(12, project.Points.Count);
            Assert.Equal(plane, project.Points.Take(4));
            VecAssert.Near(new Vec3(-13, -30, 9), project.Points[4].Position);
            VecAssert.Near(new Vec3(16, -28, 9), project.Points[6].Position);

            foreach (var p in project.Points) p.Collision = new CollisionResult(CollisionStatus.Ok, "OK");
            var changes = 0;
            project.Points.ListChanged += (s, e) => changes += e.ListChangedType == ListChangedType.Reset ? 1 : 0;
            project.InvalidateCollisions();
            // Invalidating all points raises one Reset event, not one event per point.
            Assert.Equal(1, changes);
            Assert.All(project.Points, p => Assert.Same(CollisionResult.Unknown, p.Collision));

            project.Selected = project.Points[0];
            project.Clear();
            Assert.Empty(project.Points);
            // Clear also drops the preset top and the selection.
            Assert.True(project.PresetTop == null && project.Selected == null);
        }

        [Fact]
        public void PointErrorAndWarningFlags()
        {
            var p = new MeasPoint();
            Assert.False(p.HasError || p.NormalWarning);
            p.Collision = new CollisionResult(CollisionStatus.Warning, "w");
            Assert.False(p.HasError);
            p.Collision = new CollisionResult(CollisionStatus.ContactCollision, "c");
            Assert.True(p.HasError);
            p.Collision = null;
            // A null collision reads as unverified and is not an error.
            Assert.Equal(("neověřeno", false), (p.CollisionText, p.HasError));
            p.OffSurface = true;
            // Being off the surface counts as an error even with no collision result, and a known
            // distance is added to the text.
            Assert.Equal(("mimo plochu", true), (p.CollisionText, p.HasError));
            p.SurfaceDistance = 2;
            Assert.Equal("mimo plochu (2 mm)", p.CollisionText);

            p.NormalDeviation = 5;
            // A deviation of exactly 5 gives no warning, but 5.5 does.
            Assert.False(p.NormalWarning);
            p.NormalDeviation = 5.5;
            Assert.True(p.NormalWarning);
        }
    }

    internal static class VecAssert
    {
        /// <summary>
        /// Compares the Euclidean length of the difference against 1e-9.
        /// </summary>
        public static void Near(Vec3 expected, Vec3 actual) =>
            Assert.True((expected - actual).Length < 1e-9, "expected " + expected + ", got " + actual);
    }
}
