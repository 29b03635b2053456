/*
 * Tests check the circuit solver, a driver's target response and the room reflection model against
 * values worked out by hand. Simulate runs on a bare netlist and on one with a series capacitor.
 * Solve is run in Fast and Learn modes that share one learn list. A reference driver's response is
 * checked with and without a filter, and the room's image paths and boundary gain are checked.
 * Each test builds its own inputs, so no state carries between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using milaNo.SPICE;
using XCalc.EnvSimulator;
using Xunit;

namespace XCalc.Tests
{
    public class XCalcTests
    {
        // The netlist that the editor writes for empty.sch: the source V01 straight into the speaker S01.
        const string EmptySch = "*PART*\nV01\t1\t1\nS01\t8\t8\n\n*NET*\n*SIGNAL* N01\nV01.1 S01.1\n*SIGNAL* 0\nV01.2 S01.2\n";

        // The same with a series capacitor between source and speaker.
        const string SeriesC = "*PART*\nV01\t1\t1\nS01\t8\t8\nC01\t1E-05\t0..0.0002\n\n*NET*\n*SIGNAL* N01\nV01.1 C01.1\n*SIGNAL* N02\nC01.2 S01.1\n*SIGNAL* 0\nV01.2 S01.2\n";

        /// <summary>
        /// Samples f at each frequency, giving one complex value per point in the same order as
        /// freq.
        /// </summary>
        static Complex[] Driver(double[] freq, Func<double, Complex> f) => freq.Select(f).ToArray();

        /// <summary>
        /// The tolerance scales with the expected size. An expected magnitude of 6 allows an error
        /// of 7e-6, and an expected zero allows 1e-6.
        /// </summary>
        static void Near(Complex expected, Complex actual) => Assert.True((expected - actual).Magnitude < 1e-6 * (1 + expected.Magnitude), $"{expected} != {actual}");

        [Fact]
        public void SimulateGivesTheDriversResponseAndImpedanceThroughTheCircuit()
        {
            double[] f = Sequences.FreqDisplay;
            // Both curves vary with frequency, so a solver that mixed up indices or swapped the
            // two arrays would fail.
            var z = Driver(f, a => new Complex(6 + a / 2000, a / 5000));
            var h = Driver(f, a => Complex.FromPolarCoordinates(1 + a / 20000, a / 10000));

            var direct = new CircuitSolver().Simulate(EmptySch, h, z);
            var rc = new CircuitSolver().Simulate(SeriesC, h, z);
            for (int i = 0; i < f.Length; i++)
            {
                Near(h[i], direct.Response[i]);
                Near(z[i], direct.Impedance[i]);
                // The capacitor's impedance is 1/(jωC), with C = 1e-5 taken from the netlist. At
                // 1000 Hz, ω ≈ 6283, so Zc ≈ -15.9j ohms.
                Complex zc = 1 / (new Complex(0, 2 * Math.PI * f[i]) * 1e-5);
                // The series capacitor and the driver form a divider. The speaker gets z/(z+zc) of
                // the source, which scales the driver's own response h.
                Near(h[i] * z[i] / (z[i] + zc), rc.Response[i]);
                Near(z[i] + zc, rc.Impedance[i]);
            }
        }

        [Fact]
        public void LearnFillsLearnDBAndFastReusesIt()
        {
            double[] f = Sequences.FreqCalc;
            var z = Driver(f, a => new Complex(8, 0));
            var h = Driver(f, a => Complex.One);
            var target = Driver(f, a => 1 / (1 + new Complex(0, a / 3000)));
            var learnDB = new List<Optimizer.LearnData>();
            var solver = new CircuitSolver();

            // While learnDB is still empty, Fast returns an empty result.
            Assert.Empty(solver.Solve(SeriesC, h, z, target, CircuitSolver.CalcType.Fast, learnDB, null));
            var learned = solver.Solve(SeriesC, h, z, target, CircuitSolver.CalcType.Learn, learnDB, null);
            // Learn returns one value per adjustable part, keyed by part name, and adds entries to
            // learnDB.
            Assert.Equal(new[] { "C01", "S01" }, learned.Keys.OrderBy(k => k));
            Assert.NotEmpty(learnDB);

            // Keeping the count shows that the later Fast call reuses learnDB without adding to it
            // and gives the same values.
            int count = learnDB.Count;
            var fast = solver.Solve(SeriesC, h, z, target, CircuitSolver.CalcType.Fast, learnDB, null);
            Assert.Equal(learned, fast);
            Assert.Equal(count, learnDB.Count);
        }

        [Fact]
        public void TargetResponseOfADriverIsItsFilters()
        {
            var driver = new ReferenceResponse.RefDriver() { Name = "Woofer" };
            double[] f = { 20, 1000 };
            // With no filters, the magnitude is 0 at every frequency.
            Assert.All(driver.Response(f).Magnitude, m => Assert.Equal(0, m, 9));

            driver.Filters.Add(new ReferenceResponse.RefFilter() { Type = "Linkwitz-Riley low pass:4th order", F = "1000", dB = "0" });
            var m2 = driver.Response(f).Magnitude;
            Assert.Equal(0, m2[0], 2);
            // A fourth-order Linkwitz-Riley low pass is -6.02 at its crossover and nearly flat two
            // decades below it.
            Assert.Equal(-6.02, m2[1], 2);
        }

        [Fact]
        public void RoomFindsTheImagePathsAndTheBoundaryGain()
        {
            var room = new Room();
            // Order 1 gives the direct path plus one image for each of the six walls.
            var reflections = room.Reflections(1, Room.CalcType.RecursiveValidate);

            Point3DLike s = new Point3DLike(room.Speaker.X, room.Speaker.Y, room.Speaker.Z), m = new Point3DLike(room.Microphone.X, room.Microphone.Y, room.Microphone.Z);
            // Each image mirrors the speaker in one wall: x becomes -x for the wall at 0, or
            // 2·Size.X − x for the far wall.
            var images = new[]
            {
                s, new Point3DLike(-s.X, s.Y, s.Z), new Point3DLike(2 * room.Size.X - s.X, s.Y, s.Z), new Point3DLike(s.X, -s.Y, s.Z),
                new Point3DLike(s.X, 2 * room.Size.Y - s.Y, s.Z), new Point3DLike(s.X, s.Y, -s.Z), new Point3DLike(s.X, s.Y, 2 * room.Size.Z - s.Z)
            };
            // Distances are rounded and sorted, so only the set of paths is compared, not their
            // order.
            Assert.Equal(images.Select(i => Math.Round(i.DistanceTo(m), 9)).OrderBy(d => d), reflections.Select(r => Math.Round(r.Distance, 9)).OrderBy(d => d));
            Assert.Equal(0, reflections[0].Degree);
            // The distinct search to the first order finds each of the same paths once.
            Assert.Equal(images.Select(i => Math.Round(i.DistanceTo(m), 9)).OrderBy(d => d), room.Reflections(2, Room.CalcType.RecursiveDistinct).Select(r => Math.Round(r.Distance, 9)).OrderBy(d => d));
            // Each source given keeps itself and gets its floor image.
            var floor = room.Reflections(Room.ReflectionsSource.Floor, reflections.Take(2).ToList());
            // Each source is followed by its floor image, whose degree is one higher.
            Assert.Equal(new[] { 0, 1, reflections[1].Degree, reflections[1].Degree + 1 }, floor.Select(r => r.Degree));

            // At 0.01 Hz the gain is 8, and at 20 kHz it falls to about 1.
            var gain = room.BoundaryGain(new[] { 0.01, 20000 }).Response;
            Assert.Equal(8, gain[0].Real, 3);
            Assert.InRange(gain[1].Real, 0.9, 1.1);
        }

        /// <summary>
        /// A minimal point with Euclidean distance, used to build the expected image positions.
        /// </summary>
        struct Point3DLike
        {
            public double X, Y, Z;
            public Point3DLike(double x, double y, double z) { X = x; Y = y; Z = z; }
            public double DistanceTo(Point3DLike p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y) + (Z - p.Z) * (Z - p.Z));
        }
    }
}
