/*
 * Pairs a 3D point with a text label, held in public fields that callers can reassign.
 */
using MathNet.Spatial.Euclidean;
using System.Xml.Serialization;

namespace XCalc.EnvSimulator
{
    public class MicrophonePosition
    {
        public Point3D Position;
        public string Description;

        /// <summary>
        /// Stores both arguments as given, with no checks, so a null description is kept.
        /// </summary>
        public MicrophonePosition(Point3D position, string description)
        {
            Position = position;
            Description = description;
        }
    }
}
