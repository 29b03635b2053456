using MathNet.Numerics.IntegralTransforms;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace milaNo.Tools.Filters
{
    /// <summary>
    /// An impulse response sampled at 44100 Hz; impulse[origin] is at t = 0. Every operation
    /// returns a new Impulse.
    /// </summary>
    public class Impulse
    {
        const int SampleRate = 44100;

        public int origin;
        public double[] impulse;

        /// <summary>
        /// One sample a line (the last number of each line), origin at the peak, trimmed as
        /// Trim(threshold).
        /// </summary>
        public static Impulse Load(string file, double threshold)
        {
            double v = 0;
            double[] samples = File.ReadAllLines(file)
                .Select(l => l.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault())
                .Where(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                .Select(s => v).ToArray();
            return new Impulse { impulse = samples, origin = PeakIndex(samples) }.Trim(threshold);
        }

        static int PeakIndex(double[] x)
        {
            int p = 0;
            for (int i = 1; i < x.Length; i++)
                if (Math.Abs(x[i]) > Math.Abs(x[p])) p = i;
            return p;
        }

        public Impulse Normalize()
        {
            return Multiply(1 / Math.Abs(impulse[PeakIndex(impulse)]));
        }

        /// <summary>
        /// Drops the leading and trailing samples under threshold·peak; origin moves with the
        /// samples, so t = 0 stays in place.
        /// </summary>
        public Impulse Trim(double threshold)
        {
            double limit = threshold * Math.Abs(impulse[PeakIndex(impulse)]);
            int first = Array.FindIndex(impulse, a => Math.Abs(a) >= limit);
            int last = Array.FindLastIndex(impulse, a => Math.Abs(a) >= limit);
            return new Impulse { impulse = impulse.Skip(first).Take(last - first + 1).ToArray(), origin = origin - first };
        }

        /// <summary>
        /// 2nd-order Butterworth high pass at f Hz.
        /// </summary>
        public Impulse HighPass(double f)
        {
            return Filter("ButterworthHP2", f);
        }

        /// <summary>
        /// 2nd-order Butterworth low pass at f Hz.
        /// </summary>
        public Impulse LowPass(double f)
        {
            return Filter("ButterworthLP2", f);
        }

        Impulse Filter(string name, double f)
        {
            BiquadFilter filter = DigiBiquadFilters.GetFilter(name, new FilterParam { F = f }, SampleRate);
            return new Impulse { impulse = filter.Process(impulse), origin = origin };
        }

        /// <summary>
        /// Zeroes the samples more than preMs before or postMs after t = 0.
        /// </summary>
        public Impulse Gate(double preMs, double postMs)
        {
            double pre = origin - preMs * SampleRate / 1000, post = origin + postMs * SampleRate / 1000;
            return new Impulse { impulse = impulse.Select((a, i) => i < pre || i > post ? 0 : a).ToArray(), origin = origin };
        }

        public Impulse Convolve(Impulse other)
        {
            int n = impulse.Length + other.impulse.Length - 1;
            int N = FftSize(n);
            Complex[] a = Spectrum(impulse, N), b = Spectrum(other.impulse, N);
            Complex[] c = a.Zip(b, (x, y) => x * y).ToArray();
            Fourier.Inverse(c, FourierOptions.Matlab);
            return new Impulse { impulse = c.Take(n).Select(x => x.Real).ToArray(), origin = origin + other.origin };
        }

        /// <summary>
        /// Regularised spectral inverse conj(X)/(|X|² + 0.001·max|X|²) on a grid four times as long, so
        /// x.Convolve(x.Inverse()) is close to a unit impulse. Its t = 0 sits in the middle.
        /// </summary>
        public Impulse Inverse()
        {
            int N = FftSize(4 * impulse.Length);
            Complex[] X = Spectrum(impulse, N);
            double eps = 0.001 * X.Max(a => a.Magnitude * a.Magnitude);
            Complex[] Y = X.Select(a => Complex.Conjugate(a) / (a.Magnitude * a.Magnitude + eps)).ToArray();
            Fourier.Inverse(Y, FourierOptions.Matlab);
            // Rotating by N/2 moves the times before t = 0 from the end of the circle to the start.
            return new Impulse { impulse = Enumerable.Range(0, N).Select(i => Y[(i + N / 2) % N].Real).ToArray(), origin = N / 2 - origin };
        }

        public Impulse Multiply(double factor)
        {
            return new Impulse { impulse = impulse.Select(a => a * factor).ToArray(), origin = origin };
        }

        /// <summary>
        /// Moves t = 0 by samples; the samples stay as they are.
        /// </summary>
        public Impulse ShiftOrigin(int samples)
        {
            return new Impulse { impulse = impulse.ToArray(), origin = origin + samples };
        }

        public static Impulse operator *(Impulse a, double d)
        {
            return a.Multiply(d);
        }

        /// <summary>
        /// The sum with both aligned at t = 0.
        /// </summary>
        public static Impulse operator +(Impulse a, Impulse b)
        {
            int o = Math.Max(a.origin, b.origin);
            int da = o - a.origin, db = o - b.origin;
            double[] sum = new double[Math.Max(da + a.impulse.Length, db + b.impulse.Length)];
            for (int i = 0; i < a.impulse.Length; i++) sum[da + i] += a.impulse[i];
            for (int i = 0; i < b.impulse.Length; i++) sum[db + i] += b.impulse[i];
            return new Impulse { impulse = sum, origin = o };
        }

        static int FftSize(int n)
        {
            int N = 1;
            while (N < n) N *= 2;
            return N;
        }

        static Complex[] Spectrum(double[] x, int N)
        {
            Complex[] c = new Complex[N];
            for (int i = 0; i < x.Length; i++) c[i] = x[i];
            Fourier.Forward(c, FourierOptions.Matlab);
            return c;
        }
    }
}
