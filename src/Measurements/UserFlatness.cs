/*
 * Runs a user flatness calibration. For each flatness point the DUT is tuned to that point's
 * frequency, the power sensor reads the output, and the difference between the set amplitude and
 * the reading is stored as a correction pair. UserAssemble fetches the sensor and UserSetup wraps
 * it in a measurement object, so both must run before UserRun. A hookup check before the loop
 * aborts when the sensor sees too little power. UserFlatnessB runs the same procedure under a
 * second algorithm entry.
 */
using System;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.MinervaTypes;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithm((int)MxgCalibrationEnums.MiscAlignmentsEnum.UserFlatnessA, "User Flatness Channel A cal", OperationTypeEnum.NONE, OperationRecoverTypeEnum.NONE)]
    [DesignerCategory("Code")]
    public class UserFlatness : MxgAdjustmentBase
    {
        [Resource(ResourceKind.Submodule, "LF")]
        private IPowerSensor mPowerSensor;
        private PowerMeterMeas mPMMeasObj;
        /// <summary>
        /// Starts true and is cleared only by HookupCheck; UserRun uses it to choose Pass or Fail.
        /// </summary>
        private bool mPassStatus = true;
        private bool mAbortFlag = false;

        public UserFlatness(IContainer container)
            : base(container)
        {
        }

        public UserFlatness()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)base.SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }


        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();

            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
        }

        //TM Framework
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // The RF state is saved here and restored after the loop.
            bool saveRFState = mDut.RFState;
            double saveAmplitude = mDut.Amplitude_dBm;
            // Levels below -20 dBm are raised to -20 on the DUT and in the reference. For example,
            // a -35 dBm setting becomes -20, and every correction is then taken against -20.
            if (mDut.Amplitude_dBm < -20)
            {
                saveAmplitude = -20;
                mDut.Amplitude_dBm = -20;
            }
            if (mAbortFlag)
                return Status;

            //Turn the RF output on.
            mDut.RFState = true;

            int numFlatnessPoints = mDut.numUserFlatnessPoints;
            SetProgressBarTotalSteps(numFlatnessPoints);
            
            HookupCheck();
            // HookupCheck sets Abort when the sensor reads too little power, so no point is
            // measured in that case.
            if (Status == Agilent.TMFramework.ComponentModel.PrimaryOutcome.Abort)
                return Status;

            // Flatness points are indexed from 1 up to and including numFlatnessPoints.
            for (int ii = 1; ii <= numFlatnessPoints; ii++)
            {
                bool ok;
                double freq = mDut.getFlatnessCalFreq(ii);
                // getFlatnessCalFreq gives Hz; dividing by 1e6 gives MHz for the DUT and the
                // sensor. For example, 2.5e9 becomes 2500.
                mDut.Frequency_MHz = freq / 1.0E+6;
 
                // Waits 100 ms after the frequency change so the output settles before it is read.
                Sleep(100, out ok);
                double measPower = mPMMeasObj.MakeMeas(freq/1.0E+6);
                // Set minus measured: a -20 dBm setting read as -20.4 gives a +0.4 dB correction.
                double corr = saveAmplitude - measPower;

                //store the cal with a minus sign to compensate
                mDut.FlatnessCalPair(freq, corr);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    String.Format("Freq_MHz: {0}\tSet Power: {1}\tMeasPower: {2}\tCorrection(dB): {3}",
                                   freq / 1.0E+6, saveAmplitude, measPower, corr)); 
                IncrementProgress();
                // Checks for a pause request between points.
                PauseService.Check(this);
            }

            if (mPassStatus)
                Status = PrimaryOutcome.Pass;
            else
                Status = PrimaryOutcome.Fail;

            //Restore instr
            mDut.RFState = saveRFState;
            
            return Status;
        }

        /// <summary>
        /// Checks the hookup by verifying that the power sensor can read the MXG output
        /// above the sensor's minimum level.  This means that the cables and connections 
        /// are in place.
        /// </summary>
        private void HookupCheck()
        {
            //Check the amplitude of the MXG. It should be at a fairly low level.
            //Verify that the PM can measure the power. If not then abort.
            double minValue = (mPowerSensor.IsDualRange == true) ? -50 : -30;
            double meas = mPowerSensor.MeasPower();
            // The limit is -50 dBm for a dual-range sensor and -30 dBm otherwise. A -35 dBm
            // reading aborts only on a single-range sensor.
            if (meas < minValue)
            {
                mPassStatus = false; ;
                string UserError = string.Format("Insufficient power ({0} dBm) for the sensor to make an accurate measurement Test will abort", meas);
                LoggingUtils.WriteTextBasedOnVerbosity((LogVerbosityEnum)((short)(LogVerbosityEnum.InteractivePaused) + 2), UserError);
                // The same message is also sent to the DUT's diagnostic error report.
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted', '" + UserError + "'");
                Status = PrimaryOutcome.Abort;
            }
            
        }
    }
    /// <summary>
    /// Adds only a constructor, so channel B runs exactly the channel A code under its own
    /// algorithm id.
    /// </summary>
    [CalTestAlgorithm((int)MxgCalibrationEnums.MiscAlignmentsEnum.UserFlatnessB, "User Flatness Channel B cal", OperationTypeEnum.NONE, OperationRecoverTypeEnum.NONE)]
    [DesignerCategory("Code")]
    class UserFlatnessB : UserFlatness
    {
        public UserFlatnessB()
        {
        }
    }
}
