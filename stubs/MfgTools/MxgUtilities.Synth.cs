// Stand-in for the Agilent.Apa.MfgTools MXG utilities: synthesizer lock indicators and synthesizer cal defaults.
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    /// <summary>The two unlock indicators of a synthesizer loop read as a number: which way the loop is off, or locked.</summary>
    public enum OffsetIndicatorEnum { UNLOCKED = 0, SAME = 1, OPPOSITE = 2, LOCKED = 3 }

    public static partial class MxgUtilities
    {
        /// <summary>Indicator value of a locked loop (both unlock indicators clear).</summary>
        public const int LOCKED = 3;

        /// <summary>The factory synthesizer bandcross frequencies (kHz), one per band edge.</summary>
        public static readonly double[] CalDefaults_SynthBandcrossFreq =
            { 62.5e3, 125e3, 187.5e3, 250e3, 375e3, 500e3, 750e3, 1000e3, 1500e3, 2000e3, 2250e3, 2500e3, 3700e3 };

        /// <summary>The offset loop's indicators: 1 or 2 while it is tuned below or above its target, 3 when locked.</summary>
        public static int GetOffsetIndicatorValue(ISourceAdjustment dut) => (int)dut.ReadLatch("RF: SYNTH_OFFSET_UNLOCK_IND");

        /// <summary>The sum loop's indicators: 1 or 2 while it is tuned below or above its target, 3 when locked.</summary>
        public static int GetSumIndicatorValue(ISourceAdjustment dut) => (int)dut.ReadLatch("RF: SYNTH_SUM_UNLOCK_IND");

        /// <summary>The fractional-N loop's lock indicator: 0 while unlocked.</summary>
        public static int GetFracnIndicatorValue(ISourceAdjustment dut) => (int)dut.ReadLatch("RF: SYNTH_FRACN_UNLOCK_IND");

        public static string IndicatorToString(int indicator)
        {
            switch (indicator)
            {
                case 0: return "UNLOCKED";
                case 1: return "LOW";
                case 2: return "HIGH";
                case 3: return "LOCKED";
                default: return indicator.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Logs the lock indicators of the synthesizer loops.</summary>
        public static void ReportSynthLockState(ISourceAdjustment dut)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format(CultureInfo.InvariantCulture,
                "Synth lock state: offset={0} sum={1} fracn={2}",
                IndicatorToString(GetOffsetIndicatorValue(dut)), IndicatorToString(GetSumIndicatorValue(dut)),
                GetFracnIndicatorValue(dut)));
        }
    }
}
