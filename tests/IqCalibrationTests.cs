/*
 * Exercises calibration operations 200 to 206 against a simulated station. Each test builds a
 * Station and may inject a hardware error, an option list, a firmware revision or an analyzer
 * identity. It then runs one operation number and checks the returned status, the log text, and
 * which cal arrays were written or left untouched.
 */
using System;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>Operations 200-206: I/Q ABUS, prelevel, VBLO, I/Q calibration, skew and factory restore.</summary>
    public class IqCalibrationTests
    {
        /// <summary>
        /// The index is stored in kHz, so ×1e3 gives Hz, matching IqCalUser's ×1000; e.g. 2000000
        /// becomes 2e9.
        /// </summary>
        private static double[] IqIndex_Hz(Station s) => s.Dut.CalArrays["BB: RF FREQ INDEX"].Select(k => k * 1e3).ToArray();

        [Fact]
        public void AbusCalZeroesTheBasebandAdcOnTheAnalogCommon()
        {
            var s = new Station();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(200));
            // The expected offset is the negative of 2.5 × gain error plus offset error, to 2
            // places. Gain 1.0 and offset 0.01 give -2.51.
            Assert.Equal(-(2.5 * s.Dut.AdcGainError["BB:0"] + s.Dut.AdcOffsetError_V["BB:0"]), s.Dut.CalArrays["BB: ADC OFFSET"][0], 2);
            Assert.Equal(0, s.Dut.ReadAbus("BB: ACOM_IQ"), 3);
            Assert.Equal(2.5, s.Dut.ReadAbus("BB: +2V5R"), 3);
        }

        [Theory]
        [InlineData(0.1, 1.003)]
        [InlineData(0.006, 1.1)]
        public void AbusCalFailsOutsideItsOffsetOrGainLimit(double offsetError, double gainError)
        {
            var s = new Station();
            s.Dut.AdcOffsetError_V["BB:0"] = offsetError;
            s.Dut.AdcGainError["BB:0"] = gainError;

            Assert.Equal(CalTestStatusEnum.Failed, s.Run(200));
            Assert.Contains("IQ ABUS Cal --> FAILED", s.Log.ToString());
            // A gain array still at 1.0, 1.0 shows nothing was written after the failure.
            Assert.Equal(new[] { 1.0, 1.0 }, s.Dut.CalArrays["BB: ADC GAIN"]);
        }

        [Fact]
        public void VbloCalFindsTheLeastDistortionDriveAtEachFrequency()
        {
            var s = new Station();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(202));
            double[] index = IqIndex_Hz(s);
            var vblo = s.Dut.CalArrays["BB: IQ VBLO"];
            // Zero VBLO entries and points above the unit's maximum frequency are treated as
            // unmeasured.
            var measured = Enumerable.Range(0, index.Length).Where(i => index[i] <= s.Dut.MaxFrequency_Hz && vblo[i] != 0).ToList();
            Assert.NotEmpty(measured);
            Assert.All(measured, i => Assert.InRange(vblo[i] - SimulatedMxg.VbloOptimum(index[i]), -1500, 1500));
        }

        [Fact]
        public void PrelevelCalSetsTheLoDriveAtTheReferenceFrequency()
        {
            var s = new Station();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(201));
            // Position of the 2 GHz point in the Hz index. Its stored reference DAC is loaded into
            // the latch before reading the LO detector.
            int k = Array.IndexOf(IqIndex_Hz(s), 2e9);
            s.Dut.Frequency_Hz = 2e9;
            s.Dut.Latches["BB: PRE_LEVEL_REF_DAC"] = s.Dut.CalArrays["BB: IQ PRELEVEL REF"][k];
            Assert.Equal(0.356, s.Dut.ReadAbus("BB: ABUS_LO_DET"), 2);
        }

        [Fact]
        public void PrelevelCalFailsWhenTheLoChainIsWeak()
        {
            var s = new Station();
            // A 6 dB LO loss makes the prelevel cal fail, and its array must never be written.
            s.Dut.LoChainLoss_dB = 6;

            Assert.Equal(CalTestStatusEnum.Failed, s.Run(201));
            Assert.Contains("IQ Prelevel Cal --> FAILED", s.Log.ToString());
            Assert.DoesNotContain("BB: IQ PRELEVEL REF", s.Dut.WrittenArrays);
        }

        /// <summary>
        /// The two rows differ by board revision and options. The expected log text, with or
        /// without parentheses, shows which impairment-scaling path ran.
        /// </summary>
        [Theory]
        [InlineData(1, "CalIqImpairmentScaling -> Begin", "503,UNT,1EA,656")]
        [InlineData(2, "CalIqImpairmentScaling() -> Begin", "506")] // a 6 GHz unit: up to the index's last point
        public void IqCalNullsQuadratureAndOffsetsAtEachFrequency(int boardRevision, string impairmentCal, string options)
        {
            var s = new Station(options: options);
            s.Dut.RfBoardRevision = boardRevision;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(203));
            double[] f = IqIndex_Hz(s);
            // The loop stops at the first index point above the unit's maximum frequency.
            for (int k = 0; k < f.Length && f[k] <= s.Dut.MaxFrequency_Hz; k++)
            {
                // The expected quad is 32768 minus the error over 2e-6 rad per count. An error of
                // 2e-3 rad expects 31768, within ±700. The offsets use 1e-6 per count within ±400.
                Assert.InRange(s.Dut.CalArrays["BB: IQ QUAD"][k] - (32768 - SimulatedMxg.QuadError_rad(f[k]) / 2e-6), -700, 700);
                Assert.InRange(s.Dut.CalArrays["BB: IQ I OFFSET"][k] - (32768 - SimulatedMxg.IOffsetError(f[k]) / 1e-6), -400, 400);
                Assert.InRange(s.Dut.CalArrays["BB: IQ Q OFFSET"][k] - (32768 - SimulatedMxg.QOffsetError(f[k]) / 1e-6), -400, 400);
            }
            Assert.Contains(impairmentCal, s.Log.ToString());
            Assert.Contains("IQ Impairment Scaling Cal: PASS", s.Log.ToString());
        }

        [Fact]
        public void IqCalNeedsTheRfOutputAsOptimizedPath()
        {
            var s = new Station();
            // An EXT optimized path with DC type hits the RFO guard in UserRun before any array is
            // touched.
            s.Dut.OptimizationPath = "EXT";
            s.Dut.CalIqType = "DC";

            Assert.Equal(CalTestStatusEnum.Failed, s.Run(203));
            Assert.Contains("Optimized RF Path MUST be set for RFO", s.Log.ToString());
            Assert.DoesNotContain("BB: IQ QUAD", s.Dut.WrittenArrays);
        }

        [Fact]
        public void DcIqCalGivesBackTheExternalModulationSource()
        {
            var s = new Station();
            s.Dut.CalIqType = "DC";
            s.Dut.DigitalModulationOn = true;
            // The source starts as EXT. The DC cal must switch it to SUM while calibrating and
            // then give EXT back.
            s.Dut.WriteDevice(":DM:SOURCE EXT");

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(203));
            Assert.Contains(":DM:SOURCE SUM", s.Dut.CommandLog);
            Assert.Equal("EXT", s.Dut.Query(":DM:SOURCE?"));
        }

        [Fact]
        public void SkewCalWritesTheMeasuredQChannelDelay()
        {
            var s = new Station(firmware: "B.01.05");
            // A 31.6 ps skew expects a correction of 32 and a residual of -0.4 ps (31.6 - 32).
            s.Dut.IqSkew_s = 31.6e-12;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(205));
            Assert.Equal(32, s.Dut.CalArrays["BB: IQ SKEW CORRECTION"][0]);
            Assert.Equal(-0.4e-12, s.Dut.ResidualSkew_s, 15);
        }

        [Theory]
        [InlineData(202, "B.01.10", "Spectrum Analyzer Not Detected", "BB: IQ VBLO")]
        [InlineData(205, "B.01.05", "Spectrum Analyzer is not attached or not supported", "BB: IQ SKEW CORRECTION")]
        public void SpectrumAnalyzerCalsEndInErrorWithAnUnsupportedAnalyzer(int op, string firmware, string message, string array)
        {
            var s = new Station(firmware: firmware);
            // An analyzer identity both operations reject; each row gives the expected message and
            // the array that must stay unwritten.
            s.Bench.Devices["SA"].Identity = "Agilent Technologies,E4402B,US00001234,A.14.06";

            Assert.Equal(CalTestStatusEnum.Error, s.Run(op));
            Assert.Contains(message, s.Log.ToString());
            Assert.DoesNotContain(array, s.Dut.WrittenArrays);
        }

        [Fact]
        public void FactoryRestoreWritesTheFactoryIqArrays()
        {
            var s = new Station();
            s.Dut.CalArrays["BB: IQ QUAD"][0] = 12345;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(206));
            Assert.Equal(s.Dut.FactoryArrays["BB: IQ QUAD"], s.Dut.CalArrays["BB: IQ QUAD"]);
            Assert.Equal(s.Dut.FactoryArrays["BB: IQ QUAD"], s.Dut.StoredArrays["BB: IQ QUAD"]);
            // A successful restore writes 24 arrays in all.
            Assert.Equal(24, s.Dut.WrittenArrays.Count);
        }

        [Fact]
        public void FactoryRestoreFailsWhenAFactoryCopyIsMissing()
        {
            var s = new Station();
            // Removing one factory copy must fail the restore, with a log line naming the missing
            // array.
            s.Dut.FactoryArrays.Remove("BB: IQ GAIN IMB");

            Assert.Equal(CalTestStatusEnum.Failed, s.Run(206));
            Assert.Contains("no factory cal array BB: IQ GAIN IMB", s.Log.ToString());
        }
    }
}
