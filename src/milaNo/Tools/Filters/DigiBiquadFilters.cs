/*
 * Designs digital biquad cascades for crossover target shapes and evaluates or runs them.
 * GetFilter computes cookbook coefficients from a FilterParam at a sample rate and appends each
 * section through Add, which divides out a0. GetFilterByDesc first maps a menu description back to
 * its key. Response multiplies the sections' frequency responses on the unit circle, and Process
 * filters a sample buffer through the same sections in series. Filters lists the names GetFilter
 * handles, and ButterworthQ supplies the section Qs for the pass filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace milaNo.Tools.Filters
{
    /// <summary>
    /// Design inputs for GetFilter. F is the corner or centre frequency in Hz. Q is used only by
    /// the peaking and shelf formulas, because pass filters take their Qs from ButterworthQ. dB is
    /// the gain of peaking and shelf filters.
    /// </summary>
    public class FilterParam
    {
        public double F;
        public double Q;
        public double dB;
    }

    /// <summary>
    /// A cascade of digital biquads designed at SampleRate; TransferFunction(filter, freq) gives its
    /// response.
    /// </summary>
    public class BiquadFilter
    {
        public double DefaultQ = 0.71;
        /// <summary>
        /// Must be the rate the coefficients were designed at, because Response maps f to the
        /// unit-circle angle 2πf/SampleRate.
        /// </summary>
        internal double SampleRate;
        /// <summary>
        /// b0, b1, b2, a1, a2 of each section, normalised to a0 = 1.
        /// </summary>
        internal List<double[]> Sections = new List<double[]>();

        /// <summary>
        /// Evaluates each section at z⁻¹ = e^(−j2πf/SampleRate), with numerator and denominator in
        /// Horner form, and multiplies the results. With no sections (pass through) the result is
        /// exactly 1. For example, f = SampleRate/4 gives z⁻¹ = −j.
        /// </summary>
        internal Complex Response(double f)
        {
            Complex z1 = Complex.FromPolarCoordinates(1, -2 * Math.PI * f / SampleRate);
            Complex h = 1;
            foreach (double[] s in Sections)
                h *= (s[0] + z1 * (s[1] + z1 * s[2])) / (1 + z1 * (s[3] + z1 * s[4]));
            return h;
        }

        /// <summary>
        /// Runs the samples through the sections in turn (direct form I).
        /// </summary>
        internal double[] Process(double[] x)
        {
            // Copies the input so the caller's array is left unchanged; each section then works in
            // place on the output of the one before.
            double[] y = x.ToArray();
            foreach (double[] s in Sections)
            {
                // The delay state restarts at zero for every section and every call, so no history
                // carries over between buffers.
                double x1 = 0, x2 = 0, y1 = 0, y2 = 0;
                for (int i = 0; i < y.Length; i++)
                {
                    double x0 = y[i];
                    // Computes y[n] = b0·x[n] + b1·x[n−1] + b2·x[n−2] − a1·y[n−1] − a2·y[n−2],
                    // with a0 already divided out by Add.
                    y[i] = s[0] * x0 + s[1] * x1 + s[2] * x2 - s[3] * y1 - s[4] * y2;
                    // x0 was saved before y[i] overwrote the input sample, so the delay line still
                    // shifts in the input and not the output.
                    x2 = x1; x1 = x0; y2 = y1; y1 = y[i];
                }
            }
            return y;
        }

        /// <summary>
        /// Takes coefficients in cookbook order including a0 and stores them divided by a0, so
        /// Response and Process can assume a0 = 1. a0 must be nonzero. It returns this so GetFilter
        /// can return the call directly.
        /// </summary>
        internal BiquadFilter Add(double b0, double b1, double b2, double a0, double a1, double a2)
        {
            Sections.Add(new[] { b0 / a0, b1 / a0, b2 / a0, a1 / a0, a2 / a0 });
            return this;
        }
    }

    /// <summary>
    /// The target shapes a crossover is designed to, as digital biquads (RBJ cookbook; first-order
    /// sections by the bilinear transform).
    /// </summary>
    public static class DigiBiquadFilters
    {
        /// <summary>
        /// Name → description; "Category:Name" descriptions are grouped into submenus, so a
        /// category's entries are kept together.
        /// </summary>
        public static Dictionary<string, string> Filters = new Dictionary<string, string>
        {
            { "PassThruFunction", "Pass through" },
            { "ButterworthLP1", "Butterworth low pass:1st order" },
            { "ButterworthLP2", "Butterworth low pass:2nd order" },
            { "ButterworthLP3", "Butterworth low pass:3rd order" },
            { "ButterworthLP4", "Butterworth low pass:4th order" },
            { "ButterworthHP1", "Butterworth high pass:1st order" },
            { "ButterworthHP2", "Butterworth high pass:2nd order" },
            { "ButterworthHP3", "Butterworth high pass:3rd order" },
            { "ButterworthHP4", "Butterworth high pass:4th order" },
            { "LinkwitzRileyLP2", "Linkwitz-Riley low pass:2nd order" },
            { "LinkwitzRileyLP4", "Linkwitz-Riley low pass:4th order" },
            { "LinkwitzRileyHP2", "Linkwitz-Riley high pass:2nd order" },
            { "LinkwitzRileyHP4", "Linkwitz-Riley high pass:4th order" },
            { "PeakingEQ", "Peaking EQ" },
            { "LowShelf", "Low shelf" },
            { "HighShelf", "High shelf" }
        };

        /// <summary>
        /// Q of the biquads of a Butterworth of each order; 0 stands for a first-order section.
        /// </summary>
        static readonly double[][] ButterworthQ =
        {
            new double[] { 0 },
            new[] { 1 / Math.Sqrt(2) },
            new double[] { 0, 1 },
            new[] { 0.54119610, 1.30656296 }
        };

        /// <summary>
        /// Matches the description exactly and builds that entry's filter. First throws
        /// InvalidOperationException when no description matches.
        /// </summary>
        public static BiquadFilter GetFilterByDesc(string description, FilterParam p, int sampleRate)
        {
            return GetFilter(Filters.First(a => a.Value == description).Key, p, sampleRate);
        }

        public static BiquadFilter GetFilter(string name, FilterParam p, int sampleRate)
        {
            // SampleRate is set before any section is added, so Response evaluates at the design
            // rate.
            BiquadFilter filter = new BiquadFilter { SampleRate = sampleRate };
            // Pass through gets no sections, so its response is 1 at every frequency.
            if (name == "PassThruFunction") return filter;

            // w is the digital angle of F. For example, F = 1000 at 96000 Hz gives w ≈ 0.0654 rad.
            double w = 2 * Math.PI * p.F / sampleRate, cos = Math.Cos(w);
            // A is the square root of the linear gain, 10^(dB/40), so dB = 6 gives A ≈ 1.41. sa is
            // the 2√A·alpha term shared by both shelf formulas.
            double A = Math.Pow(10, p.dB / 40), alpha = Math.Sin(w) / (2 * p.Q), sa = 2 * Math.Sqrt(A) * alpha;
            switch (name)
            {
                case "PeakingEQ":
                    filter.DefaultQ = 1;
                    // At f = F the numerator and denominator differ only in alpha·A against
                    // alpha/A, which makes the gain there A², for example +6 dB for dB = 6.
                    return filter.Add(1 + alpha * A, -2 * cos, 1 - alpha * A, 1 + alpha / A, -2 * cos, 1 - alpha / A);
                case "LowShelf":
                    return filter.Add(A * (A + 1 - (A - 1) * cos + sa), 2 * A * (A - 1 - (A + 1) * cos), A * (A + 1 - (A - 1) * cos - sa),
                        A + 1 + (A - 1) * cos + sa, -2 * (A - 1 + (A + 1) * cos), A + 1 + (A - 1) * cos - sa);
                case "HighShelf":
                    return filter.Add(A * (A + 1 + (A - 1) * cos + sa), -2 * A * (A - 1 + (A + 1) * cos), A * (A + 1 + (A - 1) * cos - sa),
                        A + 1 - (A - 1) * cos + sa, 2 * (A - 1 - (A + 1) * cos), A + 1 - (A - 1) * cos - sa);
            }

            // Pass filters: a Linkwitz-Riley is a Butterworth of half its order, twice.
            bool lowPass = name.Contains("LP");
            // The order is the last character of the name read as a digit, for example 4 for
            // ButterworthLP4.
            int order = name.Last() - '0';
            // LinkwitzRileyLP4 takes row 1 twice, giving {0.7071, 0.7071}: two cascaded
            // second-order Butterworths, which are −6 dB at F. ButterworthHP3 takes row 2, giving
            // {0, 1}.
            double[] qs = name.StartsWith("Linkwitz") ? ButterworthQ[order / 2 - 1].Concat(ButterworthQ[order / 2 - 1]).ToArray() : ButterworthQ[order - 1];
            // K = tan(w/2) is the bilinear-transform term for the first-order sections.
            double K = Math.Tan(w / 2);
            foreach (double q in qs)
            {
                double a = Math.Sin(w) / (2 * q);
                // A Q of 0 selects a first-order section with b2 = a2 = 0. Low pass is
                // K(1+z⁻¹)/((1+K)+(K−1)z⁻¹); high pass has (1−z⁻¹) over the same denominator.
                if (q == 0)
                    filter.Add(lowPass ? K : 1, lowPass ? K : -1, 0, 1 + K, K - 1, 0);
                else if (lowPass)
                    filter.Add((1 - cos) / 2, 1 - cos, (1 - cos) / 2, 1 + a, -2 * cos, 1 - a);
                else
                    filter.Add((1 + cos) / 2, -(1 + cos), (1 + cos) / 2, 1 + a, -2 * cos, 1 - a);
            }
            return filter;
        }
    }
}
