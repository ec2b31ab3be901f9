/*
 * Tests the microwave calibration operations against a simulated station built for an N5183B
 * model, with option "520" unless a test passes another. Each test runs one operation number
 * through Run and checks the returned status. It then checks the DUT's stored, computed or written
 * arrays, an ABUS reading or the log. Several tests write a stored value back into a DUT latch and
 * measure the result, so they check that the stored number really produces the target. Failure
 * paths come from changing a DUT error property, removing a bench instrument, or requesting an
 * abort from a command hook.
 */
using System.Linq;
using Agilent.CalTest.Common;
using Xunit;

namespace MxgCalibration.Tests
{
    public class OperationsUwaveTests
    {
        /// <summary>
        /// The option string sets the DUT's frequency range; the theory below passes "540" to get a
        /// longer covered range than the default "520".
        /// </summary>
        private static Station Uwave(string options = "520") => new Station("N5183B", options: options);

        [Fact]
        public void UwaveAbusCalCorrectsTheMicrowaveAdcOffset()
        {
            var s = Uwave();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(400));
            // The stored offset must be 0.011 to three decimals, and once it is applied the
            // ACOM_56 ABUS line must read 0 V.
            Assert.Equal(0.011, s.Dut.StoredArrays["MW: ADC OFFSET"][0], 3);
            Assert.Equal(0, s.Dut.ReadAbus("MW: ACOM_56"), 3);
        }

