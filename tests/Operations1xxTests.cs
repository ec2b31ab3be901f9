/*
 * Covers operations 100 through 103 and 110 through 117. Each test runs one operation on a fresh
 * simulated Station, sometimes after altering a Dut model coefficient, a bench device or a
 * configuration flag. It then checks the returned status, the stored arrays and the log text. Some
 * failure tests snapshot a stored array before the run and compare it afterwards, and others
 * expect a fixed value, so a failing run is checked for what it leaves behind. Some passing tests
 * write stored results back into the Dut's latches and re-evaluate the model to confirm that the
 * correction works.
 */
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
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
            // The three ADC offsets are checked to three decimals. The ground reading must then be
            // 0, showing that the stored corrections apply to later Abus reads.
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
            // Offset faults go into AdcOffsetError_V and gain faults into AdcGainError, each for
            // one named ADC, and either fault must put the FAIL banner in the log.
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
            // With the default oscillation window, the detector peak must settle the tank DAC
            // between 1435 and 1445.
            Assert.InRange(s.Dut.StoredArrays["RF: REF MISC"][0], 1435, 1445);
        }

        [Theory]
        [InlineData(2300, 3900, "Status=Fail")]
        [InlineData(5000, 6000, "Cannot peak the 100 MHz Reference VCO signal")]
        public void RefVcoTankDacCalFailsWhenThePeakIsOutOfLimitsOrMissing(double low, double high, string message)
        {
            var s = new Station();
            // A window of 2300 to 3900 gives a peak outside the pass limits, and a window of 5000
            // to 6000 gives no peak at all. In both cases stored element 0 is expected to be 1500.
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
            // The fitted Kv value lands in element 2 of the same REF MISC array, between 225 and
            // 235.
            Assert.InRange(s.Dut.StoredArrays["RF: REF MISC"][2], 225, 235);
        }

        [Fact]
        public void RefVcoKvCalFailsAKvOutOfRange()
        {
            var s = new Station();
            // A Kv of 30 is outside the accepted range, and element 2 is then expected to hold
            // 250.
            s.Dut.RefVcoKv_HzPerV = 30;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(103));
            Assert.Contains("Ref VCO Kv value out of range", s.Log.ToString());
            Assert.Equal(250, s.Dut.StoredArrays["RF: REF MISC"][2]);
        }

        [Fact]
        public void RefIntStdCalTunesTheInternalReferenceOntoTheExternalOne()
        {
            // The algorithm registered under 102 is cast to its concrete type so that
            // SkipRefOscWarmup can be set before Run. The cast throws if that operation maps to
            // another type.
            var s = new Station();
            ((Agilent.CalTest.Modules.MxgCalibration.Measurements.CalRefIntStd)s.Host.Module.GetCalTestAlgorithm(102)).SkipRefOscWarmup = true;
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(102));
            // The stored tune DAC value is written back into the latch so the Dut's reference
            // ratio reflects it. (ratio - 1) times 1e9 is the offset in parts per billion, which
            // must stay within 3.
            s.Dut.Latches["RF: REF_INT_REF_OSC_TUNE_DAC"] = s.Dut.StoredArrays["RF: REF MISC"][1];
            Assert.InRange((s.Dut.InternalReferenceRatio - 1) * 1e9, -3, 3);
        }

        [Fact]
        public void RefIntStdCalStopsWhenTheSaIsNotLockedToTheHouseStandard()
        {
            var s = new Station();
            // Requiring the house standard while the SA reports no external reference must end the
            // run in Error, not Failed.
            s.Host.Configuration.Flags["Use House Std for SA"] = "True";
            ((SimulatedSpectrumAnalyzer)s.Bench.Devices["SA"]).ExternalReferencePresent = false;
            Assert.Equal(CalTestStatusEnum.Error, s.Run(102));
            Assert.Contains("SA frequency reference is unlocked", s.Log.ToString());
        }

        [Fact]
        public void SynthOfsPretuneCalPretunesTheOffsetVcoJustBelowEachFrequency()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(110));
            var freqs = s.Dut.StoredArrays["RF: SYNTH OFS FREQ"];
            var pretunes = s.Dut.StoredArrays["RF: SYNTH OFS PRETUNE"];
            for (int i = 0; i < freqs.Count; i++)
            {
                s.Dut.Latches["RF: SYNTH_OFFSET_DAC"] = pretunes[i];
                // Each target is scaled by 1e3 to compare with OffsetVco_Hz, and its pretune must
                // leave the VCO between 0 and 250e3 below that target.
                Assert.InRange(freqs[i] * 1e3 - s.Dut.OffsetVco_Hz(), 0, 250e3);
            }
        }

        [Fact]
        public void SynthOfsPretuneCalFailsWhenTheVcoCannotReachTheFirstFrequency()
        {
            var s = new Station();
            // An OfsVcoK1 of 120e6 keeps the VCO from reaching the first frequency. The pretune
            // array is snapshotted with ToArray so the check confirms that the failing run wrote
            // nothing.
            s.Dut.OfsVcoK1 = 120e6;
            var before = s.Dut.StoredArrays["RF: SYNTH OFS PRETUNE"].ToArray();
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(110));
            Assert.Contains("Could not find a valid starting pretune point", s.Log.ToString());
            Assert.Equal(before, s.Dut.StoredArrays["RF: SYNTH OFS PRETUNE"]);
        }

        [Fact]
        public void SynthOfsAttenCalDefaultsTheAttenuations()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(111));
            // Operation 111 is expected to store zero in every attenuation entry.
            Assert.All(s.Dut.StoredArrays["RF: SYNTH OFS ATTEN"], v => Assert.Equal(0, v));
        }

        [Theory]
        [InlineData(1, 112, "RF: SYNTH OFS GAIN")]
        [InlineData(4, 112, null)]
        public void SynthOfsKvCalPicksGainStepsFromThePretuneSlope(double pretuneScale, int op, string written)
        {
            var s = new Station();
            var pretunes = s.Dut.CalArrays["RF: SYNTH OFS PRETUNE"];
            // Pretunes are scaled in place in CalArrays. A scale of 1 must yield the twelve listed
            // gain steps, while a scale of 4 must fail and leave the stored gains as they were.
            for (int i = 0; i < pretunes.Count; i++) pretunes[i] *= pretuneScale;
            var before = s.Dut.StoredArrays["RF: SYNTH OFS GAIN"].ToArray();
            Assert.Equal(written != null ? CalTestStatusEnum.Passed : CalTestStatusEnum.Failed, s.Run(op));
            if (written != null)
                Assert.Equal(new double[] { 3, 3, 2, 2, 2, 2, 2, 2, 2, 1, 1, 1 }, s.Dut.StoredArrays[written]);
            else
                Assert.Equal(before, s.Dut.StoredArrays["RF: SYNTH OFS GAIN"]);
        }

        [Fact]
        public void SynthSumPretuneCalPretunesTheSumVcoJustBelowEachFrequency()
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(113));
            var freqs = s.Dut.StoredArrays["RF: SYNTH SUM FREQ"];
            var pretunes = s.Dut.StoredArrays["RF: SYNTH SUM PRETUNE"];
            for (int i = 0; i < freqs.Count; i++)
            {
                // The pretune DAC value maps to tune voltage as 24.9 * pretune / 4096 and then
                // goes through the quadratic VCO model; for example a pretune of 2048 gives 12.45
                // and a frequency of F0 + 12.45 K1 + 155.0025 K2.
                double v = 24.9 * pretunes[i] / 4096;
                double f = s.Dut.SumVcoF0_Hz + s.Dut.SumVcoK1 * v + s.Dut.SumVcoK2 * v * v;
                // Each target, scaled by 1e3, must sit 0 to 1e6 above the modelled VCO frequency.
                Assert.InRange(freqs[i] * 1e3 - f, 0, 1e6);
            }
        }

        [Fact]
        public void SynthSumPretuneCalFailsWhenTheSumLoopCannotLock()
        {
            var s = new Station();
            // A zero capture voltage keeps the sum loop from locking, and the run must fail with
            // the lock message.
            s.Dut.SumCapture_V = 0;
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(113));
            Assert.Contains("SUM FAILED TO LOCK", s.Log.ToString());
        }

        [Theory]
        [InlineData(1.45, CalTestStatusEnum.Passed)]
        [InlineData(0.2, CalTestStatusEnum.Failed)]
        public void SynthSumAttenCalSetsTheLoDetectorOnTarget(double loDrive, CalTestStatusEnum outcome)
        {
            var s = new Station();
            // An LO drive of 1.45 must produce the twelve listed attenuations exactly, while 0.2
            // leaves the detector more than 10% off target.
            s.Dut.SumLoDrive_V = loDrive;
            Assert.Equal(outcome, s.Run(114));
            if (outcome == CalTestStatusEnum.Passed)
                Assert.Equal(new double[] { 33, 33, 36, 34, 34, 34, 35, 38, 38, 51, 40, 39 }, s.Dut.StoredArrays["RF: SYNTH SUM ATTEN"]);
            else
                Assert.Contains("Sum PD atten cal off target by more than 10%", s.Log.ToString());
        }

        [Theory]
        [InlineData(125e6, -0.8e6, CalTestStatusEnum.Passed)]
        [InlineData(300e6, 0, CalTestStatusEnum.Failed)]
        public void SynthSumKvCalChoosesTheLoopAttenuationFromTheMeasuredKv(double k1, double k2, CalTestStatusEnum outcome)
        {
            var s = new Station();
            // K1 of 125e6 with K2 of -0.8e6 must give six gain steps of 3 followed by six of 2. K1
            // of 300e6 must fail.
            s.Dut.SumVcoK1 = k1;
            s.Dut.SumVcoK2 = k2;
            Assert.Equal(outcome, s.Run(115));
            if (outcome == CalTestStatusEnum.Passed)
                Assert.Equal(new double[] { 3, 3, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2 }, s.Dut.StoredArrays["RF: SYNTH SUM GAIN"]);
            else
                Assert.Contains("FAIL", s.Log.ToString());
        }

        [Theory]
        [InlineData(200e6, -4.5e6, CalTestStatusEnum.Passed)]
        [InlineData(250e6, 0, CalTestStatusEnum.Failed)]
        public void SynthFracNKvCalChoosesTheLoopGainFromTheMeasuredKv(double k1, double k2, CalTestStatusEnum outcome)
        {
            var s = new Station();
            // K1 of 200e6 with K2 of -4.5e6 gives the eight listed loop gains. On failure, all
            // eight stored gains are expected to be zero.
            s.Dut.FrnVcoK1 = k1;
            s.Dut.FrnVcoK2 = k2;
            Assert.Equal(outcome, s.Run(116));
            if (outcome == CalTestStatusEnum.Passed)
                Assert.Equal(new double[] { 5, 5, 5, 13, 13, 1, 9, 9 }, s.Dut.StoredArrays["RF: SYNTH FRN LOOP GAIN"]);
            else
                Assert.Equal(new double[8], s.Dut.StoredArrays["RF: SYNTH FRN LOOP GAIN"]);
        }

        [Theory]
        [InlineData(-100, CalTestStatusEnum.Passed)]
        [InlineData(-45, CalTestStatusEnum.Failed)]
        public void SynthBandcrossCalPutsTheBandcrossBelowTheFirstStrongSubharmonic(double subAt3600_dBc, CalTestStatusEnum outcome)
        {
            var s = new Station();
            // A subharmonic of -100 at 3600 passes, while -45 is strong enough to fail.
            s.Dut.SubharmonicAt3600_dBc = subAt3600_dBc;
            Assert.Equal(outcome, s.Run(117));
            if (outcome == CalTestStatusEnum.Passed)
            {
                // Bandcross entry 12 must be 3720e3, and the RF chain index must hold that value
                // with 3720e3 - 1 immediately before it.
                Assert.Equal(3720e3, s.Dut.StoredArrays["RF: SYNTH BANDCROSS FREQ"][12]);
                var chain = s.Dut.StoredArrays["RF: RF CHAIN INDEX"];
                int i = chain.IndexOf(3720e3);
                Assert.True(i > 0);
                Assert.Equal(3720e3 - 1, chain[i - 1]);
            }
            else
                Assert.Contains("FAIL", s.Log.ToString());
        }
    }
}
