/*
 * Runs operations 212 and 215 on the default vector bench at firmware B.01.10. The skew test runs
 * 212 twice on one station, so the second run sees the correction the first one wrote. The channel
 * test uses its own tone setup to measure the LF sensor's spread across a carrier segment before
 * and after 215, and again with corrections off. The remaining tests check that both operations
 * are withheld on a model and a firmware that lack them. They also check the operations end in
 * Error on a missing instrument, out-of-range skew, an unmet stage marker or low sensor power.
 */
using System;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>Operations 212 (I/Q skew on the spectrum analyzer) and 215 (I/Q channel RF flatness on the LF sensor).</summary>
    public class IqSkewAndChannelPmTests
    {
        [Fact]
        public void SkewCalMeasuresTheQChannelDelayAndWritesItsCorrection()
        {
            var s = new Station();
            // 23.2 ps of simulated skew rounds to a 23 ps correction.
            s.Dut.IqSkew_s = 23.2e-12;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(212));
            Assert.Equal(23, s.Dut.CalArrays["BB: ASYMMETRIC IQ SKEW CORRECTION"][0]);
            Assert.Contains("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", s.Dut.WrittenArrays);
            // 212 sets the stage marker to 0.
            Assert.Equal(0, s.Dut.CalArrays["BB: RF FLATNESS CONFIG"][3]);
            Assert.Contains("Exit criterion met for Iteration 2:  True", s.Log.ToString());

            // a second run finds the skew corrected and ends at its first iteration
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(212));
            Assert.Equal(23, s.Dut.CalArrays["BB: ASYMMETRIC IQ SKEW CORRECTION"][0]);
            // The log holds both runs, so this check relies on the first run not having met the
            // criterion at iteration 1.
            Assert.Contains("Exit criterion met for Iteration 1:  True", s.Log.ToString());
        }

        [Fact]
        public void ChannelPmCalFlattensTheChannelAcrossEachCarrierSegment()
        {
            var s = new Station();
            // Taken with corrections on but before 215 has written anything.
            double before = SensorSpreadAcrossSegment(s, correction: true);

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(215));
            Assert.Contains("BB: RF FLATNESS 5DB MAGNITUDE 1", s.Dut.WrittenArrays);
            Assert.Equal(2, s.Dut.CalArrays["BB: RF FLATNESS CONFIG"][3]);
            double after = SensorSpreadAcrossSegment(s, correction: true);
            Assert.True(before > 0.2, "uncorrected spread " + before);
            Assert.True(after < 0.02, "corrected spread " + after);
            // With corrections turned off the spread returns, so the improvement comes from the
            // written rows and not from a change to the DUT.
            Assert.True(SensorSpreadAcrossSegment(s, correction: false) > 0.2);
        }

        /// <summary>
        /// Plays the DC I/Q tone at 410 MHz (the carrier the cal uses for 340-490 MHz in band 1), moves it across
        /// -70..+80 MHz with the baseband offset and returns the spread of the LF sensor's readings (dB).
        /// </summary>
        private static double SensorSpreadAcrossSegment(Station s, bool correction)
        {
            var dut = s.Dut;
            double spacing = 5e6;
            int tones = 3;
            // The key is computed from the 5 MHz spacing and the count of 3 tones; unchecked lets
            // the uint multiplication wrap instead of throwing.
            uint key = unchecked((uint)(((uint)(spacing + 0.5)) * tones ^ 0xb9ef63ff) * 1257 ^ 0xdeadb38f);
            dut.WriteDevice("*RST");
            dut.WriteDevice("FREQ 410 MHz");
            dut.WriteDevice("POW -5");
            dut.WriteDevice("OUTP ON");
            // The tone table command takes the key first, then the 5 MHz spacing and the tone
            // count.
            dut.WriteDevice(":RAD:ARB:GPL:TTAB " + key + ",5000000,3,45,0,45,1,45,0");
            dut.WriteDevice("DM:INT:CHAN:CORR:STATE " + (correction ? "ON" : "OFF"));
            // Range(-7, 16) gives k from -7 to 8: 16 readings with the offset from -70 MHz to +80
            // MHz in 10 MHz steps.
            var readings = Enumerable.Range(-7, 16).Select(k =>
            {
                // InvariantCulture keeps a decimal point in the command whatever the host's
                // locale.
                dut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + (k * 10e6).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return s.Meter("LF").Reading_dBm(0);
            }).ToList();
            // Reset so the next measurement or operation starts from the default state.
            dut.WriteDevice("*RST");
            return readings.Max() - readings.Min();
        }

        [Theory]
        [InlineData("N5183B", "B.01.10")]
        [InlineData("N5182B", "B.01.05")]
        public void SkewAndChannelPmAreOfferedOnlyOnVectorModelsFromFirmware110(string model, string firmware)
        {
            var s = new Station(model, firmware);
            Assert.Equal(CalTestStatusEnum.NotRun, s.Run(212));
            Assert.Equal(CalTestStatusEnum.NotRun, s.Run(215));
            // Only 215's message is checked, because the log holds both runs.
            Assert.Contains("Operation 215 is not offered for this DUT", s.Log.ToString());
        }

        [Fact]
        public void SkewCalEndsInErrorWhenTheAnalyzerDoesNotAnswer()
        {
            var s = new Station();
            // The analyzer stays on the bench but does not answer.
            s.Bench.Devices["SA"].Connected = false;

            Assert.Equal(CalTestStatusEnum.Error, s.Run(212));
            Assert.Contains("Spectrum Analyzer Not Detected", s.Log.ToString());
            Assert.Empty(s.Dut.WrittenArrays);
        }

        [Fact]
        public void SkewCalStopsWhenTheSkewIsBeyondTheAdjustmentRange()
        {
            var s = new Station();
            // 1.5 ns is beyond what the correction can take, so the correction stays at 0.
            s.Dut.IqSkew_s = 1.5e-9;

            Assert.Equal(CalTestStatusEnum.Error, s.Run(212));
            Assert.Contains("IQ Skew out of range", s.Log.ToString());
            Assert.Equal(0, s.Dut.CalArrays["BB: ASYMMETRIC IQ SKEW CORRECTION"][0]);
        }

        [Fact]
        public void ChannelPmCalEndsInErrorWithoutItsSensor()
        {
            var s = new Station();
            s.Bench.Devices.Remove("LF");

            Assert.Equal(CalTestStatusEnum.Error, s.Run(215));
            Assert.Contains("Power Meter Not Detected", s.Log.ToString());
        }

        [Fact]
        public void ChannelPmCalNeedsTheFineChannelCalFirst()
        {
            var s = new Station();
            // With the marker at 0, as 212 leaves it, 215 refuses to run.
            s.Dut.CalArrays["BB: RF FLATNESS CONFIG"][3] = 0;

            Assert.Equal(CalTestStatusEnum.Error, s.Run(215));
            Assert.Contains("Prerequisite calibration not completed", s.Log.ToString());
            // Row 0 keeps only the value 1, so nothing was written to it.
            Assert.Equal(1, s.Dut.CalArrays["BB: RF FLATNESS 5DB MAGNITUDE 0"].Distinct().Single());
        }

        [Fact]
        public void ChannelPmCalRefusesTooLittlePowerAtTheSensor()
        {
            var s = new Station();
            // Lowering every mid-vernier power entry by 40 dB makes 215 report insufficient power
            // at the sensor.
            s.Dut.CalArrays["RF: ALC REF DAC MIDV POWER"] = s.Dut.CalArrays["RF: ALC REF DAC MIDV POWER"].Select(p => p - 40).ToList();

            Assert.Equal(CalTestStatusEnum.Error, s.Run(215));
            Assert.Contains("Insufficient power", s.Log.ToString());
        }
    }
}
