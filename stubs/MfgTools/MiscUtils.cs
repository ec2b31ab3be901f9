// Stand-in for the Agilent.Apa.MfgTools manufacturing utility library: numeric helpers (clip, rounding, interpolation,
// array scaling and re-indexing).
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        /// <summary>Frequency units for values kept in MHz: 1 MHz, 1 GHz.</summary>
        public const double MegaHz = 1;
        public const double GigaHz = 1000;

        /// <summary>The value limited to [lower, upper].</summary>
        public static double clip(double value, double lower, double upper) => Math.Max(lower, Math.Min(upper, value));

        /// <summary>The value rounded to a power of ten: pround(x, -3) rounds to 0.001, pround(x, 0) to a whole number.</summary>
        public static double pround(double value, int powerOfTen)
        {
            double step = Math.Pow(10, powerOfTen);
            return Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
        }

        /// <summary>Keeps a value out of the box (lower, upper): a value inside goes to the nearer edge.</summary>
        public static double BoxOut(double value, double lower, double upper)
        {
            if (value <= lower || value >= upper) return value;
            return value - lower < upper - value ? lower : upper;
        }

        public static bool isEven(double value) => Math.Abs(Math.IEEERemainder(value, 2)) < 1e-9;

        /// <summary>Multiplies every element by the factor, in place.</summary>
        public static void Scale(List<double> array, double factor)
        {
            for (int i = 0; i < array.Count; i++) array[i] *= factor;
        }

        /// <summary>Converts the first count elements of a frequency array from kHz (as the DUT keeps its frequency index
        /// arrays, e.g. "BB: RF FLATNESS BANDS FREQ KHZ") to Hz, in place.</summary>
        public static void convertFreqArrayToHz(List<double> array, int count)
        {
            for (int i = 0; i < Math.Min(count, array.Count); i++) array[i] *= 1e3;
        }

        /// <summary>The y on the line through (x1, y1) and (x2, y2) at x.</summary>
        public static double linearInterpolate(double x, double x1, double y1, double x2, double y2)
        {
            if (x2 == x1) return y1;
            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }

        /// <summary>
        /// The lower end of the interval of an ascending array that holds the value: the index of the last element not
        /// above the value, at most the last but one (so that index + 1 is the interval's upper end; 0 when all are above).
        /// </summary>
        public static int findIndexLowerBound(List<double> array, double value)
        {
            int index = 0;
            for (int i = 0; i < array.Count - 1; i++)
                if (array[i] <= value) index = i;
            return index;
        }

        /// <summary>
        /// A copy of an indexed array in which each element whose index frequency lies in [start, stop] takes the value
        /// interpolated from the calibrated points (frequencies and values) in that range; outside the calibrated points
        /// the nearest point's value holds when holdEnds is true. Other elements keep their old value.
        /// </summary>
        public static void FillArrayWithNewIndex(out List<double> newArray, List<double> oldArray, List<double> index,
            List<double> values, List<double> frequencies, double start, double stop, bool holdEnds)
        {
            newArray = new List<double>(oldArray);
            var fx = new List<double>();
            var fy = new List<double>();
            for (int i = 0; i < Math.Min(values.Count, frequencies.Count); i++)
                if (frequencies[i] >= start && frequencies[i] <= stop)
                {
                    fx.Add(frequencies[i]);
                    fy.Add(values[i]);
                }
            if (fx.Count == 0) return;
            for (int k = 0; k < Math.Min(index.Count, newArray.Count); k++)
            {
                double f = index[k];
                if (f < start || f > stop) continue;
                if (f <= fx[0]) { if (holdEnds || f == fx[0]) newArray[k] = fy[0]; continue; }
                if (f >= fx[fx.Count - 1]) { if (holdEnds || f == fx[fx.Count - 1]) newArray[k] = fy[fy.Count - 1]; continue; }
                int j = 1;
                while (fx[j] < f) j++;
                newArray[k] = linearInterpolate(f, fx[j - 1], fy[j - 1], fx[j], fy[j]);
            }
        }
    }
}
