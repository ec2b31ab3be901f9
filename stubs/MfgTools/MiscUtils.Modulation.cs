// Stand-in for the Agilent.Apa.MfgTools manufacturing utility library: resolution, frequency-indexed cal array look-up,
// the target of the offset-minimising search.
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        /// <summary>The value rounded to a multiple of the resolution (unchanged for a resolution of 0).</summary>
        public static double applyResolution(double value, double resolution) =>
            resolution > 0 ? Math.Round(value / resolution) * resolution : value;

        /// <summary>
        /// The element of a frequency-indexed cal array for an index value: the array's values at the index array's
        /// points (ascending; the first maxElements at most), interpolated linearly between them when interpolate is true
        /// (else the value at the last point not above the index), held at the ends.
        /// </summary>
        public static double getCalArrayElementUsingIndex(int index, List<double> array, List<double> indexArray, int maxElements, bool interpolate)
        {
            int n = Math.Min(Math.Min(array.Count, indexArray.Count), maxElements);
            if (n == 0) return 0;
            if (index <= indexArray[0]) return array[0];
            for (int i = 1; i < n; i++)
            {
                if (index < indexArray[i])
                    return interpolate ? linearInterpolate(index, indexArray[i - 1], array[i - 1], indexArray[i], array[i]) : array[i - 1];
            }
            return array[n - 1];
        }
    }

    public partial class MinimizeOffsetIteration
    {
        /// <summary>The measurement the search drives to (0 unless set).</summary>
        public double DesiredMeas { get; set; }
    }
}
