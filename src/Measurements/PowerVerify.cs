/*
 * Checks the signal generator's output power against a power sensor across frequency and reports
 * points that are out of limit. Assembly fetches the sensor. Setup validates the sensor, creates
 * the measurement object and shows connection instructions. The run steps three levels over a 100
 * MHz grid, from 50 MHz up to the instrument's maximum, and compares each reading with the set
 * level. The mAbortCalFlag field carries aborts from setup, from the hookup check and from
 * repeated failures into the run loop, which tests it before every measurement.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.CommonCoreServices;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(301, "User Power Verify", OperationTypeEnum.AdjustInstrument, OperationRecoverTypeEnum.LastItem)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class PowerVerify : MxgAdjustmentBase
    {
        #region Members

        [Resource(ResourceKind.PowerSensor, "LF")]
        private IPowerSensor mPowerSensor;
        private PowerMeterMeas mPMMeasObj;
        private bool mPassStatus = true;
        private bool mAbortCalFlag = false;
        #endregion

        #region Constructors
        public PowerVerify(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public PowerVerify()
        {
        }
        #endregion

        #region Run Methods
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        protected override void UserSetup()
        {
            string infoTxt;
            int done = 0;

            // Always call the base first... 
            base.UserSetup();

            // Pass will be overridden as needed in tests
            Status = PrimaryOutcome.Pass;

            // Stop, this sensor doesn't have what we need for this test
            if (mPowerSensor.ModelNumber.StartsWith("U") && (OperationNumber == 302))
            {
                // Operation 302 is refused for sensors whose model starts with "U". Returning
                // before CalibrationBegin leaves mPMMeasObj unset, and UserRun's abort check stops
                // it before that object is used.
                infoTxt = "This sensor does not have a channel B, please try again with channel set to A.    This test will abort";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoTxt);
                mAbortCalFlag = true;
                Status = PrimaryOutcome.Abort;
                return; // Get out of here, nothing left to do
            }

            CalibrationBegin();
            Status = PrimaryOutcome.Pass;

            // Create measurement object
            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false,10);

            // Give Instructions on connection
            infoTxt = string.Format(
                   "   Connection Instructions:\n" +
                   "     1.  Connect the Power Sensor to the MXG RF Out\n" +
                   "     2.  Connect the MXG and Power Meter to LAN ... or\n" +
                   "         If using a USB sensor, connect to MXG USB port\n");

            done = displayMessage(infoTxt);
            // A return of 2 from displayMessage sets Abort and the flag, so UserRun exits at its
            // first loop check.
            if (done == 2) // Prompt Result and user selection
            {
                Status = PrimaryOutcome.Abort;
                mAbortCalFlag = true;
            }

        }

        protected override void UserCleanup()
        {
            CalibrationEnd();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Remember states
            bool rfState = mDut.RFState;
            // Define power levels To check
            List<double> PowerArray = new List<double>();
            // Levels are taken in this order by the outer loop, and the first one is also the
            // level present during HookupCheck.
            PowerArray.Add(10.0); // +10 dBm
            PowerArray.Add(-11.0);  // -11 dBm
            PowerArray.Add(-20.0);  //   -20 dBm
            int numberFailures = 0;
            bool needsToSleep;

            double startFreqHz = 50E6;	// 50 MHz
            double endFreqHz = mDut.MaxFrequency_MHz * 1E6;
            double stepFreqHz = 1E8;     // 100 MHz
            double maxErrordB = 0.5; // dB

            int freqLoop = 0;
            double testFreq;

            // Counts grid points for the progress bar using the same bounds as the run loop. For
            // example, a 3000 MHz maximum gives 50, 150 … 2950 MHz, which is 30 points, and 30 × 3
            // levels gives 90 steps.
            for (testFreq = startFreqHz; testFreq <= endFreqHz; testFreq += stepFreqHz)
            {	// find length of freq loop

                freqLoop++;
            }
            SetProgressBarTotalSteps(freqLoop * PowerArray.Count);

            //Setup DUT

            mDut.RFState = true;
            mDut.Frequency_MHz = startFreqHz / 1E6;
            // Leaves the DUT at the first grid frequency and +10 dBm, so the sensor reading in
            // HookupCheck is taken at the highest level.
            mDut.Amplitude_dBm = PowerArray[0];

            // Check sensor power hook up
            HookupCheck();

            // Verify for all test levels
            for (int counterTestLevels = 0; counterTestLevels < PowerArray.Count; counterTestLevels++)
            {
                mDut.Amplitude_dBm = PowerArray[counterTestLevels];

                for (testFreq = startFreqHz; testFreq <= endFreqHz; testFreq += stepFreqHz)
                {
                    // Checked before each measurement, so an abort from setup, from HookupCheck or
                    // from the second failure ends the run here, with an error report sent to the
                    // DUT.
                    if (mAbortCalFlag == true)
                    {
                        Status = PrimaryOutcome.Abort;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Power Verify Aborted by user\n");
                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted'");
                        return (Status);
                    }

                    //Set frequency
                    mDut.Frequency_MHz = testFreq / 1E6;

                    // let power to stabilize
                    Sleep(10, out needsToSleep);

                    // Make measurnment
                    double currentMeas = mPMMeasObj.MakeMeas(testFreq / 1E6);

                    // Compute error
                    double currentError = PowerArray[counterTestLevels] - currentMeas;
                    // The error is the set level minus the measured level. Set -20 dBm and
                    // measured -20.6 dBm gives 0.6 dB, over 0.5, so the point fails, while 9.7 dBm
                    // measured at +10 gives 0.3 and passes.
                    if (Math.Abs(currentError) > maxErrordB)
                    {
                        string analysis = "Power out of spec-> Freq_MHz: {0}    Set Power: {1}    MeasPower: {2}    error(dB): {3}  Limit: +-{4} FAIL";
                        analysis = string.Format(analysis, testFreq / 1E6, PowerArray[counterTestLevels], currentMeas, currentError, maxErrordB);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, analysis);
                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Failure', '" + analysis + "'");
                        Status = PrimaryOutcome.Fail;
                        numberFailures++;
                        // The second out-of-limit point sets the flag, so the next step returns
                        // Abort rather than Fail.
                        if (numberFailures == 2)
                        {
                            mAbortCalFlag = true;
                        }
                    }
                    // Every point is logged at LOW verbosity, whether it passes or fails; the
                    // negative widths left-align the columns and g7/g5/g4 cap the significant
                    // digits.
                    string mystring = string.Format("Freq_MHz: {0,-10:g7}\tSet Power: {1,-6:g4}\tMeasPower: {2,-10:g5}\tError (dB): {3,-6:g4}"
                                                                , testFreq / 1E6, PowerArray[counterTestLevels], currentMeas, currentError);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, mystring);

                    PauseService.Check(this);
                    IncrementProgress();
                }
            }
            // Restores the RF state saved at entry; this line runs only after both loops complete,
            // not on the abort return.
            mDut.RFState = rfState;

            return Status;
        }
        private void HookupCheck()
        {
            int numFailures = 0;
            string msg;
            // Dual-range sensors accept readings down to -50 dBm and others down to -30 dBm. With
            // the DUT set to +10 dBm, a lower reading is treated as no hookup.
            double minPower = mPowerSensor.IsDualRange ? -50.0 : -30.0;
            double sensorPower = mPowerSensor.MeasPower();
            if (sensorPower < minPower)
            {
                // Not enough power for sensor to make an accurate measurement, there is no hookup
                mAbortCalFlag = true;
                msg = string.Format("Insufficient power ({0} dBm) for the sensor to make an accurate measurement Test will abort", sensorPower);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, msg);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted', '" + msg + "'");
                Status = PrimaryOutcome.Abort;
                mAbortCalFlag = true;
                return;

            }
        }
        #endregion
    }
}
