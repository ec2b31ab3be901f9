/*
 * Tests the calibration module itself rather than single measurements. The first class covers the
 * order and group names of the operation list, the DUT information service, and which status lines
 * and panels appear with the PADB flag. It also covers the log header and footer, and how the
 * sensor channel is chosen. The other two classes cover which operations each model and firmware
 * gets, how an operation's properties load once from a CSV file in the working directory, and the
 * connection prompt that full automation skips.
 */
using System.Linq;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.MxgCalibration;
using Xunit;

namespace MxgCalibration.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void ListPutsTheModulesOrderFirstThenTheRestAscendingWithGroupNames()
        {
            var s = new Station();
            var ids = s.Host.Module.GetOperationsIDs();

            // 147 comes before 303 although its number is higher, so it takes its place from the
            // module's own order; 303, 304 and 904 then follow in ascending order.
            Assert.True(ids.IndexOf(147) < ids.IndexOf(303));
            Assert.True(ids.IndexOf(303) < ids.IndexOf(304) && ids.IndexOf(304) < ids.IndexOf(904));
            Assert.Equal("MOAB Alignments", s.Host.Module.GetOperationGroupName(147));
            Assert.Equal("Miscellaneous Alignments", s.Host.Module.GetOperationGroupName(303));
            Assert.Equal("Diagnostic Routines", s.Host.Module.GetOperationGroupName(905));
            // The group name of 147 depends on the model, and another model gives a different one.
            Assert.Equal("RF/uW Alignments", new Station("N5183B").Host.Module.GetOperationGroupName(147));
        }

        [Fact]
        public void DutInfoIsReadFromTheDut()
        {
            // The option string is given with "1ea" in lower case.
            var s = new Station("N5172B", "B.01.20", "503,UNT,1ea");
            var info = (IDUTInfoService)s.Host.Module.GetService(typeof(IDUTInfoService));

            Assert.Equal("N5172B", info.ModelNumber);
            Assert.Equal("B.01.20", info.FWRevision);
            Assert.Equal(s.Dut.SerialNumber, info.SerialNumber);
            // OptionPresent("1EA") matches the lower-case option, so the match ignores case.
            Assert.True(info.OptionPresent("1EA"));
            Assert.False(info.OptionPresent("UNW"));
            // The service is made once, and the same instance comes back on every request.
            Assert.Same(info, s.Host.Module.GetService(typeof(IDUTInfoService)));
        }

        [Theory]
        [InlineData("On", true)]
        [InlineData("Off", false)]
        public void SequencePublishesPadbKeysOnlyWithThePadbFlag(string padb, bool published)
        {
            var s = new Station();
            // PADB is set to On or Off, and SITE is published only when PADB is on.
            s.Host.Configuration.Flags["PADB"] = padb;
            s.Host.Configuration.Flags["SITE"] = "Bench 7";

            Assert.Equal(CalTestStatusEnum.Passed, s.Host.Run(new[] { 147 }).Single());

            var lines = s.Host.Status.Lines;
            // The PADB panel and the PADB lines appear only with the flag on, while the Meas panel
            // and the Sequence record appear either way.
            Assert.Equal(published, s.Host.Module.Panels.ContainsKey("PADB Properties"));
            Assert.True(s.Host.Module.Panels.ContainsKey("Meas Properties"));
            Assert.Equal(published, lines.Contains("PADB [SequenceItem] PADB Site: SITE=Bench 7"));
            // The keys line must carry both the model and the DUT's serial number.
            Assert.Equal(published, lines.Any(l => l.StartsWith("Record [SequenceItem] PADB Keys:") && l.Contains("DEVICE=N5182B") && l.Contains("DEVICE_SERIAL_NUMBER=" + s.Dut.SerialNumber)));
            Assert.Contains("Record [Sequence] Sequence: ", lines);
        }

        [Fact]
        public void LogHeaderWrapsLongOptionStringsAndFooterGivesTheStatus()
        {
            // Twenty three-character options, O00 to O19, joined with commas make a 79-character
            // string.
            string options = string.Join(",", Enumerable.Range(0, 20).Select(i => "O" + i.ToString("00")));
            var s = new Station(options: options);

            s.Run(147);

            // Removing \r lets the checks use \n whatever line ending the writer produces.
            string log = s.Log.ToString().Replace("\r", "");
            // The first line holds 56 characters, 14 items of "Oxx," ending after O13. The rest is
            // indented by 20 spaces, the width of "Instrument Options: ".
            Assert.Contains("Instrument Options: " + options.Substring(0, 56) + "\n" + new string(' ', 20) + options.Substring(56) + "\n", log);
            Assert.Contains("ANA FPGA Revision:  20", log);
            Assert.Contains("Cal/Test Status:    PASSED", log);
        }

        /// <summary>
        /// The flag picks channel 1 for B or 2 and channel 0 for A; without the flag, 303 uses
        /// channel 0 and 304 uses channel 1.
        /// </summary>
        [Theory]
        [InlineData(303, "B", 1)]
        [InlineData(303, "2", 1)]
        [InlineData(304, "A", 0)]
        [InlineData(304, null, 1)]
        [InlineData(303, null, 0)]
        public void SensorChannelComesFromTheFlagOrElseTheOperationNumber(int op, string flag, int channel)
        {
            var s = new Station();
            if (flag != null) s.Host.Configuration.Flags["LF Channel"] = flag;

            Assert.Equal(CalTestStatusEnum.Passed, s.Run(op));
            // Exactly one zeroing runs; it clears the offset on the chosen channel and leaves the
            // other channel's offset nonzero.
            Assert.Equal(1, s.Meter("LF").ZeroCount);
            Assert.Equal(0, s.Meter("LF").ZeroOffset_W[channel], 15);
            Assert.NotEqual(0, s.Meter("LF").ZeroOffset_W[1 - channel]);
        }
    }
}

