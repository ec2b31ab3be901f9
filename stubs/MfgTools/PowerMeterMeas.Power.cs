// Stand-in for the CalTest Common power sensor measurement helper: the reading at a frequency.
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    public partial class PowerMeterMeas
    {
        /// <summary>The last value measured (dBm).</summary>
        public double MeasValue { get; protected set; }

        /// <summary>Sets the sensor's frequency (its cal factor) and reads the power (dBm), not below the setup's minimum.</summary>
        public double MakeMeas(double frequency_MHz)
        {
            mSensor.Frequency_MHz = frequency_MHz;
            return MakeMeas();
        }

        /// <summary>Reads the power (dBm) at the sensor's present frequency.</summary>
        public double MakeMeas()
        {
            MeasValue = Math.Max(mMinPower_dBm, mSensor.ReadPower_dBm());
            return MeasValue;
        }
    }
}
