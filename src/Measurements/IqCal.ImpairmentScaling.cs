/*
 * Measures baseband I/Q sensitivities on the device under test. Each one is found by iterating a
 * DAC latch until an ADC reading hits a target, then turning two (setting, reading) points into a
 * slope. CalIqImpairmentScaling builds four ADC readback objects, DAC wrappers for the
 * common-mode, main I/Q offset and SPIT offset DACs, and one iteration object per DAC that pairs
 * it with an ADC. It then runs three sections in a fixed order: common-mode coarse and fine, main
 * offset, and SPIT offset. Each section runs only while every earlier step passed, and the SPIT
 * section reuses the reading span from the offset section. Results go into four class-level
 * calibration arrays, which are logged and committed only when everything passed and no abort was
 * requested.
 */
using System;

using Agilent.CalTest.Common.CommonTypes;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

using Agilent.CalTest.ModuleCommon;

using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Standalone; using Agilent.TMFramework.ComponentModel; using Agilent.TMDeveloper.ComponentModel.Common; using Agilent.TMDeveloper.ComponentModel.Services;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        // Impairment Scaling cal


        #region CalIqImpairmentScaling
        private bool CalIqImpairmentScaling()
        {
            //always write a log function to indicate when a cal has entered and exited.
            Int32 calCirclePoint = 15;
            // These integers are passed unchanged to every AbusMeas constructor (calCirclePoint,
            // minurrDigits, ifampdlyExt) and to every MinimizeOffsetIteration (lo2AmpTimeDly);
            // calCirclePoint is also the third argument of each IqCirclePoint call.
            Int32 minurrDigits = 5;
            Int32 ifampdlyExt = 32;
            Int32 lo2AmpTimeDly = 35;

            Int32 i; Int32 dacSetting;

            // dMax, dMin, dCode and dRes are reassigned before each DAC group's constructors.
            // Because doubles pass by value, each object keeps the numbers it was built with.
            // dvalue is 0.0 when the iteration objects are built and later holds latch and ADC
            // readings.
            double dvalue = 0.0, dMax = 32768.0, dMin = 0.0, dCode = 65535.0, dRes = 1.0;
            double dOffset = 0.0;
            // reqIext is reassigned before each pair of iteration objects, so each group gets its
            // own value: 6800 for common-mode, 6200 for main offset and 62100 for SPIT offset.
            // mSlewRateEq goes unchanged to all six iterations.
            double reqIext = 0.0, mSlewRateEq = 0.0003;

            // Targets for the iterations: desiredMeasStep0 is the fine common-mode step,
            // desiredMeasStep8 the second main-offset point, and desiredMeasFS the coarse
            // full-scale common-mode point.
            double desiredMeasStep0 = 0.04, desiredMeasStep8 = 0.1;
            double desiredMeasFS = 1.5;

            // Each Dac1/Meas1 and Dac2/Meas2 pair holds the two points a slope is computed from.
            // Several are overwritten later with different points, so their meaning depends on
            // where in the method they are read.
            double extICmDac1 = 0.0, extICmMeas1 = 0.0, extICmDac2 = 0.0, extIcmMeas2 = 0.0;
            double extQCmDac1 = 0.0, extQcmMeas1 = 0.0, extQcmDac2 = 0.0, extQcmMeas2 = 0.0;
            double extIDac1 = 0.0, extIMeas1 = 0.0, extIDac2 = 0.0, extIMeas2 = 0.0;
            double extQDac1 = 0.0, extQMeas1 = 0.0, extQDac2 = 0.0, extQMeas2 = 0.0;
            // SPIT offset DAC settings before and after compensation; all four start at 0.0.
            double spitIOffsetDac1 = 0.0, spitIOffsetDac2 = 0.0, spitQOffsetDac1 = 0.0, spitQOffsetDac2 = 0.0;
            Int32 settingFormat;
            String logMessage = "";
            Boolean isPassed = false;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "*************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling() -> Begin  *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "*************************************************************************");

            // isPassed starts true only when the instrument reports no errors. Later steps AND
            // into it, and each section below runs only while it is still true.
            isPassed = !MxgUtilities.checkInstErrors(mDut);

            #region I/Q Impairment Scaling cal functions

            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");

            iqExtIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I", 0.0, calCirclePoint, minurrDigits, ifampdlyExt);
            iqExtQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q", 0.0, calCirclePoint, minurrDigits, ifampdlyExt);
            iqIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", 0.0, calCirclePoint, minurrDigits, ifampdlyExt);
            iqIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", 0.0, calCirclePoint, minurrDigits, ifampdlyExt);

            //initial value of BB: IQ_EXT_I_CM_DAC and BB: IQ_EXT_Q_CM_DAC
            dMax = 32768.0; dMin = 0.0; dCode = 65535.0; dRes = 1.0;
            // The common-mode DACs span 0 to 32768 over 65535 codes with step 1, and both start at
            // dMax. The same dMax is also passed to their iteration objects.
            iqExtICmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_I_CM_DAC", dMax, dMin, dCode, dRes);
            iqExtQCmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_CM_DAC", dMax, dMin, dCode, dRes);

            iqExtICmDacSettingObj.ApplySetting(dMax);   //32768 tpoints
            iqExtQCmDacSettingObj.ApplySetting(dMax);   //32768 tpoints

            reqIext = 6800.0;

            // Each iteration pairs one DAC with the ADC that reads its effect; dvalue and dOffset
            // are still 0.0 at this point.
            iqExtICmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC", iqExtICmDacSettingObj, iqExtIAbusMeasObj, dMax, dvalue, dOffset, mSlewRateEq, reqIext, lo2AmpTimeDly);
            iqExtQCmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC", iqExtQCmDacSettingObj, iqExtQAbusMeasObj, dMax, dvalue, dOffset, mSlewRateEq, reqIext, lo2AmpTimeDly);

            //initial value of BB: IQ_I_OFFSET_DAC and BB: IQ_Q_OFFSET_DAC
            dMax = 0.0; dMin = -1023.0; dCode = 1023.0; dRes = 1.0;
            iqIOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut, "BB: IQ_I_OFFSET_DAC", "BB: IQ_I_OFFSET_POLARITY", dMax, dMin, dCode, dRes);
            iqIOffsetDacSettingPolarityObj.ApplySetting(dMax);  //0 tpoints

            iqQOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut, "BB: IQ_Q_OFFSET_DAC", "BB: IQ_Q_OFFSET_POLARITY", dMax, dMin, dCode, dRes);
            iqQOffsetDacSettingPolarityObj.ApplySetting(dMax);  //0 tpoints

            reqIext = 6200.0;

            iqIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_OFFSET_DAC", iqIOffsetDacSettingPolarityObj, iqExtIAbusMeasObj, dMax, dvalue, dOffset, mSlewRateEq, reqIext, lo2AmpTimeDly);
            iqQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_Q_OFFSET_DAC", iqQOffsetDacSettingPolarityObj, iqExtQAbusMeasObj, dMax, dvalue, dOffset, mSlewRateEq, reqIext, lo2AmpTimeDly);

            //initial value of BB: SPIT_I_OFFSET_DAC and BB: SPIT_Q_OFFSET_DAC
            dMax = 32768.0; dMin = 0.0; dCode = 65535.0; dRes = 1.0;
            // The SPIT offset DACs reuse the common-mode range and start at 32768, but their
            // iterations read the internal ADC channels rather than the external ones.
            iqSpitIOffsetDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", dMax, dMin, dCode, dRes);
            iqSpitIOffsetDacSettingObj.ApplySetting(dMax);  //32768 tpoints

            iqSpitQOffsetDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", dMax, dMin, dCode, dRes);
            iqSpitQOffsetDacSettingObj.ApplySetting(dMax);  //32768 tpoints

            reqIext = 62100.0;

            iqSpitIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_I_OFFSET_DAC", iqSpitIOffsetDacSettingObj, iqIntIAbusMeasObj, dMax, dvalue, dOffset, mSlewRateEq, reqIext, lo2AmpTimeDly);
            iqSpitQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", iqSpitQOffsetDacSettingObj, iqIntQAbusMeasObj, dMax, dvalue, dOffset, mSlewRateEq, reqIext, lo2AmpTimeDly);

            mDut.WriteDevice(":SOUR:DM:CORR:OPT EXT");

            // Circle point 8 is the stimulus for the common-mode and first main-offset
            // measurements. The offset section switches to point 1 for one reading, then back to
            // 8.
            MxgUtilities.IqCirclePoint(mDut, 8, calCirclePoint, 1.0);

            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0); // write 0 - theis disables the fine settings bits inside the latch. 
            // fine parameter is disabled for the first run. 

            dvalue = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");  // Read the value from the latch
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", dvalue); // write to the latch. 
            mDut.OperationComplete();

            if (AbortRequested)
            {
                // An abort during setup returns false before any section runs. This skips every
                // IncrementProgress call and leaves all calibration arrays untouched.
                Status = PrimaryOutcome.ErrorAborted;
                isPassed = false;
                return isPassed;
            }

            // External DAC Offset DAC Calibration
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "\n\n" + "****** IQ EXT CM Offset DAC Calibration *****" + "\n");

            // First section: each common-mode DAC is driven to a 0 V reading and then to a
            // full-scale reading, which gives the coarse slopes. With fine mode enabled, a small
            // step from the 0 V point then gives the fine gain relative to the coarse slope.
            if (isPassed == true && !AbortRequested)
            {
                // ----------IMPAIRMENT SCALING set-up & measurement --------- // Do the Calibration and find the scaling factors, which is to be commited to the mainimpScaling array

                // The measurement point is zero VDC
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = 0.0;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0.0;
                // Plain assignment acts like &= here because the block runs only when isPassed is
                // already true. MeasValue is cleared before each call; afterwards SettingValue and
                // MeasValue are read back as the point's setting and reading.
                isPassed = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extICmDac1 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extICmMeas1 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                logMessage = "BB: IQ_EXT_I_CM_DAC value to adjust the Coarse Mode Ext I output to 0 VDC: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extIcmDac1: " + extICmDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extIcmMeas1: " + extICmMeas1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                // The measurement point is zero VDC
                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = 0.0;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extQCmDac1 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQcmMeas1 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                logMessage = "BB: IQ_EXT_Q_CM_DAC value to adjust the Coarse Mode Ext Q output to 0 VDC: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQcmDac1: " + extQCmDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQcmMeas1: " + extQcmMeas1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                // The measurement point is full scale
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = desiredMeasFS;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extICmDac2 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extIcmMeas2 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                logMessage = "BB: IQ_EXT_I_CM_DAC value to adjust the Coarse Mode Ext I output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extIcmDac2: " + extICmDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extIcmMeas2: " + extIcmMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                // The measurement point is full scale
                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = desiredMeasFS;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extQcmDac2 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQcmMeas2 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                logMessage = "BB: IQ_EXT_Q_CM_DAC value to adjust the Coarse Mode Ext Q output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQcmDac2: " + extQcmDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQcmMeas2: " + extQcmMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                // Coarse sensitivity is twice the DAC change over the reading change between the 0
                // V and full-scale points. Example: settings 32768 and 40000 with readings 0.0 and
                // 1.5 give 2 × 7232 / 1.5 ≈ 9642.7. Equal readings make the double division give
                // infinity or NaN rather than throw.
                mCalArrayImpairmentScaling[9] = 2 * (extICmDac2 - extICmDac1) / (extIcmMeas2 - extICmMeas1);
                mCalArrayImpairmentScaling[10] = 2 * (extQcmDac2 - extQCmDac1) / (extQcmMeas2 - extQcmMeas1);

                logMessage = "extICmDacSens: " + mCalArrayImpairmentScaling[9].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQCmDacSens: " + mCalArrayImpairmentScaling[10].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                // ------------------------


                // ---------- IQ EXT OUT FINE OFFSET GAINS set-up & measurement --------- 

                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1); // fine parameter need to be enabled! 

                // Returning both DACs to their 0 V settings starts the fine runs from the same
                // point that the fine-gain formula subtracts (extICmDac1, extICmMeas1).
                iqExtICmMinimizeOffsetIterationObj.ApplySetting(extICmDac1);
                iqExtQCmMinimizeOffsetIterationObj.ApplySetting(extQCmDac1);

                // Fine mode targets only desiredMeasStep0. extICmDac2 and extIcmMeas2 now hold the
                // fine point, overwriting the coarse full-scale values already used for indices 9
                // and 10.
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = desiredMeasStep0;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extICmDac2 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extIcmMeas2 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                logMessage = "BB: IQ_EXT_I_CM_DAC value to adjust the Fine Mode Ext I output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extICmDac2Fine: " + extICmDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extICmMeas2Fine: " + extIcmMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = desiredMeasStep0;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extQcmDac2 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQcmMeas2 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                logMessage = "BB: IQ_EXT_Q_CM_DAC value to adjust the Fine Mode Ext Q output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQCmDac2Fine: " + extQcmDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQCmMeas2Fine: " + extQcmMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                // Fine gain is the fine slope divided by the coarse slope, so indices 9 and 10
                // must already be set. Example: a fine DAC change of 500 over a reading change of
                // 0.04, with coarse sensitivity 9642.7, gives 2 × 500 / (0.04 × 9642.7) ≈ 2.59.
                mCalArrayExtOutFineOffsetGain[0] = 2 * (extICmDac2 - extICmDac1) / ((extIcmMeas2 - extICmMeas1) * mCalArrayImpairmentScaling[9]);
                mCalArrayExtOutFineOffsetGain[1] = 2 * (extQcmDac2 - extQCmDac1) / ((extQcmMeas2 - extQcmMeas1) * mCalArrayImpairmentScaling[10]);
                logMessage = "extICmDacSensFine: " + mCalArrayExtOutFineOffsetGain[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQCmDacSensFine: " + mCalArrayExtOutFineOffsetGain[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                // Fine mode is switched off, and both common-mode DACs are restored to their 0 V
                // settings before the offset section measures on the same external ADCs.
                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0); // fine parameter need to be disabled! 
                // ------------------------

                iqExtICmMinimizeOffsetIterationObj.ApplySetting(extICmDac1);
                iqExtQCmMinimizeOffsetIterationObj.ApplySetting(extQCmDac1);
            }

            // Progress advances once after each section, whether or not the section ran. An abort
            // here returns false with nothing committed.
            IncrementProgress();
            if (AbortRequested)
            {
                Status = PrimaryOutcome.ErrorAborted;
                isPassed = false;
                return isPassed;
            }


            // IQ Main Signal DAC Offset DAC Calibration
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "\n\n" + "****** IQ Main Signal DAC Offset DAC Calibration *****" + "\n");

            // Second section: each main offset DAC is driven to readings of 0.02 and then
            // desiredMeasStep8 on the external ADC, which gives a differential slope. A reading at
            // circle point 1 then scales that slope into a full-scale sensitivity.
            if (isPassed == true && !AbortRequested)
            {
                // ---------- IQ I/Q OFFSET DACs SENS set-up & measurement --------- 

                iqIOffsetMinimizeOffsetIterationObj.DesiredMeas = 0.02;
                iqIOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                // The first point's reading comes from a fresh MakeMeas call after the iteration;
                // the second point uses the MeasValue the iteration left.
                isPassed = IterationRoutines.minimizeOffset(iqIOffsetMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extIDac1 = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                extIMeas1 = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();

                iqIOffsetMinimizeOffsetIterationObj.DesiredMeas = desiredMeasStep8;
                iqIOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqIOffsetMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extIDac2 = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                extIMeas2 = iqIOffsetMinimizeOffsetIterationObj.MeasValue;
                logMessage = "iOffsetDac1: " + extIDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "iOffsetMeas1: " + extIMeas1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "iOffsetDac2: " + extIDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "iOffsetMeas2: " + extIMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                iqQOffsetMinimizeOffsetIterationObj.DesiredMeas = 0.02;
                iqQOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqQOffsetMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extQDac1 = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                extQMeas1 = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();

                iqQOffsetMinimizeOffsetIterationObj.DesiredMeas = desiredMeasStep8;
                iqQOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqQOffsetMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                extQDac2 = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                extQMeas2 = iqQOffsetMinimizeOffsetIterationObj.MeasValue;

                logMessage = "qOffsetDac1: " + extQDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "qOffsetMeas1: " + extQMeas1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "qOffsetDac2: " + extQDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "qOffsetMeas2: " + extQMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                // Same 2 × ΔDAC / Δreading form as the common-mode slopes. The spans extIMeas2 −
                // extIMeas1 and extQMeas2 − extQMeas1 are also the divisors in the SPIT section,
                // which therefore depends on these values.
                mCalArrayImpairmentScaling[11] = 2 * (extIDac2 - extIDac1) / (extIMeas2 - extIMeas1);
                mCalArrayImpairmentScaling[12] = 2 * (extQDac2 - extQDac1) / (extQMeas2 - extQMeas1);
                logMessage = "extIOffsetDiffSens: " + mCalArrayImpairmentScaling[11].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "extQOffsetDiffSens: " + mCalArrayImpairmentScaling[12].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                // ------------------------

                // ---------- IQ I/Q OFFSET DACs FS SENS set-up & measurement --------- 

                MxgUtilities.IqCirclePoint(mDut, 1, calCirclePoint, 1.0);

                // extICmMeas1 and extQcmMeas1 are reused to hold the readings taken right after
                // switching to circle point 1.
                extICmMeas1 = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();
                extQcmMeas1 = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();

                // Full-scale sensitivity is half the differential slope times the change from the
                // 0.02 reading, divided by 100. Example: index 11 of 400, a point-1 reading of 0.5
                // and extIMeas1 of 0.02 give 0.5 × 400 × 0.48 / 100 = 0.96.
                mCalArrayImpairmentScaling[0] = 0.5 * mCalArrayImpairmentScaling[11] * (extICmMeas1 - extIMeas1) / (100.0);
                mCalArrayImpairmentScaling[1] = 0.5 * mCalArrayImpairmentScaling[12] * (extQcmMeas1 - extQMeas1) / (100.0);
                logMessage = "iOffsetDacFS: " + extICmMeas1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "qOffsetDacFS: " + extQcmMeas1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "iOffsetDacFSSens: " + mCalArrayImpairmentScaling[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "qOffsetDacFSSens: " + mCalArrayImpairmentScaling[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                // ------------------------

                MxgUtilities.IqCirclePoint(mDut, 8, calCirclePoint, 1.0); // set it back to the original point

            } // isPassed == 1 && !AbortRequested


            IncrementProgress();
            if (AbortRequested)
            {
                Status = PrimaryOutcome.ErrorAborted;
                isPassed = false;
                return isPassed;
            }



            // IQ Spitfire Offset DAC Calibration
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "\n\n" + "****** IQ Spitfire Offset DAC Calibration *****" + "\n");
            // Third section: internal ADC readings are recorded as targets and the main offset
            // DACs are changed. Each SPIT DAC is then iterated until its internal reading returns
            // to its target, and the SPIT setting change over the section-two span gives its
            // sensitivity.
            if (isPassed == true && !AbortRequested)
            {
                //  ----------IMPAIRMENT SCALING set-up & measurement ---------

                dvalue = iqSpitIOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitIOffsetMinimizeOffsetIterationObj.DesiredMeas = dvalue;
                dvalue = iqSpitQOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitQOffsetMinimizeOffsetIterationObj.DesiredMeas = dvalue;

                iqIOffsetMinimizeOffsetIterationObj.ApplySetting(spitIOffsetDac1);
                iqQOffsetMinimizeOffsetIterationObj.ApplySetting(spitQOffsetDac1);
                // Each SPIT DAC's setting before compensation is captured as the first point of
                // its slope and as the value restored at the end of the section.
                spitIOffsetDac1 = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;
                spitQOffsetDac1 = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;

                logMessage = "spitIOffsetDac1: " + spitIOffsetDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "spitQOffsetDac1: " + spitQOffsetDac1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);


                iqSpitIOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqSpitIOffsetMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                spitIOffsetDac2 = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;
                logMessage = "spitIOffsetDac2: " + spitIOffsetDac2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                iqSpitQOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                isPassed &= IterationRoutines.minimizeOffset(iqSpitQOffsetMinimizeOffsetIterationObj, out settingFormat, out dacSetting);
                spitQOffsetDac2 = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;
                logMessage = "spitQOffsetDac2: " + spitQOffsetDac2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);


                // SPIT sensitivity is twice the SPIT setting change over the external reading span
                // from section two. Example: a change of 1200 codes over a span of 0.08 gives 2 ×
                // 1200 / 0.08 = 30000.
                mCalArrayISpitfireExtOfstSens[0] = 2 * (spitIOffsetDac2 - spitIOffsetDac1) / (extIMeas2 - extIMeas1);
                mCalArrayQSpitfireExtOfstSens[0] = 2 * (spitQOffsetDac2 - spitQOffsetDac1) / (extQMeas2 - extQMeas1);
                logMessage = "spitIOffsetDacSens: " + mCalArrayISpitfireExtOfstSens[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);
                logMessage = "spitQOffsetDacSens: " + mCalArrayQSpitfireExtOfstSens[0].ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMessage);

                // The SPIT sensitivities are also copied into indices 6 and 7 of the impairment
                // scaling array, so two committed arrays carry the same numbers.
                mCalArrayImpairmentScaling[6] = mCalArrayISpitfireExtOfstSens[0];
                mCalArrayImpairmentScaling[7] = mCalArrayQSpitfireExtOfstSens[0];

                // Both SPIT DACs go back to their pre-compensation settings; the circle point is
                // then left at 1.
                iqSpitIOffsetMinimizeOffsetIterationObj.ApplySetting(spitIOffsetDac1);
                iqSpitQOffsetMinimizeOffsetIterationObj.ApplySetting(spitQOffsetDac1);

                MxgUtilities.IqCirclePoint(mDut, 1, calCirclePoint, 1.0);
            }

            IncrementProgress();
            if (AbortRequested)
            {
                Status = PrimaryOutcome.ErrorAborted;
                isPassed = false;
                return isPassed;
            }

            #endregion I/Q Impairment Scaling cal functions

            #region load, verify, commit & end
            // A final instrument error check is ANDed in, so device errors raised by any step fail
            // the run.
            isPassed &= !MxgUtilities.checkInstErrors(mDut);

            if (AbortRequested)
            {
                // This branch is taken when an abort arrives after the last section's check;
                // status becomes aborted and no array is logged or committed.
                logMessage = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, logMessage);
                Status = PrimaryOutcome.ErrorAborted;
            }
            else if (isPassed)
            {
                // Reached only when every step passed and no abort was requested.
                logMessage = "\n\n" + "BB: IQ IMPAIRMENT SCALING Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);
                // Indices 0 through 12 are logged. This method writes only 0, 1, 6, 7 and 9
                // through 12, so the other indices show whatever the array held before.
                for (i = 0; i <= 12; i++)
                {
                    logMessage = i.ToString() + " :  " + mCalArrayImpairmentScaling[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);
                }

                logMessage = "\n" + "BB: IQ EXT OUT FINE OFFSET GAIN Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);
                for (i = 0; i < 2; i++)
                {
                    logMessage = i.ToString() + " :  " + mCalArrayExtOutFineOffsetGain[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);
                }

                logMessage = "\n" + "BB: IQ I SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);
                logMessage = "0 :  " + mCalArrayISpitfireExtOfstSens[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);

                logMessage = "\n" + "BB: IQ Q SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);
                logMessage = "0 :  " + mCalArrayQSpitfireExtOfstSens[0].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Simple, logMessage);

                // Each array is committed by its device name. The commit calls sit only in this
                // branch, so a failed or aborted run makes none.
                CommitModifiedArrayToDut(true, "BB: IQ IMPAIRMENT SCALING");
                CommitModifiedArrayToDut(true, "BB: IQ EXT OUT FINE OFFSET GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ I SPITFIRE EXT OFST SENS");
                CommitModifiedArrayToDut(true, "BB: IQ Q SPITFIRE EXT OFST SENS");

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "\nIQ Impairment Scaling Cal: CalIqImpairmentScaling() -> PASSED");
                Status = PrimaryOutcome.Passed;
                // calImpairmentScaleFlag records the outcome for the class: true after a commit,
                // false on failure, and left unchanged on a late abort.
                calImpairmentScaleFlag = true;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "\nIQ Impairment Scaling Cal: CalIqImpairmentScaling() -> FAILED");
                Status = PrimaryOutcome.Error;
                calImpairmentScaleFlag = false;
            }
            // This last progress step runs on pass, fail and late abort alike, so a run that
            // reaches the end makes four increments.
            IncrementProgress();


            #endregion load, verify, commit & end

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "***************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling() -> Complete *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "***************************************************************************");

            return isPassed;

        }  // end CalIqImpairmentScaling() submodule function
        #endregion


    } // end IqCal() class
} // end Agilent.CalTest.Modules.MxgCalibration.Measurements namespace
