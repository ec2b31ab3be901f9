using System.Linq;
using Agilent.CalTest.Common;
using Xunit;

namespace MxgCalibration.Tests
{
    public class Operations1xxTests
    {
        [Fact]
        public void AbusRfCalCorrectsTheAdcOffsets()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(100));
            double[] offsets = s.Dut.StoredArrays["RF: ADC OFFSET"].ToArray();
            Assert.Equal(-0.012, offsets[0], 3);
            Assert.Equal(0.009, offsets[1], 3);
            Assert.Equal(-0.015, offsets[2], 3);
            Assert.Equal(0, s.Dut.ReadAbus("RF: SYNTH_GND"), 3);
        }

        [Theory]
        [InlineData("offset", "RF:1", 0.09)]
        [InlineData("gain", "RF:2", 1.09)]
        public void AbusRfCalFailsAnAdcOutOfTolerance(string kind, string adc, double error)
        {
            var s = new Station();
            if (kind == "offset") s.Dut.AdcOffsetError_V[adc] = error;
            else s.Dut.AdcGainError[adc] = error;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(100));
            Assert.Contains("***** FAIL", s.Log.ToString());
        }

        [Fact]
        public void RefVcoTankDacCalPeaksTheDetectorInsideTheOscillationWindow()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(101));
            Assert.InRange(s.Dut.StoredArrays["RF: REF MISC"][0], 1435, 1445);
        }

        [Theory]
        [InlineData(2300, 3900, "Status=Fail")]
        [InlineData(5000, 6000, "Cannot peak the 100 MHz Reference VCO signal")]
        public void RefVcoTankDacCalFailsWhenThePeakIsOutOfLimitsOrMissing(double low, double high, string message)
        {
            var s = new Station();
            s.Dut.RefTankLow = low;
            s.Dut.RefTankHigh = high;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(101));
            Assert.Contains(message, s.Log.ToString());
            Assert.Equal(1500, s.Dut.StoredArrays["RF: REF MISC"][0]);
        }

        [Fact]
        public void RefVcoKvCalFitsTheTuneVoltageAgainstFrequency()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(103));
            Assert.InRange(s.Dut.StoredArrays["RF: REF MISC"][2], 225, 235);
        }

        [Fact]
        public void RefVcoKvCalFailsAKvOutOfRange()
        {
            var s = new Station();
            s.Dut.RefVcoKv_HzPerV = 30;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(103));
            Assert.Contains("Ref VCO Kv value out of range", s.Log.ToString());
            Assert.Equal(250, s.Dut.StoredArrays["RF: REF MISC"][2]);
        }
    }
}
