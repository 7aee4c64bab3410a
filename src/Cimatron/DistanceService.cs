/*
 * Probe collision check: the ball and the stylus solids of ProbeGeometry move along the point's
 * path (clearance -> approach -> ball centre) in small steps, each sample measured against the part
 * through one PartDistanceField per call. Geometry is in the project's UCS, converted with
 * ToModelPoint for each query. The outcome goes into MeasPoint.Collision.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ApiShell;
using interop.CimServicesAPI;
using MeasPoints.Model;

namespace MeasPoints.Cimatron
{
    /// <summary>Kontrola kolize sondy s dílem na dráze k bodu a v místě měření.</summary>
    public sealed class DistanceService
    {
        // kulička smí být o tolik blíž než poloměr [mm] (jako tolerance dotyku ve formuláři)
        private const double Tolerance = 0.01;
        // nejmenší krok vzorkování [mm], nejvíc kroků na úsek dráhy či osu tělesa
        private const double MinStep = 0.1;
        private const int MaxSteps = 100;

        private readonly CimatronSession _session;

        public DistanceService(CimatronSession session)
        {
            _session = session;
        }

        /// <summary>Zkontroluje kolize sondy u bodů a výsledek zapíše do MeasPoint.Collision.</summary>
        public void CheckPoints(MeasProject project, IList<MeasPoint> points, double safetyDistance)
        {
            if (points.Count == 0)
            {
                return;
            }

            _session.RunInContext<bool>(delegate
            {
                PartDistanceField field = null;
                foreach (var point in points)
                {
                    try
                    {
                        // The faces are read once, by the first point; if that fails, every point
                        // tries again and ends Unknown.
                        field = field ?? new PartDistanceField(new GeomData(_session.App), new GeomServicesClass());
                        point.Collision = Check(field, project, point, safetyDistance);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Kontrola kolize bodu " + point.Name + " selhala", ex);
                        point.Collision = new CollisionResult(CollisionStatus.Unknown, "Nelze ověřit");
                    }

                    if (point.Collision.Status != CollisionStatus.Ok)
                    {
                        Log.Info("  Kolize " + point.Name + ": " + point.Collision.ShortText);
                    }
                }

                Log.Info(string.Format("Kontrola kolizí: {0} bodů, ploch {1}, kolize {2}, varování {3}, neověřeno {4} (bezpečná vzdálenost {5} mm)",
                                       points.Count, field != null ? field.FaceCount : 0, points.Count(p => p.Collision.IsCollision),
                                       points.Count(p => p.Collision.Status == CollisionStatus.Warning),
                                       points.Count(p => p.Collision.Status == CollisionStatus.Unknown), safetyDistance));
                return true;
            });
        }

        /// <summary>
        /// Rules, in this order:
        ///   1. At the measuring position (ball centre) only the ball may touch the part: the ball
        ///      must not cut in deeper than Tolerance and no stylus solid may touch → ContactCollision.
        ///   2. On the way (clearance → approach → just before the ball centre) the ball must not
        ///      come nearer than its radius (less Tolerance) and no solid may touch → PathCollision.
        ///   3. The smallest clearance not caused by the measured face itself below
        ///      safetyDistance → Warning; otherwise Ok.
        /// </summary>
        internal static CollisionResult Check(IDistanceField field, MeasProject project, MeasPoint point, double safetyDistance)
        {
            Probe probe = project.ProbeOf(point);
            if (probe == null)
            {
                return new CollisionResult(CollisionStatus.Unknown, "Bez sondy");
            }
            double radius = project.RadiusOf(point);
            ProbePath path = project.GetPath(point);
            var sweep = new Sweep { Field = field, Ucs = project.Ucs, Probe = probe, Radius = radius,
                                    Contact = path.Contact, Normal = point.Normal.Normalized() };

            // The end of each segment is left out: the approach point starts the next segment and
            // the ball centre is the measuring position, checked last with its own rule.
            double step = radius / 4.0;
            foreach (var segment in new[] { new[] { path.Clearance, path.Approach }, new[] { path.Approach, path.BallCenter } })
            {
                Vec3 d = segment[1] - segment[0];
                int n = Steps(d.Length, step);
                for (int i = 0; i < n; i++)
                {
                    sweep.CheckPosition(segment[0] + d * ((double)i / n), false);
                }
            }
            sweep.CheckPosition(path.BallCenter, true);

            if (sweep.ContactWorst < double.PositiveInfinity)
            {
                return new CollisionResult(CollisionStatus.ContactCollision, "Kolize v místě měření (" + Mm(sweep.ContactWorst) + ")");
            }
            if (sweep.PathWorst < double.PositiveInfinity)
            {
                return new CollisionResult(CollisionStatus.PathCollision, "Kolize dráhy (" + Mm(sweep.PathWorst) + ")");
            }
            if (sweep.WarnMin < safetyDistance)
            {
                return new CollisionResult(CollisionStatus.Warning, "Varování: " + Mm(sweep.WarnMin));
            }
            return new CollisionResult(CollisionStatus.Ok,
                                       sweep.WarnMin < double.PositiveInfinity ? "OK (" + Mm(sweep.WarnMin) + ")" : "OK");
        }

        // Počet kroků na délce: krok aspoň MinStep, nejméně 1, nejvýš MaxSteps
        private static int Steps(double length, double step)
        {
            return Math.Min(MaxSteps, Math.Max(1, (int)Math.Ceiling(length / Math.Max(step, MinStep))));
        }

        private static string Mm(double value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// The probe at successive ball positions: worst collision clearance at the measuring position
        /// and on the way, smallest clearance for the warning (clearance = distance from the part
        /// minus the local radius; negative = cuts in).
        /// </summary>
        private sealed class Sweep
        {
            public IDistanceField Field;
            public UcsFrame Ucs;
            public Probe Probe;
            public double Radius;
            public Vec3 Contact, Normal;   // bod dotyku a jednotková normála (UCS)

            public double ContactWorst = double.PositiveInfinity;
            public double PathWorst = double.PositiveInfinity;
            public double WarnMin = double.PositiveInfinity;

            public void CheckPosition(Vec3 ballCenter, bool final)
            {
                // Ball: touching (its own face at the measuring position) is fine, cutting in is not.
                double ball = Clearance(ballCenter, Radius);
                if (ball < -Tolerance)
                {
                    Collide(ball, final);
                }

                // Stylus and cone: spheres of the local radius along each solid's axis, at
                // most one radius apart, must all stay clear of the part.
                foreach (Frustum f in ProbeGeometry.GetSolids(Probe, ballCenter, new Vec3(0, 0, 1)))
                {
                    Vec3 axis = f.Top - f.Bottom;
                    int n = Steps(axis.Length, Math.Min(f.BottomRadius, f.TopRadius));
                    for (int i = 0; i <= n; i++)
                    {
                        double t = (double)i / n;
                        double c = Clearance(f.Bottom + axis * t, f.BottomRadius + (f.TopRadius - f.BottomRadius) * t);
                        if (!(c > 0))
                        {
                            Collide(c, final);
                        }
                    }
                }
            }

            private void Collide(double clearance, bool final)
            {
                if (final) ContactWorst = Math.Min(ContactWorst, clearance);
                else PathWorst = Math.Min(PathWorst, clearance);
            }

            /// <summary>
            /// Clearance of a sphere of the given radius around q (UCS). It counts for the warning only
            /// when the part is nearer than the measured face's tangent plane at the contact; otherwise
            /// the nearest part is that face itself, which the ball touches and the stylus passes closely.
            /// </summary>
            private double Clearance(Vec3 q, double radius)
            {
                double d = Field.Distance(Ucs.ToModelPoint(q));
                if (d < (q - Contact).Dot(Normal) - Tolerance)
                {
                    WarnMin = Math.Min(WarnMin, d - radius);
                }
                return d - radius;
            }
        }
    }
}
