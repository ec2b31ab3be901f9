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

            Assert.True(ids.IndexOf(147) < ids.IndexOf(303));
            Assert.True(ids.IndexOf(303) < ids.IndexOf(304) && ids.IndexOf(304) < ids.IndexOf(904));
            Assert.Equal("MOAB Alignments", s.Host.Module.GetOperationGroupName(147));
            Assert.Equal("Miscellaneous Alignments", s.Host.Module.GetOperationGroupName(303));
            Assert.Equal("Diagnostic Routines", s.Host.Module.GetOperationGroupName(905));
            Assert.Equal("RF/uW Alignments", new Station("N5183B").Host.Module.GetOperationGroupName(147));
        }

        [Fact]
        public void DutInfoIsReadFromTheDut()
        {
            var s = new Station("N5172B", "B.01.20", "503,UNT,1ea");
            var info = (IDUTInfoService)s.Host.Module.GetService(typeof(IDUTInfoService));

            Assert.Equal("N5172B", info.ModelNumber);
            Assert.Equal("B.01.20", info.FWRevision);
            Assert.Equal(s.Dut.SerialNumber, info.SerialNumber);
            Assert.True(info.OptionPresent("1EA"));
            Assert.False(info.OptionPresent("UNW"));
            Assert.Same(info, s.Host.Module.GetService(typeof(IDUTInfoService)));
        }

        [Theory]
        [InlineData("On", true)]
        [InlineData("Off", false)]
        public void SequencePublishesPadbKeysOnlyWithThePadbFlag(string padb, bool published)
        {
            var s = new Station();
            s.Host.Configuration.Flags["PADB"] = padb;
            s.Host.Configuration.Flags["SITE"] = "Bench 7";

            Assert.Equal(CalTestStatusEnum.Passed, s.Host.Run(new[] { 147 }).Single());

            var lines = s.Host.Status.Lines;
            Assert.Equal(published, s.Host.Module.Panels.ContainsKey("PADB Properties"));
            Assert.True(s.Host.Module.Panels.ContainsKey("Meas Properties"));
            Assert.Equal(published, lines.Contains("PADB [SequenceItem] PADB Site: SITE=Bench 7"));
            Assert.Equal(published, lines.Any(l => l.StartsWith("Record [SequenceItem] PADB Keys:") && l.Contains("DEVICE=N5182B") && l.Contains("DEVICE_SERIAL_NUMBER=" + s.Dut.SerialNumber)));
            Assert.Contains("Record [Sequence] Sequence: ", lines);
        }

        [Fact]
        public void LogHeaderWrapsLongOptionStringsAndFooterGivesTheStatus()
        {
            string options = string.Join(",", Enumerable.Range(0, 20).Select(i => "O" + i.ToString("00")));
            var s = new Station(options: options);

            s.Run(147);

            string log = s.Log.ToString().Replace("\r", "");
            Assert.Contains("Instrument Options: " + options.Substring(0, 56) + "\n" + new string(' ', 20) + options.Substring(56) + "\n", log);
            Assert.Contains("ANA FPGA Revision:  20", log);
            Assert.Contains("Cal/Test Status:    PASSED", log);
        }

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
            Assert.Equal(1, s.Meter("LF").ZeroCount);
            Assert.Equal(0, s.Meter("LF").ZeroOffset_W[channel], 15);
            Assert.NotEqual(0, s.Meter("LF").ZeroOffset_W[1 - channel]);
        }
    }
}
