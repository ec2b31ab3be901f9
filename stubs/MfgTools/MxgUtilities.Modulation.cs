// Stand-in for the Agilent.Apa.MfgTools MXG utility library: board serial numbers, the 16-bit full scale.
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    public static partial class MxgUtilities
    {
        /// <summary>The largest 16-bit unsigned value (a full-scale DAC code, the longest ABUS reading).</summary>
        public const int UINT16_MAX = 65535;

        /// <summary>The serial number of one of the DUT's boards ("RF", "BBG", "MW").</summary>
        public static string getBoardSerialNumber(IMxgAdjustment dut, string board)
        {
            dut.WriteDevice("DIAG:INFO:BOARD:SER? " + board);
            return dut.ReadDevice().Trim().Trim('"');
        }
    }
}
