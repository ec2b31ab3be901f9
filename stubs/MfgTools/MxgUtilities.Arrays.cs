// Stand-in for the Agilent.Apa.MfgTools MXG utility library: array helpers, table interpolation, the DUT's error queue
// and synthesizer helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    public static partial class MxgUtilities
    {
        /// <summary>Fills the list with count copies of the value (added past its end, replaced within it).</summary>
        public static void initArray(List<double> array, int count, double value)
        {
            for (int i = 0; i < count; i++)
            {
                if (i < array.Count) array[i] = value;
                else array.Add(value);
            }
        }

        public static void initArray(List<double> array, int count) => initArray(array, count, 0.0);

        public static void initArray(double[] array, int count, double value)
        {
            for (int i = 0; i < count && i < array.Length; i++) array[i] = value;
        }

        /// <summary>Makes the list hold exactly count copies of the value.</summary>
        public static void initList(List<double> list, int count, double value)
        {
            list.Clear();
            for (int i = 0; i < count; i++) list.Add(value);
        }

        /// <summary>
        /// Linear interpolation of y at x over the first count points of a table (xs rising); beyond the ends the
        /// end values hold.
        /// </summary>
        public static double interpolateArray(double x, List<double> xs, List<double> ys, int count)
        {
            count = Math.Min(count, Math.Min(xs.Count, ys.Count));
            if (count <= 0) return 0;
            if (x <= xs[0]) return ys[0];
            if (x >= xs[count - 1]) return ys[count - 1];
            for (int i = 1; i < count; i++)
            {
                if (x <= xs[i])
                {
                    double dx = xs[i] - xs[i - 1];
                    if (dx == 0) return ys[i];
                    return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / dx;
                }
            }
            return ys[count - 1];
        }

        /// <summary>Reads the DUT's error queue to its end, logging each error; true when there were errors.</summary>
        public static bool checkInstErrors(IMxgAdjustment dut)
        {
            bool found = false;
            for (int i = 0; i < 100; i++)
            {
                dut.WriteDevice("SYST:ERR?");
                string e = dut.ReadDevice();
                if (e.StartsWith("+0") || e.StartsWith("0,") || e.Length == 0) break;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORS, "Instrument error: " + e);
                found = true;
            }
            if (!found) LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "No Instrument Errors Found.");
            return found;
        }

        /// <summary>Tunes the DUT's synthesizer to a frequency in Hz.</summary>
        public static void setSynthFreq(IMxgAdjustment dut, double frequency_Hz, bool firstInSegment)
        {
            dut.Frequency_MHz = frequency_Hz / 1e6;
        }

        /// <summary>The DUT's highest frequency in Hz.</summary>
        public static double getMaxFreq(IMxgAdjustment dut) => dut.MaxFrequency_MHz * 1e6;
    }
}