        [Fact]
        public void UwaveAbusCalFailsAMicrowaveAdcOffsetOutOfTolerance()
        {
            var s = Uwave();
            // Raising the injected ADC error on "MW:0" to 0.09 V makes the computed offset exceed
            // its limit, so the run fails and logs the failure line.
            s.Dut.AdcOffsetError_V["MW:0"] = 0.09;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(400));
            Assert.Contains("RF and uW ABUS Cal --> FAILED", s.Log.ToString());
        }

        [Fact]
        public void UwaveLinearityMovesTheMicrowaveDetectorDacsAndStoresThem()
        {
            var s = Uwave();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(420));
            foreach (string name in new[] { "MW: ALC DET OFFSET", "MW: ALC BULK_R", "MW: ALC LOG BREAKPT" })
                Assert.Equal(s.Dut.CalArrays[name], s.Dut.StoredArrays[name]);
            // Every stored bulk value must stay below 1950, and every log breakpoint must be above
            // 2300.
            Assert.All(s.Dut.StoredArrays["MW: ALC BULK_R"], v => Assert.True(v < 1950));
            Assert.All(s.Dut.StoredArrays["MW: ALC LOG BREAKPT"], v => Assert.True(v > 2300));
        }

        [Fact]
        public void MultPrelevelCalSetsTheMultiplierDacsToTheDetectorTargets()
        {
            var s = Uwave();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(402));
            // at 5 GHz (index 3) the input detector's target is 0.6133 V
            s.Dut.Frequency_Hz = 5e9;
            // The latch name uses an underscore while the array name uses a space; index 3 of the
            // stored array is loaded so the ABUS reading reflects the calibrated setting.
            s.Dut.Latches["MW: MULT20_ATTEN1"] = s.Dut.StoredArrays["MW: MULT20 ATTEN1"][3];
            // The input detector must land within ±0.0085 V of its 0.6133 V target.
            Assert.InRange(s.Dut.ReadAbus("MW: MULT20_INP") - 0.6133, -0.0085, 0.0085);
            // Sorting makes the check independent of write order; exactly these three arrays, and
            // no others, must have been written.
            Assert.Equal(new[] { "MW: MULT20 ATTEN1", "MW: MULT20 ATTEN2", "MW: MULT20 GAIN" }, s.Dut.WrittenArrays.OrderBy(n => n));
        }

        [Theory]
        [InlineData("520", 19)]
        [InlineData("540", 38)]
        public void MultPrelevelCalCoversTheDutsFrequencyRange(string option, int lastIndex)
        {
            var s = Uwave(option);
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(402));
            var gain = s.Dut.StoredArrays["MW: MULT20 GAIN"];
            // The last in-range index must hold a calibrated value rather than 2048, and the next
            // index must still hold 2048. For "540" the range runs to 38 instead of 19.
            Assert.NotEqual(2048, gain[lastIndex]);
            // The guard skips the second check when lastIndex is already the final entry.
            if (lastIndex + 1 < gain.Count) Assert.Equal(2048, gain[lastIndex + 1]);
        }

        [Fact]
        public void MultPrelevelCalAbortedEndsAbortedWithoutWritingArrays()
        {
            var s = Uwave();
            // The hook requests an abort on the first error-queue query, so the run ends Aborted
            // before any array is written.
            s.Dut.On("SYSTem:ERRor:QUEue", a => s.Host.Running.RequestAbort(), null);
            Assert.Equal(CalTestStatusEnum.Aborted, s.Run(402));
            Assert.Empty(s.Dut.WrittenArrays);
        }

        [Fact]
        public void HighBandAbsolutePowerLevelsTheRefDacAndMeasuresTheAttenuatorStep()
        {
            var s = Uwave();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(425));
            // index 10 is 12 GHz
            s.Dut.Frequency_Hz = 12e9;
            s.Dut.RFState = true;
            s.Dut.WriteDevice("POW:ATT 0");
            // Index 10 of the stored reference DAC is latched with attenuation at 0; the output
            // must then be 10 dBm within ±0.015 dB.
            s.Dut.WriteDevice("DIAG:LATCH 'MW: ALC_LVL_DAC'," + s.Dut.StoredArrays["MW: ALC REF DAC MIDV ANALOG"][10]);
            Assert.InRange(s.Dut.OutputPower_dBm(), 9.985, 10.015);
            // The stored 5 dB entry must equal the DUT's own 5 dB attenuator error to two
            // decimals.
            Assert.Equal(s.Dut.UwaveAttenError_dB(5), s.Dut.StoredArrays["MW: ATTEN 5DB"][10], 2);
        }

        [Fact]
        public void LowBandAbsolutePowerLevelsTheRefDacBelow50MHz()
        {
            var s = Uwave();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(421));
            var dac = s.Dut.StoredArrays["MW: ALC REF DAC MIDV ANALOG"];
            // Only index 0 is below 50 MHz, so it alone changes; index 1 keeps 40000.
            Assert.NotEqual(40000, dac[0]);
            Assert.Equal(40000, dac[1]);
            s.Dut.Frequency_Hz = 10e6;
            s.Dut.RFState = true;
            s.Dut.WriteDevice("POW:ATT 0");
            s.Dut.WriteDevice("DIAG:LATCH 'MW: ALC_LVL_DAC'," + dac[0]);
            Assert.InRange(s.Dut.OutputPower_dBm(), 9.985, 10.015);
        }

        [Fact]
        public void HighBandAbsolutePowerFailsARefDacOutOfItsLimits()
        {
            var s = Uwave();
            // A 25 dB amplifier loss pushes the reference DAC past its limits, which produces the
            // out-of-bounds log line.
            s.Dut.UwaveAmpLoss_dB = 25;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(425));
            Assert.Contains("is out of bounds --> FAIL", s.Log.ToString());
        }

        [Fact]
        public void UwaveAttenCalMeasuresEachStepsExcessLoss()
        {
            var s = Uwave();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(423));
            // index 10 is 12 GHz; the steps are measured against the 5 dB reference step
            s.Dut.Frequency_Hz = 12e9;
            // For example, the stored 45 dB entry is the 45 dB error minus the 5 dB error at 12
            // GHz.
            Assert.Equal(s.Dut.UwaveAttenError_dB(45) - s.Dut.UwaveAttenError_dB(5), s.Dut.StoredArrays["MW: ATTEN 45DB"][10], 2);
        }

        [Theory]
        [InlineData(420, "SA")]
        [InlineData(421, "LF")]
        [InlineData(422, "SA")]
        [InlineData(423, "SA")]
        [InlineData(425, "MM")]
        public void MicrowaveOperationWithoutItsInstrumentEndsInErrorWithoutWritingArrays(int op, string instrument)
        {
            var s = Uwave();
            // Each operation needs the named instrument; without it the run ends in Error and
            // writes no arrays.
            s.Bench.Devices.Remove(instrument);
            Assert.Equal(CalTestStatusEnum.Error, s.Run(op));
            Assert.Empty(s.Dut.WrittenArrays);
        }

        [Fact]
        public void UwaveAlcCalFindsThePowerLimitDacThatLimitsTheOutput()
        {
            var s = Uwave();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(422));
            Assert.Contains("MW: ALC POWER LIMIT", s.Dut.WrittenArrays);
            // Index 10 must move away from 3480, and operation 301 must still pass with the new
            // limit in place.
            Assert.NotEqual(3480, s.Dut.StoredArrays["MW: ALC POWER LIMIT"][10]);
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(301)); // the unit is left inside the power verify's limits
        }

        [Fact]
        public void UwaveOpenLoopCalSetsTheMicrowaveModulatorDriverAboveTheRfSection()
        {
            var s = Uwave();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(424));
            var offset = s.Dut.StoredArrays["MW: ALC MOD OFFSET ANALOG"];
            // index 2 is 4 GHz, index 8 is 10 GHz: the driver's offset follows the microwave modulator's gain with frequency
            Assert.NotEqual(800, offset[2]);
            // The stored offset at 4 GHz must exceed the one at 10 GHz.
            Assert.True(offset[2] > offset[8]);
            // The run must also write the RF modulator gain array.
            Assert.Contains("RF: ALC MOD GAIN", s.Dut.WrittenArrays);
        }

        [Theory]
        [InlineData(402)]
        [InlineData(425)]
        public void MicrowaveOperationsAreNotOfferedForAnRfModel(int op)
        {
            // The RF model's operation list must not offer operation 402 or 425.
            var s = new Station("N5182B");
            Assert.DoesNotContain(op, s.Host.Module.GetOperationsIDs());
        }
    }
}
