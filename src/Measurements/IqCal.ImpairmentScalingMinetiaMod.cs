/*
 * Calibrates IQ impairment scaling by stepping DAC settings, reading ABUS measurements at each
 * setting, and turning each pair of (setting, measurement) points into a sensitivity stored in
 * calibration arrays. The one method runs in a fixed order: it builds the measurement and DAC
 * objects, sweeps the common-mode DACs, sweeps the main I/Q offset DACs, sweeps the Spitfire
 * offset DACs, writes back the saved bypass latch and, only on success, commits four arrays to the
 * device. One statusOk flag is chained through every step, so a failure anywhere sends the run to
 * the Fail path. The vOutDC locals carry settings and readings from one section into the next, and
 * the Spitfire section reuses the voltage change recorded by the main offset section. For these
 * reasons the sections can't be reordered freely.
 */
using System;
using System.Windows.Forms;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.Padb;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMFramework.ComponentModel;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        /// <summary>
        /// Returns statusOk and sets Status to Pass, Fail or Abort to match. An abort seen at any
        /// checkpoint before the bypass latch is written back returns false at once. The in-memory
        /// arrays are filled section by section as each section runs, but they are committed to the
        /// device only on the pass path.
        /// </summary>
        private bool CalIqImpairmentScaling_MinetiaMod()
        {
            // MxgImpairmentScaling
            int impResultsLen = 16;
            // numIter and abusIterations go unchanged into every AbusMeas object, and deltaSetting
            // goes into every MinimizeOffsetIteration object, so changing one of them affects all
            // three sweeps at once.
            int numIter = 5;
            int abusIterations = 32;
            int deltaSetting = 35;

            int settingDac;
            int passFailStatus;
            int extOutEnableFlag;
            int i;

            // settingMinValue, settingMaxValue and settingIncValue are reused scratch values. They
            // are reassigned before each group of DacSetting and iteration constructions, so each
            // object keeps whatever values were in force when it was built.
            double settingMinValue = 0, settingMaxValue = 32768, settingIncValue;
            double cmSettingIncValue;
            double minVolts = 0, stepVolts = 0;
            // Every iteration object gets targetTolerance. The other values are used as targets:
            // coarseStepVoltFactor (2.5) for the second I/Q common-mode pass, fineStepVoltFactor
            // (5) for the second IBar/QBar pass, fineTargetTolerance (0.05) for the fine-mode pass
            // and iOffsetDacNomTol (0.1) for the main offset DACs.
            double desiredMeas, targetTolerance = 0.0003, coarseStepVoltFactor = 2.5, fineStepVoltFactor = 5, fineTargetTolerance = .05, iOffsetDacNomTol = .1;

            // local variables

            double vOutDC_IPlus1 = 0;
            // Each 1/2 pair holds the first and second point of one two-point sweep: the CM
            // variables hold DAC settings and the Plus/Minus variables hold measurements. The
            // offset and Spitfire sections reuse the I/Q CM and Plus variables, so each section
            // overwrites what the previous one left.
            double vOutDC_IPlus2 = 0;

            double vOutDC_QPlus1 = 0;
            double vOutDC_QPlus2 = 0;

            double vOutDC_IMinus1 = 0;
            double vOutDC_IMinus2 = 0;

            double vOutDC_QMinus1 = 0;
            double vOutDC_QMinus2 = 0;

            double vOutDC_ICM1 = 0;
            double vOutDC_ICM2 = 0;

            double vOutDC_QCM1 = 0;
            double vOutDC_QCM2 = 0;

            double vOutDC_IBarCM1 = 0;
            double vOutDC_IBarCM2 = 0;

            double vOutDC_QBarCM1 = 0;
            double vOutDC_QBarCM2 = 0;

            // These readings are taken with circle point 1 and feed the full-scale entries 0 and
            // 1.
            double iqIOffsetDacResult;
            double iqQOffsetDacResult;

            // These stay 0 until the Spitfire section first applies them, so that first apply
            // drives the main offset DACs to 0.
            double spitIOffsetDac1 = 0;
            double spitQOffsetDac1 = 0;

            // Holds the bypass latch as read before it is cleared. Its rounded int copy is written
            // back after the last sweep.
            double prevIBypSetting;
            // Passed both to every AbusMeas object and to each IqCirclePoint call.
            int signalPointToCenter = 15;

            string calSummaryString = "";

            bool statusOk = false;

            /***********************Print Start of IQ Impairment Scaling Cal and check for Instrument Errors*************************************/

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "**********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling -> Begin *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "**********************************************************************");

            // statusOk starts as the negation of the error check. When it starts false, all three
            // calibration blocks are skipped and the method ends on the Fail path.
            statusOk = !MxgUtilities.checkInstErrors(mDut);

            /***********************Setup for IQ Impairment Cal************/

            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");  // 0=RMS , 1=PEAK, change DGainRatio to 0

            // save IQ bypass flag
            prevIBypSetting = mDut.ReadLatch("BB: IQ_EXT_OUT_ENABLE");
            // Convert.ToInt32 rounds the double to the nearest integer, with halves going to even.
            // A latch read of 1.0 is therefore restored as 1.
            extOutEnableFlag = Convert.ToInt32(prevIBypSetting);

            // disable IQ bypass
            mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", 0);

            /*******************************/
            //setup the ABUS Measurements **/
            /*******************************/

            // define the measurements

            iqExtIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I", settingMinValue, signalPointToCenter, numIter, abusIterations);
            // All six ABUS measurements are built with settingMinValue, which is still 0 here. It
            // is reassigned right after for the DAC objects.
            iqExtQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q", settingMinValue, signalPointToCenter, numIter, abusIterations);

            iqExtIBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I_BAR", settingMinValue, signalPointToCenter, numIter, abusIterations);
            iqExtQBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q_BAR", settingMinValue, signalPointToCenter, numIter, abusIterations);

            iqIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", settingMinValue, signalPointToCenter, numIter, abusIterations);
            iqIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", settingMinValue, signalPointToCenter, numIter, abusIterations);

            settingMinValue = 32768;
            settingMaxValue = 0;
            settingIncValue = 65535;
            cmSettingIncValue = 1;


            iqExtICmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_I_CM_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);
            iqExtQCmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_CM_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);

            settingMinValue = 8192;

            iqExtIBarCmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_IQ_CAL_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);
            iqExtQBarCmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_BAR_CM_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);

            // settingMinValue is 8192 at this point, so all four common-mode DACs start at 8192,
            // including the two built with 32768. The four common-mode iteration objects below
            // also receive 8192 as their start setting.
            iqExtICmDacSettingObj.ApplySetting(settingMinValue);
            iqExtQCmDacSettingObj.ApplySetting(settingMinValue);
            iqExtIBarCmDacSettingObj.ApplySetting(settingMinValue);
            iqExtQBarCmDacSettingObj.ApplySetting(settingMinValue);

            // Each desiredMeas handed to a constructor here and below is replaced through
            // DesiredMeas before every minimizeOffset call, so none of these constructor values
            // ever drives a sweep in this method.
            desiredMeas = 68000;
            iqExtICmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC", iqExtICmDacSettingObj, iqExtIAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);

            iqExtQCmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC", iqExtQCmDacSettingObj, iqExtQAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);

            desiredMeas = -850;
            iqExtIBarCmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_IQ_CAL_DAC", iqExtIBarCmDacSettingObj, iqExtIBarAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);

            iqExtQBarCmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_QBAR_CM_DAC", iqExtQBarCmDacSettingObj, iqExtQBarAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);

            //define the  fixed settings

            settingMinValue = 0;
            // The main offset DACs are built with min 0, max -1023 and increment 1023, and are
            // applied at 0. That 0 becomes the first point of the main offset sweep.
            settingMaxValue = -1023;
            settingIncValue = 1023;
            cmSettingIncValue = 1;

            iqIOffsetDacSettingObj = new DacSetting(mDut, "BB: IQ_I_OFFSET_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);
            iqIOffsetDacSettingObj.ApplySetting(settingMinValue);

            iqQOffsetDacSettingObj = new DacSetting(mDut, "BB: IQ_Q_OFFSET_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);
            iqQOffsetDacSettingObj.ApplySetting(settingMinValue);

            desiredMeas = 6200;
            iqIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_OFFSET_DAC", iqIOffsetDacSettingObj, iqExtIAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);

            iqQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_Q_OFFSET_DAC", iqQOffsetDacSettingObj, iqExtQAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);


            // The Spitfire DACs reuse the coarse common-mode range values and start at 32768.
            settingMinValue = 32768;
            settingMaxValue = 0;
            settingIncValue = 65535;
            cmSettingIncValue = 1;

            iqSpitIOffsetDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);
            iqSpitIOffsetDacSettingObj.ApplySetting(settingMinValue);

            iqSpitQOffsetDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", settingMinValue, settingMaxValue, settingIncValue, cmSettingIncValue);
            iqSpitQOffsetDacSettingObj.ApplySetting(settingMinValue);

            desiredMeas = 62100;
            iqSpitIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_I_OFFSET_DAC", iqSpitIOffsetDacSettingObj, iqIntIAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);

            iqSpitQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", iqSpitQOffsetDacSettingObj, iqIntQAbusMeasObj, settingMinValue, minVolts, stepVolts, targetTolerance, desiredMeas, deltaSetting);

            // Circle point 8 is the state during the common-mode and offset sweeps. The full-scale
            // reading switches it to 1 and then back to 8.
            MxgUtilities.IqCirclePoint(mDut, 8, signalPointToCenter, 1);
            // The first two common-mode passes run with the fine latch at 0. Fine mode is turned
            // on only for the third pass and turned off again after it.
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);

            // external I gain is the master.  Take it off its reference and set the Q to I
            vOutDC_QBarCM2 = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", vOutDC_QBarCM2);

            // Called after all setup writes and before the first abort check and the first
            // measurement.
            mDut.OperationComplete();

            if (AbortRequested)
            {
                // Set status of result to aborted
                Status = PrimaryOutcome.Abort;
                // An abort here happens before any sweep has run: Status becomes Abort and false
                // is returned at once.
                statusOk = false;
                return statusOk;
            }

            /*******************************/
            /*Sweep External IxQ DAC Offset*/
            /*******************************/

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "\n\n****** IQ EXT CM Offset DAC Calibration *****\n");

            // First common-mode pass: each of the four DACs is minimized toward a desired
            // measurement of 0, which gives the first (setting, measurement) point for each
            // channel.
            if ((statusOk == true) && (AbortRequested == false))
            {
                // MeasValue is cleared before every minimizeOffset run in this method. The setting
                // and measurement are read back from the object right after each call.
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = 0;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0;

                // This first call assigns statusOk directly. Later calls put minimizeOffset on the
                // left of &&, so every sweep still runs after an earlier failure and only the
                // combined flag records it. The settingDac and passFailStatus outputs are
                // overwritten by each call and never read.
                statusOk = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out settingDac, out passFailStatus);
                vOutDC_ICM1 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_IPlus1 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extIcmDac1: " + vOutDC_ICM1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                calSummaryString = "extIcmMeas1: " + vOutDC_IPlus1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = 0;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_QCM1 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_QPlus1 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extQcmDac1: " + vOutDC_QCM1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                calSummaryString = "extQcmMeas1: " + vOutDC_QPlus1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqExtIBarCmMinimizeOffsetIterationObj.DesiredMeas = 0;
                iqExtIBarCmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtIBarCmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_IBarCM1 = iqExtIBarCmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_IMinus1 = iqExtIBarCmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extIBarcmDac1: " + vOutDC_IBarCM1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                calSummaryString = "extIBarcmMeas1: " + vOutDC_IMinus1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqExtQBarCmMinimizeOffsetIterationObj.DesiredMeas = 0;
                iqExtQBarCmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtQBarCmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_QBarCM1 = iqExtQBarCmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_QMinus1 = iqExtQBarCmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extQBarcmDac1: " + vOutDC_QBarCM1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                calSummaryString = "extQBarcmMeas1: " + vOutDC_QMinus1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                //Sweep External IxQ DAC Offset
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = coarseStepVoltFactor;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_ICM2 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_IPlus2 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extIcmDac2: " + vOutDC_ICM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extIcmMeas2: " + vOutDC_IPlus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = coarseStepVoltFactor;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_QCM2 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_QPlus2 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extQcmDac2: " + vOutDC_QCM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extQcmMeas2: " + vOutDC_QPlus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqExtIBarCmMinimizeOffsetIterationObj.DesiredMeas = fineStepVoltFactor;
                iqExtIBarCmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtIBarCmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_IBarCM2 = iqExtIBarCmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_IMinus2 = iqExtIBarCmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extIBarcmDac2: " + vOutDC_IBarCM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extIBarcmMeas2: " + vOutDC_IMinus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqExtQBarCmMinimizeOffsetIterationObj.DesiredMeas = fineStepVoltFactor;
                iqExtQBarCmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtQBarCmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_QBarCM2 = iqExtQBarCmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_QMinus2 = iqExtQBarCmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extQBarcmDac2: " + vOutDC_QBarCM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                calSummaryString = "extQBarcmMeas2: " + vOutDC_QMinus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                // Each sensitivity is 2·ΔDAC/Δmeasurement between the two passes. For example,
                // settings 8192 and 9192 with readings 0 and 2.5 give 2·1000/2.5 = 800. These
                // entries must be computed before the fine pass, which overwrites vOutDC_ICM2,
                // vOutDC_IPlus2, vOutDC_QCM2 and vOutDC_QPlus2. If both readings are equal, the
                // double division gives infinity or NaN instead of throwing.
                mCalArrayImpairmentScaling[9] = 2 * (vOutDC_ICM2 - vOutDC_ICM1) / (vOutDC_IPlus2 - vOutDC_IPlus1);      // kbal_ext_i_cm_dac_sens  = 9
                mCalArrayImpairmentScaling[10] = 2 * (vOutDC_QCM2 - vOutDC_QCM1) / (vOutDC_QPlus2 - vOutDC_QPlus1);      // kbal_ext_q_cm_dac_sens  = 10
                mCalArrayImpairmentScaling[13] = -2 * (vOutDC_IBarCM2 - vOutDC_IBarCM1) / (vOutDC_IMinus2 - vOutDC_IMinus1);  // kbal_ext_ibar_cm_dac_sens  = 13    changed sign -- the error function defines positive
                mCalArrayImpairmentScaling[14] = -2 * (vOutDC_QBarCM2 - vOutDC_QBarCM1) / (vOutDC_QMinus2 - vOutDC_QMinus1);  // kbal_ext_qbar_cm_dac_sens  = 14    changed sign -- the error function defines positive

                calSummaryString = "\n *****External I/Q and IBar/QBar Output Sensitivity values (Bits/Volt) ******";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extICmDacSens: " + mCalArrayImpairmentScaling[9].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extQCmDacSens: " + mCalArrayImpairmentScaling[10].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extIBarCmDacSens: " + mCalArrayImpairmentScaling[13].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extQBarCmDacSens: " + mCalArrayImpairmentScaling[14].ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1);
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = fineTargetTolerance;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_ICM2 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_IPlus2 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extICmDac2Fine: " + vOutDC_ICM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extICmMeas2Fine: " + vOutDC_IPlus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = fineTargetTolerance;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_QCM2 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                vOutDC_QPlus2 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "extQCmDac2Fine: " + vOutDC_QCM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extQCmMeas2Fine: " + vOutDC_QPlus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                // The fine gain is the fine-mode sensitivity divided by the coarse entry. For
                // example, a DAC change of 1000 over a reading change of 0.05, with a coarse entry
                // of 800, gives 2·1000/(0.05·800) = 50. A zero coarse entry or equal readings
                // gives infinity or NaN.
                mCalArrayExtOutFineOffsetGain[0] = 2 * (vOutDC_ICM2 - vOutDC_ICM1) / ((vOutDC_IPlus2 - vOutDC_IPlus1) * mCalArrayImpairmentScaling[9]);
                mCalArrayExtOutFineOffsetGain[1] = 2 * (vOutDC_QCM2 - vOutDC_QCM1) / ((vOutDC_QPlus2 - vOutDC_QPlus1) * mCalArrayImpairmentScaling[10]);

                calSummaryString = "extICmDacSensFine: " + mCalArrayExtOutFineOffsetGain[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extQCmDacSensFine: " + mCalArrayExtOutFineOffsetGain[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);
                iqExtICmMinimizeOffsetIterationObj.ApplySetting(vOutDC_ICM1);
                iqExtQCmMinimizeOffsetIterationObj.ApplySetting(vOutDC_QCM1);
            }

            // Progress advances after each section whether or not it ran, and once more near the
            // end. A full run therefore makes four calls.
            base.IncrementProgress();
            if (AbortRequested)
            {
                // Set status of result to aborted
                Status = PrimaryOutcome.Abort;
                statusOk = false;
                return statusOk;
            }

            /*********************************/
            //Sweep External I Offset DAC   **/
            //Sweep External Q Offset DAC   **/
            /*********************************/
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "\n\n****** IQ Main Signal DAC Offset DAC Calibration *****\n");

            if ((statusOk == true) && (AbortRequested == false))
            {
                iqIOffsetMinimizeOffsetIterationObj.DesiredMeas = iOffsetDacNomTol;
                iqIOffsetMinimizeOffsetIterationObj.MeasValue = 0;

                // The setting and reading are taken before the call so they describe the DAC
                // before minimizeOffset moves it. The values read after the call become the second
                // point.
                vOutDC_ICM1 = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                vOutDC_IPlus1 = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();
                // This call assigns statusOk directly instead of chaining. The block is entered
                // only when statusOk was already true, so no earlier failure is lost.
                statusOk = IterationRoutines.minimizeOffset(iqIOffsetMinimizeOffsetIterationObj, out settingDac, out passFailStatus);
                vOutDC_ICM2 = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                vOutDC_IPlus2 = iqIOffsetMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "iOffsetDac1: " + vOutDC_ICM1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "iOffsetMeas1: " + vOutDC_IPlus1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "iOffsetDac2: " + vOutDC_ICM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "iOffsetMeas2: " + vOutDC_IPlus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqQOffsetMinimizeOffsetIterationObj.DesiredMeas = iOffsetDacNomTol;
                iqQOffsetMinimizeOffsetIterationObj.MeasValue = 0;

                vOutDC_QCM1 = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                vOutDC_QPlus1 = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();
                statusOk = IterationRoutines.minimizeOffset(iqQOffsetMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_QCM2 = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                vOutDC_QPlus2 = iqQOffsetMinimizeOffsetIterationObj.MeasValue;
                calSummaryString = "qOffsetDac1: " + vOutDC_QCM1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "qOffsetMeas1: " + vOutDC_QPlus1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "qOffsetDac2: " + vOutDC_QCM2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "qOffsetMeas2: " + vOutDC_QPlus2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                // Same 2·ΔDAC/Δmeasurement form. For example, offsets 0 and 50 with readings 0.02
                // and 0.1 give 2·50/0.08 = 1250.
                mCalArrayImpairmentScaling[11] = 2 * (vOutDC_ICM2 - vOutDC_ICM1) / (vOutDC_IPlus2 - vOutDC_IPlus1);    // kbal_ext_i_offset_dac_sens  = 11
                mCalArrayImpairmentScaling[12] = 2 * (vOutDC_QCM2 - vOutDC_QCM1) / (vOutDC_QPlus2 - vOutDC_QPlus1);    // kbal_ext_q_offset_dac_sens  = 12
                calSummaryString = "extIOffsetDiffSens: " + mCalArrayImpairmentScaling[11].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "extQOffsetDiffSens: " + mCalArrayImpairmentScaling[12].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                // now look at last level of IOffsetDAC When we are at 100 percent FS.
                MxgUtilities.IqCirclePoint(mDut, 1, signalPointToCenter, 1);
                // Both readings are taken with circle point 1, while the offset DACs still hold
                // the settings minimizeOffset left them at.
                iqIOffsetDacResult = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqQOffsetDacResult = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();

                // The full-scale entry is half the offset sensitivity times the change in reading
                // from the first offset point, divided by 100. With entry 11 at 1250 and readings
                // 0.02, then 0.22, it is 0.5·1250·0.2/100 = 1.25.
                mCalArrayImpairmentScaling[0] = .5 * mCalArrayImpairmentScaling[11] * (iqIOffsetDacResult - vOutDC_IPlus1) / 100;
                mCalArrayImpairmentScaling[1] = .5 * mCalArrayImpairmentScaling[12] * (iqQOffsetDacResult - vOutDC_QPlus1) / 100; // kbal_ext_q_dac_fs_sens = 1

                calSummaryString = "iOffsetDacFS: " + iqIOffsetDacResult.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "qOffsetDacFS: " + iqQOffsetDacResult.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                calSummaryString = "iOffsetDacFSSens: " + mCalArrayImpairmentScaling[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "qOffsetDacFSSens: " + mCalArrayImpairmentScaling[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                // Restores circle point 8 before the Spitfire section.
                MxgUtilities.IqCirclePoint(mDut, 8, signalPointToCenter, 1);
            }

            base.IncrementProgress();
            if (AbortRequested)
            {
                // Set status of result to aborted
                Status = PrimaryOutcome.Abort;
                statusOk = false;
                return statusOk;
            }
            /*********************************/
            //Sweep External I Spitfire Offset DAC   **/
            //Sweep External Q Spitfire Offset DAC   **/
            /*********************************/
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "\n\n****** IQ Spitfire Offset DAC Calibration *****\n");

            // Spitfire sweep: each Spitfire DAC is moved to recover an internal reading while the
            // main offset DAC is held at 0. Its setting change is then set against the external
            // voltage change measured in the main offset section.
            if ((statusOk == true) && (AbortRequested == false))
            {
                // The targets are the internal readings taken while the main offset DACs still
                // hold their minimized settings. They must be captured before those DACs are moved
                // just below.
                desiredMeas = iqSpitIOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitIOffsetMinimizeOffsetIterationObj.DesiredMeas = desiredMeas;
                desiredMeas = iqSpitQOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitQOffsetMinimizeOffsetIterationObj.DesiredMeas = desiredMeas;

                // spitIOffsetDac1 and spitQOffsetDac1 are still 0 here, so this puts both main
                // offset DACs back at 0, the setting of the first main offset point.
                iqIOffsetMinimizeOffsetIterationObj.ApplySetting(spitIOffsetDac1);
                iqQOffsetMinimizeOffsetIterationObj.ApplySetting(spitQOffsetDac1);
                // The Spitfire starting settings serve both as the first point of the Spitfire
                // sensitivity and as the values the Spitfire DACs are reset to after the sweep.
                spitIOffsetDac1 = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;
                spitQOffsetDac1 = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;

                calSummaryString = "spitIOffsetDac1: " + spitIOffsetDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "spitQOffsetDac1: " + spitQOffsetDac1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqSpitIOffsetMinimizeOffsetIterationObj.MeasValue = 0;

                // Drives the Spitfire I DAC toward the captured internal reading. Its ending
                // setting becomes the second point.
                statusOk = IterationRoutines.minimizeOffset(iqSpitIOffsetMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_ICM2 = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;

                calSummaryString = "spitIOffsetDac2: " + vOutDC_ICM2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                iqSpitQOffsetMinimizeOffsetIterationObj.MeasValue = 0;

                statusOk = IterationRoutines.minimizeOffset(iqSpitQOffsetMinimizeOffsetIterationObj, out settingDac, out passFailStatus) && statusOk;
                vOutDC_QCM2 = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;

                calSummaryString = "spitQOffsetDac2: " + vOutDC_QCM2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                // The Spitfire setting change is paired with the external voltage change from the
                // main offset section, not with a new reading. For example, a Spitfire move of 200
                // against readings 0.02 and 0.1 gives 2·200/0.08 = 5000.
                mCalArrayISpitfireExtOfstSens[0] = 2 * (vOutDC_ICM2 - spitIOffsetDac1) / (vOutDC_IPlus2 - vOutDC_IPlus1);
                mCalArrayQSpitfireExtOfstSens[0] = 2 * (vOutDC_QCM2 - spitQOffsetDac1) / (vOutDC_QPlus2 - vOutDC_QPlus1);

                calSummaryString = "spitIOffsetDacSens: " + mCalArrayISpitfireExtOfstSens[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);
                calSummaryString = "spitQOffsetDacSens: " + mCalArrayQSpitfireExtOfstSens[0].ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, calSummaryString);

                // These must be here because it comes from the output signal data
                mCalArrayImpairmentScaling[6] = mCalArrayISpitfireExtOfstSens[0];
                mCalArrayImpairmentScaling[7] = mCalArrayQSpitfireExtOfstSens[0];

                //reset the minimize offset routine.
                iqSpitIOffsetMinimizeOffsetIterationObj.ApplySetting(spitIOffsetDac1);
                iqSpitQOffsetMinimizeOffsetIterationObj.ApplySetting(spitQOffsetDac1);

                // The Spitfire DACs have just gone back to their starting settings while the main
                // offset DACs stay at 0. Circle point 1 is set here and left in place for the rest
                // of the method.
                MxgUtilities.IqCirclePoint(mDut, 1, signalPointToCenter, 1);

            }

            // Last abort checkpoint before the saved bypass latch is written back.
            base.IncrementProgress();
            if (AbortRequested)
            {
                // Set status of result to aborted
                Status = PrimaryOutcome.Abort;
                statusOk = false;
                return statusOk;
            }

            // restore bypass mode
            mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", extOutEnableFlag);
            // Writes the saved bypass state back, then repeats the instrument error check. An
            // error raised during the sweeps therefore fails the run even when every
            // minimizeOffset call succeeded.
            statusOk = !MxgUtilities.checkInstErrors(mDut) && statusOk;

            // An abort seen here skips the commits and sets Status to Abort, but the value
            // returned is still statusOk.
            if (AbortRequested)
            {
                calSummaryString = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, calSummaryString);

                Status = PrimaryOutcome.Abort;

            }
            else if (statusOk)
            {
                /*****************/
                //Display Arrays**/
                /*****************/

                // display cal array
                calSummaryString = "\n\nBB: IQ IMPAIRMENT SCALING Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);

                // Prints indices 0 through impResultsLen − 2, which is 15 of the 16 entries; index
                // 15 isn't printed.
                for (i = 0; i <= (impResultsLen - 2); i++)
                {
                    calSummaryString = i.ToString() + " :  " + mCalArrayImpairmentScaling[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);
                }

                calSummaryString = "\nBB: IQ EXT OUT FINE OFFSET GAIN Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);

                for (i = 0; i < 2; i++)
                {
                    calSummaryString = i.ToString() + " :  " + mCalArrayExtOutFineOffsetGain[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);
                }

                calSummaryString = "\nBB: IQ I SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);

                for (i = 0; i < 1; i++)
                {
                    calSummaryString = i.ToString() + " :  " + mCalArrayISpitfireExtOfstSens[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);
                }

                calSummaryString = "\nBB: IQ Q SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);

                for (i = 0; i < 1; i++)
                {
                    calSummaryString = i.ToString() + " :  " + mCalArrayQSpitfireExtOfstSens[i].ToString() + "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, calSummaryString);
                }

                // write to the DUT arrays
                base.CommitModifiedArrayToDut(true, "BB: IQ IMPAIRMENT SCALING");
                // These four commits run only on the pass path; the fail and abort paths make
                // none. Entries 6 and 7 were copied into the impairment scaling array during the
                // Spitfire section, so its commit carries them.
                base.CommitModifiedArrayToDut(true, "BB: IQ EXT OUT FINE OFFSET GAIN");
                base.CommitModifiedArrayToDut(true, "BB: IQ I SPITFIRE EXT OFST SENS");
                base.CommitModifiedArrayToDut(true, "BB: IQ Q SPITFIRE EXT OFST SENS");

                calSummaryString = "\nIQ Impairment Scaling Cal: calIqImpairmentScaling() -> PASSED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, calSummaryString);

                Status = PrimaryOutcome.Pass;
                // calImpairmentScaleFlag is set true here and false on the fail path, and left
                // unchanged when the late abort branch runs.
                calImpairmentScaleFlag = true;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "\nIQ Impairment Scaling Cal: calIqImpairmentScaling() -> FAILED");
                Status = PrimaryOutcome.Fail;
                calImpairmentScaleFlag = false;
            }
            // Reached on the pass, fail and late-abort paths alike; only the early abort returns
            // skip it.
            base.IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "*************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling -> Complete *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "*************************************************************************");

            return statusOk;
        }
    } 
}
