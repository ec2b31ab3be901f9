/*
 * Runs the user power operations against a simulated station: 301 and 302 verify power on channel
 * 0 or 1, and 307 and 308 write user flatness. The tests then read the log, the Dut command log,
 * the stored flatness arrays and the simulated LF meter. Fault cases first write flatness
 * corrections to the Dut, either to push the measured power out of limit or to starve the sensor.
 * The last test drives an operator abort through AbortingLog and builds its own Host instead of
 * using Station.
 */
using System;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
using MxgCalibration.Example;
using Xunit;

namespace MxgCalibration.Tests
{
    public class UserPowerOperationTests
    {
        [Theory]
        [InlineData(301, 0)]
        [InlineData(302, 1)]
        public void PowerVerifyChecksEveryLevelAndFrequencyOnItsChannel(int op, int channel)
        {
            var s = new Station();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(op));
            string log = s.Log.ToString();
            // Three times thirty result lines must start with the frequency prefix, and the sweep
            // must reach 2950.
            Assert.Equal(3 * 30, log.Split('\n').Count(l => l.StartsWith("Freq_MHz: ")));
            Assert.Contains("Freq_MHz: 2950", log);
            // After the run, the measured channel's sensor frequency is left at 2950e6 while the
            // other channel keeps 50e6.
            Assert.Equal(2950e6, s.Meter("LF").SensorFrequency_Hz[channel]);
            Assert.Equal(50e6, s.Meter("LF").SensorFrequency_Hz[1 - channel]);
            Assert.DoesNotContain("FAIL", log);
        }

        [Fact]
        public void PowerVerifyStopsAfterTwoPointsOutOfTheLimit()
        {
            var s = new Station();
            // A 0.8 correction at 150e6 exceeds the +-0.5 limit. The run must abort after exactly
            // two failing points and report the failure to the Dut.
            s.Dut.WriteDevice("CORR:FLAT:PAIR 50e6,0;:CORR:FLAT:PAIR 150e6,0.8;:CORR ON");

            Assert.Equal(CalTestStatusEnum.Aborted, s.Run(301));
            string log = s.Log.ToString();
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("Limit: +-0.5 FAIL")));
            Assert.Contains("Power Verify Aborted by user", log);
            Assert.Contains(s.Dut.CommandLog, c => c.StartsWith("DIAG:ERR:REP 'Err_Cal_Power_Verify_Failure'"));
        }

        [Fact]
        public void PowerVerifyOnChannelBOfAUsbSensorAborts()
        {
            var s = new Station();
            // Setting a sensor model with no channel B on index 1 must abort the run before any
            // frequency is measured.
            s.Meter("LF").SensorModel[1] = "U2004A";

            Assert.Equal(CalTestStatusEnum.Aborted, s.Run(302));
            Assert.Contains("This sensor does not have a channel B", s.Log.ToString());
            Assert.DoesNotContain("Freq_MHz: ", s.Log.ToString());
        }

        [Theory]
        [InlineData(307, 0)]
        [InlineData(308, 1)]
        public void UserFlatnessWritesTheCorrectionsThatFlattenTheOutput(int op, int channel)
        {
            var s = new Station();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(op));
            var freqs = s.Dut.CalArrays[SimulatedMxg.UserFlatnessFreqArray];
            var corrs = s.Dut.CalArrays[SimulatedMxg.UserFlatnessCorrArray];
            Assert.Equal(30, freqs.Count);
            // The written table holds thirty points from 100e6 to 3e9, and at least one correction
            // must exceed 0.1 in size.
            Assert.Equal(100e6, freqs.First());
            Assert.Equal(3e9, freqs.Last());
            Assert.Contains(corrs, c => Math.Abs(c) > 0.1);
            Assert.Equal(3e9, s.Meter("LF").SensorFrequency_Hz[channel]);

            // With the table switched on, an output of -20 must read -20 to two decimals at every
            // table frequency on the measured channel.
            s.Dut.UserFlatnessOn = true;
            s.Dut.RFState = true;
            s.Dut.Amplitude_dBm = -20;
            foreach (double f in freqs)
            {
                s.Dut.Frequency_Hz = f;
                Assert.Equal(-20, s.Meter("LF").Reading_dBm(channel), 2);
            }
        }

        [Theory]
        [InlineData(301, "Err_Cal_Power_Verify_Aborted")]
        [InlineData(307, "Err_Cal_Power_Verify_Aborted")]
        public void TooLittlePowerAtTheSensorAbortsTheHookupCheck(int op, string report)
        {
            var s = new Station();
            // A -65 correction at 1e9 starves the sensor. Both operations must abort with the same
            // report and leave the flatness frequencies as the single pair written here.
            s.Dut.WriteDevice("CORR:FLAT:PAIR 1e9,-65;:CORR ON");

            Assert.Equal(CalTestStatusEnum.Aborted, s.Run(op));
            Assert.Contains("Insufficient power", s.Log.ToString());
            Assert.Contains(s.Dut.CommandLog, c => c.StartsWith("DIAG:ERR:REP '" + report + "'"));
            Assert.Equal(new[] { 1e9 }, s.Dut.CalArrays[SimulatedMxg.UserFlatnessFreqArray]);
        }

        [Fact]
        public void PowerVerifyStopsAtTheNextPointWhenTheOperatorAborts()
        {
            // The trailing space limits the abort trigger to the 450 line. The log and the Host
            // reference each other, and that link must be in place before any matching line is
            // written.
            var log = new AbortingLog { AbortAt = "Freq_MHz: 450 " };
            log.Host = new Host(new SimulatedBench(), () => null, log);
            log.Host.Configuration.Flags["FullAutomation"] = "ON";

            Assert.Equal(CalTestStatusEnum.Aborted, log.Host.Run(new[] { 301 }).Single());
            // The point that triggered the abort is logged, but the run must stop before the next
            // point, 550.
            Assert.Contains("Freq_MHz: 450 ", log.ToString());
            Assert.DoesNotContain("Freq_MHz: 550 ", log.ToString());
        }
    }
}
