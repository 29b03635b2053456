using MathNet.Numerics.IntegralTransforms;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace milaNo.Tools
{
    /// <summary>
    /// Reads measurement files and reshapes responses: resampling, smoothing, minimum phase and
    /// level/distance offsets.
    /// </summary>
    public static class ResponseIO
    {
        /// <summary>
        /// Speed of sound in m/s.
        /// </summary>
        public const double SoundSpeed = 343;

        /// <summary>
        /// Reads "frequency magnitude [phase]" lines split by spaces, tabs, commas or semicolons;
        /// lines that don't start with a number are skipped and a missing phase is 0. Throws on a
        /// missing file or one without data.
        /// </summary>
        public static FrequencyResponse Import(string file)
        {
            List<double> F = new List<double>(), M = new List<double>(), P = new List<double>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] c = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                double f, m, p = 0;
                if (c.Length < 2 || !TryRead(c[0], out f) || !TryRead(c[1], out m)) continue;
                if (c.Length > 2) TryRead(c[2], out p);
                F.Add(f);
                M.Add(m);
                P.Add(p);
            }
            if (F.Count == 0) throw new InvalidDataException("No data lines in " + file);

            return new FrequencyResponse { Frequency = F.ToArray(), Magnitude = M.ToArray(), Phase = P.ToArray(), HasMagnitude = true };
        }

        /// <summary>
        /// The response on the grid freq: Magnitude and unwrapped Phase interpolated linearly over
        /// log frequency, held flat outside the measured range.
        /// </summary>
        public static FrequencyResponse Simplify(FrequencyResponse fr, double[] freq)
        {
            double[] x = fr.Frequency.Select(f => Math.Log(f)).ToArray();
            double[] phase = Unwrap(fr.Phase);
            return new FrequencyResponse
            {
                Frequency = freq,
                Magnitude = freq.Select(f => Interpolate(x, fr.Magnitude, Math.Log(f))).ToArray(),
                Phase = freq.Select(f => Interpolate(x, phase, Math.Log(f))).ToArray(),
                HasMagnitude = true
            };
        }

        /// <summary>
        /// Fractional-octave smoothing, octaves wide around each point (0.33 = a third of an
        /// octave). complex averages the complex values; otherwise the power |H|² is averaged and
        /// the phase taken from the complex average.
        /// </summary>
        public static FrequencyResponse SmoothComplex(FrequencyResponse fr, double octaves, bool complex)
        {
            Complex[] h = fr.GetComplex();
            int n = h.Length;
            // Running sums over the points, so each window's average is a difference of two sums.
            Complex[] sumH = new Complex[n + 1];
            double[] sumP = new double[n + 1];
            for (int i = 0; i < n; i++)
            {
                sumH[i + 1] = sumH[i] + h[i];
                sumP[i + 1] = sumP[i] + h[i].Magnitude * h[i].Magnitude;
            }

            double k = Math.Pow(2, octaves / 2);
            double[] amp = new double[n], phase = new double[n];
            int lo = 0, hi = 0;
            for (int i = 0; i < n; i++)
            {
                double f = fr.Frequency[i];
                while (fr.Frequency[lo] < f / k) lo++;
                while (hi < n && fr.Frequency[hi] <= f * k) hi++;
                Complex avg = (sumH[hi] - sumH[lo]) / (hi - lo);
                amp[i] = complex ? avg.Magnitude : Math.Sqrt((sumP[hi] - sumP[lo]) / (hi - lo));
                phase[i] = avg.Phase * 180 / Math.PI;
            }

            return new FrequencyResponse
            {
                Frequency = fr.Frequency,
                Magnitude = amp.Select(a => 20 * Math.Log10(a)).ToArray(),
                Amplitude = amp,
                Phase = phase,
                HasMagnitude = true,
                HasAmplitude = true
            };
        }

        /// <summary>
        /// The minimum phase of the Magnitude (dB), through the cepstrum on an FFT grid from 0 Hz to
        /// the highest measured frequency.
        /// </summary>
        public static FrequencyResponse HilbertPhase(FrequencyResponse fr)
        {
            const int N = 65536;
            double df = 2 * fr.Frequency.Last() / N;
            double[] x = fr.Frequency.Select(f => Math.Log(f)).ToArray();

            // ln|H| on the full circle, mirrored above N/2; its inverse transform is the real cepstrum.
            Complex[] c = new Complex[N];
            for (int i = 0; i <= N / 2; i++)
                c[i] = c[(N - i) % N] = Interpolate(x, fr.Magnitude, Math.Log(i * df)) * Math.Log(10) / 20;
            Fourier.Inverse(c, FourierOptions.Matlab);

            // Folding the cepstrum onto positive times makes it causal, i.e. minimum phase.
            for (int i = 1; i < N / 2; i++)
            {
                c[i] *= 2;
                c[N - i] = 0;
            }
            Fourier.Forward(c, FourierOptions.Matlab);

            double[] grid = Enumerable.Range(0, N / 2 + 1).Select(i => i * df).ToArray();
            double[] phase = c.Take(N / 2 + 1).Select(a => a.Imaginary * 180 / Math.PI).ToArray();
            return new FrequencyResponse
            {
                Frequency = fr.Frequency,
                Magnitude = fr.Magnitude,
                Phase = fr.Frequency.Select(f => Interpolate(grid, phase, f)).ToArray(),
                HasMagnitude = true
            };
        }

        /// <summary>
        /// Adds dB to the Magnitude and 360·f·(mm/1000)/SoundSpeed degrees to the Phase, plus 180
        /// when invert.
        /// </summary>
        public static FrequencyResponse Offset(FrequencyResponse fr, double dB, double mm, bool invert)
        {
            return new FrequencyResponse
            {
                Frequency = fr.Frequency,
                Magnitude = fr.Magnitude.Select(m => m + dB).ToArray(),
                Phase = fr.Phase.Select((p, i) => p + 360 * fr.Frequency[i] * (mm / 1000) / SoundSpeed + (invert ? 180 : 0)).ToArray(),
                HasMagnitude = true
            };
        }

        static bool TryRead(string s, out double v)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Removes the 360° jumps between neighbouring points.
        /// </summary>
        static double[] Unwrap(double[] phase)
        {
            double[] r = phase.ToArray();
            for (int i = 1; i < r.Length; i++)
                r[i] -= 360 * Math.Round((r[i] - r[i - 1]) / 360);
            return r;
        }

        /// <summary>
        /// Linear interpolation of y over ascending x, held at the end values outside x.
        /// </summary>
        static double Interpolate(double[] x, double[] y, double xi)
        {
            if (xi <= x[0]) return y[0];
            if (xi >= x[x.Length - 1]) return y[y.Length - 1];
            int j = Array.BinarySearch(x, xi);
            if (j >= 0) return y[j];
            j = ~j;
            return y[j - 1] + (y[j] - y[j - 1]) * (xi - x[j - 1]) / (x[j] - x[j - 1]);
        }
    }
}
