// Stand-in for the Agilent.Etms power sensor driver: the sensor's identity and a single power reading.
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface IPowerSensor
    {
        /// <summary>The model number of the sensor on the channel (U-series sensors are USB sensors).</summary>
        string ModelNumber { get; }
        /// <summary>True for a sensor with two measurement paths (E- and U-series), which reads down to -60 dBm.</summary>
        bool IsDualRange { get; }
        /// <summary>One power reading (dBm) at the channel's frequency.</summary>
        double MeasPower();
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class PowerSensorWithEPM
    {
        public string ModelNumber => Query("SERV:SENS" + ChannelNumber + ":TYPE?").Trim().Trim('"');

        public bool IsDualRange
        {
            get
            {
                string m = ModelNumber;
                return m.StartsWith("E") || m.StartsWith("U");
            }
        }

        public double MeasPower() => ReadPower_dBm();
    }
}
