using System;
using System.Linq;

namespace milaNo.Tools
{
    /// <summary>
    /// Converts between what a user types ("10uF", "4.7k", "0.1..25mH") and the plain numbers the
    /// solver reads, in the current culture.
    /// </summary>
    public static class FriendlyValue
    {
        const string Prefixes = "pnuµmkM";
        static readonly int[] Exponents = { -12, -9, -6, -6, -3, 3, 6 };
        static readonly string[] Units = { "p", "n", "u", "m", "", "k", "M" };

        /// <summary>
        /// "10uF" gives "1E-05" and "0..200uF" gives "0..0.0002": a prefix or unit written only on
        /// the right of ".." applies to both sides. Text it can't read comes back unchanged.
        /// </summary>
        public static string Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            int range = text.IndexOf("..");
            if (range < 0) return Convert(text) ?? text;

            string left = text.Substring(0, range).Trim();
            string right = text.Substring(range + 2).Trim();
            string suffix = new string(right.Reverse().TakeWhile(char.IsLetter).Reverse().ToArray());
            if (left.Length > 0 && char.IsDigit(left[left.Length - 1])) left += suffix;

            string min = Convert(left), max = Convert(right);
            return min == null || max == null ? text : min + ".." + max;
        }

        /// <summary>
        /// The short form with an SI prefix and the unit of the designator's first letter: 1E-05
        /// and "C01" give "10uF", 0.0047 and "L01" give "4.7mH", 8 and "R01" give "8".
        /// </summary>
        public static string Unparse(double value, string designator)
        {
            int e = 0;
            if (value != 0)
                for (e = 6; e > -12 && Math.Abs(value) < Math.Pow(10, e); e -= 3) ;

            string unit = designator.StartsWith("C") ? "F" : designator.StartsWith("L") ? "H" : "";
            return (value / Math.Pow(10, e)).ToString("0.##") + Units[(e + 12) / 3] + unit;
        }

        /// <summary>
        /// One side: the unit is dropped and the prefix becomes an exponent, so "4.7k" is read as
        /// "4.7E3" without rounding. Null when it is no number.
        /// </summary>
        static string Convert(string text)
        {
            string s = text.Trim().TrimEnd('F', 'H', 'V', 'Ω');
            int p = s.Length > 0 ? Prefixes.IndexOf(s[s.Length - 1]) : -1;
            if (p >= 0) s = s.Substring(0, s.Length - 1) + "E" + Exponents[p];

            double v;
            return double.TryParse(s, out v) ? v.ToString() : null;
        }
    }
}
