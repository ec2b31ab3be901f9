// Stand-in for the Agilent.Apa.MfgTools manufacturing utility library: whole-number clip and the look-up of a cal
// array element by its index value.
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        /// <summary>The whole number limited to [lower, upper].</summary>
        public static int clip(int value, int lower, int upper) => Math.Max(lower, Math.Min(upper, value));

        /// <summary>
        /// The element of a cal array at an index value (e.g. a frequency), the index array ascending over its first
        /// numElements entries (all when numElements is 0): interpolated linearly between neighbours, or the element at the last index not above the
        /// value when interpolate is false; outside the index range the end element holds.
        /// </summary>
        public static double getCalArrayElementUsingIndex(double indexValue, List<double> array, List<double> indexArray, int numElements, bool interpolate)
        {
            int n = Math.Min(array.Count, indexArray.Count);
            if (numElements > 0) n = Math.Min(n, numElements);
            if (n == 0) return 0;
            if (indexValue <= indexArray[0]) return array[0];
            if (indexValue >= indexArray[n - 1]) return array[n - 1];
            int j = 1;
            while (indexArray[j] < indexValue) j++;
            if (indexArray[j] == indexValue) return array[j];
            return interpolate ? linearInterpolate(indexValue, indexArray[j - 1], array[j - 1], indexArray[j], array[j]) : array[j - 1];
        }
    }
}
