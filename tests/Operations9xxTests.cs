/*
 * Holds AbortingLog, a StringWriter that requests an abort of the running operation once a chosen
 * text is written, along with tests for diagnostic operations 900 to 903. The ALC eval tests write
 * a small sweep CSV into a fresh temp directory set as the station's working directory, run the
 * operation, and parse the CSV tables it leaves there with Table. The Kv profile tests use KvRows
 * to parse the three-number lines from the log. Expected Kv rows are derived from the Dut's
 * free-running frequency and Kv.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.Simulation;
using MxgCalibration.Example;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>A log that asks the running operation to stop once a given text is written.</summary>
    internal class AbortingLog : StringWriter
    {
        /// <summary>
        /// Host must be assigned before any line containing AbortAt is written. Running may be
        /// null, in which case no abort is requested.
        /// </summary>
        public Host Host;
        /// <summary>
        /// AbortAt must be non-null, because string.Contains throws on a null argument.
        /// </summary>
        public string AbortAt;

        public override void WriteLine(string value)
        {
            // Writing first keeps the triggering line in the log, which the abort tests then
            // assert on.
            base.WriteLine(value);
            if (value != null && value.Contains(AbortAt)) Host.Running?.RequestAbort();
        }
    }

    public class DiagnosticOperationTests
    {
        /// <summary>A station whose working directory holds a short ALC eval sweep for the given operation.</summary>
        private static Station AlcEvalStation(int op)
        {
            var s = new Station();
            // A GUID-named temp directory keeps each test's CSV files apart.
            string dir = Path.Combine(Path.GetTempPath(), "alceval-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The sweep covers 1000 and 2000, two eval DAC values (1000 and 3000) and seven
            // reference DAC values from 10000 to 40000 in steps of 5000. The file name embeds the
            // operation number.
            File.WriteAllText(Path.Combine(dir, "Op" + op + "Serial.csv"),
                "StartFreqMhz,1000\nStopFreqMhz,2000\nFreqStepMhz,1000\nEvalDacStart,1000\nEvalDacStop,3000\nEvalDacStep,2000\n" +
                "RefDacStart,10000\nRefDacStop,40000\nRefDacStep,5000\nRunName,T\n");
            s.Host.Configuration.WorkingDirectory = dir;
            return s;
        }

        /// <summary>
        /// Reads a CSV from the working directory, drops the header line and the first field of
        /// each row, and parses the rest with the invariant culture so the numbers parse the same
        /// under any locale.
        /// </summary>
        private static double[][] Table(Station s, string name) =>
            File.ReadAllLines(Path.Combine(s.Host.Configuration.WorkingDirectory, name)).Skip(1)
                .Select(l => l.Split(',').Skip(1).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();

        [Fact]
        public void AlcEvalUsingAbusRecordsTheLoopIntegratorAgainstTheReferenceDac()
        {
            var s = AlcEvalStation(901);

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(901));
            // Seven rows match the seven reference DAC steps. Each step must raise both columns by
            // 0.8 to 1.4, and column 0 starts below column 1.
            double[][] volts = Table(s, "TRawDataBULKR1000MHz.csv");
            Assert.Equal(7, volts.Length);
            for (int i = 1; i < volts.Length; i++)
                Assert.All(new[] { 0, 1 }, c => Assert.InRange(volts[i][c] - volts[i - 1][c], 0.8, 1.4));
            Assert.True(volts[0][0] < volts[0][1]);
        }

        [Theory]
        [InlineData(902)]
        [InlineData(903)]
        public void AlcEvalMeasuresTheDetectorSlopeInCountsPerDb(int op)
        {
            var s = AlcEvalStation(op);

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(op));
            foreach (string freq in new[] { "1000", "2000" })
            {
                double[][] slope = Table(s, "TSlopeBULKR" + freq + "MHz.csv");
                // Slope tables have six rows, one fewer than the reference steps. In every row,
                // column 0 must lie between 650 and 850 and column 1 must be above it.
                Assert.Equal(6, slope.Length);
                Assert.All(slope, row => Assert.InRange(row[0], 650, 850));
                Assert.All(slope, row => Assert.True(row[1] > row[0]));
            }
        }

        [Theory]
        [InlineData(902, "SA")]
        [InlineData(903, "LF")]
        public void AlcEvalWithoutItsInstrumentOnTheBenchEndsInError(int op, string device)
        {
            var s = AlcEvalStation(op);
            // Removing the SA for 902 or the LF meter for 903 must end the run in Error with no
            // slope file written.
            s.Bench.Devices.Remove(device);

            Assert.Equal(CalTestStatusEnum.Error, s.Run(op));
            Assert.False(File.Exists(Path.Combine(s.Host.Configuration.WorkingDirectory, "TSlopeBULKR1000MHz.csv")));
        }

        /// <summary>
        /// Splits each log line into words on spaces, tabs and carriage returns, keeps only lines
        /// of exactly three numbers, and parses them with the invariant culture.
        /// </summary>
        private static double[][] KvRows(string log) =>
            log.Split('\n').Select(l => l.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(w => w.Length == 3 && w.All(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                .Select(w => w.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();

        [Fact]
        public void ReferenceKvProfileStepsTheReferenceAcrossTheLockRange()
        {
            var s = new Station();
            // The lock range is the free-running frequency plus or minus ten times Kv.
            double lowest = s.Dut.RefVcoFree_Hz - 10 * s.Dut.RefVcoKv_HzPerV, highest = s.Dut.RefVcoFree_Hz + 10 * s.Dut.RefVcoKv_HzPerV;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(900));
            double[][] rows = KvRows(s.Log.ToString());
            // The first row is the lowest bound rounded up to a multiple of 10, plus one more step
            // of 10; for example a bound of 99997995 gives 99998010. The last row is the highest
            // bound rounded down to a multiple of 10.
            Assert.Equal(Math.Ceiling(lowest / 10) * 10 + 10, rows.First()[0]);
            Assert.Equal(Math.Floor(highest / 10) * 10, rows.Last()[0]);
            // Every measured Kv must fall between 98% and 100% of the model's Kv, and the
            // reference must end locked.
            Assert.All(rows, r => Assert.InRange(r[2], 0.98 * s.Dut.RefVcoKv_HzPerV, 1.0 * s.Dut.RefVcoKv_HzPerV));
            Assert.False(s.Dut.ReferenceUnlocked);
        }

        [Fact]
        public void ReferenceKvProfileStopsWhenTheOperatorAborts()
        {
            // Aborting on the log line for 99998000 must leave that value as the last row parsed
            // from the log.
            var log = new AbortingLog { AbortAt = "99998000" };
            log.Host = new Host(new SimulatedBench(), () => null, log);
            log.Host.Configuration.Flags["FullAutomation"] = "ON";

            Assert.Equal(CalTestStatusEnum.Aborted, log.Host.Run(new[] { 900 }).Single());
            Assert.Equal(99998000, KvRows(log.ToString()).Last()[0]);
        }
    }
}
