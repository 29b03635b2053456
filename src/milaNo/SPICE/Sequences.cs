using System;

namespace milaNo.SPICE
{
    public static class Sequences
    {
        /// <summary>
        /// The optimiser's grid: the same numbers as Optimizer.OptimizeParams' F_Start, F_Stop and F_Points.
        /// </summary>
        public static double[] FreqCalc = Array.ConvertAll(Log(20, 20000, 100), f => (double)f);

        /// <summary>
        /// The finer grid that plots are drawn on.
        /// </summary>
        public static double[] FreqDisplay = Array.ConvertAll(Log(20, 20000, 300), f => (double)f);

        /// <summary>
        /// Returns N+1 log-spaced points including both ends, truncated to int; e.g. 20, 20000, N=3
        /// gives 20, 200, 2000, 20000, though floating-point rounding can make a value one lower.
        /// </summary>
        public static int[] Log(int StartF, int StopF, int N)
        {
            int[] ret = new int[N + 1];

            double logMin = Math.Log10(StartF);
            double step = (Math.Log10(StopF) - logMin) / N;

            for (int i = 0; i <= N; i++)
            {
                double val = logMin + step * i;

                ret[i] = (int)Math.Pow(10, val);
            }




            return ret;

        }
    }
}
