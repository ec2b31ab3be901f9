/*
 * Calibrates the instrument's internal I/Q channel correction, using a power sensor for every
 * level reading. UserAssemble resolves the sensor submodule. UserSetup presets the instrument,
 * sets a 1 GHz, 10 dBm CW output, configures the sensor and creates mPowerMeterMeas;
 * measPowerPmDbm reads through that object, so setup must come before any measurement. UserRun
 * loads the RF chain and mid vernier cal arrays, derives a nominal power for each frequency and
 * builds the offset-minimizing objects handed to powerSearch. It then runs the baseband flatness
 * step and, only if that passed, the RF fine flatness step. Both steps turn magnitude readings
 * into phase with phaseApproximation, write cal arrays and refresh them on success; a fully
 * passing run also flushes to NVRAM.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using System.ComponentModel;
    using System.Collections.Generic;
    using System.Drawing;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.MeasurementSystemFramework;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Gondor.Base;

    /// <summary>
    /// IqChannelFlatnessCalPM algorithm class that uses a Power Meter
    /// </summary>
    [CalTestAlgorithmAttribute(207, "I/Q Int Channel Correction Cal PM")]

    [DesignerCategory("Code")]
    public class IQChannelFlatnessCalPM : IQChannelFlatnessCal
    {
        #region Fields
        /// <summary>
        /// This is the required power sensor
        /// </summary>
        [Resource(ResourceKind.LocalFactory, "LF")]
        private IPowerSensor mPowerSensor;
        /// <summary>
        /// Created in UserSetup with a 0.1 dB settling tolerance and a 10 ms settling delay. It
        /// stays null until then, so measPowerPmDbm and both flatness steps depend on UserSetup
        /// having run first.
        /// </summary>
        private PowerMeterMeas mPowerMeterMeas;

        /// <summary>
        /// Local variable for the run name property
        /// </summary>
        protected string mRunName = "";

        #endregion // Fields

        #region Construction
        /// <summary>
        /// Initializes a new instance of the IQChannelFlatnessCalPM class with a specified container
        /// </summary>
        /// <param name="container"> IContainer interface </param>
        public IQChannelFlatnessCalPM(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Initializes a new instance of the IQChannelFlatnessCalPM class
        /// </summary>
        public IQChannelFlatnessCalPM()
        {
        }

        #endregion // Construction

        #region UserAssemble
        /// <summary>
        /// Enable measurement submodule
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Looks up the sensor under the same "LF" key named by the Resource attribute on
            // mPowerSensor. The cast throws InvalidCastException if the submodule found is of
            // another type.
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }
        #endregion // User Assemble

        #region RunName

        /// <summary>
        /// Gets or sets the Run Name property value
        /// </summary>
        [Description("IqChannelFlatnessCalPM")]
        [Category("File Name")]
        [Browsable(true)]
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
        #endregion //runName

        #region userSetup
        /// <summary>
        /// Prepares the instrument and the power sensor before UserRun. The output is reset, tuned
        /// to 1 GHz at 10 dBm with RF on, and one reading is taken as a check. A reading below ampl
        /// − 10 = 0 dBm is only logged at Summary verbosity and does not fail setup.
        /// </summary>
        protected override void UserSetup()
        {
            double freq = 1e9;                      // start-up frequency
            double ampl = 10.0;                     // start-up amplitude
            // Placeholder; it is replaced by the reading taken at the end of setup.
            double pwrLevelDbm = 0.0;               // power meter reading

            base.UserSetup();

            CalibrationBegin();                                        // Preset analyzer and setup base config if UPO

            // Set-up mxg to power meter
            // -------------------------
            if (rebootFlag)                                // if reboot is true then do a power on preset
            {
                // rebootFlag comes from the base class. The power-on preset and the IEEE reset
                // both end in the same operation-complete wait below.
                mDut.PowerOnPreset();
            }
            else
            {
                mDut.Reset();                             // ieee Reset, RF configured to known, ALC and Leveling loops CLOSED
            }
            mDut.OperationComplete();                 // wait until calibration is done

            // Fixed 2 s pause after the instrument reports completion, before it is retuned.
            MiscUtils.sleep(2000);
            // Frequency_MHz takes MHz while freq is in Hz: 1e9 / 1e6 = 1000 MHz.
            mDut.Frequency_MHz = freq / 1e6;                // Frequency == 1GHz
            mDut.Amplitude_dBm = ampl;                      // ALC Amplitude == 10dBm
            mDut.RFState = true;                            // turn on RF
            // The returned error flag is not used here; only the error checks in UserRun and in
            // the flatness steps change pass status.
            MxgUtilities.checkInstErrors(mDut);             // Make sure everything is OK

            // Set-up Power Meter to Measure
            // -----------------------------
            mPowerSensor.Reset();
            // Averaging is set to auto before ReadingsPerSecond and NumAverages are assigned. The
            // values written here apply to every later reading this run takes.
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1;

            // A new measurement object is built on each setup, replacing any earlier one; every
            // later measPowerPmDbm call goes through it.
            mPowerMeterMeas = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
            mPowerMeterMeas.SettlingTolerance_dB = 0.1;
            mPowerMeterMeas.SettlingDelay_mS = 10;

            // Measure
            // -------
            checkPmErrors(mPowerSensor);

            // Measured at the same 1 GHz the output was tuned to; measPowerPmDbm converts the Hz
            // value to MHz.
            pwrLevelDbm = measPowerPmDbm(freq);
            // The threshold is 10 dB under the set level: 10 − 10 = 0 dBm. A reading of −3.2 logs
            // "Low Power Reading: -3.2000", left aligned in seven characters with four decimals.
            if (pwrLevelDbm < ampl - 10.0)
            {
                string textString = string.Format("Low Power Reading: {0,-7:f4}", pwrLevelDbm);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, textString);
            }
        }
        #endregion

        #region MeasPowerPmDbm
        /// <summary>
        /// Sets up and measures power with a power sensor device.
        /// </summary>
        /// <param name="freq">frequency in Hz</param>
        /// <returns>measured power</returns>
        protected double measPowerPmDbm(double freq)
        {
            double pmMeas = 0.0;        // power meter measurement

            // MakeMeas takes the frequency in MHz, so 2.19e9 Hz becomes 2190. Its reading is
            // returned unchanged as the dBm result.
            pmMeas = mPowerMeterMeas.MakeMeas(freq / 1e6);      // Meas freq in MHz

            return pmMeas;
        }
        #endregion // MeasPowerPmDbm

        #region User Run
        /// <summary>
        /// The tests to execute
        /// </summary>
        /// <param name="vars">test parameters</param>
        /// <returns>A measuremnt module result reporting measurment test result and detial.</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // passStatus only ever moves from true to false in this method. Each stage result is
            // folded in so that a later pass never undoes an earlier failure.
            bool passStatus = true;
            bool abortStatus = false;
            int index = 0;
            // Replaced by the size the instrument reports for the RF chain index array.
            int numCalElements = MAX_NUM_CAL_ELEMENTS;
            double freq = 1e9;
            double ampl = 10.0;
            string showStr = "";

            #region Variable Definition

            // Loop-Control Variable

            int numIterations = 35;

            // Print level, loop count and sample count passed to the AbusMeas of "RF:
            // ALC_LOOP_INT" built below.
            int tempPrintLevel = 1;
            int alcLoopIntMeasLoop = 1;
            int alcLoopIntMeasNumSamples = 16;

            // Offset and target shared by the measurement object and the MinimizeOffsetIteration.
            double minimizeOffsetDacOffset = 0;
            double minimizeOffsetTarget = 0;

            // Limits, gain and starting offset for the DacSetting of "RF: ALC_MOD_OFFSET_DAC".
            double dacLowerLimit = 0.0;
            double dacUpperLimit = 4095.0;      // = 2 ^ 12 - 1 = 4095
            double dacGain = 1.0;               // should always be 1.
            double dacOffset = 0.0;

            // The starting step, the minimum step and numIterations are passed unchanged to the
            // MinimizeOffsetIteration. That object is then handed to powerSearch in both flatness
            // steps.
            double minimizeOffsetInitStep = 0.05;
            double minimizeOffsetMinStep = 0.0;

            #endregion // Variable Definition

            #region Begin

            // Status is assigned only here and in the settlement block, so it reads NotRun until
            // the run finishes.
            Status = PrimaryOutcome.NotRun;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n\ncalIqChannelFlatness -> Begin");
            // Total step count for the progress bar. Each flatness step and the final reset
            // advance it through IncrementProgress.
            SetProgressBarTotalSteps(13);

            #endregion // Begin

            #region Get Cal Arrays

                // The chain index size bounds all four lists. The nominal-power loop below indexes
                // the power, delta and 5 dB arrays up to this count, so those arrays must be at
                // least as long.
                numCalElements = mDut.GetCalArraySize("RF: RF CHAIN INDEX");
                // The lists prepared here are replaced by the lists that the GetCalArray
                // assignments below return.
                MxgUtilities.initArray(rfChainIndex, numCalElements);
                MxgUtilities.initArray(midVernierPower, numCalElements);
                MxgUtilities.initArray(midVernierDigitalDelta, numCalElements);
                MxgUtilities.initArray(midVernier5db, numCalElements);

                rfChainIndex = mDut.GetCalArray("RF: RF CHAIN INDEX");

                // Calibration Arrays
                midVernierPower = mDut.GetCalArray("RF: ALC REF DAC MIDV POWER");
                midVernierDigitalDelta = mDut.GetCalArray("RF: ALC DIGITAL MIDV DELTA");
                midVernier5db = mDut.GetCalArray("RF: ATTEN 5DB");

                // Converted in place by convertFreqArrayToHz. It is later interpolated against
                // carrier frequencies given in Hz.
                MiscUtils.convertFreqArrayToHz(rfChainIndex, numCalElements);

                // Setting Init
                alcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", dacOffset, dacLowerLimit, dacUpperLimit, dacGain);

                // Measurement Init
                alcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", minimizeOffsetTarget, tempPrintLevel, alcLoopIntMeasLoop, alcLoopIntMeasNumSamples);

                // Routine Init
                iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
                                                        "MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
                                                        alcModOffsetDacSettingObj,
                                                        alcLoopIntAbusMeasObj,
                                                        dacOffset,
                                                        minimizeOffsetTarget,
                                                        minimizeOffsetDacOffset,
                                                        minimizeOffsetInitStep,
                                                        minimizeOffsetMinStep,
                                                        numIterations);

                // Set Mid Vernier Power to NOMINAL condition
                for (index = 0; index < numCalElements; index++)
                {
                    // Folds the digital delta and the 5 dB attenuator entry into the mid vernier
                    // power, less a further 5 dB. Example: 2.0 + 0.5 − 4.8 − 5.0 = −7.3 dBm. The
                    // list is changed in place, and both flatness steps interpolate their carrier
                    // amplitudes from it.
                    midVernierPower[index] = midVernierPower[index] + midVernierDigitalDelta[index] - midVernier5db[index] - 5.0;
                }

                // Initialize RF Settings
                mDut.Frequency_MHz = freq / 1e6;
                // The output starts at 1 GHz and 10 dBm before the ALC loop is opened; each
                // flatness step then retunes.
                mDut.Amplitude_dBm = ampl;
                mDut.RFState = true;

                // ALC is OPEN - Measurement BB Setup, RF (MW) App Setup note in the Spec
                mDut.AlcOpen = true;

            #endregion // Get Cal Arrays

            #region BB Flatness
            // Pause checkpoint before the baseband stage; further checkpoints sit between the
            // later stages.
            this.PauseService.Check(this);

            // The baseband stage runs while passStatus is still true.
            if (passStatus && !abortStatus)
            {
                showStr = "\n******* Baseband Flatness Calibration --> Begin *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);

                // Final BB Flatness with PM Measurements
                passStatus = (measBbFlatnessPM(iqAlcModMinimizeOffsetIterationObj, rfChainIndex, midVernierPower, numCalElements) == false) ? false : passStatus;

                showStr = "\n******* Baseband Flatness Calibration --> Finished *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);
            }

            #endregion // BB Flatness

            #region RF Flatness
            this.PauseService.Check(this);

            // The RF stage runs only after a passing baseband stage, and its result can only lower
            // passStatus.
            if (passStatus && !abortStatus)
            {
                showStr = "\n******* RF Fine Flatness Calibration --> Begin *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);

                // Refine RF Fine Flatness with PM Measurements
                passStatus = (measRfFineFlatnessPM(iqAlcModMinimizeOffsetIterationObj, rfChainIndex, midVernierPower, numCalElements) == false) ? false : passStatus;

                showStr = "\n******* RF Fine Flatness Calibration --> Finished *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);
            }

            // Return instrument setup back to normal
            mDut.Reset();
            // The instrument is reset and progress advanced whether or not either stage ran.
            IncrementProgress();

            #endregion // RF Flatness

            this.PauseService.Check(this);
            #region Settlement Complete

            // A pass needs all three conditions: no instrument errors reported now, both stages
            // passed, and no abort. Example: both stages pass but checkInstErrors returns true, so
            // the run ends as Failed.
            passStatus = (MxgUtilities.checkInstErrors(mDut) == true || passStatus == false || abortStatus == true) ? false : true;


            if (abortStatus)
            {
                // The aborted and failed branches each send a named error string to the instrument
                // through WriteDevice and skip the flush.
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                Status = PrimaryOutcome.Aborted;
            }
            else if (!passStatus)
            {
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure'");
                Status = PrimaryOutcome.Failed;
            }
            else
            {
                Status = PrimaryOutcome.Passed;
                showStr = "FLUSHing the calibration array from RAM to NVRAM.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);
                // Only a passing run flushes. The flatness steps have already written their arrays
                // to RAM and refreshed them on their own success.
                mDut.FlushCal();

                showStr = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);
                mDut.RefreshCals();
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "calIqChannelFlatness -> End");

            return Status;

            #endregion // Settlement Complete
        }
        #endregion // UserRun

        #region MeasRfFineFlatnessPM
        /// <summary>
        /// RF fine flatness correction.
        /// </summary>
        /// <param name="iqAlcModMinimizeOffsetIterationObj">Iteration object.</param>
        /// <param name="rfChainIndex">rf Chain Index.</param>
        /// <param name="midVernierPower">Mid vernier power array. In dBm</param>
        /// <param name="numRfChainElements">Number of rf chain elements.</param>
        /// <returns>Returns the status. True = pass, false = fail.</returns>
        protected virtual bool measRfFineFlatnessPM(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj, List<double> rfChainIndex, List<double> midVernierPower, int numRfChainElements)
        {
            // Control Variables
            bool passStatus = true;
            bool abortStatus = false;
            // Per-point state for the segment sweep. topSeg marks points below the flat band and
            // done marks points above it. firstTime asks for a new reference reading after a
            // carrier change. crossoverDone asks for the continuity check on the first point after
            // a reference taken inside the band. overlap marks points farther than freqStep from
            // the carrier, and first_count marks low-edge overlap points that still need
            // back-extrapolation.
            bool topSeg = true;
            bool firstTime = true;
            bool crossoverDone = false;
            bool overlap = false;
            bool done = false;
            bool first_count = false;

            // Utility strings
            string showStr, openStr, cmdStr;
            string indexArray;
            string imagArray = "";
            string imagPhaseArray = "";

            // Loop Counting Variables
            int numBands = 3;
            int segCount = 0;
            int numPts = 0;
            int crossoverCount = 0;
            int index = 0;

            // Frequency variables
            double segMinFreq = 0.0;
            double segMaxFreq = 0.0;
            double spanTarget = 0.0;
            // Carrier frequency in Hz. It starts at 1 GHz for the initial level check and
            // afterwards holds the last carrier chosen.
            double freqSet = 1e9;
            double measFreq = 0.0;
            // The carrier last tuned. When freqSet differs from it, the instrument is retuned and
            // a new reference is taken.
            double cwFreq = 0.0;
            // Reused for several things: dBm readings, MHz values for log lines, and the offset
            // written with NLIM.
            double cwPower = 0.0;
            // Frequency where the reference reading for the current carrier is taken.
            double refFreq = 0.0;

            // Loop control variables (coarse -> fine)
            double segCalPower = 0;
            // A point exactly at this frequency keeps its stored magnitude.
            double noCorrectionFreq = 0;
            // Reference reading in dBm; fine corrections are measured against it.
            double powerMeterMeas = 0.0;
            double fineCorrection = 0.0;
            double freqOffset = 0.0;
            // Carries the fine correction across carrier changes, so corrections chain from one
            // reference to the next.
            double crossoverCorrection = 0.0;
            double segFineAdjustMin = 0.0;
            double segFineAdjustMax = 0.0;
            // Largest baseband offset from the carrier: 80 MHz. Points farther away are measured
            // at the clipped offset, and their values are later overwritten by extrapolation.
            double freqStep = 80e6;
            double coarseCorrection = 0.0;
            // −20 dBm, used only for the initial level check before the segments.
            double segCalLevel = -20.0;

            // Temporary variables
            List<double> flatInfo = new List<double>();         
            List<double> magSpan = new List<double>();
            List<double> iMagArray = new List<double>();
            List<double> iPhaseArray = new List<double>();
            List<double> calFrequency = new List<double>();
            List<double> qMagArray = new List<double>();
 
            #region Initialization

            // Sizes: three entries per segment index (start, stop, step), ten band edges, and
            // NUM_RF_FLATNESS_COLS points per segment.
            MxgUtilities.initArray(flatInfo, numBands);
            MxgUtilities.initArray(magSpan, 10);
            MxgUtilities.initArray(iMagArray, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(iPhaseArray, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(qMagArray, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(calFrequency, NUM_RF_FLATNESS_COLS);

            // Ten band edges. magSpan[segCount] is the upper edge used for segment segCount and
            // magSpan[segCount − 1] the lower one. The returned list replaces the one prepared
            // above.
            magSpan = base.GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
            MiscUtils.convertFreqArrayToHz(magSpan, 10);

            #endregion // Initialization

            #region File Creation

            // Create the IQ ARB waveform file
            passStatus = (createDcIqArbFile() == true) ? passStatus : false;

            //--------------
            // Start Here
            //-------------
            mDut.Frequency_MHz = freqSet / 1e6;

            // reset the offset nlimit
            cmdStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            // The offset limit is written as 100 and then 0, leaving zero offset before the first
            // segment; every point later rewrites it.
            mDut.WriteDevice(cmdStr);

            cmdStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            mDut.WriteDevice(cmdStr);

            cmdStr = "DM:INT:CHAN:CORR:STATE ON";
            // Channel correction is turned on here and left on for the whole segment sweep.
            mDut.WriteDevice(cmdStr);

            // ALC must be OPEN
            mDut.AlcOpen = true;

            // Initialize RF
            mDut.RFState = true;
            mDut.Amplitude_dBm = segCalLevel;      // -20 = segCalLevel

            // Look for critical errors to just abort					
            mDut.PowerSearchMode(true);
            // Power search is switched on and then off, and the instrument is waited on before the
            // level check reading.
            mDut.PowerSearchMode(false);
            mDut.OperationComplete();
            // Reading at 1 GHz; cwPower holds dBm here.
            cwPower = measPowerPmDbm(freqSet);

            // Fails below segCalLevel − 10 = −30 dBm, for example at −32.5. Because the segment
            // loop requires passStatus, no segment is then calibrated, but cleanup still runs.
            if (cwPower < segCalLevel - 10.0)
            {
                showStr = string.Format("Low Power Reading: {0,-7:f4}", cwPower);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, showStr);
                passStatus = false;
            }

            // Segment Configuration
            IXYGraphProperties newGraph = base.GraphingService.GetGraphProperties();
            // Two graphs, magnitude and phase, each getting one curve per segment.
            IXYGraphProperties phGraph = base.GraphingService.GetGraphProperties();

            // Ten slots, passed to the graph helpers and indexed by segCount when points are
            // added.
            IXYCurveProperties[] curve_mag = new IXYCurveProperties[10];
            IXYCurveProperties[] curve_phase = new IXYCurveProperties[10];

            // Create DM Plots for RF Flatness Magnitude
            CreateRfMagnitudeFlatnessGraph(newGraph, curve_mag,
                                            "BB RF FINE FLATNESS MAGNITUDE vs Index", "BB RF FINE FLATNESS MAGNITUDE vs Index");

            CreateRfPhaseFlatnessGraph(phGraph, curve_phase,
                                            "BB RF FLATNESS PHASE vs Index", "BB RF FLATNESS PHASE vs Index");

            #endregion // File Creation

            #region Segment Looper

            // At most ten segments. The loop stops after the first segment that leaves passStatus
            // false, though that segment still checks errors and advances progress.
            for (segCount = 0; segCount < 10 && passStatus != false && abortStatus == false; segCount++)
            {
                // Builds names such as "BB: RF FLATNESS INDEX 3" for segCount 3. The format
                // strings contain no placeholders, so Format returns them unchanged.
                indexArray = string.Format("BB: RF FLATNESS INDEX " + segCount.ToString());
                imagArray = string.Format("BB: RF FLATNESS MAGNITUDE " + segCount.ToString());
                imagPhaseArray = string.Format("BB: RF FLATNESS PHASE " + segCount.ToString());

                // Get flatness info

                flatInfo = base.GetCalArrayForRead(indexArray);
                // flatInfo holds the start, stop and step of this segment; only those three
                // entries are converted.
                MiscUtils.convertFreqArrayToHz(flatInfo, numBands);
                // The work lists are reset for each segment; iMagArray is then replaced by the
                // stored magnitudes.
                MxgUtilities.initArray(iMagArray, NUM_RF_FLATNESS_COLS);
                MxgUtilities.initArray(iPhaseArray, NUM_RF_FLATNESS_COLS);
                MxgUtilities.initArray(calFrequency, NUM_RF_FLATNESS_COLS);

                // Stored linear magnitudes for this segment. Each point's coarse correction is
                // read from here, and its new value is written back into the same list.
                iMagArray = base.GetCalArrayForRead(imagArray);

                // Check to see if segment is in operation's range
                showStr = indexArray;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                // Segment centre snapped to the step grid. Example: start 100 MHz, stop 500 MHz,
                // step 10 MHz gives (400 / 2) / 10 = 20 steps, so 100 + 20 × 10 = 300 MHz.
                double cwFreqByDiv = flatInfo[0] + MiscUtils.pround((flatInfo[1] - flatInfo[0]) / 2 / flatInfo[2], 0) * flatInfo[2];
                double maxFreq = MxgUtilities.getMaxFreq(mDut);
                // A segment whose centre is above getMaxFreq is neither measured nor written.
                // Errors are still checked and progress is still advanced.
                if (cwFreqByDiv <= (maxFreq))
                {
                    // Setup flat frequencies - take into consideration of cross-over region

                    if (segCount == 0)
                    {
                        // The first segment's flat band begins one freqStep above its start, so
                        // 100 MHz becomes 180 MHz. Points below are reached with a negative offset
                        // from that carrier.
                        segMinFreq = flatInfo[0] + freqStep;
                    }
                    else
                    {
                        // Later segments start at the larger of their own start and the previous
                        // band edge.
                        segMinFreq = MiscUtils.maxValue(flatInfo[0], magSpan[segCount - 1]);
                    }

                    if (segCount == 9)
                    {
                        // The last segment runs to its band edge. Other segments stop 1 kHz below
                        // their edge, so a point exactly on the edge falls outside this flat band.
                        // Example: an edge at 3 GHz gives 2.999999 GHz.
                        segMaxFreq = MiscUtils.minValue(flatInfo[1], magSpan[segCount]);
                    }
                    else
                    {
                        segMaxFreq = MiscUtils.minValue(flatInfo[1], magSpan[segCount] - 1e3);
                    }

                    // Per-segment reset of the sweep state; cwFreq and freqSet carry over from the
                    // previous segment.
                    topSeg = false;
                    done = false;
                    firstTime = true;
                    crossoverDone = false;
                    numPts = 0;
                    crossoverCount = 0;
                    fineCorrection = 0.0;
                    first_count = false;

                    // Segment calibration
                    for (spanTarget = flatInfo[0]; spanTarget <= flatInfo[1] && abortStatus != true; spanTarget = spanTarget + flatInfo[2])
                    {
                        // Each point's frequency is recorded for phaseApproximation. The number of
                        // points in a segment must not exceed the length calFrequency was given.
                        calFrequency[numPts] = spanTarget;

                        // Outside the flat band the carrier is held at the nearer band edge, and
                        // the point is reached through a baseband offset.
                        if (spanTarget < segMinFreq || spanTarget > segMaxFreq)
                        {
                            // Outside flat band
                            freqSet = MiscUtils.clip(spanTarget, segMinFreq, segMaxFreq);

                            // Above the band: marking the segment done lets overlapping points at
                            // the top be extrapolated.
                            if (freqSet == segMaxFreq)
                            {
                                noCorrectionFreq = segMaxFreq;
                                done = true;
                            }
                            else if (freqSet == segMinFreq)
                            {
                                // Below the band: topSeg makes the reference reading come from one
                                // freqStep above the carrier.
                                noCorrectionFreq = 0.0;
                                topSeg = true;
                            }

                            // Overlap means the needed offset is beyond ±freqStep. Example: with
                            // segMinFreq at 180 MHz, a 90 MHz target needs −90 MHz, which clips to
                            // −80, so it overlaps. A 110 MHz target needs −70 MHz and does not
                            // overlap.
                            overlap = ((spanTarget - freqSet) == MiscUtils.clip(spanTarget - freqSet, -freqStep, freqStep)) ? false : true;

                            // Remembers the last overlapping index; the back-fill below fires two
                            // points after it.
                            if (overlap == true) crossoverCount = numPts;   //overlap

                            // The offset actually written, capped at ±80 MHz.
                            freqOffset = MiscUtils.clip(spanTarget - freqSet, -freqStep, freqStep);
                        }
                        else
                        {
                            // Switch to coarse correction region
                            topSeg = false;
                            // Inside the band, the low-edge and high-edge markers are cleared.
                            done = false;

                            // The carrier hops once the target is more than freqStep above it.
                            // Example with 10 MHz steps: carrier 180 MHz, target 270 MHz.
                            // noCorrectionFreq becomes 260 MHz and the carrier 340 MHz, where |340
                            // − 260| = 80 ends the walk-down, so the point is measured at −70 MHz
                            // offset.
                            if (spanTarget > freqSet + freqStep)
                            {
                                noCorrectionFreq = freqSet + freqStep;
                                freqSet = MiscUtils.clip(freqSet + 2 * freqStep, segMinFreq, segMaxFreq);

                                // Walks the carrier down one grid step at a time until it is
                                // within freqStep of the previous point, which becomes the new
                                // reference frequency.
                                while (Math.Abs(freqSet - (spanTarget - flatInfo[2])) > freqStep)
                                {
                                    freqSet -= flatInfo[2];
                                }


                                // Logs the extremes of the fine corrections taken under the
                                // previous carrier, before they are reset for the new one.
                                showStr = string.Format("Segment Fine Correction Min: {0,-7:f4}", segFineAdjustMin);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                                showStr = string.Format("Segment Fine Correction Max: {0,-7:f4}", segFineAdjustMax);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);
                            }

                            // Overlap is recomputed for in-band points.
                            overlap = ((spanTarget - freqSet) == MiscUtils.clip(spanTarget - freqSet, -freqStep, freqStep)) ? false : true;

                            freqOffset = MiscUtils.clip(spanTarget - freqSet, -freqStep, freqStep);
                        }

                        // Stays set until the back-fill has run.
                        if (topSeg == true && overlap == true) first_count = true;

                        // Retunes only when the carrier changes.
                        if (freqSet != cwFreq)
                        {
                            // The amplitude at the new carrier is interpolated from the nominal
                            // mid vernier table built in UserRun.
                            segCalPower = MxgUtilities.interpolateArray(freqSet, rfChainIndex, midVernierPower, numRfChainElements);
                            mDut.Frequency_MHz = freqSet / 1e6;
                            mDut.Amplitude_dBm = segCalPower;

                            cwFreq = freqSet;
                            firstTime = true;

                            // cwPower temporarily holds the carrier in MHz for the log line.
                            cwPower = freqSet / 1e6;
                            showStr = "\nSegment CW Frequency: " + cwPower.ToString() + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);
                        }

                        // Open the I/Q Connectors and wait for PM to settle

                        if (firstTime == true)
                        {
                            // Choice of reference point. At the low edge it is one freqStep above
                            // the carrier, clipped to the band. Otherwise it is the previous grid
                            // point, already corrected under the old carrier.
                            if (topSeg == true)                        // Section frequency range
                            {
                                refFreq = MiscUtils.clip(freqSet + freqStep, segMinFreq, segMaxFreq);
                                // Offset to the reference in Hz; a 180 MHz carrier with a 260 MHz
                                // reference gives 80e6.
                                cwPower = refFreq - freqSet;
                                openStr = ":RAD:ARB:BAS:FREQ:OFFS:NLIM " + cwPower.ToString();
                                // At the low edge, corrections are relative to this reference
                                // alone.
                                crossoverCorrection = 0.0;
                            }
                            else                                    // rest of frequency range
                            {
                                refFreq = MiscUtils.clip(spanTarget - flatInfo[2], segMinFreq, segMaxFreq);
                                cwPower = refFreq - freqSet;
                                openStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + cwPower.ToString());
                                // Carries the last fine correction so the new reference continues
                                // the chain. crossoverDone triggers the continuity check on the
                                // next reading.
                                crossoverCorrection = fineCorrection;
                                crossoverDone = true;
                            }
                            // ready to start
                            mDut.WriteDevice(openStr);
                            mDut.OperationComplete();
                            MiscUtils.sleep(50);

                            // A failed power search fails the step, but the inner loop tests only
                            // abortStatus, so this segment's sweep still finishes.
                            passStatus = (powerSearch(iqAlcModMinimizeOffsetIterationObj) == true) ? passStatus : false;

                            mDut.OperationComplete();
                            MiscUtils.sleep(50);
                            mDut.OperationComplete();

                            // Take measurement
                            segFineAdjustMin = 100000.0;
                            // Sentinels chosen so the first fine correction becomes both the
                            // minimum and the maximum.
                            segFineAdjustMax = -100000.0;

                            // Reference level in dBm, read with the offset to refFreq applied.
                            powerMeterMeas = measPowerPmDbm(refFreq);

                            cwPower = refFreq / 1e6;
                            showStr = "Segment Reference Frequency: " + cwPower.ToString() + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                            showStr = string.Format("Segment Reference Power: {0,-7:f4}", powerMeterMeas) + " dBm";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                            showStr = "Index\t   Freq\tMeas Power\t  Coarse  \t   Fine   \tCoarse +\tCrossover";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                            showStr = "  #  \t   (MHz)\t  (dBm) \tCorrection\tCorrection\t  Fine  \tCorrection";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                            firstTime = false;
                        }

                        // Adjust for fine flatness and then go measure

                        openStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + freqOffset.ToString());
                        // Every point rewrites the offset and waits 50 ms before reading.
                        mDut.WriteDevice(openStr);
                        mDut.OperationComplete();
                        MiscUtils.sleep(50);

                        // The sensor is given the clipped frequency, so out-of-band points use the
                        // band-edge frequency.
                        measFreq = MiscUtils.clip(spanTarget, segMinFreq, segMaxFreq);
                        cwPower = measPowerPmDbm(measFreq);

                        if (crossoverDone == true)
                        {
                            // crossoverCorrection equals the previous fine correction, so the
                            // difference checked reduces to the reference minus the current
                            // reading. Example: a −20.10 dBm reference and a −20.65 dBm reading
                            // give 0.55 dB, over the 0.4 limit, so the step fails.
                            if (Math.Abs(fineCorrection - (powerMeterMeas - cwPower + crossoverCorrection)) > 0.4)
                            {
                                showStr = "Segment Crossover Correction magnitude violation.";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, showStr);
                                passStatus = false;
                            }
                            crossoverDone = false;
                        }

                        // Fine correction in dB: the reference minus the reading, plus the carried
                        // correction. Example: −20.00 − (−20.25) + 0.10 = 0.35 dB.
                        fineCorrection = powerMeterMeas - cwPower + crossoverCorrection;

                        if (fineCorrection < segFineAdjustMin)
                        {
                            segFineAdjustMin = fineCorrection;
                        }

                        if (fineCorrection > segFineAdjustMax)
                        {
                            segFineAdjustMax = fineCorrection;
                        }

                        // The stored linear magnitude is converted to dB for the sum below.
                        coarseCorrection = MiscUtils.linearToDb(iMagArray[numPts], false);

                        // The point at noCorrectionFreq keeps its stored value. Every other point
                        // gets coarse plus fine in dB, converted back to linear; for example 0.50
                        // + 0.35 = 0.85 dB.
                        if (spanTarget != noCorrectionFreq)
                        {
                            iMagArray[numPts] = MiscUtils.dbToLinear(coarseCorrection + fineCorrection, false);
                        }

                        // If we just left the crossover region, we need to back up and set
                        // the earlier points to extrapolated values.

                        if (overlap == false && first_count == true && crossoverCount == numPts - 2)
                        {
                            // Back-fill, two points after the last overlap: each earlier point is
                            // extrapolated downward as a line from the two entries above it.
                            // Example: entries 5 and 6 at 1.02 and 1.03 give 1.01 at index 4 and
                            // 1.00 at index 3, continuing down to index 0.
                            for (index = numPts - 2; index >= 0; index--)
                            {
                                iMagArray[index] = iMagArray[index + 1] - (iMagArray[index + 2] - iMagArray[index + 1]);
                            }
                            first_count = false;
                        }

                        // If this is the last pt in the range, we need to extrapolate this value
                        if (done == true && overlap == true)
                        {
                            // At the top edge, an overlapping point is extrapolated from the
                            // previous two: 1.04 then 1.05 give 1.06.
                            iMagArray[numPts] = iMagArray[numPts - 1] - (iMagArray[numPts - 2] - iMagArray[numPts - 1]);
                        }

                        showStr = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}\t,{4,-7:f4}\t,{5,-7:f4}\t,{6,-7:f4}", numPts, spanTarget / 1e6, cwPower, coarseCorrection, fineCorrection, coarseCorrection + fineCorrection, crossoverCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);

                        // After the loop, numPts is the count of points written for this segment.
                        numPts += 1;
                        this.PauseService.Check(this);
                    }

                    showStr = string.Format("Segment Fine Correction Min: {0,-7:f4}", segFineAdjustMin);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                    showStr = string.Format("Segment Fine Correction Max: {0,-7:f4}", segFineAdjustMax);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);
                }

                // Instrument and sensor errors are checked after every segment, including skipped
                // ones; either kind of error ends the segment loop.
                passStatus = (MxgUtilities.checkInstErrors(mDut) == true) ? false : passStatus;
                passStatus = (checkPmErrors(mPowerSensor) == true) ? false : passStatus;

                //  If everything looks OK - do the regular flatness routine
                if (passStatus == true && cwFreqByDiv <= (maxFreq))
                {
                    // Write down measured data
                    normalizeToCenter(iMagArray, numPts);

                    // opposite convention to the IQ Arrays
                    phaseApproximation(calFrequency, iMagArray, numPts, iPhaseArray);
                    // The phase is shifted so the middle point of the segment is zero.
                    offsetToCenter(iPhaseArray, numPts);

                    double plotFreq = 0.0;
                    // Create DM Plots for IQ Flatness Magnitude
                    for (index = 0; index < numPts; index++)
                    {
                        // Points are plotted against their index, not their frequency.
                        plotFreq = index;
                        base.GraphingService.AddPointToCurve(newGraph, curve_mag[segCount], plotFreq, iMagArray[index]);
                        base.GraphingService.AddPointToCurve(phGraph, curve_phase[segCount], plotFreq, iPhaseArray[index]);
                    }

                    MxgUtilities.initList(qMagArray, numPts);
                    // GetRange copies the first numPts entries, so the written array has exactly
                    // the segment's length; the list prepared just above is replaced.
                    qMagArray = iMagArray.GetRange(0, numPts);
                    mDut.WriteCalArray(imagArray, qMagArray);

                    MxgUtilities.initList(qMagArray, numPts);
                    qMagArray = iPhaseArray.GetRange(0, numPts);
                    mDut.WriteCalArray(imagPhaseArray, qMagArray);
                }
                else if (passStatus != true)
                {
                    // cwFreq is reused here to hold the last carrier in MHz for the error message.
                    cwFreq = freqSet / 1e6;
                    showStr = "Error During Fine RF Flatness Alignment Procedure at CW Freq: " + cwFreq.ToString() + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, showStr);
                }               
                // One progress step per segment visited.
                IncrementProgress();
            }
            #endregion // Segment Looper

            // The reset and the waveform deletion happen whether or not the sweep passed.
            mDut.Reset();

            // Delete the Baseband I/Q Waveform
            cmdStr = "MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'";
            mDut.WriteDevice(cmdStr);
            passStatus = (MxgUtilities.checkInstErrors(mDut) == true) ? false : passStatus;

            if (passStatus == true)                   // Success - refresh this baby
            {
                showStr = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, showStr);
                // The refresh happens only on success.
                mDut.RefreshCals();

                showStr = "*** measRfFineFlatness() passStatus -> PASSED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, showStr);
            }
            else
            {
                showStr = "*** measRfFineFlatness() passStatus -> FAILED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, showStr);
            }

            return passStatus;
        }
        #endregion // MeasRfFineFlatnessPM

        #region Offset To Center
        /// <summary>
        /// Normalize the curve so that the center of the curve is zero.
        /// </summary>
        /// <param name="arrayPassed">Array of values.</param>
        /// <param name="numElements">Number of elements in the array.</param>
        protected virtual void offsetToCenter(List<double> arrayPassed, int numElements)
        {
            int index;
            double center;

            // The middle element is found by integer division: five entries use index 2, and four
            // entries also use index 2. Example: [1, 2, 3, 4, 5] becomes [−2, −1, 0, 1, 2]. A
            // numElements of zero still reads index 0.
            center = arrayPassed[numElements / 2];
            for (index = 0; index < numElements; index++)
            {
                arrayPassed[index] = arrayPassed[index] - center;
            }
        }
        #endregion // Offset To Center

        #region CheckPmErrors
        /// <summary>
        /// Check power sensor for errors.
        /// </summary>
        /// <param name="pm">The IPowerSensor to check.</param>
        /// <returns>True if there are errors.</returns>
        protected virtual bool checkPmErrors(IPowerSensor pm)
        {
            bool errorsFound = false;

            // Reads the sensor's error queue. Anything other than the exact string "+0,No error"
            // counts as an error.
            string errorString = pm.GetError();
            if (errorString != "+0,No error")
            {
                errorsFound = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Power Meter Errors Found:");
                // Drains and logs every queued entry. The loop ends only when that exact string
                // comes back, so the queue is left empty, and the result shows whether the first
                // read was an error.
                while (errorString != "+0,No error")
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, errorString);
                    errorString = pm.GetError();
                }
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "No Power Meter Errors Found.");
            }
            return errorsFound;
        }
        #endregion

        #region MeasBbFlatnessPM
        /// <summary>
        /// BB Flatness with power meter measurements and normalize everything to center freq of 2.19e9 Hz
        /// </summary>
        /// <param name="iqAlcModMinimizeOffsetIterationObj">Iteration object.</param>
        /// <param name="rfChainIndex">rf Chain Index.</param>
        /// <param name="midVernierPower">Mid vernier power array. In dBm</param>
        /// <param name="numRfChainElements">Number of rf chain elements.</param>
        /// <returns>Returns the status. True = pass, false=fail.</returns>
        protected virtual bool measBbFlatnessPM(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj, List<double> rfChainIndex, List<double> midVernierPower, int numRfChainElements)
        {

            #region Variable Dec/Init

            // Control Variables

            bool passStatus = true;
            bool abortStatus = false;

            //  Utility Variables
            string showStr, cmdStr;

            int numFreqBands = 3;

            // Every sensor reading in this step is taken at this carrier; the tone offsets are
            // applied in baseband.
            double toneIQFreq = 2.19e9;             //  Center Frequency that we performed our Sweep
            double toneFreq = 0.0;
            double spanTarget = 0.0;
            double toneSetFreq = 80e6;
            // Lowest tone offset played. Targets under 2 MHz are played at 2 MHz, while freqVector
            // still records the target.
            double minToneFreq = 2e6;
            // Replaced by the amplitude interpolated at the carrier.
            double alcLoopIntMidVernierPower = -20.0;

            //  Arrays for Frequency regions up to 9, freq step-size and coarse values
            List<double> freqInfo = new List<double>();
            List<double> coarseCalMasterImag = new List<double>();
            List<double> coarseCalMasterImagPhase = new List<double>();
            List<double> coarseCalMasterQuad = new List<double>();
            List<double> iLevel = new List<double>();
            List<double> qLevel = new List<double>();
            List<double> freqVector = new List<double>();

            // Work lists of 200 entries. The mirrored data later spans 2n − 1 entries for n sweep
            // points, so the lists must hold that many.
            MxgUtilities.initArray(freqInfo, numFreqBands);
            MxgUtilities.initArray(iLevel, 200);
            MxgUtilities.initArray(coarseCalMasterImag, 200);
            MxgUtilities.initArray(qLevel, 200);
            MxgUtilities.initArray(coarseCalMasterQuad, 200);
            MxgUtilities.initArray(coarseCalMasterImagPhase, 200);
            MxgUtilities.initArray(freqVector, 200);

            #endregion // Variable Dec/Init


            #region File/Power-Search
            //  Determine Array Elements from Arrays

            freqInfo = base.GetCalArrayForRead("BB: IQ FLATNESS INDEX");
            MiscUtils.convertFreqArrayToHz(freqInfo, numFreqBands);

            //-------------------------
            // Setup MXG CW mode
            //-------------------------
            mDut.Frequency_MHz = toneIQFreq / 1e6;          //  Hz -> MHz

            // Interpolate for Amplitude Value
            alcLoopIntMidVernierPower = MxgUtilities.interpolateArray(toneIQFreq, 
                                                                    rfChainIndex, midVernierPower, 
                                                                    numRfChainElements);

            // Carrier amplitude from the nominal mid vernier table.
            mDut.Amplitude_dBm = alcLoopIntMidVernierPower;

            mDut.AlcOpen = true;
            mDut.RFState = true;

            // Power Search before we start
            mDut.PowerSearchMode(true);
            mDut.PowerSearchMode(false);
            mDut.OperationComplete();

            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");             // turn OFF RF flatness
            mDut.WriteDevice("DIAG:FMWR:TEST 118,2,0");                 // Drops ALC-DAC and Vernier to 2 dB

            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE ON");              // turn ON RF flatness
            cmdStr = string.Format("RAD:ARB:GPL:TONE I, " + minToneFreq.ToString());
            mDut.WriteDevice(cmdStr);

            mDut.OperationComplete();

            // A failed search does not stop the sweep; the cal arrays are written only if
            // passStatus stays true.
            passStatus = (powerSearch(iqAlcModMinimizeOffsetIterationObj) == true) ? passStatus : false;

            mDut.OperationComplete();
            MiscUtils.sleep(50);

            // -----------------------------------------------
            // - Create 350 point I & Q flatness DM plots
            // -----------------------------------------------
            IXYGraphProperties newGraph = base.GraphingService.GetGraphProperties();        
            IXYGraphProperties phGraph = base.GraphingService.GetGraphProperties();          

            IXYCurveProperties[] curve_mag = new IXYCurveProperties[2];
            IXYCurveProperties[] curve_phase = new IXYCurveProperties[2];

            // Create DM plots for IQ magnitude
            CreateIQMagnitudeFlatnessGraph(newGraph, curve_mag,
                                            "BB IQ MAGNITUDE FLATNESS vs Index", "BB IQ MAGNITUDE FLATNESS vs Index");

            // Create DM plots for IQ phase
            CreateIQPhaseFlatnessGraph(phGraph, curve_phase,
                                            "BB IQ PHASE FLATNESS vs Index", "BB IQ PHASE FLATNESS vs Index");

            #endregion // File/Power-Search

            #region Main Loop

            // Loop through for the 350 points (0 to +350MHz)
            showStr = "\n\nBaseband IQ Flatness Correction -> Begin\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

            showStr = "Index\tFreq (MHz)\tiMagnitude\tiPhase (rad)\tqMagnitude\tqPhase (rad)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

            // numIter is both the point count and the write index.
            int numIter = 0;

            // Sweeps tone offsets from 0 up to the stop frequency in step increments. Example: a
            // 10 MHz stop with a 2 MHz step gives 0, 2, 4, 6, 8 and 10 MHz, six points.
            for (spanTarget = 0.0; spanTarget <= freqInfo[1] && abortStatus == false; spanTarget += freqInfo[2])
            {
                // if frequency is below 2 MHz, set to 2 MHz to avoid a
                // power meter measurement problem.
                // This causes a little glitch between CK354 and 354.5, but
                // this shouldn't cause any problem because it is still
                // sufficient for software to interpolate during AutoCal
                if (spanTarget < minToneFreq)
                {
                    toneSetFreq = minToneFreq;
                }
                else
                {
                    toneSetFreq = spanTarget;
                }

                // Absolute frequency of the target; zero offset gives 2.19 GHz.
                freqVector[numIter] = spanTarget + toneIQFreq;
                cmdStr = "RAD:ARB:GPL:TONE I, " + toneSetFreq.ToString();
                mDut.WriteDevice(cmdStr);

                mDut.OperationComplete();
                MiscUtils.sleep(50);

                iLevel[numIter] = measPowerPmDbm(toneIQFreq);               // directed settlement & measurement, MW region measurement

                // Measurement is for 90-degree offset (imaginary)

                // Granular Flatness correction and Segment Measurements
                cmdStr = "RAD:ARB:GPL:TONE Q, " + toneSetFreq.ToString();
                mDut.WriteDevice(cmdStr);

                mDut.OperationComplete();
                MiscUtils.sleep(50);

                // Q level at the same tone offset.
                qLevel[numIter] = measPowerPmDbm(toneIQFreq);

                toneFreq = freqVector[numIter] / 1e6;

                // update progress
                showStr = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}", numIter, toneFreq, iLevel[numIter], coarseCalMasterImag[numIter], qLevel[numIter], coarseCalMasterQuad[numIter]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);
                numIter += 1;
            }
            // The error queue is cleared after the sweep, before this method's first
            // checkInstErrors call.
            mDut.OperationComplete();
            this.PauseService.Check(this);
            mDut.ClearErrorQueue();

            #endregion // Main Loop

            #region Phase Math/Check Errors

            // Phase Approximationi figure out if we have measurements from 0 and bw. Do both halfs being separate
            // because there is going be a discontinuity in the middle.

            int actualIndex = numIter;
            // Mirrored length. The carrier point is shared by both halves, so six sweep points
            // give eleven.
            int additionalData = 2 * numIter - 1;

            // Both level lists are converted in place by convertDBmToVrms before the ratios below
            // are taken.
            convertDBmToVrms(iLevel, actualIndex);
            convertDBmToVrms(qLevel, actualIndex);

            // Normalize to value closest to zero and arrange in the correct order
            for (int index = actualIndex - 1; index >= 0; index--)
            {
                // Each level becomes the zero-offset level divided by its own. The loop runs
                // downward so index 0 is overwritten last; running upward would set it to 1 first,
                // and every later ratio would use 1. Example: [0.224, 0.220, 0.230] becomes [1.0,
                // 1.018, 0.974]. A zero level gives an infinite or NaN ratio.
                iLevel[index] = iLevel[0] / iLevel[index];
                qLevel[index] = qLevel[0] / qLevel[index];
            }

            // Global magnitude slope correction
            shiftAndSymmetricMirror(iLevel, actualIndex);
            shiftAndSymmetricMirror(qLevel, actualIndex);
            shiftAndSymmetricMirror(freqVector, actualIndex);

            // Tack on frequency vector
            for (int index = 0; index < actualIndex; index++)
            {
                // The first n frequencies are rewritten as the carrier minus whole steps, rising
                // to the carrier at index n − 1. Example: n = 3 with a 2 MHz step gives 2.186,
                // 2.188 and 2.19 GHz.
                freqVector[actualIndex - index - 1] = toneIQFreq - index * freqInfo[2];
            }

            // Phase is derived over all 2n − 1 entries, then offset so that entry (2n − 1) / 2 = n
            // − 1, the carrier point, is zero.
            phaseApproximation(freqVector, iLevel, additionalData, coarseCalMasterImag);
            phaseApproximation(freqVector, qLevel, additionalData, coarseCalMasterQuad);       
            offsetToCenter(coarseCalMasterImag, additionalData);
            offsetToCenter(coarseCalMasterQuad, additionalData);                          

            showStr = "\nBaseband Magnitude and Phase Corrections --> Coarse\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

            showStr = "Index\tFreq (MHz)\tiMagnitude\tiPhase (rad)\tqMagnitude\tqPhase (rad)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

            for (int index = 0; index < actualIndex; index++)
            {
                // Moves entries n − 1 to 2n − 2 (the carrier and above) down to 0 to n − 1 and
                // zeroes the source. Example for n = 3: entry 2 moves to 0, 3 to 1 and 4 to 2;
                // slot 2 is zeroed and then refilled from 4.
                iLevel[index] = iLevel[actualIndex + index - 1];
                iLevel[actualIndex + index - 1] = 0.0;

                coarseCalMasterImag[index] = coarseCalMasterImag[actualIndex + index - 1];
                coarseCalMasterImag[actualIndex + index - 1] = 0.0;

                qLevel[index] = qLevel[actualIndex + index - 1];
                qLevel[actualIndex + index - 1] = 0.0;

                coarseCalMasterQuad[index] = coarseCalMasterQuad[actualIndex + index - 1];
                coarseCalMasterQuad[actualIndex + index - 1] = 0.0;

                toneFreq = freqVector[index] / 1e6;
                showStr = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}", index, toneFreq, iLevel[index], coarseCalMasterImag[index], qLevel[index], coarseCalMasterQuad[index]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

                // Add to tools
                base.GraphingService.AddPointToCurve(newGraph, curve_mag[0], index, iLevel[index]);
                base.GraphingService.AddPointToCurve(newGraph, curve_mag[1], index, qLevel[index]);

                base.GraphingService.AddPointToCurve(phGraph, curve_phase[0], index, coarseCalMasterImag[index]);
                base.GraphingService.AddPointToCurve(phGraph, curve_phase[1], index, coarseCalMasterQuad[index]);
            }

            this.PauseService.Check(this);

            // determine if there are any MXG errors
            passStatus = (MxgUtilities.checkInstErrors(mDut)== true) ? false : passStatus;

            // Write down cal arrays
            if (passStatus == true && abortStatus == false)
            {
                // Each array written is a GetRange copy of the first n entries, so its length is
                // the sweep point count; the list prepared before each copy is replaced.
                MxgUtilities.initList(coarseCalMasterImagPhase, actualIndex);
                coarseCalMasterImagPhase = iLevel.GetRange(0,actualIndex);
                // The magnitude arrays hold the linear ratios, and the phase arrays hold the
                // derived phase in radians.
                mDut.WriteCalArray("BB: I FLATNESS MAGNITUDE", coarseCalMasterImagPhase); 

                MxgUtilities.initList(coarseCalMasterImagPhase, actualIndex);
                coarseCalMasterImagPhase = coarseCalMasterImag.GetRange(0,actualIndex);
                mDut.WriteCalArray("BB: I FLATNESS PHASE", coarseCalMasterImagPhase);

                MxgUtilities.initList(coarseCalMasterImagPhase, actualIndex);
                coarseCalMasterImagPhase = qLevel.GetRange(0, actualIndex);
                mDut.WriteCalArray("BB: Q FLATNESS MAGNITUDE", coarseCalMasterImagPhase);

                MxgUtilities.initList(coarseCalMasterImagPhase, actualIndex);
                coarseCalMasterImagPhase = coarseCalMasterQuad.GetRange(0, actualIndex);
                mDut.WriteCalArray("BB: Q FLATNESS PHASE", coarseCalMasterImagPhase);

                mDut.OperationComplete();
            }

            // Checked again after the writes, so an error raised while writing also fails the
            // step.
            passStatus = (MxgUtilities.checkInstErrors(mDut) == true) ? false : passStatus; 
            if (passStatus == true)
            {
                // Indicate Success
                showStr = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, showStr);
                mDut.RefreshCals();

                showStr = "\n*** measBbFlatness Coarse passStatus: Passed ***\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, showStr);
            }
            else
            {
                showStr = "\n*** measBbFlatness Coarse passStatus: Failed ***\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, showStr);
            }
            #endregion // Phase Math/Check Errors

            #region Cleanup
            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");             // turn OFF RF flatness
            mDut.WriteDevice("DIAG:FMWR:TEST 118,3,0");                 // Return ALC-DAC and MID_VERNIER to nominal values

            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE ON");              // turn ON RF flatness
            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");             // turn OFF RF flatness

            // The ARB is switched off before its waveform is deleted, and the instrument is then
            // reset.
            mDut.WriteDevice("RAD:ARB:STATE OFF");
            mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");    // clean up the junk
            mDut.Reset();

            IncrementProgress();

            #endregion // Cleanup

            return passStatus;
        }

        #endregion

        #region LinHilbert
        /// <summary>
        /// Discrete Hilbert transform of the input values.
        /// </summary>
        /// <param name="x">Input values.</param>
        /// <param name="numElements">Number of elements.</param>
        /// <param name="y">Transformed values.</param>
        protected override void linHilbert(double[] x, int numElements, double[] y)
        {
            // y is cleared first because the loop only accumulates into it.
            MxgUtilities.initArray(y, numElements);

            // A one-based double loop over all pairs, so the work grows as n². Only odd index
            // differences contribute: y[k] −= 2·x[i] / (π·(k − i)). C#'s % keeps the sign, so a
            // difference of −1 also counts as odd. Example: x = [1, 0, 0] gives y = [0, −0.6366,
            // 0].
            for (int index = 1; index <= numElements; index++)
            {
                for (int i = 1; i <= numElements; i++)
                {
                    if (((index - i) % 2) != 0)
                    {
                        y[index - 1] = y[index - 1] - x[i - 1] * 2.0 / (Math.PI * (index - i));
                    }
                }
            }

            return;
        }
        #endregion

        #region PWLAPhaseApproximation
        /// <summary>
        /// Phase approximation for intermediate storage of data
        /// </summary>
        /// <param name="freqIndex">Frequency Index.</param>
        /// <param name="magnitudeFlatness">Magnitude defining the flatness.</param>
        /// <param name="numElements">Number of elements.</param>
        /// <param name="phaseFlatness">Resultant phase that will make the curves flat.</param>
        protected virtual void pwlaPhaseApproximation(double[] freqIndex, double[] magnitudeFlatness, int numElements, double[] phaseFlatness)
        {
            double maxMagAbruptness = 0.0;
            double numFreq = 0.0;
            double temp1 = 0;

            int numElem = 0;

            double[] phaseMemory = new double[numElements];
            double[] magAbruptness = new double[numElements];
            double[] magSecondDiff = new double[numElements];

            MxgUtilities.initArray(phaseMemory, numElements);
            MxgUtilities.initArray(magAbruptness, numElements);
            MxgUtilities.initArray(magSecondDiff, numElements);
            MxgUtilities.initArray(phaseFlatness, numElements);

            // The last slope has no right neighbour and is fixed at zero.
            magAbruptness[numElements - 1] = 0.0;

            // Calculate the  magnitude case A: abruptness at each point
            for (int index = 0; index < numElements - 1; index++)
            {
                // If freqIndex[index + 1] differs from freqIndex[index], take the ratio of the changes.
                // Otherwise the abruptness is 0.0 as the denominator is 0.0.
                if (freqIndex[index + 1] != freqIndex[index])
                {
                    // Slope between neighbours. Repeated frequencies, such as negative ones that
                    // phaseApproximation clips to zero, get a slope of zero instead of dividing by
                    // zero.
                    magAbruptness[index] = (magnitudeFlatness[index + 1] - magnitudeFlatness[index]) / (freqIndex[index + 1] - freqIndex[index]);
                }
                else
                {
                    magAbruptness[index] = 0.0;
                }

                // Keep track of the max magnitude abruptness
                if (Math.Abs(magAbruptness[index]) > maxMagAbruptness)
                {
                    maxMagAbruptness = magAbruptness[index];
                }
            }

            // Calculate the second difference of magnitude flatness, used to remove wrap-around ringing.
            magSecondDiff[0] = magAbruptness[0];
            // Change of slope at each point, so a kink in the magnitude gives a nonzero entry.
            // Example: slopes [0.1, 0.3, 0.3] give [0.1, −0.2, 0.0].
            for (int index = 1; index < numElements; index++)
            {
                magSecondDiff[index] = magAbruptness[index - 1] - magAbruptness[index];
            }

            // If the first element is 0.0, then set phaseFlatness[0] to 0.0 as well
            if (freqIndex[0] == 0.0)
            {
                // A zero first frequency is skipped, and its phase is held at zero.
                numElem = 1;
                phaseMemory[0] = 0.0;
                phaseFlatness[0] = 0.0;
            }

            // Phase approximation
            for (int index = numElem; index < numElements; index++)
            {
                // Sums over every kink: phase[k] = (1/π) Σ d[i]·f[i]·K(f[k]/f[i]), with K(r) =
                // (r+1)ln|r+1| + (r−1)ln|r−1| − 2r·ln|r|. Negative frequencies are skipped.
                // Example: K(2) = 3·ln3 − 4·ln2 ≈ 0.5232.
                for (int i = numElem; i < numElements; i++)
                {
                    if (freqIndex[i] >= 0)
                    {
                        // If the current element at i is 0.0, don't calculate anything
                        if (freqIndex[i] != 0.0)
                        {
                            numFreq = freqIndex[index] / freqIndex[i];
                        }
                        else
                        {
                            temp1 = 0.0;
                        }

                        // r = 0 gives zero. r = 1 drops the (r − 1) term, whose log would be of
                        // zero, giving K(1) = 2·ln2 ≈ 1.3863. When f[i] is zero, numFreq keeps an
                        // earlier value, but the term is still zero because it is multiplied by
                        // f[i].
                        if (numFreq == 0.0) // If numFreq is still initialized to 0.0
                        {
                            temp1 = 0.0;
                        }
                        else if (numFreq == 1.0)
                        {
                            temp1 = ((numFreq + 1) * Math.Log(Math.Abs(numFreq + 1)));
                        }
                        else
                        {
                            temp1 = ((numFreq + 1) * Math.Log(Math.Abs(numFreq + 1))) + ((numFreq - 1) * Math.Log(Math.Abs(numFreq - 1))) - 2 * numFreq * Math.Log(Math.Abs(numFreq));
                        }
                        phaseMemory[index] = phaseMemory[index] + magSecondDiff[i] * freqIndex[i] * temp1;
                    }
                }
                phaseFlatness[index] = phaseMemory[index] / Math.PI;
            }
        }
        #endregion

        #region phaseApproximation3
        /// <summary>
        /// Phase Approximation3 - Uses the taylor version of the log argument of the multiplier.
        /// </summary>
        /// <param name="freqIndex">Frequency Index.</param>
        /// <param name="magnitudeFlatness">Flatness array.</param>
        /// <param name="numElements">Number of elements.</param>
        /// <param name="phaseFlatness">Phase flatness array.</param>
        protected virtual void phaseApproximation(List<double> freqIndex, List<double> magnitudeFlatness, int numElements, List<double> phaseFlatness)
        {
            // Local control vars

            bool autoScale = true;
            // These flags are fixed here, so the method takes the polynomial extrapolation, PWLA
            // phase and linear detrend paths.
            bool firstTime = true;
            bool doLinHilbert = false;
            bool doPolyFit = true;
            string showStr = "";

            // algorithm control values
            int numAddPts = 0;
            // With clipElement at 1, the extended arrays are 3n long and the midpoint-insertion
            // blocks do not run.
            int clipElement = 1;
            int polyFitOrder = 2;
            int numSlopeDataPts = 5;
            int polyFitBegin = 0;

            double extrapRatio = 1.2;
            double numPolyExtrapPts = 0.0;
            double maxMag = 0.0;
            double offsetVal = 0.0;
            double freqSpan = 0.0;

            // Local variables
            double[] coefPoly = new double[polyFitOrder + 1];
            // The extended arrays hold three thirds: extrapolation below the data, the data
            // itself, and extrapolation above.
            double[] freqExt = new double[clipElement * 3 * numElements];
            double[] magExt = new double[clipElement * 3 * numElements];

            // Local arrays
            double[] xArray = new double[numElements];
            double[] yArray = new double[numElements];
            double[] freqPoz = new double[numElements];
            double[] phaseExt = new double[clipElement * 3 * numElements];
            double[] phaseElem = new double[numElements];

            showStr = "\n******* Phase Flatness *******";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

            // initialize vars
            MxgUtilities.initArray(freqExt, clipElement * 3 * numElements);
            MxgUtilities.initArray(phaseExt, clipElement * 3 * numElements);
            MxgUtilities.initArray(magExt, clipElement * 3 * numElements);
            MxgUtilities.initArray(coefPoly, 2);

            // Throw everything in here
            for (int index = 0; index < numElements; index++)
            {
                // The data goes into the middle third, indices n to 2n − 1.
                magExt[numElements + index] = magnitudeFlatness[index];

                // if first time and firstTime is not active, then go.
                if (firstTime == true)
                {
                    freqExt[numElements + index] = freqIndex[index];  // creates 0 as frequency if firstTime is false.
                }
            }

            numAddPts = 3 * numElements;
            // Number of extension points taken from the quadratic; the cast truncates, so 11 / 1.2
            // = 9.17 gives 9. The remaining points use the tapering ratio.
            numPolyExtrapPts = (int)(numElements / extrapRatio);

            // Take care of extra region - BEGINNING OF ARRAY TO END OF ARRAY
            if (autoScale == true)
            {
                if (firstTime == false)
                {
                    for (int index = 0; index < numAddPts; index++)
                    {
                        freqExt[index] = index;
                    }
                }

                // Fits a quadratic to the last five data points. numElements must be at least
                // five, because xArray and yArray are only n long.
                for (int index = 0; index < numSlopeDataPts; index++)
                {
                    xArray[index] = freqExt[2 * numElements - numSlopeDataPts + index];
                    yArray[index] = magExt[2 * numElements - numSlopeDataPts + index];
                }

                // perform algorithm
                MiscUtils.polynomialCurvefit(xArray, yArray, numSlopeDataPts, polyFitOrder, out coefPoly);
                // Ratio of the fitted curve at the last data point to the second-last; the
                // quadratic points below overwrite it with their own latest step ratio.
                extrapRatio = MiscUtils.evaluatePolynomial(coefPoly, freqExt[2 * numElements - 1], polyFitOrder) / 
                              MiscUtils.evaluatePolynomial(coefPoly, freqExt[2 * numElements - 2], polyFitOrder);
            }
            else
            {
                extrapRatio = magnitudeFlatness[numElements - 1] / magnitudeFlatness[numElements - 2];
            }

            // Get step-size from freq difference
            freqSpan = freqIndex[1] - freqIndex[0];

            // Extends above the data. Frequencies continue at the spacing of the first two inputs.
            // The first p magnitudes follow the quadratic, then each step multiplies by 1 + (ratio
            // − 1)/(k − p + 1). Example with ratio 1.02 and p = 9: the steps are ×1.02, ×1.01 and
            // ×1.0067, so growth tapers toward flat.
            for (int index = 0; index < numElements; index++)
            {
                if (firstTime == true)
                {
                    // For index 0, the previous slot holds the last data frequency.
                    freqExt[2 * numElements + index] = freqExt[2 * numElements + index - 1] + freqSpan;
                }

                if (index < numPolyExtrapPts)
                {
                    magExt[2 * numElements + index] = MiscUtils.evaluatePolynomial(coefPoly, freqExt[2 * numElements + index], polyFitOrder);
                    extrapRatio = magExt[2 * numElements + index] / magExt[2 * numElements + index - 1];
                }
                else
                {
                    magExt[2 * numElements + index] = magExt[2 * numElements + index - 1] * (1 + ((extrapRatio - 1) / (index - numPolyExtrapPts + 1)));
                }
            }

            // Take care of extra region - BEGINNING AND END and find ratios of the coefficients
            if (autoScale == true)
            {
                // The same fit on the first five data points, for the extension below.
                for (int index = 0; index < numSlopeDataPts; index++)
                {
                    xArray[index] = freqExt[numElements + index];
                    yArray[index] = magExt[numElements + index];
                }
                MiscUtils.polynomialCurvefit(xArray, yArray, numSlopeDataPts, polyFitOrder, out coefPoly);
                
                extrapRatio = MiscUtils.evaluatePolynomial(coefPoly, freqExt[numElements], polyFitOrder) / 
                              MiscUtils.evaluatePolynomial(coefPoly, freqExt[numElements + 1], polyFitOrder);
            }
            else
            {
                extrapRatio = magnitudeFlatness[0] / magnitudeFlatness[1];
            }


            // Create to the ratio
            for (int index = 0; index < numElements; index++)
            {
                if (firstTime == true)
                {
                    // Frequencies walk down one spacing at a time and may go negative; those are
                    // clipped to zero below.
                    freqExt[numElements - index - 1] = freqExt[numElements - index] - freqSpan;
                }

                if (index < numPolyExtrapPts)
                {
                    magExt[numElements - index - 1] = MiscUtils.evaluatePolynomial(coefPoly, freqExt[numElements - index - 1], polyFitOrder);
                    extrapRatio = magExt[numElements - index - 1] / magExt[numElements - index];
                }
                else
                {
                    magExt[numElements - index - 1] = magExt[numElements - index] * (1 + ((extrapRatio - 1) / (index - numPolyExtrapPts + 1)));
                }
            }

            // Magnitudes are kept within 0.0001 to 10000 so the log below stays finite. A
            // quadratic value of −0.3 becomes 0.0001, whose log is about −9.21.
            for (int index = 0; index < numAddPts; index++)
            {
                // check for zero and set equal to some min
                if (magExt[index] < 0.0001)
                {
                    magExt[index] = 0.0001;
                }

                // check for ridiculous levels
                if (magExt[index] > 10000.0)
                {
                    magExt[index] = 10000.0;
                }

                // avoid negative frequencies
                if (freqExt[index] < 0.0)
                {
                    freqExt[index] = 0.0;
                }
            }

            // With clipElement at 2, points are spread to even slots and each odd slot is filled
            // with the midpoint of its neighbours; the arrays are sized clipElement × 3n for that.
            if (clipElement == 2)
            {
                for (int index = numAddPts - 1; index >= 0; index--)
                {
                    freqExt[clipElement * index] = freqExt[index];
                    magExt[clipElement * index] = magExt[index];

                    // Add additional element in between the data points
                    if (index > 0)
                    {
                        freqExt[clipElement * index - 1] = freqExt[index] + (freqExt[index - 1] - freqExt[index]) / clipElement;
                        magExt[clipElement * index - 1] = magExt[index] + (magExt[index - 1] - magExt[index]) / clipElement;
                    }
                }
            }

            // Normalize to max magnitude abruptness
            maxMag = MiscUtils.maxValue(magExt);
            // Dividing by the maximum makes the largest magnitude 1, so every log below is zero or
            // negative.
            for (int index = 0; index < numAddPts; index++)
            {
                // Normalize the Magnitude
                magExt[index] = magExt[index] / maxMag;
            }

            /* Normalize with respect to mag */
            for (int index = 0; index < numAddPts; index++)
            {
                magExt[index] = Math.Log(magExt[index]);
                // Frequency becomes angular, 2π·f; the ratios used in the PWLA kernel are
                // unchanged by this scale.
                freqExt[index] = 2 * Math.PI * freqExt[index];
            }

            // Call the hilbert transform when it supports freqExt granularity
            if (doLinHilbert == true)
            {
                // The Hilbert path uses only the sample order, not the frequency values.
                linHilbert(magExt, numAddPts, phaseExt);
            }
            else
            {
                // frequency locations, magnitude
                // at the those locations, magneg
                // pointer to the variable holding
                // data length
                pwlaPhaseApproximation(freqExt, magExt, numAddPts, phaseExt);
            }

            // Undoes the spreading when clipElement is 2.
            if (clipElement == 2)
            {
                for (int index = 0; index < numAddPts; index++)
                {
                    freqExt[index] = freqExt[clipElement * index];
                    freqExt[clipElement * index] = 0.0;
                    magExt[index] = magExt[clipElement * index];
                    magExt[clipElement * index] = 0.0;
                    phaseExt[index] = phaseExt[clipElement * index];
                    phaseExt[clipElement * index] = 0.0;

                    if (index > 1)
                    {
                        freqExt[clipElement * index - 1] = 0.0;
                        magExt[clipElement * index - 1] = 0.0;
                        phaseExt[clipElement * index - 1] = 0.0;
                    }
                }
            }

            // The middle third is moved to the front; offsetVal is zero, so the frequencies are
            // copied unchanged.
            for (int index = 0; index < numElements; index++)
            {
                phaseExt[index] = phaseExt[numElements + index];
                freqExt[index] = freqExt[numElements + index] - offsetVal;
            }

            // Clears entries n to 3n − 1, leaving only the data region.
            for (int index = 0; index < 2 * numElements; index++)
            {
                phaseExt[numElements + index] = 0.0;
                freqExt[numElements + index] = 0.0;
            }

            if (doPolyFit == true)
            {
                // With polyFitBegin at zero, every point enters a first-order fit of phase against
                // angular frequency.
                for (int index = polyFitBegin; index < numElements - polyFitBegin; index++)
                {
                    freqPoz[index - polyFitBegin] = freqExt[index];
                    phaseElem[index - polyFitBegin] = phaseExt[index];
                }

                // The order drops to one, the same order used when the fit is evaluated below.
                polyFitOrder = 1;
                numSlopeDataPts = numElements - 2 * polyFitBegin;

                MiscUtils.polynomialCurvefit(freqPoz, phaseElem, numSlopeDataPts, polyFitOrder, out coefPoly);
            }

            showStr = string.Format("\nPhase Approximation3 final values");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, showStr);

            showStr = string.Format("Index\tMagnitude\tPhase (rad)\tMagnitude (dB)\tPhase (deg)");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);

            for (int index = 0; index < numElements; index++)
            {
                if (doPolyFit == true)
                {
                    // Subtracting the fitted line leaves only the part of the phase that departs
                    // from a straight line in frequency.
                    phaseFlatness[index] = phaseExt[index] - MiscUtils.evaluatePolynomial(coefPoly, freqExt[index], 1);
                }
                // Without the polynomial fit, the phase vector is taken as is.
                else 
                {
                    phaseFlatness[index] = phaseExt[index];
                }

                // Log row in dB and degrees: a magnitude of 1.0116 shows as 0.100 dB, and 0.0175
                // rad shows as 1.00 degrees.
                showStr = string.Format("{0:d}\t, {1,-6:f4}\t, {2,-6:f4}\t, {3,-6:f4}\t, {4,-6:f4}", index, magnitudeFlatness[index], phaseFlatness[index], 20 * Math.Log10(magnitudeFlatness[index]), 180 * phaseFlatness[index] / Math.PI);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, showStr);
            }
        }
        #endregion

        #region Graphing BB IQ Cals
        /// <summary>
        /// Create the IQ Magnitude, Phase and their final curve. This is for the graph
        /// that shows the user the final Magnitude correction graphed from arrays. 
        /// </summary>
        /// <param name="graph">Graph where everything it to be plotted to.</param>
        /// <param name="curves">Curve code.</param>
        /// <param name="Title">Title of the plotted graph.</param>
        /// <param name="Name">Name of the graph that shows up.</param>
        protected override void CreateIQMagnitudeFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Title, string Name)
        {
            // Ten colours are defined; only the first two are used here.
            System.Drawing.Color[] col = new System.Drawing.Color[]{
                	Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray,
                    Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta
                };

            // The caller's array needs at least two slots; both curves are created here and
            // plotted at the end.
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = col[0];
            curves[0].SymbolType = SymbolType.None;
            curves[0].Label = "BB: I MAGNITUDE FLATNESS";

            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = col[1];
            curves[1].SymbolType = SymbolType.None;
            curves[1].Label = "BB: Q MAGNITUDE FLATNESS";
            
            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Magnitude";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0.0;
            // The X axis is fixed at 0 to 350 index units, and the Y axis is autoscaled.
            graph.XAxisMax = 350.0;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            // Auto colour and auto symbol modes are off, so the colours and symbol types set on
            // each curve are kept.
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            base.GraphingService.PlotCurveOnGraph(graph, curves[0]);
            base.GraphingService.PlotCurveOnGraph(graph, curves[1]);
        }

        /// <summary>
        /// Create the IQ Magnitude, Phase and their final curve. This is for the graph
        /// that shows the user the final Phase correction graphed from arrays. 
        /// </summary>
        /// <param name="graph">Graph where everything it to be plotted to.</param>
        /// <param name="curves">Curve code.</param>
        /// <param name="Name">Name of the graph that shows up.</param>
        /// <param name="Title">Title of the plotted graph.</param>
        protected override void CreateIQPhaseFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Name, string Title)
        {
            System.Drawing.Color[] col = new System.Drawing.Color[]{
                	Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray,
                    Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta
                };

            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = col[0];
            curves[0].SymbolType = SymbolType.None;
            curves[0].Label = "BB: I PHASE FLATNESS";

            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = col[1];
            curves[1].SymbolType = SymbolType.None;
            curves[1].Label = "BB: Q PHASE FLATNESS";

            // The parameters here are Name then Title, the reverse of the magnitude helper. The
            // caller passes the same text for both, so the graph's name and title match.
            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Phase (rad)";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0.0;
            graph.XAxisMax = 350.0;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            base.GraphingService.PlotCurveOnGraph(graph, curves[0]);
            base.GraphingService.PlotCurveOnGraph(graph, curves[1]);
        }
        #endregion // Graph Cals
    }
}
