/*
 * These tests drive a simulated Station. Each test builds a fresh Station, may change the Dut's
 * error terms or the bench devices, calls Run with an operation number, and then checks the
 * returned CalTestStatusEnum, the arrays the Dut stored or wrote, and the log text. The expected
 * values are recomputed from the same Dut properties the simulation reads, so the checks stay
 * valid for whatever those properties hold. No state is shared between tests.
 */
using System.Collections.Generic;
using Agilent.CalTest.Common;
using Xunit;

namespace MxgCalibration.Tests
{
    public class Operations13xTests
    {
        [Fact]
        public void AmCalFindsTheOffsetsAndTheGainForFiftyPercentDepth()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(130));
            var pre = s.Dut.StoredArrays["RF: ALC AM MOD OFFSET PRE ALC GAIN"];
            var gain = s.Dut.StoredArrays["RF: ALC AM MOD GAIN"];
            // The pre-ALC offset must equal the negated AmPreError in 32768-count units, within
            // one count. For example, an AmPreError of 0.01 expects about -327.68.
            Assert.InRange(pre[0], -s.Dut.AmPreError * 32768 - 1, -s.Dut.AmPreError * 32768 + 1);
            Assert.InRange(s.Dut.StoredArrays["RF: ALC AM MOD OFFSET POST ALC GAIN"][0], -60, -1);
            // Element 0 is the linear gain, 0.5 × (1 + AmPostError) / AmLinGain, and element 1 is
            // 10 / AmExpGain_dB. Both are compared to three decimal places.
            Assert.Equal(0.5 * (1 + s.Dut.AmPostError) / s.Dut.AmLinGain, gain[0], 3);
            Assert.Equal(10 / s.Dut.AmExpGain_dB, gain[1], 3);
        }

        [Theory]
        [InlineData("weak AM path", CalTestStatusEnum.Failed)]
        [InlineData("no analyzer", CalTestStatusEnum.Error)]
        [InlineData("silent analyzer", CalTestStatusEnum.Error)]
        public void AmCalEndsAsItsChecksSay(string fault, CalTestStatusEnum expected)
        {
            var s = new Station();
            if (fault == "weak AM path") s.Dut.AmLinGain = 0.7;
            else if (fault == "silent analyzer") s.Bench.Devices["SA"].Connected = false;
            else s.Bench.Devices.Remove("SA");
            Assert.Equal(expected, s.Run(130));
            // Element 0 reads 0.2 in every case. The gain array counts as written only in the
            // weak-path case, where the run ends Failed rather than Error.
            Assert.Equal(0.2, s.Dut.StoredArrays["RF: ALC AM MOD GAIN"][0]);
            Assert.Equal(fault == "weak AM path", s.Dut.WrittenArrays.Contains("RF: ALC AM MOD GAIN"));
        }

        [Fact]
        public void LfOutputCalComputesGainAndOffsetFromTheAbusReadings()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(132));
            // The expected gain is 5 / span. For example, a 10 V full scale with both gain errors
            // at 1 gives a span of 5 and a gain of 1.
            double span = s.Dut.LfOutFullScale_V * s.Dut.LfOutGainError * s.Dut.AdcGainError["RF:1"] / 2;
            Assert.Equal(5.0 / span, s.Dut.StoredArrays["RF: LFOUT GAIN"][0], 3);
            // The offset cancels the output offset, as seen through the RF:1 ADC gain and offset
            // errors, and is halved like the span.
            double offset = -(s.Dut.LfOutOffsetError_V * s.Dut.AdcGainError["RF:1"] + s.Dut.AdcOffsetError_V["RF:1"]) / 2;
            Assert.Equal(offset, s.Dut.StoredArrays["RF: LFOUT OFFSET"][0], 3);
        }

        [Theory]
        [InlineData(1.4, 0.06)]
        [InlineData(1.04, 0.3)]
        public void LfOutputCalFailsAGainOrOffsetTermOutOfRange(double gainError, double offsetError_V)
        {
            var s = new Station();
            s.Dut.LfOutGainError = gainError;
            s.Dut.LfOutOffsetError_V = offsetError_V;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(132));
            Assert.Contains("outside the acceptable range", s.Log.ToString());
        }

        [Fact]
        public void ExtModInputsCalCancelsTheOffsetsAndScalesTheGains()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(133));
            for (int z = 0; z < 3; z++)
            {
                // Both inputs' offsets must be the exact negation of their errors for all three
                // elements.
                Assert.Equal(-s.Dut.ExtOffsetError[0][z], s.Dut.StoredArrays["RF: EXT1 OFFSET"][z]);
                Assert.Equal(-s.Dut.ExtOffsetError[1][z], s.Dut.StoredArrays["RF: EXT2 OFFSET"][z]);
                // For example, a 1 V cal signal with a gain error of 1 expects about 32538.6, with
                // ±3 counts allowed.
                double expected = 32768 * 0.993 / (s.Dut.ExtCalSignal_V * s.Dut.ExtGainError[1][z]);
                Assert.InRange(s.Dut.StoredArrays["RF: EXT2 GAIN"][z], expected - 3, expected + 3);
            }
        }

        [Theory]
        [InlineData("prototype board", CalTestStatusEnum.Passed)]
        [InlineData("first board revision", CalTestStatusEnum.Passed)]
        [InlineData("low cal signal", CalTestStatusEnum.Failed)]
        [InlineData("input offset", CalTestStatusEnum.Failed)]
        public void ExtModInputsCalFollowsTheBoardAndItsLimits(string condition, CalTestStatusEnum expected)
        {
            var s = new Station();
            if (condition == "prototype board") s.Dut.RfBoardSerial = "MY10990001";
            if (condition == "first board revision") s.Dut.RfBoardRevision = 0;
            if (condition == "low cal signal") s.Dut.ExtCalSignal_V = 0.9;
            if (condition == "input offset") s.Dut.ExtOffsetError[1][2] = 1200;
            Assert.Equal(expected, s.Run(133));
            if (expected == CalTestStatusEnum.Passed) Assert.Equal(-s.Dut.ExtOffsetError[1][1], s.Dut.StoredArrays["RF: EXT2 OFFSET"][1]);
            // The log must carry this exact phrase when the board revision is 0.
            if (condition == "first board revision") Assert.Contains("original MOAB.  The +1VP cal signal is actually being measured as 1.00", s.Log.ToString());
        }


        [Fact]
        public void BesselFmCalPutsTheCarrierNullWhereTheOutOfBandGainsMatchTheLoops()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(134));
            var frn = s.Dut.StoredArrays["RF: SYNTH FRN FM OB GAIN"];
            var sum = s.Dut.StoredArrays["RF: SYNTH SUM FM OB GAIN"];
            var frnFreqs = s.Dut.StoredArrays["RF: SYNTH FRN FREQ"];
            var sumFreqs = s.Dut.StoredArrays["RF: SYNTH SUM FREQ"];
            // These are the rolloff factors at rate points 0.3 and 2.5. The stored frequencies are
            // scaled by 1e3 before they are passed to the sensitivity functions.
            double at300k = 1 - s.Dut.FmRateRolloff * 0.3, at2M5 = 1 - s.Dut.FmRateRolloff * 2.5;
            for (int i = 0; i < frn.Count; i++)
                Assert.InRange(frn[i] / (s.Dut.FmFrnSens(frnFreqs[i] * 1e3) / (at300k * at300k)), 0.995, 1.005);
            for (int i = 0; i < sum.Count; i++)
                Assert.InRange(sum[i] / (s.Dut.FmSumSens(sumFreqs[i] * 1e3) * at300k * at300k / (at2M5 * at2M5)), 0.995, 1.005);
        }

        [Fact]
        public void BesselFmCalOnASingleLoopUnitNullsTheSumLoopAlone()
        {
            var s = new Station("N5183B", options: "520");
            // The FRN array is copied before the run so that the final assertion can prove this
            // configuration leaves it untouched.
            var frn = new List<double>(s.Dut.StoredArrays["RF: SYNTH FRN FM OB GAIN"]);
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(134));
            var sum = s.Dut.StoredArrays["RF: SYNTH SUM FM OB GAIN"];
            var sumFreqs = s.Dut.StoredArrays["RF: SYNTH SUM FREQ"];
            for (int i = 0; i < sum.Count; i++)
                Assert.InRange(sum[i] / (s.Dut.FmSumSens(sumFreqs[i] * 1e3) / (1 - s.Dut.FmRateRolloff)), 0.995, 1.005);
            Assert.Equal(frn, s.Dut.StoredArrays["RF: SYNTH FRN FM OB GAIN"]);
        }

        [Theory]
        [InlineData("fracN path out of limit", CalTestStatusEnum.Failed)]
        [InlineData("no analyzer", CalTestStatusEnum.Error)]
        public void BesselFmCalEndsAsItsChecksSay(string fault, CalTestStatusEnum expected)
        {
            var s = new Station();
            if (fault == "no analyzer") s.Bench.Devices.Remove("SA");
            else s.Dut.FmFrnSens = f => 2.0e-8;
            Assert.Equal(expected, s.Run(134));
            if (expected == CalTestStatusEnum.Error) Assert.Contains("could not find a match for SA", s.Log.ToString());
            else Assert.True(s.Dut.StoredArrays["RF: SYNTH FRN FM OB GAIN"][0] * 1e9 > 15);
        }
    }
}
