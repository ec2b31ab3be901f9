/*
 * Runs the I/Q channel flatness operations on a simulated bench and checks what they write into
 * the DUT's cal arrays. Two helpers measure a single baseband tone at 2.19 GHz, through the ALC
 * detector or through the LF sensor. Tests use them to compare the roll-off between 2 MHz and 82
 * MHz before and after a run. Other tests break one precondition at a time, such as detector
 * slope, sensor wiring, stage marker or firmware, and check the status, the log text and that the
 * rows stay unwritten.
 */
using System;
using System.Globalization;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>Operations 204, 207, 211, 213, 214 and 250: the I/Q channel flatness calibrations.</summary>
    public class ChannelFlatnessTests
    {
        /// <summary>
        /// The level (dBm) of a single baseband tone on I or Q at 2.19 GHz with the ALC loop open and the channel
        /// corrections on, as the ALC detector sees it (sensor: as the power sensor reads it).
        /// </summary>
        private static double ToneLevel(Station s, char channel, double f_Hz, bool sensor)
        {
            SimulatedMxg d = s.Dut;
            // Resets, then sets 2.19 GHz at -5 dBm with the output on, forces the ALC loop open
            // through its diagnostic latch and turns the channel corrections on, so the reading
            // shows the corrected baseband path rather than a level the loop has held.
            d.WriteDevice("*RST;:FREQ 2.19e9;:POW -5;:OUTP ON;:DIAG:LATCH 'RF: ALC_OPEN_LOOP_H',1;:DM:INT:CHAN:CORR:STATE ON");
            d.WriteDevice("RAD:ARB:GPL:TONE " + channel + ", " + f_Hz.ToString(CultureInfo.InvariantCulture));
            // The sensor path reads channel 0 of the meter named LF on the bench; otherwise the
            // level comes from the DUT's own ALC detector.
            double level = sensor ? s.Meter("LF").Reading_dBm(0) : d.AlcLoopLevel_dBm();
            // Closing the latch and resetting returns the DUT to its reset state, so the next call
            // or the operation under test does not inherit the open loop.
            d.WriteDevice("DIAG:LATCH 'RF: ALC_OPEN_LOOP_H',0;:*RST");
            return level;
        }

        /// <summary>How far a tone at 82 MHz stands from one at 2 MHz (dB), on I and on Q, the larger.</summary>
        private static double BasebandFlatnessError(Station s) =>
            new[] { 'I', 'Q' }.Max(ch => Math.Abs(ToneLevel(s, ch, 82e6, false) - ToneLevel(s, ch, 2e6, false)));

        [Fact]
        public void ChannelFlatness204FlattensTheBasebandAndWritesTheRfFlatnessRows()
        {
            // Operation 204 is in the filter table only for firmware before B.01.10, so this bench
            // uses B.01.05.
            var s = new Station(firmware: "B.01.05");
            // Measured before the run, while the channel correction arrays still hold their
            // uncorrected values.
            double before = BasebandFlatnessError(s);

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(204));
            Assert.True(before > 0.2, "uncorrected roll-off " + before);
            Assert.True(BasebandFlatnessError(s) < 0.08, "corrected roll-off " + BasebandFlatnessError(s));
            Assert.True(s.Dut.CalArrays["BB: I FLATNESS MAGNITUDE"].Last() > 1.02);
            for (int row = 0; row < 7; row++)
                Assert.Contains("BB: RF FLATNESS MAGNITUDE " + row, s.Dut.WrittenArrays);
            Assert.DoesNotContain("BB: RF FLATNESS PHASE 7", s.Dut.WrittenArrays); // above the 3 GHz unit's range
            // At least one point of row 3 departs from unity by over 1%, so the rows hold measured
            // values and not just placeholders of 1.
            Assert.Contains(s.Dut.CalArrays["BB: RF FLATNESS MAGNITUDE 3"], v => Math.Abs(v - 1) > 0.01);
            // The array in use equals the stored copy, so the result is saved and not only loaded.
            Assert.Equal(s.Dut.CalArrays["BB: I FLATNESS MAGNITUDE"], s.Dut.StoredArrays["BB: I FLATNESS MAGNITUDE"]);
        }

        [Fact]
        public void ChannelFlatness204FailsOnALogDetectorOutsideItsSensitivityRange()
        {
            var s = new Station(firmware: "B.01.05");
            // A slope of 0.003 V/dB puts the detector's sensitivity outside what 204 accepts, so
            // it fails before writing any correction.
            s.Dut.AlcDetectorSlope_VperdB = 0.003;

            Assert.Equal(CalTestStatusEnum.Failed, s.Run(204));
            Assert.Contains("ALC Log Det Sensitivity out of allowable range.", s.Log.ToString());
            Assert.DoesNotContain("BB: I FLATNESS MAGNITUDE", s.Dut.WrittenArrays);
            // The failure is also sent to the DUT as a DIAG:ERR:REP command.
            Assert.Contains(s.Dut.CommandLog, c => c.StartsWith("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure'"));
        }

        [Fact]
        public void ChannelFlatnessPm207WritesTheInverseOfTheRollOffTheSensorReads()
        {
            var s = new Station(firmware: "B.01.05");
            // The expected correction is the amplitude ratio that undoes the roll-off the sensor
            // reads: if 82 MHz reads 0.3 dB below 2 MHz, 10^(0.3/20) is about 1.035.
            double expectedI = Math.Pow(10, (ToneLevel(s, 'I', 2e6, true) - ToneLevel(s, 'I', 82e6, true)) / 20);
            double expectedQ = Math.Pow(10, (ToneLevel(s, 'Q', 2e6, true) - ToneLevel(s, 'Q', 82e6, true)) / 20);

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(207));
            Assert.True(expectedI > 1.02);
            // Entry 82 of each channel array must be within 0.002 of the sensor-derived ratio.
            Assert.InRange(s.Dut.CalArrays["BB: I FLATNESS MAGNITUDE"][82], expectedI - 0.002, expectedI + 0.002);
            Assert.InRange(s.Dut.CalArrays["BB: Q FLATNESS MAGNITUDE"][82], expectedQ - 0.002, expectedQ + 0.002);
            Assert.Contains(s.Dut.CalArrays["BB: RF FLATNESS MAGNITUDE 6"], v => Math.Abs(v - 1) > 0.01);
        }

        [Fact]
        public void ChannelFlatnessPm207FailsWhenTheSensorIsNotOnTheDutOutput()
        {
            var s = new Station(firmware: "B.01.05");
            // The LF name now points at a meter watching a separate simulated DUT, so its readings
            // no longer follow this DUT's output and come back too low.
            s.Bench.Devices["LF"] = new SimulatedPowerMeter("LF", new SimulatedMxg("N5182B", "B.01.05", "503"));

            Assert.Equal(CalTestStatusEnum.Failed, s.Run(207));
            Assert.Contains("Low Power Reading", s.Log.ToString());
            Assert.DoesNotContain("BB: RF FLATNESS MAGNITUDE 0", s.Dut.WrittenArrays);
        }

        [Fact]
        public void CoarseFlatness211WritesEveryAttenuatorStepAndMarksFinePending()
        {
            // The default firmware B.01.10 is the one whose filter row offers 211 and 213.
            var s = new Station();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(211));
            foreach (string step in SimulatedMxg.AttenuatorSteps)
                Assert.Contains(s.Dut.CalArrays["BB: RF FLATNESS " + step + " MAGNITUDE 6"], v => Math.Abs(v - 1) > 0.01);
            // Entry 3 of the config array is a stage marker that the flatness operations set and
            // check; 211 leaves it at -1.
            Assert.Equal(-1, s.Dut.CalArrays["BB: RF FLATNESS CONFIG"][3]);
            Assert.Contains("BB: ASYMMETRIC I FLATNESS MAGNITUDE", s.Dut.WrittenArrays);
        }

        [Theory]
        [InlineData(213)]
        [InlineData(214)]
        public void FineFlatnessRefinesTheRfRowsAndMarksThemDone(int op)
        {
            var s = new Station();
            // ToList takes a copy, so the comparison after the run is against the values from
            // before it.
            var before = s.Dut.CalArrays["BB: RF FLATNESS 0DB MAGNITUDE 2"].ToList();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(op));
            Assert.NotEqual(before, s.Dut.CalArrays["BB: RF FLATNESS 0DB MAGNITUDE 2"]);
            // Both 213 and 214 set the marker to 1.
            Assert.Equal(1, s.Dut.CalArrays["BB: RF FLATNESS CONFIG"][3]);
            Assert.DoesNotContain("Segment Crossover Correction magnitude violation.", s.Log.ToString());
            Assert.DoesNotContain("BB: RF FLATNESS 0DB PHASE 7", s.Dut.WrittenArrays); // above the 3 GHz unit's range
        }

        [Fact]
        public void FineFlatness213NeedsItsPrerequisiteMarked()
        {
            var s = new Station();
            // With the marker set to -1 by hand, 213 refuses to run and writes none of the
            // flatness rows.
            s.Dut.CalArrays["BB: RF FLATNESS CONFIG"][3] = -1;

            Assert.Equal(CalTestStatusEnum.Failed, s.Run(213));
            Assert.Contains("Prerequisite calibration not completed.", s.Log.ToString());
            Assert.DoesNotContain(s.Dut.WrittenArrays, a => a.StartsWith("BB: RF FLATNESS"));
        }

        [Fact]
        public void RfFlatness214RefusesFirmwareBefore110()
        {
            var s = new Station(firmware: "B.01.05");

            // 214 checks the firmware itself and fails without writing any array.
            Assert.Equal(CalTestStatusEnum.Failed, s.Run(214));
            Assert.Contains("Invalid FW for this algorithm.", s.Log.ToString());
            Assert.Empty(s.Dut.WrittenArrays);
        }

        [Fact]
        public void UserChannelFlatness250WritesTheUserRowsOverTheUserRange()
        {
            var s = new Station();
            // 250 needs the marker at 2, as operation 215 leaves it; the default bench lacks it,
            // as the last test shows.
            s.Dut.CalArrays["BB: RF FLATNESS CONFIG"][3] = 2;
            // The user range ends at 1.2 GHz.
            s.Dut.UserChannelCalStop_Hz = 1.2e9;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(250));
            Assert.Contains(s.Dut.CalArrays["BB: RF FLATNESS USER 5DB MAGNITUDE 1"], v => Math.Abs(v - 1) > 0.01);
            Assert.Equal(2, s.Dut.CalArrays["BB: RF FLATNESS USER CONFIG"][3]);
            // The user operation writes its own USER rows and leaves the factory row of the same
            // name unwritten.
            Assert.DoesNotContain("BB: RF FLATNESS 5DB MAGNITUDE 1", s.Dut.WrittenArrays);
        }

        [Fact]
        public void UserChannelFlatness250NeedsTheFactoryPowerMeterCalibrationFirst()
        {
            var s = new Station();

            // Unlike 213, a missing prerequisite here ends in Error rather than Failed.
            Assert.Equal(CalTestStatusEnum.Error, s.Run(250));
            Assert.Contains("Prerequisite calibration not completed.", s.Log.ToString());
            Assert.Contains(s.Dut.CommandLog, c => c.StartsWith("DIAG:ERR:REP 'Err_Cal_UserChanCorr_Failure'"));
        }
    }
}
