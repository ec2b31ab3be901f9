/*
 * Tests the utility operations on a default station: calibration backup (147), power sensor zero
 * (303, 304) and sensor cal (305, 306) on the "LF" meter channels, and the power-up preset loops
 * (904, 905). The sensor tests check that only the selected channel changes. The loop test stops
 * the run from a background task.
 */
using System.Linq;
using System.Threading.Tasks;
using Agilent.CalTest.Common;
using Xunit;

namespace MxgCalibration.Tests
{
    public class UtilityOperationTests
    {
        [Fact]
        public void BackupCopiesTheStoredCalibrationFiles()
        {
            var s = new Station();
            s.Dut.StoredArrays["RF: TEST"] = new[] { 1.0, 2.0 }.ToList();
            s.Dut.CalArrays["RF: TEST"] = new[] { 5.0, 6.0 }.ToList();

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(147));
            // The backup must hold the stored values, not the computed ones.
            Assert.Equal(new[] { 1.0, 2.0 }, s.Dut.BackupArrays["RF: TEST"]);
        }

        [Theory]
        [InlineData(303, 0)]
        [InlineData(304, 1)]
        public void SensorZeroTurnsRfOffZerosItsChannelAndRestoresRf(int op, int channel)
        {
            var s = new Station();
            s.Dut.RFState = true;
            s.Dut.Amplitude_dBm = 0;
            // The other channel's offset is captured first so the test can show it stays
            // untouched.
            double other = s.Meter("LF").ZeroOffset_W[1 - channel];

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(op));
            Assert.Equal(0, s.Meter("LF").ZeroOffset_W[channel], 15);
            Assert.Equal(other, s.Meter("LF").ZeroOffset_W[1 - channel]);
            // RF must be back on after the zero.
            Assert.True(s.Dut.RFState);
        }

        [Theory]
        [InlineData(305, 0)]
        [InlineData(306, 1)]
        public void SensorCalCalibratesItsChannel(int op, int channel)
        {
            var s = new Station();
            Assert.Equal(CalTestStatusEnum.Passed, s.Run(op));
            Assert.True(s.Meter("LF").Calibrated[channel]);
            // The other channel must remain uncalibrated.
            Assert.False(s.Meter("LF").Calibrated[1 - channel]);
        }

        [Fact]
        public void SensorOperationWithoutTheSensorOnTheBenchEndsInError()
        {
            var s = new Station();
            s.Bench.Devices.Remove("LF");
            Assert.Equal(CalTestStatusEnum.Error, s.Run(303));
            Assert.Contains("could not find a match for LF", s.Log.ToString());
        }

        [Theory]
        [InlineData(904, "hard")]
        [InlineData(905, "soft")]
        public void PowerUpPresetLoopRunsUntilTheOperatorAborts(int op, string kind)
        {
            var s = new Station();
            // A short boot time lets the loop repeat quickly.
            s.Dut.BootTime = System.TimeSpan.FromMilliseconds(5);
            // The task polls the preset count and requests an abort after three presets, so the
            // run ends Aborted and the log holds a "Loop 3" line.
            Task.Run(() =>
            {
                while (s.Dut.PresetCount < 3) System.Threading.Thread.Sleep(5);
                s.Host.Running.RequestAbort();
            });

            Assert.Equal(CalTestStatusEnum.Aborted, s.Run(op));
            Assert.Contains("Loop 3 - Performing a " + kind + " power up preset", s.Log.ToString());
            Assert.Contains("No Instrument Errors Found.", s.Log.ToString());
        }
    }
}
