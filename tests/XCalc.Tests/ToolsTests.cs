/*
 * xUnit tests for the milaNo.Tools helpers: FriendlyValue parsing, ResponseIO import and response
 * processing, TransferFunction arithmetic and XML round trip, Impulse convolution and gating, the
 * biquad designs, Permutator, ChangesNotifier and ComponentsDB lookups. Inputs are built in
 * memory, or in a temporary file for Import. Results are checked against values worked out by
 * hand, mostly through Near with an absolute tolerance.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml.Serialization;
using milaNo.SPICE;
using milaNo.Tools;
using milaNo.Tools.Filters;
using Xunit;

namespace XCalc.Tests
{
    public class ToolsTests
    {
        static void Near(double expected, double actual, double tolerance) => Assert.True(Math.Abs(expected - actual) <= tolerance, $"{expected} != {actual}");

        [Theory]
        [InlineData("10uF", "C01", 1E-05)]
        [InlineData("4.7mH", "L01", 0.0047)]
        [InlineData("4.7k", "R01", 4700)]
        [InlineData("8", "R01", 8)]
        public void FriendlyValue_ParseAndUnparseArePairs(string text, string designator, double value)
        {
            // Parse returns the number as text, so it is parsed again before comparing. Unparse
            // takes the designator to choose the unit: uF for C01, mH for L01, none for R01.
            Assert.Equal(value, double.Parse(FriendlyValue.Parse(text)));
            Assert.Equal(text, FriendlyValue.Unparse(value, designator));
        }

        [Theory]
        [InlineData("0.1..25mH", 0.0001, 0.025)]
        [InlineData("0..200uF", 0, 0.0002)]
        public void FriendlyValue_RangeTakesTheRightSidesUnitForBoth(string text, double min, double max)
        {
            // In 0.1..25mH the left side has no unit and takes mH from the right, giving 0.1 mH =
            // 0.0001 H and 25 mH = 0.025 H.
            Assert.Equal(min + ".." + max, FriendlyValue.Parse(text));
        }

        [Theory]
        [InlineData("abc")]
        [InlineData("1x..2")]
        [InlineData("")]
        public void FriendlyValue_UnreadableTextComesBackUnchanged(string text)
        {
            // Text that cannot be read is returned as given. This includes a range whose left side
            // has an unknown unit, and the empty string.
            Assert.Equal(text, FriendlyValue.Parse(text));
        }

        [Fact]
        public void Import_SkipsHeaderAndCommentsAndDefaultsPhaseToZero()
        {
            string file = Path.GetTempFileName();
            // Covers a * comment, a text header, a ; comment, and comma, semicolon and tab
            // separators; the last row has no phase.
            File.WriteAllLines(file, new[] { "* exported", "Freq(Hz) SPL(dB) Phase(deg)", "; comment", "100, 80.5, -10", "200;81;20", "1000\t82" });
            FrequencyResponse fr = ResponseIO.Import(file);
            File.Delete(file);

            Assert.Equal(new double[] { 100, 200, 1000 }, fr.Frequency);
            Assert.Equal(new double[] { 80.5, 81, 82 }, fr.Magnitude);
            Assert.Equal(new double[] { -10, 20, 0 }, fr.Phase);
            Assert.True(fr.HasMagnitude);
        }

        [Fact]
        public void Simplify_InterpolatesOverLogFrequencyUnwrapsAndHoldsTheEnds()
        {
            var fr = new FrequencyResponse { Frequency = new double[] { 100, 1000, 10000 }, Magnitude = new double[] { 0, 20, 40 }, Phase = new double[] { 170, -170, -150 }, HasMagnitude = true };
            // √1e5 ≈ 316 Hz lies halfway between 100 and 1000 Hz on a log axis, so the magnitude
            // there is 10. The points 50 and 20000 lie outside the data and take the end values 0
            // and 40.
            FrequencyResponse s = ResponseIO.Simplify(fr, new[] { 50, Math.Sqrt(1e5), 20000 });

            Near(0, s.Magnitude[0], 1e-9);
            Near(10, s.Magnitude[1], 1e-9);
            Near(40, s.Magnitude[2], 1e-9);
            // Phase 170 then −170 unwraps to 170 then 190, and the log-midpoint of those is 180.
            Near(180, s.Phase[1], 1e-9);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SmoothComplex_LeavesAFlatResponseFlat(bool complex)
        {
            double[] f = Sequences.FreqDisplay;
            var fr = new FrequencyResponse { Frequency = f, Magnitude = f.Select(a => 6.0).ToArray(), Phase = f.Select(a => 30.0).ToArray(), HasMagnitude = true };
            // Both the magnitude-only path and the complex path must leave a flat 6 dB and 30°
            // unchanged.
            FrequencyResponse s = ResponseIO.SmoothComplex(fr, 0.33, complex);

            Assert.All(s.Magnitude, m => Near(6, m, 1e-9));
            // Amplitude is the linear form of Magnitude: 10^(6/20) ≈ 1.995.
            Assert.All(s.Amplitude, a => Near(Math.Pow(10, 6 / 20.0), a, 1e-9));
            Assert.All(s.Phase, p => Near(30, p, 1e-9));
        }

        [Fact]
        public void HilbertPhase_OfAFirstOrderHighPassIs45DegreesAtItsCorner()
        {
            // 500 log-spaced points from 1 Hz to 10^4.3 ≈ 19953 Hz.
            double[] f = Enumerable.Range(0, 500).Select(i => Math.Pow(10, 4.3 * i / 499)).ToArray();
            // Magnitude of a first-order high pass with its corner at 1 kHz,
            // (f/1000)/√(1+(f/1000)²) in dB. The phase starts as zeros, so HilbertPhase must
            // derive it from the magnitude alone.
            var fr = new FrequencyResponse { Frequency = f, Magnitude = f.Select(a => 20 * Math.Log10(a / 1000 / Math.Sqrt(1 + a * a / 1e6))).ToArray(), Phase = new double[500], HasMagnitude = true };
            FrequencyResponse h = ResponseIO.HilbertPhase(fr);

            // A first-order high pass leads by 45° at its corner; the 2° tolerance allows for the
            // finite grid.
            Near(45, h.Phase[Array.FindIndex(f, a => a >= 1000)], 2);
        }

        [Theory]
        [InlineData(false, 360)]
        [InlineData(true, 540)]
        public void Offset_Of343mmAdds360DegreesAt1kHz(bool invert, double phase)
        {
            var fr = new FrequencyResponse { Frequency = new double[] { 1000 }, Magnitude = new double[] { 80 }, Phase = new double[] { 0 }, HasMagnitude = true };
            // 3 dB is added to the level. 343 mm is one millisecond at 343 m/s, which is one 1 kHz
            // period and adds 360°; inverting adds a further 180°, giving 540.
            FrequencyResponse o = ResponseIO.Offset(fr, 3, 343, invert);

            Near(83, o.Magnitude[0], 1e-9);
            Near(phase, o.Phase[0], 1e-9);
        }

        [Fact]
        public void TransferFunction_OperatorsWorkElementWise()
        {
            var a = new TransferFunction(new[] { new Complex(1, 1), new Complex(0, 2) });
            var b = new TransferFunction(new double[] { 2, 4 });

            // Products and sums work index by index, a scalar acts on every entry, and 1 / b
            // inverts each entry.
            Assert.Equal(new[] { new Complex(2, 2), new Complex(0, 8) }, (a * b).Response);
            Assert.Equal(new[] { new Complex(3, 1), new Complex(4, 2) }, (a + b).Response);
            Assert.Equal(new[] { new Complex(-1, 1), new Complex(-4, 2) }, (a - b).Response);
            Assert.Equal(new[] { new Complex(2, 2), new Complex(0, 4) }, (a * 2).Response);
            Assert.Equal(new[] { new Complex(2, 2), new Complex(0, 4) }, (2 * a).Response);
            Assert.Equal(new[] { new Complex(2, 1), new Complex(1, 2) }, (1 + a).Response);
            Assert.Equal(new[] { new Complex(0.5, 0), new Complex(0.25, 0) }, (1 / b).Response);
            // Magnitude is in dB and Phase in degrees: 1+j lies at 45° and 2j at 90°.
            Assert.Equal(new double[] { 20 * Math.Log10(2), 20 * Math.Log10(4) }, b.Magnitude);
            Assert.Equal(new double[] { 45, 90 }, a.Phase);
        }

        [Fact]
        public void TransferFunction_KeepsItsResponseThroughXmlSerializer()
        {
            var tf = new TransferFunction(new[] { new Complex(1.5, -2), new Complex(0, 3) });
            var ser = new XmlSerializer(typeof(TransferFunction));
            var writer = new StringWriter();
            ser.Serialize(writer, tf);
            var back = (TransferFunction)ser.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(tf.Response, back.Response);
        }

        [Fact]
        public void Impulse_ConvolveAlignsOriginsAndInverseUndoesIt()
        {
            var x = new Impulse { impulse = new double[] { 1, 2 }, origin = 0 };
            var y = new Impulse { impulse = new double[] { 0, 1, 1 }, origin = 1 };
            // [1, 2] at origin 0 convolved with [0, 1, 1] at origin 1 gives 0, 1, 3, 2 with origin
            // 0 + 1 = 1. The results are rounded to 9 places before comparing.
            Impulse c = x.Convolve(y);
            Assert.Equal(1, c.origin);
            Assert.Equal(new double[] { 0, 1, 3, 2 }, c.impulse.Select(a => Math.Round(a, 9)));

            var z = new Impulse { impulse = new double[] { 0.3, 1, 0.5, 0.25 }, origin = 1 };
            // Convolving with its own inverse must give close to a unit impulse at the origin,
            // within 0.02 at every sample.
            Impulse u = z.Convolve(z.Inverse());
            Near(1, u.impulse[u.origin], 0.02);
            Assert.All(u.impulse.Where((a, i) => i != u.origin), a => Near(0, a, 0.02));
        }

        [Fact]
        public void Impulse_GateZeroesOutsideTheWindowAroundOrigin()
        {
            var x = new Impulse { impulse = Enumerable.Repeat(1.0, 100).ToArray(), origin = 50 };
            // 0.1 ms and 0.2 ms at 44100 Hz are 4.41 and 8.82 samples.
            Impulse g = x.Gate(0.1, 0.2);

            // The window keeps indices 46 through 58, from 50 − 4.41 = 45.59 up to 50 + 8.82 =
            // 58.82.
            Assert.Equal(Enumerable.Range(0, 100).Select(i => i >= 46 && i <= 58 ? 1.0 : 0), g.impulse);
            Assert.Equal(50, g.origin);
        }

        [Theory]
        [InlineData("Butterworth low pass:2nd order", 0, -3.01)]
        [InlineData("Linkwitz-Riley low pass:4th order", 0, -6.02)]
        [InlineData("Peaking EQ", 6, 6)]
        public void DigiBiquadFilters_GiveTheirLevelAtF(string description, double dB, double atF)
        {
            // Q only affects the peaking EQ here, because the pass filters take their Qs from
            // ButterworthQ.
            BiquadFilter filter = DigiBiquadFilters.GetFilterByDesc(description, new FilterParam { F = 1000, Q = 1, dB = dB }, 96000);
            double[] m = new TransferFunction(filter, new double[] { 1000, 10 }).Magnitude;

            // At F, the Butterworth is −3.01 dB, the Linkwitz-Riley −6.02 dB and the peaking EQ
            // its full +6 dB. At 10 Hz each is 0 dB within 0.01.
            Near(atF, m[0], 0.01);
            Near(0, m[1], 0.01);
        }

        [Fact]
        public void Permutator_CountsEveryOrderingAndEveryPattern()
        {
            var orderings = Permutator.Permute(4).ToList();
            // 4! = 24 orderings, all distinct and each a rearrangement of 0 to 3.
            Assert.Equal(24, orderings.Select(p => string.Join(",", p)).Distinct().Count());
            Assert.All(orderings, p => Assert.Equal(new[] { 0, 1, 2, 3 }, p.OrderBy(a => a)));

            var patterns = Permutator.PermuteAll(3, 3).ToList();
            // 64 = 4³ distinct patterns, with every entry between 0 and 3.
            Assert.Equal(64, patterns.Select(p => string.Join(",", p)).Distinct().Count());
            Assert.All(patterns.SelectMany(p => p), a => Assert.InRange(a, 0, 3));
        }

        [Fact]
        public void ChangesNotifier_RaisesTheEventItIsAskedFor()
        {
            var n = new ChangesNotifier();
            string input = null, output = null;
            n.InputChanged += (s, e) => input = e.PropertyName;
            n.OutputChanged += (s, e) => output = e.PropertyName;

            n.OnInputChanged("A");
            // Raising the input event must leave the output handler untouched.
            Assert.Equal(("A", (string)null), (input, output));
            n.OnOutputChanged("B");
            Assert.Equal(("A", "B"), (input, output));
        }

        [Theory]
        [InlineData("C01", "14.7uF", "10|4.7")]
        [InlineData("L01", "4.7mH", "4.7")]
        [InlineData("C01", "0..200uF", "")]
        public void ComponentsDB_GetExpressionFindsThePartsForTheValue(string designator, string value, string expression)
        {
            // 14.7 µF is made from 10 and 4.7 joined by |, a 4.7 mH value maps to the single part
            // 4.7, and a range gives an empty expression.
            Assert.Equal(expression, ComponentsDB.GetExpression(designator, value));
        }
    }
}
