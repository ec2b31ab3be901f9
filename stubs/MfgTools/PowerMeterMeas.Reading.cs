// Stand-in for the CalTest Common power meter measurement helper: the settled power reading of a sensor.
using System;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Common.CommonTypes
{
    public partial class PowerMeterMeas
    {
        /// <summary>Two readings in a row that agree within this (dB) make a settled reading.</summary>
        public double SettlingTolerance_dB { get; set; } = 0.05;
        /// <summary>The wait (ms) before each reading.</summary>
        public int SettlingDelay_mS { get; set; }
        /// <summary>The last reading (dBm).</summary>
        public double MeasValue { get; private set; }

        /// <summary>Sets the sensor's frequency (MHz), for its cal factor, then reads the power.</summary>
        public double MakeMeas(double freq_MHz)
        {
            mSensor.Frequency_MHz = freq_MHz;
            return MakeMeas();
        }

        /// <summary>
        /// Reads the sensor until two readings in a row agree within the settling tolerance, at most the reading count;
        /// a reading below the minimum power is returned as the minimum.
        /// </summary>
        public double MakeMeas()
        {
            MiscUtils.sleep(SettlingDelay_mS);
            double last = mSensor.MeasPower();
            for (int i = 1; i < Math.Max(2, mNumReadings); i++)
            {
                MiscUtils.sleep(SettlingDelay_mS);
                double now = mSensor.MeasPower();
                bool settled = Math.Abs(now - last) <= SettlingTolerance_dB;
                last = now;
                if (settled) break;
            }
            MeasValue = Math.Max(last, mMinPower_dBm);
            return MeasValue;
        }
    }
}
