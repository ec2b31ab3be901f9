// Stand-in for the Agilent.Apa.MfgTools MXG utility library: I/Q helpers acting on the MXG they are given (I/Q circle
// points, baseband generator option, I/Q array dumps).
using System;
using System.Collections.Generic;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    public static partial class MxgUtilities
    {
        public enum BBGenOptionEnum { NotInstalled, Licensed }

        /// <summary>The baseband generator: licensed when one of the baseband options (651-657) is installed.</summary>
        public static BBGenOptionEnum getBBGenOption(IMxgAdjustment dut)
        {
            foreach (string opt in new[] { "651", "652", "653", "654", "655", "656", "657" })
                if (dut.OptionPresent(opt)) return BBGenOptionEnum.Licensed;
            return BBGenOptionEnum.NotInstalled;
        }

        /// <summary>
        /// Sets the I/Q DC level to a point of the I/Q circle of the given radius (1 = full scale): points 0 to 7 lie at
        /// 45 degree steps starting on the +I axis, point 8 (and above) is the centre. Waits the delay to settle.
        /// </summary>
        public static void IqCirclePoint(IMxgAdjustment dut, int point, int delay_ms, double radius)
        {
            double i = 0, q = 0;
            if (point >= 0 && point < 8)
            {
                double a = point * Math.PI / 4;
                i = radius * Math.Round(Math.Cos(a), 12);
                q = radius * Math.Round(Math.Sin(a), 12);
            }
            dut.WriteDevice("DM:IQAD:IOFF " + MiscUtils.clip(100 * i, -100, 100).ToString("R", CultureInfo.InvariantCulture));
            dut.WriteDevice("DM:IQAD:QOFF " + MiscUtils.clip(100 * q, -100, 100).ToString("R", CultureInfo.InvariantCulture));
            MiscUtils.sleep(delay_ms);
        }

        /// <summary>Writes an indexed table of four data arrays (first count rows) into the log under a title.</summary>
        public static void writeArrayToFile(string indexName, string name1, string name2, string name3, string name4,
            List<double> index, List<double> data1, List<double> data2, List<double> data3, List<double> data4, int count, string title)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, title);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Join(",", indexName, name1, name2, name3, name4));
            for (int k = 0; k < count && k < index.Count; k++)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format(CultureInfo.InvariantCulture,
                    "{0,14:g9},{1,11:g7},{2,11:g7},{3,14:g7},{4,11:g7}", index[k], At(data1, k), At(data2, k), At(data3, k), At(data4, k)));
        }

        private static double At(List<double> a, int k) => k < a.Count ? a[k] : double.NaN;
    }
}
