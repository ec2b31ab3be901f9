// Stand-in for the Agilent.Apa.MfgTools MXG utility library: the array set-up forms without a fill value (zero).
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    public static partial class MxgUtilities
    {
        public static void initArray(double[] array, int count) => initArray(array, count, 0.0);

        public static void initList(List<double> list, int count) => initList(list, count, 0.0);
    }
}
