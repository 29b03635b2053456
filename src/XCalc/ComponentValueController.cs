using milaNo.SPICE;
using milaNo.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace XCalc
{
    /// <summary>
    /// Turns a Component Values model into the parts table that ComponentsDB holds for the
    /// optimiser: single parts, then the series and parallel pairs made of them.
    /// </summary>
    public class ComponentValueController
    {
        public enum ComponentRange { E6, E12, E24 }

        static readonly Dictionary<ComponentRange, double[]> Series = new Dictionary<ComponentRange, double[]>
        {
            { ComponentRange.E6, new[] { 1.0, 1.5, 2.2, 3.3, 4.7, 6.8 } },
            { ComponentRange.E12, new[] { 1.0, 1.2, 1.5, 1.8, 2.2, 2.7, 3.3, 3.9, 4.7, 5.6, 6.8, 8.2 } },
            { ComponentRange.E24, new[] { 1.0, 1.1, 1.2, 1.3, 1.5, 1.6, 1.8, 2.0, 2.2, 2.4, 2.7, 3.0, 3.3, 3.6, 3.9, 4.3, 4.7, 5.1, 5.6, 6.2, 6.8, 7.5, 8.2, 9.1 } },
        };

        /// <summary>
        /// A value in the model's units; a prefix written after the number ("10u") stands for
        /// itself instead.
        /// </summary>
        static double Read(string text, string suffix)
        {
            text = text.Trim();
            if (text.Length == 0 || !char.IsLetter(text[text.Length - 1])) text += suffix;
            return double.Parse(FriendlyValue.Parse(text));
        }

        /// <summary>
        /// Values are compared in the model's units and returned in base units (farad, henry,
        /// ohm). Standard values count as always on hand; a custom line "value*count" gives count
        /// pieces, so a pair of one value needs two.
        /// </summary>
        public IEnumerable<ComponentsDB.ComponentExpression> GetRange(ComponentValue.ComponentValueModel model, string component)
        {
            double unit = Read("1", model.DefaultSuffix);
            var parts = new SortedDictionary<double, int>();

            if (model.HasStdValues)
            {
                double min = Read(model.MinPart, model.DefaultSuffix) / unit, max = Read(model.MaxPart, model.DefaultSuffix) / unit;
                // A smallest part of 0 starts six decades below the largest.
                for (int d = Math.Max((int)Math.Floor(Math.Log10(min)), (int)Math.Ceiling(Math.Log10(max)) - 6); d <= (int)Math.Ceiling(Math.Log10(max)); d++)
                    foreach (double v in Series[model.StdRange])
                    {
                        double part = Math.Round(v * Math.Pow(10, d), 12);
                        if (part >= min * (1 - 1e-9) && part <= max * (1 + 1e-9)) parts[part] = int.MaxValue;
                    }
            }

            if (model.HasCustomValues)
                foreach (string line in model.CustomValues.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] f = line.Split('*');
                    double part = Math.Round(Read(f[0], model.DefaultSuffix) / unit, 12);
                    int count = f.Length > 1 ? int.Parse(f[1].Trim()) : 1;
                    int had;
                    parts.TryGetValue(part, out had);
                    parts[part] = had == int.MaxValue ? had : had + count;
                }

            var values = parts.Keys.ToArray();
            var list = values.Select(a => new ComponentsDB.ComponentExpression { Value = a, Expression = $"{a:0.##}", Cost = a, Count = 1 }).ToList();
            // Unordered pairs; a value paired with itself only when two pieces are on hand.
            var pairs = values.SelectMany((a, i) => values.Skip(i).Where(b => a != b || parts[a] >= 2).Select(b => new[] { a, b })).ToList();
            // In series R and L add and C combine; in parallel C adds and R and L combine.
            Func<double, double, double> sum = (a, b) => a + b, combine = (a, b) => a * b / (a + b);
            if (model.CanSeries)
                list.AddRange(pairs.Select(p => new ComponentsDB.ComponentExpression { Value = (component == "C" ? combine : sum)(p[0], p[1]), Expression = $"{p[0]:0.##}+{p[1]:0.##}", Cost = p[0] + p[1], Count = 2 }));
            if (model.CanParalel)
                list.AddRange(pairs.Select(p => new ComponentsDB.ComponentExpression { Value = (component == "C" ? sum : combine)(p[0], p[1]), Expression = $"{p[0]:0.##}|{p[1]:0.##}", Cost = p[0] + p[1], Count = 2 }));

            double minValue = Read(model.MinValue, model.DefaultSuffix) / unit, maxValue = Read(model.MaxValue, model.DefaultSuffix) / unit;
            return list.Where(a => a.Value >= minValue * (1 - 1e-9) && a.Value <= maxValue * (1 + 1e-9))
                       .Select(a => { a.Value *= unit; return a; })
                       .DistinctBy(a => FriendlyValue.Unparse(a.Value, component))
                       .ToList();
        }
    }
}
