/*
 * [File Name]:
 *   UwaveMultPrelevelCalMeasurement.cs
 *
 * [Description]
 *   APA Algorithm to calibrate the following DACs:
 *    MW: MULT20_ATTEN1
 *	  MW: MULT20_ATTEN2
 *	  MW: MULT20_GAIN
 *
 *   This file performs the necessary calibration of the
 *   analog multiplier board DACs.  It will create calibration
 *   arrays in the current calibration file and store them in the
 *   instrument after the calibration is complete.  Calibration
 *   from 3.2 GHz to 20 GHz on the multiplier board is performed
 *
*/

//using declarations
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    ///  uWave Multiplier Prelevel Cal is an algorithm to calibration the following MXG DACs:
    ///    MW: MULT20_ATTEN1
    ///	   MW: MULT20_ATTEN2
    ///	   MW: MULT20_GAIN
    /// </summary>
    [CalTestAlgorithmAttribute(402, "uWave Mult Prelevel Calibration", OperationTypeEnum.HW_OPEN, OperationRecoverTypeEnum.WARN)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class UwaveMultPrelevelCal : MxgAdjustmentBase
    {
        //***** UWAVE MULT PRELEVEL CAL CONSTANTS ...
        protected const int MAX_MOD_CAL_ELEMENTS = 2000;
        /// <summary>
        /// Length of every hard-coded table in this class and of the lists each perform method
        /// builds. The fill methods copy exactly as many entries as the list they are given holds,
        /// so this count must not exceed a table's length; each of the four tables below has 170
        /// entries.
        /// </summary>
        protected const int NUM_MW_MULT_DETECTOR_ELEMENTS = 170;
        /// <summary>
        /// UserRun divides this by 1.0e6 before writing it to the instrument, so 5e9 Hz becomes
        /// 5000 MHz as the starting frequency. The perform methods then retune to each cal point,
        /// so this value only sets where the instrument sits before the first step.
        /// </summary>
        protected const double CAL_START_FREQUENCY = 5e9;       // in Hz, FREQ:SINGLE 5 GHz
        //
        //***** UWAVE MULT PRELEVEL CAL STATIC VARIABLES ...
        private static bool MultBoardAtten1Flag = false;
        /// <summary>
        /// The three step results are static, so they are shared by every instance of this class
        /// and keep their values from one run to the next. UserRun assigns each one only when its
        /// step actually runs, and it returns Aborted before reading any of them whenever an abort
        /// was requested.
        /// </summary>
        private static bool MultBoardAtten2Flag = false;
        private static bool MultBoardGainFlag = false;
        //
        //***** UWAVE MULT PRELEVEL CAL VARIABLES ...
        //
        private AbusMeas prelevelAbusMeasObj;
        /// <summary>
        /// Each perform method replaces these three fields with objects for its own DAC and ABUS
        /// node, so after UserRun they hold the objects from the last step that ran. The iteration
        /// object is built around the DAC setting and the ABUS measurement, so ApplySetting and
        /// MakeMeas on it act on that same DAC and node.
        /// </summary>
        private DacSetting prelevelDacSettingObj;
        private MinimizeOffsetIteration prelevelMinimizeOffsetIterationObj;

        //***** ARRAY VARIABLES ...
        List<double> mCalArrayFreqIndex = new List<double>(MAX_MOD_CAL_ELEMENTS);
        /// <summary>
        /// The capacities here are only hints. UserSetup replaces the frequency list and the three
        /// DAC lists with lists returned by GetCalArrayForRead and GetCalArrayForReadWrite, so the
        /// capacity matters only for the three detector lists, which initArray then sizes.
        /// </summary>
        List<double> mCalArrayAtten1 = new List<double>(MAX_MOD_CAL_ELEMENTS);
        List<double> mCalArrayAtten2 = new List<double>(MAX_MOD_CAL_ELEMENTS);
        List<double> mCalArrayGain = new List<double>(MAX_MOD_CAL_ELEMENTS);
        /// <summary>
        /// The three detector lists hold the ABUS reading taken after each point is settled, one
        /// list per step, indexed in parallel with the frequency list. They are written to the log
        /// and graphs only; nothing in this class commits them to the instrument.
        /// </summary>
        List<double> mMult20InpAbusDet = new List<double>(MAX_MOD_CAL_ELEMENTS);
        List<double> mMult20OutpAbusDet = new List<double>(MAX_MOD_CAL_ELEMENTS);
        List<double> mMult20GainAbusDet = new List<double>(MAX_MOD_CAL_ELEMENTS);


        /// <summary>
        /// Backing field for RunName, empty until a caller sets it.
        /// </summary>
        private String mRunName = "";

        //----------------------------------------------------------------------
        // uWave Multiplier Prelevel Cal constructor
        //----------------------------------------------------------------------
        public UwaveMultPrelevelCal(System.ComponentModel.IContainer container)
            : base(container)
        {
            //Required for Windows.Forms Class Composition Designer support
        }

        /// <summary>
        /// Parameterless constructor; it does no instrument work, all setup is left to UserSetup.
        /// </summary>
        public UwaveMultPrelevelCal()
        {
            //Required for Windows.Forms Class Composition Designer support
        }


        //----------------------------------------------------------------------
        // uWave Multiplier Prelevel Cal method definition:
        // Name: RunName
        //----------------------------------------------------------------------
        [Description("UwaveMultiplierPrelevelCal")]
        [Browsable(true), Category("File Name")]
        public string RunName
        {
            // Plain pass-through of mRunName with no validation; the attributes above place it in
            // the designer's "File Name" category, and nothing else in this class reads the value.
            get
            {
                return mRunName;
            }

            set
            {
                mRunName = value;

            }
        }
        //----------------------------------------------------------------------
        // uWave Multiplier Prelevel Cal method definition:
        // Name: UserSetup()
        //----------------------------------------------------------------------
        protected override void UserSetup()
        {
            // local variables
            int tempArraySize = 0;
            String infoMsg = "";

            // user description
            //
            infoMsg = "\n uWave Multiplier Prelevel Cal UserSetup() -> BEGIN";
            // UserSetup must finish before UserRun, because UserRun sizes its progress bar from
            // the frequency list and every step indexes the lists loaded here.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
            //
            // base algorithm UserSetup()
            //
            base.UserSetup();

            //Flush the Operation Complete flag
            CalibrationBegin();
            // CalibrationBegin is paired with the CalibrationEnd call at the end of UserCleanup,
            // so the two bracket the whole calibration.
            mDut.OperationComplete();

            //wait 2 sec or 2000 milli-sec for module calibration to recover make sure all
            //of them are ready to be contacted
            MiscUtils.sleep(2000);

            //
            //1. Check for Instrument Error
            //
            MxgUtilities.checkInstErrors(mDut);
            //Clear error queue
            mDut.ClearErrorQueue();
            //
            //2. Reset the instrument
            //
            mDut.Reset();
            // After the reset the RF output is turned off; UserRun later sets only frequency and
            // amplitude and never changes RFState.
            mDut.RFState = false;

            //************************************************************************
            //** Read the Frequency index array and store in temp array ...
            //************************************************************************
            mCalArrayFreqIndex = GetCalArrayForRead("MW: MOD INDEX");
            // The frequency grid is opened read-only, since it is never written back. Its count is
            // taken before conversion and handed to convertFreqArrayToHz, after which all later
            // code treats the entries as Hz. The graph helpers read its first and last entries, so
            // the list must not be empty.
            tempArraySize = mCalArrayFreqIndex.Count;

            // Convert cal array elements to Hz...
            MiscUtils.convertFreqArrayToHz(mCalArrayFreqIndex, tempArraySize);

            // The three DAC arrays are opened for read and write because each perform method
            // overwrites entries in its array and then commits it with CommitModifiedArrayToDut
            // under the same name. The array names here use spaces, while the DacSetting names in
            // the perform methods use underscores.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "Reading Cal Array -> MW: MULT20 ATTEN1");
            mCalArrayAtten1 = GetCalArrayForReadWrite("MW: MULT20 ATTEN1");
            // An abort is checked after each array read. It sets Status to Aborted and skips the
            // remaining reads and the detector setup, so later lists may still hold their initial
            // empty contents.
            if (this.AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                this.Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "Reading Cal Array -> MW: MULT20 ATTEN2");
                mCalArrayAtten2 = GetCalArrayForReadWrite("MW: MULT20 ATTEN2");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                    this.Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "Reading Cal Array -> MW: MULT20 GAIN");
                    mCalArrayGain = GetCalArrayForReadWrite("MW: MULT20 GAIN");
                    if (this.AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                        this.Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                    }
                    else
                    {
                        // initialize all measurement arrays
                        tempArraySize = mCalArrayAtten1.Count;
                        // All three detector lists are sized from the ATTEN1 array's count. The
                        // loops index them with the same i as the frequency list, so that count
                        // must cover every index a step reaches, including the ones used by ATTEN2
                        // and GAIN.
                        MxgUtilities.initArray(mMult20InpAbusDet, tempArraySize, 0.0);
                        MxgUtilities.initArray(mMult20OutpAbusDet, tempArraySize, 0.0);
                        MxgUtilities.initArray(mMult20GainAbusDet, tempArraySize, 0.0);

                        //
                        // signal user's that the setup is complete
                        //
                        infoMsg = "\n uWave Multiplier Prelevel Cal UserSetup() -> END";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }
                }
            }
        }

        //----------------------------------------------------------------------
        // uWave Multiplier Prelevel Cal method definition:
        // Name: UserRun()
        //----------------------------------------------------------------------
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // local variables
            String infoMsg = "";
            // Three progress units per frequency point; for example a 170-point grid gives 510.
            // Each perform method adds one unit before its loop and one per swept point, and
            // UserCleanup adds one more.
            int totalProgressIncrements = 0;


            // estimate the progress bar total steps
            totalProgressIncrements = (mCalArrayFreqIndex.Count * 3);
            SetProgressBarTotalSteps(totalProgressIncrements);

            // information string
            infoMsg = "\n uWave Multiplier Prelevel Cal UserRun() -> BEGIN";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

            //
            //Setup the instrument....
            //
            Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Success;
            // Status starts as Success here. Each step can set it to Aborted, and the summary
            // below overwrites it with Pass or Fail when no abort is pending.
            mDut.Frequency_MHz = CAL_START_FREQUENCY / 1.0e6;
            // The amplitude is set once to 0 dBm; the steps afterwards change only frequency,
            // latches and the DAC under calibration.
            mDut.Amplitude_dBm = 0.0;



            //
            // Perform Attenuator #1 Calibration
            //
            if (!AbortRequested)
            {
                DateTime startTime, endTime;
                TimeSpan diff;

                startTime = DateTime.Now;
                // The steps run in the fixed order ATTEN1, ATTEN2, GAIN, each only if no abort is
                // pending. Elapsed wall-clock time for each comes from the difference of two
                // DateTime.Now readings, logged in seconds.
                MultBoardAtten1Flag = performMwMultAtten1Cal();
                endTime = DateTime.Now;
                diff = endTime - startTime;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW,
                                                        String.Format("performMwMultAtten1Cal(....) took {0} Sec\n\n", diff.TotalSeconds));
            }
            //
            // Perform Attenuator #2 Calibration
            //
            if (!AbortRequested)
            {
                DateTime startTime, endTime;
                TimeSpan diff;

                startTime = DateTime.Now;
                MultBoardAtten2Flag = performMwMultAtten2Cal();
                endTime = DateTime.Now;
                diff = endTime - startTime;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW,
                                                        String.Format("performMwMultAtten2Cal(....) took {0} Sec\n\n", diff.TotalSeconds));
            }
            //
            // Perform Gain Calibration
            //
            if (!AbortRequested)
            {
                DateTime startTime, endTime;
                TimeSpan diff;

                startTime = DateTime.Now;
                MultBoardGainFlag = performMwMultGainCal();
                endTime = DateTime.Now;
                diff = endTime - startTime;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW,
                                                        String.Format("performMwMultGainCal(....) took {0} Sec\n\n", diff.TotalSeconds));
            }


            // Check for an abort request...
            if (AbortRequested)
            {
                // An abort returns before the summary, so a static flag whose step never ran keeps
                // its value from an earlier run but is never reported or combined.
                this.Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                return this.Status;
            }

            //
            // Produce Calibration Summary Results
            //
            if ((MultBoardAtten1Flag) && (MultBoardAtten2Flag) && (MultBoardGainFlag))
            {
                // Pass needs all three flags true. For example ATTEN1 true, ATTEN2 false and GAIN
                // true gives Fail, even though the ATTEN1 and GAIN arrays were already committed
                // inside their own steps.
                this.Status = PrimaryOutcome.Pass;
            }
            else
            {
                this.Status = PrimaryOutcome.Fail;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n--------------------------------");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "    20 GHz Multiplier Board Cal Summary Results");
            // Each flag is reported on its own line, so a Fail outcome still shows which of the
            // three steps passed.
            if (MultBoardAtten1Flag)
                infoMsg = "PASS";
            else
                infoMsg = "FAIL";
            infoMsg = "Attenuator #1 Cal:     " + infoMsg;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
            if (MultBoardAtten2Flag)
                infoMsg = "PASS";
            else
                infoMsg = "FAIL";
            infoMsg = "Attenuator #2 Cal:     " + infoMsg;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
            if (MultBoardGainFlag)
                infoMsg = "PASS";
            else
                infoMsg = "FAIL";
            infoMsg = "Gain Cal:              " + infoMsg;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "--------------------------------");
            //
            // signal user's that the loading is complete
            //
            infoMsg = "\n uWave Multiplier Prelevel Cal UserRun() -> END";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

            // Returns whatever Status holds after the summary, either Pass or Fail.
            return this.Status;
        }

        //----------------------------------------------------------------------
        // uWave Multiplier Prelevel Cal method definition:
        // Name: UserCleanup()
        //----------------------------------------------------------------------
        protected override void UserCleanup()
        {
            // local variables
            String infoMsg = "";

            //
            // base algorithm UserCleanup()
            //
            infoMsg = "\n uWave Multiplier Prelevel Cal UserCleanup() -> BEGIN";
            // UserCleanup calls the base cleanup first and then does its own instrument work.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

            base.UserCleanup();

            //3. Wait till all the operation is completed
            mDut.OperationComplete();
            //
            //4. Reset the instrument
            //
            mDut.Reset();
            // The progress unit added here is the one counted on top of the three per point in
            // UserRun.
            IncrementProgress();

            // Closes the bracket opened by CalibrationBegin in UserSetup; it runs after the reset.
            CalibrationEnd();

            infoMsg = "\n uWave Multiplier Prelevel Cal UserCleanup() -> END";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
        }

        /**********************************************************************************/
        // Attenuator #1 Specific cal routines ...
        //
        // Start Frequency: 3.2 GHz to 20.0 GHz
        //
        // Power: Minimum power (DAC 0) until the value of the ABUS determined at each
        // frequency setting after autoleveling.  This value (ABUS3) will be increased until
        // 8.7 dBm (desired setting output of the atten).  The value of ABUS3 shall be less
        // than or equal to the rated input power (10.0 dBm) of the input port of the atten.
        //
        /**********************************************************************************/
        private Boolean performMwMultAtten1Cal()
        {
            // The flag starts true and any failing point clears it. No later point sets it back,
            // so a single failed point stops the whole ATTEN1 array from being committed.
            Boolean flag = true;
            // These four values are passed unchanged to the AbusMeas and MinimizeOffsetIteration
            // constructors below.
            int theNumberOfMeasurements = 25;
            int theMeasurementInterval = 10;
            int minimumPowerSettableValueDac = 32;
            int maximumPowerSettableValueDac = 35;
            int returnResults = 0;
            int decision = 0;
            int calStartIndex = 0;
            int calStopIndex = 0;
            int tempArraySize = 0;
            // Size used for the table lookups, equal to the number of entries in the index and
            // target lists built below.
            int tempTargetArraySize = NUM_MW_MULT_DETECTOR_ELEMENTS;

            // The ATTEN1 DAC is searched from 0 to 63 in steps of 1, starting at 32. The value 63
            // is also the probe setting tried at every point before deciding whether to iterate.
            double initialSetting = 32.0;
            double lowSetting = 0;
            double highSetting = 63.0;
            double stepSize = 1.0;
            double initialMeasurement = 0.0;
            double desiredMeasurement = 0.0;
            double tryThisSetting;
            // Threshold handed to the iteration object as its tolerance on the offset between
            // measured and desired values.
            double thresholdPowerTest = 0.01;
            double measurement1 = 0.0;
            double measurement2;
            double switchFreq1 = 3200001000.0;  // Extra Margin (1 kHz) above 3.2 GHz
            // The top of the sweep comes from the instrument; for example a maximum of 20000 MHz
            // gives 2.0e10 Hz.
            double switchFreq2 = 1.0e6 * this.mDut.MaxFrequency_MHz;
            double tempFreq = 0.0;
            // A reading below this floor after the probe fails the point; readings above it only
            // log a warning.
            double powerFloor = -99.0;
            String infoMsg = "";
            List<double> tempIndexArray = new List<double>(NUM_MW_MULT_DETECTOR_ELEMENTS);
            List<double> tempTargetArray = new List<double>(NUM_MW_MULT_DETECTOR_ELEMENTS);


            // Both lists are filled with placeholders 0 to 169 first, because the fill methods
            // assign by position and never add entries; an empty list would get nothing copied.
            for (int i = 0; i < NUM_MW_MULT_DETECTOR_ELEMENTS; i++)
            {
                tempIndexArray.Add(i);
                tempTargetArray.Add(i);
            }
            // The index list receives the 170 frequencies in Hz and the target list the
            // input-detector targets. The two are paired by position, so a target belongs to the
            // frequency at the same index.
            this.fillMwMultIndexArray(tempIndexArray);
            this.fillMwMultInpDetectorTarget(tempTargetArray);
            tempArraySize = mCalArrayFreqIndex.Count;


            // Take DAC and ABUS Setting objects
            prelevelDacSettingObj = new DacSetting(mDut, "MW: MULT20_ATTEN1", initialSetting, lowSetting, highSetting, stepSize);
            // The DAC is driven to its start value of 32 before the first reading, so
            // initialMeasurement is taken at that setting.
            prelevelDacSettingObj.ApplySetting(initialSetting);

            prelevelAbusMeasObj = new AbusMeas(mDut, "MW: MULT20_INP", initialMeasurement,
                                                theNumberOfMeasurements,
                                                theMeasurementInterval,
                                                minimumPowerSettableValueDac);
            // The start reading is kept for the iteration constructor, then the measurement
            // object's stored value is cleared to 0.
            initialMeasurement = prelevelAbusMeasObj.MakeMeas();
            prelevelAbusMeasObj.MeasValue = 0.0;

            //
            // Create the Minimize Offset Iteration
            //
            prelevelMinimizeOffsetIterationObj =
                new MinimizeOffsetIteration("MinimizeOffset Iteration - MW: MULT20_ATTEN1",
                                            prelevelDacSettingObj, prelevelAbusMeasObj,
                                            initialSetting, initialMeasurement,
                                            desiredMeasurement, thresholdPowerTest,
                                            0.0, maximumPowerSettableValueDac);


            // Find the cal array ranges to perform the cal
            calStartIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, switchFreq1);
            // The start index is found from the 3.2 GHz switch frequency and the stop index from
            // the instrument's maximum. The stop index is moved up by one, then both are passed
            // through clip so that the start lies between 0 and the stop and the stop lies between
            // the start and the list count. The loop below runs inclusively to calStopIndex.
            calStopIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, switchFreq2);
            calStopIndex = calStopIndex + 1;
            calStartIndex = MiscUtils.clip(calStartIndex, 0, calStopIndex);
            calStopIndex = MiscUtils.clip(calStopIndex, calStartIndex, tempArraySize);


            mDut.OperationComplete();
            // This is the one progress unit each step adds before its point loop.
            IncrementProgress();
            //
            // Add Graph
            //
            if (AbortRequested)
            {
                // An abort here returns before any graph is created or any DAC entry is changed;
                // UserRun then sees the same abort request and returns Aborted.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                flag = false;
                return flag;
            }
            else
            {
                IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
                IXYCurveProperties curveProperties = GraphingService.GetCurveProperties();

                // The DAC graph plots the setting against frequency in MHz; its x range comes from
                // the first and last entries of the whole frequency grid, not only the swept
                // range.
                CreateMult20GHzAttenGraph(graphProperties,
                                            curveProperties,
                                            "MW:MULT20ATTEN1 DAC vs Cal Freq Index",
                                            "MW:MULT20ATTEN1 DAC vs Cal Freq Index");

                //
                // Add Graph
                //
                IXYGraphProperties abusGraphProperties = GraphingService.GetGraphProperties();
                IXYCurveProperties abusCurveProperties = GraphingService.GetCurveProperties();

                CreateAbusGraph(abusGraphProperties,
                                abusCurveProperties,
                                "Input ABUS Detector vs Cal Freq",
                                "Input ABUS Detector vs Cal Freq",
                                "MW: MULT20_INP ABUS NODE");


                // Points are processed in ascending index order, which the warm start below
                // depends on: each point may begin from the setting stored for the point before
                // it.
                for (int i = calStartIndex; i <= calStopIndex; i++)
                {

                    // Check for an abort request...
                    if (AbortRequested)
                    {
                        // An abort inside the loop returns at once; entries already written to the
                        // ATTEN1 array stay modified in memory but are not committed.
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                        Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                        flag = false;
                        return flag;
                    }

                    // The grid is in Hz; dividing by 1e6 gives MHz for the instrument and the log,
                    // so 3.3e9 Hz becomes 3300 MHz.
                    tempFreq = mCalArrayFreqIndex[i] / 1e6; // Convert to MHz
                    infoMsg = "\n\n Frequency: " + tempFreq.ToString() + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

                    // Set frequency of the MXG.
                    // Turn Board 6 and 7 output port latch on.
                    // Set mod switch position for correct frequency band.
                    // Select the desired frequency and correct modulator cal arrays.
                    mDut.Frequency_MHz = tempFreq;
                    mDut.WriteLatch("MW: MOD_OUT_OPEN_H", 1); //Open the off-state loop path

                    // This step writes the MULT20_SW latch at every point; the ATTEN2 and GAIN
                    // steps do not write it.
                    mDut.WriteLatch("MW: MULT20_SW", 3); //Turn board 6 and 7 output port latch on


                    // Set the desired measurement value target for the ABUS3 Meas.
                    if (mCalArrayFreqIndex[i] <= 20.0e9)
                    {
                        // Up to 20 GHz the target is looked up at the point's own frequency. Above
                        // that the frequency is halved first, for example 30 GHz is looked up at
                        // 15 GHz, which keeps lookups inside the 3.2 to 20 GHz index table for
                        // points up to 40 GHz.
                        desiredMeasurement = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i], tempTargetArray, tempIndexArray, tempTargetArraySize, true);
                    }
                    else
                    {
                        desiredMeasurement = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i] / 2.0, tempTargetArray, tempIndexArray, tempTargetArraySize, true);
                    }
                    // The target must be set before the probe and the iteration, because both
                    // compare readings against DesiredMeas.
                    prelevelMinimizeOffsetIterationObj.DesiredMeas = desiredMeasurement;


                    //
                    // Subtract desired measurement value from actual measurement
                    // at most powerable setting.
                    // Apply atten  setting required in previous iteration , if < 0, exit loop (too much attenuator.)
                    prelevelMinimizeOffsetIterationObj.ApplySetting(highSetting);
                    // The probe applies DAC 63 and measures. A reading above the target sends the
                    // point through the iteration; otherwise the DAC is left where the probe put
                    // it and only the power-floor check runs.
                    measurement2 = prelevelMinimizeOffsetIterationObj.MakeMeas();

                    if (measurement2 > desiredMeasurement)
                    {
                        if (i > calStartIndex)
                        {
                            // Starting from the previous point's result shortens the search, since
                            // that entry was already written earlier in this loop.
                            prelevelMinimizeOffsetIterationObj.ApplySetting(mCalArrayAtten1[i - 1]);
                        }
                        else   // Move to midrange
                        {
                            // The first swept point has no predecessor, so it starts from pround
                            // of (63 - 0) / 2 = 31.5 with zero decimals.
                            tryThisSetting = MiscUtils.pround((highSetting - lowSetting) / 2.0, 0);
                            prelevelMinimizeOffsetIterationObj.ApplySetting(tryThisSetting);
                        }

                        // Run the cal iteration
                        prelevelMinimizeOffsetIterationObj.MeasValue = 0.0;

                        // minimizeOffset returns pass or fail and reports a decision code;
                        // returnResults is received but not read afterwards.
                        bool iterationPassed = IterationRoutines.minimizeOffset(prelevelMinimizeOffsetIterationObj, out returnResults, out decision);

                        // Special case, there is always a possibility that the minimize
                        // offset iteration can fail due to the measured power being too
                        // low.  If the iteration fails for this reason, a warning message
                        // will be flashed to the terminal window and this point will
                        // be treated as passing so the operation can continue.
                        if ((iterationPassed == false) && (decision == 5))
                        {
                            infoMsg = "Iteration failed for low power, but allowed to proceed. --> WARNING";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                            iterationPassed = true;
                        }
                        // Any other failed iteration clears the step flag, so the array for this
                        // step will not be committed.
                        if (!iterationPassed) flag = false;
                    }
                    else
                    {
                        // A fresh reading is taken and followed by a 200 ms pause before comparing
                        // against the floor of -99.
                        measurement1 = prelevelMinimizeOffsetIterationObj.MakeMeas();
                        MiscUtils.sleep(200);
                        if (measurement1 < powerFloor)
                        {
                            infoMsg = "Available Power below minimum limit. Check for hardware issues.  --> FAILURE";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                            flag = false;
                        }
                        else
                        {
                            infoMsg = "Available power below desired level.  Attenuation set to minimum.  --> WARNING";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                        }
                    }

                    // Whatever setting the iteration or probe left becomes this point's cal entry,
                    // even on a failed point. The ABUS node is then read once more through the
                    // measurement object to record the settled value.
                    mCalArrayAtten1[i] = prelevelMinimizeOffsetIterationObj.SettingValue;
                    measurement2 = prelevelAbusMeasObj.MakeMeas();
                    mMult20InpAbusDet[i] = measurement2;

                    // Update the curve with the next element
                    GraphingService.AddPointToCurve(graphProperties, curveProperties, mCalArrayFreqIndex[i] / 1.0e6, mCalArrayAtten1[i]);
                    // The ABUS graph's x value is the frequency divided by 1e3, the same scaling
                    // CreateAbusGraph uses for its axis limits.
                    GraphingService.AddPointToCurve(abusGraphProperties, abusCurveProperties, mCalArrayFreqIndex[i] / 1.0e3, mMult20InpAbusDet[i]);
                    IncrementProgress();
                }


                // update the module with the new converted cal array
                if (AbortRequested)
                {
                    // An abort after the last point still returns false and skips the commit and
                    // the table log.
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                    flag = false;
                    return flag;
                }
                else
                {
                    if (flag)
                    {
                        // The commit happens only when every point passed or was allowed through.
                        // On failure the in-memory list stays modified but is not written to the
                        // instrument.
                        CommitModifiedArrayToDut(true, "MW: MULT20 ATTEN1");
                        infoMsg = "\n Multiplier Board Attenuator #1 calibration Array Stored\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                        infoMsg = "\n Multiplier Baord Attenuator #1 calibration --> PASSED\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

                    }
                    else
                    {
                        infoMsg = "\n Multiplier Board Attenuator #1 calibration Array NOT Stored\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                        infoMsg = "\n Multiplier Board Attenuator #1 calibration --> FAILED\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }

                    // The table is printed whether the step passed or failed, covering the same
                    // inclusive index range as the sweep.
                    infoMsg = " Index,     Cal Freq,     ATTEN #1,     Input ABUS";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    infoMsg = "  #,         (MHz),       Setting,       Voltage";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

                    for (int i = calStartIndex; i <= calStopIndex; i++)
                    {
                        // Each field is left-aligned at a fixed width; g4 and g7 keep 4 and 7
                        // significant digits, so frequencies in Hz print in exponent form, for
                        // example 3.200001E+09.
                        infoMsg = String.Format("  {0,-8:g4}, {1,-14:g7}, {2,-14:g7},{3,-11:g7}", i, mCalArrayFreqIndex[i], mCalArrayAtten1[i], mMult20InpAbusDet[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }

               }
            }
            // Returns true only if no point cleared the flag and no abort was seen.
            return flag;
        }

        /**********************************************************************************/
        // Attenuator #2 Specific cal routines ...
        //
        //
        // Start Frequency: 3.2 GHz to 20.0 GHz
        //
        // Power: Minimum power (DAC 0) until the value of the ABUS determined at each
        // frequency setting after autoleveling.  This value (ABUS4) will be increased until
        // 8.7 dBm (desired setting output of the atten).  The value of ABUS3 shall be less
        // than or equal to the rated input power (10.0 dBm) of the input port of the atten.
        //
        /**********************************************************************************/
        private Boolean performMwMultAtten2Cal()
        {
            // Same flag rule as ATTEN1: one failed point clears it, and nothing sets it back.
            Boolean flag = true;
            int theNumberOfMeasurements = 25;
            int theMeasurementInterval = 10;
            int minimumPowerSettableValueDac = 32;
            int maximumPowerSettableValueDac = 35;
            int returnResults = 0;
            int decision = 0;
            int calStartIndex = 0;
            int calStopIndex = 0;
            int tempArraySize = 0;
            int tempTargetArraySize = NUM_MW_MULT_DETECTOR_ELEMENTS;

            double initialSetting = 32.0;
            double lowSetting = 0.0;
            double highSetting = 63.0;
            double stepSize = 1.0;
            double initialMeasurement = 0.0;
            double desiredMeasurement = 0.0;
            double tryThisSetting;
            double thresholdPowerTest = 0.01;
            double measurement1 = 0.0;
            double measurement2;
            double switchFreq1 = 3200001000.0;  // Extra Margin (1 kHz) above 3.2 GHz
            // The top of the sweep is again the instrument's maximum frequency in Hz.
            double switchFreq2 = 1.0e6 * this.mDut.MaxFrequency_MHz;
            double tempFreq = 0.0;
            // This step fails a point only when the stored reading is above 99; readings at or
            // below it only log a warning.
            double powerFloor = 99.0;
            String infoMsg = "";
            List<double> tempIndexArray = new List<double>(NUM_MW_MULT_DETECTOR_ELEMENTS);
            List<double> tempTargetArray = new List<double>(NUM_MW_MULT_DETECTOR_ELEMENTS);
            // A second target list is needed because this step picks between two tables depending
            // on frequency.
            List<double> tempTargetArray2 = new List<double>(NUM_MW_MULT_DETECTOR_ELEMENTS);


            for (int i = 0; i < NUM_MW_MULT_DETECTOR_ELEMENTS; i++)
            {
                tempIndexArray.Add(i);
                tempTargetArray.Add(i);
                tempTargetArray2.Add(i);
            }
            this.fillMwMultIndexArray(tempIndexArray);
            // Both output tables are paired with the same 170-frequency index list.
            this.fillMwMultOutpDetectorTarget11(tempTargetArray);
            this.fillMwMultOutpDetectorTarget17(tempTargetArray2);
            tempArraySize = mCalArrayFreqIndex.Count;


            // Take DAC and ABUS Setting objects
            prelevelDacSettingObj = new DacSetting(mDut, "MW: MULT20_ATTEN2", initialSetting, lowSetting, highSetting, stepSize);
            prelevelDacSettingObj.ApplySetting(initialSetting);

            // ATTEN2 is measured at the MULT20_OUTP node rather than the input node used by
            // ATTEN1.
            prelevelAbusMeasObj = new AbusMeas(mDut, "MW: MULT20_OUTP", initialMeasurement,
                                               theNumberOfMeasurements,
                                               theMeasurementInterval,
                                               minimumPowerSettableValueDac);
            // As in ATTEN1, the start reading is kept for the iteration constructor and the stored
            // value is then cleared.
            initialMeasurement = prelevelAbusMeasObj.MakeMeas();
            prelevelAbusMeasObj.MeasValue = 0.0;


            //
            // Create the Minimize Offset Iteration
            //
            prelevelMinimizeOffsetIterationObj =
                new MinimizeOffsetIteration("MinimizeOffset Iteration - MW: MULT20_ATTEN2",
                                            prelevelDacSettingObj, prelevelAbusMeasObj,
                                            initialSetting, initialMeasurement,
                                            desiredMeasurement, thresholdPowerTest,
                                            0.0, maximumPowerSettableValueDac);


            // Find the cal array ranges to perform the cal
            calStartIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, switchFreq1);
            // Same range rule as ATTEN1: start from 3.2 GHz plus margin, stop one past the index
            // for the instrument's maximum, both passed through clip.
            calStopIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, switchFreq2);
            calStopIndex = calStopIndex + 1;
            calStartIndex = MiscUtils.clip(calStartIndex, 0, calStopIndex);
            calStopIndex = MiscUtils.clip(calStopIndex, calStartIndex, tempArraySize);


            mDut.OperationComplete();
            IncrementProgress();

            //
            // Add Graph
            //
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                flag = false;
                return flag;
            }
            else
            {
                IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
                IXYCurveProperties curveProperties = GraphingService.GetCurveProperties();
                CreateMult20GHzAttenGraph(graphProperties,
                                            curveProperties,
                                            "MW:MULT20ATTEN2 DAC vs Cal Freq Index",
                                            "MW:MULT20ATTEN2 DAC vs Cal Freq Index");

                //
                // Add Graph
                //
                IXYGraphProperties abusGraphProperties = GraphingService.GetGraphProperties();
                IXYCurveProperties abusCurveProperties = GraphingService.GetCurveProperties();

                CreateAbusGraph(abusGraphProperties,
                                abusCurveProperties,
                                "Output ABUS Detector vs Cal Freq",
                                "Output ABUS Detector vs Cal Freq",
                                "MW: MULT20_OUTP ABUS NODE");

                for (int i = calStartIndex; i <= calStopIndex; i++)
                {

                    // Check for an abort request...
                    if (AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                        Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                        flag = false;
                        return flag;
                    }

                    tempFreq = mCalArrayFreqIndex[i] / 1e6; // Convert to MHz
                    infoMsg = "\n\n Frequency: " + tempFreq.ToString() + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);


                    // Set frequency of the MXG.
                    // Set mod switch position for correct frequency band.
                    // Select the desired frequency and correct modulator cal arrays.
                    mDut.Frequency_MHz = tempFreq;
                    // Unlike ATTEN1, this step does not write MULT20_SW at each point.
                    mDut.WriteLatch("MW: MOD_OUT_OPEN_H", 1); //Open the off-state loop path


                    // Set the desired measurement value target for the ABUS4 Meas.
                    if (mCalArrayFreqIndex[i] <= 10.0e9)
                    {
                        // At or below 10 GHz the target comes from the Target17 list, and
                        // MULT20_SW3 is not written.
                        desiredMeasurement = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i], tempTargetArray2, tempIndexArray, tempTargetArraySize, true);
                    }
                    else if (mCalArrayFreqIndex[i] <= 20.0e9)
                    {
                        // Between 10 and 20 GHz the Target11 list is used at the point's own
                        // frequency, and MULT20_SW3 is set to 0.
                        desiredMeasurement = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i], tempTargetArray, tempIndexArray, tempTargetArraySize, true);
                        mDut.WriteLatch("MW: MULT20_SW3", 0);
                    }
                    else if (mCalArrayFreqIndex[i] <= 40.0e9)
                    {
                        // Between 20 and 40 GHz the frequency is halved for the lookup, for
                        // example 30 GHz is looked up at 15 GHz. A point above 40 GHz matches no
                        // branch and keeps the previous point's target.
                        desiredMeasurement = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i] / 2.0, tempTargetArray, tempIndexArray, tempTargetArraySize, true);
                        mDut.WriteLatch("MW: MULT20_SW3", 0);
                    }
                    prelevelMinimizeOffsetIterationObj.DesiredMeas = desiredMeasurement;


                    //
                    // Subtract desired measurement value from actual measurement
                    // at least powerable setting.
                    // Apply atten  setting required in previous iteration , if < 0, exit loop (too much attenuator.)
                    prelevelMinimizeOffsetIterationObj.ApplySetting(highSetting);
                    // The probe again applies DAC 63, but here the iteration runs when the reading
                    // is below the target, the opposite comparison from ATTEN1.
                    measurement2 = prelevelMinimizeOffsetIterationObj.MakeMeas();

                    if (measurement2 < desiredMeasurement)
                    {
                        if (i > calStartIndex)
                        {
                            // The warm start uses the ATTEN2 entry stored for the previous index
                            // in this loop.
                            prelevelMinimizeOffsetIterationObj.ApplySetting(mCalArrayAtten2[i - 1]);
                        }
                        else   // Move to midrange
                        {
                            // Same starting point as ATTEN1 for the first point: pround of 31.5
                            // with zero decimals.
                            tryThisSetting = MiscUtils.pround((highSetting - lowSetting) / 2.0, 0);
                            prelevelMinimizeOffsetIterationObj.ApplySetting(tryThisSetting);
                        }


                        // Run the cal iteration
                        prelevelMinimizeOffsetIterationObj.MeasValue = 0.0;

                        // The returned decision code is checked below; returnResults is not used.
                        bool iterationPassed = IterationRoutines.minimizeOffset(prelevelMinimizeOffsetIterationObj, out returnResults, out decision);


                        // Special case, there is always a possibility that the minimize
                        // offset iteration can fail due to the measured power being too
                        // low.  If the iteration fails for this reason, a warning message
                        // will be flashed to the terminal window and this point will
                        // be treated as passing so the operation can continue.
                        if ((iterationPassed == false) && (decision == 5))
                        {
                            infoMsg = "Iteration failed for low power, but allowed to proceed. --> WARNING";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                            iterationPassed = true;
                        }
                        if (!iterationPassed) flag = false;
                    }
                    else
                    {
                        // This branch reads the iteration's stored MeasValue instead of taking a
                        // new reading and does not pause.
                        measurement1 = prelevelMinimizeOffsetIterationObj.MeasValue;
                        if (measurement1 > powerFloor)
                        {
                            infoMsg = "Available Power below minimum limit. Check for hardware issues.  --> FAILURE";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                            flag = false;
                        }
                        else
                        {
                            infoMsg = "Available power below desired level.  Attenuation set to minimum.  --> WARNING";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                        }
                    }

                    // The stored setting and a fresh reading from the output node are recorded for
                    // this index whether the point passed or not.
                    mCalArrayAtten2[i] = prelevelMinimizeOffsetIterationObj.SettingValue;
                    measurement2 = prelevelAbusMeasObj.MakeMeas();
                    mMult20OutpAbusDet[i] = measurement2;

                    // Update the curve with the next element
                    GraphingService.AddPointToCurve(graphProperties, curveProperties, mCalArrayFreqIndex[i] / 1.0e6, mCalArrayAtten2[i]);
                    // The plotted x values use the same Hz/1e6 and Hz/1e3 scalings as ATTEN1.
                    GraphingService.AddPointToCurve(abusGraphProperties, abusCurveProperties, mCalArrayFreqIndex[i] / 1.0e3, mMult20OutpAbusDet[i]);
                    IncrementProgress();
                }


                // update the module with the new converted cal array
                if (AbortRequested)
                {
                    // An abort after the loop returns false with nothing committed.
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                    flag = false;
                    return flag;
                }
                else
                {
                    if (flag)
                    {
                        // The commit runs only when every point passed or was allowed through the
                        // decision-5 case.
                        CommitModifiedArrayToDut(true, "MW: MULT20 ATTEN2");
                        infoMsg = "\n Multiplier Board Attenuator #2 calibration Array Stored\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                        infoMsg = "\n Multiplier Baord Attenuator #2 calibration --> PASSED\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }
                    else
                    {
                        infoMsg = "\n Multiplier Board Attenuator #2 calibration Array NOT Stored\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                        infoMsg = "\n Multiplier Board Attenuator #2 calibration --> FAILED\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }

                    infoMsg = " Index,     Cal Freq,     ATTEN #2,    Output ABUS";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    infoMsg = "  #,         (MHz),       Setting,       Voltage";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

                    for (int i = calStartIndex; i <= calStopIndex; i++)
                    {
                        // Same fixed-width layout as the ATTEN1 table, with the output-node
                        // reading in the last column.
                        infoMsg = String.Format("  {0,-8:g4}, {1,-14:g7}, {2,-11:g7}, {3,-11:g7}", i, mCalArrayFreqIndex[i], mCalArrayAtten2[i], mMult20OutpAbusDet[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }

                }
            }
            // Returns true only if no point cleared the flag and no abort was seen.
            return flag;
        }

        /******************************************************************************************/
        // Gain Specific cal routines ...
        //
        //
        // Start Frequency: 10.0 GHz to the maximum frequency of the instrument
        //
        // The GAIN DAC is iterated at each frequency until the output ABUS detector
        // reaches the target voltage for that frequency.
        //
        /******************************************************************************************/
        private Boolean performMwMultGainCal()
        {
            // Same flag rule: any failed point clears it and blocks the commit.
            Boolean flag = true;
            int theNumberOfMeasurements = 25;
            int theMeasurementInterval = 10;
            int minimumPowerSettableValueDac = 32;
            int maximumPowerSettableValueDac = 35;
            int returnResults = 0;
            int decision = 0;
            int calStartIndex = 0;
            int calStopIndex = 0;
            int tempArraySize = 0;
            int tempTargetArraySize = NUM_MW_MULT_DETECTOR_ELEMENTS;

            double initialSetting = 32.0;
            double lowSetting = 0.0;
            // The GAIN DAC is searched over 0 to 4095, far wider than the 0 to 63 range of the
            // attenuators, and the probe value is 4095.
            double highSetting = 4095.0;
            double stepSize = 1.0;
            double initialMeasurement = 0.0;
            double desiredMeasurement = 0.0;
            double tryThisSetting;
            double thresholdPowerTest = 0.01;
            double measurement1 = 0.0;
            double measurement2;
            // The GAIN sweep starts just above 10 GHz, so lower grid points keep their existing
            // GAIN entries.
            double switchFreq1 = 10000001000.0;  // Extra Margin (1 kHz) above 10 GHz
            double switchFreq2 = 1.0e6 * this.mDut.MaxFrequency_MHz;
            double tempFreq = 0.0;
            double powerFloor = 99.0;
            String infoMsg = "";
            List<double> tempIndexArray = new List<double>(NUM_MW_MULT_DETECTOR_ELEMENTS);
            List<double> tempTargetArray = new List<double>(NUM_MW_MULT_DETECTOR_ELEMENTS);


            for (int i = 0; i < NUM_MW_MULT_DETECTOR_ELEMENTS; i++)
            {
                tempIndexArray.Add(i);
                tempTargetArray.Add(i);
            }
            this.fillMwMultIndexArray(tempIndexArray);
            // Only the Target17 list is used for GAIN, at every frequency.
            this.fillMwMultOutpDetectorTarget17(tempTargetArray);
            tempArraySize = mCalArrayFreqIndex.Count;


            // Take DAC and ABUS Setting objects
            prelevelDacSettingObj = new DacSetting(mDut, "MW: MULT20_GAIN_DAC", initialSetting, lowSetting, highSetting, stepSize);
            prelevelDacSettingObj.ApplySetting(initialSetting);

            prelevelAbusMeasObj = new AbusMeas(mDut, "MW: MULT20_OUTP", initialMeasurement,
                                               theNumberOfMeasurements,
                                               theMeasurementInterval,
                                               minimumPowerSettableValueDac);
            // Unlike the two attenuator steps, the stored measurement value is not cleared after
            // this start reading.
            initialMeasurement = prelevelAbusMeasObj.MakeMeas();


            //
            // Create the Minimize Offset Iteration
            //
            prelevelMinimizeOffsetIterationObj =
                new MinimizeOffsetIteration("MinimizeOffset Iteration - MW: MULT20_GAIN_DAC",
                                            prelevelDacSettingObj, prelevelAbusMeasObj,
                                            initialSetting, initialMeasurement,
                                            desiredMeasurement, thresholdPowerTest,
                                            0.0, maximumPowerSettableValueDac);


            // Find the cal array ranges to perform the cal
            calStartIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, switchFreq1);
            // Same range rule, with the start now derived from the 10 GHz switch frequency.
            calStopIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, switchFreq2);
            calStopIndex = calStopIndex + 1;
            calStartIndex = MiscUtils.clip(calStartIndex, 0, calStopIndex);
            calStopIndex = MiscUtils.clip(calStopIndex, calStartIndex, tempArraySize);


            mDut.OperationComplete();
            IncrementProgress();
            //
            // Add Graph
            //
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                flag = false;
                return flag;
            }
            else
            {
                IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
                IXYCurveProperties curveProperties = GraphingService.GetCurveProperties();

                // The GAIN graph plots against MHz; its x limits are set from the whole frequency
                // grid.
                CreateMult20GainGraph(graphProperties, curveProperties);

                //
                // Add Graph
                //
                IXYGraphProperties abusGraphProperties = GraphingService.GetGraphProperties();
                IXYCurveProperties abusCurveProperties = GraphingService.GetCurveProperties();

                CreateAbusGraph(abusGraphProperties,
                                abusCurveProperties,
                                "Gain ABUS Detector vs Cal Freq",
                                "Gain ABUS Detector vs Cal Freq",
                                "MW: MULT20_OUTP ABUS NODE (GAIN DAC cal)");


                for (int i = calStartIndex; i <= calStopIndex; i++)
                {

                    // Check for an abort request...
                    if (AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Abort Requested -> Exit");
                        Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                        flag = false;
                        return flag;
                    }

                    tempFreq = mCalArrayFreqIndex[i] / 1e6; // Convert to MHz
                    infoMsg = "\n\n Frequency: " + tempFreq.ToString() + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);


                    // Set frequency of the MXG.
                    // Set mod switch position for correct frequency band.
                    // Select the desired frequency.
                    mDut.Frequency_MHz = tempFreq;
                    // As in ATTEN2, neither MULT20_SW nor MULT20_SW3 is written in this step.
                    mDut.WriteLatch("MW: MOD_OUT_OPEN_H", 1); //Open the off-state loop path


                    // Set the desired measurement value target for the ABUS3 Meas.
                    if (mCalArrayFreqIndex[i] <= 20.0e9)
                    {
                        // At or below 20 GHz the target is looked up at the point's own frequency.
                        desiredMeasurement = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i], tempTargetArray, tempIndexArray, tempTargetArraySize, true);
                    }
                    else
                    {
                        // Above 20 GHz the frequency is halved, for example 25 GHz is looked up at
                        // 12.5 GHz.
                        desiredMeasurement = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i] / 2.0, tempTargetArray, tempIndexArray, tempTargetArraySize, true);
                    }
                    prelevelMinimizeOffsetIterationObj.DesiredMeas = desiredMeasurement;


                    //
                    // Subtract desired measurement value from actual measurement
                    // at least powerable setting.
                    // Apply atten  setting required in previous iteration , if < 0, exit loop (too much attenuator.)
                    prelevelMinimizeOffsetIterationObj.ApplySetting(highSetting);
                    // The probe applies 4095, and the iteration runs when the reading is below the
                    // target.
                    measurement2 = prelevelMinimizeOffsetIterationObj.MakeMeas();

                    if (measurement2 < desiredMeasurement)
                    {
                        if (i > calStartIndex)
                        {
                            // Warm start from the GAIN entry stored at the previous index in this
                            // loop.
                            prelevelMinimizeOffsetIterationObj.ApplySetting(mCalArrayGain[i - 1]);
                        }
                        else   // Move to midrange
                        {
                            // For the first point the start is pround of (4095 - 0) / 2 = 2047.5
                            // with zero decimals.
                            tryThisSetting = MiscUtils.pround((highSetting - lowSetting) / 2.0, 0);
                            prelevelMinimizeOffsetIterationObj.ApplySetting(tryThisSetting);
                        }


                        // Run the cal iteration
                        prelevelMinimizeOffsetIterationObj.MeasValue = 0.0;

                        // Same decision-code handling as the attenuator steps; returnResults is
                        // not used.
                        bool iterationPassed = IterationRoutines.minimizeOffset(prelevelMinimizeOffsetIterationObj, out returnResults, out decision);

                        // Special case, there is always a possibility that the minimize
                        // offset iteration can fail due to the measured power being too
                        // low.  If the iteration fails for this reason, a warning message
                        // will be flashed to the terminal window and this point will
                        // be treated as passing so the operation can continue.
                        if ((iterationPassed == false) && (decision == 5))
                        {
                            infoMsg = "Iteration failed for low power, but allowed to proceed. --> WARNING";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                            iterationPassed = true;
                        }
                        if (!iterationPassed) flag = false;
                    }
                    else
                    {
                        // A fresh reading is taken and followed by a 200 ms pause, then compared
                        // against 99 with the same greater-than test as ATTEN2.
                        measurement1 = prelevelMinimizeOffsetIterationObj.MakeMeas();
                        MiscUtils.sleep(200);
                        if (measurement1 > powerFloor)
                        {
                            infoMsg = "Available Power below minimum limit. Check for hardware issues.  --> FAILURE";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                            flag = false;
                        }
                        else
                        {
                            infoMsg = "Available power below desired level.  Attenuation set to minimum.  --> WARNING";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, infoMsg);
                        }
                    }

                    // The resulting setting is stored even on a failing point; only the commit
                    // below depends on the flag.
                    mCalArrayGain[i] = prelevelMinimizeOffsetIterationObj.SettingValue;
                    measurement2 = prelevelAbusMeasObj.MakeMeas();
                    mMult20GainAbusDet[i] = measurement2;

                    // Update the curve with the next element
                    GraphingService.AddPointToCurve(graphProperties, curveProperties, tempFreq, mCalArrayGain[i]);
                    GraphingService.AddPointToCurve(abusGraphProperties, abusCurveProperties, mCalArrayFreqIndex[i] / 1.0e3, mMult20GainAbusDet[i]);
                    IncrementProgress();
                }


                // update the module with the new converted cal array
                if (AbortRequested)
                {
                    // An abort after the loop skips the commit and the table log.
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                    flag = false;
                    return flag;
                }
                else
                {
                    if (flag)
                    {
                        // The commit runs only when the flag survived every point.
                        CommitModifiedArrayToDut(true, "MW: MULT20 GAIN");
                        infoMsg = "\n Multiplier Board Gain calibration Array Stored\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                        infoMsg = "\n Multiplier Baord Gain calibration --> PASSED\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }
                    else
                    {
                        infoMsg = "\n Multiplier Board Gain calibration Array NOT Stored\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                        infoMsg = "\n Multiplier Board Gain calibration --> FAILED\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }

                    // Three header lines are written before the table; the rows below follow the
                    // last two.
                    infoMsg = " #,      Cal Freq (MHz),  GAIN Setting";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    infoMsg = " Index,     Cal Freq,       GAIN,       Output ABUS";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    infoMsg = "  #,         (MHz),       Setting,       Voltage";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);

                    for (int i = calStartIndex; i <= calStopIndex; i++)
                    {
                        // Same row format as ATTEN2, with the GAIN setting in the third column.
                        infoMsg = String.Format("  {0,-8:g4}, {1,-14:g7}, {2,-11:g7}, {3,-11:g7}", i, mCalArrayFreqIndex[i], mCalArrayGain[i], mMult20GainAbusDet[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, infoMsg);
                    }

                }
            }
            return flag;
        }


        /// <summary>
        /// Overwrites the first indexArray.Count entries of the caller's list with this table, by
        /// position. A list longer than 170 would make the List indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void fillMwMultIndexArray(List<double> indexArray)
        {
            int i;
            int numElements;
            // 170 frequencies in Hz: 3.2 to 5.0 GHz in 100 MHz steps, an extra point 1 kHz above 5
            // GHz, then 5.1 to 20.0 GHz in 100 MHz steps.
            List<double> mwMultFreqIndexArray = new List<double>(new double[] {3200000000, 3300000000, 3400000000, 3500000000, 3600000000,
				3700000000, 3800000000, 3900000000, 4000000000, 4100000000,
				4200000000, 4300000000, 4400000000, 4500000000, 4600000000,
				4700000000, 4800000000, 4900000000, 5000000000, 5000001000,
				5100000000, 5200000000, 5300000000, 5400000000, 5500000000,
				5600000000, 5700000000, 5800000000, 5900000000, 6000000000,
				6100000000, 6200000000, 6300000000, 6400000000, 6500000000,
				6600000000, 6700000000, 6800000000, 6900000000, 7000000000,
				7100000000, 7200000000, 7300000000, 7400000000, 7500000000,
				7600000000, 7700000000, 7800000000, 7900000000, 8000000000,
				8100000000, 8200000000, 8300000000, 8400000000, 8500000000,
				8600000000, 8700000000, 8800000000, 8900000000, 9000000000,
				9100000000, 9200000000, 9300000000, 9400000000, 9500000000,
				9600000000, 9700000000, 9800000000, 9900000000, 10000000000,
				10100000000, 10200000000, 10300000000, 10400000000, 10500000000,
				10600000000, 10700000000, 10800000000, 10900000000, 11000000000.0,
				11100000000, 11200000000, 11300000000, 11400000000, 11500000000,
				11600000000, 11700000000, 11800000000, 11900000000, 12000000000,
				12100000000, 12200000000, 12300000000, 12400000000, 12500000000,
				12600000000, 12700000000, 12800000000, 12900000000, 13000000000,
				13100000000, 13200000000, 13300000000, 13400000000, 13500000000,
				13600000000, 13700000000, 13800000000, 13900000000, 14000000000,
				14100000000, 14200000000, 14300000000, 14400000000, 14500000000,
				14600000000, 14700000000, 14800000000, 14900000000, 15000000000,
				15100000000, 15200000000, 15300000000, 15400000000, 15500000000,
				15600000000, 15700000000, 15800000000, 15900000000, 16000000000,
				16100000000, 16200000000, 16300000000, 16400000000, 16500000000,
				16600000000, 16700000000, 16800000000, 16900000000, 17000000000,
				17100000000, 17200000000, 17300000000, 17400000000, 17500000000,
				17600000000, 17700000000, 17800000000, 17900000000, 18000000000,
				18100000000, 18200000000, 18300000000, 18400000000, 18500000000,
				18600000000, 18700000000, 18800000000, 18900000000, 19000000000,
				19100000000, 19200000000, 19300000000, 19400000000, 19500000000,
				19600000000, 19700000000, 19800000000, 19900000000, 20000000000.0});

            numElements = indexArray.Count;
            for (i = 0; i < numElements; i++)
            {
                // Entry i of the caller's list becomes the table's entry i, so pairing with a
                // target table depends only on matching positions.
                indexArray[i] = mwMultFreqIndexArray[i];
            }
        }




        /// <summary>
        /// Same copy-by-position rule, for the input-node targets used by ATTEN1.
        /// </summary>
        private void fillMwMultInpDetectorTarget(List<double> targetArray)
        {
            int i;
            int numElements;
            // 170 target values, one per entry of the frequency table above.
            List<double> mwMultInpDetectorTarget = new List<double>(new double[] { 0.8735, 0.8592, 0.8422, 0.8277, 0.8115, 0.7982, 0.7825, 0.7685, 0.7529, 0.7373,
				0.721, 0.7075, 0.6927, 0.6775, 0.6648, 0.6529, 0.6399, 0.6265, 0.6133, 0.992,
				0.9861, 0.9802, 0.9719, 0.9635, 0.955, 0.9464, 0.9366, 0.9267, 0.9162, 0.9058,
				0.8971, 0.8884, 0.881, 0.8735, 0.8664, 0.8592, 0.8507, 0.8422, 0.8349, 0.8277,
				0.8196, 0.8115, 0.8049, 0.7982, 0.7903, 0.7825, 0.7755, 0.7685, 0.7607, 0.7529,
				0.7451, 0.7373, 0.7291, 0.721, 0.7143, 0.7075, 0.7001, 0.6927, 0.6851, 0.6775,
				0.6712, 0.6648, 0.6588, 0.6529, 0.6464, 0.6399, 0.6332, 0.6265, 0.6199, 0.6133,
				0.989, 0.9861, 0.9831, 0.9802, 0.976, 0.9719, 0.9677, 0.9635, 0.9592, 0.955,
				0.9507, 0.9464, 0.9415, 0.9366, 0.9316, 0.9267, 0.9214, 0.9162, 0.911, 0.9058,
				0.9014, 0.8971, 0.8927, 0.8884, 0.8847, 0.881, 0.8773, 0.8735, 0.87, 0.8664,
				0.8628, 0.8592, 0.855, 0.8507, 0.8465, 0.8422, 0.8386, 0.8349, 0.8313, 0.8277,
				0.8237, 0.8196, 0.8156, 0.8115, 0.8082, 0.8049, 0.8015, 0.7982, 0.7943, 0.7903,
				0.7864, 0.7825, 0.779, 0.7755, 0.772, 0.7685, 0.7646, 0.7607, 0.7568, 0.7529,
				0.749, 0.7451, 0.7412, 0.7373, 0.7332, 0.7291, 0.7251, 0.721, 0.7176, 0.7143,
				0.7109, 0.7075, 0.7038, 0.7001, 0.6964, 0.6927, 0.6889, 0.6851, 0.6813, 0.6775,
				0.6743, 0.6712, 0.668, 0.6648, 0.6618, 0.6588, 0.6558, 0.6529, 0.6496, 0.6464,
				0.6431, 0.6399, 0.6365, 0.6332, 0.6299, 0.6265, 0.6232, 0.6199, 0.6166, 0.6133});

            numElements = targetArray.Count;
            for (i = 0; i < numElements; i++)
            {
                targetArray[i] = mwMultInpDetectorTarget[i];
            }
        }


        /// <summary>
        /// Same copy-by-position rule, for the output-node list that ATTEN2 uses between 10 and 40
        /// GHz.
        /// </summary>
        private void fillMwMultOutpDetectorTarget11(List<double> targetArray)
        {
            int i;
            int numElements;
            // The first 69 entries, matching 3.2 to 9.9 GHz in the frequency table, are 0.0;
            // nonzero values start at the 10 GHz entry.
            List<double> mwMultOutpDetectorTarget = new List<double>(new double[] { 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
				0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
				0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
				0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
				0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
				0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
				0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000, 0.0000,
				-1.4996, -1.4996, -1.5072, -1.5147, -1.5286, -1.5376, -1.5486, -1.5357, -1.5716, -1.5905,
				-1.6394, -1.6941, -1.7226, -1.7425, -1.7520, -1.7684, -1.7878, -1.7795, -1.7951, -1.8021,
				-1.8145, -1.8085, -1.7964, -1.7907, -1.7932, -1.7997, -1.7731, -1.7823, -1.8055, -1.7856,
				-1.8110, -1.8016, -1.8311, -1.8413, -1.8258, -1.8478, -1.8809, -1.9127, -1.9386, -1.9611,
				-1.9687, -2.0021, -2.0428, -2.0761, -2.0864, -2.1016, -2.1433, -2.1312, -2.1272, -2.1459,
				-2.1270, -2.1551, -2.1318, -2.1659, -2.1401, -2.1620, -2.1521, -2.1144, -2.1313, -2.1141,
				-2.1158, -2.1035, -2.0748, -2.0415, -2.0164, -2.0259, -2.0471, -2.0571, -2.0387, -2.0698,
				-2.1152, -2.1472, -2.1652, -2.2293, -2.2590, -2.3082, -2.3327, -2.3463, -2.4224, -2.4584,
				-2.4832, -2.4810, -2.5289, -2.5865, -2.6476, -2.6635, -2.6808, -2.7323, -2.7565, -2.7544,
				-2.7387, -2.7615, -2.7497, -2.7501, -2.7274, -2.7031, -2.6673, -2.6543, -2.6187, -2.5638,
				-2.5211 });

            numElements = targetArray.Count;
            for (i = 0; i < numElements; i++)
            {
                targetArray[i] = mwMultOutpDetectorTarget[i];
            }
        }


        /// <summary>
        /// Same copy-by-position rule, for the output-node list used by ATTEN2 at or below 10 GHz
        /// and by GAIN everywhere.
        /// </summary>
        private void fillMwMultOutpDetectorTarget17(List<double> targetArray)
        {
            int i;
            int numElements;
            // 170 entries paired with the frequency table.
            List<double> mwMultOutpDetectorTarget = new List<double>(new double[] { -2.9347, -2.9347, -2.8059, -2.8439, -2.8257, -2.9780, -2.9778, -2.8481, -2.8959, -2.9228,
				-2.9073, -2.8716, -2.9859, -2.9596, -2.8862, -2.9716, -2.9399, -2.8716, -2.8456, -2.8456,
				-2.9865, -2.8569, -2.9765, -2.8917, -2.9773, -3.0121, -2.8970, -3.0204, -2.9429, -2.9876,
				-3.0424, -3.1078, -2.9757, -3.1030, -3.1601, -3.0943, -3.0639, -3.1537, -3.0901, -3.0811,
				-3.1882, -3.1513, -3.2224, -3.1132, -3.1860, -3.0982, -3.1643, -3.2191, -3.1550, -3.1252,
				-3.2761, -3.1174, -3.1521, -3.2870, -3.1138, -3.3082, -3.2305, -3.2057, -3.0769, -3.1238,
				-3.4902, -3.4333, -3.0937, -3.3269, -3.1967, -3.1769, -3.2285, -3.1834, -3.1296, -3.2234,
				-3.1659, -3.2035, -3.2129, -3.2435, -3.2498, -3.2641, -3.2854, -3.3115, -3.4130, -3.5224,
				-3.6487, -3.7146, -3.7767, -3.8034, -3.8217, -3.8386, -3.8637, -3.8688, -3.8528, -3.8796,
				-3.8617, -3.8870, -3.8919, -3.8799, -3.8842, -3.8661, -3.8512, -3.8601, -3.8911, -3.8929,
				-3.8946, -3.9032, -3.9094, -3.9310, -3.9659, -4.0122, -4.0702, -4.1060, -4.1798, -4.2262,
				-4.2697, -4.3098, -4.3555, -4.4205, -4.4715, -4.5244, -4.5880, -4.5937, -4.6265, -4.6153,
				-4.6051, -4.5899, -4.5835, -4.5613, -4.5681, -4.5745, -4.5783, -4.5463, -4.5260, -4.4971,
				-4.4819, -4.4511, -4.4111, -4.3731, -4.3771, -4.4167, -4.4118, -4.4492, -4.4848, -4.5396,
				-4.5899, -4.6790, -4.7260, -4.7808, -4.8766, -4.9379, -4.9739, -5.0492, -5.1267, -5.1869,
				-5.2536, -5.3516, -5.4409, -5.5160, -5.5625, -5.5865, -5.6392, -5.6643, -5.6886, -5.6871,
				-5.7137, -5.7180, -5.6932, -5.6655, -5.6286, -5.5681, -5.4960, -5.4131, -5.3348, -5.2469 });

            numElements = targetArray.Count;
            for (i = 0; i < numElements; i++)
            {
                targetArray[i] = mwMultOutpDetectorTarget[i];
            }
        }


        /// <summary>
        ///  Creates a Multiplier Attenuator graph and plots the appropriate curves for that graph.
        /// </summary>
        protected virtual void CreateMultiplierAttenuatorGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, String Title, String Name)
        {

            // The curves array must have at least two slots; both are replaced with fresh curve
            // properties before plotting.
            Color[] colorArray = { Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };

            // Set up the first curve
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = colorArray[0];
            curves[0].SymbolType = SymbolType.Star;
            curves[0].Label = "MW: MULT20ATTEN1";

            //Set up the second curve
            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = colorArray[1];
            curves[1].SymbolType = SymbolType.Star;
            curves[1].Label = "MW: MULT20ATTEN2";

            // The x axis here spans indices 0 to 170, not frequency, so points would be added by
            // index rather than in Hz.
            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Attenuator DAC value";
            graph.XAxisLabel = "Cal Freq Point Index";
            graph.XAxisMin = 0.0;
            graph.XAxisMax = 170;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
        }
        //----------------------------------------------
        private void CreateMult20GainGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            // Set up the first curve
            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Star;
            curve.Label = "GAIN DAC (Bits)";

            graph.Name = "Optimum 20 GHz Multiplier Board GAIN DAC Graph";
            graph.Title = "GAIN DAC (Bits) vs. Frequency (MHz)";
            graph.YAxisLabel = "GAIN DAC Values";
            graph.XAxisLabel = "Frequency (MHz)";
            // The x limits are the first and last grid frequencies in MHz, so the frequency list
            // must be non-empty before this is called.
            graph.XAxisMin = (mCalArrayFreqIndex[0] / 1000000.0);
            graph.XAxisMax = (mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1] / 1000000.0);
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
        //----------------------------------------------
        private void CreateMult20GHzAttenGraph(IXYGraphProperties graph, IXYCurveProperties curve,
                                                String Title, String Name)
        {
            // Set up the first curve
            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Star;
            curve.Label = "MW: MULT20ATTEN (Bits)";

            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Attenuator DAC Value";
            graph.XAxisLabel = "Calibration Frequency (MHz)";
            // The x limits cover the full grid in MHz, while each step plots only its own swept
            // range.
            graph.XAxisMin = (mCalArrayFreqIndex[0] / 1000000.0);
            graph.XAxisMax = (mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1]/ 1000000.0); 
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }

        //----------------------------------------------
        private void CreateAbusGraph(IXYGraphProperties graph, IXYCurveProperties curve,
                                        String Title, String Name, String Label)
        {
            // Set up the first curve
            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Star;
            curve.Label = Label;

            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "ABUS Node Voltage (V)";
            graph.XAxisLabel = "Frequency (GHz)";
            // The x limits use Hz/1e3, the same scaling the steps use when adding ABUS points, so
            // the points fall inside the axis range.
            graph.XAxisMin = (mCalArrayFreqIndex[0] / 1000.0);
            graph.XAxisMax = (mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1] / 1000.0);
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
    }
}
