/*
 * Runs the AM calibration of a signal-generator DUT, with a spectrum analyzer bound as submodule
 * "SA" as the power-measuring instrument. UserSetup reads the three AM cal arrays for read and
 * write, checks that the analyzer is ready and of a known model, configures it, and requires the
 * DUT to lock to an external reference. UserRun resets the arrays to defaults and then runs
 * PerformOffsetAdjustment. If that passes, it writes the offset arrays and runs
 * PerformGainAdjustment. Each adjustment loops over one or two frequency bands and both linear and
 * exponential AM, storing results at a computed index. The lists mGainCalArray,
 * mOffsetPostCalArray and mOffsetPreCalArray are shared by every step and are written back to the
 * DUT by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// CalAM Class
    /// </summary>
    /// 
    [DesignerCategory("Code")]
    [CalTestAlgorithm(130, "AM Calibration")]
    public class CalAM : MxgAdjustmentBase
    {
        #region Constructors and Destructor

        /// <summary>
        /// Both constructors only forward to the base class. The analyzer binding and all
        /// instrument setup happen later, in UserAssemble and UserSetup.
        /// </summary>
        public CalAM(IContainer container)
            : base(container)
        {
        }

        public CalAM()
            : base()
        {
        }

        #endregion

        #region Protected member functions

        /// <summary>
        /// Calls the base assembly first, then casts the submodule registered as "SA" to
        /// ISpectrumAnalyzer and stores it in mSpecAnalyzer. Every analyzer call in UserSetup, the
        /// adjustments, SetAmState, CheckPxaReady and UserCleanup goes through this reference, so
        /// it must run before them.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // These lines bind local references of the submodules to the actual submodules assigned to this module.
            mSpecAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);


        }

        /// <summary>
        /// Order matters here. The model check sets mIsMw before GetPowerSetting ever runs, and
        /// GetPowerSetting caches its arrays for the RF or MW band only once. The three cal lists
        /// are replaced by the arrays read from the DUT. Each early return leaves
        /// mConnectionSuccess false, which makes UserRun report Error without touching the DUT.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();
            // Two specific DUT model numbers switch the calibration to the "MW" latch and
            // cal-array names: in GetPowerSetting, and for the level DAC in
            // PerformOffsetAdjustment. Every other model uses the "RF" names.
            if ((Dut.ModelNumber == "N5183B") || (Dut.ModelNumber == "N5173B"))
            {
                mIsMw = true;
            }

            for (int k = 0; k < mGainCalArray.Count; k++)
            {
                mGainCalArray.Add(0.0);
                mOffsetPostCalArray.Add(0.0);
                mOffsetPreCalArray.Add(0.0);
            }

            //-------------------------------------
            // Array Names
            mAmGainArrayName = ("RF: ALC AM MOD GAIN");
            mAmOffsetPostArrayName = "RF: ALC AM MOD OFFSET POST ALC GAIN";
            mAmOffsetPreArrayName = "RF: ALC AM MOD OFFSET PRE ALC GAIN";

            //----------------
            // Read in all the needed Cal Arrays for Reading and Writting
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "Reading AM Cal Arrays for modification --> Begin");

            // These calls replace the list objects created in the field initializers. From here
            // on, DefaultCalArrays and both adjustments index entries 0 to 3 of whatever the DUT
            // returned, and Dut.WriteCalArray sends them back under the same names.
            mGainCalArray = GetCalArrayForReadWrite(mAmGainArrayName);
            mOffsetPostCalArray = GetCalArrayForReadWrite(mAmOffsetPostArrayName);
            mOffsetPreCalArray = GetCalArrayForReadWrite(mAmOffsetPreArrayName);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "Reading AM Cal Arrays for modification --> End");

            // Analyzer settings for UserSetup. Span 0 gives a zero span (0 / 1e6 is still 0). The
            // sweep is 0.001 s long with 601 points and 25 averages. The measurement object is
            // built separately with 300 points and the "Band" scale on a "Normal" detector.
            bool pVal = false;
            double span = 0;
            double refLev = 10;
            double rbw = 3;
            int atten = -1;
            int pointCount = 300;
            int meas_point_count = 601;
            int averages = 25;
            double sweepTime = 0.001;
            string detectorVar = "Normal";
            string scaleVar = "Band";
            string logMessage = "";
            bool internalRef = true;
            bool internalRefOut = true;
            bool validModel = false;
            string modelNumber = "";

            //-------------- Setup  Connection to SA --BEGIN--
            try
            {


                // CheckPxaReady runs inside the try, so an exception while polling or parsing the
                // status byte lands in the catch below, just as a false result does here. Both
                // paths log, clear mConnectionSuccess and return.
                validModel = CheckPxaReady();

                if (!validModel)
                {
                    logMessage = ("PXA is not ready to communicate.  Either locked up or busy");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, logMessage);
                    mConnectionSuccess = false;
                    return;                    
                }

                // Verify connection and gather model number
                mSpecAnalyzer.OperationComplete();

                // Only reached after OperationComplete returns without throwing. The model string
                // is then used for the substring checks that pick mModelType.
                modelNumber = mSpecAnalyzer.ModelNumber;

                logMessage = ("AM Calibration using SA: " + modelNumber);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, logMessage);


            }
            catch
            {
                // Catches any exception from the readiness poll, OperationComplete or the
                // ModelNumber read. Setup stops with mConnectionSuccess false instead of
                // propagating the error.
                logMessage = ("Can not communicate w/ SA - ABORTING");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, logMessage);
                mConnectionSuccess = false;
                return;
            }

            //-------------------- Setup Meas Object based on Analyzer Model --BEGIN--
            if ((modelNumber.Contains("E4440A")) || (modelNumber.Contains("E4443A")) || (modelNumber.Contains("E4445A")) || (modelNumber.Contains("E4446A")) || (modelNumber.Contains("E4448A")))
            {
                // The model string is matched by substring. The five listed model numbers map to
                // the PSA type, one to MXA, and a prefix to PXA. Any other string sets Unknown,
                // clears mConnectionSuccess and returns before the analyzer is configured.
                mModelType = SpecAnalyzerModelType.PSA;
                mConnectionSuccess = true;
            }
            else if ((modelNumber.Contains("N9020A")))
            {
                mModelType = SpecAnalyzerModelType.MXA;
                mConnectionSuccess = true;

            }
            else if ((modelNumber.Contains("N9030")))
            {
                mModelType = SpecAnalyzerModelType.PXA;
                mConnectionSuccess = true;
            }
            else
            {
                mModelType = SpecAnalyzerModelType.Unknown;
                mConnectionSuccess = false;
                return;
            }
            // A one-second pause after model detection, before the analyzer is reset and
            // configured below.
            MiscUtils.sleep(1000);
            //-------------------- Setup Meas Object based on Analyzer Model --END--
            //-------------- Setup  Connection to SA --END--
            //------------------------------
            if (!AbortRequested)
            {
                // Configuration is skipped entirely when an abort is pending, which also leaves
                // mSpecAnalyzerMeasObj null. The centre frequency comes from mFrequency_MHz[0],
                // which is 900 MHz. Reset runs first so that every setting after it starts from
                // the instrument's reset state.
                mSpecAnalyzer.Reset();
                mSpecAnalyzer.Align("OFF");
                mSpecAnalyzer.Frequency_MHz = mFrequency_MHz[0];
                mSpecAnalyzer.FrequencySpan_MHz = span / 1e6;
                mSpecAnalyzer.ReferenceLevel_dBm = refLev;
                mSpecAnalyzer.ResolutionBandwidth_MHz = rbw;
                mSpecAnalyzer.Attenuation_dB = atten;
                mSpecAnalyzer.SweepType = "SWE";
                mSpecAnalyzer.SweepTime_s = sweepTime;
                mSpecAnalyzer.SweepNumPoints = meas_point_count;
                mSpecAnalyzer.NumAverages = averages;
                mSpecAnalyzer.PreampOnState = pVal;
                mSpecAnalyzer.InternalReferenceState = internalRef;
                mSpecAnalyzer.InternalReferenceOutState = internalRefOut;
                mSpecAnalyzerMeasObj = new SpecAnalyzerMeas(mSpecAnalyzer, "SA Delta Power Measurement", span, pointCount,
                averages, false, scaleVar, detectorVar);
                // The marker band is set as fractions of the sweep time: 0.001 × 0.05 = 50 µs to
                // 0.001 × 0.95 = 950 µs. That is the middle 90 % of the zero-span sweep, so the
                // edges are excluded from the band reading.
                mSpecAnalyzer.MarkerSetBand(sweepTime * 0.05, sweepTime * 0.95);
            }

            // Sets the DUT's reference oscillator source to automatic, so it can switch to an
            // external reference. OperationComplete waits for that command to finish before the
            // polling loop below starts.
            Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
            Dut.OperationComplete();

            //wait up to 5 seconds for the DUT to sense the external reference
            //if after 5 seconds the DUT still has not sensed the reference,raise an exception
            DateTime timeout = DateTime.Now.Add(new TimeSpan(0, 0, 5));
            // Busy-polls with no sleep. commActive turns true as soon as the DUT stops reporting
            // its internal frequency reference, and the loop ends then or once DateTime.Now
            // reaches the 5-second deadline.
            bool commActive;
            do
            {
                commActive = !Dut.InternalFrequencyReference;
            } while (commActive == false && Convert.ToBoolean(DateTime.Now.CompareTo(timeout) < 0));

            // After the full 5 seconds without the external reference, setup throws instead of
            // returning. This differs from the analyzer failures above, which only clear
            // mConnectionSuccess.
            if (!commActive)
            {
                logMessage = "DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.";
                throw new Exception(logMessage);
            }


        } // End of UserSetup()

        /// <summary>
        /// The base cleanup runs first. RefreshCals and FlushCal then run on the DUT, the DUT is
        /// reset and the analyzer is preset, and CalibrationEnd is last to pair with the
        /// CalibrationBegin call in UserSetup.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            Dut.RefreshCals();
            Dut.FlushCal();
            mDut.Reset();
            mSpecAnalyzer.Preset();
            CalibrationEnd();
        }


        /// <summary>
        /// Runs the steps in a fixed order: defaults, DUT setup, offset adjustment and write-back,
        /// reference latch, then gain adjustment and write-back. Each later step checks
        /// AbortRequested, and the gain steps also need pass. The Status assigned at the end
        /// overrides anything the two adjustment methods set.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool pass = true;
            // mConnectionSuccess is only true when UserSetup recognised the analyzer model.
            // Without it the run returns Error and leaves the DUT untouched.
            if (!mConnectionSuccess)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "AM Calibration Failure. Spectrum Analyzer Not Detected Or The Detected Model Is Not Supported.");
                Status = PrimaryOutcome.Error;
                return Status;
            }
            #region init
            //-------------------
            // AM Gain/Offset Adjustment
            //----------------------
            if (Dut.MaxFrequency_MHz <= 3000)
            {
                // The totals match the IncrementProgress calls. There are 5 fixed calls, plus 2
                // per band in each adjustment (Lin and Exp). With one band that is 5 + 2 + 2 = 9,
                // and with two bands 5 + 4 + 4 = 13. This check uses Dut.MaxFrequency_MHz, while
                // the adjustments use MxgUtilities.getMaxFreq.
                SetProgressBarTotalSteps(9);
            }
            else
            {
                SetProgressBarTotalSteps(13);
            }



            //-----------------
            // Set arrays to default values
            if (!AbortRequested)
            {
                // Writes the fixed starting values to all three arrays in the DUT before any
                // measurement. Entries that no adjustment later reaches, such as a band above the
                // DUT's maximum, keep these defaults.
                DefaultCalArrays();
                IncrementProgress();
            }

            //--
            // AM step 1 (For Offset Adjustment)
            if (!AbortRequested)
            {
                // RF: REF_CTL gets 17 on triple-loop DUTs and 2 otherwise. The same choice is
                // repeated before the gain step.
                if (Dut.IsTripleLoop)
                {
                    Dut.WriteLatch("RF: REF_CTL", 17);
                }
                else
                {
                    Dut.WriteLatch("RF: REF_CTL", 2);
                }
                // Prepares the DUT at 900 MHz with AM on. SetupDutForAdjustment always returns
                // true, so its result does not affect pass.
                SetupDutForAdjustment(mFrequency_MHz[0]);
                IncrementProgress();
            }

            //----------
            // AM Offset Adjustment
            DateTime start;
            DateTime finish;
            TimeSpan dt;
            if (!AbortRequested)
            {
                //---------
                // AM Offset Adjustment
                start = DateTime.Now;
                // The && short-circuits, so the adjustment only runs while pass is still true.
                // Start and finish times bracket it only to log the duration in seconds.
                pass = pass && PerformOffsetAdjustment(mSpecAnalyzerMeasObj, mFrequency_MHz, mOffsetPostCalArray, mOffsetPreCalArray);
                finish = DateTime.Now;
                dt = finish - start;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, String.Format("PerformOffsetAdjustment(...) took {0} Sec\n\n", dt.TotalSeconds));

                //---------------
                // AM Offset has been updated Write new cal Arrays into DUT
                if (pass && !AbortRequested)
                {
                    // The offset arrays reach the DUT only when the adjustment passed and no abort
                    // arrived. A failed run leaves the DUT holding the defaults written by
                    // DefaultCalArrays.
                    Dut.WriteCalArray(mAmOffsetPostArrayName, mOffsetPostCalArray);
                    Dut.WriteCalArray(mAmOffsetPreArrayName, mOffsetPreCalArray);
                    Dut.RefreshCals();
                    IncrementProgress();
                }
            }

            //--
            // AM step 2 (For Gain Adjustment)
            //--
            if (pass && !AbortRequested)
            {
                // The gain stage is gated on pass, so a failed offset adjustment skips both the
                // gain adjustment and its write-back.
                if (Dut.IsTripleLoop)
                {
                    Dut.WriteLatch("RF: REF_CTL", 17);
                }
                else
                {
                    Dut.WriteLatch("RF: REF_CTL", 2);
                }
                // A two-second pause after rewriting RF: REF_CTL and before the gain measurements
                // start.
                MiscUtils.sleep(2000);
                IncrementProgress();
            }

            // AM Gain Adjustment
            if (pass && !AbortRequested)
            {
                //---------
                // AM Gain Adjustment
                start = DateTime.Now;
                // As with the offset step, this runs only while pass is true. Its result is
                // combined into pass and decides whether the gain array is written.
                pass = pass && PerformGainAdjustment(mSpecAnalyzerMeasObj, mFrequency_MHz, mGainCalArray);
                finish = DateTime.Now;
                dt = finish - start;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, String.Format("PerformGainAdjustment(...) took {0} Sec\n\n", dt.TotalSeconds));

                //---------------
                // AM Gain has been updated Write new cal Arrays into DUT
                if (pass && !AbortRequested)
                {
                    // Writes the adjusted gain array and refreshes the DUT's cals. This is skipped
                    // on failure or abort, leaving the default gain values in place.
                    Dut.WriteCalArray(mAmGainArrayName, mGainCalArray);
                    Dut.RefreshCals();
                    IncrementProgress();
                }
            }

            //---------------------------------------
            // Set appropriate pass/fail limits for the post evaluation.
            if (AbortRequested)
            {
                // An abort takes precedence over pass or fail. Because the status is reassigned
                // here, Skipped or Fail set inside the adjustment methods only survives when this
                // branch gives the same result.
                Status = PrimaryOutcome.Skipped;
            }
            else if (!pass)
            {
                Status = PrimaryOutcome.Fail;
            }
            else
            {
                Status = PrimaryOutcome.Pass;
            }

            #endregion init

            return Status;
        }
        #endregion Protected member functions

        #region Private member functions

        /// <summary>
        /// Resets the DUT and checks for instrument errors. It then sets the frequency and the
        /// amplitude from GetPowerSetting, turns on RF output and modulation, and configures
        /// DC-coupled linear AM at 100 % depth from the external source, with AM on. Both
        /// adjustments later change the AM type, depth and source per pass.
        /// </summary>
        private bool SetupDutForAdjustment(double frequency_MHz)
        {

            Dut.Reset();
            MxgCalUtils.checkInstErrors(Dut);
            Dut.Frequency_MHz = frequency_MHz;
            Dut.Amplitude_dBm = GetPowerSetting(frequency_MHz);
            Dut.WriteDevice("OUTP:STAT ON");
            Dut.WriteDevice("OUTP:MOD ON");


            Dut.WriteDevice("AM:SOUR INT");
            Dut.WriteDevice("AM:SOUR EXT");

            Dut.WriteDevice("AM:EXT:COUP DC");
            Dut.WriteDevice("AM:TYPE LIN");
            Dut.WriteDevice("AM:DEPT 100");  //for calibration
            Dut.WriteDevice("AM:STAT ON");
            return true;
        }


        /// <summary>
        /// Fills entries 0 to 3 of each list in place, so each list must already hold at least four
        /// elements from GetCalArrayForReadWrite. Gain ends as {0.2, 0.07, 0.2, 0.07}, and both
        /// offset arrays as all zeros.
        /// </summary>
        private void DefaultCalArrays()
        {
            double AmGain = .2;

            double pause = .07;

            int OffsetPost = 0;
            int OffsetPre = 0;


            for (int i = 0; i < 4; i++)
            {
                mGainCalArray[i] = AmGain;
                mOffsetPostCalArray[i] = OffsetPost;
                mOffsetPreCalArray[i] = OffsetPre;
            }

            // By the index formula used in the adjustments, entries 1 and 3 are the exponential-AM
            // slots, so they get 0.07. Entries 0 and 2 are the linear slots and keep 0.2.
            mGainCalArray[1] = pause;
            mGainCalArray[3] = pause;

            //-----------------
            // Aux - Write the Cal Arrays to the instrument
            MxgCalUtils.checkInstErrors(Dut);
            Dut.WriteCalArray(mAmGainArrayName, mGainCalArray);
            MxgCalUtils.checkInstErrors(Dut);
            Dut.WriteCalArray(mAmOffsetPostArrayName, mOffsetPostCalArray);
            MxgCalUtils.checkInstErrors(Dut);
            Dut.WriteCalArray(mAmOffsetPreArrayName, mOffsetPreCalArray);
            MxgCalUtils.checkInstErrors(Dut);
            Dut.RefreshCals();
        }


        /// <summary>
        /// For each band within the DUT's range, it measures the CW power with AM off. For Lin and
        /// then Exp AM it runs two minimizeOffset iterations aimed at that power: first on the
        /// level DAC (the post offset, kept as a delta from the starting DAC), then on RF:
        /// AM_CAL_OFFSET (the pre offset). Results go into the passed lists and are reported
        /// through UpdateIndexedResult. It returns true only when every pass succeeded and no abort
        /// occurred.
        /// </summary>
        private bool PerformOffsetAdjustment(SpecAnalyzerMeas saMeasObj, List<double> frequency_MHz, List<double> offsetPostArray, List<double> offsetPreArray)
        {
            bool pass = true;

            string paramName = "";
            string methodName = "CalAM.PerformOffsetAdjustment";
            string iterationName;
            string iterationPre;

            // Latch names used by the pre-offset loop: the input-gain DAC, the scale and the
            // offset. The level DAC name switches to the MW latch when mIsMw is set.
            string refDacName = "RF: ALC_AM_INPUT_GAIN_DAC";   //Use for Normal PSG PM_MODE
            string scaleName = "RF: AM_CAL_SCALE";             //Use for Normal PSG PM_MODE
            string offsetName = "RF: AM_CAL_OFFSET";           //Use for Normal PSG PM_MODE
            string levDacName = "RF: ALC_REF_DAC";             // For RF
            if (mIsMw)
            {
                levDacName = "MW: ALC_LVL_DAC";        // For MW
            }
            string levDacNameTemp = levDacName;                 //Use for PN9 (BBG workaround)

            double initialLevDacSetting = 0;
            double newLevDacSetting = 0;
            double initalAmOffset = 0;
            double newAmOffset = 0;
            // getMaxFreq returns hertz, so dividing by 1e6 makes it comparable with the MHz band
            // frequencies. For example, 3e9 becomes 3000.
            double MaxFreq_MHz = MxgUtilities.getMaxFreq(Dut) / 1e6;
            double valPost = 0;
            double valPre = 0;
            double cwPow = 0;
            double dRespPower = 0;
            double digitalRespPower = 1.0;
            double initLevDac = 0;      //Starting Ref/Lev Dac Setting
            double desiredOutput = 0;
            double stepTime = .001;
            int iterations = 0;
            int val = 0;                //dummy variable for the Min offset routine
            int bwSelect = 2;

            // One row per band (row 0 is 900 MHz, row 1 is 3500 MHz) and one column per AM type.
            // The Lin column is written as a percent depth (50 or 70). The Exp column is negated
            // before it is written, so "AM:EXP 10 dB" is sent.
            double[,] pulseDepth = new double[2, 2] { {50, -10},    //[Freq < 3GHz, Type: Lin = 0, Exp = 1) AM-Depth for BW_SELECT measurement
                                                      {70, -10}  }; // [3.5GHz < Freq < 8.4GHz, Type: Lin = 0, Exp = 1) AM-Depth for BW_SELECT measurement

            double cwDegrade = 0;
            // APPROX_MIN_OFFSET is passed into both iteration objects. The two MAX_ALLOWED limits
            // fail the calibration when |value| > 3000 DAC counts.
            const int APPROX_MIN_OFFSET = 35;
            const int MAX_ALLOWED_PRE_OFFSET = 3000;
            const int MAX_ALLOWED_POST_OFFSET = 3000;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n\n\n AM Offset Adjustment Cal -> BEGIN");

            //--------------------
            // PN9 specific mods to calibration
            if (mIsMw)
            {
                levDacNameTemp = "MW: ALC_LVL_DAC";
            }


            //---------------------
            // Create IterationSetting Objects to be used in the algorithm
            DacSetting levDacSetting = new DacSetting(Dut, levDacNameTemp, 1.0, 0, 65535, 1);
            // The level DAC spans 0 to 65535. The offset is a signed 16-bit setting from -32768 to
            // 32768 with step 1, and the iteration drives it through RF: AM_CAL_OFFSET.
            SignedDacSetting offsetSetting = new SignedDacSetting(Dut, offsetName, 0, -32768, 32768, 1, 16);

            //---------------------
            // Create Iteration Objects
            MinimizeOffsetIteration priorLevIt = new MinimizeOffsetIteration("", levDacSetting, saMeasObj, initialLevDacSetting,
            desiredOutput, cwPow, stepTime, cwDegrade, APPROX_MIN_OFFSET
            );
            // Both iteration objects are created once and reused for every band and AM type.
            // IterationName and DesiredMeas are reassigned before each run, and priorLevIt also
            // gets a fresh SettingValue.
            MinimizeOffsetIteration offsetIt = new MinimizeOffsetIteration("", offsetSetting, saMeasObj, 0, desiredOutput, cwPow, stepTime, cwDegrade, APPROX_MIN_OFFSET);

            //----------------------------------
            // Loop for each row in the Cal Arrays which specifies different conditions
            if (MaxFreq_MHz <= 3000)
            {
                // DUTs at or below 3000 MHz only cover the 900 MHz band, so the loop runs once.
                // Above that, both 900 and 3500 MHz are tried, subject to the per-band check
                // below.
                bwSelect = 1;
            }

            for (int i = 0; i < bwSelect && !AbortRequested; i++)
            {
                // A band above the DUT's maximum frequency is skipped, together with its progress
                // steps. Its two array slots keep the values they had.
                if (frequency_MHz[i] <= MaxFreq_MHz)
                {
                    #region Setup Band Instr
                    //-----------------------
                    // Setup Instruments for ith Band

                    Dut.Frequency_MHz = frequency_MHz[i];
                    // The analyzer is set relative to the expected power. For example, 3.4 dBm
                    // gives an attenuation of Floor(10.4) + 10 = 20 dB and a reference level of
                    // 8.4 dBm. The DUT amplitude is set to the same value.
                    initLevDac = GetPowerSetting(frequency_MHz[i]);
                    mSpecAnalyzer.Attenuation_dB = (int)(Math.Floor(initLevDac + 7) + 10);
                    mSpecAnalyzer.ReferenceLevel_dBm = initLevDac + 5;
                    Dut.Amplitude_dBm = initLevDac;
                    mSpecAnalyzer.Frequency_MHz = frequency_MHz[i];

                    #endregion Setup Band Instr
                    // Do same Offset adjust both for linear and exp. modulation
                    #region Meas Initial Cw powers
                    //--------------------------
                    //First measure the power difference between AM on and off.
                    //This will be used to figure out the desired output power level.
                    Dut.WriteDevice("AM:STAT OFF");
                    // With AM off and after a 2-second settle, this reading becomes cwPow. It is
                    // the target that both the post and pre iterations try to reach once AM is
                    // back on, for both AM types in this band.
                    MiscUtils.sleep(2000);
                    cwPow = saMeasObj.MakeMeas();

                    #endregion Meas Initial Cw powers

                    // j = 0 is linear AM and j = 1 is exponential AM. Together with i, it selects
                    // the array slot and the pulseDepth entry.
                    for (int j = 0; j < 2 && !AbortRequested; j++)
                    {
                        //------------------------
                        // Setup for Linear vs Exponential
                        if (j == 0)     //Linear
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_2, String.Format("\nCalibrating Linear AM Offsets at {0} MHz\n", frequency_MHz[i]));
                            Dut.WriteDevice("AM:TYPE LIN");
                            // The depth depends on the band: 50 % at 900 MHz, 70 % at 3500 MHz.
                            Dut.WriteDevice(String.Format("AM:DEPT {0}", pulseDepth[i, j]));
                            iterationName = String.Format("MinimizeOffset Iteraton - AM Offset Post ({0,4:g4} MHz,Lin,", frequency_MHz[i]);
                            iterationPre = String.Format("MinimizeOffset Iteraton - AM Offset Pre ({0,4:g4} MHz,Lin,", frequency_MHz[i]); ;
                        }
                        else       //Exponential
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_2, String.Format("\nCalibrating Exponential AM Offsets at {0} MHz\n", frequency_MHz[i]));
                            Dut.WriteDevice("AM:TYPE EXP");
                            Dut.WriteDevice(String.Format("AM:EXP {0} dB", -pulseDepth[i, j]));
                            iterationName = String.Format("MinimizeOffset Iteraton - AM Offset Post ({0,4:g4} MHz,Exp,", frequency_MHz[i]);
                            iterationPre = String.Format("MinimizeOffset Iteraton - AM Offset Pre ({0,4:g4} MHz,Exp,", frequency_MHz[i]);
                        }

                        //---------------------------------
                        // Initialize AM for CW and POST AM Offsets
                        initLevDac = Dut.ReadLatch(levDacNameTemp);
                        // Reads back the level DAC chosen by the DUT in CW mode. This is the
                        // starting point of the post iteration and the base from which valPost is
                        // measured.
                        paramName = "Init RefDac/LevDac setting (CW mode): " + initLevDac.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);


                        // AM is turned on with the internal source. Both iteration names get their
                        // closing "Int)" here.
                        Dut.WriteDevice("AM:STAT ON");                      // Turn on am state
                        Dut.WriteDevice("AM:SOUR INT");                     // Turn on INT AM source
                        iterationName = iterationName + "Int)";             //
                        iterationPre = iterationPre + "Int)";

                        // Clears the path select, input-gain DAC, offset and scale latches, so
                        // that the power measured next reflects AM with no offsets applied.
                        Dut.WriteLatch("RF: AM1_PATH_SEL", 0);              // THESE ARE ALL CONTROLLED BY AM.C  - Nice
                        Dut.WriteLatch(refDacName, 0);                      // but I want to define them here ( open loop DC 25% )
                        Dut.WriteLatch(offsetName, 0);
                        Dut.WriteLatch(scaleName, 0);
                        MiscUtils.sleep(100);

                        //---------------------------
                        // Measure Power with AM on and NO offsets in cal arrays
                        cwDegrade = saMeasObj.MakeMeas();
                        paramName = "CW power. Target power before AM is applied: " + cwPow.ToString() + "dBm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);
                        paramName = "Power after AM is applied w/ max Attenuation (Post): " + cwDegrade.ToString() + "dBm\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);

                        //---------------------
                        // Correct Post Offset
                        priorLevIt.IterationName = iterationName;
                        // The post iteration moves the level DAC from its CW value until the
                        // measured power matches cwPow.
                        priorLevIt.DesiredMeas = cwPow;
                        priorLevIt.SettingValue = initLevDac;

                        // A failed iteration sets valPost to -9999. That value also exceeds
                        // MAX_ALLOWED_POST_OFFSET, so the pass is failed regardless.
                        if (!IterationRoutines.minimizeOffset(priorLevIt, out iterations, out val))
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during offset adjustment.  Cal will be logged as FAIL.");
                            pass = false;        // Not Successful -> Cal will be logged as FAIL
                            valPost = -9999;    // We are returning a hugh value to show something went wrong (iteration - AM)
                        }
                        else
                        {
                            // The stored post offset is relative. For example, a CW DAC of 30000
                            // and a final setting of 30120 give valPost = 120.
                            valPost = priorLevIt.SettingValue - initLevDac;
                        }

                        // Sets the input-gain DAC to 4095, then reapplies the level DAC at its
                        // adjusted value before the pre-offset search starts.
                        Dut.WriteLatch(refDacName, 4095);
                        levDacSetting.ApplySetting(valPost + initLevDac);
                        //---------------------
                        // Correct Pre Offset --

                        offsetIt.IterationName = iterationPre;
                        // The pre iteration starts with the offset latch forced to 0 and targets
                        // the same CW power cwPow.
                        offsetIt.DesiredMeas = cwPow;
                        offsetIt.ApplySetting(0);
                        MiscUtils.sleep(100);

                        // This measurement and the two latch reads after it are only logged. They
                        // do not feed the iteration.
                        cwDegrade = saMeasObj.MakeMeas();
                        newLevDacSetting = Dut.ReadLatch(levDacNameTemp);
                        paramName = "New RefDac/LevDac setting (AM mode): " + newLevDacSetting.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);
                        paramName = "CW power. Target power before AM is applied: " + cwPow.ToString() + "dBm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);
                        paramName = "Power after AM is applied w/ max Attenuation (Pre): " + cwDegrade.ToString() + "dBm\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);

                        newAmOffset = Dut.ReadLatch(offsetName);
                        paramName = "Initial RF: AM_CAL_OFFSET : " + newAmOffset;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);

                        if (!IterationRoutines.minimizeOffset(offsetIt, out iterations, out val))
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during offset adjustment.  Cal will be logged as FAIL.");
                            pass = false;       // Not Successful -> Cal will be logged as FAIL
                            valPre = -9999;    // We are returning a hugh value to show something went wrong (iteration - AM)
                        }
                        else
                        {
                            // On success, valPre is the absolute offset setting the iteration
                            // settled on, not a delta.
                            valPre = offsetIt.SettingValue;
                        }

                        newAmOffset = Dut.ReadLatch(offsetName);
                        paramName = "New RF: AM_CAL_OFFSET : " + newAmOffset;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, paramName);

                        paramName = String.Format("AM {0} MHz {1} Post Offset value (Ref DAC):  {2:d}", frequency_MHz[i], (j == 0 ? "Lin" : "Exp"), (int)valPost);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, paramName);
                        paramName = String.Format("AM {0} MHz {1} Pre Offset value (Cal Offset):  {2:d}\n", frequency_MHz[i], (j == 0 ? "Lin" : "Exp"), (int)valPre);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, paramName);

                        // Either value beyond ±3000 counts fails the whole adjustment, but its
                        // result is still stored in the arrays below.
                        if ((Math.Abs(valPost) > MAX_ALLOWED_POST_OFFSET))
                        {
                            pass = false;
                            paramName = String.Format("AM Offset failed because resulting post value ({0:d}) indicates\na problem in the AM baseband path.\n", (int)valPost);
                            LoggingUtils.logErrorMessage(methodName, paramName);
                        }
                        if ((Math.Abs(valPre)) > MAX_ALLOWED_PRE_OFFSET)
                        {
                            pass = false;
                            paramName = String.Format("AM Offset failed because resulting pre value ({0:d}) indicates\na problem in the AM baseband path.\n", (int)valPre);
                            LoggingUtils.logErrorMessage(methodName, paramName);
                        }

                        //-----------------------------
                        // Update Canidate cal Arrays and Write Offsets to the DUT
                        int calArrayIndex = ((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1)));
                        int cal_array_index = ((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1)));
                        // Index = 2(2^i − 1) + (2^j − 1). For 900 MHz Lin (0,0) that is 0, for 900
                        // MHz Exp (0,1) it is 1, for 3500 MHz Lin (1,0) it is 2, and for 3500 MHz
                        // Exp (1,1) it is 3. This matches the layout used in DefaultCalArrays.
                        offsetPostArray[((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1)))] = valPost;
                        offsetPreArray[((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1)))] = valPre;

                        // Results are reported with limits of 500 and -500, independent of the
                        // ±3000 check above that decides pass.
                        UpdateIndexedResult(mAmOffsetPostArrayName, ((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1))), valPost, "", 500, -500);
                        UpdateIndexedResult(mAmOffsetPreArrayName, ((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1))), valPre, "", 500, -500);

                        // One progress step per (band, AM type) pair, which matches the
                        // two-per-band count in UserRun.
                        IncrementProgress();

                    } // End For j

                } // End if (freq)
            }  // End For i

            // AM is turned off once after all bands. Later steps turn it back on as they need it.
            Dut.WriteDevice("AM:STAT OFF");   // Turn off am state

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n   --->> Resulting AM Offset Cal Arrays  <<---");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\nIndex,  RF:ALC AM MOD OFFSET,  RF:ALC AM MOD OFFSET ");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "  #  ,     Pre ALC GAIN     ,      POST ALC GAIN");
            // Logs all entries of both lists, including slots that no loop reached in this run.
            for (int i = 0; i < offsetPostArray.Count; i++)
            {
                paramName = string.Format("   {0,-8:g4},   {1,-14:g7},       {2,-14:g7}", i, offsetPreArray[i], offsetPostArray[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, paramName);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n");

            //----------------
            // add aborted for Cal Err log msgs
            if (AbortRequested)
            {
                // On abort, this method sets Status to Skipped and returns false. UserRun then
                // skips the write-back and sets Skipped itself.
                paramName = "An ABORT has been requested during PerformOffsetAdjustment(..).\n";
                paramName = paramName + "Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, paramName);
                //---------------
                // Write out appropriate log msg
                Status = PrimaryOutcome.Skipped;
            }
            else if (pass)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "AM Offset Adjustment Calibration -> PASSED ");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "AM Offset Adjustment Calibration -> FAILED ");
                Status = PrimaryOutcome.Fail;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n");
            // Returns true only when all passes stayed within limits and no abort arrived.
            return (pass && !AbortRequested);
        }


        /// <summary>
        /// For each band and AM type, it applies the stored gain and measures a reference level,
        /// cwDegrade. minimizeOffset then searches for the gain setting that reaches the
        /// depth-based target power. For linear AM a second search targets the high side, and the
        /// two results are averaged and scaled to a 50 % depth. The final gain goes into gainArray
        /// at the same index as the offsets. It returns false on any failed iteration, limit breach
        /// or abort.
        /// </summary>
        private bool PerformGainAdjustment(SpecAnalyzerMeas saMeasObj, List<double> frequency_MHz,
                                            List<double> gainArray)
        {
            bool toReturn = true;     //Success/Fail

            string paramName = "";    //String holder for luck measering because its hard to remember this stuff
            string methodName = "CalAM.performGainAdjustment";
            string iterationName = "";

            // This is the same MHz conversion as in the offset adjustment, and it sets bwSelect
            // and the band skip in the same way.
            double MaxFreq_MHz = MxgUtilities.getMaxFreq(Dut) / 1e6;
            int val = 0;          //dummy variable for the Min offset routine
            double valLow = 0;    //dummy variable for the Min offset routine
            double valHigh = 0;   //dummy variable for the Min offset routine
            double pm = 0;        //Power Meter value used to nial down gain setting
            double initialLevDacSetting = 0;
            double desiredOutput = 0;
            double cwDegrade = 0;
            double stepTime = .001;
            int iterations = 0;
            // amFactor is set to 1.0 at the start of each AM-type pass and only changes in the Lin
            // branch. The Exp gain is therefore multiplied by 1.
            double amFactor = 1.0;        //FACTOR to account for degeneration after off --> on  --Begin.. --End--
            double power = 0;             //Temp Power reading


            int bwSelect = 2;

            //----------
            // FOR AM
            //  Linear scaling determines where deviation occurrs.
            //  Exponential scaling determines where the modulation flats out.
            double[,] gainPulseDepth = new double[2, 2] { { 50, -10 },    //[Freq, Type: Lin = 0, Exp = 1)
                                                      { 70, -10 }  }; // [Freq, Type: Lin = 0, Exp = 1)

            // Passed into the gain iteration object in the same position as in the offset
            // adjustment.
            const int APPROX_MIN_OFFSET = 35;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n\n\n AM Gain Adjustment Cal -> BEGIN");

            //---------------------
            // Create an IterationSetting object to be used in the algorithm
            AmGainSetting amGainSetting = new AmGainSetting(Dut);
            // The iteration starts from gainArray[0]. Apart from stepTime and APPROX_MIN_OFFSET,
            // every other numeric argument is zero here, and DesiredMeas is set before each run.
            // This method never resets gainIt.SettingValue between runs.
            MinimizeOffsetIteration gainIt = new MinimizeOffsetIteration("", amGainSetting, saMeasObj, gainArray[0], initialLevDacSetting, desiredOutput,
                                                                         stepTime, pm, APPROX_MIN_OFFSET);

            //----------------------------------
            // Loop for each row in the Cal Arrays which specifies different conditions
            if (MaxFreq_MHz <= 3000)
            {
                // As in the offset adjustment, DUTs at or below 3000 MHz process only the 900 MHz
                // band.
                bwSelect = 1;
            }

            // Unlike the offset adjustment, the DUT and analyzer are retuned for each band before
            // the frequency check. A band above the maximum is still configured, then skipped.
            for (int i = 0; i < bwSelect && !AbortRequested; i++)
            {
                #region Setup Band Instr
                //-----------------------
                // Setup Instruments for ith Band

                Dut.Frequency_MHz = frequency_MHz[i];
                power = GetPowerSetting(frequency_MHz[i]);
                mSpecAnalyzer.Attenuation_dB = (int)(Math.Floor(power + 7) + 10);
                mSpecAnalyzer.ReferenceLevel_dBm = power + 5;
                Dut.Amplitude_dBm = power;
                mSpecAnalyzer.Frequency_MHz = frequency_MHz[i];
                #endregion Setup Band Instr
                if (frequency_MHz[i] <= MaxFreq_MHz)
                {
                    // Do same Offset adjust both for linear and exp. modulation
                    //------------------------
                    // Setup for Linear vs Exponential
                    for (int j = 0; j < 2 & !AbortRequested; j++)
                    {
                        // Reset here so that a factor computed for one band's Lin pass does not
                        // carry into the next pass.
                        amFactor = 1.0;                       //FACTOR to account for degeneration after off --> on

                        if (j == 0)     //Linear
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_2, String.Format("\nCalibrating Linear AM Gain at {0} MHz\n", frequency_MHz[i]));

                            Dut.WriteDevice("AM:TYPE LIN");
                            Dut.WriteDevice(String.Format("AM:DEPT {0}", gainPulseDepth[i, j]));
                            iterationName = String.Format("MinimizeOffset Iteraton - AM Gain({0,4:g4} MHz,Lin,", frequency_MHz[i]);

                        }
                        else
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_2, String.Format("\nCalibrating Exponential AM Gain at {0} MHz\n", frequency_MHz[i]));

                            Dut.WriteDevice("AM:TYPE EXP");
                            Dut.WriteDevice(String.Format("AM:EXP {0} dB", -gainPulseDepth[i, j]));

                            iterationName = String.Format("MinimizeOffset Iteraton - AM Gain({0,4:g4} MHz,Exp,", frequency_MHz[i]);
                        }

                        //-------------------
                        // Perform AM INIT
                        Dut.WriteDevice("AM:STAT ON");                      // Turn on am state
                        // Sets the AM cal scale to 32768 and the AM1 path scale to 32768, with
                        // path select and offset 0, so the gain measurement starts from a known
                        // path configuration.
                        Dut.WriteLatch("RF: AM_CAL_SCALE", 32768);          // Set to 32768
                        iterationName = iterationName + "Int)";

                        Dut.WriteLatch("RF: AM1_PATH_SEL", 0);                   //
                        Dut.WriteLatch("RF: AM1_PATH_SCALE", 32768);             // THESE ARE ALL CONTROLLED BY AM.C  - Nice
                        Dut.WriteLatch("RF: AM1_PATH_OFFSET", 0);                // but I want to define them here

                        //-------------------
                        // Set AM GAIN SETTING
                        amGainSetting.ApplySetting(gainArray[((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1)))]);
                        // This reading, taken at the current stored gain, is the reference level
                        // that the targets below are computed from.
                        cwDegrade = saMeasObj.MakeMeas();
                        // For Lin, the low target is cwDegrade + 20·log10(1 − d/100). With d = 50
                        // that is cwDegrade − 6.02 dB, and with d = 70 it is cwDegrade − 10.46 dB.
                        if (j == 0)
                        {
                            desiredOutput = cwDegrade + 20 * Math.Log10(1 - gainPulseDepth[i, j] / 100);
                        }
                        else
                        {
                            // For Exp, the table value −10 is added directly, so the target is 10
                            // dB below cwDegrade.
                            desiredOutput = cwDegrade + gainPulseDepth[i, j];
                        }

                        //------------
                        // Set AM TO ON or OFF STATE
                        SetAmState(-1, saMeasObj);

                        //-------------
                        // Measure Power with AM on
                        saMeasObj.MakeMeas();
                        // SetAmState(-1) on the line above aims to leave the modulated level below
                        // the AM-off reading. minimizeOffset then adjusts the AM gain until the
                        // measured power reaches the low target.
                        gainIt.IterationName = iterationName;
                        gainIt.DesiredMeas = desiredOutput;

                        // A failed search stores -9999 and clears toReturn. The scaling and the
                        // limit checks below still run on that value.
                        if (!IterationRoutines.minimizeOffset(gainIt, out iterations, out val))
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during gain adjustment.  Cal will be logged as FAIL.");
                            toReturn = false;        // Not Successful -> Cal will be logged as FAIL
                            valLow = -9999;    // We are returning a hugh value to show something went wrong (iteration - AM)
                        }
                        else
                        {
                            valLow = gainIt.SettingValue;
                        }

                        //-------------
                        // Determine the desired AM/AMI power at the high setting
                        if (j == 0)
                        {
                            // The high target is always built from the Lin column: 20·log10(1 +
                            // 50/100) = +3.52 dB above cwDegrade at 900 MHz, or +4.61 dB with 70
                            // %.
                            desiredOutput = cwDegrade + 20 * Math.Log10(1 + gainPulseDepth[i, 0] / 100);  //NOTE: AM always uses type_sel=0 (lin) for now

                            //-------------
                            // Measure Power with AM on
                            SetAmState(1, saMeasObj);
                            saMeasObj.MakeMeas();
                            gainIt.IterationName = iterationName;
                            gainIt.DesiredMeas = desiredOutput;
                            if (!IterationRoutines.minimizeOffset(gainIt, out iterations, out val))
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during gain adjustment.  Cal will be logged as FAIL.");
                                toReturn = false;        // Not Successful -> Cal will be logged as FAIL
                                valHigh = -9999;    // We are returning a hugh value to show something went wrong (iteration - AM)
                            }
                            else
                            {
                                valHigh = gainIt.SettingValue;
                            }

                            // Averages the low and high settings, divides by valLow, and rescales
                            // to a 50 % depth. For example, valLow 0.2, valHigh 0.3 and d = 50
                            // give 0.25 / 0.2 × 1 = 1.25, so valLow becomes 0.25. With d = 70 the
                            // factor shrinks by 50/70.
                            amFactor = ((valLow + valHigh) / 2) / valLow * 50 / gainPulseDepth[i, 0];
                            valLow = valLow * amFactor;
                        }
                        else
                        {
                            // In the Exp pass amFactor is still 1.0 from its reset, so valLow is
                            // kept as found.
                            valLow = valLow * amFactor;
                        }



                        // Logs the final gain for this band and type. This is the value that is
                        // limit-checked, stored at the computed index, and reported with the 0.625
                        // or 0.75 upper bound.
                        paramName = string.Format("AM {0} MHz {1} Gain value:  {2}", frequency_MHz[i], (j == 0 ? "Lin" : "Exp"), valLow);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, paramName);

                        //-----------------------------
                        // Update Candidate cal Arrays and Write Offsets to the DUT

                        if ((j != 1) && (valLow > 0.625))  //Only for linear modulation
                        {
                            // A Lin gain above 0.625 fails, and an Exp gain above 0.75 fails in
                            // the branch below. A -9999 sentinel falls under both limits, but
                            // toReturn was already cleared when it was set.
                            toReturn = false;
                            paramName = string.Format("Lin. AM Gain failed because resulting value ({0:g4}) does not\nleave enough overhead to perform 80 percent AM.", valLow);
                            LoggingUtils.logErrorMessage(methodName, paramName);
                        }
                        else if ((j == 1) && (valLow > 0.75))     //Only for Exponential modulation
                        {
                            toReturn = false;
                            paramName = string.Format("Exp. AM Gain failed because resulting value ({0:g4}) (>3000)\nwas much higher than expected", valLow);
                            LoggingUtils.logErrorMessage(methodName, paramName);
                        } 

                        //-----------------------------
                        // Update Cal Arrays
                        gainArray[((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1)))] = valLow;

                        

                        // There are no explicit 'anti-call' limits for AM Gain 
                        // normally, they'd be just "0 -> anything less then 0.625 or 0.75"  except in the future we might want to
                        // scale the MAS knob to a max of 120% or some such....

                        // As things are, These are what MPN has configured for AM Gain hard and soft limits
                        UpdateIndexedResult(mAmGainArrayName, ((int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1))), valLow, "", (j == 0 ? 0.625 : 0.75), 0);

                        // One progress step per (band, AM type) pair, which gives the two-per-band
                        // count in UserRun.
                        IncrementProgress();

                    } // End For j -> Lin vs Exp
                } //End if
            } //End For i

            // Logs every entry of gainArray after adjustment, including slots left at their
            // defaults.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n   --->> Resulting AM GAIN Cal Array  <<---");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\nIndex,  RF:ALC AM MOD GAIN ");
            for (int i = 0; i < gainArray.Count; i++)
            {
                paramName = string.Format("   {0,-8:g4},   {1,-14:g7}", i, gainArray[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, paramName);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n");

            //----------------
            // add aborted for Cal Err log msgs --ABORTED--
            if (AbortRequested)
            {
                // As in the offset adjustment, an abort sets Status to Skipped and makes the
                // method return false, so UserRun writes nothing.
                paramName = "An ABORT has been requested during PerformGainAdjustment(..).\n";
                paramName = paramName + "Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, paramName);
                //---------------
                // Write out appropriate log msg
                Status = PrimaryOutcome.Skipped;
            }
            else if (toReturn)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "AM Gain Adjustment Calibration -> PASSED ");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "AM Gain Adjustment Calibration -> FAILED ");
                Status = PrimaryOutcome.Fail;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_1, "\n");
            // Returns true only when every search succeeded, all gains were within limits, and no
            // abort occurred.
            return (toReturn && !AbortRequested);
        }

        /// <summary>
        /// Returns the expected mid-V output power in dBm at a frequency, using the RF or MW arrays
        /// chosen by mIsMw. The arrays are read and combined once, then cached in fields. A later
        /// change to mIsMw would not rebuild them.
        /// </summary>
        private double GetPowerSetting(double frequency_MHz)
        {
            double toReturn = 0;
            const string band_RF = "RF";
            const string band_MW = "MW";
            string band = band_RF;

            if (mIsMw)
            {
                band = band_MW;
            }

            // The chain index array maps frequency to cal-array element. It is read together with
            // the power arrays and used in the lookup below.
            string rfChainIndex = band + ": RF CHAIN INDEX";


            // mHaveArrays is set only after all reads succeed. If a read throws, the next call
            // tries again.
            if (!mHaveArrays)
            {
                string levDacName = band + ": ALC REF DAC MIDV POWER";  //In dBm
                string deltaName = band + ": ALC AM MIDV DELTA";        //In dB
                string atten = "";
                if (mIsMw)
                {
                    atten = band + ": ATTEN 0DB";
                }
                else
                {
                    atten = band + ": ATTEN BYPASS";
                }

                mMidVArray = GetCalArrayForRead(levDacName);
                List<double> shortMidVArray = GetCalArrayForRead(deltaName);
                List<double> amAttenArray = GetCalArrayForRead(atten);

                for (int i = 0; i < mMidVArray.Count; i++)
                {
                    // Each element becomes midV power + delta − attenuator entry, changed in place
                    // in the cached list. The delta and attenuator arrays must be at least as long
                    // as the mid-V array, or indexing throws.
                    mMidVArray[i] = mMidVArray[i] + shortMidVArray[i] - amAttenArray[i]; //create actual mid-V array for am cal
                }

                mFreqChainIndex = GetCalArrayForRead(rfChainIndex);
                mHaveArrays = true;
            }
            // The frequency is passed in units of 10 kHz: 900 MHz becomes 90000 and 3500 MHz
            // becomes 350000. The chain-index array selects which mid-V element applies, with at
            // most MAX_NUM_CAL_ELEMENTS considered.
            toReturn = MiscUtils.getCalArrayElementUsingIndex((int)(frequency_MHz * 100), mMidVArray, mFreqChainIndex, MAX_NUM_CAL_ELEMENTS, true);
            return toReturn;
        }

        /// <summary>
        /// Saves five AM latches and measures the power with AM off (pm1). It then turns AM on,
        /// drives the DDS and both AM paths to a fixed state, and measures again (pm2). For state
        /// −1 it expects pm2 below pm1, and for state 1 above. On a mismatch it writes 32768 to RF:
        /// DDS0_PHASE. The five saved latches are restored at the end, while the DDS and
        /// path-select latches keep their new values.
        /// </summary>
        private void SetAmState(int state, SpecAnalyzerMeas sa)
        {
            // Store starting register values
            int ampPathScale = (int)Dut.ReadLatch("RF: AM1_PATH_SCALE");
            int ampPathOffset = (int)Dut.ReadLatch("RF: AM1_PATH_OFFSET");
            int ampCalScale = (int)Dut.ReadLatch("RF: AM_CAL_SCALE");
            int ampCalOffset = (int)Dut.ReadLatch("RF: AM_CAL_OFFSET");
            int envGainScaler = (int)Dut.ReadLatch("RF: ALC_AM_INPUT_GAIN_DAC");

            // Each measurement follows a 250 ms settle, so the reading reflects the state just
            // written.
            Dut.WriteDevice("AM:STAT 0");
            MiscUtils.sleep(250);
            double pm1 = sa.MakeMeas();
            Dut.WriteDevice("AM:STAT 1"); //Make sure AM is selected

            //------
            // Force max after PSG scaling, all scaling is done before BBG
            Dut.WriteLatch("RF: DDS0_OUT_SEL", 1);
            // The DDS frequency and phase are set to zero, the path scale to 32768 and the path
            // offset to 0 before the comparison measurement.
            Dut.WriteLatch("RF: DDS0_FREQ", 0);
            Dut.WriteLatch("RF: DDS0_PHASE", 0);
            Dut.WriteLatch("RF: AM1_PATH_SCALE", 32768);
            Dut.WriteLatch("RF: AM1_PATH_OFFSET", 0);

            // Non-dynamic scattering BBG configuration
            //   AM1 Path
            //       SCALE and OFFSET (No BBG)
            //           DDS=32768
            //           SEL1=Envelop Clip (clip off)
            //   AM2 Path
            //       SCALE and OFFSET (No BBG)
            //           DDS=32768
            //           SEL1=Disabled
            //   Dynamic Scattering
            //       Path
            //           SCALE1=32768
            //           SCALE2=0
            //           OFFSET1=0
            //           OFFSET2=0
            //           SEL1=AM1
            //           SEL2='Disable'

            Dut.WriteLatch("RF: AM1_PATH_SEL", 4);
            // The second AM path has zero scale, zero offset and select 0. The cal scale and
            // offset are set to 32768 and 0, so only the AM1 path contributes to pm2.
            Dut.WriteLatch("RF: AM2_PATH_SCALE", 0);
            Dut.WriteLatch("RF: AM2_PATH_OFFSET", 0);
            Dut.WriteLatch("RF: AM2_PATH_SEL", 0);
            Dut.WriteLatch("RF: AM_CAL_SCALE", 32768);
            Dut.WriteLatch("RF: AM_CAL_OFFSET", 0);
            MiscUtils.sleep(250);
            double pm2 = sa.MakeMeas();
            // −1 asks for the modulated reading at or below the AM-off reading, and 1 for at or
            // above it. An equal reading never triggers the phase write.
            if ((state == -1 && pm2 > pm1) || (state == 1 && pm2 < pm1))
            {
                // Writes 32768 to RF: DDS0_PHASE, then waits 250 ms before the restores below.
                Dut.WriteLatch("RF: DDS0_PHASE", 32768);
                MiscUtils.sleep(250);
            }

            // Restore starting register values
            Dut.WriteLatch("RF: AM1_PATH_SCALE", ampPathScale);
            // Only these five latches return to their entry values. DDS0_OUT_SEL, DDS0_FREQ,
            // DDS0_PHASE, AM1_PATH_SEL and the AM2 path latches stay as written above.
            Dut.WriteLatch("RF: AM1_PATH_OFFSET", ampPathOffset);
            Dut.WriteLatch("RF: AM_CAL_SCALE", ampCalScale);
            Dut.WriteLatch("RF: AM_CAL_OFFSET", ampCalOffset);
            Dut.WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", envGainScaler);
        }


        /// <summary>
        /// Polls the analyzer's operational status string until the checked bits show activity, or
        /// gives up. It returns true as soon as any bit in either mask is set, and false after the
        /// retry limit. Convert.ToUInt16 throws on a string that is not a decimal number from 0 to
        /// 65535, and that exception reaches the catch in UserSetup.
        /// </summary>
        private bool CheckPxaReady()
        {
            string opString = "";
            int evt_pending = 0;
            int status_check = 0;
            int k = 0;
            bool passFail = false;
            bool accepCont = false;
            string tReport = "";


            while (!accepCont)
            {
                // First - get the status
                opString = mSpecAnalyzer.OperationalStatusByte;

                // Convert to decimal
                evt_pending = System.Convert.ToUInt16(opString);                // Convert to dec
                // The status value is parsed twice and masked twice. Bit 0x20 goes into
                // evt_pending and bits 0x18 into status_check, and a nonzero result in either ends
                // the wait.
                evt_pending = evt_pending & 0x20;       // 0x20 = 32  (dec) = 00100000
                status_check = System.Convert.ToUInt16(opString);               // Convert to dec
                status_check = status_check & 0x18;     // 0x18 = 24  (dec) = 00011000

                tReport = k.ToString() + ".  Status Register: " + opString;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MESSAGE_LEVEL_3, tReport);

                // Second - check if instrument errored or sweep is done.
                if ((evt_pending > 0) || (status_check > 0))
                {
                    // Ready is reported on the first poll that shows either bit group, with no
                    // extra settle time.
                    accepCont = true;
                    passFail = true;
                }
                else
                {
                    k = k + 1;
                    // Waits 1.5 s between polls.
                    System.Threading.Thread.Sleep(1500);

                    // The limit is reached when k becomes 101, after 101 sleeps of 1.5 s, so about
                    // 151.5 s pass before false is returned.
                    if (k > 100)
                    {
                        accepCont = true;
                        passFail = false;
                    }
                }
            }
            return passFail;
        }
        #endregion private member functions

        #region Private member variables
        /// <summary>
        /// Set by UserSetup from the analyzer model string. Unknown goes together with
        /// mConnectionSuccess being false.
        /// </summary>
        private SpecAnalyzerModelType mModelType;
        /// <summary>
        /// Cache flag for GetPowerSetting. While false, the next call reads and combines the mid-V
        /// arrays.
        /// </summary>
        private bool mHaveArrays = false;

        /// <summary>
        /// The element limit passed to the cal-array lookup in GetPowerSetting.
        /// </summary>
        private int MAX_NUM_CAL_ELEMENTS = 500;

        /// <summary>
        /// Only true after UserSetup matches a known analyzer model. UserRun refuses to run while
        /// it is false.
        /// </summary>
        private bool mConnectionSuccess = false;
        private bool mExternalReference = false;
        // Nominal RF Chain Frequencies
        private List<double> mFrequency_MHz = new List<double>(new double[] { 900, 3500 });
        /// <summary>
        /// The combined mid-V power array built once by GetPowerSetting. mFrequency_MHz, declared
        /// just above, holds the band frequencies 900 and 3500 MHz, indexed by i in both
        /// adjustments.
        /// </summary>
        private List<double> mMidVArray;
        /// <summary>
        /// The chain index array paired with mMidVArray in the lookup.
        /// </summary>
        private List<double> mFreqChainIndex;

        /// <summary>
        /// Built in UserSetup and passed to both adjustments. It stays null if an abort was pending
        /// when the analyzer would have been configured.
        /// </summary>
        private SpecAnalyzerMeas mSpecAnalyzerMeasObj = null;
        /// <summary>
        /// Selects the MW array and latch names in place of RF. It must be set before the first
        /// GetPowerSetting call because that call caches its arrays.
        /// </summary>
        private bool mIsMw = false;

        /// <summary>
        /// Capacity 4, but empty until UserSetup replaces each list with the array read from the
        /// DUT. Entries 0 to 3 hold the (band, AM type) slots.
        /// </summary>
        private List<double> mGainCalArray = new List<double>(4);
        private List<double> mOffsetPostCalArray = new List<double>(4);
        private List<double> mOffsetPreCalArray = new List<double>(4);

        /// <summary>
        /// Set in UserSetup. They name the arrays for both reading and writing, and label the
        /// results passed to UpdateIndexedResult.
        /// </summary>
        private string mAmGainArrayName;
        private string mAmOffsetPostArrayName;
        private string mAmOffsetPreArrayName;

        //----------------------------------------------------

        [Resource(ResourceKind.Submodule, "SA")]
        private ISpectrumAnalyzer mSpecAnalyzer;

        #endregion Private member variables

    }

}
