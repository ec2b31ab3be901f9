// Stand-in for the Agilent.Etms power meter and sensor drivers: speak SCPI to the meter behind an IDirectIO.
using System;
using System.Globalization;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.SS
{
    /// <summary>One channel of an EPM-style power meter with its sensor.</summary>
    public partial class PowerSensorWithEPM : IPowerSensor
    {
        protected readonly IDirectIO mIO;

        public PowerSensorWithEPM(IDirectIO io)
        {
            mIO = io ?? throw new ArgumentNullException(nameof(io), "The bench has no instrument for this driver");
        }

        public PwrMtrChannel Channel { get; set; } = PwrMtrChannel.CHA;

        protected int ChannelNumber => Channel == PwrMtrChannel.CHB ? 2 : 1;

        protected string Query(string command)
        {
            mIO.WriteDevice(command);
            string r = "";
            mIO.ReadDevice(ref r);
            return r;
        }

        protected bool NoError()
        {
            bool ok = true;
            while (int.Parse(Query("SYST:ERR:COUN?"), CultureInfo.InvariantCulture) > 0)
            {
                Query("SYST:ERR?");
                ok = false;
            }
            return ok;
        }

        public bool ZeroMeter()
        {
            NoError();
            mIO.WriteDevice("CAL" + ChannelNumber + ":ZERO:AUTO ONCE");
            Query("*OPC?");
            return NoError();
        }

        public bool CalMeter()
        {
            NoError();
            mIO.WriteDevice("CAL" + ChannelNumber + ":AUTO ONCE");
            Query("*OPC?");
            return NoError();
        }
    }

    /// <summary>A power meter driver.</summary>
    public partial class PowerMeterDriver : IPowerMeter
    {
        protected readonly IDirectIO mIO;

        public PowerMeterDriver(IDirectIO io)
        {
            mIO = io ?? throw new ArgumentNullException(nameof(io), "The bench has no instrument for this driver");
        }
    }
}
