namespace XCalc
{
    /// <summary>
    /// The program's physical constants. They live in namespace XCalc so that files which also
    /// import MathNet.Numerics (Baffle, IntegrationControl) find these before its own Constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Speed of sound in m/s, the value milaNo.Tools uses for its offsets.
        /// </summary>
        public const double SoundSpeed = milaNo.Tools.ResponseIO.SoundSpeed;
    }
}
