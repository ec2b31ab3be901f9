// Stand-in for the Agilent.Apa.MfgTools manufacturing utility library: calibration array look-up by index value and the
// whole-number clip.
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        /// <summary>The value limited to [lower, upper], for whole numbers.</summary>
        public static int clip(int value, int lower, int upper) => Math.Max(lower, Math.Min(upper, value));

        /// <summary>
        /// The calibration value at an index value (e.g. a frequency): linear interpolation between the two neighbouring
        /// points of the first count elements (count &lt;= 0: all) of an ascending index array. Outside the index range
        /// the end value holds when holdEnds is true, otherwise the end segment is extrapolated.
        /// </summary>
        public static double getCalArrayElementUsingIndex(double x, List<double> values, List<double> index, int count, bool holdEnds)
        {
            int n = Math.Min(values.Count, index.Count);
            if (count > 0) n = Math.Min(n, count);
            if (n == 0) return 0;
            if (n == 1) return values[0];
            if (x <= index[0] && holdEnds) return values[0];
            if (x >= index[n - 1] && holdEnds) return values[n - 1];
            int j = 1;
            while (j < n - 1 && index[j] < x) j++;
            return linearInterpolate(x, index[j - 1], values[j - 1], index[j], values[j]);
        }
    }
}

namespace Agilent.Dalvinor.MfgTools.MfgUtils
{
    /// <summary>The log verbosity levels under the utility library's Dalvinor name (the same library as Agilent.Apa.MfgTools).</summary>
    public static class LogVerbosityEnum
    {
        public const Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum Normal = Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal;
        public const Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum Detail = Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail;
        public const Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum Diagnostic1 = Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic;
    }
}
