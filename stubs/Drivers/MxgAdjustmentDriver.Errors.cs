// Stand-in for the Agilent.Etms MXG adjustment driver: reading the instrument's error queue.
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface IMxgAdjustment
    {
        /// <summary>Reads the next error of the instrument's queue and returns its number (0: the queue is empty).</summary>
        int GetErrorNumber();
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public int GetErrorNumber()
        {
            string e = Query("SYST:ERR?");
            int comma = e.IndexOf(',');
            return int.Parse(comma < 0 ? e : e.Substring(0, comma), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
    }
}
