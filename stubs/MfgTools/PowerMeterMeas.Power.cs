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

        /// <summary>Reads the power (dBm) at the sensor's present frequency; settled readings when a tolerance is set.</summary>
        public double MakeMeas()
        {
            double reading = mSensor.ReadPower_dBm();
            for (int i = 0; SettlingTolerance_dB > 0 && i < 10; i++)
            {
                Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(SettlingDelay_mS);
                double next = mSensor.ReadPower_dBm();
                bool settled = Math.Abs(next - reading) <= SettlingTolerance_dB;
                reading = next;
                if (settled) break;
            }
            MeasValue = Math.Max(mMinPower_dBm, reading);
            return MeasValue;
        }
    }
}
