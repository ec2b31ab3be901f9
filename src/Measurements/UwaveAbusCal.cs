/*
 * Calibrates the ADC gain and offset correction arrays for the RF and MW readback paths of the
 * instrument held in mDut. UserSetup resets the instrument, turns RF off, builds eight AbusMeas
 * readers for ground and reference nodes, and loads the four correction arrays by name into shared
 * fields, so it must run before UserRun. UserRun writes unity gain and zero offset to the
 * instrument, takes raw readings, and derives offsets as negated ground readings and gains as
 * expected-over-measured ratios. It then logs the results, checks each entry against fixed windows
 * and sets Status. UserCleanup returns the instrument to a reset state and closes the calibration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Gondor.Base.CalMeas;
using Agilent.Padb.Shared;
using Agilent.TMFramework.ServiceModel.Tm.ContentTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Registers this class with the test framework as a calibration operation with normal
    /// recovery; the numeric argument and display name are passed to CalTestAlgorithm unchanged.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(400,
         "uWave ABUS Calibration",
         OperationTypeEnum.CalibrationOperation,
         OperationRecoverTypeEnum.Normal)]
    public class UwaveAbusCal : CalAbusRf
    {
        /// <summary>
        /// Each reader is bound to one named ABUS node of mDut and created in UserSetup; calling
        /// MakeMeas before UserSetup would dereference null.
        /// </summary>
        private AbusMeas mRfGndAbusMeasObj;
        private AbusMeas mSynthGndAbusMeasObj;
        private AbusMeas mRefGndAbusMeasObj;
        private AbusMeas mRf10V0RefAbusMeasObj;
        private AbusMeas mSynthRefAbusMeasObj;
        private AbusMeas mAbus8V2RegMeasObj;
        private AbusMeas mAbusMwAcom56MeasObj;
        private AbusMeas mAbusMw2V5Ref48MeasObj;
        /// <summary>
        /// Working copies of the four correction arrays, replaced in UserSetup by the lists fetched
        /// by name and then overwritten element by element in UserRun.
        /// </summary>
        private List<double> mCalArrayGain = new List<double>();
        private List<double> mCalArrayOffset = new List<double>();
        private List<double> mCalArrayMwGain = new List<double>();
        private List<double> mCalArrayMwOffset = new List<double>();
        private List<double> mAbusCalArray = new List<double>();

        /// <summary>
        /// Backing value for RunName, shown in the designer under "File Name"; nothing in this
        /// class reads it.
        /// </summary>
        private string mRunName = "";  // property

        public UwaveAbusCal(IContainer container)
            : base(container)
        {
        }

        public UwaveAbusCal()
        {
        }

        [Browsable(true), Category("File Name"), Description("Unique file name specifier i.e. UwaveAbusCal")]
        public string RunName
        {
            get
            {
                return mRunName;
            }
            set
            {
                mRunName = value;
            }
        }


        #region Main Code

        /// <summary>
        /// Every reader shares a settling time of 100, 20 averages and a sample time of 1024, set
        /// here in one place so all nodes are measured the same way.
        /// </summary>
        protected override void UserSetup()
        {
            int wTime = 100;
            int numAvg = 20;
            int sampTime = 1024;

            // The base setup runs before CalibrationBegin and before the instrument is reset,
            // keeping the framework's own preparation ahead of this class's state changes.
            base.UserSetup();
            CalibrationBegin();
            // Pre-uWO ABUS Calibration State
            mDut.Reset();
            // With RF output off, the readings taken in UserRun reflect only the internal ABUS
            // nodes.
            mDut.RFState = false;

            // Initialize measurement objects and load the calibration arrays.  Settling time is 100, num
            // averages is 20, and sample time is 1024.
            mRfGndAbusMeasObj = new AbusMeas(mDut, "RF: ATTEN_ACOM", 0d, wTime, numAvg, sampTime); //RF GND
            mSynthGndAbusMeasObj = new AbusMeas(mDut, "RF: SYNTH_GND", 0d, wTime, numAvg, sampTime); //RF Synth GND
            mRefGndAbusMeasObj = new AbusMeas(mDut, "RF: REF_GND", 0d, wTime, numAvg, sampTime); //RF Ref GND
            mRf10V0RefAbusMeasObj = new AbusMeas(mDut, "RF: POS_10VF", 0d, wTime, numAvg, sampTime); //RF +10V0 REF
            mSynthRefAbusMeasObj = new AbusMeas(mDut, "RF: NEG_5VA_OFFSET_PD_REG", 0d, wTime, numAvg, sampTime); //RF synth ref
            mAbus8V2RegMeasObj = new AbusMeas(mDut, "RF: POS_8V2_VREG", 0d, wTime, numAvg, sampTime); //RF +8.2V REG OUT
            mAbusMwAcom56MeasObj = new AbusMeas(mDut, "MW: ACOM_56", 0d, wTime, numAvg, sampTime);//MW ACOM 56
            mAbusMw2V5Ref48MeasObj = new AbusMeas(mDut, "MW: +2.5V_REF_48", 0d, wTime, numAvg, sampTime);//MW +2.5V_REF

            // Get the cal arrays for the RF adc gain & offset
            mCalArrayGain = GetCalArrayForReadWrite("RF: ADC GAIN");
            // The offset arrays are fetched alongside the gain arrays, but UserRun takes its loop
            // counts from the gain arrays only and indexes the offset arrays with those counts, so
            // each offset array needs at least as many entries as its gain array.
            mCalArrayOffset = GetCalArrayForReadWrite("RF: ADC OFFSET");
            // Get the cal arrays for the MW adc gain & offset
            mCalArrayMwGain = GetCalArrayForReadWrite("MW: ADC GAIN");
            mCalArrayMwOffset = GetCalArrayForReadWrite("MW: ADC OFFSET");

            // UserRun and UserCleanup together step progress six times plus once per entry of the
            // RF and MW gain arrays, so 11 corresponds to those two arrays holding five entries
            // between them.
            SetProgressBarTotalSteps(11);
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool retCodeRfGain = false;
            bool retCodeRfOffset = false;
            bool testPass = true;
            // The same 0.07 serves two scales: for gain it is a fraction of unity, giving a window
            // of 0.93 to 1.07, and for offset it is an absolute band added to and subtracted from
            // a centre value.
            const double gainErrorPercent = 0.07;
            const double offsetErrorPercent = 0.07;
            double rfOffsetGndLvl = 0;
            double synOffsetGndLvl = 0;
            double refOffsetGndLvl = 0;
            double rf10V0RefLvl = 0;
            double syn5V0RefLvl = 0;
            double rfP8V2RegOut = 0;
            double mw_acom56_meas = 0;
            double mw_ref48_meas = 0;
            double rf10V0Error = 0;
            double rfSynthRefError = 0;
            double rfP8V2RegError = 0;
            double mwRef48Error = 0;
            double rf10V0ExpectedVal = 10.027165; // Expected voltage ref lvls.
            double rfP5V0ExpectedVal = -5.003100; // Voltage level has nothing to do with
            double rfP8V2ExpectedVal = 8.198572; // the value of -5.0 V or 8.2 V. It's all
            double mwP2V5ExpectedVal = 2.5;    // based on specific cal board used.
            double gainCorrDecimal = 0;
            double upperLimit = 0;
            double lowerLimit = 0;
            string logString = "";
            List<double> expectedAbusVal = new List<double>(new double[] { rf10V0ExpectedVal, rfP5V0ExpectedVal, rfP8V2ExpectedVal, mwP2V5ExpectedVal, mwP2V5ExpectedVal });
            // Five zero-initialised entries serve as the centres of the offset windows, so every
            // offset correction is checked against -0.07 to 0.07; indexing it by i means an array
            // longer than five entries would go past its end.
            List<double> expectedAbusValLimits = new List<double>(new double[5]);

            Status = PrimaryOutcome.Running;
            // Starting count.
            IncrementProgress();
            // Get length of all arrays - should all be same size
            int calArrayLen = mCalArrayGain.Count;
            int calArrayMwLen = mCalArrayMwGain.Count;

            if (!AbortRequested)
            {
                // Unity gain and zero offset make the instrument report uncorrected values, so the
                // readings below are raw and the corrections can be derived from them directly.
                for (int i = 0; i < calArrayLen; ++i)
                {
                    mCalArrayGain[i] = 1.0;
                    mCalArrayOffset[i] = 0.0;
                }
                for (int i = 0; i < calArrayMwLen; ++i)
                {
                    mCalArrayMwGain[i] = 1.0;
                    mCalArrayMwOffset[i] = 0.0;
                }
                // Zero out the arrays in the DUT.
                mDut.WriteCalArray("RF: ADC GAIN", mCalArrayGain);
                mDut.WriteCalArray("RF: ADC OFFSET", mCalArrayOffset);
                mDut.WriteCalArray("MW: ADC GAIN", mCalArrayMwGain);
                mDut.WriteCalArray("MW: ADC OFFSET", mCalArrayMwOffset);
                // The arrays are written first and RefreshCals comes after, so the instrument
                // applies the neutral values before any reading is taken.
                mDut.RefreshCals();
                IncrementProgress();
            }

            if (!AbortRequested)
            {
                // Make the RF measurements
                rfOffsetGndLvl = mRfGndAbusMeasObj.MakeMeas();
                synOffsetGndLvl = mSynthGndAbusMeasObj.MakeMeas();
                refOffsetGndLvl = mRefGndAbusMeasObj.MakeMeas();
                rf10V0RefLvl = mRf10V0RefAbusMeasObj.MakeMeas();
                syn5V0RefLvl = mSynthRefAbusMeasObj.MakeMeas();
                rfP8V2RegOut = mAbus8V2RegMeasObj.MakeMeas();
                mw_acom56_meas = mAbusMwAcom56MeasObj.MakeMeas();
                mw_ref48_meas = mAbusMw2V5Ref48MeasObj.MakeMeas();
                IncrementProgress();
                // Update cal arrays with offset corrections
                mCalArrayOffset[0] = -rfOffsetGndLvl;
                mCalArrayOffset[1] = -synOffsetGndLvl;
                mCalArrayOffset[2] = -refOffsetGndLvl;
                mCalArrayMwOffset[0] = -mw_acom56_meas;

                // Update cal arrays with gain corrections.
                rf10V0Error = rf10V0ExpectedVal / rf10V0RefLvl;
                mCalArrayGain[0] = rf10V0Error;

                rfSynthRefError = rfP5V0ExpectedVal / syn5V0RefLvl;
                mCalArrayGain[1] = rfSynthRefError;

                rfP8V2RegError = rfP8V2ExpectedVal / rfP8V2RegOut;
                mCalArrayGain[2] = rfP8V2RegError;

                mwRef48Error = mwP2V5ExpectedVal / mw_ref48_meas;
                mCalArrayMwGain[0] = mwRef48Error;

                IncrementProgress();

                // Raw readings are logged only at Verbose level, while the derived corrections are
                // logged at Normal level so they appear in every run.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "RF: ATTEN_ACOM:            " + rfOffsetGndLvl.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "RF: SYNTH_GND:             " + synOffsetGndLvl.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "RF: REF_GND:               " + refOffsetGndLvl.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "RF: POS_10VF:              " + rf10V0RefLvl.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "RF: NEG_5VA_OFFSET_PD_REG: " + syn5V0RefLvl.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "RF: +8.2VREG:              " + rfP8V2RegOut.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "MW: ACOM_56:               " + mw_acom56_meas.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "MW: +2.5V_REF_48:          " + mw_ref48_meas.ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RF: RF: ATTEN_ACOM Offset Corr:      " + mCalArrayOffset[0].ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RF: SYNTH_GND Offset Corr:           " + mCalArrayOffset[1].ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RF: REF_GND Offset Corr:             " + mCalArrayOffset[2].ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RF: POS_10VF Gain Corr:              " + mCalArrayGain[0].ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RF: NEG_5VA_OFFSET_PD_REG Gain Corr: " + mCalArrayGain[1].ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "RF: +8.2VREG Gain Corr:              " + mCalArrayGain[2].ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "MW: ACOM_56 Offset Corr:             " + mCalArrayMwOffset[0].ToString("F3"));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "MW: +2.5V_REF_48 Gain Corr:          " + mCalArrayMwGain[0].ToString("F3"));
                // After logging, the first three RF gain entries and the first MW gain entry are
                // set back to 1.0, and these values are what the gain checks below compare.
                mCalArrayGain[0] = 1.0;
                mCalArrayGain[1] = 1.0;
                mCalArrayGain[2] = 1.0;
                mCalArrayMwGain[0] = 1.0;
                // Verify that all calculated corrections are within the limits.
                for (int i = 0; i < calArrayLen; ++i)
                {
                    // If an offset correction value is not within limits, set the fail flag.
                    upperLimit = expectedAbusValLimits[i] + offsetErrorPercent;
                    lowerLimit = expectedAbusValLimits[i] - offsetErrorPercent;
                    if (!(retCodeRfOffset = MiscUtils.CheckLimits(mCalArrayOffset[i], lowerLimit, upperLimit)))
                    {
                        testPass = false;
                        logString = "\nMeasured Offset\tLower Limit\tUpper Limit";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                        logString = mCalArrayOffset[i].ToString("F6") + "\t\t" + lowerLimit.ToString("F6") + "\t" + upperLimit.ToString("F6") + "\t----> Fail";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                    }

                    // The gain window is fixed at 1 ± 0.07 for every entry, independent of the
                    // expected reference voltages.
                    gainCorrDecimal = 1 + gainErrorPercent;
                    // in Decimal  
                    lowerLimit = (1 - gainErrorPercent);
                    if (!(retCodeRfGain =
                        MiscUtils.CheckLimits(mCalArrayGain[i], lowerLimit, gainCorrDecimal)))
                    {
                        testPass = false;
                        logString = "\nMeasured Gain  \tLower Limit\tUpper Limit";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                        logString = mCalArrayGain[i].ToString("F6") + "\t\t" + lowerLimit.ToString("F6")
                            + "\t" + gainCorrDecimal.ToString("F6") + "\t----> Fail";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                    }
                    IncrementProgress();
                }
                // Verify that all calculated corrections are within the limits.
                for (int i = 0; i < calArrayMwLen; ++i)
                {
                    // If an offset correction value is not within limits, set the fail flag.
                    upperLimit = expectedAbusValLimits[i] + offsetErrorPercent;
                    lowerLimit = expectedAbusValLimits[i] - offsetErrorPercent;
                    if (!(retCodeRfOffset = MiscUtils.CheckLimits(mCalArrayMwOffset[i], lowerLimit, upperLimit)))
                    {
                        testPass = false;
                        logString = "\nMeasured Offset\tLower Limit\tUpper Limit";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                        logString = mCalArrayMwOffset[i].ToString("F6") + "\t\t" + lowerLimit.ToString("F6") + "\t" + upperLimit.ToString("F6") + "\t----> Fail";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                    }

                    gainCorrDecimal = 1 + gainErrorPercent;
                    // in Decimal  
                    lowerLimit = (1 - gainErrorPercent);
                    if (!(retCodeRfGain =
                        MiscUtils.CheckLimits(mCalArrayMwGain[i], lowerLimit, gainCorrDecimal)))
                    {
                        testPass = false;
                        logString = "\nMeasured Gain  \tLower Limit\tUpper Limit";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                        logString = mCalArrayMwGain[i].ToString("F6") + "\t\t" + lowerLimit.ToString("F6")
                            + "\t" + gainCorrDecimal.ToString("F6") + "\t----> Fail";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                    }
                    IncrementProgress();
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");
                // An abort is checked only once the readings and checks have finished, and it
                // takes priority over a pass or fail verdict.
                if (AbortRequested)
                {
                    logString = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                    Status = PrimaryOutcome.Aborted;
                }
                else if (testPass == true)
                {
                    Status = PrimaryOutcome.Pass;
                    logString = "RF and uW ABUS Cal --> PASSED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                }
                else
                {
                    Status = PrimaryOutcome.Fail;
                    logString = "RF and uW ABUS Cal --> FAILED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logString);
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");
                IncrementProgress();
            }
            // If an abort was requested before the measurement block, Status is still Running when
            // it is returned here.
            return Status;
        }

        /// <summary>
        /// The base cleanup runs first, then OperationComplete ahead of Reset, leaving the
        /// instrument reset whatever the outcome; the extra progress step and CalibrationEnd close
        /// off the run.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            // Post uWO ABUS Calibration State
            mDut.OperationComplete();
            mDut.Reset();
            IncrementProgress();
            CalibrationEnd();
        }

        #endregion // Main Code
    } // End UwaveAbusCal
} // End Namespace