namespace MxgCalibration.Tests
{
    public class ModuleFilterAndSettingsTests
    {
        /// <summary>
        /// Each row lists operations that must appear for that model and firmware and operations
        /// that must not; an unknown firmware gets 204 and 207 but not 211 or 215, as B.01.05 does.
        /// </summary>
        [Theory]
        [InlineData("N5182B", "B.01.05", new[] { 120, 124, 200, 204, 205, 207 }, new[] { 131, 211, 212, 213, 215, 402, 425 })]
        [InlineData("N5182B", "B.01.10", new[] { 110, 116, 211, 212, 213, 215 }, new[] { 131, 204, 205, 207, 402 })]
        [InlineData("N5183B", "B.01.10", new[] { 110, 402, 425 }, new[] { 120, 121, 122, 123, 124, 200, 203, 211 })]
        [InlineData("N5172B", "B.01.10", new[] { 113, 115, 117, 203 }, new[] { 110, 111, 112, 114, 116, 402 })]
        [InlineData("N5182B", "unknown", new[] { 204, 207 }, new[] { 211, 215 })]
        public void OperationsAreFilteredByModelAndFirmware(string model, string firmware, int[] shown, int[] hidden)
        {
            var ids = new Station(model, firmware).Host.Module.GetOperationsIDs();

            Assert.All(shown, op => Assert.Contains(op, ids));
            Assert.All(hidden, op => Assert.DoesNotContain(op, ids));
        }

        /// <summary>
        /// Reads a public property by reflection, because the test holds operations only as object.
        /// </summary>
        private static object Property(object op, string name) => op.GetType().GetProperty(name).GetValue(op);

        [Fact]
        public void OperationPropertiesAreSetFromItsSerialFileWhenFirstMade()
        {
            var s = new Station();
            // A unique temporary directory keeps each test's serial files apart.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mxgcal-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            s.Host.Configuration.WorkingDirectory = dir;
            // Serial files are named Op<operation>Serial.csv, with one name,value pair per line.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "Op901Serial.csv"), new[] { "StartFreqMhz,250.5", "RunName,Eval7" });
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "Op203Serial.csv"), new[] { "IQCalType,caliqtype_dc" });

            object eval = s.Host.Module.GetCalTestAlgorithm(901);
            Assert.Equal(250.5, Property(eval, "StartFreqMhz"));
            Assert.Equal("Eval7", Property(eval, "RunName"));
            // The enum value is parsed regardless of case and prints in upper case.
            Assert.Equal("CALIQTYPE_DC", Property(s.Host.Module.GetCalTestAlgorithm(203), "IQCalType").ToString());

            // Rewriting the file after the first request changes nothing, because the operation is
            // cached and its file is read only when the operation is first made.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "Op901Serial.csv"), new[] { "StartFreqMhz,1" });
            Assert.Same(eval, s.Host.Module.GetCalTestAlgorithm(901));
            Assert.Equal(250.5, Property(eval, "StartFreqMhz"));
        }

        [Fact]
        public void ABadLineInTheSerialFileStopsReadingAndLeavesTheOperationUsable()
        {
            var s = new Station();
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mxgcal-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            s.Host.Configuration.WorkingDirectory = dir;
            // The unknown property on the second line ends reading, so the third line is never
            // applied.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "Op901Serial.csv"), new[] { "RunName,First", "NoSuchProperty,1", "StartFreqMhz,250.5" });

            object eval = s.Host.Module.GetCalTestAlgorithm(901);

            Assert.Equal("First", Property(eval, "RunName"));
            Assert.NotEqual(250.5, Property(eval, "StartFreqMhz"));
            // Reading stops without an error escaping, and the operation still runs and passes.
            Assert.Equal(Agilent.CalTest.Common.CalTestStatusEnum.Passed, s.Run(901));
        }
    }
}

namespace MxgCalibration.Tests
{
    public class OperatorPromptTests
    {
        [Theory]
        [InlineData(true, null, Agilent.CalTest.Common.CalTestStatusEnum.Passed, 0)]
        [InlineData(false, "1", Agilent.CalTest.Common.CalTestStatusEnum.Passed, 1)]
        [InlineData(false, "2", Agilent.CalTest.Common.CalTestStatusEnum.Aborted, 1)]
        public void ConnectionPromptIsAskedUnlessFullAutomationAndAbortEndsTheOperation(bool automation, string answer, Agilent.CalTest.Common.CalTestStatusEnum outcome, int prompts)
        {
            // Without full automation the host prompts; answer 1 continues and answer 2 aborts.
            var s = new Station(automation: automation);
            if (answer != null) s.Answers.Enqueue(answer);

            Assert.Equal(outcome, s.Run(301));
            // Full automation skips the prompt; otherwise it is asked once and must name the
            // sensor connection.
            Assert.Equal(prompts, s.Host.Sequence.Prompts.Count);
            Assert.All(s.Host.Sequence.Prompts, p => Assert.Contains("Connect the Power Sensor to the MXG RF Out", p));
        }
    }
}
