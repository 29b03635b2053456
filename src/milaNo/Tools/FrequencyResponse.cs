using System;
using System.Linq;
using System.Numerics;

namespace milaNo.Tools
{
    /// <summary>
    /// A measured or computed response: Frequency in Hz, Magnitude in dB (linear ohms for an
    /// impedance), Phase in degrees and Amplitude linear.
    /// </summary>
    public class FrequencyResponse
    {
        public double[] Frequency;
        public double[] Magnitude;
        public double[] Phase;
        public double[] Amplitude;
        public bool HasMagnitude;
        public bool HasAmplitude;
        public Complex[] Response;

        /// <summary>
        /// Amplitude·e^(j·phase) per point, the amplitude taken from Amplitude when HasAmplitude,
        /// else 10^(Magnitude/20).
        /// </summary>
        public Complex[] GetComplex()
        {
            return Phase.Select((p, i) => Complex.FromPolarCoordinates(
                HasAmplitude ? Amplitude[i] : Math.Pow(10, Magnitude[i] / 20), p * Math.PI / 180)).ToArray();
        }

        public void CalcResponse()
        {
            Response = GetComplex();
        }
    }
}
