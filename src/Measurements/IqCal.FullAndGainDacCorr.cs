using System;
using System.Windows.Forms;

using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.Apa.MfgTools.MxgUtils;
using System.Drawing.Imaging;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;

// Since we create an instance of the calibrations these are appropriate.
#pragma warning disable 612, 618

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
    /// <description>
    /// Method: IqCalFull(bool bbOptionPresent)    
    /// 
    /// 1. If BBGen Option: Call CalIqGainDacCorr()
    /// 2. Call CalIqRfOutput()
    /// 3. Call CalIqExternalInputs
    /// 4. If BBGen Option: Call CalIqExternalOutputs
    /// 5. Call CalIqImpairmentScaling
    /// 6. Log the summary of the results
    /// </description>
    /// 
    /// <param name="bbOptionPresent"></param>
    /// <returns></returns>
        private bool IqCalFull(bool bbOptionPresent)
        {
            // Passed only to CalIqRfOutput as its calibration type.
            CalIqTypeEnum mCalType = CalIqTypeEnum.CALIQTYPE_FULL;

            bool localStatus = true;
            // scaleFactor goes to the gain DAC, RF output and external input stages;
            // qIqScalePercent sets the DC bias and is also the gain DAC stage's runtimeScaling.
            const double scaleFactor = 1.0;
            const double qIqScalePercent = 99.99;
            const double fiveMHz = 5e6;
            // This start value is replaced by the instrument's own maximum frequency before the RF
            // output stage uses it.
            double maxFreq = 6e9;
            const double extInputMeasFreq = 500e6;
            const double extInputMeasPwr = -120;
            
            // moduleString first holds the hardware ID text for each stage and is later reused for
            // the PASS or FAIL word in the summary.
            int boardType = 0;
            string moduleString = "";
            string resultString = "";

            // Ensure that there is no modulation enabled to
            // allow for Max Freq Compensation.
            mDut.DigModState = false;
            mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS 0");

            // Set I/Q bias for qIqScalePercent full scale ouput
            MxgUtilities.iqDcBiasSetup(mDut, true, qIqScalePercent);

            // RF stays off through the gain DAC stage and is switched on only at the start of the
            // RF output stage.
            mDut.RFState = false;
            mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);
            mDut.Amplitude_dBm = extInputMeasPwr;
            // The open-loop latch set here is cleared again after all stages, ahead of the abort
            // check, so that teardown also happens on an abort.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);

            // If there is no BBG option this step should be skipped
            if (AbortRequested == false && bbOptionPresent == true)
            {
                // Each stage is timed with two DateTime.Now readings, and the difference is logged
                // in seconds at debug verbosity.
                DateTime startTime, endTime;
                TimeSpan span;
                startTime = DateTime.Now;
                calGainDacFlag = CalIqGainDacCorr(scaleFactor, qIqScalePercent);
                endTime = DateTime.Now;
                span = endTime - startTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, String.Format("calIqGainDacCorr(....) took {0} Sec\n\n", span.TotalSeconds));

            }
            else
            {
                // Without the baseband option this stage counts as passed, so it cannot fail the
                // overall result, and the summary shows PASS for it.
                calGainDacFlag = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "\n NO BBG Option -> Skip IQ Gain DAC Correction \n");
            }

            if (AbortRequested == false)
            {
                // RF is turned on here for the first time. MaxFrequency_MHz is in MHz, so for
                // example 6000 becomes 6e9 Hz, which is passed with 5 MHz to CalIqRfOutput.
                mDut.RFState = true;
                maxFreq = mDut.MaxFrequency_MHz * 1e6;

                DateTime startTime, endTime;
                TimeSpan span;

                startTime = DateTime.Now;
                calRFOutputFlag = CalIqRfOutput(mCalType, fiveMHz, maxFreq, scaleFactor);
                endTime = DateTime.Now;
                span = endTime - startTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, String.Format("calIqRfOutput(...) took {0} Sec\n\n", span.TotalSeconds));
            }

            if (AbortRequested == false)
            {
                DateTime startTime, endTime;
                TimeSpan span;

                startTime = DateTime.Now;
                // The hardware ID text must parse as an integer, because Convert.ToInt32 throws
                // FormatException otherwise; a value of 1 selects the alternate input variant and
                // any other value selects the standard one.
                moduleString = mDut.ModuleHwid(MxgBoardNameEnum.HWComponent);
                boardType = Convert.ToInt32(moduleString);
                if (boardType != 1)
                {
                    calExternIqInputFlag = CalIqExternalInputs(extInputMeasFreq, scaleFactor);
                }
                else
                {
                    calExternIqInputFlag = CalIqExternalInputs_MinetiaMod(extInputMeasFreq, scaleFactor);
                }
                endTime = DateTime.Now;
                span = endTime - startTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, String.Format("calExternalInputs(...) took {0} Sec\n\n", span.TotalSeconds));
            }

            
            if (AbortRequested == false && bbOptionPresent == true)
            {
                DateTime startTime, endTime;
                TimeSpan span;

                startTime = DateTime.Now;

                // The same ID rule applies as in the input stage: a value of 1 selects the
                // alternate output variant.
                moduleString = mDut.ModuleHwid(MxgBoardNameEnum.HWComponent);
                boardType = Convert.ToInt32(moduleString);
                if (boardType != 1)
                {
                    calExternIqOutputFlag = CalIqExternalOutputs();
                }
                else
                {
                    calExternIqOutputFlag = CalIqExternalOutputs_BroadcomMod();
                }
                endTime = DateTime.Now;
                span = endTime - startTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, String.Format("calExternalOutputs() took {0} Sec\n\n", span.TotalSeconds));
            }
            else
            {
                // This branch runs when the baseband option is absent or an earlier abort was
                // seen, and the stage then counts as passed; an abort still makes the method
                // return false below.
                calExternIqOutputFlag = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "\n NO BBG Option -> Skip IQ External Ouput Correction \n");
            }

            if (AbortRequested == false)
            {
                DateTime startTime, endTime;
                TimeSpan span;

                startTime = DateTime.Now;

                // The same ID rule applies again: a value of 1 selects the alternate impairment
                // scaling variant.
                moduleString = mDut.ModuleHwid(MxgBoardNameEnum.HWComponent);
                boardType = Convert.ToInt32(moduleString);
                if (boardType != 1)
                {
                    calImpairmentScaleFlag = CalIqImpairmentScaling();
                }
                else
                {
                    calImpairmentScaleFlag = CalIqImpairmentScaling_MinetiaMod();
                }

                endTime = DateTime.Now;
                span = endTime - startTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, String.Format("calIqImpairmentScaling() took {0} Sec\n\n", span.TotalSeconds));
            }

            // Teardown clears the open-loop latch and undoes the DC bias setup; it comes before
            // the abort check so it runs whether or not an abort was requested.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
            MxgUtilities.iqDcBiasCleanup(mDut, true);

            // On abort the method sets Aborted and returns false before the flags are combined, so
            // flags left unassigned by skipped stages are never evaluated.
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                localStatus = false;
                return localStatus;
            }

            // All five flags must be true. Stages skipped for lack of the baseband option were set
            // true above, so they do not count against the result.
            if ( (calGainDacFlag == true) &&
                 (calRFOutputFlag == true) &&
                 (calExternIqInputFlag == true) &&
                 (calExternIqOutputFlag == true) &&
                 (calImpairmentScaleFlag == true) )
            {
                localStatus = true;
            }
            else
            {
                localStatus = false;
            }

            // Log Summary
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "\n--------------------------------");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "    IQ Cal Summary Results");

            // Each summary line reuses moduleString for its PASS or FAIL word.
            if (calGainDacFlag) moduleString = "PASS";
            else moduleString = "FAIL";
            resultString = "Gain DAC Cal:              " + moduleString;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, resultString);

            if (calRFOutputFlag) moduleString = "PASS";
            else moduleString = "FAIL";
            resultString = "IQ RF Output Cal:          " + moduleString;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, resultString);

            if (calExternIqInputFlag) moduleString = "PASS";
            else moduleString = "FAIL";            
            resultString = "External IQ Input Cal:     " + moduleString;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, resultString);

            if (calExternIqOutputFlag) moduleString = "PASS";
            else moduleString = "FAIL";

            // The output line is logged only with the baseband option, while the gain DAC line is
            // logged either way.
            if (bbOptionPresent)
            {
                resultString = "External IQ Output Cal:    " + moduleString;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, resultString);
            }

            if (calImpairmentScaleFlag) moduleString = "PASS";
            else moduleString = "FAIL";
            resultString = "IQ Impairment Scaling Cal: " + moduleString;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, resultString);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "--------------------------------");

            return localStatus;
        }

        /// <description>
        /// Method: CalIqGainDacCorr(double scaleFactor, double runtimeScaling)
        /// 
        /// Measures the linearity of the I and Q gain DACs over the full
        /// DAC code range and commits the arrays
        ///     BB: IQ I GAIN DAC LINEARITY
        ///     BB: IQ Q GAIN DAC LINEARITY
        /// 
        /// Writes onto the BBG
        ///     DIAG:BBG:CAL:GAIN RATIO, 0
        ///     DM:CORR:OPT RFO
        /// </description>
        private bool CalIqGainDacCorr(double scaleFactor, double runtimeScaling)
        {
            // errorFlag is the return value, and true means success: it is what leads to the
            // commit and Pass below. It is driven by checkInstErrors and by the range checks in
            // this method.
            bool localStatus = false;
            bool errorFlag = false;

            // the calibration signal will be 1 Ghz (BBG internal Q LO)
            double freqHz = 1000e6;         // Hz
            // DAC codes span 0 to 1023 in steps of 1, which matches the 1024 entries of
            // bbMaxDacCode.
            double dacMinCode = 0;
            double dacStartCode = 0;
            double dacMaxCode = 1023;
            double dacStep = 1;
            double setVoltageMin = -10;
            double setVoltageMax = 10;
            double setVoltageStep = 1;
            // These are the readings taken with both DACs at code 1023, and every per-code ratio
            // below is scaled by them.
            double iFullScale = 0;
            double qFullScale = 0;
            double vNom = 1;

            // Be more conservative here so as to not adversely
            // affect up and downstream tests.
            double excluderError = 0.04;
            // Each linearity value must lie within 1 plus or minus 0.04, and each full-scale
            // reading within 0.3 of 1.40 * scaleFactor * runtimeScaling / 100.
            double fullScaleError = 1.40;
            double maxStepError = 0.3;
            double gainMeas = 0;
            double trigTimeOffsetS = 0;     // Second
            // These constants map a code to a nominal gain of (code + 384) / 1407: code 1023 gives
            // 1407 / 1407 = 1, and code 0 gives about 0.273.
            double aVal = 384, bVal = 1407;

            String resultString = "";
            const int bbMaxDacCode = 1024;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "*         IQ Gain DAC Correction: CalIqGaainDacCorr() -> Begin        *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "***********************************************************************");

            // Reset the global flag
            calGainDacFlag = false;

            // Set the  different types of Measurment and types of outcome
            MeasTypeDeltaEnum measType = MeasTypeDeltaEnum.MEASTYPE_DELTA_I;

            // errorFlag becomes true when checkInstErrors returns false. The same mapping is
            // applied again after the sweep, and that later value decides the outcome.
            localStatus = MxgUtilities.checkInstErrors(mDut);
            if (!localStatus) errorFlag = true;
            else errorFlag = false;

            // mDacCode supplies the x value of each graph point by the same index, so it needs
            // entries 0 to 1023; each call appends 1024 more entries.
            for (int i = 0; i < bbMaxDacCode; i++)
            {
                mDacCode.Add((double)i);
            }

            // 1000e6 Hz becomes 1000 for Frequency_MHz.
            mDut.Frequency_MHz = freqHz / 1e6;

            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");

            iqIGainDacSettingObj = new DacSetting(mDut, "BB: IQ_I_GAIN_DAC", dacMinCode, dacStartCode, dacMaxCode, dacStep);
            iqQGainDacSettingObj = new DacSetting(mDut, "BB: IQ_Q_GAIN_DAC", dacMinCode, dacStartCode, dacMaxCode, dacStep);

            // Both DACs are set to code 1023 before the full-scale reference is taken, because
            // scaleDac below is computed for that code.
            iqIGainDacSettingObj.ApplySetting(dacMaxCode);
            iqQGainDacSettingObj.ApplySetting(dacMaxCode);

            iqIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", trigTimeOffsetS, 1, 1, 1);
            iqIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", trigTimeOffsetS, 1, 1, 1);

            measType = MeasTypeDeltaEnum.MEASTYPE_DELTA_I;
            iqIGainMeasObj = new IQDeltaMeas(mDut, "I Gain Meas BB", iqIntIAbusMeasObj, measType, trigTimeOffsetS, setVoltageMin, setVoltageMax, setVoltageStep);

            measType = MeasTypeDeltaEnum.MEASTYPE_DELTA_Q;
            iqQGainMeasObj = new IQDeltaMeas(mDut, "Q Gain Meas BB", iqIntQAbusMeasObj, measType, trigTimeOffsetS, setVoltageMin, setVoltageMax, setVoltageStep);

            mDut.OperationComplete();

            // scaleDac is (1023 + 384) / 1407 = 1, so the full-scale values equal the raw readings
            // at code 1023.
            double scaleDac = (dacMaxCode + aVal) / bVal;            
            iFullScale = iqIGainMeasObj.MakeMeas() / scaleDac;
            qFullScale = iqQGainMeasObj.MakeMeas() / scaleDac;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityVerbose, "\niFullScale:   " + iFullScale.ToString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityVerbose, "qFullScale:   " + qFullScale.ToString());

            // With scaleFactor 1.0 and runtimeScaling 99.99 the target is 1.39986, so each channel
            // must read between about 1.09986 and 1.69986. Returning here leaves calGainDacFlag
            // false and skips the correction command, the final progress step and any Status
            // change.
            if ((Math.Abs(iFullScale - fullScaleError * scaleFactor * runtimeScaling / 100) > maxStepError) ||
                (Math.Abs(qFullScale - fullScaleError * scaleFactor * runtimeScaling / 100) > maxStepError))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "IQ Signal Level out of expected range.");
                errorFlag = false;
                return errorFlag;
            }

            // Setup the waveform of the IQ Gain DAC correction
            IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
            IXYCurveProperties[] graphCurveProperties = new IXYCurveProperties[2];
            CreateGainCorrectionGraph(graphProperties, graphCurveProperties);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityVerbose, "\nDAC Code,  DAC Gain,      I Gain Corr,    Q Gain Corr");

            for (int i = 0; i < bbMaxDacCode; i++)
            {
                // Each stored value is fullScale * vNom / measured gain. At code 1023 vNom is 1,
                // so a reading equal to full scale gives exactly 1.
                vNom = ((double)i + aVal) / bVal;

                // Apply the Setting of the IQ Gain DAC nominal power level
                iqIGainDacSettingObj.ApplySetting(i);
                iqQGainDacSettingObj.ApplySetting(i);

                // Make the linear Gain measurement
                gainMeas = iqIGainMeasObj.MakeMeas();
                // Both arrays are indexed by DAC code, so each must hold at least 1024 entries.
                mCalArrayIGainDacLinearity[i] = iFullScale * vNom / gainMeas;
                gainMeas = iqQGainMeasObj.MakeMeas();
                mCalArrayQGainDacLinearity[i] = qFullScale * vNom / gainMeas;

                resultString = String.Format("   {0,-8:g4}, {1,-14:g7}, {2,-14:g7}, {3,-14:g7}",
                                                      i,
                                                      vNom,
                                                      mCalArrayIGainDacLinearity[i],
                                                      mCalArrayQGainDacLinearity[i]);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityVerbose, resultString);

                // Update the data on the graph
                GraphingService.AddPointToCurve(graphProperties, graphCurveProperties[0], mDacCode[i], mCalArrayIGainDacLinearity[i]);
                GraphingService.AddPointToCurve(graphProperties, graphCurveProperties[1], mDacCode[i], mCalArrayQGainDacLinearity[i]);

                // Progress advances once at each multiple of 100 the loop reaches, and once more
                // after the sweep.
                switch(i)
                {
                    // Reduce granularity / increment by steps
                    case 100:
                    case 200:
                    case 300:
                    case 400:
                    case 500:
                    case 600:
                    case 700:                    
                    case 800:
                    case 900:
                    case 1000:                    
                    case 1100:
                    case 1200:

                    //Update the ui progress bar.
                    IncrementProgress();
                    break;
                }
               

                // check if measured parameter value is within the allowable delta before commiting it to the AUT
                bool outofRangeI = (Math.Abs(mCalArrayIGainDacLinearity[i] - 1)) > excluderError;
                bool outofRangeQ = (Math.Abs(mCalArrayQGainDacLinearity[i] - 1)) > excluderError;

                if (outofRangeI || outofRangeQ)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "IQ Gain DAC Calibration Data out of expected range.");
                    errorFlag = false;
                    return errorFlag;
                }

                // check for operator abort and disable all signals before exiting
                if (AbortRequested)
                {
                    errorFlag = false;
                    break;
                }
            }

            // BBG Response Correction
            mDut.WriteDevice("DM:CORR:OPT RFO");

            // Set the error status
            localStatus = MxgUtilities.checkInstErrors(mDut);
            // The recheck replaces errorFlag, so an earlier false from an abort break no longer
            // decides the return value.
            if (!localStatus) errorFlag = true;
            else errorFlag = false;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "\n");

            // Log the resutls to the record file
            if (AbortRequested)
            {
                // On abort Status becomes Aborted and neither array is committed. The returned
                // value is still errorFlag from the check above, while IqCalFull separately
                // returns false on abort.
                resultString =      "An ABORT has been requested during CalIqGainDacCorrecton.\n";
                resultString +=     "Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, resultString);

                Status = PrimaryOutcome.Aborted;
            }             
            else if (errorFlag == true)
            {
                // This is the only path that sets calGainDacFlag true, sets Pass and writes both
                // linearity arrays to the instrument.
                calGainDacFlag = true;

                Status = PrimaryOutcome.Pass;

                CommitModifiedArrayToDut(true, "BB: IQ I GAIN DAC LINEARITY");
                CommitModifiedArrayToDut(true, "BB: IQ Q GAIN DAC LINEARITY");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "IQ Gain DAC Corrections Calibration -> PASSED ");
            }
            else
            {
                // On the fail path the arrays stay uncommitted, and calGainDacFlag stays false
                // after the reset at the start.
                Status = PrimaryOutcome.Fail;
                resultString = "IQ Gain DAC Corrections Calibration -> FAILED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, resultString);
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug,"\n");

            IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "*       IQ Gain DAC Correction: CalIqGaainDacCorr() -> Complete       *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.verbosityDebug, "***********************************************************************");

            return errorFlag;
        }
    }
}
