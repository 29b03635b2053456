/*
 * Searches for component values that make a circuit's simulated magnitude response match a target.
 * OptimizeMT converts the target to dB and runs one Optimizer per solver in parallel, each thread
 * with its own solver and Random. Fine does a shrinking random local search and keeps the
 * lowest-error result, Learn records every random trial into DATA, and FromData, which also runs
 * after Learn, picks the stored sample nearest the target. The winning values are written into
 * solver[0], which is returned, and errors are sums of absolute dB differences from SAD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace milaNo.SPICE
{
    public class Solution
    {
        public Complex[] Response { get; set; }
        public double[] Elements { get; set; }
        public double Rank { get; set; }

    }
    public class Optimizer
    {
        public Complex[] Reference;
        public int[] Freq;
        int SequenceLength;

        /// <summary>
        /// Mean absolute magnitude difference over the points of Reference.
        /// </summary>
        public double CompareResults(Complex[] Reference, Complex[] Compare)
        {
            double result = 0;
            // Compare must have at least as many points as Reference; an empty Reference gives 0 /
            // 0, which is NaN.
            SequenceLength = Reference.Length;
            for (int i = 0; i < SequenceLength; i++)
            {
                result += Math.Abs(Reference[i].Magnitude - Compare[i].Magnitude);
            }

            return result / SequenceLength;
        }
        /// <summary>
        /// L1 is the number of rounds and L2 the trials per round; StartPercent is the first span
        /// as a fraction of each element's range, multiplied by DeratePercent after every round.
        /// </summary>
        public class OptimizeParams
        {
            public int Threads = 4;
            public int L1 = 1;
            public int L2 = 100000;
            public int F_Start = 20;
            public int F_Stop = 20000;
            public int F_Points = 100;
            public bool ML = true;
            public double StartPercent = 1;
            public double DeratePercent = 0.90f;
        }

        public enum OptimizeType
        {
            Learn, Fine, Coarse, FromData
        }
           



        /// <summary>
        /// Points where the reference magnitude is at most 0.0001 add nothing but still count in
        /// the divisor. Example: reference 2 and compare 1.5 add 0.25.
        /// </summary>
        public double CompareResultsRelative(Complex[] Reference, Complex[] Compare)
        {
            double result = 0;
            for (int i = 0; i < Reference.Length; i++)
            {
                if (Reference[i].Magnitude > 0.0001)
                    result += Math.Abs((Reference[i].Magnitude - Compare[i].Magnitude) / Reference[i].Magnitude);
            }

            return result / Reference.Length;
        }

        /// <summary>
        /// Adds differences in decades: magnitudes 10 and 1 add 1.
        /// </summary>
        public double CompareResultsLog(Complex[] Reference, Complex[] Compare)
        {
            double result = 0;
            for (int i = 0; i < Reference.Length; i++)
            {
                if (Reference[i].Magnitude > 0.0001)
                    result += Math.Abs(Math.Log10(Reference[i].Magnitude) - Math.Log10(Compare[i].Magnitude));
            }

            return result / Reference.Length;
        }


        /// <summary>
        /// Each entry of solver is mutated by its own thread, so the entries must be distinct
        /// instances, and they must list their elements in the same order because the winning
        /// values are copied by index into solver[0].
        /// </summary>
        public Calculator.Solver OptimizeMT(string solveFor, double[] Freq, Complex[] Target, Calculator.Solver[] solver, OptimizeType optimizeType, RandomizeType rType, List<LearnData> DATA, Func<int, int> ReportProgress)
        {
            var threadsCount = solver.Length;

            // Target in dB, 20 log10 |H|, e.g. magnitude 0.1 gives -20, matching the dB responses
            // that Optimize computes.
            var reference = Target.Select(a => 20 * Math.Log10(a.Magnitude)).ToArray();

            var optimizer = new Optimizer[threadsCount];

            if (optimizeType == OptimizeType.Fine)
            {
                var results = new List<LearnData>[threadsCount];
                // One Random per thread, as Random is not safe for concurrent use; the Guid hash
                // makes seeds differ between runs.
                var rng = Enumerable.Range(0, threadsCount).Select(a => new Random((int)(1000000000 * Math.Pow(Math.E, a + 3)) ^ Guid.NewGuid().GetHashCode())).ToArray();
                Parallel.For(0, threadsCount, t =>
                {


                    optimizer[t] = new Optimizer();
                    // 10 rounds of 10 trials, the span starting at 0.2 of each range and shrinking
                    // to 0.16, 0.128 and so on.
                    results[t] = optimizer[t].Optimize
                        (
                            solveFor,
                            Freq,
                            reference,
                            solver[t],
                            OptimizeType.Fine,
                            new OptimizeParams() { L1 = 10, L2 = 10, DeratePercent = 0.8f, StartPercent = 0.2f },
                            rType,
                            rng[t]
                        );


                });
                // Each Fine result holds one entry whose Response[0] is its SAD, so the lowest
                // error across threads wins.
                var best = results.Select(a => a.First()).OrderBy(a => a.Response[0]).First();

                for (int i = 0; i < solver[0].Elements.Count(); i++) solver[0].Elements[i]._value = best.Components[i];
            }

            if (optimizeType == OptimizeType.Learn)
            {
                

                var rng = Enumerable.Range(0, threadsCount).Select(a => new Random((int)(1000000000 * Math.Pow(Math.E, a + 3)) ^ Guid.NewGuid().GetHashCode())).ToArray();

                var results = new List<LearnData>[threadsCount];
                var done = 0;
                Parallel.For(0, threadsCount, t =>
                {


                    optimizer[t] = new Optimizer();
                    // One round of 1000 trials with a span that never shrinks, each trial kept as
                    // a sample.
                    results[t] = optimizer[t].Optimize
                        (
                            solveFor,
                            Freq,
                            reference,
                            solver[t],
                            OptimizeType.Learn,
                            new OptimizeParams() { L1 = 1, L2 = 1000, DeratePercent = 1 },
                            rType,
                            rng[t]
                        );

                    // The count is incremented and read under the lock, so each thread reports
                    // its own value; the progress report itself is made outside the lock.
                    int reached;
                    lock (this) reached = ++done;
                    // Example: with four threads the third to finish reports 75.
                    if (ReportProgress != null) ReportProgress(reached * 100 / threadsCount);

                });

                // Merged after Parallel.For so DATA is never written by two threads; entries
                // already in DATA stay and the new ones are appended.
                foreach (var i in results) DATA.AddRange(i);
            }

            // Learn falls through to this search, so a Learn run ends by picking the stored sample
            // closest to the target.
            if (optimizeType == OptimizeType.FromData || optimizeType == OptimizeType.Learn)
            {
                // Integer division: the last thread also takes the up to threadsCount - 1
                // trailing entries. Fewer entries than threads leaves the other slices empty.
                var threadLength = DATA.Count() / threadsCount;
                var results = new Tuple<double, LearnData>[threadsCount];
                Parallel.For(0, threadsCount, t =>
                {


                    optimizer[t] = new Optimizer();
                    // Example: 10 entries and 4 threads give threadLength 2 and slices starting at
                    // 0, 2, 4 and 6, the last of length 4.
                    results[t] = optimizer[t].OptimizeFromData(Freq, reference, t * threadLength, t == threadsCount - 1 ? DATA.Count() - t * threadLength : threadLength, DATA);


                });
                // Empty slices score positive infinity, so they never win while any slice has a
                // finite score.
                var best = results.OrderBy(a => a.Item1).First().Item2;

                for (int i = 0; i < solver[0].Elements.Count(); i++) solver[0].Elements[i]._value = best.Components[i];
            }



            // For Coarse none of the branches above runs and solver[0] comes back unchanged.
            return solver[0];
        }

        /// <summary>
        /// Sum, not mean, of absolute differences at points where a is above -30 dB; quieter target
        /// points are ignored. Example: a = [-10, -40], b = [-12, 0] gives 2.
        /// </summary>
        double SAD(double[] a, double[] b)
        {
            var ret = 0.0;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > -30) ret += Math.Abs(a[i] - b[i]);
            }

            return ret;
        }

        public Tuple<double, LearnData> OptimizeFromData(
            double[] Freq, double[] Reference, int dataOffset, int dataLength,  List<LearnData> DataSource)
        {
            var best = double.PositiveInfinity;
            int _bestId = -1;
            for (var i = 0; i < dataLength; i ++)
            {
                // Strict < keeps the earliest of equal scores.
                var comparison = SAD(Reference, DataSource[i + dataOffset].Response);
                if (comparison < best)
                {
                    best = comparison;
                    _bestId = i + dataOffset;
                }
            }

           



            // An empty slice, or one with no finite comparison, ranks last with no data.
            return new Tuple<double, LearnData>(best, _bestId < 0 ? new LearnData() : DataSource[_bestId]);
            

            
        }

        /// <summary>
        /// Learn samples hold the dB response and the values of every element; Fine's result
        /// instead holds its SAD as the only entry of Response.
        /// </summary>
        public struct LearnData
        {
            public double[] Response;
            public double[] Components;
        }

        public List<LearnData> Optimize(string solveFor, double[] Freq, double[] Reference, Calculator.Solver solver, OptimizeType optimizeType, OptimizeParams settings, RandomizeType randomType, Random RNG)
        {
            var rnd = Randomizer.Get(randomType);

            var ret = new List<LearnData>();

            var minBounds = solver.Elements.Select(el => el.MinValue).ToArray();
            var maxBounds = solver.Elements.Select(el => el.MaxValue).ToArray();

            // Each randomised value becomes the new base, so within a round values take a random
            // walk from trial to trial rather than spreading around the round's start.
            var baseValues = solver.Elements.Select(el => el._value).ToArray();

            // First designator letter, which RandomizeComponentValues uses to choose the R, L or C
            // table.
            var elementType = solver.Elements.Select(a => a.Designator[0]).ToArray();

            var threadRNGs = baseValues.Select((a, i) => new Random(RNG.Next() ^ (int)(10000000 * Math.Pow(Math.PI, 1 + i)) ^ Guid.NewGuid().GetHashCode())).ToArray();


            // The element whose response is read; First throws if no designator equals solveFor,
            // and this element is never randomised.
            var outputElem = solver.Elements.Where(a => a.Designator == solveFor).First();

            var globalPercent = settings.StartPercent;

            double bestSAD = 10000000;
            double currentSAD = 10000000;
            LearnData bestMember = new LearnData();

            for (int i1 = 0; i1 < settings.L1; i1++)
            {
                for (int i2 = 0; i2 < settings.L2; i2++)
                {
                    for (int i = 0; i < solver.Elements.Length; i++)
                    {
                        if (solver.Elements[i].Designator != solveFor)
                        {
                            // In Fine, trial 0 of each round changes nothing: in round 0 it scores
                            // the solver's starting values, and in later rounds it restores the
                            // best values so far.
                            if (i2 == 0 && optimizeType == OptimizeType.Fine)
                            {
                                if (i1 != 0)
                                    if (bestMember.Components != null)
                                    {
                                        solver.Elements[i]._value = bestMember.Components[i];
                                        baseValues[i] = bestMember.Components[i];
                                    }
                            }
                            else
                            {
                                var rndValue =
                                    rnd.Randomize(
                                        elementType[i],
                                        minBounds[i], maxBounds[i],
                                        baseValues[i],
                                        globalPercent, threadRNGs[i]);

                                solver.Elements[i]._value = rndValue;
                                baseValues[i] = rndValue;
                                
                            }
                            solver.Elements[i].Evaluate();
                        }
                    }
                    // Run once per trial, after every element has its new value.
                    solver.PrepareSolver();
                    solver.RebuildStaticMatrix();

                    // Response at outputElem over Freq, in dB like Reference.
                    var freqResult = solver.SolveFor(outputElem, Freq).Select(a => 20 * Math.Log10(a.Magnitude)).ToArray();



                    // Learn keeps every trial and never compares it with Reference.
                    if (optimizeType == OptimizeType.Learn)
                    {

                        ret.Add(new LearnData()
                        {
                            Components = solver.Elements.Select(a => a._value).ToArray(),
                            Response = freqResult

                        });



                    }

                    if (optimizeType != OptimizeType.Learn)
                    {
                        currentSAD = SAD(Reference, freqResult);

                        // Strict <, so a later trial with equal error does not replace the best;
                        // bestSAD starts at 10000000, and no trial scoring that or more is kept.
                        if (currentSAD < bestSAD)
                        {

                            bestSAD = currentSAD;

                            bestMember = new LearnData()
                            {
                                Components = solver.Elements.Select(a => a._value).ToArray(),
                                Response = new double[] { currentSAD }

                            };
                        }
                    }
                }

                globalPercent *= settings.DeratePercent;
                if (optimizeType != OptimizeType.Learn)
                    baseValues = bestMember.Components.ToArray();
            }

            if (optimizeType != OptimizeType.Learn)
            {
                ret.Add(bestMember);
            }

            return ret;
        }

    }
}
