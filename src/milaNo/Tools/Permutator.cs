using System.Collections.Generic;
using System.Linq;

namespace milaNo.Tools
{
    public static class Permutator
    {
        /// <summary>
        /// Every ordering of 0..n-1, n! arrays; each is a new array.
        /// </summary>
        public static IEnumerable<int[]> Permute(int n)
        {
            if (n == 0)
            {
                yield return new int[0];
                yield break;
            }
            // Each ordering of 0..n-2 gets n-1 inserted at every place.
            foreach (int[] p in Permute(n - 1))
                for (int i = 0; i <= p.Length; i++)
                {
                    List<int> r = p.ToList();
                    r.Insert(i, n - 1);
                    yield return r.ToArray();
                }
        }

        /// <summary>
        /// Every int[n] with entries 0..max, (max+1)^n arrays; e.g. n = 2, max = 3 gives 16.
        /// </summary>
        public static IEnumerable<int[]> PermuteAll(int n, int max)
        {
            if (n == 0)
            {
                yield return new int[0];
                yield break;
            }
            foreach (int[] p in PermuteAll(n - 1, max))
                for (int v = 0; v <= max; v++)
                    yield return p.Concat(new[] { v }).ToArray();
        }
    }
}
