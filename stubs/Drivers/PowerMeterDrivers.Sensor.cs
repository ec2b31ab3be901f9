// Stand-in for the Agilent.Etms power sensor driver: sensor identity, settings and power reading of one meter channel.
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface IPowerSensor
    {
        /// <summary>The model number of the sensor on the channel (U-series sensors are USB sensors).</summary>
        string ModelNumber { get; }
        /// <summary>True for a sensor with two measurement paths (E- and U-series), which reads down to -60 dBm.</summary>
        bool IsDualRange { get; }
        double Frequency_MHz { get; set; }
        int Resolution { get; set; }
        int ReadingsPerSecond { get; set; }
        /// <summary>The averages per reading; -1 stands for auto averaging.</summary>
        int NumAverages { get; set; }
        void Reset();
        void SetAveragingToAuto();
        /// <summary>One power reading (dBm) at the channel's frequency.</summary>
        double MeasPower();
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class PowerSensorWithEPM
    {
        private double Number(string command) => double.Parse(Query(command), NumberStyles.Float, CultureInfo.InvariantCulture);
        private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        public string ModelNumber => Query("SERV:SENS" + ChannelNumber + ":TYPE?").Trim().Trim('"');

        public bool IsDualRange
        {
            get
            {
                string m = ModelNumber;
                return m.StartsWith("E") || m.StartsWith("U");
            }
        }

        public double Frequency_MHz
        {
            get => Number("SENS" + ChannelNumber + ":FREQ?") / 1e6;
            set => mIO.WriteDevice("SENS" + ChannelNumber + ":FREQ " + Num(value * 1e6));
        }

        public int Resolution
        {
            get => (int)Number("DISP:WIND" + ChannelNumber + ":RES?");
            set => mIO.WriteDevice("DISP:WIND" + ChannelNumber + ":RES " + value);
        }

        public int ReadingsPerSecond
        {
            get => (int)Number("SENS" + ChannelNumber + ":MRAT?");
            set => mIO.WriteDevice("SENS" + ChannelNumber + ":MRAT " + value);
        }

        public int NumAverages
        {
            get => Number("SENS" + ChannelNumber + ":AVER:COUN:AUTO?") != 0 ? -1 : (int)Number("SENS" + ChannelNumber + ":AVER:COUN?");
            set
            {
                if (value < 0) SetAveragingToAuto();
                else mIO.WriteDevice("SENS" + ChannelNumber + ":AVER:COUN:AUTO OFF;:SENS" + ChannelNumber + ":AVER:COUN " + value);
            }
        }

        public void Reset() => mIO.WriteDevice("*RST");

        public void SetAveragingToAuto() => mIO.WriteDevice("SENS" + ChannelNumber + ":AVER:COUN:AUTO ON");

        public double MeasPower() => Number("FETC" + ChannelNumber + "?");
    }
}
