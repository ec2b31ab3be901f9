//*****************************************************************************
// IQChannelFlatnessCal.cs
// This is the main code for the IQ channel flatness calibration measurement.
//*****************************************************************************
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.TMServices.Interfaces;
using Agilent.Gondor.Base;
using gp=Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// The attribute registers this class as a calibration algorithm, and the class runs it as
    /// three calls. UserSetup presets the instrument and reads the speedup threshold. UserRun loads
    /// the cal arrays and then runs four measurement stages in a fixed order: ABUS sensitivity,
    /// coarse RF flatness, baseband IQ flatness and fine RF flatness. UserCleanup resets the
    /// instrument and reports the outcome stored in Status. Each stage runs only if the stages
    /// before it passed. The sensitivity stage fills the midVernierVolts and sensitivity lists that
    /// every later power reading depends on.
    /// </summary>
    [CalTestAlgorithm(204, "I/Q Channel Flatness Calibration", OperationTypeEnum.NonDestructiveTest, OperationRecoverTypeEnum.NoRecover)]
    [DesignerCategory("Code")]

    //*****************************************************************************
    // Class: IQChannelFlatnessCal
    //
    // This class performs the IQ Channel Flatness Calibration
    //
    //*****************************************************************************
    public class IQChannelFlatnessCal : MxgAdjustmentBase
    {
        //Defines area for Max arrays
        protected const int MAX_SETTING = 32768;
        /// <summary>
        /// Serves as the capacity hint for every cal-array list below. It is also the element count
        /// UserRun starts with, until the real sizes are read from the instrument's "BB: RF FREQ
        /// INDEX" and "RF: RF CHAIN INDEX" arrays.
        /// </summary>
        protected const int MAX_NUM_CAL_ELEMENTS = 700;
        /// <summary>
        /// Sets the number of RF flatness segments. Segment rows j = 0..9 are processed by both the
        /// coarse and fine RF passes, and the same count sizes bandFreqs and the curve arrays of
        /// the RF graphs. UserRun also reuses the value as the averaging argument of the log
        /// detector measurement.
        /// </summary>
        protected const int NUM_RF_FLATNESS_ROWS = 10;
        /// <summary>
        /// Sets the working length of the per-segment magnitude and phase lists. Each sweep indexes
        /// them by point number, so one segment's index grid must not produce more points than
        /// this. The RF graphs fix their x-axis maximum at the same 350.
        /// </summary>
        protected const int NUM_RF_FLATNESS_COLS = 350;
        /// <summary>
        /// Sets the working length of the baseband magnitude and phase lists. After mirroring, the
        /// data for n tones reaches index 2*(n-1). For the indexer to stay in range, n must
        /// therefore be at most 100 when the list holds 200 entries.
        /// </summary>
        protected const int NUM_BB_FLATNESS_COLS = 200;

        //Defines and variables
        protected double mSpeedupFreqMHz;
        /// <summary>
        /// Only element 0 of this array is used. UserSetup divides it by 1000 into mSpeedupFreqMHz,
        /// which preFreqChange and powerSearch compare against the carrier frequency in MHz.
        /// </summary>
        protected List<double> minSpeedupFreq;

        /// <summary>
        /// Holds the frequency grid of the baseband IQ cal arrays, which UserRun converts to Hz.
        /// setIqSystem interpolates the IQ lists below against it. CreateSensitivityGraph takes its
        /// first and last entries as the x-axis range.
        /// </summary>
        protected List<double> iqIndex = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// iqQuad through iqVblo hold one value per iqIndex entry. setIqSystem interpolates each of
        /// them at the carrier frequency and writes the result to a DAC latch. iqGain is the
        /// exception: it is sent as a command argument instead.
        /// </summary>
        protected List<double> iqQuad = new List<double>(MAX_NUM_CAL_ELEMENTS);
        protected List<double> iqGain = new List<double>(MAX_NUM_CAL_ELEMENTS);
        protected List<double> iqIOff = new List<double>(MAX_NUM_CAL_ELEMENTS);
        protected List<double> iqQOff = new List<double>(MAX_NUM_CAL_ELEMENTS);
        protected List<double> iqPrelevel = new List<double>(MAX_NUM_CAL_ELEMENTS);
        protected List<double> iqVblo = new List<double>(MAX_NUM_CAL_ELEMENTS);

        //RF chain variables
        protected List<double> rfChainIndex = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// Holds the nominal output power per RF chain frequency. UserRun adjusts it by the digital
        /// delta and the 5 dB attenuator entry. From then on it is the amplitude set at each
        /// frequency and the power anchor in measPowerDb.
        /// </summary>
        protected List<double> midVernierPower = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// Added to midVernierPower entry by entry in UserRun; it must have at least
        /// numRfChainElements entries.
        /// </summary>
        protected List<double> midVernierDigitalDelta = new List<double>(MAX_NUM_CAL_ELEMENTS);
        protected List<double> midVernierBypass = new List<double>(MAX_NUM_CAL_ELEMENTS);
        protected List<double> midVernier0db = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// Subtracted from midVernierPower entry by entry in UserRun, together with a further fixed
        /// 5.0 dB.
        /// </summary>
        protected List<double> midVernier5db = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// Holds the log detector voltage measured at midVernierPower for each RF chain frequency.
        /// measPowerDb uses it as the reference point that a later reading is compared against.
        /// </summary>
        protected List<double> midVernierVolts = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// Holds the log detector slope in V/dB per RF chain frequency, filled by
        /// measAbusSensitivity. Frequencies outside its measured range keep the 0.0 written in
        /// UserRun.
        /// </summary>
        protected List<double> sensitivity = new List<double>(MAX_NUM_CAL_ELEMENTS);

        /// <summary>
        /// Measures the ALC loop integrator node. It is the measurement side of the minimize-offset
        /// iteration built in UserRun.
        /// </summary>
        protected Agilent.CalTest.Common.CommonTypes.AbusMeas alcLoopIntAbusMeasObj;
        /// <summary>
        /// Measures the ALC log detector node. Every power reading in the stages goes through this
        /// object via measPowerDb.
        /// </summary>
        protected Agilent.CalTest.Common.CommonTypes.AbusMeas logAbusNodeMeasObj;
        /// <summary>
        /// Wraps the ALC modulation offset DAC. It is the setting side of the minimize-offset
        /// iteration, and powerSearch scans this DAC directly.
        /// </summary>
        protected Agilent.CalTest.Common.CommonTypes.DacSetting alcModOffsetDacSettingObj;
        /// <summary>
        /// Pairs the offset DAC with the integrator measurement. powerSearch drives it with
        /// IterationRoutines.minimizeOffset until the integrator reading is within limits.
        /// </summary>
        protected Agilent.Apa.MfgTools.MfgUtils.MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj;

        /// <summary>
        /// Backing store for RunName; it starts as an empty string.
        /// </summary>
        protected string s = "";

        /// <summary>
        /// Passes the designer container to the base class and adds no state of its own.
        /// </summary>
        public IQChannelFlatnessCal(IContainer container)
            : base(container) { }

        /// <summary>
        /// Parameterless form for creation outside a designer container.
        /// </summary>
        public IQChannelFlatnessCal()
            : base() { }

        /// <summary>
        /// A designer-visible property under the "File Name" category. The getter and setter only
        /// read and write the field s.
        /// </summary>
        [Category("File Name")]
        [Browsable(true)]
        [Description("CalIqChannelFlatness")]
        public string RunName
        {
            get
            {
                return s;
            }
            set
            {
                s = value;
            }
        }

        //*****************************************************************************
        // Function: UserSetup
        //
        // This function sets up the Mxg for calibration
        //*****************************************************************************
        protected override void UserSetup()
        {
            // Base setup runs before any instrument access below.
            base.UserSetup();

            CalibrationBegin();

            //Reset the instrument to its cal default state
            if (rebootFlag)
                mDut.PowerOnPreset();
            else
                mDut.Reset();

            // Waits for the preset or reset to complete, then sleeps 2000 ms. The error queue is
            // checked and cleared afterwards so that errors raised during the reset do not show up
            // in later checks.
            mDut.OperationComplete();
            MiscUtils.sleep(2000);
            MxgUtilities.checkInstErrors(mDut);
            mDut.ClearErrorQueue();

            // Digital modulation and RF output are switched off before the cal arrays are read.
            mDut.DigModState = false;
            mDut.RFState=false;
            // Only the first entry is used. Dividing by 1000 gives mSpeedupFreqMHz; for example,
            // 250000 becomes 250.
            minSpeedupFreq = mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
            mSpeedupFreqMHz = minSpeedupFreq[0] / 1000;

        }//End UserSetup


        //*****************************************************************************
        // Function: UserRun
        //
        // This function performs the IQ Channel Flatness Calibration 
        //*****************************************************************************
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // passStatus is threaded through every stage. A stage after the first runs only while
            // it is still true, and the final instrument error check can clear it too.
            bool passStatus = true;
            bool aborted = false;
            int numRfChainElements = MAX_NUM_CAL_ELEMENTS;

            // Caps the minimize-offset iteration at 35 steps; the value is passed when
            // iqAlcModMinimizeOffsetIterationObj is built.
            int maxIterations = 35;
            int numIqElements = MAX_NUM_CAL_ELEMENTS;

            int logAbusNodeMeasSlope = 1;
            int logAbusNodeMeasIntercept = 1;
            // Passed as the last argument of the loop integrator AbusMeas, which is built further
            // down.
            int logAbusNodeMeas_hardware_averages = 16;
            // The log detector AbusMeas receives this value (10) and logAbusNodeMeas_points (1024)
            // as its fourth and sixth arguments.
            int logAbusNodeMeas_averages = NUM_RF_FLATNESS_ROWS;
            int logAbusNodeMeas_points = 1024;
            double alcModOffsetDacSetting_minVindex_mV = 0;

            // This 4095 is the same value at which the DAC scan in powerSearch stops.
            double alcModOffsetDacSetting_maxVindex_mV = 4095;
            double alcLoopIntAbusMeas_minVindex_mV = 0;
            double alcModOffsetDac_minSetting = 0;
            // The tolerance handed to the minimize-offset iteration as its convergence bound.
            double iqAlcModMinimizeOffsetIterationObj_tolerance = 0.05;
            // The starting carrier is 1e9 Hz, which becomes 1000 MHz when assigned to
            // Frequency_MHz below.
            double initFreq_Hz = 1000000000;
            double initRfAmpl_dBm = 10;


            // Status is reset on entry. UserCleanup later reads it to choose which error report,
            // if any, to send.
            Status = default(PrimaryOutcome);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, "\n\ncalIqChannelFlatness -> Begin");

            //Initialize progress bar
            SetProgressBarTotalSteps(24);

            // Resize arrays
            numIqElements = mDut.GetCalArraySize("BB: RF FREQ INDEX");


            // Initialize iq arrays
            MxgUtilities.initArray(iqIndex, numIqElements, 0.0);
            MxgUtilities.initArray(iqQuad, numIqElements, 0.0);
            MxgUtilities.initArray(iqGain, numIqElements, 0.0);
            MxgUtilities.initArray(iqIOff, numIqElements, 0.0);
            MxgUtilities.initArray(iqQOff, numIqElements, 0.0);
            MxgUtilities.initArray(iqPrelevel, numIqElements, 0.0);
            MxgUtilities.initArray(iqVblo, numIqElements, 0.0);

            // Gives the RF chain element count. It bounds the adjustment loop, the sensitivity
            // sweep and every interpolation over the RF chain lists.
            numRfChainElements = mDut.GetCalArraySize("RF: RF CHAIN INDEX");

            // Initialize RF chain arrays
            MxgUtilities.initArray(rfChainIndex, numRfChainElements, 0.0);
            MxgUtilities.initArray(midVernierPower, numRfChainElements, 0.0);
            MxgUtilities.initArray(midVernierVolts, numRfChainElements, 0.0);
            MxgUtilities.initArray(sensitivity, numRfChainElements, 0.0);
            MxgUtilities.initArray(midVernierDigitalDelta, numRfChainElements, 0.0);
            MxgUtilities.initArray(midVernier5db, numRfChainElements, 0.0);

            //Read rfChainIndex from cal array:
            rfChainIndex = mDut.GetCalArray("RF: RF CHAIN INDEX");

            //Read midVernierPower from cal array:
            midVernierPower = mDut.GetCalArray("RF: ALC REF DAC MIDV POWER");

            //Read midVernierDigitalDelta from cal array:
            midVernierDigitalDelta = mDut.GetCalArray("RF: ALC DIGITAL MIDV DELTA");

            //Read midVernier5db from cal array:
            midVernier5db = mDut.GetCalArray("RF: ATTEN 5DB");

            //Read Calarrays from mMxg to List objects in PC memory
            // Read IQ Calarrays											
            iqIndex = mDut.GetCalArray("BB: RF FREQ INDEX");

            
            // These IQ lists are used only by setIqSystem, which only the coarse RF pass calls.
            iqQuad = mDut.GetCalArray("BB: IQ QUAD");

            iqGain = mDut.GetCalArray("BB: IQ GAIN IMB");

            iqIOff = mDut.GetCalArray("BB: IQ I OFFSET");

            iqQOff = mDut.GetCalArray("BB: IQ Q OFFSET");

            iqPrelevel = mDut.GetCalArray("BB: IQ PRELEVEL REF");

            iqVblo = mDut.GetCalArray("BB: IQ VBLO");


            // Read RF chain calarrays
            rfChainIndex = mDut.GetCalArray("RF: RF CHAIN INDEX");

            
            // This read replaces the list read above. The loop further down applies the digital
            // delta and attenuator offsets to the list obtained here.
            midVernierPower = mDut.GetCalArray("RF: ALC REF DAC MIDV POWER");


            // Convert frequency arrays from MHz to Hz
            MiscUtils.convertFreqArrayToHz(iqIndex, numIqElements);
            // After conversion, every frequency comparison and interpolation in the stages works
            // in Hz. Only the first numIqElements and numRfChainElements entries are converted.
            MiscUtils.convertFreqArrayToHz(rfChainIndex, numRfChainElements);

           

            //Setup the control loop
            alcModOffsetDacSettingObj = new Agilent.CalTest.Common.CommonTypes.DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", alcModOffsetDac_minSetting, alcModOffsetDacSetting_minVindex_mV, alcModOffsetDacSetting_maxVindex_mV, logAbusNodeMeasSlope);
    
            //Setup the measurement
            alcLoopIntAbusMeasObj = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: ALC_LOOP_INT", alcLoopIntAbusMeas_minVindex_mV, logAbusNodeMeasIntercept, logAbusNodeMeasSlope, logAbusNodeMeas_hardware_averages);

            //Setup the control loop
            iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC", alcModOffsetDacSettingObj, alcLoopIntAbusMeasObj, alcModOffsetDac_minSetting, alcLoopIntAbusMeas_minVindex_mV, 0, iqAlcModMinimizeOffsetIterationObj_tolerance, 0, maxIterations);

            // Adjust MidVernier Power by the digital delta and the 5 dB attenuator
            int i=0;
            // Runs once per RF chain entry, so midVernierDigitalDelta and midVernier5db must be at
            // least that long or the indexer throws.
            for (; i < numRfChainElements; i++)
            {
                // Example: a power of 0.0 dBm, a delta of 0.5 and a 5 dB entry of 4.8 give 0.0 +
                // 0.5 - 4.8 - 5.0 = -9.3 dBm. That value becomes the nominal level at that
                // frequency.
                midVernierPower[i] = midVernierPower[i]+midVernierDigitalDelta[i]-midVernier5db[i]-5.0;
            }

            // 1e9 Hz / 1e6 = 1000 MHz, with 10 dBm set next as the starting level.
            mDut.Frequency_MHz=(initFreq_Hz/1e6);
            mDut.Amplitude_dBm=(initRfAmpl_dBm);

            // From here on, each stage that changes level switches the attenuator explicitly: AUTO
            // ON, set the amplitude, AUTO OFF. The attenuator is therefore fixed during
            // measurements.
            mDut.WriteDevice("POW:ATT:AUTO OFF");

            // Both latches stay at 1 for all four stages, and postFreqChange sets them to 1 again
            // after every retune. They are restored to 0 only after the last stage.
            mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);

            // Every power reading in the stages goes through this measurement object.
            logAbusNodeMeasObj = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: ALC_LOG_DET", alcLoopIntAbusMeas_minVindex_mV, logAbusNodeMeas_averages, logAbusNodeMeasSlope, logAbusNodeMeas_points);

            // A progress step and a pause check separate each stage.
            IncrementProgress();
            PauseService.Check(this);

            // Make ABUS sensitivity measurements, midVernierVolts is extracted:
            if (!aborted)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, "\n*******ABUS Sensitivity Calibration --> Begin*******\n");
                // The stage call sits left of the &&, so it runs regardless of the incoming
                // passStatus. It fills midVernierVolts and sensitivity, which measPowerDb needs in
                // every later stage.
                passStatus = measAbusSensitivity(logAbusNodeMeasObj, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements) && passStatus;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, "\n*******ABUS Sensitivity Calibration --> Finished *******\n");
            }
            IncrementProgress();
            PauseService.Check(this);

            // Make coarse RF flatness corrections
            if (passStatus && !aborted)
            {
                string logMessage = "\n******* RF Coarse Flatness Calibration --> Begin *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
                // Runs only if the sensitivity stage passed. It writes the coarse "BB: RF FLATNESS
                // MAGNITUDE/PHASE" rows that the fine RF pass later reads back.
                passStatus = measRfFlatness(logAbusNodeMeasObj, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements, iqIndex, iqQuad, iqGain, iqIOff, iqQOff, iqPrelevel, iqVblo, numIqElements, iqAlcModMinimizeOffsetIterationObj) && passStatus;
                logMessage = "\n******* RF Coarse Flatness Calibration --> Finished *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
            }
            PauseService.Check(this);

            // Make coarse BB flatness corrections
            if (passStatus && !aborted)
            {
                string logMessage = "\n******* Baseband Flatness Calibration --> Begin *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
                passStatus = measBbFlatness(logAbusNodeMeasObj, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements, iqIndex, iqQuad, iqGain, iqIOff, iqQOff, iqPrelevel, iqVblo, numIqElements, iqAlcModMinimizeOffsetIterationObj) && passStatus;
                logMessage = "\n******* Baseband Flatness Calibration --> Finished *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
            }
            PauseService.Check(this);

            // Make fine RF flatness corrections
            if (passStatus && !aborted)
            {
                string logMessage = "\n******* RF Fine Flatness Calibration --> Begin *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
                // Reads the magnitude rows written by the coarse pass and adds a residual
                // correction to them, so it has to run after measRfFlatness.
                passStatus = measRfFineFlatness(logAbusNodeMeasObj, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements, iqIndex, iqQuad, iqGain, iqIOff, iqQOff, iqPrelevel, iqVblo, numIqElements, iqAlcModMinimizeOffsetIterationObj) && passStatus;
                logMessage = "\n******* RF Fine Flatness Calibration --> Finished *******\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);

            }

            //Restore and wrap up...
            mDut.WriteLatch("RF: ALC_RF_OFF_L", 0);
            // The latches set at the start are restored to 0 whether or not the stages passed.
            mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);

            // Speedup is turned back on because the stages leave it off: postFreqChange and
            // powerSearch both end with it disabled.
            mDut.SetALCSpeedUp(true);

            mDut.WriteDevice("POW:ATT:AUTO ON");
            IncrementProgress();
            PauseService.Check(this);

            // Ensure no errors during this process
            passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus && !aborted;

            // Only refresh calarrays in ASIC if there is no error.
            if (aborted)
            {
                // Abort path: the abort report is sent and Status becomes UserAbort. UserCleanup
                // sends a report based on Status again after its reset.
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                Status = PrimaryOutcome.UserAbort;
            }
            else if (!passStatus)
            {
                // Any failed stage or instrument error lands here. The cal arrays are then neither
                // flushed nor refreshed.
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure'");
                Status = PrimaryOutcome.Fail;
            }
            else
            {
                Status = PrimaryOutcome.Pass;

                string logMessage = "FLUSHing the calibration array from RAM to NVRAM.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);

                // Flushing and refreshing happen only on the pass path, so a failed run does not
                // make new corrections persistent.
                mDut.FlushCal();

                logMessage = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);

                mDut.RefreshCals();
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, "calIqChannelFlatness -> End");

            return Status;
        }//End UserRun


        //*****************************************************************************
        // Function: UserCleanup
        //
        // This function cleans up the Mxg after the calibration
        //*****************************************************************************
        protected override void UserCleanup()
        {
            // Base cleanup runs before the instrument is reset.
            base.UserCleanup();

            // Waits on pending operations, resets the instrument and clears its errors. The
            // instrument leaves the calibration in its default state whatever the outcome.
            mDut.OperationComplete();
            mDut.Reset();
            mDut.ClearErrorQueue();

            CalibrationEnd();

            // Maps the Status left by UserRun to an error report. NoActionNeeded and Pass send
            // nothing, UserAbort sends the abort report, and every other value sends the
            // channel-correction failure report.
            switch (Status)
            {
                case PrimaryOutcome.NoActionNeeded:
                case PrimaryOutcome.Pass:
                    break;

                case PrimaryOutcome.UserAbort:
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                    break;

                default:
                    //Communicate failure to MMS
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure'");
                    break;
            }

        }//End UserCleanup

        //**********************************************************PROTECTED METHODS**************************************************************

        //*****************************************************************************
        // Function: measAbusSensitivity
        //
        // This function measures ABUS sensitivity 
        //*****************************************************************************
        protected virtual bool measAbusSensitivity(AbusMeas logAbusNodeMeasObj, List<double> rfChainIndex, List<double> midVernierPower, List<double> midVernierVolts, List<double> sensitivity, int numRfChainElements)
        {
            // Sweeps the RF chain frequencies between 5e6 Hz and the instrument maximum. At each
            // new frequency it reads the log detector at the mid-vernier power and at ±6 dB. The
            // middle reading goes to midVernierVolts and the slope between the outer two goes to
            // sensitivity. The method returns false on a slope outside 0.004–0.012 V/dB or on an
            // instrument error.
            bool passStatus = true;
            bool aborted = false;
            string logMessage = "",command="";
            int i = 0;
            // The high and low points are each 6 dB from mid-vernier, so the slope is divided by a
            // 12 dB span.
            double deltaPower = 6;
            double cwPowerHi = 0;
            double cwPowerLo = 0;
            double lastFreqChange = 0;
            // This is the accepted slope window in V/dB. A value outside it fails the stage and
            // ends the sweep after the current point.
            double sensitivityMax = 0.012;
            double sensitivityMin = 0.004;
            // The lower sweep bound of 5e6 Hz, compared against rfChainIndex after its conversion
            // to Hz.
            double carrierFreq_mHz_low = 5000000;
            // The upper sweep bound is MaxFrequency_MHz converted to Hz. Entries outside the
            // bounds are skipped and keep the 0.0 values set in UserRun.
            double carrierFreq_mHz_hi = mDut.MaxFrequency_MHz * 1000000; // MHz to Hz

            //Turn off auto attenuation. Frequency and power will be set manually
            mDut.WriteDevice("POW:ATT:AUTO OFF");

            //Setup the sensitivity graph
            gp.IXYGraphProperties graphProp = GraphingService.GetGraphProperties();
            gp.IXYCurveProperties curveProp = GraphingService.GetCurveProperties();
            // Sensitivity points are added with frequency in Hz as x. The x-axis range comes from
            // iqIndex, which UserRun has already filled.
            CreateSensitivityGraph(graphProp, curveProp);

            // Create ARB file
            passStatus = createDcIqArbFile() && passStatus;

            // Reduce overall AWG output to reduce power on reverse path at 250 MHz. Will hopefully
            // fix low calibrated sensitivity errors near 250 MHz and lower frequencies.
            command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            mDut.WriteDevice(command);
            command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            mDut.WriteDevice(command);

            // Turn off internal channel corrections
            command = "DM:INT:CHAN:CORR:STATE OFF";
            // Internal channel corrections stay off for this sweep. The fine RF pass is the only
            // stage that turns them on.
            mDut.WriteDevice(command);

            // The ALC loop is set closed (open-loop latch 0) for the sensitivity sweep, whereas
            // the flatness stages set it to 1.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);


            logMessage = string.Format("Index\tFreq(MHz)\tMidV(dB)\tMidV-d(V)\tMidV(V)\tMidV+d(V)\tSens(V/dB)");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

            // The sweep starts at index 1, so entry 0 is never measured. That also keeps i-1 valid
            // for the repeated-frequency branch. The sweep ends at the first out-of-limit point.
            for (i = 1; ((i < numRfChainElements) && (passStatus != false) && (!aborted)); i++)
            {
                // Note that the log det takes a while to settle after a changing the power
                // when the frequency buckets haven't changed, so I avoid doing this

                if ((rfChainIndex[i] >= carrierFreq_mHz_low) && (rfChainIndex[i] <= carrierFreq_mHz_hi))
                {
                    // lastFreqChange starts at 0, so the first in-range point is always measured.
                    // A repeated frequency, such as two entries both at 2e9 Hz, copies the
                    // previous entry's results instead of re-measuring.
                    if (rfChainIndex[i] == lastFreqChange)
                    {
                        // If the frequency hasn't changed since last
                        // time, use the reference and sensitivity from
                        // the last point
                        sensitivity[i] = sensitivity[i - 1];
                        // Reuses the previous entry's reference voltage together with its slope,
                        // which keeps both lists in step for duplicate frequencies.
                        midVernierVolts[i] = midVernierVolts[i - 1];
                    }
                    else
                    {
                        // Prepare the mixer paths for a change in frequency
                        preFreqChange();

                        // Change the frequency
                        mDut.Frequency_MHz = rfChainIndex[i] / 1000000;

                        // Adjust the mixer paths after a change in frequency
                        postFreqChange();

                        // Save this frequency
                        lastFreqChange = rfChainIndex[i];


                        // Set power to middle vernier gives high and low (+/- deltaPower) turning points
                        mDut.Amplitude_dBm = midVernierPower[i];

                        // Wait for the instrument to settle
                        mDut.OperationComplete();

                        // Measure and save the reference level (called midVernierVolts)
                        midVernierVolts [i] = logAbusNodeMeasObj.MakeMeas();


                        // Measure high turning point
                        mDut.Amplitude_dBm = midVernierPower[i] + deltaPower;
                        mDut.OperationComplete();
                        // The +6 dB reading, taken after OperationComplete so the level change has
                        // settled.
                        cwPowerHi = logAbusNodeMeasObj.MakeMeas();


                        // Measure low turning point
                        mDut.Amplitude_dBm = midVernierPower[i] - deltaPower;
                        mDut.OperationComplete();
                        // The -6 dB reading; together with the +6 dB reading it spans 12 dB.
                        cwPowerLo = logAbusNodeMeasObj.MakeMeas();


                        // Calculate sensitivity
                        sensitivity[i] = ((cwPowerHi - cwPowerLo) / (2 * deltaPower));


                        // Check for limits
                        if ((sensitivity[i] > sensitivityMax) || (sensitivity[i] < sensitivityMin))
                        {
                            // An out-of-range slope fails the stage. The row is still logged and
                            // graphed below, and the loop stops before the next point.
                            logMessage = "ALC Log Det Sensitivity out of allowable range.";
                            LoggingUtils.logErrorMessage("measAbusSensitivity()", logMessage);
                            passStatus = false;
                        }


                        // Example row: readings of 1.18 V at -6 dB and 1.30 V at +6 dB give (1.30
                        // - 1.18) / 12 = 0.010 V/dB, which is inside the window.
                        logMessage = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}\t,{6,-7:f5}", i, rfChainIndex[i] / 1000000, midVernierPower[i], cwPowerLo, midVernierVolts[i], cwPowerHi, sensitivity[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                        GraphingService.AddPointToCurve(graphProp, curveProp, rfChainIndex[i], sensitivity[i]);

                    }// if (rfChainIndex[i] == lastFreqChange)

                    // The pause check runs once per in-range point, whether it was measured or
                    // copied.
                    PauseService.Check(this);

                } // if ((rfChainIndex[i] >= carrierFreq_mHz_low)&&(rfChainIndex[i] <= carrierFreq_mHz_hi))

            }// for(i=1; i < numRfChainElements, i++)

            //Turn auto-att back ON
            mDut.SetALCSpeedUp(false);
            // Auto attenuation is restored and speedup is left off. UserRun sets the RF/pulse
            // latches again for the next stage.
            mDut.WriteDevice("POW:ATT:AUTO ON");

            //Ensure no errors during this process
            passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus && !aborted;

            if (passStatus)
                logMessage = "*** measAbusSensitivity() passStatus -> PASSED ***";
            else
                logMessage = "*** measAbusSensitivity() passStatus -> FAILED ***";

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
            return passStatus;

        } // End measAbusSensitivity


        //*****************************************************************************
        // Function: preFreqChange
        //
        // This function pre-frequency change mixer settings
        //*****************************************************************************
        private void preFreqChange()
        {
            //local variables
            double current_freq;

            // Prevent changes in the FM DAC from changing DIQ gain slope
             mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0);

             // The frequency is read before the caller sets the new one. The speedup choice
             // therefore follows the frequency being left, not the target frequency.
             current_freq = mDut.Frequency_MHz;

            // Use RF speedup above the minimum speedup frequency
            if (current_freq > mSpeedupFreqMHz)
            {
                // Speedup is used strictly above mSpeedupFreqMHz; a frequency equal to it takes
                // the else branch.
                mDut.SetALCSpeedUp(true);
            }
            else
            {
                mDut.SetALCSpeedUp(false);
            }

        }//End preFreqChange


        //*****************************************************************************
        // Function: postFreqChange
        //
        // This function post-frequency change mixer settings
        //*****************************************************************************
        private void postFreqChange()
        {
            //Removes the 30 dB FM drive into the mixer
            mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);

            //Turns off RF speedup
            mDut.SetALCSpeedUp(false);

            //Turns on the RF
            mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);

            //Releases the ALC integrator gate hold
            mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1);

        }//End postFreqChange


        //*****************************************************************************
        // Function: measRfFlatness
        //
        // This function measures RF flatness
        //*****************************************************************************
        protected virtual bool measRfFlatness(AbusMeas logAbusNodeMeasObj, List<double> rfChainIndex, List<double> midVernierPower, List<double> midVernierVolts, List<double> sensitivity, int numRfChainElements, List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements, MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            // Splits the RF range into ten segment rows. Each row is swept forward and then in
            // reverse across its IQ frequency grid, while the carrier stays inside the segment and
            // the ARB frequency offset covers up to ±80 MHz beyond it. Each point's correction is
            // the row's mid-band reference power minus the measured power, stored as a linear
            // ratio. The method averages the two sweeps and checks that they agree, then writes
            // magnitude and derived phase rows to the instrument.
            bool passStatus = true, aborted = false;
            // Passed to setSynthFreq; it is true only while row 0 is being processed.
            bool doSmallCorrection = false;
            string midFreqIndexString, logMessage, command;
            string rfMagnitudeFlatnessString = "", rfPhaseFlatnessString = "";
            // Each "BB: RF FLATNESS INDEX j" array holds three values: start, end and step,
            // converted to Hz.
            int rfIndexSize = 3;
            int j = 0, k = 0;
            int numElements = 0;
            double midFreq = 0, midPower = 0, midPowerRef = 0;
            double segStart = 0, segEnd = 0, iqFreq = 0, segFreq = 0;
            double powerDb = 0, powerCorrectionDb = 0;
            double carrierFreq_MHz = 0, awgOffset = 0, lastAwgOffset = 0;
            // The ARB offset is clipped to ±8e7 Hz. IQ frequencies further outside the segment
            // than that are measured at the clipped offset.
            double maxAwgOffsetPositive = 8.0e7; /* max AWG offset range*/
            // lastFreqChange is not reset between rows. A row whose first carrier equals the
            // previous row's last one therefore skips that retune.
            double lastFreqChange = 0;

            List<double> midFreqIndex = new List<double>();
            List<double> bandFreqs = new List<double>();
            List<double> rfMagnitudeFlatnessRatio = new List<double>();
            List<double> rfPhaseFlatnessTemp = new List<double>();
            List<double> rfMagnitudeFlatness = new List<double>();

            // Initialize arrays
            MxgUtilities.initArray(midFreqIndex, rfIndexSize, 0.0);
            MxgUtilities.initArray(bandFreqs, NUM_RF_FLATNESS_ROWS, 0.0);
            MxgUtilities.initArray(rfMagnitudeFlatnessRatio, NUM_RF_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(rfPhaseFlatnessTemp, NUM_RF_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(rfMagnitudeFlatness, NUM_RF_FLATNESS_COLS, 0.0);

            //Read the midpoints of the bands
            bandFreqs = GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");

            // Convert the frequency to Hz
            MiscUtils.convertFreqArrayToHz(bandFreqs, NUM_RF_FLATNESS_ROWS);

            // Create ARB file
            passStatus = createDcIqArbFile() && passStatus;

            // Internal channel corrections are off, so the coarse pass measures the uncorrected
            // response.
            command = "DM:INT:CHAN:CORR:STATE OFF";
            mDut.WriteDevice(command);

            // The ALC loop is opened for the whole coarse pass and closed again after the row
            // loop.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);

            // Wait for the instrument to settle
            mDut.OperationComplete();

            //Setup stimulus response results
            gp.IXYGraphProperties graphProp_mag = GraphingService.GetGraphProperties();
            gp.IXYGraphProperties graphProp_phas = GraphingService.GetGraphProperties();
            gp.IXYCurveProperties[] curveProp_mag = new gp.IXYCurveProperties[NUM_RF_FLATNESS_ROWS];
            gp.IXYCurveProperties[] curveProp_phas = new gp.IXYCurveProperties[NUM_RF_FLATNESS_ROWS];
            // Each row j gets its own curve index on the shared magnitude and phase graphs.
            CreateRfMagnitudeFlatnessGraph(graphProp_mag, curveProp_mag, "BB RF FLATNESS MAGNITUDE - COARSE vs Index", "BB RF FLATNESS MAGNITUDE - COARSE vs Index");
            CreateRfPhaseFlatnessGraph(graphProp_phas, curveProp_phas, "BB RF FLATNESS PHASE - COARSE vs Index", "BB RF FLATNESS PHASE - COARSE vs Index");

            // Rows run in order 0..9 and stop after the first failed row.
            for (j = 0; (j < NUM_RF_FLATNESS_ROWS) && (passStatus != false) && (!aborted); j++)
            {
                //Read cal arrays from MXG
                midFreqIndexString = string.Format("BB: RF FLATNESS INDEX " + j);
                // The row's index array gives its start, end and step. The later indexing of
                // entries 0–2 assumes it holds at least three values.
                midFreqIndex = GetCalArrayForRead(midFreqIndexString);

                //Convert the array to Hz
                MiscUtils.convertFreqArrayToHz(midFreqIndex, rfIndexSize);

                // [ary[0] start, ary[1] end and ary[2] step size]
                // Clear correction arrays prior to every calibration

                MxgUtilities.initArray(rfMagnitudeFlatnessRatio, NUM_RF_FLATNESS_COLS, 0.0);
                MxgUtilities.initArray(rfPhaseFlatnessTemp, NUM_RF_FLATNESS_COLS, 0.0);
                // Status log statements
                logMessage = "\nRF Coarse Flatness Calibration -> Begin\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                logMessage = midFreqIndexString;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                // The midpoint is snapped to the row's grid. For example, start 1.0e9, end 1.5e9
                // and step 2e6 give 1.0e9 + 125 × 2e6 = 1.25e9. The snapping lets the sweep hit
                // midFreq exactly for the equality checks below.
                midFreq = midFreqIndex[0] + MiscUtils.pround((midFreqIndex[1] - midFreqIndex[0]) / 2 / midFreqIndex[2], 0) * midFreqIndex[2];

                // Rows whose midpoint lies above the instrument maximum are skipped entirely. They
                // get no cal write and no progress step.
                if (midFreq <= MxgUtilities.getMaxFreq(mDut))
                {
                    // The nominal level at the midpoint is interpolated from the adjusted
                    // mid-vernier table.
                    midPower = MxgUtilities.interpolateArray(midFreq, rfChainIndex, midVernierPower, numRfChainElements);

                    // Prepare the mixer paths for a change in frequency
                    preFreqChange();

                    // Change the frequency
                    mDut.Frequency_MHz = midFreq / 1e6;

                    // Adjust the mixer paths after a change in frequency
                    postFreqChange();

                    // Lock rough amplitude with settings
                    mDut.WriteDevice("POW:ATT:AUTO ON");
                    // The attenuator is unlocked only while the level is set, then locked again so
                    // it stays fixed during the row.
                    mDut.Amplitude_dBm = midPower;
                    mDut.WriteDevice("POW:ATT:AUTO OFF");

                    // Reduce overall AWG output to reduce power on reverse path at 250 MHz. Will hopefully
                    // fix low calibrated sensitivity errors near 250 MHz and lower frequencies.
                    command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
                    mDut.WriteDevice(command);
                    command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
                    mDut.WriteDevice(command);

                    // Both offsets are reset per row. Because lastAwgOffset starts at 0, a first
                    // point needing no offset sends no command, which matches the NLIM 0.0 just
                    // written.
                    awgOffset = 0.0;
                    lastAwgOffset = 0.0;
                    // RF on, after postFreqChange has also set it. The short sleep below follows
                    // OperationComplete before the power search.
                    mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);

                    // Wait for the instrument to settle
                    mDut.OperationComplete();
                    MiscUtils.sleep(10);


                    // Brings the loop integrator into range at the midpoint. A failure is logged,
                    // but the row is still swept and then fails at the passStatus check after the
                    // sweeps.
                    passStatus = powerSearch(iqAlcModMinimizeOffsetIterationObj) && passStatus;

                    if (!passStatus)
                    {
                        carrierFreq_MHz = midFreq / 1000000;
                        logMessage = "Error During Coarse RF Flatness Alignment Procedure at Midband Freq: " + carrierFreq_MHz.ToString() + " MHz\n Power Search --> FAILED";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                    }

                    // Warmup measurement at MidFreq
                    measPowerDb(logAbusNodeMeasObj, midFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                    // Settle the instrument
                    MiscUtils.sleep(1500);

                    // Measure the power
                    midPowerRef = measPowerDb(logAbusNodeMeasObj, midFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                    

                    // Log status
                    logMessage = string.Format("MidBandFreq: {0,-4:f3} MHz,  midVernPower: {1,-7:f3}dBm,  RefPower: {2,-7:f3}dBm", midFreq / 1000000, midPower, midPowerRef);
                    // The midPowerRef read just before, at the snapped midpoint, is the target
                    // that every point in this row is corrected toward.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
                    logMessage = string.Format("\nFreq (MHz)\tMeasPower (dB)\tCorrection (dB)\tCorrection (Mag)");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                    // For the first segment, start the correction calibration one AWG offset range above the minimum.

                    if (j == 0)
                    {
                        doSmallCorrection = true;
                        // Row 0 starts its carrier 80 MHz above the row start. The lowest IQ
                        // frequencies are then reached with a negative offset: a start of 10e6
                        // gives segStart 90e6, and iqFreq 10e6 uses offset -80e6.
                        segStart = midFreqIndex[0] + maxAwgOffsetPositive;
                    }
                    else
                    {
                        doSmallCorrection = false;
                        // Later rows begin at the higher of the row start and the previous band
                        // edge, so neighbouring rows do not share carrier frequencies.
                        segStart = MiscUtils.maxValue(midFreqIndex[0], bandFreqs[j - 1]);
                    }

                    // For the last segment, end at the band edge; otherwise end 1 kHz before the band edge.
                    if (j == NUM_RF_FLATNESS_ROWS - 1)
                    {
                        // The last row ends at its band edge. Other rows stop 1e3 Hz below it: an
                        // edge at 3.0e9 gives 2.999999e9 when the index end is higher.
                        segEnd = MiscUtils.minValue(midFreqIndex[1], bandFreqs[j]);
                    }
                    else
                    {
                        segEnd = MiscUtils.minValue(midFreqIndex[1], bandFreqs[j] - 1.0e3);
                    }

                    numElements = 0;
                    // The sweep starts at the row's first grid frequency and steps by
                    // midFreqIndex[2].
                    iqFreq = midFreqIndex[0];

                    // For each IQ frequency
                    for (; (iqFreq <= midFreqIndex[1] && (!aborted)); iqFreq = iqFreq + midFreqIndex[2])
                    {
                        // Inside the segment the carrier follows iqFreq; outside, it stays at the
                        // nearer edge. Example: segEnd 2.999999e9 and iqFreq 3.05e9 give carrier
                        // 2.999999e9 and offset 50.001e6.
                        segFreq = MiscUtils.clip(iqFreq, segStart, segEnd);
                        // Offsets beyond ±80 MHz are clipped. Such points are measured at the edge
                        // ±80 MHz instead of at iqFreq.
                        awgOffset = MiscUtils.clip(iqFreq - segFreq, -maxAwgOffsetPositive, maxAwgOffsetPositive);

                        // Retuning and the IQ DAC setup happen only when the carrier moves.
                        // Outside the segment only the offset changes from point to point.
                        if (segFreq != lastFreqChange)
                        {
                            // Prepare the mixer paths for a change in frequency
                            preFreqChange();

                            //Make fast freq jump
                            MxgUtilities.setSynthFreq(mDut, segFreq, doSmallCorrection);
                            //Set IQ path for new carrier frequency
                            setIqSystem(segFreq, iqIndex, iqQuad, iqGain, iqIOff, iqQOff, iqPrelevel, iqVblo, numIqElements);

                            // Save the last frequency
                            lastFreqChange = segFreq;
                        }

                        // The offset command is sent only on a change. The offset value is
                        // appended with its default ToString formatting.
                        if (awgOffset != lastAwgOffset)
                        {
                            command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + awgOffset);
                            mDut.WriteDevice(command);
                            lastAwgOffset = awgOffset;
                        }

                        // Implement frequency adjustments
                        postFreqChange();

                        // Wait for the instrument to settle
                        mDut.OperationComplete();

                        // The first point of a row waits 500 ms after the offset and frequency
                        // change; later points wait only 10 ms.
                        if (numElements == 0)
                        {
                            //Due to filtering settle time after frequency shift
                            MiscUtils.sleep(500);

                        }
                        else
                        {
                            //General settling time for ALC
                            Thread.Sleep(10);

                        }

                        // Measure the power
                        powerDb = measPowerDb(logAbusNodeMeasObj, segFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);


                        // Compute the correction. The measured power PLUS correction power will be the same as midPowerRef.
                        powerCorrectionDb = midPowerRef - powerDb;

                        // dB to linear
                        rfMagnitudeFlatnessRatio[numElements] = Math.Pow(10d, powerCorrectionDb / 20d);

                        // Log status
                        logMessage = string.Format("{0,-6:f2}\t\t, {1,-6:f4}\t\t, {2,-6:f4}\t\t,{3,-6:f4}", iqFreq / 1e6, powerDb, powerCorrectionDb, rfMagnitudeFlatnessRatio[numElements]);

                        // Example: a reference of -3.0 dBm and a measurement of -3.2 dBm give a
                        // correction of +0.2 dB. The linear value 10^(0.2/20) ≈ 1.0233 is stored
                        // and logged.
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                        // This equality holds only because midFreq was snapped to the same grid
                        // the sweep steps along.
                        if (iqFreq == midFreq)
                        {
                            logMessage = string.Format("Mid Band Freq: {0:f}\t Flatness correction error (dB): {1,-6:f4}", iqFreq / 1e6, powerCorrectionDb);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
                        }

                        // numElements counts the forward points and indexes
                        // rfMagnitudeFlatnessRatio. The reverse sweep and the final write both
                        // rely on it.
                        numElements++;
                        PauseService.Check(this);

                    } // End for (; (iqFreq <= midFreqIndex[1] && (!aborted)); iqFreq = iqFreq + midFreqIndex[2])
                    
                    // Repeat the whole cal in reverse
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, "Start of Reverse Coarse Flatness Sweep.");

                    // k counts down from the last forward point, pairing each reverse reading with
                    // the forward entry at the same grid position.
                    k = numElements - 1;

                    // The reverse sweep walks from the row end down to the row start with the same
                    // clipping rules. This makes the same carrier and offset pairs recur in the
                    // opposite order.
                    for (iqFreq = midFreqIndex[1]; (iqFreq >= midFreqIndex[0] && (!aborted)); iqFreq = iqFreq - midFreqIndex[2])
                    {
                        segFreq = MiscUtils.clip(iqFreq, segStart, segEnd);
                        awgOffset = MiscUtils.clip(iqFreq - segFreq, -maxAwgOffsetPositive, maxAwgOffsetPositive);

                        // Only if the carrier frequency has changed, change the DC IQ values and everything else.
                        if (segFreq != lastFreqChange)
                        {
                            // Prepare the mixer paths for a change in frequency
                            preFreqChange();

                            MxgUtilities.setSynthFreq(mDut, segFreq, doSmallCorrection);
                            setIqSystem(segFreq, iqIndex, iqQuad, iqGain, iqIOff, iqQOff, iqPrelevel, iqVblo, numIqElements);

                            lastFreqChange = segFreq;
                        }

                        if (awgOffset != lastAwgOffset)
                        {
                            command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + awgOffset);
                            mDut.WriteDevice(command);
                            lastAwgOffset = awgOffset;
                        }

                        // Implement frequency adjustments
                        postFreqChange();

                        // Wait for the instrument to settle
                        mDut.OperationComplete();
                        // The first reverse point waits the longer 500 ms, matching the forward
                        // sweep's first point.
                        if (k == (numElements - 1))
                        {
                            MiscUtils.sleep(500);
                        }
                        else
                        {
                            Thread.Sleep(10);
                        }

                        // Measure the power
                        powerDb = measPowerDb(logAbusNodeMeasObj, segFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                        powerCorrectionDb = midPowerRef - powerDb;

                        // The log shows the forward ratio for this index, before it is averaged
                        // with the reverse reading.
                        logMessage = string.Format("{0,-6:f2}\t\t, {1,-6:f4}\t\t, {2,-6:f4}\t\t,{3,-6:f4}", iqFreq / 1e6, powerDb, powerCorrectionDb, rfMagnitudeFlatnessRatio[k]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                        if (iqFreq == midFreq)
                        {
                            logMessage = string.Format("Mid Band Freq: {0:f}\t Flatness correction error (dB): {1,-6:f4}", iqFreq / 1e6, powerCorrectionDb);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
                        }

                        // dB to linear
                        powerCorrectionDb = Math.Pow(10d, powerCorrectionDb / 20d);

                        // Average the two sweeps
                        rfMagnitudeFlatnessRatio[k] = (rfMagnitudeFlatnessRatio[k] + powerCorrectionDb) / 2;

                        // Both sweeps should agree
                        if (Math.Abs((rfMagnitudeFlatnessRatio[k] - powerCorrectionDb) / powerCorrectionDb) > 0.20)
                        {
                            // After averaging, (avg - rev) / rev equals (fwd - rev) / (2·rev). The
                            // check therefore fails when the two sweeps differ by more than 40% of
                            // the reverse value. Example: fwd 1.0233 and rev 1.0 give 0.0117,
                            // which passes. A failure does not stop the reverse sweep.
                            logMessage = string.Format("RF Magnitude Correction data unrepeatable at {0:f6} MHz", iqFreq / 1e6);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
                            passStatus = false;
                        }

                        k--;
                        PauseService.Check(this);

                    }

                    // Errors raised during the row are checked and then cleared, so the check
                    // after the row loop sees only errors from the restore commands.
                    MxgUtilities.checkInstErrors(mDut);
                    mDut.ClearErrorQueue();

                    passStatus = passStatus && !aborted;

                    if (passStatus)
                    {
                        // The phase row is derived from the averaged magnitudes of this row's
                        // numElements points.
                        phaseApproximation(rfMagnitudeFlatnessRatio, numElements, rfPhaseFlatnessTemp);

                        double rfGraphIndex = 0.0;

                        // Graph x values are point indices 0..numElements-1, not frequencies.
                        for (k = 0; k < numElements; k++)
                        {
                            rfGraphIndex = k;
                            GraphingService.AddPointToCurve(graphProp_mag, curveProp_mag[j], rfGraphIndex, rfMagnitudeFlatnessRatio[k]);
                            GraphingService.AddPointToCurve(graphProp_phas, curveProp_phas[j], rfGraphIndex, rfPhaseFlatnessTemp[k]);
                        }

                        //Initialize and array the size of where the calibration points are to be stored
                        MxgUtilities.initList(rfMagnitudeFlatness, numElements, 0.0);
                        // GetRange copies the first numElements ratios, so the cal row length
                        // equals the number of grid points swept.
                        rfMagnitudeFlatness = rfMagnitudeFlatnessRatio.GetRange(0, numElements);
                        rfMagnitudeFlatnessString = "BB: RF FLATNESS MAGNITUDE " + j;
                        mDut.WriteCalArray(rfMagnitudeFlatnessString, rfMagnitudeFlatness);

                        //Initialize and array the size of where the calibration points are to be stored
                        MxgUtilities.initList(rfMagnitudeFlatness, numElements, 0.0);
                        // The same list variable is reused to carry the phase row into its own cal
                        // array.
                        rfMagnitudeFlatness = rfPhaseFlatnessTemp.GetRange(0, numElements);
                        rfPhaseFlatnessString = "BB: RF FLATNESS PHASE " + j;
                        mDut.WriteCalArray(rfPhaseFlatnessString, rfMagnitudeFlatness);

                        // Increment main progress bar after each row of cal
                        IncrementProgress();
                    }
                    else
                    {
                        carrierFreq_MHz = iqFreq / 1e6;
                        logMessage = "Error During Coarse RF Flatness Alignment Procedure at Midband Freq: " + carrierFreq_MHz.ToString() + " MHz";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                        // Increment main progress bar after each row of cal
                        IncrementProgress();
                    }

                }

            }//End for(j = 0; (j < NUM_RF_FLATNESS_ROWS) && (passStatus != false) && (!aborted); j++)

            // Restores the closed loop, auto attenuation and zero offset whatever the outcome of
            // the rows.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
            mDut.WriteDevice("POW:ATT:AUTO ON");
            command = ":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0";
            mDut.WriteDevice(command);

            // Turn off and discard the AWG file
            mDut.WriteDevice("RAD:ARB:STATE OFF");
            // Removes the waveform from memory. measRfFineFlatness calls createDcIqArbFile again
            // at its own start.
            mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

            MxgUtilities.checkInstErrors(mDut);
            mDut.ClearErrorQueue();

            // Errors were only cleared here, so passStatus still reflects the row results.
            passStatus = passStatus && !aborted;

            if (passStatus)
            {
                logMessage = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
                // The refresh makes the newly written coarse rows take effect before the baseband
                // and fine stages measure.
                mDut.RefreshCals();

                logMessage = "*** measRfFlatness() passStatus -> PASSED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }
            else
            {
                logMessage = "*** measRfFlatness() passStatus -> FAILED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }

            return passStatus;

        } // End measRfFlatness


        //*****************************************************************************
        // Function: measRfFineFlatness
        //
        // This function measures RF fine flatness
        //*****************************************************************************
        protected virtual bool measRfFineFlatness(AbusMeas logAbusNodeMeasObj, List<double> rfChainIndex, List<double> midVernierPower, List<double> midVernierVolts, List<double> sensitivity, int numRfChainElements, List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements, MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            // Refines the coarse RF rows with internal channel corrections on. For each row it
            // reads the coarse magnitudes back, then sweeps the grid once with the carrier moved
            // in 160 MHz hops. After each hop a reference is measured at the previous grid point,
            // and the correction reached there is carried forward. The residual is added to the
            // coarse value in dB. The first point after each new reference must agree with the
            // previous point within 0.4 dB. Edge points beyond the offset range are filled by
            // linear extrapolation.
            bool passStatus = true, aborted = false;
            // atSegStart and atSegEnd mark points below or above the segment. newReference forces
            // a reference measurement after every carrier move. checkCrossover arms the continuity
            // test for the first point on that new reference.
            bool atSegStart = true, newReference = true, checkCrossover = false;
            // awgOffsetClipped is set when a point needs more than ±80 MHz of offset. fixSegStart
            // records that this happened below the segment start, so the extrapolation runs later.
            bool awgOffsetClipped = false, atSegEnd = false, fixSegStart = false;
            string command, logMessage, midFreqIndexString;
            string rfMagnitudeFlatnessString = "", rfPhaseFlatnessString = "";
            int rfIndexSize = 3;
            int j = 0, k = 0;
            // clipIndex holds the index of the most recent clipped point below or above the
            // segment. The start-side extrapolation fires two points after it.
            int numElements = 0, clipIndex = 0;
            double iqFreq = 0, segPower = 0, refPowerDb = 0, midFreq = 0, maxFreq = 0;
            double segStart = 0, segEnd = 0, measFreq = 0, powerDb = 0;
            // segFreq starts at 1.0e9 Hz, the carrier set before the row loop. noCorrectionFreq
            // names one grid frequency whose coarse value is left unchanged.
            double segFreq = 1.0e9, awgOffset = 0, noCorrectionFreq = 0, crossoverCorrection = 0, lastFreqChange = 0;
            // This is the same ±80 MHz offset limit as the coarse pass. Carrier hops are twice
            // this limit.
            double maxAwgOffset = 8.0e7; /* max AWG offset range*/
            // minCorrectionDb and maxCorrectionDb track the range of fine corrections since the
            // last reference and are logged when the carrier hops.
            double fineCorrectionDb = 0, coarseCorrectionDb = 0, minCorrectionDb = 0, maxCorrectionDb = 0;
            double refFreq = 0, refOffset = 0, freqMHz = 0;
            List<double> midFreqIndex = new List<double>();
            List<double> bandFreqs = new List<double>();
            List<double> rfMagnitudeFlatnessRatio = new List<double>();
            List<double> rfPhaseFlatnessTemp = new List<double>();
            List<double> rfMagnitudeFlatness = new List<double>();

            // Initialize arrays
            MxgUtilities.initArray(midFreqIndex, rfIndexSize, 0.0);
            MxgUtilities.initArray(bandFreqs, NUM_RF_FLATNESS_ROWS, 0.0);
            MxgUtilities.initArray(rfMagnitudeFlatnessRatio, NUM_RF_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(rfPhaseFlatnessTemp, NUM_RF_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(rfMagnitudeFlatness, NUM_RF_FLATNESS_COLS, 0.0);

            //Read the midpoints of the bands
            bandFreqs = GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");

            // Convert the frequency to Hz
            MiscUtils.convertFreqArrayToHz(bandFreqs, NUM_RF_FLATNESS_ROWS);

            // Create ARB file
            passStatus = createDcIqArbFile() && passStatus;

            // Set carrier to the starting frequency
            mDut.Frequency_MHz = segFreq / 1e6;

            // Sets the offset to 100 and then 0 before the sweep, the same sequence the other RF
            // stages use.
            command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            mDut.WriteDevice(command);
            command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            mDut.WriteDevice(command);

            // With corrections on, each measured deviation is what remains after the coarse
            // values, and the loop adds it to them. The coarse pass measures with corrections off.
            command = "DM:INT:CHAN:CORR:STATE ON";
            mDut.WriteDevice(command);

            // Opens the ALC loop for the whole fine pass; the loop is closed again after the row
            // loop.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);

            // Wait for the instrument to settle
            mDut.OperationComplete();

            //Setup stimulus response results
            gp.IXYGraphProperties graphProp_mag = GraphingService.GetGraphProperties();
            gp.IXYGraphProperties graphProp_phas = GraphingService.GetGraphProperties();
            gp.IXYCurveProperties[] curveProp_mag = new gp.IXYCurveProperties[NUM_RF_FLATNESS_ROWS];
            gp.IXYCurveProperties[] curveProp_phas = new gp.IXYCurveProperties[NUM_RF_FLATNESS_ROWS];

            // Both strings passed are identical, so the differing (Title, Name) and (Name, Title)
            // parameter orders of the two graph helpers make no difference here.
            CreateRfMagnitudeFlatnessGraph(graphProp_mag, curveProp_mag, "BB RF FINE FLATNESS MAGNITUDE - FINE vs Index", "BB RF FINE FLATNESS MAGNITUDE - FINE vs Index");
            CreateRfPhaseFlatnessGraph(graphProp_phas, curveProp_phas, "BB RF FLATNESS PHASE - FINE vs Index", "BB RF FLATNESS PHASE - FINE vs Index");

            // Stops after the first failed row; later rows keep their coarse values.
            for (j = 0; (j < NUM_RF_FLATNESS_ROWS) && (passStatus != false) && (!aborted); j++)
            {
                //Read cal arrays from MXG
                midFreqIndexString = string.Format("BB: RF FLATNESS INDEX " + j); // BB: RF FLATNESS INDEX 0
                // The same names are used to read the coarse row and to write the fine result back
                // over it.
                rfMagnitudeFlatnessString = string.Format("BB: RF FLATNESS MAGNITUDE " + j); // BB: RF FLATNESS MAGNITUDE 0
                rfPhaseFlatnessString = string.Format("BB: RF FLATNESS PHASE " + j);  // BB: RF FLATNESS PHASE 0

                midFreqIndex = GetCalArrayForRead(midFreqIndexString);
                //Convert the array to Hz
                MiscUtils.convertFreqArrayToHz(midFreqIndex, rfIndexSize);

                MxgUtilities.initArray(rfMagnitudeFlatnessRatio, NUM_RF_FLATNESS_COLS, 0.0);

                MxgUtilities.initArray(rfPhaseFlatnessTemp, NUM_RF_FLATNESS_COLS, 0.0);

                //Read the coarse magnitude correction array
                rfMagnitudeFlatnessRatio = GetCalArrayForRead(rfMagnitudeFlatnessString);

                // Status log statements
                logMessage = midFreqIndexString;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                // The midpoint is snapped exactly as in the coarse pass; here it only gates
                // whether the row is processed.
                midFreq = midFreqIndex[0] + MiscUtils.pround((midFreqIndex[1] - midFreqIndex[0]) / 2 / midFreqIndex[2], 0) * midFreqIndex[2];
                // maxFreq is kept so the write decision after the sweep can apply the same range
                // test.
                maxFreq = MxgUtilities.getMaxFreq(mDut);
                if (midFreq <= maxFreq)
                {
                    if (j == 0)
                    {
                        // Row 0 starts the carrier 80 MHz into the row. Its lowest points
                        // therefore need at most -80 MHz of offset and are never clipped.
                        segStart = midFreqIndex[0] + maxAwgOffset;
                    }
                    else
                    {
                        segStart = MiscUtils.maxValue(midFreqIndex[0], bandFreqs[j - 1]);
                    }

                    if (j == (NUM_RF_FLATNESS_ROWS - 1))
                    {
                        segEnd = MiscUtils.minValue(midFreqIndex[1], bandFreqs[j]);
                    }
                    else
                    {
                        segEnd = MiscUtils.minValue(midFreqIndex[1], bandFreqs[j] - 1.0e3);
                    }

                    //Initialize segment state
                    atSegStart = false;
                    // Per-row state is reset here. segFreq and lastFreqChange carry over from the
                    // previous row, so the first point of a new row usually triggers a retune.
                    atSegEnd = false;
                    newReference = true;
                    checkCrossover = false;
                    fineCorrectionDb = 0;
                    numElements = 0;
                    clipIndex = 0;
                    fixSegStart = false;

                    iqFreq = midFreqIndex[0];

                    // For each IQ frequency
                    for (; (iqFreq <= midFreqIndex[1] && (!aborted)); iqFreq = iqFreq + midFreqIndex[2])
                    {
                        // A point outside [segStart, segEnd] keeps the carrier pinned at the
                        // nearer edge and reaches iqFreq through the offset.
                        if ((iqFreq < segStart) || (iqFreq > segEnd))
                        {
                            // Outside the segment, the carrier stays at the segment edge and the AWG offset covers the rest
                            segFreq = MiscUtils.clip(iqFreq, segStart, segEnd);

                            // Above the segment, noCorrectionFreq is set to segEnd. The iqFreq
                            // values here are all greater than segEnd, so they still receive
                            // corrections.
                            if (segFreq == segEnd)
                            {
                                noCorrectionFreq = segEnd;
                                atSegEnd = true;
                            }
                            else if (segFreq == segStart)
                            {
                                noCorrectionFreq = 0.0;
                                atSegStart = true;
                            }

                            // True when the needed offset exceeds ±80 MHz. Example: segStart 100e6
                            // and iqFreq 15e6 need -85e6, which clips to -80e6.
                            awgOffsetClipped = !(iqFreq - segFreq == MiscUtils.clip(iqFreq - segFreq, -maxAwgOffset, maxAwgOffset));
                            if (awgOffsetClipped)
                            {
                                // clipIndex records this point's index so the start-side
                                // extrapolation can tell when the first two unclipped points after
                                // it have been measured.
                                clipIndex = numElements;
                            }
                            awgOffset = MiscUtils.clip(iqFreq - segFreq, -maxAwgOffset, maxAwgOffset);
                        }
                        else
                        {
                            atSegStart = false;
                            atSegEnd = false;

                            // Move the carrier when the AWG offset range is exceeded
                            if (iqFreq > segFreq + maxAwgOffset)
                            {
                                // The last point still reachable from the old carrier keeps its
                                // coarse value. The carrier then hops up 160 MHz, clipped to the
                                // segment.
                                noCorrectionFreq = segFreq + maxAwgOffset;
                                segFreq = MiscUtils.clip(segFreq + 2.0 * maxAwgOffset, segStart, segEnd);
                                // The hop is pulled back until the carrier is within 80 MHz of the
                                // previous grid point. Example: carrier 1.0e9, step 2e6 and iqFreq
                                // 1.082e9 hop to 1.16e9, which is exactly 80e6 above 1.08e9, so
                                // the hop stays there.
                                while (Math.Abs(segFreq - (iqFreq - midFreqIndex[2])) > maxAwgOffset)
                                {
                                    segFreq = segFreq - midFreqIndex[2];
                                }

                                // Logs the correction range reached on the old carrier before the
                                // new reference resets it.
                                logMessage = string.Format("Segment Fine Correction Min: {0,-7:f4}", minCorrectionDb);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                                logMessage = string.Format("Segment Fine Correction Max: {0,-7:f4}", maxCorrectionDb);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                            }

                            // Inside the segment the offset is normally within range. The flag is
                            // still recomputed so the end-side extrapolation sees the current
                            // state.
                            awgOffsetClipped = !(iqFreq - segFreq == MiscUtils.clip(iqFreq - segFreq, -maxAwgOffset, maxAwgOffset));
                            awgOffset = MiscUtils.clip(iqFreq - segFreq, -maxAwgOffset, maxAwgOffset);
                        }

                        // fixSegStart stays set until the extrapolation runs, even after
                        // atSegStart clears.
                        if (atSegStart && awgOffsetClipped)
                        {
                            fixSegStart = true;
                        }

                        // Every carrier move sets the level from the interpolated mid-vernier
                        // table, with the attenuator unlocked only during the set. It also forces
                        // a new reference.
                        if (segFreq != lastFreqChange)
                        {
                            segPower = MxgUtilities.interpolateArray(segFreq, rfChainIndex, midVernierPower, numRfChainElements);

                            // Prepare the mixer paths for a change in frequency
                            preFreqChange();

                            // Change the frequency
                            mDut.Frequency_MHz = segFreq / 1e6;

                            // Adjust the mixer paths after a change in frequency
                            postFreqChange();

                            // Lock rough amplitude with settings
                            mDut.WriteDevice("POW:ATT:AUTO ON");
                            mDut.Amplitude_dBm = segPower;
                            mDut.WriteDevice("POW:ATT:AUTO OFF");

                            // Save the last frequency
                            lastFreqChange = segFreq;
                            // Any retune, including the first point of each row, causes a fresh
                            // reference measurement below.
                            newReference = true;

                            freqMHz = segFreq / 1e6;
                            logMessage = "\nSegment CW Frequency: " + freqMHz.ToString() + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                        }

                        if (newReference)
                        {
                            // Below the segment, the reference sits 80 MHz above the pinned
                            // carrier and the correction restarts from 0 dB. Example: segStart
                            // 90e6 gives refFreq 170e6 and refOffset 80e6, provided segEnd is
                            // higher.
                            if (atSegStart)
                            {
                                refFreq = MiscUtils.clip(segFreq + maxAwgOffset, segStart, segEnd);
                                refOffset = refFreq - segFreq;
                                command = ":RAD:ARB:BAS:FREQ:OFFS:NLIM " + refOffset.ToString();
                                crossoverCorrection = 0.0;
                            }
                            else
                            {
                                // Otherwise the reference is the previous grid point, now reached
                                // by offset from the new carrier. crossoverCorrection carries that
                                // point's fine correction, so the new section continues from the
                                // value it had.
                                refFreq = MiscUtils.clip(iqFreq - midFreqIndex[2], segStart, segEnd);
                                refOffset = refFreq - segFreq;
                                command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + refOffset.ToString());
                                crossoverCorrection = fineCorrectionDb;
                                checkCrossover = true;
                            }

                            mDut.WriteDevice(command);

                            // Wait for the instrument to settle
                            mDut.OperationComplete();
                            MiscUtils.sleep(10);

                            // The integrator is brought into range at every new reference, not
                            // just once per row.
                            passStatus = powerSearch(iqAlcModMinimizeOffsetIterationObj) && passStatus;

                            mDut.OperationComplete();

                            // Warmup measurement at the reference frequency
                            measPowerDb(logAbusNodeMeasObj, refFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                            // Follows a discarded warm-up reading. The reference power is then
                            // measured after a 1500 ms settle.
                            MiscUtils.sleep(1500);

                            // These sentinels make the first correction after the reference both
                            // the new minimum and the new maximum.
                            minCorrectionDb = 100000.0;
                            maxCorrectionDb = -100000.0;

                            // Measure the reference power
                            refPowerDb = measPowerDb(logAbusNodeMeasObj, refFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                            freqMHz = refFreq / 1e6;
                            logMessage = "Segment Reference Frequency: " + freqMHz.ToString() + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                            logMessage = string.Format("Segment Reference Power: {0,-7:f4}", refPowerDb) + " dBm";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                            logMessage = "Index\t   Freq\tMeas Power\t  Coarse  \t   Fine   \tCoarse +\tCrossover";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                            logMessage = "  #  \t   (MHz)\t  (dBm) \tCorrection\tCorrection\t  Fine  \tCorrection";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                            newReference = false;
                        }

                        // The offset for the current point is sent on every iteration, unlike the
                        // coarse pass, which sends it only on change.
                        command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + awgOffset.ToString());
                        mDut.WriteDevice(command);

                        // Wait for the instrument to settle
                        mDut.OperationComplete();
                        // A 50 ms settle follows every offset change before the power reading.
                        MiscUtils.sleep(50);

                        // Measurement frequency for the detector corrections around 3 GHz
                        if ((segEnd == 3.0e9) && (iqFreq > 3.0e9))
                        {
                            measFreq = 3.0e9;
                        }
                        else if ((segStart == 3.000001e9) && (iqFreq < 3.000001e9))
                        {
                            measFreq = 3.000001e9;
                        }
                        else
                        {
                            // Detector tables are looked up at the point's frequency clipped into
                            // the segment, so points beyond an edge use the edge's table entries.
                            measFreq = MiscUtils.clip(iqFreq, segStart, segEnd);
                        }

                        // Measure the power
                        powerDb = measPowerDb(logAbusNodeMeasObj, measFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                        // The first point after a new reference must match the correction of the previous segment
                        if (checkCrossover)
                        {
                            // fineCorrectionDb still holds the previous point's value, which was
                            // measured on the old reference. A jump above 0.4 dB across the
                            // carrier hop fails the row. Example: previous 0.30 dB against a new
                            // -2.00 - (-2.05) + 0.30 = 0.35 dB passes.
                            if (Math.Abs(fineCorrectionDb - (refPowerDb - powerDb + crossoverCorrection)) > 0.4)
                            {
                                logMessage = "Segment Crossover Correction magnitude violation.";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                                passStatus = false;
                            }
                            checkCrossover = false;
                        }

                        // The residual relative to the current reference, shifted by the
                        // correction the reference point already had. Example: ref -2.00 dBm,
                        // measured -2.05 dBm and carry 0.30 dB give 0.35 dB.
                        fineCorrectionDb = refPowerDb - powerDb + crossoverCorrection;

                        if (fineCorrectionDb < minCorrectionDb)
                        {
                            minCorrectionDb = fineCorrectionDb;
                        }
                        if (fineCorrectionDb > maxCorrectionDb)
                        {
                            maxCorrectionDb = fineCorrectionDb;
                        }

                        // Add the fine correction to the coarse correction
                        coarseCorrectionDb = MiscUtils.linearToDb(rfMagnitudeFlatnessRatio[numElements], false);
                        // The point equal to noCorrectionFreq keeps its coarse ratio. Every other
                        // point gets the coarse dB plus the fine dB: +0.20 and +0.10 store +0.30
                        // dB as a ratio.
                        if (iqFreq != noCorrectionFreq)
                        {
                            rfMagnitudeFlatnessRatio[numElements] = MiscUtils.dbToLinear(coarseCorrectionDb + fineCorrectionDb, false);
                        }

                        // Extrapolate the points at the segment start that were beyond the AWG offset range
                        if (fixSegStart && !awgOffsetClipped && (clipIndex == numElements - 2))
                        {
                            // This fires at the second unclipped point after the last clipped one
                            // below the segment. Every index from numElements-2 down to 0 is
                            // replaced by a straight-line extension of its two upper neighbours:
                            // 1.02 and 1.03 above give 1.01, then 1.00, and so on.
                            for (k = numElements - 2; k >= 0; k--)
                            {
                                rfMagnitudeFlatnessRatio[k] = rfMagnitudeFlatnessRatio[k + 1] - (rfMagnitudeFlatnessRatio[k + 2] - rfMagnitudeFlatnessRatio[k + 1]);
                            }
                            fixSegStart = false;
                        }

                        // Extrapolate the points at the segment end that are beyond the AWG offset range
                        if (atSegEnd && awgOffsetClipped)
                        {
                            // Above the segment with the offset clipped, the point is extrapolated
                            // from the two points before it: 1.00 then 1.01 give 1.02. This needs
                            // at least two earlier points in the row.
                            rfMagnitudeFlatnessRatio[numElements] = rfMagnitudeFlatnessRatio[numElements - 1] - (rfMagnitudeFlatnessRatio[numElements - 2] - rfMagnitudeFlatnessRatio[numElements - 1]);
                        }

                        logMessage = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}\t,{4,-7:f4}\t,{5,-7:f4}\t,{6,-7:f4}",
                            numElements, iqFreq / 1e6, powerDb, coarseCorrectionDb, fineCorrectionDb, coarseCorrectionDb + fineCorrectionDb, crossoverCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);

                        // numElements indexes the row's coarse list, which was read back from the
                        // instrument. The row's grid must not exceed that list's length.
                        numElements++;
                        PauseService.Check(this);
                    }

                    logMessage = string.Format("Segment Fine Correction Min: {0,-7:f4}", minCorrectionDb);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                    logMessage = string.Format("Segment Fine Correction Max: {0,-7:f4}", maxCorrectionDb);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                }//End if (midFreq <= maxFreq)

                // Instrument errors are checked after every row here, so an error ends the row
                // loop.
                passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus;
                // Rows skipped for exceeding the maximum frequency write nothing. Their coarse
                // rows stay as written by measRfFlatness.
                if (passStatus && (midFreq <= maxFreq))
                {
                    // The phase is recomputed from the combined coarse and fine magnitudes,
                    // replacing the coarse phase row.
                    phaseApproximation(rfMagnitudeFlatnessRatio, numElements, rfPhaseFlatnessTemp);

                    double rfGraphIndex = 0;

                    for (k = 0; k < numElements; k++)
                    {
                        rfGraphIndex = k;
                        GraphingService.AddPointToCurve(graphProp_mag, curveProp_mag[j], rfGraphIndex, rfMagnitudeFlatnessRatio[k]);
                        GraphingService.AddPointToCurve(graphProp_phas, curveProp_phas[j], rfGraphIndex, rfPhaseFlatnessTemp[k]);
                    }

                    //Initialize and array the size of where the calibration points are to be stored
                    MxgUtilities.initList(rfMagnitudeFlatness, numElements, 0.0);
                    rfMagnitudeFlatness = rfMagnitudeFlatnessRatio.GetRange(0, numElements);

                    mDut.WriteCalArray(rfMagnitudeFlatnessString, rfMagnitudeFlatnessRatio);

                    MxgUtilities.initList(rfMagnitudeFlatness, numElements, 0.0);
                    rfMagnitudeFlatness = rfPhaseFlatnessTemp.GetRange(0, numElements);

                    // The phase row written is the first numElements entries of the recomputed
                    // phase.
                    mDut.WriteCalArray(rfPhaseFlatnessString, rfMagnitudeFlatness);
                }
                else if (!passStatus)
                {
                    freqMHz = segFreq / 1.0e6;
                    logMessage = "Error During Fine RF Flatness Alignment Procedure at CW Freq: " + freqMHz.ToString() + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                }

                // Increment main progress bar after each row of cal
                IncrementProgress();

            }//End for(j = 0; (j < NUM_RF_FLATNESS_ROWS) && (passStatus != false) && (!aborted); j++)

            // Disable the correction state after the cal completes
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);

            // Zeroes the offset and switches both correction states off before the waveform is
            // deleted.
            command = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            mDut.WriteDevice(command);

            command = "DM:INT:CHAN:CORR:STATE OFF";
            mDut.WriteDevice(command);

            command = "DIAG:DM:INT:CHAN:CORR:FREQ:STATE OFF";
            mDut.WriteDevice(command);

            // Turn off and discard the AWG file
            command = "RAD:ARB:STATE OFF";
            mDut.WriteDevice(command);
            command = "MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'";
            mDut.WriteDevice(command);

            //Ensure no errors during this process
            passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus;

            // Only refresh calarrays in ASIC if there is no error.
            if (passStatus)
            {
                logMessage = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
                // Refreshes only on pass, so the fine rows take effect only if every processed row
                // passed.
                mDut.RefreshCals();

                logMessage = "*** measRfFineFlatness() passStatus -> PASSED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }
            else
            {
                logMessage = "*** measRfFineFlatness() passStatus -> FAILED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }

            return passStatus;

        } // End measRfFineFlatness


        //*****************************************************************************
        // Function: measBbFlatness
        //
        // This function performs flatness corrections to the baseband paths
        //*****************************************************************************
        protected virtual bool measBbFlatness(AbusMeas logAbusNodeMeasObj, List<double> rfChainIndex, List<double> midVernierPower, List<double> midVernierVolts, List<double> sensitivity, int numRfChainElements, List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements, MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            bool passStatus = true, aborted = false;
            string logMessage, command;
            int i = 0;
            int rfIndexSize = 3;
            // Set to the number of tones measured. It is both the length of the one-sided data and
            // the position just past the 0 Hz centre after mirroring.
            int iCorNegStart = 0;
            // jm = 2n-1 is the mirrored length; for example, n = 41 tones give 81 points.
            int jm = 0;// total number of mirrored points
            // All baseband measurements use this single carrier of 2.19e9 Hz. It is also the
            // frequency passed to measPowerDb for the detector table lookups.
            double carrierFreq_Hz = 2.19e9;
            double toneFreq = 0;
            double toneSetting = 0;
            double midPower = 0;
            // Tones below 2e6 Hz are played at 2e6 instead, so the 0 Hz grid point is measured at
            // 2 MHz.
            double minToneFreq = 2.0e6;
            double bbFreq = 0;
            double iPowerDb = 0;
            double qPowerDb = 0;

            List<double> iqIndexMidBand = new List<double>();
            List<double> Imetric = new List<double>();
            List<double> iiFlatnessPhase = new List<double>();
            List<double> Qmetric = new List<double>();
            List<double> qqFlatnessPhase = new List<double>();
            List<double> correctionValues = new List<double>();

            // Initialize arrays
            MxgUtilities.initArray(iqIndexMidBand, rfIndexSize, 0.0);
            MxgUtilities.initArray(Imetric, NUM_BB_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(iiFlatnessPhase, NUM_BB_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(Qmetric, NUM_BB_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(qqFlatnessPhase, NUM_BB_FLATNESS_COLS, 0.0);
            MxgUtilities.initArray(correctionValues, NUM_BB_FLATNESS_COLS, 0.0);

            // The array is read as start, end and step after conversion to Hz. Only end and step
            // drive the tone loop; start appears only in the logged frequencies.
            iqIndexMidBand = GetCalArrayForRead("BB: IQ FLATNESS INDEX");

            // Convert the frequency to Hz
            MiscUtils.convertFreqArrayToHz(iqIndexMidBand, rfIndexSize);

            preFreqChange();

            // Change the frequency
            mDut.Frequency_MHz = carrierFreq_Hz / 1e6;
            postFreqChange();

            // The nominal level at 2.19e9 Hz. The amplitude is set with the attenuator unlocked
            // and then lowered 5 dB with it locked.
            midPower = MxgUtilities.interpolateArray(carrierFreq_Hz, rfChainIndex, midVernierPower, numRfChainElements);

            // Lock rough amplitude
            mDut.WriteDevice("POW:ATT:AUTO ON");
            mDut.Amplitude_dBm = (midPower);
            mDut.WriteDevice("POW:ATT:AUTO OFF");

            // Backoff nominal power to allow for BB flatness and ALC overdrive gain
            mDut.Amplitude_dBm = (midPower - 5.0);
            // Opens the ALC loop for the coarse pass; it is opened again with the same setting
            // before the fine pass.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);

            command = ":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0";
            mDut.WriteDevice(command);

            // Corrections are turned off, the diagnostic command is sent, and corrections are
            // turned on again. The coarse pass sends "118,2,0" here and the fine pass sends
            // "118,3,0".
            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");
            mDut.WriteDevice("DIAG:FMWR:TEST 118,2,0");
            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE ON");

            // Tone at the minimum tone frequency
            command = string.Format("RAD:ARB:GPL:TONE I, " + minToneFreq);
            // A first tone is playing before the power search, so the integrator is brought into
            // range with signal present.
            mDut.WriteDevice(command);

            // Wait for the command to be processed
            mDut.OperationComplete();


            // Brings the integrator into range once for the whole coarse tone sweep.
            passStatus = powerSearch(iqAlcModMinimizeOffsetIterationObj) && passStatus;

            // Also performs a warmup measurement
            measPowerDb(logAbusNodeMeasObj, carrierFreq_Hz, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

            // Settle the instrument
            mDut.OperationComplete();
            MiscUtils.sleep(500);

            // Setup IQ graphs for magnitude and phase correction
            gp.IXYGraphProperties graphProp_mag = GraphingService.GetGraphProperties();
            gp.IXYGraphProperties graphProp_phas = GraphingService.GetGraphProperties();
            gp.IXYCurveProperties[] curveProp_mag = new gp.IXYCurveProperties[4];
            gp.IXYCurveProperties[] curveProp_phas = new gp.IXYCurveProperties[4];

            CreateIQMagnitudeFlatnessGraph(graphProp_mag, curveProp_mag, "BB IQ MAGNITUDE FLATNESS vs Index", "BB IQ MAGNITUDE FLATNESS vs Index");
            CreateIQPhaseFlatnessGraph(graphProp_phas, curveProp_phas, "BB IQ PHASE FLATNESS vs Index", "BB IQ PHASE FLATNESS vs Index");

            logMessage = "\n\n Coarse Baseband IQ Flatness Correction -> Begin\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = "Index\t  bbFreq\tiMagnitude\tqMagnitude";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = "  #  \t  (MHz) \t  (dB)\t  (dB)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

            i = 0;
            toneFreq = 0.0;

            // Example: end 80e6 and step 2e6 give tones at 0, 2e6, …, 80e6, that is 41 points,
            // leaving i = 41. The loop ends early if passStatus is false.
            for (; toneFreq <= iqIndexMidBand[1] && (passStatus != false) && (!aborted); toneFreq += iqIndexMidBand[2])
            {
                if (toneFreq < minToneFreq)
                {
                    toneSetting = minToneFreq;
                }
                else
                {
                    toneSetting = toneFreq;
                }

                // I tone
                command = "RAD:ARB:GPL:TONE I, " + toneSetting;
                mDut.WriteDevice(command);
                mDut.OperationComplete();

                //Due to filtering settle time after frequency shift
                MiscUtils.sleep(50);

                // The power is stored negated. A tone that comes out 3.5 dB low is stored as +3.5,
                // which becomes the correction after the conversion below.
                Imetric[i] = -measPowerDb(logAbusNodeMeasObj, carrierFreq_Hz, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                // Q tone
                command = "RAD:ARB:GPL:TONE Q, " + toneSetting;
                mDut.WriteDevice(command);
                mDut.OperationComplete();

                //Due to filtering settle time after frequency shift
                MiscUtils.sleep(50);
                Qmetric[i] = -measPowerDb(logAbusNodeMeasObj, carrierFreq_Hz, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                bbFreq = iqIndexMidBand[0] + i * iqIndexMidBand[2] / 1e6;
                logMessage = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}", i, bbFreq, Imetric[i], Qmetric[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                // i counts the tones measured. It must stay small enough that the mirrored length
                // 2i-1 fits in the working lists.
                i++;

            }//for (; toneFreq <= iqIndexMidBand[1], toneFreq = toneFreq + iqIndexMidBand[2])

            mDut.OperationComplete();
            PauseService.Check(this);

            // Clear the errors from the commands encompassed by the above loop
            mDut.ClearErrorQueue();

            // These values are fixed by the coarse pass. The fine pass mirrors and normalizes with
            // the same lengths, so it must measure the same number of tones.
            iCorNegStart = i;
            jm = 2 * i - 1;
            // Mirrors the n one-sided values around index n-1. For n = 3, [a,b,c] becomes
            // [c,b,a,b,c], with the 0 Hz value a at the centre.
            shiftAndSymmetricMirror((Imetric), iCorNegStart);
            shiftAndSymmetricMirror((Qmetric), iCorNegStart);

            // Convert Dbm to Vrms
            convertDBmToVrms((Imetric), jm);
            // Converts the dB values to linear voltage. The normalization below divides by the
            // centre value, so the 0.224 scale factor cancels out.
            convertDBmToVrms((Qmetric), jm);

            // Divides by element jm/2, the 0 Hz point. [c,b,a,b,c] becomes [c/a, b/a, 1, b/a,
            // c/a].
            normalizeToCenter((Imetric), jm);
            normalizeToCenter((Qmetric), jm);

            // Approximates the phase flatness using a Hilbert transform of the log of the magnitude flatness
            phaseApproximation((Imetric), jm, iiFlatnessPhase);
            // Phase is estimated over the full mirrored span so that the Hilbert transform sees a
            // two-sided spectrum.
            phaseApproximation((Qmetric), jm, qqFlatnessPhase);

            // Log and accumulate data to graphs/cal arrays
            logMessage = "\nBaseband Magnitude and Phase Corrections --> Coarse\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = "Index\tbbFreq\tiMagnitude\t  iPhase\tqMagnitude\t  qPhase";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = "  #  \t(MHz) \t  (Mag)\t  (Rad) \t (Mag)\t  (rad)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

            // For plotting purposes only
            double bbGraphIndex = 0.0;

            // Shift the positive frequency half back to the start of the arrays
            for (i = 0; i < iCorNegStart; i++)
            {
                // Moves the positive half back to the front and zeroes its old slot. For n = 3,
                // [c',b',1,b',c'] becomes [1,b',c',0,0].
                Imetric[i] = Imetric[iCorNegStart + i - 1];
                Imetric[iCorNegStart + i - 1] = 0;

                // The phase arrays are realigned with the same index shift, so entry i of each
                // list refers to the same tone.
                iiFlatnessPhase[i] = iiFlatnessPhase[iCorNegStart + i - 1];
                iiFlatnessPhase[iCorNegStart + i - 1] = 0;

                Qmetric[i] = Qmetric[iCorNegStart + i - 1];
                Qmetric[iCorNegStart + i - 1] = 0;

                qqFlatnessPhase[i] = qqFlatnessPhase[iCorNegStart + i - 1];
                qqFlatnessPhase[iCorNegStart + i - 1] = 0;

                bbGraphIndex = i;
                // Coarse results go on curves 0 and 1 of each graph, with the tone index as x.
                GraphingService.AddPointToCurve(graphProp_mag, curveProp_mag[0], bbGraphIndex, Imetric[i]);
                GraphingService.AddPointToCurve(graphProp_mag, curveProp_mag[1], bbGraphIndex, Qmetric[i]);
                GraphingService.AddPointToCurve(graphProp_phas, curveProp_phas[0], bbGraphIndex, iiFlatnessPhase[i]);
                GraphingService.AddPointToCurve(graphProp_phas, curveProp_phas[1], bbGraphIndex, qqFlatnessPhase[i]);

                // The logged frequency is start plus i steps, converted to MHz.
                bbFreq = (iqIndexMidBand[0] + i * iqIndexMidBand[2]) / 1e6;
                logMessage = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}",
                    i, bbFreq, Imetric[i], iiFlatnessPhase[i], Qmetric[i], qqFlatnessPhase[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            }

            PauseService.Check(this);

            // Ensure no errors during this process
            passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus;

            // Finish populating the arrays
            if ((passStatus) && (!aborted))
            {
                // Writes the first n entries, one per tone from 0 Hz upward, to each of the four
                // baseband arrays.
                MxgUtilities.initList(correctionValues, iCorNegStart, 0.0);
                correctionValues = Imetric.GetRange(0, iCorNegStart);
                mDut.WriteCalArray("BB: I FLATNESS MAGNITUDE", correctionValues);

                MxgUtilities.initList(correctionValues, iCorNegStart, 0.0);
                correctionValues = iiFlatnessPhase.GetRange(0, iCorNegStart);
                mDut.WriteCalArray("BB: I FLATNESS PHASE", correctionValues);

                MxgUtilities.initList(correctionValues, iCorNegStart, 0.0);
                correctionValues = Qmetric.GetRange(0, iCorNegStart);
                mDut.WriteCalArray("BB: Q FLATNESS MAGNITUDE", correctionValues);

                MxgUtilities.initList(correctionValues, iCorNegStart, 0.0);
                correctionValues = qqFlatnessPhase.GetRange(0, iCorNegStart);
                mDut.WriteCalArray("BB: Q FLATNESS PHASE", correctionValues);
            }

            // Ensure no errors during this process
            passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus;

            // If they pass, then refresh the calarrays in the ASIC
            if (passStatus)
            {
                logMessage = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
                // The refresh makes the coarse baseband corrections active, so the fine pass
                // measures only the error that remains after them.
                mDut.RefreshCals();

                logMessage = "\n*** measBbFlatness Coarse passStatus: Passed ***\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }
            else
            {
                logMessage = "\n*** measBbFlatness Coarse passStatus: Failed ***\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }
            // One progress step is taken after the coarse pass and another after the fine pass.
            IncrementProgress();

            //////////////////Fine tuned iq flatness correction to catch residual iq correction///////////////////
            preFreqChange();

            // Change the frequency
            mDut.Frequency_MHz = carrierFreq_Hz / 1e6;
            postFreqChange();

            // Repeats the coarse setup: the level is set at midPower with the attenuator unlocked,
            // then lowered 5 dB with it locked, and the loop is opened.
            mDut.WriteDevice("POW:ATT:AUTO ON");
            mDut.Amplitude_dBm = (midPower);
            mDut.WriteDevice("POW:ATT:AUTO OFF");
            mDut.Amplitude_dBm = (midPower - 5.0);
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);

            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");
            mDut.WriteDevice("DIAG:FMWR:TEST 118,3,0");
            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE ON");

            command = "RAD:ARB:GPL:TONE I, " + minToneFreq;
            mDut.WriteDevice(command);

            mDut.OperationComplete();
            MiscUtils.sleep(10);

            // The integrator is brought into range again after the corrections and the diagnostic
            // setting changed.
            passStatus = powerSearch(iqAlcModMinimizeOffsetIterationObj) && passStatus;

            measPowerDb(logAbusNodeMeasObj, carrierFreq_Hz, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

            // Settle the instrument
            MiscUtils.sleep(1500);

            logMessage = "\n*** measBbFlatness() Fine -> Begin ***\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            logMessage = "Index\t  bbFreq\tiMagnitude\tqMagnitude";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = "  #  \t  (MHz) \t  (dB)\t  (dB)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

            i = 0;
            toneFreq = 0.0;

            // Steps the same tone grid as the coarse pass, so index i lines up with the coarse
            // values at the front of Imetric.
            for (; toneFreq <= iqIndexMidBand[1] && (passStatus != false) && (!aborted); toneFreq = toneFreq + iqIndexMidBand[2])
            {
                if (toneFreq < minToneFreq)
                {
                    toneSetting = minToneFreq;
                }
                else
                {
                    toneSetting = toneFreq;
                }

                mDut.WriteDevice(command);

                // I tone
                command = "RAD:ARB:GPL:TONE I, " + toneSetting;
                mDut.WriteDevice(command);
                mDut.OperationComplete();

                //Due to filtering settle time after frequency shift
                MiscUtils.sleep(50);
                // Errors from each tone change are cleared, so only later errors reach the error
                // checks after the loop.
                mDut.ClearErrorQueue();

                // Add the residual error to the coarse correction
                iPowerDb = -measPowerDb(logAbusNodeMeasObj, carrierFreq_Hz, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                // Imetric[i] still holds the coarse linear magnitude at this tone. Converted to dB
                // and combined with the residual, it gives a dB value in the form the conversion
                // below expects.
                Imetric[i] = MiscUtils.linearToDb(Imetric[i], false) + iPowerDb;

                // Q tone
                command = "RAD:ARB:GPL:TONE Q, " + toneSetting;
                mDut.WriteDevice(command);
                mDut.OperationComplete();

                //Due to filtering settle time after frequency shift
                MiscUtils.sleep(50);
                mDut.ClearErrorQueue();

                qPowerDb = -measPowerDb(logAbusNodeMeasObj, carrierFreq_Hz, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                // The same combination is applied to Q using its own coarse value and residual.
                Qmetric[i] = MiscUtils.linearToDb(Qmetric[i], false) + qPowerDb;

                bbFreq = (iqIndexMidBand[0] + i * iqIndexMidBand[2]) / 1e6;

                logMessage = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}", i, bbFreq, Imetric[i], Qmetric[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                i++;

                PauseService.Check(this);

            }//End for (; toneFreq <= iqIndexMidBand[1], toneFreq = toneFreq + iqIndexMidBand[2])

            // The combined values go through the same mirror, convert, normalize and phase
            // pipeline as the coarse data.
            shiftAndSymmetricMirror((Imetric), iCorNegStart);
            shiftAndSymmetricMirror((Qmetric), iCorNegStart);

            // Convert Dbm to Vrms
            convertDBmToVrms((Imetric), jm);
            convertDBmToVrms((Qmetric), jm);

            normalizeToCenter((Imetric), jm);
            normalizeToCenter((Qmetric), jm);

            // Approximates the phase flatness using a Hilbert transform of the log of the magnitude flatness
            phaseApproximation((Imetric), jm, iiFlatnessPhase);
            phaseApproximation((Qmetric), jm, qqFlatnessPhase);

            // Log and accumulate data to graphs/cal arrays
            logMessage = "\nBaseband Magnitude and Phase Corrections --> Fine\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = "Index\tbbFreq\tiMagnitude\t  iPhase\tqMagnitude\t  qPhase";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = "  #  \t(MHz) \t  (Mag)\t  (Rad) \t (Mag)\t  (rad)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

            // Shift the positive frequency half back to the start of the arrays
            for (i = 0; i < iCorNegStart; i++)
            {
                Imetric[i] = Imetric[iCorNegStart + i - 1];
                Imetric[iCorNegStart + i - 1] = 0;

                iiFlatnessPhase[i] = iiFlatnessPhase[iCorNegStart + i - 1];
                iiFlatnessPhase[iCorNegStart + i - 1] = 0;

                Qmetric[i] = Qmetric[iCorNegStart + i - 1];
                Qmetric[iCorNegStart + i - 1] = 0;

                qqFlatnessPhase[i] = qqFlatnessPhase[iCorNegStart + i - 1];
                qqFlatnessPhase[iCorNegStart + i - 1] = 0;

                bbGraphIndex = i;
                // Fine results go on curves 2 and 3 of each graph.
                GraphingService.AddPointToCurve(graphProp_mag, curveProp_mag[2], bbGraphIndex, Imetric[i]);
                GraphingService.AddPointToCurve(graphProp_mag, curveProp_mag[3], bbGraphIndex, Qmetric[i]);
                GraphingService.AddPointToCurve(graphProp_phas, curveProp_phas[2], bbGraphIndex, iiFlatnessPhase[i]);
                GraphingService.AddPointToCurve(graphProp_phas, curveProp_phas[3], bbGraphIndex, qqFlatnessPhase[i]);

                bbFreq = (iqIndexMidBand[0] + i * iqIndexMidBand[2]) / 1e6;
                logMessage = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}",
                    i, bbFreq, Imetric[i], iiFlatnessPhase[i], Qmetric[i], qqFlatnessPhase[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            }

            PauseService.Check(this);

            // Ensure no errors during this process
            passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus;

            // The fine pass rewrites only the magnitude arrays. The phase arrays written by the
            // coarse pass stay in place.
            if ((passStatus) && (!aborted))
            {
                MxgUtilities.initList(correctionValues, iCorNegStart, 0.0);
                correctionValues = Imetric.GetRange(0, iCorNegStart);
                mDut.WriteCalArray("BB: I FLATNESS MAGNITUDE", correctionValues);

                MxgUtilities.initList(correctionValues, iCorNegStart, 0.0);
                correctionValues = Qmetric.GetRange(0, iCorNegStart);
                mDut.WriteCalArray("BB: Q FLATNESS MAGNITUDE", correctionValues);
            }

            // The loop is closed, the diagnostic setting is sent again, corrections are switched
            // off and the tone waveform is removed.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);

            mDut.WriteDevice("DIAG:FMWR:TEST 118,3,0");

            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");
            mDut.WriteDevice("RAD:ARB:STATE OFF");
            mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

            // Ensure no errors during this process
            passStatus = !(MxgUtilities.checkInstErrors(mDut)) && passStatus;


            if (passStatus)
            {
                logMessage = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
                // The refresh runs only on pass, which activates the fine baseband magnitudes.
                mDut.RefreshCals();

                logMessage = "*** measBbFlatness() Fine passStatus -> PASSED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }
            else
            {
                logMessage = "*** measBbFlatness() Fine passStatus -> FAILED ***";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BasicFunctionality, logMessage);
            }

            IncrementProgress();

            return passStatus;

        } // End measBbFlatness


        //*****************************************************************************
        // Function: createDcIqArbFile
        //
        // This function creates an ARB tone table file
        //*****************************************************************************
        protected virtual bool createDcIqArbFile()
        {
            // Builds a tone-table command from fixed values and sends it to the instrument. It
            // returns false only when the instrument's error check reports an error afterwards.
            bool passStatus = false;
            string command;
            string logMessage="";
            uint filename = 0, payload = 0, storageRequired = 0, temporary1 = 0;
            double period = 3, toneFreq = 5e6, midAmplitudeDbMax = 45;
            double gplEndPoint = 0;
            gplEndPoint = toneFreq + 0.5;
            payload = (uint)gplEndPoint * (uint)period;
            storageRequired = payload ^ 0xB9EF63FFu;
            temporary1 = storageRequired * 1257U;
            filename = temporary1 ^ 0xDEADB38Fu;
            // The command fields are the computed filename, the tone frequency 5e6, the period 3,
            // and then midAmplitudeDbMax three times, separated by 0, 1 and 0.
            command = ":RAD:ARB:GPL:TTAB " + filename + "," + toneFreq + "," + period + "," + midAmplitudeDbMax + ",0," + midAmplitudeDbMax + ",1," + midAmplitudeDbMax + ",0";

            mDut.WriteDevice(command);

            // Check for errors
            passStatus = !(MxgUtilities.checkInstErrors(mDut));
            // Failure is logged at ErrorsOnly verbosity. The callers combine the returned flag
            // into their passStatus.
            if (!passStatus)
            {
                logMessage = "ARB file creation failed and generated an error message.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, logMessage);
            }

            return passStatus;

        }//End createDcIqArbFile


        //*****************************************************************************
        // Function: powerSearch
        //
        // This function brings the ALC loop integrator into range. It first runs minimizeOffset
        // from the current and the last read setting, then scans ALC_MOD_OFFSET_DAC in steps
        // of 50 to find a starting point for a final minimizeOffset.
        //*****************************************************************************
        protected virtual bool powerSearch(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            // Returns true at once if the integrator reading is already within ±2.5. Otherwise it
            // tries minimizeOffset from the iteration object's current setting, then from the
            // setting read back from the instrument. As a last resort it scans the DAC upward in
            // steps of 50 for a reading within ±10 and minimizes once more from there. Speedup is
            // chosen by frequency during the search and switched off at its end.
            bool passStatus = false;
            int iterations = 0, status = 0;
            double absMeas = 0.0;
            // The in-range threshold. The DAC scan accepts a starting point at four times this
            // value, ±10.
            double pwrLimit = 2.5;
            double startSetting = 0.0;
            double readSetting = 0.0;
            // The scan applies 50, 100, 150, … The log line before the scan shows the first value
            // with a loop reading of 0.
            double dacSetting = 50.0;
            double loopIntMeas = 0.0;
            double currentFreq = 0.0;
            string logMessage = "";

            // This single reading decides whether any search happens. When it is within the limit,
            // the DAC and speedup are left unchanged.
            absMeas = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MakeMeas());

            if (absMeas > pwrLimit)
            {
                currentFreq = mDut.Frequency_MHz;
                // Uses the same threshold rule as preFreqChange, but applied to the present
                // carrier.
                if (currentFreq > mSpeedupFreqMHz)
                {
                    mDut.SetALCSpeedUp(true);
                }
                else
                {
                    mDut.SetALCSpeedUp(false);
                }

                // startSetting is the setting the object already holds and readSetting is the DAC
                // value read from the instrument. The first attempt reapplies startSetting.
                startSetting = iqAlcModMinimizeOffsetIterationObj.SettingValue;
                readSetting = iqAlcModMinimizeOffsetIterationObj.ReadSetting();
                iqAlcModMinimizeOffsetIterationObj.ApplySetting(startSetting);
                // MeasValue is cleared before each minimizeOffset run, so the run starts from a
                // fresh reading.
                iqAlcModMinimizeOffsetIterationObj.MeasValue = 0.0;
                passStatus = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out iterations, out status);
                absMeas = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);

                // Retries when minimization failed or ended outside ±2.5.
                if (!passStatus || absMeas > pwrLimit)
                {
                    // Retry from the setting read back from the instrument
                    iqAlcModMinimizeOffsetIterationObj.SettingValue = readSetting;
                    iqAlcModMinimizeOffsetIterationObj.MeasValue = 0.0;
                    passStatus = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out iterations, out status);
                    absMeas = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);

                    // Both minimization attempts failed or ended outside ±2.5, so a DAC scan looks
                    // for a starting point.
                    if (!passStatus || absMeas > pwrLimit)
                    {
                        // Scan the DAC for a usable starting point
                        logMessage = "alcModDacOffsetDac: " + dacSetting.ToString() + "    alcLoopIntAbus: " + loopIntMeas.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

                        do
                        {
                            iqAlcModMinimizeOffsetIterationObj.ApplySetting(dacSetting);
                            MiscUtils.sleep(50);
                            loopIntMeas = iqAlcModMinimizeOffsetIterationObj.MakeMeas();
                            logMessage = "alcModDacOffsetDac: " + dacSetting.ToString() + "    alcLoopIntAbus: " + loopIntMeas.ToString();
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
                            // The increment follows the reading. When the loop exits, dacSetting
                            // is one step past the value applied last: a good reading at 300
                            // leaves the DAC at 300 and dacSetting at 350.
                            dacSetting += 50;
                            absMeas = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);
                        }
                        while (dacSetting < 4095 && absMeas > 4 * pwrLimit);

                        // The highest value the scan applies is 4050, which leaves dacSetting at
                        // 4100. A good reading found only at 4050 is therefore handled like an
                        // exhausted scan.
                        if (dacSetting < 4095)
                        {
                            // Slope and MeasValue are reset before the final minimization starts
                            // from the scanned DAC value.
                            iqAlcModMinimizeOffsetIterationObj.Slope = 0;
                            iqAlcModMinimizeOffsetIterationObj.MeasValue = 0.0;
                            passStatus = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out iterations, out status);
                        }

                        absMeas = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);

                        // Fails when the final run failed with a reading above 2.5, or when the
                        // scan ran past 4095. The log includes the current frequency in MHz.
                        if ((!passStatus && absMeas > pwrLimit) || dacSetting > 4095)
                        {
                            logMessage = "The ALC Adjustment failed at the current RF frequency.\nThis is usually caused by low RF power in digital mode\nwith the ALC off. Frequency: " + mDut.Frequency_MHz.ToString();
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, logMessage);
                            passStatus = false;
                        }
                    }
                }

                // Speedup is left off after any search, matching the state postFreqChange leaves.
                mDut.SetALCSpeedUp(false);
            }
            else
            {
                passStatus = true;
            }

            return passStatus;

        } // End powerSearch


        //*****************************************************************************
        // Function: measPowerDb
        //
        // This function measures power in dB at the input frequency
        //*****************************************************************************
        protected virtual double measPowerDb(AbusMeas logAbusNodeMeasObj, double freq, List<double> rfChainIndex, List<double> midVernierPower, List<double> midVernierVolts, List<double> sensitivity, int numRfChainElements)
        {
            // Turns a log detector voltage into dBm. It interpolates the nominal power, the slope
            // and the reference voltage at freq, then offsets the nominal power by (reading -
            // reference) / slope. It depends on measAbusSensitivity having filled midVernierVolts
            // and sensitivity.
            double power = 0, sens = 0, ref_ = 0, meas = 0, powerDb = 0;
            power = MxgUtilities.interpolateArray(freq, rfChainIndex, midVernierPower, numRfChainElements);
            sens = MxgUtilities.interpolateArray(freq, rfChainIndex, sensitivity, numRfChainElements);
            ref_ = MxgUtilities.interpolateArray(freq, rfChainIndex, midVernierVolts, numRfChainElements);
            meas = logAbusNodeMeasObj.MakeMeas();
            // Example: nominal -3 dBm, reference 1.20 V, reading 1.18 V and slope 0.01 V/dB give
            // -3 + (-0.02 / 0.01) = -5 dBm. An interpolated slope of 0 makes the double division
            // yield infinity or NaN rather than throw.
            powerDb = (power + (meas - ref_) / sens);

            return powerDb;

        } // End measPowerDb


        //*****************************************************************************
        // Function: setIqSystem
        //
        // This function sets the IQ system
        //*****************************************************************************
        private void setIqSystem(double freq, List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements)
        {
            // Sets the IQ modulator DACs for a carrier frequency. It clips the frequency into the
            // instrument range, finds the bracketing iqIndex pair, and linearly interpolates each
            // IQ cal list between them. The interpolated values are written to latches, except the
            // gain ratio, which is sent as a command. Only measRfFlatness calls it, on each
            // carrier change.
            string command = "";
            int i = 0;
            uint temp = 0;
            uint prelevel = 0, quad = 0;
            double maxFreq = mDut.MaxFrequency_MHz;
            double minFreq = mDut.MinFrequency_MHz;
            double gainRatio = 0;

            maxFreq = maxFreq * 1e6; // MHz to Hz
            minFreq = minFreq * 1e6; // MHz to Hz
            // Clipping keeps the interpolation within the instrument's frequency limits even for
            // carriers requested beyond them.
            freq = MiscUtils.clip(freq, minFreq, maxFreq);
            // Entries i and i+1 are both read below, so the returned index must be at most
            // iqIndex.Count - 2.
            i = MiscUtils.findIndexLowerBound(iqIndex, freq);

            // Latch values are written here
            prelevel = (uint)MiscUtils.linearInterpolate(freq, iqIndex[i], iqPrelevel[i], iqIndex[i + 1], iqPrelevel[i + 1]);
            mDut.WriteLatch("BB: PRE_LEVEL_REF_DAC", prelevel);

            temp = (uint)MiscUtils.linearInterpolate(freq, iqIndex[i], iqVblo[i], iqIndex[i + 1], iqVblo[i + 1]);
            mDut.WriteLatch("BB: VBLO_DAC", temp);

            quad = (uint)MiscUtils.linearInterpolate(freq, iqIndex[i], iqQuad[i], iqIndex[i + 1], iqQuad[i + 1]);
            mDut.WriteLatch("BB: QUAD_DAC", quad);

            temp = (uint)MiscUtils.linearInterpolate(freq, iqIndex[i], iqIOff[i], iqIndex[i + 1], iqIOff[i + 1]);
            mDut.WriteLatch("BB: SPIT_I_OFFSET_DAC", temp);

            temp = (uint)MiscUtils.linearInterpolate(freq, iqIndex[i], iqQOff[i], iqIndex[i + 1], iqQOff[i + 1]);
            mDut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", temp);

            //Keep IQ gain in observable I constant
            temp = (uint)mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            mDut.WriteLatch("BB: IQ_I_GAIN_DAC", temp);

            // The gain ratio stays a double and is sent in the command text with its default
            // formatting, not truncated like the latch values.
            gainRatio = MiscUtils.linearInterpolate(freq, iqIndex[i], iqGain[i], iqIndex[i + 1], iqGain[i + 1]);
            command = "DIAG:BBG:CAL:GAIN RATIO, " + gainRatio;
            mDut.WriteDevice(command);

        } //End setIqSystem


        //*****************************************************************************
        // Function: phaseApproximation
        //
        // This function approximates the phases corresponding to the magnitude
        // It does a hilbert transform on the log of the magnitude
        // This algorithm assumes the magnitude is flat in the surrounding few MHz
        //*****************************************************************************
        protected virtual void phaseApproximation(List<double> magnitudeFlatness, int numElements, List<double> phaseFlatness)
        {
            // Estimates phase from magnitude with a Hilbert transform of the log magnitude. The n
            // input points sit in the middle third of a 3n buffer. Both ends are extended with a
            // quadratic-fit growth ratio that fades, then the buffer is clamped to 0.001–1000 and
            // normalized to its maximum. After taking logs and transforming, the middle third of
            // the result becomes phaseFlatness[0..n-1].
            bool passStatus = true;
            bool removeSlope = false;
            string logMessage = "";
            int k = 0, numPoints = 0, extendStep = 0;
            // end_step sets how long the extension keeps the full growth ratio: a third of
            // numElements.
            double end_step = 3.0, freqmag = 0.0, max = 0.0;
            double[] kTemp = new double[3];
            // Three times numElements: the lower extension, the data and the upper extension, each
            // n long.
            double[] x = new double[(3 * numElements)];
            double[] y = new double[(3 * numElements)];
            double[] pointIndex = new double[(3 * numElements)];
            // A quadratic is fitted through four points at each end of the data, so numElements
            // must be at least 4.
            int numFitPoints = 4, fitOrder = 2;
            double[] xx = new double[numElements];
            double[] yy = new double[numElements];
            double[] yyPhase = new double[numElements];
            int revSlopeFit = 15;

            logMessage = "\n******* Phase Flatness *******";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);

            MxgUtilities.initArray(pointIndex, (3 * numElements), 0.0);
            MxgUtilities.initArray(y, (3 * numElements), 0.0);
            MxgUtilities.initArray(x, (3 * numElements), 0.0);
            MxgUtilities.initArray(kTemp, 2, 0.0);

            // Copy data in for 'x'
            for (k = 0; k < numElements; k++)
            {
                // The data occupies indices n to 2n-1, and the extensions fill the thirds on
                // either side.
                x[numElements + k] = magnitudeFlatness[k];
            }

            numPoints = 3 * numElements;
            // Example: n = 150 gives numPoints = 450 and extendStep = 50; the division truncates
            // through the int cast.
            extendStep = (int)(numElements / end_step);

            // 1) Fit the end of the magnitude spectrum
            if (passStatus)
            {
                for (k = 0; k < numPoints; k++)
                {
                    pointIndex[k] = k;
                }

                for (k = 0; k < numFitPoints; k++)
                {
                    // Takes the last four data points, indices 2n-4 through 2n-1, as the upper
                    // fit.
                    xx[k] = pointIndex[2 * numElements - numFitPoints + k];
                    yy[k] = x[2 * numElements - numFitPoints + k];
                }

                MiscUtils.polynomialCurvefit(xx, yy, numFitPoints, fitOrder, out kTemp);

                // The ratio of the last two fitted values gives the growth per step. Fitted values
                // of 1.02 and 1.01 give about 1.0099.
                freqmag = MiscUtils.evaluatePolynomial(kTemp, pointIndex[2 * numElements - 1], fitOrder) / MiscUtils.evaluatePolynomial(kTemp, pointIndex[2 * numElements - 2], fitOrder);
            }
            else
            {
                freqmag = magnitudeFlatness[numElements - 1] / magnitudeFlatness[numElements - 2];
            }

            // 2) RHP: Extend the magnitude spectrum
            for (k = 0; k < numElements; k++)
            {
                if (k < extendStep)
                {
                    // At k = 0 this reads index 2n-1, the last data point, so the extension joins
                    // the data without a gap.
                    x[2 * numElements + k] = x[2 * numElements + k - 1] * freqmag;
                }
                else
                {
                    // After extendStep points, the per-step factor decays as 1 + (g-1)/m. With g =
                    // 1.01 the factor is 1.01 at the first decayed point, then 1.005, then about
                    // 1.0033.
                    x[2 * numElements + k] = x[2 * numElements + k - 1] * (1 + (freqmag - 1) / (k - extendStep + 1));
                }
            }

            // 3) Fit the start of the magnitude spectrum
            if (passStatus)
            {
                for (k = 0; k < numFitPoints; k++)
                {
                    // The first four data points, indices n through n+3, serve as the lower fit.
                    xx[k] = pointIndex[numElements + k];
                    yy[k] = x[numElements + k];
                }

                MiscUtils.polynomialCurvefit(xx, yy, numFitPoints, fitOrder, out kTemp);

                // This ratio steps downward, from the first fitted value toward the second.
                freqmag = MiscUtils.evaluatePolynomial(kTemp, pointIndex[numElements], fitOrder) / MiscUtils.evaluatePolynomial(kTemp, pointIndex[numElements + 1], fitOrder);
            }
            else
            {
                freqmag = magnitudeFlatness[0] / magnitudeFlatness[1];
            }

            // 4) LHP: Extend the magnitude spectrum
            for (k = 0; k < numElements; k++)
            {
                if (k < extendStep)
                {
                    // At k = 0 this fills index n-1 from n, the first data point, and each later
                    // step moves one index lower.
                    x[numElements - k - 1] = x[numElements - k] * freqmag;
                }
                else
                {
                    x[numElements - k - 1] = x[numElements - k] * (1 + (freqmag - 1) / (k - extendStep + 1));
                }
            }

            // Clamping keeps every value between 0.001 and 1000, so the logarithm below stays
            // finite.
            for (k = 0; k < numPoints; k++)
            {
                // Make sure no zeros or low values
                if (x[k] < 0.001)
                {
                    x[k] = 0.001;
                }

                if (x[k] > 1000.0)
                {
                    x[k] = 1000.0;
                }
            }

            max = MiscUtils.maxValue((x));

            for (k = 0; k < numPoints; k++)
            {
                // Dividing by the maximum makes every log value zero or negative, with the peak at
                // 0.
                x[k] = x[k] / max;
                x[k] = System.Math.Log(x[k]);
            }

            // The transform covers all 3n points, so the extensions soften the edge effects on the
            // middle third.
            linHilbert((x), numPoints, (y));

            logMessage = string.Format("\nExtended Magnitude and Phase");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = string.Format("Index\tMagnitude\tPhase (rad)");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);

            for (k = 0; k < numPoints; k++)
            {
                logMessage = string.Format("{0:d}\t, {1,-6:f4}\t, {2,-6:f4}", k, x[k], y[k]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
            }

            // Backward shift
            for (k = 0; k < numElements; k++)
            {
                // Takes the middle third of the result, the phases at the original points, and
                // moves it to the front.
                y[k] = y[numElements + k];
                pointIndex[k] = k;
            }

            // Clears the other 2n entries so only the first n hold phase.
            for (k = 0; k < 2 * numElements; k++)
            {
                y[numElements + k] = 0;
            }

            // Slope removal
            if (removeSlope)
            {
                for (k = revSlopeFit; k < (numElements - revSlopeFit); k++)
                {
                    xx[k - revSlopeFit] = pointIndex[k];
                    yyPhase[k - revSlopeFit] = y[k];
                }

                fitOrder = 1;
                numFitPoints = numElements - 2 * revSlopeFit;
                MiscUtils.polynomialCurvefit(xx, yyPhase, numFitPoints, fitOrder, out kTemp);
            }

            logMessage = string.Format("\nMagnitude and Phase");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RawData, logMessage);
            logMessage = string.Format("Index\tMagnitude\tPhase (rad)\tMagnitude (dB)\tPhase (deg)");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);

            for (k = 0; k < numElements; k++)
            {
                if (removeSlope)
                {
                    // Subtract value at line and same point on curve fit object
                    phaseFlatness[k] = y[k] - MiscUtils.evaluatePolynomial(kTemp, (double)(k), 1);
                }
                else
                {
                    // phaseFlatness receives numElements entries and must already be at least that
                    // long.
                    phaseFlatness[k] = y[k];
                }

                // The log shows magnitude in dB as 20·log10 and phase in degrees: 0.01 rad appears
                // as about 0.573°.
                logMessage = string.Format("{0:d}\t, {1,-6:f4}\t, {2,-6:f4}\t, {3,-6:f4}\t, {4,-6:f4}",
                    k, magnitudeFlatness[k], phaseFlatness[k], (20 * Math.Log10(magnitudeFlatness[k])), (180 / Math.PI * phaseFlatness[k]));

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CommunicationAndData, logMessage);
            }
        } // End phaseApproximation

        //*****************************************************************************
        // Function: linHilbert
        //
        // This function computes a discrete Hilbert transform of x into y
        //*****************************************************************************
        protected virtual void linHilbert(double[] x, int numElements, double[] y)
        {
            // Computes a direct O(N²) discrete Hilbert transform. Each output gets -2·x[m] /
            // (π·(n-m)) summed over the inputs at odd index distances; even distances contribute
            // nothing.
            int n = 0;
            int m = 0;
            double pi = 3.14159265358979;

            MxgUtilities.initArray(y, numElements, 0.0);

            for (n = 1; n <= numElements; n++)
            {
                for (m = 1; m <= numElements; m++)
                {
                    // In C#, % keeps the sign of the dividend, so a distance of -1 gives -1. Odd
                    // distances on both sides therefore pass this test.
                    if ((n - m) % 2 != 0)
                    {
                        // At a distance of +1 the weight is -2/π ≈ -0.6366 and at -1 it is
                        // +0.6366, so the kernel is antisymmetric. For N = 450 the double loop
                        // runs 202,500 times.
                        y[n - 1] = y[n - 1] - x[m - 1] * 2.0 / (pi * (n - m));
                    }
                }
            }
        } // End linHilbert

        //*****************************************************************************
        // Function: shiftAndSymmetricMirror
        //
        // This function shifts the data to the upper half and mirrors it into the lower half
        //*****************************************************************************
        protected virtual void shiftAndSymmetricMirror(List<double> arrayPassed, int numElements)
        {
            // Mirrors n one-sided values around index n-1, using entries 0 to 2n-2, so the list
            // must hold at least 2n-1 entries. The first loop copies [0, n-1] to [n-1, 2n-2]. The
            // second loop fills [0, n-2] from the upper half.
            int i = 0;

            for (i = 0; i < numElements; i++)
            {
                // The copy runs from the top down. Index n-1 is read at i = 0, before it is
                // overwritten at i = n-1.
                arrayPassed[2 * (numElements - 1) - i] = arrayPassed[numElements - 1 - i];
            }

            for (i = 1; i < numElements; i++)
            {
                // Fills the lower half as the mirror image: index n-1-i takes the value at n-1+i.
                arrayPassed[numElements - 1 - i] = arrayPassed[numElements - 1 + i];
            }
        } // End shiftAndSymmetricMirror

        /// <summary>
        /// Converts each of the first numElements entries from dBm to volts. 0 dBm gives 0.224 V
        /// and 6 dBm about 0.447 V; 0.224 V rms is roughly 1 mW into 50 Ω.
        /// </summary>
        protected virtual void convertDBmToVrms(List<double> arrayPassed, int numElements)
        {
            for (int i = 0; i < numElements; i++)
            {
                arrayPassed[i] = 0.224 * Math.Pow(10.0, (arrayPassed[i] / 20.0));
            }
        }

        /// <summary>
        /// Divides the first numElements entries by the entry at numElements/2. With an odd
        /// mirrored length, such as 81, that is index 40, the 0 Hz point. A centre value of 0 gives
        /// infinity or NaN.
        /// </summary>
        protected virtual void normalizeToCenter(List<double> arrayPassed, int numElements)
        {
            int i = 0;
            double mid = 0;
            mid = arrayPassed[numElements / 2];
            for (i = 0; i < numElements; i++)
            {
                arrayPassed[i] = arrayPassed[i] / mid;
            }
        }

        #region GraphConfigs

        /// <summary>
        /// Sets up one green sensitivity curve and plots it before any data exists.
        /// measAbusSensitivity then adds points to it.
        /// </summary>
        protected virtual void CreateSensitivityGraph(gp.IXYGraphProperties graph, gp.IXYCurveProperties curve)
        {
            curve.Color = Color.Green;
            curve.SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS; // 10

            curve.Label = "ABUS Sensitivity (V/dB)";
            graph.Name = OperationName;
            graph.Title = "ABUS Sensitivity (V/dB) vs. Frequency";
            graph.YAxisLabel = "ALC Log Detector ABUS (V/dB)";
            graph.XAxisLabel = "Cal Frequency (GHz)";

            // The x range uses the first and last iqIndex entries, so iqIndex must already be read
            // and non-empty. UserRun loads it before the sensitivity stage.
            graph.XAxisMin = iqIndex[0];
            graph.XAxisMax = iqIndex[iqIndex.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);

        } // End CreateSensitivityGraph

        /// <summary>
        /// Returns a new curve with the given label, red for limit violations and the same symbol
        /// type as the other curves.
        /// </summary>
        protected virtual gp.IXYCurveProperties CreateCurve(string curveName)
        {
            gp.IXYCurveProperties curve;

            curve = GraphingService.GetCurveProperties();
            curve.YDataLimitViolationColor = Color.Red;
            curve.Label = curveName;
            curve.SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS; // 10

            return curve;

        } // End CreateCurve

        /// <summary>
        /// Fills curves[0..9] with one fixed color and label per RF flatness row and plots them on
        /// a single graph. The callers' arrays must therefore hold at least ten entries; they are
        /// sized by NUM_RF_FLATNESS_ROWS.
        /// </summary>
        protected virtual void CreateRfMagnitudeFlatnessGraph(gp.IXYGraphProperties graph, gp.IXYCurveProperties[] curves, string Title, string Name)
        {
            Color[] cols = new Color[10] { Color.Green,Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, 
            Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };
            
            // RF MAGNITUDE FLATNESS vs. Index
            // Curve 1
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = cols[0];
            curves[0].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            // Labels follow the cal array names, so curve j corresponds to row j written by the
            // flatness stages.
            curves[0].Label = "BB: RF FLATNESS MAGNITUDE 0";

            // Curve 2
            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = cols[1];
            curves[1].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[1].Label = "BB: RF FLATNESS MAGNITUDE 1";
   
            // Curve 3
            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = cols[2];
            curves[2].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[2].Label = "BB: RF FLATNESS MAGNITUDE 2";
   
            // Curve 4
            curves[3] = GraphingService.GetCurveProperties();
            curves[3].Color = cols[3];
            curves[3].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[3].Label = "BB: RF FLATNESS MAGNITUDE 3";

            // Curve 5
            curves[4] = GraphingService.GetCurveProperties();
            curves[4].Color = cols[4];
            curves[4].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[4].Label = "BB: RF FLATNESS MAGNITUDE 4";
   
            // Curve 6
            curves[5] = GraphingService.GetCurveProperties();
            curves[5].Color = cols[5];
            curves[5].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[5].Label = "BB: RF FLATNESS MAGNITUDE 5";
   
            // Curve 7
            curves[6] = GraphingService.GetCurveProperties();
            curves[6].Color = cols[6];
            curves[6].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[6].Label = "BB: RF FLATNESS MAGNITUDE 6";
   
            // Curve 8
            curves[7] = GraphingService.GetCurveProperties();
            curves[7].Color = cols[7];
            curves[7].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[7].Label = "BB: RF FLATNESS MAGNITUDE 7";
   
            // Curve 9
            curves[8] = GraphingService.GetCurveProperties();
            curves[8].Color = cols[8];
            curves[8].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[8].Label = "BB: RF FLATNESS MAGNITUDE 8";

            // Curve 10
            curves[9] = GraphingService.GetCurveProperties();
            curves[9].Color = cols[9];
            curves[9].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[9].Label = "BB: RF FLATNESS MAGNITUDE 9";
   
            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Magnitude";
            graph.XAxisLabel = "Cal Point Index";

	        graph.XAxisMin = 0.0;
	        // The x-axis spans 0–350 point indices, matching NUM_RF_FLATNESS_COLS.
	        graph.XAxisMax = 350;
	        graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            // All curves are registered on the graph before any data exists. The stages later add
            // points to them by index.
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
            GraphingService.PlotCurveOnGraph(graph, curves[3]);
            GraphingService.PlotCurveOnGraph(graph, curves[4]);
            GraphingService.PlotCurveOnGraph(graph, curves[5]);
            GraphingService.PlotCurveOnGraph(graph, curves[6]);
            GraphingService.PlotCurveOnGraph(graph, curves[7]);
            GraphingService.PlotCurveOnGraph(graph, curves[8]);
            GraphingService.PlotCurveOnGraph(graph, curves[9]);

        } // End CreateRfMagnitudeFlatnessGraph

        /// <summary>
        /// Builds the phase counterpart of the magnitude graph with the same colors and
        /// row-to-curve mapping. Its parameters take Name before Title, the reverse of the
        /// magnitude helper.
        /// </summary>
        protected virtual void CreateRfPhaseFlatnessGraph(gp.IXYGraphProperties graph, gp.IXYCurveProperties[] curves, string Name, string Title)
        {
            Color[] cols = new Color[10] { Color.Green,Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, 
            Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };
            
            // RF PHASE FLATNESS vs. Index
            // Curve 1
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = cols[0];
            curves[0].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[0].Label = "BB: RF FLATNESS PHASE 0";

            // Curve 2
            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = cols[1];
            curves[1].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[1].Label = "BB: RF FLATNESS PHASE 1";
   
            // Curve 3
            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = cols[2];
            curves[2].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[2].Label = "BB: RF FLATNESS PHASE 2";
   
            // Curve 4
            curves[3] = GraphingService.GetCurveProperties();
            curves[3].Color = cols[3];
            curves[3].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[3].Label = "BB: RF FLATNESS PHASE 3";

            // Curve 5
            curves[4] = GraphingService.GetCurveProperties();
            curves[4].Color = cols[4];
            curves[4].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[4].Label = "BB: RF FLATNESS PHASE 4";
   
            // Curve 6
            curves[5] = GraphingService.GetCurveProperties();
            curves[5].Color = cols[5];
            curves[5].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[5].Label = "BB: RF FLATNESS PHASE 5";
   
            // Curve 7
            curves[6] = GraphingService.GetCurveProperties();
            curves[6].Color = cols[6];
            curves[6].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[6].Label = "BB: RF FLATNESS PHASE 6";
   
            // Curve 8
            curves[7] = GraphingService.GetCurveProperties();
            curves[7].Color = cols[7];
            curves[7].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[7].Label = "BB: RF FLATNESS PHASE 7";
   
            // Curve 9
            curves[8] = GraphingService.GetCurveProperties();
            curves[8].Color = cols[8];
            curves[8].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[8].Label = "BB: RF FLATNESS PHASE 8";

            // Curve 10
            curves[9] = GraphingService.GetCurveProperties();
            curves[9].Color = cols[9];
            curves[9].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[9].Label = "BB: RF FLATNESS PHASE 9";
   
            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Phase (rad)";
            graph.XAxisLabel = "Cal Point Index";

	        graph.XAxisMin = 0.0;
	        graph.XAxisMax = 350;
	        graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
            GraphingService.PlotCurveOnGraph(graph, curves[3]);
            GraphingService.PlotCurveOnGraph(graph, curves[4]);
            GraphingService.PlotCurveOnGraph(graph, curves[5]);
            GraphingService.PlotCurveOnGraph(graph, curves[6]);
            GraphingService.PlotCurveOnGraph(graph, curves[7]);
            GraphingService.PlotCurveOnGraph(graph, curves[8]);
            GraphingService.PlotCurveOnGraph(graph, curves[9]);

        } // End CreateRfPhaseFlatnessGraph

        protected virtual void CreateIQMagnitudeFlatnessGraph(gp.IXYGraphProperties graph, gp.IXYCurveProperties[] curves, string Title, string Name)
        {
            Color[] cols = new Color[10] {  Color.Green,Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, 
            Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta};
            
            // IQ MAGNITUDE FLATNESS
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = cols[0];
            curves[0].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[0].Label = "BB: I MAGNITUDE FLATNESS -> COURSE";

            // IQ MAGNITUDE FLATNESS
            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = cols[1];
            curves[1].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[1].Label = "BB: Q MAGNITUDE FLATNESS -> COURSE";

            // IQ MAGNITUDE FLATNESS
            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = cols[2];
            curves[2].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[2].Label = "BB: I MAGNITUDE FLATNESS -> FINE";

            // IQ MAGNITUDE FLATNESS
            curves[3] = GraphingService.GetCurveProperties();
            curves[3].Color = cols[3];
            curves[3].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[3].Label = "BB: Q MAGNITUDE FLATNESS -> FINE";

            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Magnitude";
            graph.XAxisLabel = "Cal Point Index";

	        graph.XAxisMin = 0.0;
	        graph.XAxisMax = 350;
	        graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
            GraphingService.PlotCurveOnGraph(graph, curves[3]);

        } // End CreateIQMagnitudeFlatnessGraph

        /// <summary>
        /// Builds the phase counterpart of the IQ magnitude graph with the same four-curve layout.
        /// Like the RF phase helper, it takes Name before Title.
        /// </summary>
        protected virtual void CreateIQPhaseFlatnessGraph(gp.IXYGraphProperties graph, gp.IXYCurveProperties[] curves, string Name, string Title)
        {
            Color[] cols = new Color[10] {  Color.Green,Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, 
            Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta};
            
            // IQ PHASE FLATNESS
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = cols[0];
            curves[0].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[0].Label = "BB: I PHASE FLATNESS -> COURSE";
	        
            // IQ PHASE FLATNESS
            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = cols[1];
            curves[1].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[1].Label = "BB: Q PHASE FLATNESS -> COURSE";

            // IQ PHASE FLATNESS
            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = cols[2];
            curves[2].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[2].Label = "BB: I PHASE FLATNEESS -> FINE";

            // IQ PHASE FLATNESS
            curves[3] = GraphingService.GetCurveProperties();
            curves[3].Color = cols[3];
            curves[3].SymbolType = (gp.SymbolType)NUM_RF_FLATNESS_ROWS;
            curves[3].Label = "BB: Q PHASE FLATNEESS -> FINE";

            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Phase (rad)";
            graph.XAxisLabel = "Cal Point Index";

	        graph.XAxisMin = 0.0;
	        graph.XAxisMax = 350;
	        graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
            GraphingService.PlotCurveOnGraph(graph, curves[3]);

        } // End CreateIQPhaseFlatnessGraph

        #endregion
    }
}
