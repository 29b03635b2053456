/*
 * xUnit tests for the circuit solver and optimizer. They build Solver instances from PADS or SCAM
 * netlists, solve for the voltage across the speaker S01 with V01 set to 1, and compare it with
 * voltage-divider formulas built from the Zc, Zl and Par helpers. After any change to a netlist
 * (ElementInsert, SetImpedance, writing _value), PrepareSolver and RebuildStaticMatrix are called
 * before solving again; ResultDb also evaluates every element first. Later tests cover the
 * optimizer modes, the randomizers, the component database and the frequency grids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using milaNo.SPICE;
using Xunit;
using static milaNo.SPICE.Calculator;

namespace XCalc.Tests
{
    public class SolverTests
    {
        /// <summary>
        /// The expected formulas use these constants rather than reading the netlists: speaker 8 Ω,
        /// C01 4.7 µF, L01 2 mH and R01 2 Ω.
        /// </summary>
        const double R = 8, C = 4.7e-6, L = 0.002, Rs = 2;

        // A series capacitor into an 8 ohm speaker, as the schematic editor writes it.
        static readonly string[] SeriesC =
        {
            "*PART*", "S01\t8\t8", "V01\t1\t1", "C01\t4.7E-06\t0..0.0002", "*NET*",
            "*SIGNAL* 0", "V01.2 S01.2", "*SIGNAL* N01", "C01.1 V01.1", "*SIGNAL* N02", "C01.2 S01.1"
        };

        // V01 -> R01 -> L01 -> speaker, C01 across the speaker; ground is not the first net.
        static readonly string[] Rlc =
        {
            "*PART*", "S01\t8\t8", "V01\t1\t1", "R01\t2\t2", "L01\t0.002\t0.0001..0.025", "C01\t4.7E-06\t0..0.0002", "*NET*",
            "*SIGNAL* N01", "V01.1 R01.1", "*SIGNAL* N02", "R01.2 L01.1", "*SIGNAL* 0", "V01.2 S01.2 C01.2",
            "*SIGNAL* N03", "L01.2 S01.1 C01.1"
        };

        /// <summary>
        /// Each result of SolveFor is indexed like this array.
        /// </summary>
        static readonly double[] Freq = { 100, 1000, 4000, 15000 };

        /// <summary>
        /// Capacitor impedance 1/(j2πfC). For example, 4.7 µF at 1000 Hz gives about −j33.9 Ω.
        /// </summary>
        static Complex Zc(double f, double c) => 1 / (new Complex(0, 2 * Math.PI * f) * c);
        static Complex Zl(double f, double l) => new Complex(0, 2 * Math.PI * f) * l;
        static Complex Par(Complex a, Complex b) => a * b / (a + b);

        static Element Part(Solver s, string designator) => s.NetList.First(e => e.Designator == designator);

        static Complex[] Speaker(Solver s, double[] freq) => s.SolveFor(Part(s, "S01"), freq);

        /// <summary>
        /// Compares complex values by the magnitude of their difference, with an absolute tolerance
        /// of 1e-9.
        /// </summary>
        static void Near(Complex expected, Complex actual) => Assert.True((expected - actual).Magnitude < 1e-9, $"{expected} != {actual}");

        [Fact]
        public void PadsNetlistsGiveTheAnalyticVoltageAcrossTheSpeaker()
        {
            var series = Speaker(new Solver(SeriesC, NetListFormat.PADS), Freq);
            var rlc = Speaker(new Solver(Rlc, NetListFormat.PADS), Freq);
            // The same netlist with its ground net named GND instead of 0.
            var gnd = Speaker(new Solver(Rlc.Select(l => l == "*SIGNAL* 0" ? "*SIGNAL* GND" : l), NetListFormat.PADS), Freq);
            for (int k = 0; k < Freq.Length; k++)
            {
                // Speaker against a series capacitor, for example 8/(8 − j33.9) at 1000 Hz.
                Near(R / (R + Zc(Freq[k], C)), series[k]);
                // C01 sits across the speaker, so their parallel impedance is the lower leg of the
                // divider and R01 plus L01 form the upper leg.
                var zp = Par(R, Zc(Freq[k], C));
                Near(zp / (zp + Rs + Zl(Freq[k], L)), rlc[k]);
                // The copy with the ground net named GND must solve exactly like the one named 0.
                Near(rlc[k], gnd[k]);
            }
        }

        [Fact]
        public void ScamNetlistSolvesLikeThePadsOne()
        {
            // The same series-capacitor circuit written as SCAM lines with numbered nodes.
            var scam = Speaker(new Solver(new[] { "V01 1 0 1", "C01 1 2 4.7E-06", "S01 2 0 8" }, NetListFormat.SCAM), Freq);
            var pads = Speaker(new Solver(SeriesC, NetListFormat.PADS), Freq);
            for (int k = 0; k < Freq.Length; k++) Near(pads[k], scam[k]);
        }

        [Fact]
        public void InsertedPartActsInSeriesOrInParallel()
        {
            // Each insert type gets a fresh solver, because ElementInsert changes the netlist it
            // is given.
            foreach (var type in new[] { Solver.ElementInsertType.Series, Solver.ElementInsertType.Paralel })
            {
                var s = new Solver(SeriesC, NetListFormat.PADS);
                s.ElementInsert(new Element(new ParseElement() { Designator = "R02", Value = "4" }), Part(s, "S01"), type);
                s.PrepareSolver();
                s.RebuildStaticMatrix();
                var v = Speaker(s, Freq);
                for (int k = 0; k < Freq.Length; k++)
                {
                    Complex zc = Zc(Freq[k], C);
                    // In series, R02 adds 4 Ω to the speaker's 8 in the lower leg, and the speaker
                    // keeps its 8/(12 + Zc) share. In parallel, the lower leg becomes 8‖4 ≈ 2.67 Ω
                    // and the speaker sees the whole leg.
                    Near(type == Solver.ElementInsertType.Series ? R / (R + 4 + zc) : Par(R, 4) / (Par(R, 4) + zc), v[k]);
                }
            }

            // The speaker's first node is shared with the source alone.
            var direct = new Solver(new[] { "*PART*", "S01\t8\t8", "V01\t1\t1", "*NET*", "*SIGNAL* 0", "V01.2 S01.2", "*SIGNAL* N01", "V01.1 S01.1" }, NetListFormat.PADS);
            direct.ElementInsert(new Element(new ParseElement() { Designator = "R02", Value = "4" }), Part(direct, "S01"), Solver.ElementInsertType.Series);
            direct.PrepareSolver();
            direct.RebuildStaticMatrix();
            // With no capacitor, the series insert makes a plain 8/(8+4) ≈ 0.667 divider, checked
            // at the first frequency only.
            Near(R / (R + 4), Speaker(direct, Freq)[0]);
        }

        [Fact]
        public void MeasuredImpedanceAndResponseAreAppliedPerFrequencyIndex()
        {
            var s = new Solver(SeriesC, NetListFormat.PADS);
            // Invented values, one per Freq entry: impedance (4 + f/1000) + j Ω and response 0.5 +
            // j·f/10000.
            var z = Freq.Select(f => new Complex(4 + f / 1000, 1)).ToArray();
            var h = Freq.Select(f => new Complex(0.5, f / 10000)).ToArray();
            var speaker = Part(s, "S01");
            // Both arrays are passed twice over, eight entries for four frequencies; the expected
            // values use z[k] and h[k], which match either half.
            speaker.SetImpedance(z.Concat(z).ToArray());
            speaker.SetResponse(h.Concat(h).ToArray());
            s.PrepareSolver();
            s.RebuildStaticMatrix();
            var v = Speaker(s, Freq);
            // The measured impedance replaces the speaker's 8 Ω in the divider, and the measured
            // response then multiplies the speaker voltage.
            for (int k = 0; k < Freq.Length; k++) Near(z[k] / (z[k] + Zc(Freq[k], C)) * h[k], v[k]);
        }

        [Fact]
        public void InvalidMeasuredDataIsRefused()
        {
            var speaker = Part(new Solver(SeriesC, NetListFormat.PADS), "S01");
            var nan = Enumerable.Repeat(new Complex(double.NaN, 0), 5).ToArray();
            // A null array, four empty entries and five NaN entries; both setters must throw for
            // each of them.
            foreach (var bad in new[] { null, new Complex[4], nan })
            {
                Assert.ThrowsAny<Exception>(() => speaker.SetImpedance(bad));
                Assert.ThrowsAny<Exception>(() => speaker.SetResponse(bad));
            }
        }

        // The speaker's voltage in dB on FreqCalc for the Rlc netlist with the given R01, L01 and C01 values.
        static double[] RlcDb(double r, double l, double c)
        {
            var s = new Solver(Rlc, NetListFormat.PADS);
            Part(s, "R01")._value = r;
            Part(s, "L01")._value = l;
            Part(s, "C01")._value = c;
            return ResultDb(s);
        }

        /// <summary>
        /// Converts dB to a linear magnitude with zero phase, for example −6.02 dB to 0.5, to build
        /// targets for OptimizeMT.
        /// </summary>
        static Complex[] FromDb(double[] db) => db.Select(a => new Complex(Math.Pow(10, a / 20), 0)).ToArray();

        /// <summary>
        /// Mean absolute difference between two dB curves; Zip stops at the end of the shorter one.
        /// </summary>
        static double MeanError(double[] a, double[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Average();

        static Solver[] Solvers(int count, string[] netList = null) => Enumerable.Range(0, count).Select(_ => new Solver(netList ?? Rlc, NetListFormat.PADS)).ToArray();

        // OptimizeMT leaves the chosen values in _value; they are solved once evaluated again.
        static double[] ResultDb(Solver s)
        {
            foreach (var e in s.Elements) e.Evaluate();
            s.PrepareSolver();
            s.RebuildStaticMatrix();
            // Voltage magnitude in dB, 20·log10|V|, on the FreqCalc grid.
            return Speaker(s, Sequences.FreqCalc).Select(a => 20 * Math.Log10(a.Magnitude)).ToArray();
        }

        [Fact]
        public void LearnWithStandardValuesApproachesTheTarget()
        {
            // L01 in series and L02 across the speaker, both free; inductors come in few enough
            // standard values that 3000 draws reliably land near the target's pair.
            Func<string, string, string[]> ll = (l1, l2) => new[]
            {
                "*PART*", "S01\t8\t8", "V01\t1\t1", "L01\t" + l1 + "\t0.0001..0.025", "L02\t" + l2 + "\t0.0001..0.025", "*NET*",
                "*SIGNAL* N01", "V01.1 L01.1", "*SIGNAL* 0", "V01.2 S01.2 L02.2", "*SIGNAL* N02", "L01.2 S01.1 L02.1"
            };
            // The target uses L01 = 3.3 mH and L02 = 6.8 mH, while the three solvers start with
            // both at 1 mH.
            var target = ResultDb(new Solver(ll("0.0033", "0.0068"), NetListFormat.PADS));
            var data = new List<Optimizer.LearnData>();
            var best = new Optimizer().OptimizeMT("S01", Sequences.FreqCalc, FromDb(target), Solvers(3, ll("0.001", "0.001")),
                Optimizer.OptimizeType.Learn, RandomizeType.RealValues, data, null);
            Assert.Equal(3000, data.Count);
            // Acceptance bound: a mean error under 0.5 dB over FreqCalc.
            Assert.True(MeanError(target, ResultDb(best)) < 0.5, $"error {MeanError(target, ResultDb(best))} dB");
        }

        [Fact]
        public void FineEndsNoWorseThanItsStartAndBetterFromAFarStart()
        {
            var target = RlcDb(2, 0.002, 4.7e-6);
            // The first start is the target itself, so Fine must stay at zero error. The second is
            // 10 times off in L01 and about 21 times off in C01.
            foreach (var start in new[] { new[] { 2, 0.002, 4.7e-6 }, new[] { 2, 0.02, 100e-6 } })
            {
                var solvers = Solvers(3);
                foreach (var s in solvers)
                {
                    Part(s, "L01")._value = start[1];
                    Part(s, "C01")._value = start[2];
                    // Each element is evaluated after its _value is written, as ResultDb does.
                    foreach (var e in s.Elements) e.Evaluate();
                }
                var before = MeanError(target, RlcDb(start[0], start[1], start[2]));
                var best = new Optimizer().OptimizeMT("S01", Sequences.FreqCalc, FromDb(target), solvers,
                    Optimizer.OptimizeType.Fine, RandomizeType.Percent, null, null);
                var after = MeanError(target, ResultDb(best));
                // An exact zero is required when starting at the target; otherwise the error must
                // strictly improve.
                Assert.True(before == 0 ? after == 0 : after < before, $"{before} -> {after}");
            }
        }

        [Fact]
        public void FromDataPicksTheNearestLearnData()
        {
            var target = new[] { -1.0, -2, -3 };
            // The nearest entry is last: 3 threads leave it over, 5 threads are more than entries.
            var data = new[] { 0.0, 5, 20, 10 }.Select(o => new Optimizer.LearnData()
            {
                Response = target.Select(a => a - 1 + o / 10).ToArray(),
                Components = new[] { o, o, o, o }
            }).ToList();
            // Each entry's response is target − 1 + o/10 dB, so the offsets 0, 5, 20 and 10 sit 1,
            // 0.5, 1 and 0 dB away. Only o = 10 matches exactly, and its Components are all 10.
            foreach (var threads in new[] { 2, 3, 5 })
            {
                var best = new Optimizer().OptimizeMT("S01", new[] { 100.0, 1000, 10000 }, FromDb(target), Solvers(threads),
                    Optimizer.OptimizeType.FromData, RandomizeType.RealValues, data, null);
                Assert.All(best.Elements, e => Assert.Equal(10, e._value));
            }
        }

        [Fact]
        public void CompareResultsIsTheMeanMagnitudeDifference()
        {
            // The magnitudes 1 and 2 differ by 1, and 2 and |−4j| = 4 differ by 2, giving a mean
            // of 1.5. The magnitude of each complex difference would give a larger mean.
            Assert.Equal(1.5, new Optimizer().CompareResults(new Complex[] { 1, 2 }, new Complex[] { 2, new Complex(0, -4) }));
        }

        [Fact]
        public void RandomizersKeepToTheirRules()
        {
            // A fixed seed makes the draws repeatable.
            var rng = new Random(1);
            var percent = Randomizer.Get(RandomizeType.Percent);
            // With both bounds given as 4.7, no result other than 4.7 is allowed.
            Assert.Equal(4.7, percent.Randomize('R', 4.7, 4.7, 2, 1, rng));
            for (int i = 0; i < 1000; i++)
            {
                var v = percent.Randomize('C', 1e-6, 2e-6, 1.9e-6, 1, rng);
                Assert.InRange(v, 1e-6, 2e-6);
                // A RealValues draw for an inductor must be one of the values in ComponentsDB.DBL.
                Assert.Contains(Randomizer.Get(RandomizeType.RealValues).Randomize('L', 0, 1, 0, 1, rng), ComponentsDB.DBL);
            }
        }

        [Fact]
        public void ComponentsDBKeepsSinglePartsFirstAndNoValueTwice()
        {
            foreach (var parts in ComponentsDB.DB.Values)
            {
                var counts = parts.Select(p => p.Count).ToArray();
                // Within each part list, Count must be in ascending order.
                Assert.Equal(counts.OrderBy(c => c), counts);
                // Values formatted to two decimals must be unique within a list.
                Assert.Equal(parts.Count, parts.Select(p => $"{p.Value:0.##}").Distinct().Count());
            }
        }

        [Fact]
        public void FrequencyGridsSpanTheAudioBand()
        {
            // Three steps give four points, one per decade, including both ends.
            Assert.Equal(new[] { 20, 200, 2000, 20000 }, Sequences.Log(20, 20000, 3));
            Assert.Equal(101, Sequences.FreqCalc.Length);
            Assert.Equal(301, Sequences.FreqDisplay.Length);
            foreach (var grid in new[] { Sequences.FreqCalc, Sequences.FreqDisplay })
            {
                Assert.Equal(grid.OrderBy(f => f), grid);
                Assert.InRange(grid[0], 19, 20);
                Assert.InRange(grid[grid.Length - 1], 19999, 20000);
            }
        }

        [Fact]
        public void TestMKLNamesTheProviderAndSolvingStillWorks()
        {
            // The provider text must contain Managed, and a solve at 1000 Hz must still match the
            // analytic divider.
            Assert.Contains("Managed", Solver.TestMKL());
            Near(R / (R + Zc(1000, C)), Speaker(new Solver(SeriesC, NetListFormat.PADS), new[] { 1000.0 })[0]);
        }
    }
}
