// Stand-in for the Agilent.Etms MXG adjustment driver: board revisions and the short ABUS read.
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    /// <summary>The MXG's boards, as the driver names them.</summary>
    public enum MxgBoardNameEnum { RF, BBG, SourceBoard, HWComponent, MW, REF }

    public partial interface ISourceAdjustment
    {
        /// <summary>Reads an ABUS node (V) with the given number of samples, one reading.</summary>
        double ReadAbus(string abusName, int numSamples);
    }

    public partial interface IMxgAdjustment
    {
        /// <summary>The hardware revision of a board.</summary>
        string ModuleOfRev(MxgBoardNameEnum board);
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public double ReadAbus(string abusName, int numSamples) => ReadAbus(abusName, numSamples, 0, 1);

        public string ModuleOfRev(MxgBoardNameEnum board) => Query("DIAG:INFO:BOARD:REV? " + board).Trim();
    }
}
