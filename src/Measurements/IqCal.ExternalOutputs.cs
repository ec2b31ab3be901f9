using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;

using VccExceptions = Agilent.BasicComponents.ComponentExceptions;
using Agilent.TMFramework.Reporting.Common;
using System.Runtime.InteropServices;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Calibration algorithm class for IQ Calibration
    /// </summary>
    public partial class IqCal : MxgAdjustmentBase
    {
        #region "Private functions"

        /// <summary>
        /// IQ External Output Calibration
        /// </summary>
        /// <returns>true or false indicates IqCal successfully/unsuccessfully</returns>
        bool CalIqExternalOutputs()
        {
            #region "Variables"
            // passIqCal collects every step's result with &=, so a single failed search or error
            // check fails the whole calibration.
            bool passIqCal = false;
            bool errorTest = false;
            double dValue = 0.0;
            double value = 1.0;
            // max, min, gainMax and gainStep are scratch range arguments that are reassigned
            // before each group of setting objects is built, so these initial values are
            // overwritten before they are read.
            double max = 32768.0;

            double min = 0.0;
            double gainMax = 65535.0;
            double gainStep = 1.0;
            double offsetMeas = 0.0;
            double offsetMin = 0.0;
            double offsetMax = 0.0001;

            double abusMin = 0.0001;
            double abusMax = 0.0;
            double abusMax_Q = 1.0;

            //iteration setup
            int numAvg = 100;
            int countMax = 50;
            int scale = 32;
            int stepCountMax = 35;

            int count = 0;
            int step = 0;
            string returnedString = "";
            string returnedMessage = "";
            string FWRev = mDut.FWRev;

            // Its single element is computed in the gain stage and only written to the log.
            List<double> calArrayIQAttenMaxRange = new List<double>();            

            #endregion


            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "*   IQ External Output Calibration: CalIqExternalOutputs() -> Begin   *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "***********************************************************************");
            // Cleared first so the flag reads true only when this run passes and commits its
            // arrays.
            calExternIqOutputFlag = false;

            // checkInstErrors reports true when errors are present, so the pass flag starts true
            // only when no errors are reported.
            errorTest = MxgUtilities.checkInstErrors(mDut);
            if (errorTest == false)
                passIqCal = true;
            else
                passIqCal = false;

            // A placeholder element is required because index 0 is assigned later, and a List
            // indexer throws on an empty list.
            calArrayIQAttenMaxRange.Add(0.0);
            // Selects external-output correction for the whole calibration; the normal path sets
            // it back to RFO near the end.
            mDut.WriteDevice("DM:CORR:OPT EXT");
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");

            mDut.WriteDevice("DIAG:BBG:CAL:GAIN? I");
            returnedString = mDut.ReadDevice();
            // Invariant culture keeps the parse of the instrument's reply independent of the PC's
            // regional decimal separator.
            value = Convert.ToDouble(returnedString, CultureInfo.InvariantCulture);

            min = 0.75 * value;
            gainMax = 1.25 * value;
            gainStep = 0.000025;
            
            
            iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN Q,", "DIAG:BBG:CAL:GAIN? Q", value, min, gainMax, gainStep, ScpiSetting.ScpiTerminatorTypeEnum.None);
            iqGainFeldsparSettingObj.ApplySetting(value);

            // Four ABUS readers for external I, Q and their complementary outputs, all sharing the
            // same averaging arguments.
            iqExtIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I", dValue, numAvg, countMax, scale);
            iqExtQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q", dValue, numAvg, countMax, scale);
            iqExtIBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I_BAR", dValue, numAvg, countMax, scale);
            iqExtQBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q_BAR", dValue, numAvg, countMax, scale);
            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset_Iteration - Ext Out Gain", iqGainFeldsparSettingObj,
            iqExtQAbusMeasObj, value, dValue, offsetMeas, offsetMax, offsetMin, stepCountMax);

            // Common-mode DACs span 0 to 65535 (2^16 − 1) and are started at mid-scale, 32768.
            max = (Math.Pow(2, 15.0));
            min = 0.0;
            gainMax = (Math.Pow(2, 16.0)) - 1.0;
            gainStep = 1.0;

            iqIOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_I_CM_DAC", max, min, gainMax, gainStep);
            iqIOffDacSettingObj.ApplySetting(max);

            iqQOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_CM_DAC", max, min, gainMax, gainStep);
            iqQOffDacSettingObj.ApplySetting(max);

            // The polarity offset DACs span −1023 to +1023 (2^10 − 1 each way) and start at 0.
            max = 0.0;
            min = -1.0 *((Math.Pow(2, 10.0))-1);
            gainMax = (Math.Pow(2, 10.0))- 1.0;
            gainStep = 1.0;

            iqIOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut, "BB: IQ_I_OFFSET_DAC", "BB: IQ_I_OFFSET_POLARITY", max, min,  gainMax, gainStep);
            iqIOffsetDacSettingPolarityObj.ApplySetting(max);

            iqQOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut, "BB: IQ_Q_OFFSET_DAC", "BB: IQ_Q_OFFSET_POLARITY", max, min, gainMax, gainStep);
            iqQOffsetDacSettingPolarityObj.ApplySetting(max);
      

            MxgUtilities.IqCirclePoint(mDut, 8, numAvg, 1);

            // The ACOM_IQ reading taken after IqCirclePoint is doubled and handed to each
            // common-mode iteration built below.
            abusMax = mDut.ReadAbus("BB: ACOM_IQ", scale);
            offsetMeas = 2.0 * abusMax;
            offsetMin = 3.0e3;

            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC", iqIOffDacSettingObj,
             iqExtIAbusMeasObj, max, dValue, offsetMeas, abusMin, offsetMin, stepCountMax);

            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC", iqQOffDacSettingObj,
             iqExtQAbusMeasObj, max, dValue, offsetMeas, abusMin, offsetMin, stepCountMax);

            // post1_31_fw is a class field; it is recomputed from the same revision string before
            // each gated block, so every gate in this method sees the same answer.
            post1_31_fw = MiscUtils.FwRevAfter(FWRev, "B.01.31");
            if (post1_31_fw)
            {
                iqIBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_I_CM_DAC (IBAR)", iqIOffDacSettingObj,
                 iqExtIBarAbusMeasObj, max, dValue, offsetMeas, abusMin, offsetMin, stepCountMax);

                iqQBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC (QBAR)", iqQOffDacSettingObj,
                 iqExtQBarAbusMeasObj, max, dValue, offsetMeas, abusMin, offsetMin, stepCountMax);

                // These two iterations drive the polarity offset DACs and are run through
                // MinimizeDiffOffset with a pair of complementary ABUS node names.
                iqIIBarMinimizeDiffIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: I_OFFSET_DAC", iqIOffsetDacSettingPolarityObj,
                 iqExtIAbusMeasObj, max, dValue, offsetMeas, abusMin, offsetMin, stepCountMax);

                iqQQBarMinimizeDiffIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: Q_OFFSET_DAC", iqQOffsetDacSettingPolarityObj,
                 iqExtQAbusMeasObj, max, dValue, offsetMeas, abusMin, offsetMin, stepCountMax);
            }

            abusMin = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", abusMin);

            mDut.OperationComplete();

            returnedMessage = "***** IQ Offset Fine Control mode calibration *****\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, returnedMessage);
            
            // With the fine latch set, results go to index 1 of the common-mode arrays; the coarse
            // pass below clears it and fills index 0.
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1);

            // These stay 0.0 when the firmware gate is false, and the reapply step in the coarse
            // stage is gated the same way.
            double qqBarOffiFine = 0.0;
            double iiBarOffiFine = 0.0;

            post1_31_fw = MiscUtils.FwRevAfter(FWRev, "B.01.31");

            if (post1_31_fw)
            {
                // The out step count is discarded; the out value is the polarity DAC setting that
                // nulls the difference between the two named outputs.
                passIqCal &= MinimizeDiffOffset(iqQQBarMinimizeDiffIterationObj, "BB: ADC_EXT_Q", "BB: ADC_EXT_Q_BAR",
                    scale, out step, out qqBarOffiFine);

                passIqCal &= MinimizeDiffOffset(iqIIBarMinimizeDiffIterationObj, "BB: ADC_EXT_I", "BB: ADC_EXT_I_BAR",
                    scale, out step, out iiBarOffiFine);

                returnedMessage = "BB: IQ_Q_OFFSET_DAC value to null out the difference between Ext Q and Q Bar ABUS outputs: " + qqBarOffiFine.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);

                returnedMessage = "BB: IQ_I_OFFSET_DAC value to null out the difference between Ext I and I Bar ABUS outputs: " + iiBarOffiFine.ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);

                // The zero-offset arrays are filled only under this gate, which matches the gated
                // commit of the same arrays at the end.
                mCalArrayIOffExtOutZero[0] = iiBarOffiFine;
                mCalArrayQOffExtOutZero[0] = qqBarOffiFine;

            }

            mDut.SetALCSpeedUp(false);
            
                        
            MiscUtils.sleep(1000);
            // Each common-mode iteration object is reused for the fine and coarse passes, so
            // MeasValue is reset to 0.0 before every call.
            iqIOffMinimizeOffsetIterationObj.MeasValue = 0.0;
            passIqCal &= IterationRoutines.minimizeOffset(iqIOffMinimizeOffsetIterationObj, out step, out count);
            
            // After the search, SettingValue holds the DAC code the iteration settled on.
            mCalArrayIOffExtOutCm[1] = iqIOffMinimizeOffsetIterationObj.SettingValue;
                        

            iqQOffMinimizeOffsetIterationObj.MeasValue = 0.0;
            passIqCal &= IterationRoutines.minimizeOffset(iqQOffMinimizeOffsetIterationObj, out step, out count);

            mCalArrayQOffExtOutCm[1] = iqQOffMinimizeOffsetIterationObj.SettingValue;

            returnedMessage = "DAC value to Null out the External I offset in Fine Mode: IOffExtOutCm[1]: " + mCalArrayIOffExtOutCm[1].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);
            returnedMessage = "DAC value to Null out the External Q offset in Fine Mode: QOffExtOutCm[1]: " + mCalArrayQOffExtOutCm[1].ToString() + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);

            IncrementProgress();

            // An abort here returns before the coarse and gain stages, so nothing is committed.
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Cancelled;
                passIqCal = false;
                return passIqCal;
            }

            returnedMessage = "***** IQ Offset Course Control mode calibration *****\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, returnedMessage);
            
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);

            mDut.SetALCSpeedUp(false);
            MiscUtils.sleep(1000);
            
            post1_31_fw = MiscUtils.FwRevAfter(FWRev, "B.01.31");
            if (post1_31_fw)
            {
                // Reapplies the differential offsets found in the fine stage before the coarse
                // common-mode search runs.
                iqQOffsetDacSettingPolarityObj.ApplySetting(qqBarOffiFine);
                iqIOffsetDacSettingPolarityObj.ApplySetting(iiBarOffiFine);
            }

            iqIOffMinimizeOffsetIterationObj.MeasValue = 0.0;
            passIqCal &= IterationRoutines.minimizeOffset(iqIOffMinimizeOffsetIterationObj, out step, out count);

            mCalArrayIOffExtOutCm[0] = iqIOffMinimizeOffsetIterationObj.SettingValue;

            iqQOffMinimizeOffsetIterationObj.MeasValue = 0.0;
            passIqCal &= IterationRoutines.minimizeOffset(iqQOffMinimizeOffsetIterationObj, out step, out count);

            mCalArrayQOffExtOutCm[0] = iqQOffMinimizeOffsetIterationObj.SettingValue;

            returnedMessage = "DAC value to Null out the External I offset in Coarse Mode: IOffExtOutCm[0]: " + mCalArrayIOffExtOutCm[0].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);
            returnedMessage = "DAC value to Null out the External Q offset in Coarse Mode: QOffExtOutCm[0]: " + mCalArrayQOffExtOutCm[0].ToString() + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);

            returnedMessage = "************** IQ Full Scale Voltage Stimulus mode calibration ***************\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, returnedMessage);

            MxgUtilities.IqCirclePoint(mDut, 1, numAvg, 1);

            abusMax = iqExtIAbusMeasObj.MakeMeas();
            iqGainMinimizeOffsetIterationObj.DesiredMeas = abusMax; // set the ABUS target

            iqGainMinimizeOffsetIterationObj.MeasValue = 0.0;
            passIqCal &= IterationRoutines.minimizeOffset(iqGainMinimizeOffsetIterationObj, out step, out count);

            abusMax = iqGainMinimizeOffsetIterationObj.SettingValue;
            mCalArrayGainImbExtOut[0] = (value - abusMax);

            returnedMessage = "IQGainImbExtOut: " + mCalArrayGainImbExtOut[0];
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);

            // Reads the RMSG gain, which scales the range figure below.
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN? RMSG");
            returnedString = mDut.ReadDevice();
            abusMax_Q = Convert.ToDouble(returnedString, CultureInfo.InvariantCulture);

            abusMax = iqExtIAbusMeasObj.MakeMeas();
            calArrayIQAttenMaxRange[0] = 2.0 * Math.Sqrt(2.0) / 2.0 / (abusMax / abusMax_Q);

            returnedMessage = "calArrayIQAttenMaxRange: " + calArrayIQAttenMaxRange[0] + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, returnedMessage);

            IncrementProgress();

            if (AbortRequested)
            {
                Status = PrimaryOutcome.Cancelled;
                passIqCal = false;
                return passIqCal;
            }
            // Returns correction to RFO before the final error check, so that check sees the
            // instrument in that mode.
            mDut.WriteDevice("DM:CORR:OPT RFO");

            // The final error check is negated because checkInstErrors returns true when errors
            // exist.
            passIqCal &= !(MxgUtilities.checkInstErrors(mDut));


            // Commits happen only when every step passed and no abort was requested since the last
            // check.
            if (passIqCal && !base.AbortRequested)
            {

                calExternIqOutputFlag = true;

                // Writes the coarse and fine common-mode arrays and the gain imbalance array
                // filled above.
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET EXT OUT CM");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET EXT OUT CM");
                CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB EXT OUT");

                // The zero-offset arrays are committed only under the same firmware gate that
                // filled them.
                post1_31_fw = MiscUtils.FwRevAfter(FWRev, "B.01.31");
                if (post1_31_fw)
                {
                    CommitModifiedArrayToDut(true, "BB: IQ I OFFSET ZERO");
                    CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET ZERO");
                }
            }

            // An abort overrides a passing result and marks the outcome as cancelled.
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "IQ External Output Calibration: CalIqExternalOutputs() -> ABORTED");
                Status = PrimaryOutcome.Cancelled;
                passIqCal = false;
            }
            else if (passIqCal)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "IQ External Output Calibration: CalIqExternalOutputs() -> PASSED");

            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "IQ External Output Calibration: CalIqExternalOutputs() -> FAILED");
            }

            // Progress advances a third time only on this full path; the early abort returns skip
            // the later increments.
            IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "*  IQ External Output Calibration: CalIqExternalOutputs() -> Complete *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Critical, "***********************************************************************");

            return passIqCal;
        }
        #endregion
    } // end of class IqCal
} // end of namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
