using System;
using System.Linq;
using System.Numerics;
using System.Xml.Serialization;

namespace milaNo.Tools.Filters
{
    /// <summary>
    /// A complex response on a frequency grid, with element-wise arithmetic.
    /// </summary>
    public class TransferFunction
    {
        /// <summary>
        /// XmlSerializer writes Complex as an empty element, so ResponseData carries it instead.
        /// </summary>
        [XmlIgnore]
        public Complex[] Response { get; set; }

        /// <summary>
        /// Response as real, imaginary pairs, the form that is saved.
        /// </summary>
        [XmlElement("Response")]
        public double[] ResponseData
        {
            get { return Response == null ? null : Response.SelectMany(a => new[] { a.Real, a.Imaginary }).ToArray(); }
            set { Response = value == null ? null : Enumerable.Range(0, value.Length / 2).Select(i => new Complex(value[2 * i], value[2 * i + 1])).ToArray(); }
        }

        /// <summary>
        /// In dB.
        /// </summary>
        public double[] Magnitude { get { return Response.Select(a => 20 * Math.Log10(a.Magnitude)).ToArray(); } }

        /// <summary>
        /// In degrees.
        /// </summary>
        public double[] Phase { get { return Response.Select(a => a.Phase * 180 / Math.PI).ToArray(); } }

        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        TransferFunction() { }

        public TransferFunction(Complex[] response)
        {
            Response = response;
        }

        public TransferFunction(double[] values)
        {
            Response = values.Select(a => new Complex(a, 0)).ToArray();
        }

        public TransferFunction(TransferFunction tf)
        {
            Response = tf.Response.ToArray();
        }

        /// <summary>
        /// The filter's response at the frequencies freq (Hz).
        /// </summary>
        public TransferFunction(BiquadFilter filter, double[] freq)
        {
            Response = freq.Select(filter.Response).ToArray();
        }

        static TransferFunction Zip(TransferFunction a, TransferFunction b, Func<Complex, Complex, Complex> op)
        {
            return new TransferFunction(a.Response.Zip(b.Response, op).ToArray());
        }

        static TransferFunction Map(TransferFunction a, Func<Complex, Complex> op)
        {
            return new TransferFunction(a.Response.Select(op).ToArray());
        }

        public static TransferFunction operator *(TransferFunction a, TransferFunction b) { return Zip(a, b, (x, y) => x * y); }
        public static TransferFunction operator +(TransferFunction a, TransferFunction b) { return Zip(a, b, (x, y) => x + y); }
        public static TransferFunction operator -(TransferFunction a, TransferFunction b) { return Zip(a, b, (x, y) => x - y); }
        public static TransferFunction operator *(TransferFunction a, double d) { return Map(a, x => x * d); }
        public static TransferFunction operator *(double d, TransferFunction a) { return Map(a, x => d * x); }
        public static TransferFunction operator +(double d, TransferFunction a) { return Map(a, x => d + x); }
        public static TransferFunction operator /(double d, TransferFunction a) { return Map(a, x => d / x); }
    }
}
