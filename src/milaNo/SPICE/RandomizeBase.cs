/*
 * Randomizer.Get picks a strategy that chooses a component's next value from its bounds, its
 * current value, a span fraction and a Random; Optimize calls it once per element per trial.
 */
using System;

namespace milaNo.SPICE
{
    public static class Randomizer
    {
        public static ComponentRandomizer Get(RandomizeType rtype)
        {
            switch (rtype)
            {
                case RandomizeType.Percent:
                    return new RandomizePercent();
                case RandomizeType.PercentLog:
                    return new RandomizePercent();
                case RandomizeType.RealValues:
                    return new RandomizeComponentValues();
                default:
                    return null;
            }
        }
    }

    public abstract class ComponentRandomizer
    {
        public abstract double Randomize(char Designator, double MinValue, double MaxValue, double BaseValue, double RangePercent, Random RNG);
    }

    public class RandomizePercent_Log : ComponentRandomizer
    {
        public override double Randomize(
            char Designator,
            double MinValue, double MaxValue, double BaseValue,
            double RangePercent, Random RNG)
        {
            // Equal non-zero bounds fix the value. Otherwise the span is taken in decades: min 10,
            // max 1000, base 0 and RangePercent 0.5 centre on 2 and add up to ±0.5, giving 10^1.5
            // to just under 10^2.5.
            if (MinValue == MaxValue && MinValue != 0) return MinValue;

            var _BaseValue = Math.Log10(BaseValue);
            var _MinValue = Math.Log10(MinValue);
            var _MaxValue = Math.Log10(MaxValue);
            var cv = BaseValue == 0 ? _MinValue + (_MaxValue - _MinValue) / 2 : _BaseValue;
            var rt = (_MaxValue - _MinValue) * RangePercent * (RNG.NextDouble() - 0.5);

            var ret = cv + rt;


            if (ret < _MinValue) ret = _MinValue;
            if (ret > _MaxValue) ret = _MaxValue;
            return Math.Pow(10, ret);

        }
    }

    public class RandomizePercent : ComponentRandomizer
    {
        public override double Randomize(
            char Designator,
            double MinValue, double MaxValue, double BaseValue,
            double RangePercent, Random RNG)
        {
            // A zero base starts at mid-range; the offset is uniform in ±half of range ×
            // RangePercent, then clamped. Example: min 0, max 100, base 90 and 0.4 give 70 to 110,
            // clamped to 100.
            if (MinValue == MaxValue && MinValue != 0) return MinValue;

            var cv = BaseValue == 0 ? MinValue + (MaxValue - MinValue) / 2 : BaseValue;
            var rt = (MaxValue - MinValue) * RangePercent * (RNG.NextDouble() - 0.5);

            var ret = cv + rt;

            if (ret < MinValue) ret = MinValue;
            if (ret > MaxValue) ret = MaxValue;

            return ret;
        }
    }

    public class RandomizeComponentValues : ComponentRandomizer
    {
        public override double Randomize(
            char Designator,
            double MinValue, double MaxValue, double BaseValue,
            double RangePercent, Random RNG)
        {
            // Bounds, base and span are ignored: any DB value for the letter may come back, and
            // other letters give 0.
            return ComponentsDB.Randomize(RNG, Designator);
        }
    }




}
