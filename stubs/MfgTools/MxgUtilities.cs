// Stand-in for the Agilent.Apa.MfgTools MXG utility library: helpers that act on the MXG they are given (path, attenuator,
// cal array names, I/Q DC bias set-up, array dumps).
using System.Collections.Generic;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    public static partial class MxgUtilities
    {
        /// <summary>True for the RF (3/6 GHz) models, whose RF path the "RF:" arrays describe.</summary>
        public static bool isRf(IMxgAdjustment dut) => !dut.IsuWave;

        /// <summary>True for the microwave models ("MW:" arrays).</summary>
        public static bool isMw(IMxgAdjustment dut) => dut.IsuWave;

        private static string Prefix(IMxgAdjustment dut) => dut.IsuWave ? "MW: " : "RF: ";

        /// <summary>The correction array of an attenuator step (step n is 5n dB), e.g. "RF: ATTEN 10DB".</summary>
        public static string getAttenArrayName(IMxgAdjustment dut, int step) =>
            Prefix(dut) + "ATTEN " + (5 * step).ToString(CultureInfo.InvariantCulture) + "DB";

        /// <summary>The correction array of an attenuator step in the op-amp band (the RF section's, on all models), e.g. "RF: OPAMP ATTEN 10DB".</summary>
        public static string getOpAmpAttenArrayName(IMxgAdjustment dut, int step) =>
            "RF: OPAMP ATTEN " + (5 * step).ToString(CultureInfo.InvariantCulture) + "DB";

        /// <summary>Sets the attenuator: -1 is the bypass, otherwise the attenuation in dB.</summary>
        public static void attenControl(IMxgAdjustment dut, double atten_dB) => dut.SetAtten(atten_dB);

        /// <summary>
        /// Sets the attenuator's temperature-compensation DAC for a frequency index and attenuation from the
        /// "ATTEN TC DAC" cal array (one element per frequency index; none: mid-scale); returns the value set.
        /// </summary>
        public static double SetTCDac(IMxgAdjustment dut, int freqIndex, double atten_dB)
        {
            List<double> tc = dut.GetCalArray(Prefix(dut) + "ATTEN TC DAC");
            double value = atten_dB < 0 ? 0 : (freqIndex >= 0 && freqIndex < tc.Count ? tc[freqIndex] : 2048);
            dut.WriteLatch(Prefix(dut) + "ATTEN_TC_DAC", value);
            return value;
        }

        /// <summary>Digital path set-up for power calibrations: I/Q modulation on with a DC bias (full scale).</summary>
        public static void iqDcBiasSetup(IMxgAdjustment dut, bool on, double dcLevel_pct)
        {
            if (!dut.IsDigital) return;
            dut.WriteDevice("DM:IQAD:STAT " + (on ? "ON" : "OFF"));
            dut.WriteDevice("DM:IQAD:IOFF " + MiscUtils.clip(dcLevel_pct, -100, 100).ToString("R", CultureInfo.InvariantCulture));
            dut.DigModState = on;
            dut.WriteDevice("OUTP:MOD " + (on ? "ON" : "OFF"));
        }

        public static void iqDcBiasCleanup(IMxgAdjustment dut, bool restore)
        {
            if (!dut.IsDigital) return;
            dut.WriteDevice("DM:IQAD:IOFF 0");
            dut.WriteDevice("DM:IQAD:STAT OFF");
            dut.DigModState = false;
        }

        /// <summary>Writes an indexed data array as a two-column table into the log.</summary>
        public static void writeArrayToFile(string indexName, string dataName, List<double> index, List<double> data, bool append)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, indexName + "\t" + dataName);
            for (int i = 0; i < System.Math.Min(index.Count, data.Count); i++)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    index[i].ToString("G9", CultureInfo.InvariantCulture) + "\t" + data[i].ToString("G9", CultureInfo.InvariantCulture));
        }
    }
}
