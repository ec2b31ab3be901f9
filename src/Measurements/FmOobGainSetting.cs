/*
 * Applies an FM out-of-band gain value to one of two VCO loops through a diagnostic command, as a
 * Setting whose limits and resolution come from the constructor.
 */
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
   ///<summary>
   /// This class allows the user to set a new FM Out Of Band Gain for a specific VCO loop.
   ///</summary>
   ///<see cref="Setting"/>
   class FmOobGainSetting : Setting
   {
      public enum VcoLoop { FracN, Sum };

      protected IMxgAdjustment mInstrument;
      protected FmOobGainSetting.VcoLoop mLoop;
      protected bool mZeroInbandGain;

      public FmOobGainSetting(IMxgAdjustment instrument, VcoLoop loop, bool zeroInbandGain, double setting, double settingLowerLimit, double settingUpperLimit, double settingResolution)
         : base("FM OOB Gain Setting", setting, settingLowerLimit, settingUpperLimit, settingResolution)
      {
         mInstrument = instrument;
         mLoop = loop;
         mZeroInbandGain = zeroInbandGain;
      }

      public FmOobGainSetting.VcoLoop Loop { get { return mLoop; } }
      public bool ZeroInbandGain { get { return mZeroInbandGain; } set { mZeroInbandGain = value; } }

      /// <summary>
      /// The scale and offset latches are read, zeroed around the write and restored afterwards in
      /// reverse order, so they end at their earlier values. The input is clipped to the limits and
      /// rounded to the resolution; for example, 12 with an upper limit of 10 is sent as 10.
      /// SettingValue records what was sent, not what was asked for.
      /// </summary>
      public override void ApplySetting(double setting)
      {
         double appliedSetting = 0.0;
         double cachedScale = mInstrument.ReadLatch("RF: FM_CAL_SCALE");
         double cachedOffset = mInstrument.ReadLatch("RF: FM_CAL_OFFSET");

         // Set fm scale and offset values to zero.
         mInstrument.WriteLatch("RF: FM_CAL_SCALE", 0.0);
         mInstrument.WriteLatch("RF: FM_CAL_OFFSET", 0.0);

         // Constrain and round input setting.
         appliedSetting = Apa.MfgTools.MfgUtils.MiscUtils.clip(setting, SettingLowerLimit, SettingUpperLimit);
         appliedSetting = Apa.MfgTools.MfgUtils.MiscUtils.applyResolution(appliedSetting, SettingResolution);

         // Each loop uses its own test number; a loop value outside the enum sends nothing but
         // still records SettingValue.
         switch (mLoop)
         {
            case VcoLoop.FracN:
               mInstrument.WriteDevice(String.Format(System.Globalization.CultureInfo.InvariantCulture, ":DIAG:FMWR:TEST 3106,0,{0:e},''", appliedSetting));
               break;
            case VcoLoop.Sum:
               mInstrument.WriteDevice(String.Format(System.Globalization.CultureInfo.InvariantCulture, ":DIAG:FMWR:TEST 3107,0,{0:e},''", appliedSetting));
               break;
         }

         if (mZeroInbandGain)
            mInstrument.WriteLatch("RF: SYNTH_PRESTO_50", 0.0);

         mInstrument.WriteLatch("RF: FM_CAL_OFFSET", cachedOffset);
         mInstrument.WriteLatch("RF: FM_CAL_SCALE", cachedScale);

         MiscUtils.sleep(100);

         SettingValue = appliedSetting;
      }
   }
}
