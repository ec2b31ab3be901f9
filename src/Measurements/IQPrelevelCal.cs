namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System.ComponentModel;
    using System.Collections.Generic;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Gondor.Base;
    using Agilent.TMFramework.ComponentModel;

    /// <summary>
    /// The IQPrelevelCal class is used during the calibration of the MXG Signal Generator.
    /// </summary>
    [CalTestAlgorithm(ID: 201, Name: "I/Q Prelevel Calibration", Operation: OperationTypeEnum.Manual)]
    [DesignerCategory("Code")]
    public class IQPrelevelCal : MxgAdjustmentBase
    {
        /// <summary>
        /// Maximum setting of the prelevel dac.
        /// </summary>
        private const int MAX_SETTING = 32768;
        
        /// <summary>
        /// The maximum number of calibration elements in the pre-level cal array.
        /// </summary>
        private const int MAX_NUM_CAL_ELEMENTS = 700;

        /// <summary>
        /// Speedup Frequency of calibrator.
        /// </summary>
        private double mSpeedupFreqMHz;

        /// <summary>
        /// OP Amp Hardware Band
        /// </summary>
        private double mOpampBand;

        /// <summary>
        /// Prelevel Dac or Prelevel Reference Calibration Array.
        /// </summary>
        private List<double> mCalArrayPrelevelDac = new List<double>(MAX_NUM_CAL_ELEMENTS);

        /// <summary>
        /// Speedup Frequency calibration array
        /// </summary>
        List<double> minSpeedupFreq;

        /// <summary>
        /// Declare an abus measurement object for the Spitfire Amp Det measurement
        /// </summary>
        private AbusMeas spitFireDetAbusMeasObj;
        
        /// <summary>
        /// Declare an abus measurement object for the External Amp Det measurement
        /// </summary>
        private AbusMeas ExternalDetAbusMeasObj;
        
        /// <summary>
        /// Declare an abus measurement object for the ground measurement
        /// </summary>
        private AbusMeas mAbusGndMeasObj;
        
        /// <summary>
        /// Declare a dac setting object for the seed setting
        /// </summary>
        private DacSetting prelevelDacSettingObj;
        
        /// <summary>
        /// Spitfire Det Minimize Offset Iteration object.
        /// </summary>
        private MinimizeOffsetIteration spitFireDetMinimizeOffsetIterationObj;

        /// <summary>
        /// External Det Minimize Offset Iteration object.
        /// </summary>
        private MinimizeOffsetIteration ExternalDetMinimizeOffsetIterationObj;

        /// <summary>
        /// Initial spitfire device abus measurment with IQ Off.
        /// </summary>
        private double meas = 0.0;

        /// <summary>
        /// Frequency Array
        /// </summary>
        List<double> mCalArrayFreqIndex = new List<double>(MAX_NUM_CAL_ELEMENTS);

        /// <summary>
        /// Spitfire detector abus measurements.
        /// </summary>
        List<double> bbSpitfireDetAbus = new List<double>(MAX_NUM_CAL_ELEMENTS);

        /// <summary>
        /// External (LO) detector abus measurements.
        /// </summary>
        List<double> bbExtDetAbus = new List<double>(MAX_NUM_CAL_ELEMENTS);

        /// <summary>
        /// Variable for RunName.
        /// </summary>
        private string mRunName = "";

        /// <summary>
        /// Initializes a new instance of the IQPrelevelCal class when given an IContainer object.
        /// This is the parameterized constructor.
        /// </summary>
        /// <param name="container">An IContainer object.</param>
        public IQPrelevelCal(IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Initializes a new instance of the IQPrelevelCal class.
        /// This is the default constructor.
        /// </summary>
        public IQPrelevelCal()
        {
        }

        /// <summary>
        /// Gets or sets the run name.
        /// </summary>
        [Category("File Name")]
        [Description("CalIqPrelevel")]
        [Browsable(true)]
        public string RunName
        {
            get
            {
                return this.mRunName;
            }

            set
            {
                this.mRunName = value;
            }
        }

        /// <summary>
        /// This UserSetup routine prepares the instrument for Calibration.
        /// </summary>
        protected override void UserSetup()
        {
            // The base setup runs first, then CalibrationBegin, which UserCleanup pairs with
            // CalibrationEnd.
            base.UserSetup();
         
            CalibrationBegin();

            // Preset the instrument.
            if (rebootFlag)
                this.mDut.PowerOnPreset();
            else
                this.mDut.Reset();

            // The preset must finish before the fixed 2 s wait and the error check, so that errors
            // from the preset are checked before the queue is cleared.
            this.mDut.OperationComplete();
            MiscUtils.sleep(2000);
            MxgUtilities.checkInstErrors(this.mDut);
 
            // Clear the instrument errors. 
            this.mDut.ClearErrorQueue();

            // Set the instrument in known state for calibration.
            this.mDut.DigModState = false;
               
            this.mDut.RFState = false;

            // Read the ALC speedup minimum frequency of the instrument.
            this.minSpeedupFreq = this.mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
            // Dividing by 1000 gives MHz, so element 0 is read as kHz; for example, 500000 becomes
            // 500 MHz. An empty array throws here.
            mSpeedupFreqMHz= minSpeedupFreq[0] / 1000;
	        
            // This list replaces the one built by the field initializer. The loop writes it by
            // index c, so it needs at least as many elements as "BB: RF FREQ INDEX".
            this.mCalArrayPrelevelDac = this.GetCalArrayForReadWrite("BB: IQ PRELEVEL REF");
        }

        /// <summary>
        /// This UserRun routine performs the IQPrelevelcal (Calibration).
        /// </summary>
        /// <param name="vars">An object array.</param>
        /// <returns>A PrimaryOutcome object containing the results.</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Local variables
            int numTimesForMeasAverage = 50;                // Number of times to take measurements when averaging.
            int numHoldoffMs = 10;                          // Number of milliseconds to delay between averaged measurements.
            int numMsBetweenAbusAndRead = 32;               // Number of HoldoffMs between measurements that are seperated.
            int maxIterationsForSettingsInSeedRoutine = 35; // Number of iterations for settings manager
            // A and L are out values that each minimizeOffset call overwrites; only the last
            // call's counts remain.
            int A = 0;                                      // Number of iterations to converge on a proper seed settings
            int L = 0;                                      // Number of iterations to set the reference DAC
            int numberOfAverages = 24;                      // Number of averages for abus measurements
            bool wasCalSuccessful = true;
   
            // Ideal value of Prelevel Reference
            double idealPreRef = 32767;

            // Min,Max,Ideal Settings
            double minPreRef = 0;
            // The prelevel reference DAC is driven from 0 to 65535 in steps of 1, seeded at 32767.
            double maxPreRef = 65535;
            double stepPreRefNoInterpolate = 1;

            //Value of Iteration settle time
            double settleTime = 0.001;
       
            double actualpreRef = 0;
            double expectedAbus = 0.0;

            // Tolerance of the LO power detector iteration.
            double extDetTolerance = 0.356;

            // Reference frequency used for normalization.
            double refFreqHz = 2.0e9;

            // Scale between the detector delta and the normalized abus, and its limits.
            double detScale = 1;
            // minDetScale keeps detScale from going negative, and maxDetScale is recomputed from
            // maxDetDelta before it is used.
            double minDetScale = 0;
            double maxDetScale = 2;
            double maxDetDelta = 0.8;
            double refDetMeas = 0.0;

            // Limits of the prelevel dac.
            double lowerLimit = 8000;
            // Every stored prelevel setting is checked against these limits.
            double upperLimit = 50000;
            
            //Min and Max Frequency of instrument
            double minFeq, maxFeq;

            // Assume failure until the calibration completes.
            this.Status = PrimaryOutcome.Fail;

            // Used for logging text to file.
            string lvlLogText2 = "";

            // Create a frequency array, as well as prelevels and abus arrays to log collected cals.
            List<double> arrFreq = new List<double>(new double[] { 0.25e9, 0.50e9, 0.75e9, 1.00e9, 1.25e9, 1.50e9, 1.75e9, 2.00e9, 
                                                        2.25e9, 2.50e9, 2.75e9, 3.00e9, 3.25e9, 3.50e9, 3.75e9, 4.00e9, 
                                                        4.25e9, 4.50e9, 4.75e9, 5.00e9, 5.25e9, 5.50e9, 5.75e9, 6.00e9 });

            // Abus array for normalization    
            List<double> arrAbus = new List<double>(new double[] { 0.293218274, 0.502804490, 0.574225324, 0.595198868, 0.612480368, 0.612218208, 
                                                        0.621002480, 0.626378770, 0.610522292, 0.603858642, 0.584008386, 0.571898170, 
                                                        0.576933248, 0.563935548, 0.554193470, 0.541815238, 0.523835160, 0.495758620, 
                                                        0.464692994, 0.442697182, 0.429479782, 0.426733782, 0.409196032, 0.403743560 });
            
            // Find Ground Abus for Correlation with Amp
            mAbusGndMeasObj = new AbusMeas(this.mDut, "BB: ACOM_IQ", 0.0, numTimesForMeasAverage, numHoldoffMs, numMsBetweenAbusAndRead);
            double groundAbus = mAbusGndMeasObj.MakeMeas();

            // Set the RF band cross to a known state.
            this.mOpampBand = this.mDut.ReadCal("RF: RF BANDCROSS", 2);
            // The original element 2 is kept in mOpampBand before 99 is written. RefreshCals
            // applies the new value before any measurement, and UserCleanup writes 5000 to this
            // element.
            this.mDut.WriteCal("RF: RF BANDCROSS", 2, 99);
            this.mDut.RefreshCals();

            // Read the Min and Max Frequency into local variables.
            minFeq = this.mDut.MinFrequency_MHz;
            // Both limits are in MHz.
            maxFeq = this.mDut.MaxFrequency_MHz;

            // Set the instrument in known state for calibration.
            this.mDut.Frequency_MHz = minFeq;
            this.mDut.Amplitude_dBm = 0.0;
            mDut.RFState = true;

            // ALC speedup is enabled only above the instrument's speedup minimum frequency. The
            // same check is repeated after every frequency change.
            if (minFeq > mSpeedupFreqMHz)
                mDut.SetALCSpeedUp(true);
            else
                mDut.SetALCSpeedUp(false);

            // Read the frequencies of the Instrument.
            this.mCalArrayFreqIndex = this.mDut.GetCalArray("BB: RF FREQ INDEX");
            int calarrayFreqIndexLen = this.mCalArrayFreqIndex.Count;

            // Create the measurement and report variable arrays.
            MxgUtilities.initArray(bbSpitfireDetAbus, calarrayFreqIndexLen, 0.0);
            MxgUtilities.initArray(bbExtDetAbus, calarrayFreqIndexLen, 0.0);

            // Configure the progress bar.
            this.SetProgressBarTotalSteps(calarrayFreqIndexLen + 4);
            // The conversion is done in place. Every later use of mCalArrayFreqIndex, including
            // the graph axes and the loop, treats it as Hz.
            MiscUtils.convertFreqArrayToHz(this.mCalArrayFreqIndex, calarrayFreqIndexLen);
                                 
            // Create the individual Cal Routine.
            this.prelevelDacSettingObj = new DacSetting(this.mDut, "BB: PRE_LEVEL_REF_DAC", idealPreRef, minPreRef, maxPreRef, stepPreRefNoInterpolate);

            // Create the seed setting for the Spitfire Amp Detector.
            this.prelevelDacSettingObj.ApplySetting(idealPreRef);

            // Create the Offset Measurement for the Spitfire Amp Detector.
            this.spitFireDetAbusMeasObj = new AbusMeas(this.mDut, "BB: ABUS_PRE_LEVEL_DET", this.meas, numTimesForMeasAverage, numHoldoffMs, numMsBetweenAbusAndRead);
            
            // This reading, taken at the ideal seed setting, becomes the initial value of the
            // Spitfire iteration object. It is captured before this.meas is overwritten with the
            // LO detector reading.
            this.meas = this.spitFireDetAbusMeasObj.MakeMeas();
            lvlLogText2 = "\nPrelevel Detector loop meas --> " + this.meas.ToString();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);
            this.IncrementProgress();
            this.spitFireDetAbusMeasObj.SetupMeas();

            // Create the measurement object for the Spitfire Amp Det.
            this.spitFireDetMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
               "MinimizeOffset Iteration - BB: PRE_LEVEL_REF_DAC",
                this.prelevelDacSettingObj,
                this.spitFireDetAbusMeasObj,
                idealPreRef,
                this.meas,
                0.0,
                settleTime,
                0.0,
                maxIterationsForSettingsInSeedRoutine);

            // Create the external Amp Measurement for the External Amp Det.
            this.ExternalDetAbusMeasObj = new AbusMeas(this.mDut, "BB: ABUS_LO_DET", this.meas, numTimesForMeasAverage, numHoldoffMs, numMsBetweenAbusAndRead);
            // this.meas now holds the LO detector reading, which seeds the LO detector iteration
            // object. Both iteration objects share prelevelDacSettingObj, so each one moves the
            // same DAC.
            this.meas = this.ExternalDetAbusMeasObj.MakeMeas();
            lvlLogText2 = "Prelevel LO power Detector meas --> " + this.meas.ToString();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);
            this.IncrementProgress();
            this.ExternalDetAbusMeasObj.SetupMeas();

            // Create the measurement object for the External Amp Detector.
            this.ExternalDetMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
               "MinimizeOffset Iteration - BB: PRE_LEVEL_REF_DAC",
                this.prelevelDacSettingObj,
                this.ExternalDetAbusMeasObj,
                idealPreRef,
                this.meas,
                extDetTolerance,
                settleTime,
                0.0,
                maxIterationsForSettingsInSeedRoutine);


            // Save current filter state.
            double currentFilterState;
            // The latch is saved so it can be written back after the two reference reads below.
            currentFilterState = this.mDut.ReadLatch("RF: SYNTH_MULT_FILTER");
            
            // Set filter to null.
            this.mDut.WriteLatch("RF: SYNTH_MULT_FILTER", 41);
           
            // Apply the maximum prelevel reference setting.
            this.spitFireDetMinimizeOffsetIterationObj.ApplySetting(maxPreRef);

            // Run Meas to validate
            double AbusTestSF, AbusTestExt;
            // This reading is the baseline for every per-frequency target, so it has to be taken
            // while the maximum setting and the filter latch value 41 are applied, before both are
            // restored.
            AbusTestSF = this.spitFireDetAbusMeasObj.MakeMeas();
            AbusTestExt = this.ExternalDetAbusMeasObj.MakeMeas();

            lvlLogText2 = "Pwr off ref meas w/ Spitfire turned off --> \n  BB: ABUS_PRE_LEVEL_DET: " + AbusTestSF.ToString() + 
                "\n  BB: ABUS_LO_DET:        " + AbusTestExt.ToString() + "\n";    
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);
  
            // Reset filter state.
            this.mDut.WriteLatch("RF: SYNTH_MULT_FILTER", currentFilterState);

            // Apply the ideal prelevel reference setting.
            this.spitFireDetMinimizeOffsetIterationObj.ApplySetting(idealPreRef);
            
            // Set the instrument to the 2 GHz reference frequency.
            this.mDut.Frequency_MHz = refFreqHz / 1e6;

            if (this.mDut.Frequency_MHz > mSpeedupFreqMHz)
                mDut.SetALCSpeedUp(true);
            else
                mDut.SetALCSpeedUp(false);

            //Get the DC Bias
            this.iqDcBiasSetup(this.mDut, true, 99.99);

            // The LO detector iteration that follows runs at 2 GHz with a tolerance of 0.356 and
            // leaves the prelevel DAC where it converged. refDetMeas is then read at that setting.
            this.IncrementProgress();

            // Minimize the offset.
            wasCalSuccessful = IterationRoutines.minimizeOffset(this.ExternalDetMinimizeOffsetIterationObj, out A, out L);
            
            // Read the Spitfire detector abus at the reference frequency.
            refDetMeas = this.spitFireDetMinimizeOffsetIterationObj.MakeMeas();

            // At exactly 2 GHz this should return the table entry 0.626378770.
            expectedAbus = MiscUtils.getCalArrayElementUsingIndex(refFreqHz, arrAbus, arrFreq, numberOfAverages, true);

            // detScale maps the normalized abus table onto this unit's detector swing. AbusTestSF
            // is the Spitfire reading at the maximum prelevel reference with the filter latch at
            // 41, and refDetMeas is the reading at 2 GHz after the LO detector iteration. For
            // example, a difference of 0.5 divided by the 2 GHz table value 0.626378770 gives a
            // detScale of about 0.798.
            detScale = (AbusTestSF - refDetMeas) / expectedAbus;
            // This overwrites the initial maxDetScale of 2. The cap keeps detScale * expectedAbus
            // at 2 GHz at or below maxDetDelta: 0.8 / 0.626378770 is about 1.277.
            maxDetScale = maxDetDelta / expectedAbus;
            // A negative detector difference clips to 0, which makes every loop target equal to
            // AbusTestSF.
            detScale = MiscUtils.clip(detScale, minDetScale, maxDetScale);

            // Clear errors. 
            this.mDut.ClearErrorQueue();

            this.IncrementProgress();

            ////Create the Graph
            IXYGraphProperties plotgraph1;
            IXYCurveProperties graphcurve1;

            plotgraph1 = this.GraphingService.GetGraphProperties();
            graphcurve1 = this.GraphingService.GetCurveProperties();
            CreateIqPrelevelGraph(plotgraph1, graphcurve1);

            IXYGraphProperties plotgraph2;
            // CreateAbusGraph fills both slots: index 0 is the Spitfire detector curve and index 1
            // is the LO detector curve, in the order the loop adds points.
            IXYCurveProperties[] graphcurve2 = new IXYCurveProperties[2];

            plotgraph2 = this.GraphingService.GetGraphProperties();
            CreateAbusGraph(plotgraph2, graphcurve2);


            // Perform calibration from min to max frequency.
            int c;
            for (c = 0; c < calarrayFreqIndexLen; c++)
            {
                // mCalArrayFreqIndex is in Hz from this point on, while minFeq and maxFeq are in
                // MHz, hence the 1e6. Elements outside the instrument range keep the prelevel
                // value read in UserSetup, and their abus entries stay 0 from initArray.
                if ((this.mCalArrayFreqIndex[c] >= minFeq * 1e6) && (this.mCalArrayFreqIndex[c] <= maxFeq * 1e6))
                {
                    lvlLogText2 = "\nArray index #: " + c + "      Frequency: " + this.mCalArrayFreqIndex[c] / 1e6 + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);

                    // Set the instrument to the calibration frequency.
                    this.mDut.Frequency_MHz = this.mCalArrayFreqIndex[c] / 1e6;
                    if (mDut.Frequency_MHz > mSpeedupFreqMHz)
                        mDut.SetALCSpeedUp(true);
                    else
                        mDut.SetALCSpeedUp(false);

                    if (this.mCalArrayFreqIndex[c] < 250e6)
                    {
                        // The normalization table starts at 0.25 GHz, so lower frequencies read it
                        // at the frequency plus 1 GHz. For example, 100 MHz uses the curve value
                        // at 1.1 GHz.
                        expectedAbus = MiscUtils.getCalArrayElementUsingIndex(this.mCalArrayFreqIndex[c] + 1.0e9, arrAbus, arrFreq, numberOfAverages, true);
                        actualpreRef = detScale * expectedAbus;
                    }
                    else
                    {
                        // The 24 passed here matches the number of entries in arrFreq and arrAbus.
                        expectedAbus = MiscUtils.getCalArrayElementUsingIndex(this.mCalArrayFreqIndex[c], arrAbus, arrFreq, numberOfAverages, true);
                        // actualpreRef is the drop below AbusTestSF that the Spitfire iteration
                        // aims for at this frequency. With detScale 0.8, the drop is 0.8 * 0.626 =
                        // 0.501 at 2 GHz but only 0.8 * 0.293 = 0.235 at 0.25 GHz. The result of
                        // each iteration is ANDed after the call, so a failure never skips the
                        // remaining frequencies.
                        actualpreRef = detScale * expectedAbus;
                    }


                    // Anticipate the output level for the next frequency and apply the setting.
                    this.spitFireDetMinimizeOffsetIterationObj.DesiredMeas = AbusTestSF - actualpreRef;

                    // Reset the measured value.
                    this.spitFireDetMinimizeOffsetIterationObj.MeasValue = 0.0;

                    // Minimize the offset for the Spitfire Det.
                    wasCalSuccessful = IterationRoutines.minimizeOffset(this.spitFireDetMinimizeOffsetIterationObj, out A, out L) && wasCalSuccessful;

                    // Read the setting (prelevel dac) from the Spitfire Amp Detector.
                    mCalArrayPrelevelDac[c] = this.spitFireDetMinimizeOffsetIterationObj.ReadSetting();
        
                    // Ensure that the calibration data is within the range specified by sws.
                    if ((this.mCalArrayPrelevelDac[c] < lowerLimit) || (this.mCalArrayPrelevelDac[c] > upperLimit))
                    {
                        lvlLogText2 = "Index #\tMeasured Prelevel\tLower Limit\tUpper Limit";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);

                        lvlLogText2 = c.ToString() + "\t\t" + this.mCalArrayPrelevelDac[c].ToString("F6") + "\t\t" + lowerLimit.ToString("F6") + "\t" + upperLimit.ToString("F6") + "\t----> FAILED\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);
                        // A value outside the 8000 to 50000 limits fails the calibration, but the
                        // loop still measures, graphs and saves this frequency.
                        wasCalSuccessful = false;
                    }

                    // Measure both detectors.
                    this.bbSpitfireDetAbus[c] = this.spitFireDetAbusMeasObj.MakeMeas();
                    this.bbExtDetAbus[c] = this.ExternalDetAbusMeasObj.MakeMeas();
                    
                    // Log End Results.
                    lvlLogText2 = "Final settings and corresponding measurements --> \n  BB: PRE_LEVEL_REF_DAC:  " + this.mCalArrayPrelevelDac[c].ToString() + 
                        "\n  BB: ABUS_PRE_LEVEL_DET: " + this.bbSpitfireDetAbus[c].ToString() + "\n  BB: ABUS_LO_DET:        " + 
                        this.bbExtDetAbus[c].ToString() + "\n";

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);
                    // Update the user displays.
                    this.GraphingService.AddPointToCurve(plotgraph1, graphcurve1, this.mCalArrayFreqIndex[c] / 1000, this.mCalArrayPrelevelDac[c]);
                    this.GraphingService.AddPointToCurve(plotgraph2, graphcurve2[0], this.mCalArrayFreqIndex[c] / 1000, this.bbSpitfireDetAbus[c]);
                    this.GraphingService.AddPointToCurve(plotgraph2, graphcurve2[1], this.mCalArrayFreqIndex[c] / 1000, this.bbExtDetAbus[c]);

                    // Save the results.
                    this.UpdateFrequencyIndexedResult("BB: PRE_LEVEL_REF_DAC", this.mCalArrayFreqIndex[c] / 1e6, this.mCalArrayPrelevelDac[c], "");
                    this.UpdateFrequencyIndexedResult("BB: ABUS_PRE_LEVEL_DET ", this.mCalArrayFreqIndex[c] / 1e6, this.bbSpitfireDetAbus[c], "");
                    this.UpdateFrequencyIndexedResult("BB: ABUS_LO_DET", this.mCalArrayFreqIndex[c] / 1e6, this.bbExtDetAbus[c], "");
                }

                // Check for cancel
                if (this.AbortRequested)
                {
                    // An abort leaves later elements untouched and skips their progress step.
                    // Status becomes Abort below, taking precedence over pass and fail.
                    break;
                }

                // This is one step per cal array element, including skipped ones. Together with
                // the four steps taken before the loop, it matches the total of length + 4.
                this.IncrementProgress();
            }

            // IQ bias and the modulation source are turned off even after an abort, which undoes
            // the iqDcBiasSetup call made before the loop.
            this.iqDcBiasCleanup(true);

            if (!this.AbortRequested)
            {
                lvlLogText2 = "\n IQ Prelevel Ref Calibration Array Contents";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);

                lvlLogText2 = " #,      IQ Cal Freq,  PRE_LEVEL_REF_DAC,  PRE_LEVEL_DET_ABUS,  LO_DET_ABUS";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);

                // The dump covers every element, including out-of-range ones, which show zero abus
                // values.
                for (c = 0; c < calarrayFreqIndexLen; c++)
                {
                    lvlLogText2 = string.Format("  {0,-8:g4}, {1,-14:g7}, {2,-14:g7}, {3,-14:g7}, {4,-14:g7}", 
                    		c,
                    		this.mCalArrayFreqIndex[c],
                    		this.mCalArrayPrelevelDac[c],
                    		this.bbSpitfireDetAbus[c],
                    		this.bbExtDetAbus[c]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);                
            
                }    
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "\n");
            // Abort is checked first, so an aborted run is never reported as passed or failed.
            if (this.AbortRequested)
            {
                lvlLogText2 = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);

                this.Status = PrimaryOutcome.Abort;
            }
            else if (wasCalSuccessful)
            {
                this.Status = PrimaryOutcome.Pass;

                lvlLogText2 = "IQ Prelevel Cal --> PASSED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);
            }
            else
            {
                this.Status = PrimaryOutcome.Fail;

                lvlLogText2 = "IQ Prelevel Cal --> FAILED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, lvlLogText2);
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debugging, "\n");
            return this.Status;
        }

        /// <summary>
        /// This UserCleanup performs cleanup operations.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
                        
            // Wait for all the pending operations to complete to avoid an instrument exception.
            this.mDut.OperationComplete();
            
            // Element 2 of the band cross is written before RefreshCals and FlushCal, so the
            // flushed data holds 5000. Reset follows the flush.
            this.mDut.WriteCal("RF: RF BANDCROSS", 2, 5000);    
            this.mDut.RefreshCals();
            this.mDut.FlushCal();
            this.mDut.Reset();
            this.mDut.ClearErrorQueue();

            // This pairs with the CalibrationBegin call in UserSetup.
            CalibrationEnd();

            // Done and Pass report nothing to the instrument. Any other status, including Fail,
            // reports the IQ failure error.
            switch (Status)
            {
                case PrimaryOutcome.Done:
                case PrimaryOutcome.Pass: break;
                case PrimaryOutcome.Abort: mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'"); break;
                default: mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','IQ Prelevel Calibration Failed'"); break;
            }
        }
        
        /// <summary>
        /// Setup the xgen device for IQ DC Bias
        /// </summary>
        /// <param name="dut">
        /// Reference to the device under test object. This object must implement the IMxgAdjustment interface.
        /// </param>
        /// <param name="turnIqOn">
        /// boolean to turn or to not turn on the IQ.
        /// </param>
        /// <param name="runtimeScaling">
        /// sets the runtime scaling amount.
        /// 99.99f - is the max level.
        /// </param>
        /// <returns>Whether the test waveform was already in memory.</returns>
        private bool iqDcBiasSetup(IMxgAdjustment dut, bool turnIqOn, double runtimeScaling)
        {
            // The licensed path never checks memory, so it always returns false.
            bool wavePresent = false;       // assume the waveform does not exist.
            double arbClkFreq = 75e6;       // defaulted to 75MHz Clock rate for baseband generator

            // With the licensed baseband option, IQ comes from digital modulation selected through
            // the latches. Without it, the test sine waveform is generated if it is missing, then
            // loaded and run at 75 MHz with the given scaling.
            if (turnIqOn == true)
            {
                if (MxgUtilities.getBBGenOption(mDut) == MxgUtilities.BBGenOptionEnum.Licensed)
                {
                    this.mDut.DigModState = true;
                    this.mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
                    this.mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);    
                }
                else
                {
                    wavePresent = this.mDut.IsWaveformInMemory("WFM1:SINE_TEST_WFM");
        
                    if (!wavePresent)
                    {
                        this.mDut.WriteDevice(":RAD:ARB:GEN:TEST:WAV");
                    }

                    this.mDut.LoadArbWaveform("WFM1:SINE_TEST_WFM");

                    this.mDut.ArbClockRateMHz = arbClkFreq;
                    this.mDut.DualArbState = MxgRfSrcArbState.On;
                    this.mDut.BaseBandFreqOffsetPhaseReset();
                    this.mDut.ArbRunTimeScalingPercent = runtimeScaling;
                }
                // Both branches enable IQ bias; turnIqOn only decides whether a modulation source
                // is configured as well.
                this.mDut.IQModBias = MxgRfSrcSpitfireIQModBias.isEnabled;
            }
            else
            {
                // IQ bias is enabled even when turnIqOn is false.
                this.mDut.IQModBias = MxgRfSrcSpitfireIQModBias.isEnabled;
            }

            return wavePresent;
        }

        /// <summary>
        /// Cleanup xgen device for IQ DC Bias
        /// </summary>
        /// <param name="turnIqOff">
        /// boolean to turn or to not turn IQ off.
        /// </param>
        /// <returns>Always true.</returns>
        private bool iqDcBiasCleanup(bool turnIqOff)
        {
            bool wavePresent = false;       // assume the waveform does not exist.

            if (turnIqOff == true)
            {
                // Each branch undoes the matching branch of iqDcBiasSetup, so the baseband option
                // must read the same way in both calls.
                if (MxgUtilities.getBBGenOption(mDut) == MxgUtilities.BBGenOptionEnum.Licensed)
                {
                    this.mDut.DigModState = false;
                    this.mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
                    this.mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);
                }
                else
                {
                    this.mDut.DualArbState = MxgRfSrcArbState.Off;
                }
                this.mDut.IQModBias = MxgRfSrcSpitfireIQModBias.isDisabled;
            }
            else
            {
                this.mDut.IQModBias = MxgRfSrcSpitfireIQModBias.isDisabled;
            }
            // Every path reaches this line, so the method only ever returns true.
            wavePresent = true;     // if it reaches here always return true
            return wavePresent;
        }

        /// <summary>
        /// Local function to add details to prelevel cal graphs.
        /// </summary>
        private void CreateIqPrelevelGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            // Set the graph curve properties.
            curve.Color = System.Drawing.Color.Green;
            curve.SymbolType = SymbolType.PlusWithLineThrough;
            curve.Label = "Prelevel DAC (Bits)";

            // Set the graph properties.
            graph.Name = this.OperationName;
            graph.Title = "Prelevel DAC (Bits) vs. Frequency (MHz)";
            graph.YAxisLabel = "Prelevel DAC Values";
            graph.XAxisLabel = "Frequency (GHz)";
            // The axis range comes from the first and last elements, so an empty frequency array
            // throws here.
            graph.XAxisMin = this.mCalArrayFreqIndex[0] / 1000.0;
            graph.XAxisMax = this.mCalArrayFreqIndex[this.mCalArrayFreqIndex.Count - 1] / 1000.0;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            // Plot the Prelevel vs. Frequency graph.
            this.GraphingService.PlotCurveOnGraph(graph, curve);
        }

        /// <summary>
        /// Local function to add details to prelevel cal graphs.
        /// </summary>
        private void CreateAbusGraph(IXYGraphProperties graph, IXYCurveProperties[] curves)
        {
            // Only entries 0 and 2 of this table are used.
            System.Drawing.Color[] colors = { System.Drawing.Color.Green, System.Drawing.Color.Blue, System.Drawing.Color.Red, System.Drawing.Color.Purple, System.Drawing.Color.Orange, System.Drawing.Color.Gray, System.Drawing.Color.GreenYellow, System.Drawing.Color.LightBlue, System.Drawing.Color.Pink, System.Drawing.Color.Magenta };

            // Set the graph curve properties.
            curves[0] = this.GraphingService.GetCurveProperties();
            curves[0].Color = colors[0];
            curves[0].SymbolType = SymbolType.PlusWithLineThrough;
            curves[0].Label = "BB: ABUS_PRE_LEVEL_DET";

            // Set the graph curve properties.
            curves[1] = this.GraphingService.GetCurveProperties();
            curves[1].Color = colors[2];
            curves[1].SymbolType = SymbolType.PlusWithLineThrough;
            curves[1].Label = "BB: ABUS_LO_DET";

            // Set the graph properties.
            graph.Name = "ABUS MeasurementsVsFreq";
            graph.Title = "BB: ABUS_PRE_LEVEL_DET and BB: LO_DET vs Frequency";
            graph.YAxisLabel = "ABUS Node Voltage (V)";
            graph.XAxisLabel = "Frequency (GHz)";
            graph.XAxisMin = this.mCalArrayFreqIndex[0] / 1000.0;
            graph.XAxisMax = this.mCalArrayFreqIndex[this.mCalArrayFreqIndex.Count - 1] / 1000.0;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            // Plot the ABUS vs. Frequency graph.
            this.GraphingService.PlotCurveOnGraph(graph, curves[0]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[1]);
        }
    }
}
