/*
 * Collision rules of DistanceService.Check on small box parts in the sample's rotated UCS (Ok,
 * warning below the safety distance, stylus contact at the measuring position, obstacle on the
 * path, no probe), and PickService on the Cimatron stand-in: a point and a face picked by a click,
 * and Esc ending the picking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using MeasPoints.Cimatron;
using MeasPoints.Model;
using MeasPoints.Settings;
using Xunit;

namespace MeasPoints.Tests
{
    public class CollisionTests
    {
        /// <summary>Unsigned distance from the surface of a union of axis-aligned boxes (model coordinates).</summary>
        private sealed class Boxes : IDistanceField
        {
            private readonly Box3[] _boxes;

            public Boxes(params Box3[] boxes)
            {
                _boxes = boxes;
            }

            public double Distance(Vec3 p) => _boxes.Min(b =>
            {
                double dx = Math.Max(b.Min.X - p.X, p.X - b.Max.X), dy = Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y),
                       dz = Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z);
                return dx > 0 || dy > 0 || dz > 0
                    ? new Vec3(Math.Max(dx, 0), Math.Max(dy, 0), Math.Max(dz, 0)).Length
                    : -Math.Max(dx, Math.Max(dy, dz));
            });
        }

        private static Box3 B(double x0, double y0, double z0, double x1, double y1, double z1) =>
            new Box3(new Vec3(x0, y0, z0), new Vec3(x1, y1, z1));

        private static readonly Box3 Block = B(0, 0, 0, 100, 60, 40), Plate = B(20, 15, 40, 80, 45, 50);

        private static CollisionResult Check(IDistanceField part, Vec3 position, Vec3 normal, double safety = 1, bool probe = true)
        {
            var project = new MeasProject
            {
                ApproachDistance = 2, ZClear = 20,
                Probe = probe ? new Probe { Name = "T1", Diameter = 3, StylusDiameter = 2, StylusLength = 30, ConeLength = 10, BodyDiameter = 12 } : null
            };
            project.ChangeUcs(ModelTests.Zakladni);
            return DistanceService.Check(part, project, new MeasPoint { Position = position, Normal = normal }, safety);
        }

        [Fact]
        public void CheckRulesOkWarningContactPathAndNoProbe()
        {
            var up = new Vec3(0, 0, 1);
            var sample = new Boxes(Block, Plate);
            // Plate top centre: only the measured face is near.
            var ok = Check(sample, new Vec3(0, 0, 10), up);
            Assert.Equal((CollisionStatus.Ok, "OK"), (ok.Status, ok.ShortText));

            // Block top 3 mm from the plate wall (model 17,30,40): the ball passes the wall 1.5 mm off.
            var warning = Check(sample, new Vec3(0, 33, 0), up, 2);
            Assert.Equal((CollisionStatus.Warning, "Varování: 1.50 mm", false), (warning.Status, warning.ShortText, warning.IsCollision));
            Assert.Equal("OK (1.50 mm)", Check(sample, new Vec3(0, 33, 0), up).ShortText);

            // Block top at model (10,30,40) under an overhang: the stylus cuts it while the ball touches.
            var contact = Check(new Boxes(Block, B(0, 20, 60, 14, 40, 62)), new Vec3(0, 40, 0), up);
            Assert.Equal(CollisionStatus.ContactCollision, contact.Status);
            Assert.StartsWith("Kolize v místě měření (", contact.ShortText);

            // Plate wall -X at model (20,30,45), normal -X: an obstacle above the approach point only.
            var path = Check(new Boxes(Block, Plate, B(10, 20, 52, 17, 40, 55)), new Vec3(0, 30, 5), new Vec3(0, 1, 0));
            Assert.Equal((CollisionStatus.PathCollision, true), (path.Status, path.IsCollision));
            Assert.Equal(CollisionStatus.Ok, Check(sample, new Vec3(0, 30, 5), new Vec3(0, 1, 0)).Status);

            var none = Check(sample, new Vec3(0, 0, 10), up, probe: false);
            Assert.Equal((CollisionStatus.Unknown, "Bez sondy"), (none.Status, none.ShortText));
        }

        [Fact]
        public void PickGivesPointThenFaceAndEscEndsPicking()
        {
            using (var addIn = new AddIn())
            {
                var pick = new PickService(addIn.Get(() => CimatronSession.Connect()));
                PickedPoint point = null;
                PickedFace face = null;
                var ends = new List<string>();
                pick.PointPicked += p => point = p;
                pick.FacePicked += f => face = f;
                pick.PickingEnding += () => ends.Add("Ending");
                pick.PickingEnded += () => ends.Add("Ended");

                addIn.Do(() => pick.Start(PickMode.PointOnFace));
                addIn.Click(50, 30, 50);
                VecAssert.Near(new Vec3(50, 30, 50), point.Point);
                VecAssert.Near(new Vec3(0, 0, 1), point.Normal);
                Assert.Equal("#FF8000", SharedSettings.ToHex(point.FaceColor));
                Assert.Null(face);

                addIn.Do(() => pick.Start(PickMode.Face));
                addIn.Click(50, 30, 50);
                VecAssert.Near(new Vec3(20, 15, 50), face.ModelBox.Min);
                VecAssert.Near(new Vec3(80, 45, 50), face.ModelBox.Max);
                Assert.True(face.IsPlanar);
                Assert.True(addIn.Get(() => pick.IsActive));

                addIn.Do(() => addIn.App.Escape());
                Assert.Equal(new[] { "Ending", "Ended" }, ends);
                Assert.False(addIn.Get(() => pick.IsActive));
            }
        }
    }
}
