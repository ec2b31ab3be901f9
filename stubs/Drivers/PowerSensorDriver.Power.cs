// Stand-in for the Agilent.Etms power sensor driver: measurement set-up and reading members.
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface IPowerSensor
    {
        void Reset();
        double Frequency_MHz { get; set; }
        string TriggerMode { get; set; }
        void SetAveragingToAuto();
        double Resolution { get; set; }
        void OperationComplete();
        int ReadingsPerSecond { get; set; }
        int NumAverages { get; set; }
        /// <summary>One power reading (dBm).</summary>
        double ReadPower_dBm();
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class PowerSensorWithEPM
    {
        private string Sens => "SENS" + ChannelNumber.ToString(CultureInfo.InvariantCulture);
        private static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        private double Number(string command) => double.Parse(Query(command), NumberStyles.Float, CultureInfo.InvariantCulture);

        public void Reset() => mIO.WriteDevice("*RST");

        public double Frequency_MHz
        {
            get => Number(Sens + ":FREQ?") / 1e6;
            set => mIO.WriteDevice(Sens + ":FREQ " + N(value * 1e6));
        }

        /// <summary>"FreeRun": continuous triggering; otherwise single.</summary>
        public string TriggerMode
        {
            get => Number("INIT" + ChannelNumber + ":CONT?") != 0 ? "FreeRun" : "Single";
            set => mIO.WriteDevice("INIT" + ChannelNumber + ":CONT " + (value == "FreeRun" ? "ON" : "OFF"));
        }

        public void SetAveragingToAuto() => mIO.WriteDevice(Sens + ":AVER:COUN:AUTO ON");

        public void OperationComplete() => Query("*OPC?");

        public double Resolution
        {
            get => Number("DISP:WIND" + ChannelNumber + ":RES?");
            set => mIO.WriteDevice("DISP:WIND" + ChannelNumber + ":RES " + value);
        }

        public int ReadingsPerSecond
        {
            get => (int)Number(Sens + ":MRAT?");
            set => mIO.WriteDevice(Sens + ":MRAT " + value);
        }

        /// <summary>Averaging count; -1 leaves the meter's automatic averaging.</summary>
        public int NumAverages
        {
            get => (int)Number(Sens + ":AVER:COUN?");
            set { if (value > 0) mIO.WriteDevice(Sens + ":AVER:COUN " + value); }
        }

        public double ReadPower_dBm() => Number("FETC" + ChannelNumber + "?");
    }
}
