namespace Agilent.CalTest.Modules.MxgCalibration.MxgModResource
{
    /// <summary>
    /// Offset and gain parameters of the I/Q calibration. The module names the type (IqCal imports it) but reads
    /// none of its members.
    /// </summary>
    public class CalTestOffsetGainCalIqParams
    {
    }
}
