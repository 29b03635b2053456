/*
 * Models how a loudspeaker in a rectangular box room colours the sound at a microphone, producing
 * frequency responses as TransferFunction and sampled responses as Impulse. Reflection paths are
 * gathered either by the image-source method (the Reflections overloads and AddReflection) or by
 * random ray tracing (RayTrace_Distance and its helpers). The lists built by Reflections(int,
 * CalcType) and RayTrace_Distance start with the direct speaker-to-microphone path.
 * ModelReflection and ModelReflectionImpulse use that first entry's Distance as the reference d0
 * and turn each later path into an amplitude and a delay relative to it. Speaker, Microphone, Size
 * and Walls are instance state read throughout; Walls follow Size only when buildWalls runs, and
 * the static generator array is shared by every Room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Spatial.Euclidean;
using milaNo.SPICE;
using milaNo.Tools;
using milaNo.Tools.Filters;

namespace XCalc.EnvSimulator
{
    public class Room
    {
        /// <summary>
        /// Six axis-aligned boundaries built by buildWalls from Size; every wall loop below visits
        /// them in the order Front, Back, Left, Right, Floor, Ceiling.
        /// </summary>
        public List<Wall> Walls;

        /// <summary>
        /// Static, so one set of generators serves all Room instances; InitRND fills it with 40
        /// entries, and the thread argument of RandRange, Rand and Rand3D must index into it (0 to
        /// 39).
        /// </summary>
        static public Random[] RND_MT;
        static public Random R;
        /// <summary>
        /// When true, the ray-tracing methods add cubes and lines to DebugScene, which must then be
        /// assigned.
        /// </summary>
        public bool Debug3D = false;

        public Debug3DScene DebugScene;

        public Point3D SpeakerSize = new Point3D(0.22, 0.35, 0.45);
        public Point2D TweeterBaffle = new Point2D(0.11, 0.37);
        public Point2D WooferBaffle = new Point2D(0.11, 0.25);
        public Point2D PortBaffle = new Point2D(0.11, 0.13);

        public Point3D Size = new Point3D(4.4, 4.2, 2.715);                 // the size of the room
        public Point3D Speaker = new Point3D(1.87, 0.955, 0.755);           // the position of the loudspeaker
        public Point3D Microphone = new Point3D(1.76, 1.255, 0.84);         // the default position of the microphone

        public List<MicrophonePosition> Microphones = new List<MicrophonePosition>();

        /// <summary>
        /// Instance generator used by the parameterless RayTrace_Distance overload; pass a seeded
        /// Random to the other overload to repeat a trace.
        /// </summary>
        private Random RNG = new Random();

        /// <summary>
        /// buildWalls reads Size, which the field initializers have already set, so the walls match
        /// the default room.
        /// </summary>
        public Room()
        {
            buildWalls();
            InitRND();
        }

        /// <summary>
        /// Recreates the list, so call it again after changing Size. The walls lie on y=0 (Front),
        /// y=Size.Y (Back), x=0 (Left), x=Size.X (Right), z=0 (Floor) and z=Size.Z (Ceiling);
        /// Reflection is the factor each model multiplies in for a path that lists the wall.
        /// </summary>
        public void buildWalls()
        {
            Walls = new List<Wall>();

            Walls.Add(new Wall()
            {
                C1 = new Point3D(0, 0, 0),
                C2 = new Point3D(0, 0, Size.Z),
                C3 = new Point3D(Size.X, 0, Size.Z),
                C4 = new Point3D(Size.X, 0, 0),
                Side = Wall.WallType.Front,
                Reflection = 0.7
            });
            Walls.Add(new Wall()
            {
                C1 = new Point3D(0, Size.Y, 0),
                C2 = new Point3D(0, Size.Y, Size.Z),
                C3 = new Point3D(Size.X, Size.Y, Size.Z),
                C4 = new Point3D(Size.X, Size.Y, 0),
                Side = Wall.WallType.Back,
                Reflection = 0.65
            });
            Walls.Add(new Wall()
            {
                C1 = new Point3D(0, 0, 0),
                C2 = new Point3D(0, 0, Size.Z),
                C3 = new Point3D(0, Size.Y, Size.Z),
                C4 = new Point3D(0, Size.Y, 0),
                Side = Wall.WallType.Left,
                Reflection = 0.7
            });
            Walls.Add(new Wall()
            {
                C1 = new Point3D(Size.X, 0, 0),
                C2 = new Point3D(Size.X, 0, Size.Z),
                C3 = new Point3D(Size.X, Size.Y, Size.Z),
                C4 = new Point3D(Size.X, Size.Y, 0),
                Side = Wall.WallType.Right,
                Reflection = 0.7
            });
            Walls.Add(new Wall()
            {
                C1 = new Point3D(0, 0, 0),
                C2 = new Point3D(0, Size.Y, 0),
                C3 = new Point3D(Size.X, Size.Y, 0),
                C4 = new Point3D(Size.X, 0, 0),
                Side = Wall.WallType.Floor,
                Reflection = 0.55

            });
            Walls.Add(new Wall()
            {
                C1 = new Point3D(0, 0, Size.Z),
                C2 = new Point3D(0, Size.Y, Size.Z),
                C3 = new Point3D(Size.X, Size.Y, Size.Z),
                C4 = new Point3D(Size.X, 0, Size.Z),
                Side = Wall.WallType.Ceiling,
                Reflection = 0.8
            });

        }

        private void InitRND()
        {
            // Only the first Room to be constructed creates the generators; later instances reuse
            // them.
            if (RND_MT != null)
                return;
            R = new Random();
            // the tread count might be changed if needed...
            RND_MT = new Random[40];
            for (int i = 0; i < RND_MT.Length; i++)
                RND_MT[i] = new Random((int)(1e9 * Math.Pow(Math.E, (i + 3))) ^ Guid.NewGuid().GetHashCode());
        }
        /// <summary>
        /// Uniform draw in [min, max) from the generator of the given thread slot.
        /// </summary>
        public static double RandRange(int thread, double min, double max)
        {
            return (RND_MT[thread].NextDouble() * (max - min) + min);
        }

        /// <summary>
        /// Scatters v uniformly by up to plus or minus percent of itself: v=2 with percent=0.1
        /// gives a value in [1.8, 2.2). A v of zero always comes back as zero.
        /// </summary>
        public static double Rand(int thread, double v, double percent)
        {
            return v + (v * percent * 2 * (RND_MT[thread].NextDouble() - 0.5));
        }

        /// <summary>
        /// Perturbs each coordinate independently through Rand, all from the same thread slot, by
        /// 10% unless told otherwise.
        /// </summary>
        public static Point3D Rand3D(int thread, Point3D v, double percent = 0.1)
        {
            return new Point3D(Rand(thread, v.X, percent), Rand(thread, v.Y, percent), Rand(thread, v.Z, percent));
        }

        /// <summary>
        /// Finds the biggest distance within the bounding box
        /// containing the current room instance.
        /// </summary>
        public double MaxDimension()
        {
            // All eight box corners, measured from the origin corner; the farthest is the opposite
            // corner, so the result is the space diagonal, about 6.66 for the default 4.4 × 4.2 ×
            // 2.715 room.
            List<Point3D> corners = new List<Point3D>();
            for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                    for (int z = 0; z < 2; z++)
                        corners.Add(new Point3D(Size.X * x, Size.Y * y, Size.Z * z));
            return corners.Select(a => (a - new Point3D(0, 0, 0)).Length).OrderByDescending(a => a).First();
        }

        /// <summary>
        /// This model returns the total gain of the sound, reflections excluded.
        /// it returns a truncated sinc function whose wavelength is 2d.
        /// </summary>
        public TransferFunction BoundaryGain(double[] F)
        {
            List<double> Distances = new List<double>();
            // Walls are ranked by the distance from their plane to the speaker. With the default
            // Speaker (1.87, 0.955, 0.755) the three nearest are Floor 0.755, Front 0.955 and Left
            // 1.87, which meet at the origin corner.
            List<Wall> nearestWalls = Walls.OrderBy(a => a.P.AbsoluteDistanceTo(Speaker)).Take(3).ToList();
            for (int i = 0; i < nearestWalls.Count; i++)
                Distances.Add(nearestWalls[i].P.AbsoluteDistanceTo(Speaker));
            // Distances to the three edges where pairs of the nearest planes meet, taken as the
            // speaker's shortest distance to each line of intersection.
            Distances.Add(nearestWalls[0].P.IntersectionWith(nearestWalls[1].P, float.Epsilon).ShortestLineTo(Speaker).Length);
            Distances.Add(nearestWalls[1].P.IntersectionWith(nearestWalls[2].P, float.Epsilon).ShortestLineTo(Speaker).Length);
            Distances.Add(nearestWalls[2].P.IntersectionWith(nearestWalls[0].P, float.Epsilon).ShortestLineTo(Speaker).Length);
            // Distance to the point shared by all three planes, the room corner, which makes seven
            // distances in all.
            Distances.Add((Point3D.IntersectionOf(nearestWalls[0].P, nearestWalls[1].P, nearestWalls[2].P) - Speaker).Length);

            double[] value = new double[F.Length];
            for (int i = 0; i < F.Length; i++)
            {
                double v1 = 1;
                foreach (var d in Distances)
                {
                    // k is 2π times 2d over the wavelength, so each term is a sinc over the round
                    // trip to that boundary. As F approaches 0 each term tends to 1 and the gain
                    // to 8; at high F the terms fade and the gain tends to 1. An F of 0 makes k
                    // zero and the division undefined.
                    double k = 4 * Math.PI * d / (Constants.SoundSpeed / F[i]);
                    v1 += (Math.Sin(k) / k);
                }
                value[i] = v1;
            }
            return new TransferFunction(value);
        }

        /// <summary>
        /// This model calculates the gain being contributed in total by the
        /// given room size and the gain.
        /// </summary>
        public TransferFunction RoomGain(double[] F, double loss)
        {
            // fc = SoundSpeed / MaxDist / 2 is the frequency whose half wavelength equals the
            // space diagonal.
            double MaxDist = MaxDimension();
            Complex[] result = new Complex[F.Length];
            // Real, zero-phase gain (1 + (fc/F)^4) / (1 + (loss·fc/F)^4): it tends to 1 well above
            // fc and to 1/loss^4 well below it, for example 16 for loss 0.5, so a loss below 1
            // lifts the bass.
            for (int i = 0; i < F.Length; i++)
                result[i] = Complex.FromPolarCoordinates((1 + Math.Pow(Constants.SoundSpeed / MaxDist / 2 / F[i], 4)) / (1 + Math.Pow(loss * (Constants.SoundSpeed / MaxDist) / 2 / F[i], 4)), 0);
            return new TransferFunction(result);


        }

        /// <summary>
        /// Contribution of a path of length d relative to the reference d0: magnitude d0/d when
        /// calcDistance is set, otherwise 1, and phase a·π plus 2π per wavelength of extra length,
        /// so a=1 inverts the path.
        /// </summary>
        public static Complex ModelDistanceComplex2(double d0, double d, double f, bool calcDistance, double a, double b)
        {
            Complex c = new Complex();
            if (calcDistance)
                c = Complex.FromPolarCoordinates(d0 / d, a * Math.PI + 2 * Math.PI * (d - d0) / (Constants.SoundSpeed / f));
            else
                c = Complex.FromPolarCoordinates(1, a * Math.PI + 2 * Math.PI * (d - d0) / (Constants.SoundSpeed / f));
            return c;
        }

        /// <summary>
        /// Like ModelDistanceComplex2 without the a·π term and with the opposite phase sign,
        /// -2πf(d−d0)/SoundSpeed.
        /// </summary>
        public static Complex ModelDistanceComplex(double d0, double d, double f, bool calcDistance)
        {
            Complex c = new Complex();
            if (calcDistance)
                c = Complex.FromPolarCoordinates(d0 / d, -2 * Math.PI * f * (d - d0) / Constants.SoundSpeed);
            else
                c = Complex.FromPolarCoordinates(1, -2 * Math.PI * f * (d - d0) / Constants.SoundSpeed);
            return c;
        }
        public static Complex ModelDistanceSinXX(double d0, double d, double f)
        {

            double k = 2 * Math.PI * f * (d - d0 * 1) / Constants.SoundSpeed;
            // Real sinc of the extra path length in radians; the narrow window around k=0 returns
            // the limit 1 instead of dividing 0 by 0, which happens when d equals d0 or f is 0.
            if (k > -0.00001 && k < 0.00001)
                return new Complex(1, 0);
            else
                return new Complex(Math.Sin(k) / k, 0);
        }
        /// <summary>
        /// Builds a 10000-sample response at 44100 Hz, about 0.227 s, with the direct path as a
        /// unit spike at sample 0; arrivals past that window are dropped.
        /// </summary>
        public Impulse ModelReflectionImpulse(Reflection[] reflections, ReflectionType rsource)
        {
            double d0 = reflections[0].Distance;
            double FS = 44100;
            double[] imp = new double[1 * 10000];
            Array.Clear(imp, 0, imp.Length);
            imp[0] = 1;
            for (int i = 1; i < reflections.Length; i++)
            {
                // Amplitude is spherical spreading relative to the direct path, d0/d. (Degree+1)%2
                // is 1 for even Degree, so even-order paths stay positive and odd-order ones are
                // inverted.
                double value = d0 / reflections[i].Distance * ((reflections[i].Degree + 1) % 2 == 1 ? +1 : -1);
                foreach (var w in reflections[i].Walls)
                {
                    // Each listed wall scales the value by its Reflection times 0.9; with
                    // Reflection 0.7 a single bounce keeps 0.63 of the spread amplitude.
                    value *= (w.Reflection * 0.9);
                }
                if (rsource == ReflectionType.RayTrace)
                    value *= reflections[i].Walls.Last().Diffuse;
                double d1 = reflections[i].Distance - d0;
                double t = d1 / Constants.SoundSpeed;
                // Delay in samples from the extra path length, rounded half to even: an extra 1 ms
                // becomes 44.1 and lands on sample 44. Arrivals on the same sample add up. The
                // index is bounded only above, so each Distance is expected to be at least d0.
                int index = (int)Math.Round(t * FS, 0, MidpointRounding.ToEven);
                if (index < imp.Length)
                    imp[index] += value;
            }
            Impulse imp2 = new Impulse();
            imp2.origin = 0;
            imp2.impulse = imp;
            return imp2;


        }

        /// <summary>
        /// Splits v across two neighbouring bins for a fractional position d, where low is d
        /// truncated toward zero and diff is the remainder. d=3.25 gives (3, 0, 0.75v, 0.25v),
        /// three quarters at bin 3 and a quarter at bin 4. When diff is not positive the last item
        /// is 0 and the second is v·diff: d=5 gives (5, 0, v, 0) and d=-0.25 gives (0, -0.25v,
        /// 1.25v, 0).
        /// </summary>
        public Tuple<int, double, double, double> fractorBin(double v, double d)
        {
            int low = (int)Math.Truncate(d);
            double diff = d - low;
            Tuple<int, double, double, double> T;
            if (diff > 0)
                T = new Tuple<int, double, double, double>(low, 0, v * (1 - diff), v * diff);
            else
                T = new Tuple<int, double, double, double>(low, v * diff, v * (1 - diff), 0);
            return T;
        }

        public Impulse ModelDiffuseImpulse()
        {
            // 200 random rays followed to depth 45, drawn from the instance RNG, so each call
            // gives a different response.
            var reflections = RayTrace_Distance(200, 45);
            return ModelReflectionImpulse(reflections.ToArray(), ReflectionType.RayTrace);
        }


        public Impulse ModelReflectionImpulse()
        {
            // Image sources checked against the wall geometry, up to 25th order.
            var reflections = Reflections(25, CalcType.RecursiveValidate);
            return ModelReflectionImpulse(reflections, ReflectionType.Image);
        }

        public TransferFunction ModelReflection(double[] F, DistanceEvaluator evaluator)
        {
            // Same image-source expansion limited to fifth order.
            var reflections = Reflections(5, CalcType.RecursiveValidate);
            return ModelReflection(F, reflections, evaluator, ReflectionType.Image);
        }
        public TransferFunction ModelReflection(double[] F, Reflection[] reflections, DistanceEvaluator evaluator, ReflectionType rtype)
        {

            Complex[] ret = new Complex[F.Length];
            double d0 = reflections[0].Distance;
            int ReflectionsCount = reflections.Count();
            double[] deratings = null;

            // One derating per reflected path, with the direct path skipped so deratings[i-1]
            // belongs to reflections[i]. It is the product of the wall Reflection factors, without
            // the 0.9 the impulse model adds, times the last wall's Diffuse for ray-traced paths.
            deratings = reflections.Skip(1).Select(re =>
            {
                double derating = 1;
                foreach (Wall w in re.Walls)
                    derating *= w.Reflection;
                if (rtype == ReflectionType.RayTrace)
                    derating *= re.Walls.Last().Diffuse;
                return derating;
            }).ToArray();

            // Frequencies run in parallel; each iteration writes only its own ret[f] and only
            // reads the shared arrays.
            Parallel.For(0, F.Length, f =>

            {
                Complex value = new Complex(0, 0);
                // Only reflected paths from index 1 are summed, so the direct path adds nothing,
                // and a list holding only the direct path gives all zeros.
                for (int i = 1; i < ReflectionsCount; i++)
                {
                    // SinXX adds a real weight with no phase.
                    if (evaluator == DistanceEvaluator.SinXX)
                        value += deratings[i - 1] * ModelDistanceSinXX(d0, reflections[i].Distance, F[f]);
                    else if (evaluator == DistanceEvaluator.Complex)
                    {
                        // k is 1 for even Degree and 0 for odd, so even-order paths get an extra
                        // half turn of phase. The magnitude is derating·d0/d, and the phase grows
                        // by 2π per wavelength of extra path.
                        double k = (reflections[i].Degree + 1) % 2;
                        var c = Complex.FromPolarCoordinates(deratings[i - 1] * d0 / reflections[i].Distance,
                                        k * Math.PI + 2 * Math.PI * (reflections[i].Distance - d0) * F[f] / Constants.SoundSpeed);
                        value += c;
                    }
                }
                ret[f] = value;
            });

            return new TransferFunction(ret);

        }

        public TransferFunction ModelRayTrace(double[] F, int Rays, int Depth)
        {
            // Uses the complex evaluator with the Diffuse-weighted derating; as traced in
            // RayTrace_AddReflection, the deepest path has order Depth+1.
            Reflection[] reflections = RayTrace_Distance(Rays, Depth).ToArray();
            return this.ModelReflection(F, reflections, DistanceEvaluator.Complex, ReflectionType.RayTrace);
        }


        /// <summary>
        /// Range test with a relative tolerance of 1e-6, accepting A and B in either order. The
        /// slack is proportional to X, so a bound of 0 gets none: X=-1e-9 fails against [0, 4.4],
        /// while X=4.4000001 passes because 4.4000001/1.000001 is about 4.3999957.
        /// </summary>
        public bool isBetween(double A, double B, double X)
        {
            const double Tol = 0.000001;
            return (B >= A && X * (1 + Tol) >= A && X / (1 + Tol) <= B) ||
                            (B <= A && X * (1 + Tol) >= B && X / (1 + Tol) <= A);

        }

        /// <summary>
        /// True when X lies inside the axis-aligned box spanned by A and B, with each axis tested
        /// separately.
        /// </summary>
        public bool isBetween(Point3D A, Point3D B, Point3D X)
        {
            return isBetween(A.X, B.X, X.X) &&
                    isBetween(A.Y, B.Y, X.Y) &&
                    isBetween(A.Z, B.Z, X.Z);
        }



        /// <summary>
        /// Returns where the segment from fromPoint to toPoint crosses the wall's plane. Returns
        /// null when there is no crossing, when the crossing lies off the segment, or when the
        /// wall's IsHit rejects the point.
        /// </summary>
        public Point3D? IsReallyHit(Wall wall, Point3D fromPoint, Point3D toPoint)
        {
            Line3D line = new Line3D(fromPoint, toPoint);
            var intersection = line.IntersectionWith(wall.P, double.Epsilon);
            if (intersection != null)
            {
                var P1 = intersection.Value;
                if (IsBetweenLine(fromPoint, toPoint, P1) && wall.IsHit(P1))
                    return P1;


            }
            return null;
        }
        public Reflection RayTrace_GetHitDistance(double phi, double theta, Wall w)
        {
            // Direction from azimuth phi and polar angle theta, measured from +Z; the far point
            // lies 100 units out, beyond every wall of the default room, so the segment reaches
            // the boundary.
            Point3D speakerSphere = new Point3D(Speaker.X + 100 * Math.Sin(theta) * Math.Cos(phi),
                                                Speaker.Y + 100 * Math.Sin(theta) * Math.Sin(phi),
                                                Speaker.Z + 100 * Math.Cos(theta));


            var r = IsReallyHit(w, Speaker, speakerSphere);
            if (r != null)
            {

                if (Debug3D)
                    DebugScene.Models.Add(DebugScene.Cube(new System.Windows.Media.Media3D.Point3D(r.Value.X, r.Value.Y, r.Value.Z), 10));

                if (Debug3D)
                    DebugScene.Models.Add(DebugScene.Line(new System.Windows.Media.Media3D.Point3D(r.Value.X, r.Value.Y, r.Value.Z),
                                  new System.Windows.Media.Media3D.Point3D(Speaker.X, Speaker.Y, Speaker.Z), 10));
                Reflection rObject = new Reflection();
                rObject.Degree = 1;
                // Distance is the full speaker–wall–microphone path, while totalDistance is only
                // the leg travelled so far, which the next bounce extends. Position is the hit
                // point itself, not an image source as in the image method.
                rObject.Distance = (r.Value - Microphone).Length + (r.Value - Speaker).Length;
                rObject.totalDistance = (r.Value - Speaker).Length;
                rObject.Position = r.Value;
                rObject.Walls = new List<Wall>(new[] { w });

                return rObject;
            }
            return null;
        }
        public List<Reflection> RayTrace_AddReflection(Point3D source, Reflection hit, Wall wall, int maxDepth)
        {
            List<Reflection> reflections = new List<Reflection>();

            // Mirroring the previous point across the wall and aiming from that image through the
            // hit point gives the specular reflection direction. It is scaled to 100 so the
            // segment leaves the room.
            Point3D virtualOrigin = wall.P.MirrorAbout(source);
            var vector = virtualOrigin.VectorTo(hit.Position).Normalize().ScaleBy(100);
            foreach (var nextWall in Walls)
            {
                // The wall just left is skipped, so the ray is not counted as hitting it again at
                // its own starting point.
                if (nextWall.Side != wall.Side)
                {
                    var r = IsReallyHit(nextWall, hit.Position, new Point3D(hit.Position.X + vector.X, hit.Position.Y + vector.Y, hit.Position.Z + vector.Z));
                    if (r != null)
                    {
                        if (Debug3D)
                            DebugScene.Models.Add(DebugScene.Cube(new System.Windows.Media.Media3D.Point3D(r.Value.X, r.Value.Y, r.Value.Z), 5));

                        if (Debug3D)
                            DebugScene.Models.Add(DebugScene.Line(new System.Windows.Media.Media3D.Point3D(hit.Position.X, hit.Position.Y, hit.Position.Z),
                                            new System.Windows.Media.Media3D.Point3D(r.Value.X, r.Value.Y, r.Value.Z), 5));


                        // Path length up to the new hit; Distance then adds the leg from this hit
                        // to the microphone.
                        double distance = hit.totalDistance + (hit.Position - r.Value).Length;
                        // Union drops a wall that is already in the list, so a path that returns
                        // to an earlier wall keeps one entry for it, and the models apply its
                        // factor once.
                        Reflection rObject = new Reflection()
                        {
                            Degree = hit.Degree + 1,
                            totalDistance = distance,
                            Position = r.Value,
                            Distance =
                                    (Microphone - r.Value).Length + distance
                                    ,
                            Walls = hit.Walls.Union(new[] { nextWall }).ToList()

                        };
                        reflections.Add(rObject);

                        // The first hit has Degree 1, and recursion continues while the new Degree
                        // is at most maxDepth, so maxDepth 1 reaches second order and, in general,
                        // maxDepth+1. The hit position becomes the next source, so the next mirror
                        // gives the next direction.
                        if (rObject.Degree <= maxDepth)
                            reflections.AddRange(RayTrace_AddReflection(hit.Position, rObject, nextWall, maxDepth));


                    }

                }
            }
            return reflections;

        }
        public List<Reflection> RayTrace_Distance(int rayCount, int maxDepth)
        {
            return RayTrace_Distance(RNG, rayCount, maxDepth);
        }

        public List<Reflection> RayTrace_Distance(Random rng, int rayCount, int maxDepth)
        {
            // this is the list of reflections - the object is added FIRST to the list
            // after that, the evaluation happens in topological-order meaning that
            // the parent elements are avaluated...
            List<Reflection> reflections = new List<Reflection>();

            // the direct path between speaker and microphone
            reflections.Add(new Reflection()
            {
                Degree = 0,
                Distance = (Speaker - Microphone).Length,
                Position = Speaker,
                totalDistance = 0,
                Walls = new List<Wall>()
            });

            // Select an azimuth and an elevation
            for (int i = 0; i < rayCount; i++)
            {
                // phi is uniform in [0, 2π) and theta in [0, π). Drawing theta uniformly puts more
                // rays per solid angle near the vertical axis than near the horizon.
                double phi = 2 * Math.PI * rng.NextDouble();

                double theta = Math.PI * rng.NextDouble();



                // iterate on those observers and compute the distance...
                foreach (var wall in Walls)
                {
                    // Every wall is tried for each ray, and a hit is kept along with all the
                    // bounces that follow it. With maxDepth 0 only first-order hits are added.
                    Reflection hit = RayTrace_GetHitDistance(phi, theta, wall);

                    // if it hit ... Add the reflection object and all its 
                    // child-reflection objects.
                    if (hit != null)
                    {
                        reflections.Add(hit);
                        if (maxDepth > 0)
                            reflections.AddRange(RayTrace_AddReflection(Speaker, hit, wall, maxDepth));
                    }

                }
            }

            return reflections;

        }








        /// <summary>
        /// Order-free key: each wall adds 10 raised to its side value, so each decimal digit counts
        /// how often one side appears. A digit 2 therefore means some side occurs exactly twice,
        /// which the image-source expansion in Reflections filters out.
        /// </summary>
        private int calcSideSetHash(List<Wall> walls, Wall newWall)
        {
            int total = 0;
            foreach (var wall in walls)
                total += (int)Math.Pow(10, (int)wall.Side);
            if (newWall != null)
                total += (int)Math.Pow(10, (int)newWall.Side);
            return total;
        }

        /// <summary>
        /// Order-sensitive key: digit j holds the side value of the j-th wall, and newWall supplies
        /// the next digit. For side values s0 and s1 the key is s0 + 10·s1, so the reversed
        /// sequence gives a different key.
        /// </summary>
        private int calcSideSequenceHash(List<Wall> walls, Wall newWall)
        {
            int total = 0;
            for (int j = 0; j < walls.Count(); j++)
                total += (int)Math.Pow(10, j) * (int)walls[j].Side;
            if (newWall != null)
                total += (int)Math.Pow(10, walls.Count()) * (int)newWall.Side;
            return total;
        }

        /// <summary>
        /// One sound path. Distance is its full length from speaker to microphone and Degree its
        /// number of bounces. In image-method entries Position is the image source, in ray-traced
        /// ones it is the last hit point; totalDistance is set only by ray tracing and is the
        /// length travelled up to Position.
        /// </summary>
        public class Reflection
        {
            public double Distance;
            public double totalDistance;
            public int Degree;
            public Point3D Position;
            public List<Wall> Walls = new List<Wall>();
        }

        /// <summary>
        /// Selects which walls Reflections(ReflectionsSource, List) mirrors across.
        /// </summary>
        public enum ReflectionsSource
        {
            All,
            Nearest3Wall,
            Floor
        }
        /// <summary>
        /// Chooses whether the last wall's Diffuse factor scales a path.
        /// </summary>
        public enum ReflectionType
        {
            RayTrace,
            Image
        }

        public enum DistanceEvaluator
        {
            Complex,
            SinXX
        }


        /// <summary>
        /// Strategy used by Reflections(int, CalcType).
        /// </summary>
        public enum CalcType
        {
            RecursiveDistinct,
            RecursiveAllButLast,
            RecursiveValidate
        }

        public Reflection[] Reflections(int maxCount, CalcType calcType)
        {
            // Shared by the recursive strategies, so a wall set or sequence is expanded only once
            // across all orders.
            HashSet<int> distinct = new HashSet<int>();

            List<Reflection> reflections = new List<Reflection>();

            // the direct path distance
            reflections.Add(new Reflection()
            {
                Position = Speaker,
                Degree = 0,
                Distance = (Speaker - Microphone).Length,
                Walls = new List<Wall>()
            });


            // The helper appends the images to the list it is given.
            if (calcType == CalcType.RecursiveDistinct)
                Reflections(reflections, distinct, maxCount);
            else if (calcType == CalcType.RecursiveAllButLast)
            {
                // Breadth-first: each pass expands only the previous generation, so maxCount
                // passes give orders 1 to maxCount. No geometric check is made; the sequence key
                // only keeps the same ordered wall list from being added twice.
                var previousReflections = reflections.Select(a => a).ToList();
                for (int i = 0; i < maxCount; i++)
                {
                    List<Reflection> newReflections = new List<Reflection>();
                    foreach (var reflection in previousReflections)
                        newReflections.AddRange(AddReflection(distinct, reflection));

                    reflections.AddRange(newReflections);

                    previousReflections = newReflections;



                }
            }
            else if (calcType == CalcType.RecursiveValidate)
            {
                // Depth-first expansion that keeps only images whose line to the microphone
                // crosses the wall, up to order maxCount.
                reflections.AddRange(AddReflection(reflections[0], null, maxCount));
            }

            return reflections.ToArray();



        }



        /// <summary>
        /// Collinearity and betweenness in one test: X lies on segment AB exactly when |AX| + |XB|
        /// equals |AB|, here within 0.0001.
        /// </summary>
        public bool IsBetweenLine(Point3D A, Point3D B, Point3D X)
        {
            if (Math.Abs((A - B).Length - (A - X).Length - (B - X).Length) < 0.0001)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Returns null, not an empty list, when the input already has Degree maxCount.
        /// </summary>
        public List<Reflection> AddReflection(Reflection reflection, Wall lastWall, int maxCount)
        {
            if (reflection.Degree >= maxCount)
                return null;

            List<Reflection> newReflections = new List<Reflection>();
            foreach (var wall in Walls)
            {
                // The same side is never used twice in a row, because mirroring back across it
                // would return the previous image.
                if (lastWall == null || wall.Side != lastWall.Side)
                {
                    Point3D mirror = wall.P.MirrorAbout(reflection.Position);

                    // The candidate image is kept only if the straight line from it to the
                    // microphone meets this wall's plane between the two, at a point IsHit
                    // accepts, so that the last bounce lands on the wall.
                    var intersection = wall.P.IntersectionWith(new Line3D(mirror, Microphone), float.Epsilon);

                    if (intersection != null && wall.IsHit(intersection.Value) && IsBetweenLine(mirror, Microphone, intersection.Value))
                    {
                        Reflection newOne = new Reflection()
                        {
                            Degree = reflection.Degree + 1,
                            Walls = reflection.Walls.Union(new[] { wall }).ToList(),
                            Position = mirror,
                            Distance = (mirror - Microphone).Length
                        };
                        newReflections.Add(newOne);
                        // Children are explored right after their parent, so the list is in
                        // depth-first order, and the deepest order added is maxCount.
                        if (newOne.Degree < maxCount)
                        {
                            List<Reflection> x = AddReflection(newOne, wall, maxCount);
                            if (x != null)
                                newReflections.AddRange(x);
                        }
                    }
                }
            }
            return newReflections;
        }

        /// <summary>
        /// One generation step for the breadth-first strategy. Every wall except the side of the
        /// last bounce is tried, and a sequence key already in distinct is skipped; for the direct
        /// path all six walls are tried.
        /// </summary>
        public List<Reflection> AddReflection(HashSet<int> distinct, Reflection reflection)
        {
            List<Wall> walls;
            if (reflection.Walls.Count() == 0)
                walls = this.Walls;
            else
                walls = Walls.Where(a => a.Side != reflection.Walls.Last().Side).ToList();
            List<Reflection> reflections = new List<Reflection>();
            foreach (var wall in walls)
            {
                int hash = calcSideSequenceHash(reflection.Walls, wall);
                if (!distinct.Contains(hash))
                {
                    distinct.Add(hash);
                    Point3D mirrored = wall.P.MirrorAbout(reflection.Position);
                    reflections.Add(new Reflection()
                    {
                        Degree = reflection.Degree + 1,
                        Walls = reflection.Walls.Union(new[] { wall }).ToList(),
                        Position = mirrored,
                        Distance = (mirrored - Microphone).Length
                    });
                }
            }
            return reflections;
        }

        /// <summary>
        /// Builds a new generation, expands it through the recursive call, and appends the result
        /// to parentReflections, so the top-level list gains every order. Parents expand only while
        /// Degree &lt; maxReflections - 1, so maxReflections 3 yields orders up to 2. An empty
        /// generation returns null, which ends the recursion.
        /// </summary>
        public List<Reflection> Reflections(List<Reflection> parentReflections, HashSet<int> Distinct, int maxReflections)
        {
            if (parentReflections.Count == 0)
                return null;

            List<Reflection> newReflections = new List<Reflection>();
            foreach (var parent in parentReflections)
            {
                if (parent.Degree < maxReflections - 1)
                {
                    foreach (var wall in Walls)
                    {
                        int totalSum = calcSideSetHash(parent.Walls, wall);
                        // Skips wall multisets already seen in any order, so only the first
                        // ordering found survives. Also skips any set that uses one side exactly
                        // twice, which includes bouncing off the same wall twice in a row.
                        if (!Distinct.Contains(totalSum) && !totalSum.ToString().Contains('2'))
                        {
                            Distinct.Add(totalSum);
                            Point3D mirror = wall.P.MirrorAbout(parent.Position);
                            Reflection reflection = new Reflection
                            {
                                Distance = (mirror - Microphone).Length,
                                Degree = 1 + parent.Degree,
                                Walls = new List<Wall>(parent.Walls.Union(new[] { wall }).ToList()),
                                Position = mirror,

                            };


                            newReflections.Add(reflection);

                        }
                    }
                }
            }

            List<Reflection> childReflections = Reflections(newReflections, Distinct, maxReflections);

            if (childReflections != null)
                parentReflections.AddRange(childReflections);

            return parentReflections;



        }



        /// <summary>
        /// Expands each given source once against the selected walls, using the direct path when
        /// the list is null. Each source yields itself, one image per wall, one per unordered wall
        /// pair, and one per box corner where three selected walls meet. With All that is 1 + 6 +
        /// 15 + 8 = 30 entries per source; with Nearest3Wall and the default speaker it is 1 + 3 +
        /// 3 + 1 = 8, and with Floor it is 2.
        /// </summary>
        public List<Reflection> Reflections(ReflectionsSource rsource, List<Reflection> Reflections)
        {

            if (Reflections == null)
                Reflections = new List<Reflection>() { new Reflection() { Distance = (Speaker - Microphone).Length, Degree = 0, Position = Speaker } };

            List<Reflection> newReflections = new List<Reflection>();
            List<Wall> walls;
            switch (rsource)
            {
                case ReflectionsSource.All:
                    walls = Walls;
                    break;
                case ReflectionsSource.Nearest3Wall:
                    walls = Walls.OrderBy(a => a.P.AbsoluteDistanceTo(Speaker)).Take(3).ToList();
                    break;
                case ReflectionsSource.Floor:
                    walls = Walls.Where(a => a.Side == Wall.WallType.Floor).ToList();
                    break;
                default:
                    walls = this.Walls;
                    break;
            }


            foreach (Reflection reflection in Reflections)
            {
                // The source is copied, with its Distance recomputed from Position against the
                // current Microphone.
                newReflections.Add(new Reflection()
                {
                    Distance = (reflection.Position - Microphone).Length,
                    Degree = reflection.Degree,
                    Position = reflection.Position,
                    Walls = new List<Wall>(reflection.Walls)
                });

                foreach (Wall wall in walls)
                {
                    Point3D mirrored = wall.P.MirrorAbout(reflection.Position);
                    newReflections.Add(new Reflection()
                    {
                        Distance = (mirrored - Microphone).Length,
                        Degree = 1 + reflection.Degree,
                        Position = mirrored,
                        Walls = reflection.Walls.Union(new[] { wall }).ToList()

                    });
                }



                // With a single wall there are no pairs or corners, so the next source follows.
                if (walls.Count == 1)
                    continue;
                HashSet<Tuple<Int32, Int32>> checkPair = new HashSet<Tuple<Int32, Int32>>();
                for (int i = 0; i < walls.Count; i++)
                {
                    for (int j = 0; j < walls.Count; j++)
                    {
                        if (i != j)
                        {
                            // Keying on (min, max) mirrors each unordered pair once. Because the
                            // first visit has i < j, the lower-index wall is always mirrored
                            // first.
                            Tuple<Int32, Int32> t = new Tuple<int, int>(Math.Min(i, j), Math.Max(i, j));
                            if (!checkPair.Contains(t))
                            {
                                checkPair.Add(t);
                                List<Wall> tmp = new List<Wall>();
                                Point3D mirrored = reflection.Position;
                                mirrored = walls[i].P.MirrorAbout(mirrored);
                                mirrored = walls[j].P.MirrorAbout(mirrored);
                                tmp.AddRange(reflection.Walls);
                                // Unlike the other entries, this list is built with AddRange, so
                                // it keeps both walls even when the source already lists one of
                                // them.
                                tmp.AddRange(new[] { walls[i], walls[j] });


                                newReflections.Add(new Reflection()
                                {
                                    Distance = (mirrored - Microphone).Length,
                                    Degree = 2 + reflection.Degree,
                                    Position = mirrored,
                                    Walls = tmp
                                });

                            }
                        }
                    }
                }

                // The eight box corners; a corner is used only when exactly three selected planes
                // pass within 0.001 of it.
                List<Point3D> nodePoints = new List<Point3D>();
                for (int X = 0; X < 2; X++)
                    for (int Y = 0; Y < 2; Y++)
                        for (int Z = 0; Z < 2; Z++)
                            nodePoints.Add(new Point3D(Size.X * X, Size.Y * Y, Size.Z * Z));

                foreach (var node in nodePoints)
                {
                    var items = walls.Where(a => a.P.AbsoluteDistanceTo(node) < 0.001).ToList();
                    if (items.Count() != 3)
                        continue;
                    Point3D mirrored = items[0].P.MirrorAbout(reflection.Position);
                    mirrored = items[1].P.MirrorAbout(mirrored);
                    mirrored = items[2].P.MirrorAbout(mirrored);
                    newReflections.Add(new Reflection()
                    {
                        Distance = (mirrored - Microphone).Length,
                        Degree = 3 + reflection.Degree,
                        Position = mirrored,
                        Walls = reflection.Walls.Union(new[] { items[0], items[1], items[2] }).ToList()
                    });

                }


            }

            return newReflections;
        }



        /// <summary>
        /// Converts to the WPF Media3D point type that DebugScene works with.
        /// </summary>
        public static System.Windows.Media.Media3D.Point3D ToMediaPoint3D(Point3D P)
        {
            return new System.Windows.Media.Media3D.Point3D(P.X, P.Y, P.Z);
        }

        /// <summary>
        /// Appends the named measurement positions, then moves Microphone to the first one whose
        /// Description equals the argument. First throws InvalidOperationException when no name
        /// matches. The list is not cleared, so each call adds the set again, but First still finds
        /// the earliest copy.
        /// </summary>
        public void SetMicrophones(string microphone)
        {
            Microphones.Add(new MicrophonePosition(new Point3D(1.00, 1.95, 0.78), "01"));
            Microphones.Add(new MicrophonePosition(new Point3D(1.00, 1.95, 0.94), "02"));
            Microphones.Add(new MicrophonePosition(new Point3D(0.31, 2.87, 0.94), "03"));


            // 04PC GROUP
            Microphones.Add(new MicrophonePosition(new Point3D(2.25, 3.00, 1.30), "04"));
            // 04 and 04PC share the same coordinates.
            Microphones.Add(new MicrophonePosition(new Point3D(2.25, 3.00, 1.30), "04PC"));
            Microphones.Add(new MicrophonePosition(new Point3D(0.49, 2.15, 0.95), "05PC"));
            Microphones.Add(new MicrophonePosition(new Point3D(1.21, 1.38, 0.95), "06PC"));
            Microphones.Add(new MicrophonePosition(new Point3D(1.87, 1.55, 0.95), "07PC"));
            Microphones.Add(new MicrophonePosition(new Point3D(1.87, 1.55, 0.78), "08PC"));
            Microphones.Add(new MicrophonePosition(new Point3D(1.87, 1.19, 0.78), "09PC"));
            Microphones.Add(new MicrophonePosition(new Point3D(1.87, 1.24, 0.34), "10PC"));
            Microphone = Microphones.Where(a => a.Description == microphone).First().Position;

        }
    }
}
