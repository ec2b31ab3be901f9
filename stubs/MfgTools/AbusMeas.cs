// Stand-in for the CalTest Common ABUS measurement helper: reads a DUT's analog bus (ABUS) node through its ADC.
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>
    /// One ABUS node of the DUT: each <see cref="MakeMeas"/> waits the given delay (ms), then reads the node through the
    /// DUT's ABUS ADC (numSamples samples, numAverages readings averaged) and keeps the value in <see cref="MeasValue"/>.
    /// </summary>
    public partial class AbusMeas : Meas
    {
        protected readonly ISourceAdjustment mDut;

        public AbusMeas(ISourceAdjustment dut, string abusName, double measValue = 0, int delay = 0, int numAverages = 1, int numSamples = 1024)
        {
            mDut = dut;
            MeasName = abusName;
            MeasValue = measValue;
            Delay_ms = delay;
            NumAverages = numAverages;
            NumSamples = numSamples;
        }

        public int Delay_ms { get; set; }
        public int NumAverages { get; set; }
        public int NumSamples { get; set; }

        /// <summary>Reads the node (V) and keeps the value.</summary>
        public override double MakeMeas()
        {
            MiscUtils.sleep(Delay_ms);
            MeasValue = mDut.ReadAbus(MeasName, NumSamples, Delay_ms, NumAverages < 1 ? 1 : NumAverages);
            return MeasValue;
        }

        public override string ToString() => MeasName + " = " + MeasValue.ToString("G6") + " V";
    }
}
