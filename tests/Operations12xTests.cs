/*
 * Runs operations 120 to 126 on the simulated bench and checks the RF chain arrays they store.
 * Most checks set the DUT by hand to the stored DAC values and read back output power or an ABUS
 * voltage. They then compare the reading with the simulation's models of attenuator loss, path
 * flatness or op-amp voltage. Arrays are indexed by position in the RF chain index, which holds
 * frequencies in kHz, so a test first finds the entry for its frequency. Failure rows remove an
 * instrument or spoil one input, then check the status and that the result arrays are left
 * unchanged or unwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>Operations 120-126: ALC linearity, absolute power, ALC, attenuator, open loop and op-amp band calibrations.</summary>
    public class Operations12xTests
    {
        /// <summary>The index of a frequency (MHz) in the DUT's RF chain index (kHz).</summary>
        private static int ChainIndex(Station s, double freq_MHz) => s.Dut.CalArrays["RF: RF CHAIN INDEX"].IndexOf(freq_MHz * 1e3);

        /// <summary>
        /// Sets the frequency, bypasses the attenuator, turns the output on and loads an ALC
        /// reference DAC value, then returns the output power the simulation reports for that
        /// setting.
        /// </summary>
        private static double OutputAtRefDac(Station s, double freq_MHz, double refDac)
        {
            s.Dut.WriteDevice("FREQ " + freq_MHz + "MHz");
            s.Dut.WriteDevice("POW:ATT:BYP ON");
            s.Dut.WriteDevice("OUTP ON");
            s.Dut.WriteDevice("DIAG:LATCH 'RF: ALC_REF_DAC'," + refDac);
            return s.Dut.OutputPower_dBm();
        }

        [Theory]
        [InlineData("503,UNT,1EA,656", 1000, 49000)]
        [InlineData("506", 6000, 47000)] // a 6 GHz unit, its points above 3 GHz topped at 47000
        public void LinearityFindsTheDetectorDacsThatMakeTheAlcLinear(string options, double freq_MHz, double topRefDac)
        {
            var s = new Station(options: options);
            // a unit close to linear needs one pass of five readings
            s.Dut.Latches["RF: ALC_DETECTOR_OFFSET_DAC"] = 2052;
            s.Dut.Latches["RF: ALC_BULK_R_DAC"] = 2375;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(120));
            // ChainIndex looks the frequency up in kHz, so 1000 MHz is found as 1e6; IndexOf gives
            // -1 if the frequency is absent.
            int i = ChainIndex(s, freq_MHz);
            double det = s.Dut.StoredArrays["RF: ALC DET OFFSET"][i], bulkR = s.Dut.StoredArrays["RF: ALC BULK_R"][i];
            // The stored detector offset and bulk R values equal the latches left in the DUT, so
            // the cal loaded what it stored.
            Assert.Equal(s.Dut.Latches["RF: ALC_DETECTOR_OFFSET_DAC"], det);
            Assert.Equal(s.Dut.Latches["RF: ALC_BULK_R_DAC"], bulkR);
            double[] refs = { 11500, 19000, 27000, 38000, topRefDac };
            double[] p = refs.Select(r => OutputAtRefDac(s, freq_MHz, r)).ToArray();
            // Slopes in dB per count between the four neighbouring pairs of reference settings.
            double[] slope = Enumerable.Range(0, 4).Select(k => (p[k + 1] - p[k]) / (refs[k + 1] - refs[k])).ToArray();
            // The relative slope change must be at most 0.8% in the lower pair and 0.4% in the
            // upper pair; for example, slopes of 0.001 and 0.001005 differ by about 0.5%.
            Assert.InRange(Math.Abs(slope[1] - slope[0]) / slope[1], 0, 0.008);
            Assert.InRange(Math.Abs(slope[3] - slope[2]) / slope[2], 0, 0.004);
        }

        [Fact]
        public void AbsolutePowerMeasuresTheMidVernierPowerAndTheAttenuatorSteps()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(121));
            int i = ChainIndex(s, 1000);
            double midV = s.Dut.StoredArrays["RF: ALC REF DAC MIDV POWER"][i];
            // The stored mid-vernier power equals the output at the mid-vernier analog DAC, to 2
            // decimals.
            Assert.Equal(OutputAtRefDac(s, 1000, s.Dut.CalArrays["RF: ALC REF DAC MIDV ANALOG"][i]), midV, 2);
            // The 5 dB entry holds the step's deviation from nominal (its loss minus 5), while the
            // 0 dB entry holds the full loss of that step.
            Assert.Equal(SimulatedMxg.AttenuatorLoss_dB(5, 1e9) - 5, s.Dut.StoredArrays["RF: ATTEN 5DB"][i], 2);
            Assert.Equal(SimulatedMxg.AttenuatorLoss_dB(0, 1e9), s.Dut.StoredArrays["RF: ATTEN 0DB"][i], 2);
        }

        [Theory]
        [InlineData("no sensor", CalTestStatusEnum.Error)]
        [InlineData("mid vernier power above its limit", CalTestStatusEnum.Failed)]
        public void AbsolutePowerEndsAsItsChecksSay(string fault, CalTestStatusEnum expected)
        {
            var s = new Station();
            if (fault == "no sensor") s.Bench.Devices.Remove("LF");
            else s.Dut.Latches["RF: ALC_DETECTOR_OFFSET_DAC"] = 4095; // +5 dB at every reference DAC setting
            // Copied before the run, so the check can show that either fault leaves the stored
            // array as it was.
            var before = s.Dut.StoredArrays["RF: ALC REF DAC MIDV POWER"].ToList();

            Assert.Equal(expected, s.Run(121));
            Assert.Equal(before, s.Dut.StoredArrays["RF: ALC REF DAC MIDV POWER"]);
            if (fault != "no sensor") Assert.Contains("out of bounds --> FAIL", s.Log.ToString());
        }

        [Fact]
        public void AlcCalSelectsTheReferenceDacForEachLevel()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(122));
            // n is the number of chain points; the selection array holds one row of n entries for
            // each dB of level above the base level.
            int n = s.Dut.CalArrays["RF: RF CHAIN INDEX"].Count, i = ChainIndex(s, 1000);
            double baseLevel = s.Dut.CalArrays["RF: POWER SELECTION INDICES"][1];
            List<double> selection = s.Dut.CalArrays["RF: ALC SELECTION"];
            // levels are read against the mid vernier power array, which leaves out the output path's flatness
            double flatness = SimulatedMxg.PathFlatness_dB(1e9);
            // Entry (level - base) * n + i: with a base of -20 and 30 points, 0 dBm at 1 GHz is
            // entry 20 * 30 + i.
            foreach (double level in new[] { -10.0, 0, 10 })
                Assert.Equal(level + flatness, OutputAtRefDac(s, 1000, selection[(int)(level - baseLevel) * n + i]), 1);
            // the standard power limit holds the output at the non-1EA clamp, 19 dBm
            s.Dut.WriteDevice("DIAG:LATCH 'RF: ALC_POWER_LIMIT_DAC'," + s.Dut.StoredArrays["RF: ALC POWER LIMIT"][i]);
            Assert.Equal(19 + flatness, OutputAtRefDac(s, 1000, 60000), 1);
        }

        [Fact]
        public void AttenuatorCalMeasuresEachStepAgainstTheFiveDbReference()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(123));
            int i = ChainIndex(s, 1000);
            // reference is what the measured 5 dB entry carries beyond the step's true deviation,
            // and every other step must carry the same amount.
            double reference = s.Dut.CalArrays["RF: ATTEN 5DB"][i] - (SimulatedMxg.AttenuatorLoss_dB(5, 1e9) - 5);
            foreach (int step in new[] { 10, 30, 60, 95 })
                Assert.Equal(SimulatedMxg.AttenuatorLoss_dB(step, 1e9) - step + reference, s.Dut.StoredArrays["RF: ATTEN " + step + "DB"][i], 3);
        }

        [Theory]
        [InlineData("no analyzer", CalTestStatusEnum.Error)]
        [InlineData("5 dB reference far off", CalTestStatusEnum.Failed)]
        public void AttenuatorCalEndsAsItsChecksSay(string fault, CalTestStatusEnum expected)
        {
            var s = new Station();
            // Removing the analyzer must end in Error; raising the 5 dB reference by 20 dB puts it
            // far enough from the measurement for 123 to fail.
            if (fault == "no analyzer") s.Bench.Devices.Remove("SA");
            else s.Dut.CalArrays["RF: ATTEN 5DB"] = s.Dut.CalArrays["RF: ATTEN 5DB"].Select(v => v + 20).ToList();

            Assert.Equal(expected, s.Run(123));
            // In both cases the selection array is not written.
            Assert.DoesNotContain("RF: ATTEN SELECTION", s.Dut.WrittenArrays);
        }

        [Fact]
        public void OpenLoopCalNullsTheLoopIntegratorAtTheMidVernier()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(124));
            int i = ChainIndex(s, 1000);
            // Loads the stored modulator offset, gain and linearity DACs before the loop
            // integrator is read.
            s.Dut.Latches["RF: ALC_MOD_OFFSET_DAC"] = s.Dut.StoredArrays["RF: ALC MOD OFFSET ANALOG"][i];
            s.Dut.Latches["RF: ALC_MOD_GAIN_DAC"] = s.Dut.StoredArrays["RF: ALC MOD GAIN"][i];
            s.Dut.Latches["RF: ALC_MOD_LIN_DAC"] = s.Dut.StoredArrays["RF: ALC MOD LIN"][i];
            double mid = s.Dut.CalArrays["RF: ALC REF DAC MIDV ANALOG"][i];
            // Integrator voltage at the mid-vernier setting and at 8000 counts either side of it.
            var v = new[] { mid - 8000, mid, mid + 8000 }.Select(r => { OutputAtRefDac(s, 1000, r); return s.Dut.ReadAbus("RF: ALC_LOOP_INT"); }).ToArray();
            // The integrator must be nulled at the middle, symmetric at the ends and nearly
            // straight, as the second difference shows.
            Assert.InRange(v[1], -0.01, 0.01);
            Assert.InRange(v[2] - v[0], -0.03, 0.03);
            Assert.InRange(v[2] - 2 * v[1] + v[0], -0.01, 0.01);
        }

        [Fact]
        public void OpenLoopCalStopsWhenTheLoopIntegratorRails()
        {
            var s = new Station();
            // An offset DAC of 4095 at every point drives the integrator to its rail, and 124
            // stops before writing the gain array.
            s.Dut.CalArrays["RF: ALC MOD OFFSET ANALOG"] = s.Dut.CalArrays["RF: ALC MOD OFFSET ANALOG"].Select(v => 4095.0).ToList();

            Assert.Equal(CalTestStatusEnum.Error, s.Run(124));
            Assert.Contains("DUT went unleveled during Mod Driver cal", s.Log.ToString());
            Assert.DoesNotContain("RF: ALC MOD GAIN", s.Dut.WrittenArrays);
        }

        [Fact]
        public void OpAmpBandPowerNullsTheOffsetAndRecordsThePeakVoltage()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(125));
            double offset = s.Dut.StoredArrays["RF: ALC AM MOD OFFSET PRE ALC GAIN"][4];
            // The latch takes a 16-bit two's complement value, so a stored -12 is loaded as 65524.
            s.Dut.Latches["RF: AM_CAL_OFFSET"] = offset < 0 ? offset + 65536 : offset;
            Assert.InRange(s.Dut.ReadAbus("RF: OPAMP_BAND"), -0.0004, 0.0004);
            // The expected peak is the op-amp voltage at 1 MHz scaled by the 0 dB step's loss,
            // taken as a voltage ratio.
            double volts = SimulatedMxg.OpAmpVolts16384(1e6) * Math.Pow(10, -SimulatedMxg.AttenuatorLoss_dB(0, 1e6) / 20);
            Assert.Equal(volts, s.Dut.StoredArrays["RF: OPAMP 16384DAC VOLTS"][3], 3);
        }

        [Theory]
        [InlineData("no sensor", CalTestStatusEnum.Error)]
        [InlineData("weak op-amp", CalTestStatusEnum.Failed)]
        public void OpAmpBandPowerEndsAsItsChecksSay(string fault, CalTestStatusEnum expected)
        {
            var s = new Station();
            // Removing the sensor must end in Error; halving the op-amp gain gives too little
            // voltage, so 125 fails.
            if (fault == "no sensor") s.Bench.Devices.Remove("LF");
            else s.Dut.OpAmpGain = 0.5;

            Assert.Equal(expected, s.Run(125));
            Assert.DoesNotContain("RF: OPAMP 16384DAC VOLTS", s.Dut.WrittenArrays);
        }

        [Fact]
        public void OpAmpBandAttenuatorCalMeasuresEachStepAgainstTheZeroDbStep()
        {
            var s = new Station();
            s.Dut.CalArrays["RF: RF BANDCROSS"][2] = 4000; // the unit's own op-amp band, not the nominal 5 MHz
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(126));
            // Each step is stored relative to the 0 dB step's loss.
            foreach (int step in new[] { 5, 40, 95 })
                Assert.Equal(SimulatedMxg.AttenuatorLoss_dB(step, 1e6) - step - SimulatedMxg.AttenuatorLoss_dB(0, 1e6),
                    s.Dut.StoredArrays["RF: OPAMP ATTEN " + step + "DB"][3], 3);
            // The unit's own crossover is still 4000 after the run.
            Assert.Equal(4000, s.Dut.StoredArrays["RF: RF BANDCROSS"][2]);
        }

        [Fact]
        public void OpAmpBandAttenuatorCalOnAMicrowaveUnitStepsTheMicrowaveAttenuator()
        {
            // A microwave model with option 520 steps its microwave attenuator instead.
            var s = new Station("N5183B", options: "520");
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(126));
            s.Dut.Frequency_Hz = 1e6;
            foreach (int step in new[] { 5, 40, 95 })
                Assert.Equal(s.Dut.UwaveAttenError_dB(step), s.Dut.StoredArrays["RF: OPAMP ATTEN " + step + "DB"][3], 3);
            // The first 12 selection entries stay within 0 to 31.
            Assert.All(s.Dut.StoredArrays["RF: OPAMP ATTEN SELECTION"].Take(12), v => Assert.InRange(v, 0, 31));
        }

        [Theory]
        [InlineData(120)]
        [InlineData(122)]
        [InlineData(126)]
        public void SpectrumAnalyzerCalsWithoutTheAnalyzerEndInError(int op)
        {
            var s = new Station();
            s.Bench.Devices.Remove("SA");

            Assert.Equal(CalTestStatusEnum.Error, s.Run(op));
            // RF BANDCROSS is the only array allowed to be written when the analyzer is missing.
            Assert.Empty(s.Dut.WrittenArrays.Where(a => a != "RF: RF BANDCROSS"));
        }
    }
}
