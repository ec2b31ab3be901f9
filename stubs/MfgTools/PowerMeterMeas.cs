// Stand-in for the CalTest Common measurement helper that reads a power sensor.
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A power measurement on a sensor with a setup name, a minimum power, correction use and reading count.</summary>
    public partial class PowerMeterMeas
    {
        protected readonly IPowerSensor mSensor;
        protected readonly string mSetupName;
        protected readonly double mMinPower_dBm;
        protected readonly bool mUseCorrection;
        protected readonly int mNumReadings;

        public PowerMeterMeas(IPowerSensor sensor, string setupName, double minPower_dBm, bool useCorrection, int numReadings)
        {
            mSensor = sensor;
            mSetupName = setupName;
            mMinPower_dBm = minPower_dBm;
            mUseCorrection = useCorrection;
            mNumReadings = numReadings;
        }
    }
}
