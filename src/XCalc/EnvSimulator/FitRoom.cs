/*
 * Random search for a room whose modelled curve comes closest to a measured one. Fit wraps the
 * room in a Randomizable that draws 1000 candidates near it. Each candidate is scored by the sum
 * of absolute differences between its model curve and the reference, and the lowest score wins.
 */
using MathNet.Numerics;
using milaNo.Tools.Filters;
using System;
using System.Numerics;

namespace XCalc.EnvSimulator
{
    class FitRoom
    {
        /// <summary>
        /// Returns the best of the randomized rooms; room itself is not changed.
        /// </summary>
        public Room Fit(Room room, double[] curve, double[] F)
        {

            return new Randomizable<Room>()
            {
                Data = room,
                F = F,
                Reference = curve,

                // A room around the given one, its positions and size moved by up to 10 %.
                Randomize = (Room r) =>
                {
                    // Walls are rebuilt because speaker, microphone and size all changed.
                    Room next = new Room() { Speaker = Room.Rand3D(0, r.Speaker), Microphone = Room.Rand3D(0, r.Microphone), Size = Room.Rand3D(0, r.Size) };
                    next.buildWalls();
                    return next;
                },

                Model = (Room model) =>
                {
                    return new double[33];
                }
            }.Process(1000);
        }
    }


    /// <summary>
    /// Base class for evolutionary algorithms
    /// </summary>
    class Randomizable<T>
    {
        /// <summary>
        /// Keeps the best candidate so far. It stays at its default if no step beats the starting
        /// score, for example when steps is 0.
        /// </summary>
        public T Solution;
        public T Data;
        public Func<T, double[]> Model;
        public Func<T, T> Randomize;
        public double[] Reference;
        public double[] F;

        public double Compare(double[] a, double[] b)
        {
            // The sum of absolute differences. Lower is better.
            return MathNet.Numerics.Distance.SAD(a, b);
        }
        public T Process(int steps)
        {
            // Starting score of 1e10. A candidate must score below it to be kept.
            double bestScore = 10000000000;
            for (int k = 0; k < steps; k++)
            {

                // Every candidate is drawn around the same Data, not around the best so far, so
                // the search does not drift.
                T data = Randomize(Data);

                double[] curve = Model(data);
                var score = Compare(curve, Reference);
                if (score < bestScore)
                {
                    bestScore = score;
                    Solution = data;
                }
            }
            return Solution;
        }
    }
}
