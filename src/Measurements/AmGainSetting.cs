/*
 * Converts a fractional AM gain into values for two hardware latches, and reads them back into a
 * gain. The coarse gain DAC works in steps of 1/4096 and is rounded up, and the scale latch takes
 * up the overshoot. Both methods clip, apply the resolution and store the result in SettingValue.
 */
using System;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    class AmGainSetting : Setting
    {
        public AmGainSetting(ISourceAdjustment instrument) 
            : base("AM Gain", 0.0, 0.0, 0.999755859375, 0.000030517578125) 
        { mInstrument = instrument; }

        protected ISourceAdjustment mInstrument;

        /// <summary>
        /// These latch names are the keys for every WriteLatch and ReadLatch call in this class.
        /// </summary>
        string mAmAlcGainLatchName = "RF: ALC_AM_INPUT_GAIN_DAC";
        string mAmCalScaleLatchName = "RF: AM_CAL_SCALE";


        /// <summary>
        /// Applies the value in the argument.
        /// </summary>
        /// <param name="setting"> Desired setting. </param>
        public override void ApplySetting(double setting)
        {
            double settingValue = 0.0;
            settingValue = MiscUtils.clip(setting, this.SettingLowerLimit, this.SettingUpperLimit);
            settingValue = MiscUtils.applyResolution(settingValue, this.SettingResolution);

            // Rounding up means the coarse value is never below the setting, so the excess
            // alcLatchValue/4096 - settingValue lies in [0, 1/4096).
            int alcLatchValue = (int)Math.Ceiling(4096 * settingValue);
            // Example: a setting of 1/32768 gives alcLatchValue 1 and an excess of 7/32768, so
            // calScaleLatchValue = 65536 - 32761 = 32775. A zero excess gives 32768.
            Int32 calScaleLatchValue = 65536 - (Int32)Math.Round(32768 * (1.0 - ((((double)alcLatchValue) / 4096.0) - settingValue)));

            mInstrument.WriteLatch(mAmAlcGainLatchName, alcLatchValue);
            mInstrument.WriteLatch(mAmCalScaleLatchName, calScaleLatchValue);

            this.SettingValue = settingValue;
        }

        /// <summary>
        /// Reads the setting value from the instrument.
        /// </summary>
        /// <returns>The current setting value.</returns>
        public override double ReadSetting()
        {
            double setting = 0.0;

            double alcLatchValue = mInstrument.ReadLatch(mAmAlcGainLatchName);
            double calScaleValue = mInstrument.ReadLatch(mAmCalScaleLatchName);

            // This inverts ApplySetting. For the latches in that example, 1/4096 - (1 -
            // 32761/32768) gives back 1/32768.
            setting = (alcLatchValue / 4096.0) - (1.0 - (((double)65536 - calScaleValue) / 32768));
            setting = MiscUtils.clip(setting, this.SettingLowerLimit, this.SettingUpperLimit);

            setting = MiscUtils.applyResolution(setting, this.SettingResolution);
            this.SettingValue = setting;

            return setting;
        }
    }
}
