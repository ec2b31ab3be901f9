using System;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MxgUtils;
using System.Windows.Forms;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        //**************************************************************************************************
        private bool CalIqExternalOutputs_BroadcomMod ()
        {
            // The result is true only if the error queue is clean at start and end, every
            // minimizeOffset call succeeds and no abort is seen; calExternIqOutputFlag becomes
            // true only on that path, so callers can tell whether the external-output arrays were
            // written.
            bool RetVal = false; //default return value
            bool isInstError = false; //temp var for holding bool return value from checkInstErrors() cmd
            double fieldsparGain;
            double maxFieldsparGainMargin = 0; //25%
            double minFieldsparGainMargin = 0; //25%
            double fsScaleMaxDacValue = 32767;
            double fsScaleMinDacValue = -32767;
            double minSettleTime_ms = 35;
            double latchSetting = 0;
            int numIqCircleCalPts = 100;
            int addMargin = 1;
            int turningPoint = 0;
            int dummyNumber = 0;
            int extOutEnableSetting = 1;
            int numMeasToSmooth = 50; //50 makes for quite a bit longer calibration time.  Tested 20 yields similar results.
            int sampleSize = 32; //default is 32
            string scpiResponseString = "";
            string outputString = "";
            List<double> calArrayIQAttenMaxRange = new List<double>();

            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "***********************************************************************" );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "*   IQ External Output Calibration: CalIqExternalOutputs() -> Begin   *" );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "***********************************************************************" );

            // Cleared first so that any early return or failure leaves the flag false and skips
            // the commit block near the end.
            calExternIqOutputFlag = false;

            //executed method to check for errors in the queue
            isInstError = MxgUtilities.checkInstErrors( mDut );

            // The result is seeded from this check and later steps only AND into it, so an error
            // already queued before the calibration makes the whole run report failure even if
            // every iteration converges.
            if( isInstError == false ) //no errors to clear
            {
                RetVal = true;
            }
            else //clear the queue of any errors then return false to the caller
            {
                RetVal = false;
            }

            // One slot is created so index 0 can be assigned after the full-scale measurement.
            calArrayIQAttenMaxRange.Add( 0 );

            mDut.WriteDevice( "DM:CORR:OPT EXT" );
            mDut.WriteDevice( "DIAG:BBG:CAL:GAIN RATIO, 0" );

            mDut.WriteDevice( "DIAG:BBG:CAL:GAIN? I" );
            scpiResponseString = mDut.ReadDevice();
            // Parsed with the invariant culture so a decimal point is read correctly under any
            // regional setting; a non-numeric reply throws a FormatException out of this method.
            fieldsparGain = Convert.ToDouble( scpiResponseString, System.Globalization.CultureInfo.InvariantCulture );
            // allow + - 25% fieldspar gain adjustment
            minFieldsparGainMargin = 0.75 * fieldsparGain;
            maxFieldsparGainMargin = 1.25 * fieldsparGain;

            double fieldsparAdjsnStepVal = 0.000025;
            iqGainFeldsparSettingObj = new ScpiSetting( mDut,
                                                        "DIAG:BBG:CAL:GAIN Q,",
                                                        "DIAG:BBG:CAL:GAIN? Q",
                                                        fieldsparGain,
                                                        minFieldsparGainMargin,
                                                        maxFieldsparGainMargin,
                                                        fieldsparAdjsnStepVal,
                                                        ScpiSetting.ScpiTerminatorTypeEnum.NL );

            //apply ScpiSetting iqGainFeldsparSettingObj
            iqGainFeldsparSettingObj.ApplySetting( fieldsparGain );

            // One measurement object per output leg, all with the same circle point count (100),
            // smoothing count (50) and sample size (32).
            iqExtIAbusMeasObj = new AbusMeas( mDut, "BB: ADC_EXT_I", turningPoint, numIqCircleCalPts, numMeasToSmooth, sampleSize );

            iqExtQAbusMeasObj = new AbusMeas( mDut, "BB: ADC_EXT_Q", turningPoint, numIqCircleCalPts, numMeasToSmooth, sampleSize );

            iqExtIBarAbusMeasObj = new AbusMeas( mDut, "BB: ADC_EXT_I_BAR", turningPoint, numIqCircleCalPts, numMeasToSmooth, sampleSize );

            iqExtQBarAbusMeasObj = new AbusMeas( mDut, "BB: ADC_EXT_Q_BAR", turningPoint, numIqCircleCalPts, numMeasToSmooth, sampleSize );

            double minimizeOffsetAdjsnErrorLimitVal = 0.0001;
            double interationResultCriteriaVal = 0;

            //MinimizeOffsetIteration object allows the iteration to step through multiple settings to find the desired measurement/result.
            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration( "MinimizeOffset_Iteration - Ext Out Gain",
                iqGainFeldsparSettingObj, iqExtQAbusMeasObj, fieldsparGain, turningPoint, interationResultCriteriaVal,
                minimizeOffsetAdjsnErrorLimitVal,
                interationResultCriteriaVal,
                minSettleTime_ms );

            double dacMaxSetVal = 32768;
            double minDacSetVal = 0;
            double maxDacSetVal = 65535;
            double dacAdjustmentStepVal = 1;

            iqIOffDacSettingObj = new DacSetting( mDut,
                                                  "BB: IQ_EXT_I_CM_DAC",
                                                  dacMaxSetVal, minDacSetVal, maxDacSetVal, dacAdjustmentStepVal );

            //apply DacSetting iqIOffDacSettingObj
            iqIOffDacSettingObj.ApplySetting( dacMaxSetVal );

            iqQOffDacSettingObj = new DacSetting( mDut,
                                                  "BB: IQ_EXT_Q_CM_DAC",
                                                  dacMaxSetVal, minDacSetVal, maxDacSetVal, dacAdjustmentStepVal );

            //apply DacSetting iqQOffDacSettingObj
            iqQOffDacSettingObj.ApplySetting( dacMaxSetVal );

            //reset the dacMaxSetVal in this case
            dacMaxSetVal = 8192;

            // The I-bar and Q-bar DACs start at 8192; from here on dacMaxSetVal holds 8192, which
            // is also the value passed to all four MinimizeOffsetIteration objects built below.
            iqIBarOffDacSettingObj = new DacSetting( mDut,
                                                     "BB: IQ_EXT_IN_IQ_CAL_DAC",
                                                     dacMaxSetVal, minDacSetVal, maxDacSetVal, dacAdjustmentStepVal );

            //apply DacSetting iqIBarOffDacSettingObj
            iqIBarOffDacSettingObj.ApplySetting( dacMaxSetVal );

            iqQBarOffDacSettingObj = new DacSetting( mDut,
                                                     "BB: IQ_EXT_Q_BAR_CM_DAC",
                                                     dacMaxSetVal, minDacSetVal, maxDacSetVal, dacAdjustmentStepVal );

            //apply DacSetting iqQBarOffDacSettingObj
            iqQBarOffDacSettingObj.ApplySetting( dacMaxSetVal );

            //read and save the external I/Q output enable latch setting for restore after calibration complete
            latchSetting = mDut.ReadLatch( "BB: IQ_EXT_OUT_ENABLE" );

            // Convert.ToInt32 on a double rounds to the nearest integer (ties to even), so a
            // readback of 1.0 becomes 1; this value is written back to the latch only when the run
            // reaches its end without abort.
            extOutEnableSetting = Convert.ToInt32( latchSetting ); //conversion to int type for restore

            //turn off IQ External Output in the latch
            mDut.WriteLatch( "BB: IQ_EXT_OUT_ENABLE", 0 );

            //Set the IQ circle to the desired amp and a scale factor
            MxgUtilities.IqCirclePoint( mDut, 8, numIqCircleCalPts, addMargin );

            //Median value of the ac com value
            latchSetting = mDut.ReadAbus( "BB: ACOM_IQ", sampleSize, 0, 0.1 );
            // Twice the median ACOM reading taken with the circle at level 8, e.g. a reading of
            // 1.5 gives 3.0; this and the fixed 3000 are the two bounds handed to each offset
            // iteration.
            fsScaleMaxDacValue = 2 * latchSetting;
            fsScaleMinDacValue = 3000;

            // Each iteration pairs one DAC with the measurement of its own leg, so minimizeOffset
            // steps that DAC while reading that leg's output.
            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration( 
                "MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC",
                iqIOffDacSettingObj,
                iqExtIAbusMeasObj,
                dacMaxSetVal, turningPoint, fsScaleMaxDacValue,
                minimizeOffsetAdjsnErrorLimitVal,
                fsScaleMinDacValue,
                minSettleTime_ms );

            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration( 
                "MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC",
                iqQOffDacSettingObj,
                iqExtQAbusMeasObj,
                dacMaxSetVal, turningPoint, fsScaleMaxDacValue, 
                minimizeOffsetAdjsnErrorLimitVal,
                fsScaleMinDacValue,
                minSettleTime_ms );

            fsScaleMinDacValue = 3000;

            iqIBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration( 
                "MinimizeOffset Iteration - BB: IQ_EXT_IN_IQ_CAL_DAC",
                iqIBarOffDacSettingObj,
                iqExtIBarAbusMeasObj,
                dacMaxSetVal, turningPoint, fsScaleMaxDacValue,
                minimizeOffsetAdjsnErrorLimitVal,
                fsScaleMinDacValue,
                minSettleTime_ms );

            fsScaleMinDacValue = 3000;

            iqQBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
                "MinimizeOffset Iteration - BB: IQ_EXT_Q_BAR_CM_DAC",
                iqQBarOffDacSettingObj,
                iqExtQBarAbusMeasObj,
                dacMaxSetVal, turningPoint, fsScaleMaxDacValue,
                minimizeOffsetAdjsnErrorLimitVal,
                fsScaleMinDacValue,
                minSettleTime_ms );

            latchSetting = mDut.ReadLatch( "BB: IQ_I_GAIN_DAC" );

            // use the I DAC setting for the Q Dac setting.
            mDut.WriteLatch( "BB: IQ_Q_GAIN_DAC", latchSetting ); //setting value for the DAC required

            // DUT Operation Complete
            mDut.OperationComplete();

            outputString = "************** IQ Offset Fine Control mode calibration ***************";
            outputString = outputString + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, outputString );

            mDut.WriteLatch( "BB: IQ_CM_DAC_FINE_ENABLE", 1 );

            //turn off ALC Speed UP
            mDut.SetALCSpeedUp( false ); //set to false

            MiscUtils.sleep( 1000 );

            // MeasValue is reset to 0 before every search. The minimizeOffset call sits before "&&
            // RetVal" so it still runs after an earlier failure; reversing the operands would skip
            // every remaining search once RetVal is false.
            iqIOffMinimizeOffsetIterationObj.MeasValue = 0;
            RetVal = IterationRoutines.minimizeOffset( iqIOffMinimizeOffsetIterationObj, out turningPoint, out dummyNumber ) && RetVal;
            mCalArrayIOffExtOutCm[1] = iqIOffMinimizeOffsetIterationObj.SettingValue;

            iqQOffMinimizeOffsetIterationObj.MeasValue = 0;
            RetVal = IterationRoutines.minimizeOffset( iqQOffMinimizeOffsetIterationObj, out turningPoint, out dummyNumber ) && RetVal;
            mCalArrayQOffExtOutCm[1] = iqQOffMinimizeOffsetIterationObj.SettingValue;

            outputString = "DAC value to Null out the External I offset in Fine Mode: IOffExtOutCm[1]: " + mCalArrayIOffExtOutCm[1].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            outputString = "DAC value to Null out the External Q offset in Fine Mode: QOffExtOutCm[1]: " + mCalArrayQOffExtOutCm[1].ToString() + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            mDut.WriteLatch( "BB: IQ_CM_DAC_FINE_ENABLE", 0 );

            //turn off ALC Speed UP
            mDut.SetALCSpeedUp( false ); //set to false
            MiscUtils.sleep( 1000 );

            IncrementProgress();

            // An abort here returns before the gain step and the commit, so no arrays are sent to
            // the device and calExternIqOutputFlag stays false.
            if( AbortRequested ) //check to see if the user selected "Cancel"
            {
                //update the calibration state to cancelled
                Status = PrimaryOutcome.ABORTED;
                RetVal = false;

                return RetVal;
            }

            outputString = "*************** IQ Offset Course Control mode calibration ***************";
            outputString = outputString + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, outputString );

            iqIOffMinimizeOffsetIterationObj.MeasValue = 0;
            RetVal = IterationRoutines.minimizeOffset( iqIOffMinimizeOffsetIterationObj, out turningPoint, out dummyNumber ) && RetVal;
            mCalArrayIOffExtOutCm[0] = iqIOffMinimizeOffsetIterationObj.SettingValue;

            iqQOffMinimizeOffsetIterationObj.MeasValue = 0;
            RetVal = IterationRoutines.minimizeOffset( iqQOffMinimizeOffsetIterationObj, out turningPoint, out dummyNumber ) && RetVal;
            mCalArrayQOffExtOutCm[0] = iqQOffMinimizeOffsetIterationObj.SettingValue;

            iqIBarOffMinimizeOffsetIterationObj.MeasValue = 0;
            RetVal = IterationRoutines.minimizeOffset( iqIBarOffMinimizeOffsetIterationObj, out turningPoint, out dummyNumber ) && RetVal;
            mCalArrayIOffExtOutCm[2] = iqIBarOffMinimizeOffsetIterationObj.SettingValue;

            iqQBarOffMinimizeOffsetIterationObj.MeasValue = 0;
            RetVal = IterationRoutines.minimizeOffset( iqQBarOffMinimizeOffsetIterationObj, out turningPoint, out dummyNumber ) && RetVal;
            mCalArrayQOffExtOutCm[2] = iqQBarOffMinimizeOffsetIterationObj.SettingValue;
            
            outputString = "DAC value to Null out the External I offset in Coarse Mode: IOffExtOutCm[0]: " + mCalArrayIOffExtOutCm[0].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            outputString = "DAC value to Null out the External Q offset in Coarse Mode: QOffExtOutCm[0]: " + mCalArrayQOffExtOutCm[0].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            outputString = "DAC value to Null out the External I Bar offset in Coarse Mode: IOffExtOutCm[2]: " + mCalArrayIOffExtOutCm[2].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            outputString = "DAC value to Null out the External Q Bar offset in Coarse Mode: QOffExtOutCm[2]: " + mCalArrayQOffExtOutCm[2].ToString() + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            // -------------------------- Calculate max value allowed for test stimulus full scale -------------------------

            outputString = "************** IQ Full Scale Voltage Stimulus mode calibration ***************";
            outputString = outputString + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, outputString );

            // Set the IQ circle to the desired amp and a scale factor
            MxgUtilities.IqCirclePoint( mDut, 1, numIqCircleCalPts, addMargin );

            latchSetting = iqExtIAbusMeasObj.MakeMeas();

            iqGainMinimizeOffsetIterationObj.DesiredMeas = latchSetting;
            iqGainMinimizeOffsetIterationObj.MeasValue = 0;
            RetVal = IterationRoutines.minimizeOffset( iqGainMinimizeOffsetIterationObj, out turningPoint, out dummyNumber ) && RetVal;
            latchSetting = iqGainMinimizeOffsetIterationObj.SettingValue;
            mCalArrayGainImbExtOut[0] = fieldsparGain - latchSetting;

            outputString = "IQGainImbExtOut: " + mCalArrayGainImbExtOut[0];
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            mDut.WriteDevice( "DIAG:BBG:CAL:GAIN? RMSG" );
            scpiResponseString = mDut.ReadDevice();
            // dacAdjustmentStepVal only holds the RMSG reading from here on; every DAC setting
            // that used it as a step was built earlier.
            dacAdjustmentStepVal = Convert.ToDouble( scpiResponseString, System.Globalization.CultureInfo.InvariantCulture );
            latchSetting = iqExtIAbusMeasObj.MakeMeas();

            // Simplifies to √2 × RMSG / measurement, e.g. RMSG 0.5 and a measurement of 0.25 give
            // about 2.83. The value goes only to the log below, and a zero measurement yields
            // Infinity rather than an exception.
            calArrayIQAttenMaxRange[0] = 2 * Math.Sqrt( 2 ) / 2 / ( latchSetting / dacAdjustmentStepVal );

            outputString = "calArrayIQAttenMaxRange: " + calArrayIQAttenMaxRange[0] + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DETAILED, outputString );

            IncrementProgress();

            // A second abort point after the gain step; returning here also skips the commit and
            // the restore steps that follow.
            if( AbortRequested ) //check to see if the user selected "Cancel"
            {
                //update the calibration state to cancelled
                Status = PrimaryOutcome.ABORTED;
                RetVal = false;

                return RetVal;
            }

            // Writes RFO to the correction option and puts the external output enable latch back
            // to the value saved before the latch was cleared.
            mDut.WriteDevice( "DM:CORR:OPT RFO" );

            mDut.WriteLatch( "BB: IQ_EXT_OUT_ENABLE", extOutEnableSetting ); //restores external I/Q output to its saved state

            // Check the Instrument Error registers for device errors
            isInstError = MxgUtilities.checkInstErrors( mDut );
            // The closing error check is ANDed in, so an instrument error raised during
            // calibration fails the run even if every search passed.
            if( isInstError == false ) //no errors to clear
            {
                RetVal = RetVal && true;
            }
            else //clear the queue of any errors then return false to the caller
            {
                RetVal = RetVal && false;
            }

            // Only a fully passing run sends the three arrays filled above to the device;
            // otherwise their new values stay local to the class.
            if( RetVal && !AbortRequested )
            {
                //only update the SCPI adjustment arrays for external I/Q output if the test actually ran
                calExternIqOutputFlag = true;

                // now that the cal actually ran, update the cal arrays
                CommitModifiedArrayToDut( true, "BB: IQ I OFFSET EXT OUT CM" );

                CommitModifiedArrayToDut( true, "BB: IQ Q OFFSET EXT OUT CM" );

                CommitModifiedArrayToDut( true, "BB: IQ GAIN IMB EXT OUT" );
            }

            // AbortRequested is checked again because a cancel may arrive after the last
            // checkpoint, and it then overrides a passing result with ABORTED.
            if( AbortRequested )
            {
                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "External Output Calibration: calIqExternalOutputs() -> ABORTED" );
                Status = PrimaryOutcome.ABORTED;
                RetVal = false;
            }
            else if( RetVal )
            {
                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "External Output Calibration: calIqExternalOutputs() -> PASSED" );
            }
            else //Fails
            {
                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "External Output Calibration: calIqExternalOutputs() -> FAILED" );
            }

            IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "***********************************************************************" );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "*  IQ External Oupput Calibration: CalIqExternalOutputs() -> Complete *" );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.DEFAULT, "***********************************************************************" );
            return RetVal;
        }//end of external I/Q calibration block
    }//end of class
}//end of namespace
