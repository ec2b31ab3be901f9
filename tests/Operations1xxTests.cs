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
    }
}
