/*
 * Builds tables of E12-series component values for R, L and C once, in the static constructor, and
 * serves them for random picks and expression look-ups. The constructor crosses the twelve E12
 * steps with three decades and forms single parts and two-part combinations. It drops entries
 * whose value prints the same to two decimals and stores each list in DB. DBR, DBL and DBC are
 * then copied from those lists in the same order, scaled for L and C, so index i of an array
 * matches entry i of DB for that letter; Randomize and GetExpression both rely on that.
 */
using milaNo.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace milaNo.SPICE
{
    public static class ComponentsDB
    {
        public static bool isInitialized = false;
        public static Dictionary<string, List<ComponentExpression>> DB = new Dictionary<string, List<ComponentExpression>>();
        public static double[] DBR, DBC, DBL;
        public static int DBR_L, DBC_L, DBL_L;

        /// <summary>
        /// Lazily yields each element whose key has not been seen yet, so the first element per key
        /// wins and later duplicates are dropped; HashSet.Add returns false for a key already
        /// present.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>
        (this IEnumerable<TSource> source,
             Func<TSource, TKey> keySelector)
        {
            HashSet<TKey> seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }

        public class ComponentExpression
        {
            public double Value;
            public string Expression;
            /// <summary>
            /// Sum of the part values in Expression; for a single part, the value itself.
            /// </summary>
            public double Cost;
            public int Count;
        }

        /// <summary>
        /// Draws uniformly from the table for the letter, RNG.Next(n) giving an index from 0 to n -
        /// 1; any other letter gives 0.
        /// </summary>
        public static double Randomize(Random RNG, char Designator)
        {

            if (Designator == 'R') return DBR[RNG.Next(DBR_L)];
            if (Designator == 'L') return DBL[RNG.Next(DBL_L)];
            if (Designator == 'C') return DBC[RNG.Next(DBC_L)];
            return 0;
        }

        /// <summary>
        /// The DB expression (e.g. "4.7|10") of the entry whose value shows as the same
        /// FriendlyValue text as value; "" for other letters, ranges or no match.
        /// </summary>
        public static string GetExpression(string designator, string value)
        {
            // An empty designator gives the '\0' character, whose key is not in DB, so the result
            // is "".
            string key = designator.FirstOrDefault().ToString();
            double v;
            if (!DB.ContainsKey(key) || !double.TryParse(FriendlyValue.Parse(value), out v)) return "";

            // Only R, L and C get past the check above, so the last branch is C; index i of this
            // array is entry i of DB[key].
            double[] values = key == "R" ? DBR : key == "L" ? DBL : DBC;
            string text = FriendlyValue.Unparse(v, designator);
            int i = Array.FindIndex(values, a => FriendlyValue.Unparse(a, designator) == text);
            return i < 0 ? "" : DB[key][i].Expression;
        }

        static ComponentsDB()
        {
            if (DB.Count > 0) return;

            double[] decades = new double[] { 1, 10, 100 };
            string[] STR_E12 = "10,12,15,18,22,27,33,39,47,56,68,82".Split(',');
            // The twelve E12 steps; dividing by 10 gives 1.0 to 8.2, e.g. "47" becomes 4.7.
            double[] E12 = STR_E12.Select(a => double.Parse(a) / 10).ToArray();
            // Join with a constant key is a cross product: each E12 step times 1, 10 and 100, over
            // 10, e.g. 4.7 gives 0.47, 4.7 and 47, so 36 values from 0.1 to 82.
            double[] values = E12
                                .Join(decades
                                    , v => 1
                                    , m => 1
                                    , (v, m) => v * m / 10
                                    ).ToArray();




            var singles = values
                            .Select(a => new ComponentExpression()
                            {
                                Value = a,
                                Expression = $"{a:0.##}",
                                Cost = a,
                                Count = 1
                            });



            // Every ordered pair, a value with itself included, so 36 × 36 = 1296 entries; e.g.
            // 10|10 has value 5 and cost 20.
            var parallelPairs = values
                            .Join(values
                            , a => 1
                            , b => 1
                            , (a, b) => new ComponentExpression() { Value = a * b / (a + b), Expression = $"{a:0.##}" + "|" + $"{b:0.##}", Cost = a + b, Count = 2 }
                            );

            var seriesPairs = values
                            .Join(values
                            , a => 1
                            , b => 1
                            , (a, b) => new ComponentExpression() { Value = a + b, Expression = $"{a:0.##}" + "+" + $"{b:0.##}", Cost = a + b, Count = 2 }
                            );
            var capacitorPairs = values
                            .Join(values
                            , a => 1
                            , b => 1
                            , (a, b) => new ComponentExpression() { Value = a + b, Expression = $"{a:0.##}" + "|" + $"{b:0.##}", Cost = a + b, Count = 2 }
                            );





            // Union keeps all entries, as ComponentExpression is compared by reference; DistinctBy
            // then keeps the first entry per two-decimal value, so a single wins over a pair and a
            // series pair over a parallel one. For example 10+12 gives 22 and is dropped because
            // the single 22 came first.
            DB.Add("R", new List<ComponentExpression>(singles.Union(seriesPairs).Union(parallelPairs).DistinctBy(a => $"{a.Value:0.##}")));
            DB.Add("L", new List<ComponentExpression>(singles));
            DB.Add("C", new List<ComponentExpression>(singles.Union(capacitorPairs).DistinctBy(a => $"{a.Value:0.##}")));
            

            DBR = DB["R"].Select(a => a.Value).ToArray();
            // Same values scaled: 47 becomes 0.047 here and 0.000047 in DBC.
            DBL = DB["L"].Select(a => a.Value / 1000).ToArray();
            DBC = DB["C"].Select(a => a.Value / 1000000).ToArray();
            DBR_L = DBR.Length;
            DBL_L = DBL.Length;
            DBC_L = DBC.Length;

            isInitialized = true;
        }
    }
}
