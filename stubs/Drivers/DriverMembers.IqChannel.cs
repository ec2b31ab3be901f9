// Stand-in for the Agilent.Etms MXG adjustment and power sensor drivers: the members the I/Q channel calibrations call
// (numeric queries, power-on preset, sensor time-out, status and error queue).
using System;
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface IMxgAdjustment
    {
        /// <summary>Sends a query and reads its numeric answer; returns the answer as sent.</summary>
        string QueryDevice(string command, out double value);
        /// <summary>A power-on preset: the instrument reboots; returns when it answers again.</summary>
        void PowerOnPreset();
    }

    public partial interface IPowerSensor
    {
        int TimeOut_ms { get; set; }
        /// <summary>The next entry of the meter's error queue ("+0,No error" when empty).</summary>
        string GetError();
        void ClearStatus();
        void ClearErrorQueue();
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public string QueryDevice(string command, out double value)
        {
            string r = Query(command);
            value = double.Parse(r, NumberStyles.Float, CultureInfo.InvariantCulture);
            return r;
        }

        public void PowerOnPreset()
        {
            WriteDevice("SERV:PROD:PUP");
            for (int i = 0; ; i++)
            {
                try
                {
                    Query("*OPC?");
                    return;
                }
                catch (TimeoutException)
                {
                    if (i >= 600) throw;
                    System.Threading.Thread.Sleep(50);
                }
            }
        }
    }

    public partial class PowerSensorWithEPM
    {
        public int TimeOut_ms { get; set; } = 10000;

        public string GetError() => Query("SYST:ERR?");

        public void ClearStatus() => mIO.WriteDevice("*CLS");

        public void ClearErrorQueue()
        {
            for (int i = 0; i < 100 && GetError() != "+0,No error"; i++) { }
        }
    }
}
