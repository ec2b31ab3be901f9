/*
 * Calibrates the flatness of an instrument's IQ channel and stores the results as cal arrays on
 * the instrument. UserSetup presets the instrument. UserRun checks firmware and prerequisites,
 * picks steps from mControlMode and, for each attenuator step, fills tables of reference power,
 * detector voltage and sensitivity, then runs coarse RF, baseband (only at the 5DB step) and fine
 * RF flatness measurements. UserCleanup resets the instrument and reports any outcome other than a
 * pass. The measurement methods share those per-frequency tables through MeasPowerDbm, which turns
 * a detector voltage into dBm, and each step ANDs into a success flag, so one failure skips the
 * later steps.
 */
using System;
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using System.ComponentModel;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;

using Agilent.Apa.Padb;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.Drivers.Interfaces;

using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    #region IQChannelFlatnessCal2 Measurement class.
    /// <summary>
    /// This is the IQ RF Flatness measurement.
    /// </summary>
    public class IQChannelFlatnessCal2 : IQChannelFlatnessBase
    {
        /// <summary>
        /// Chooses which steps UserRun performs. Coarse runs the coarse RF step and, at 5DB, the
        /// baseband step. Fine runs only the fine RF step. RF runs coarse and fine RF. All runs
        /// coarse RF, baseband at 5DB, then fine RF. Fine and RF also stop early when element 3 of
        /// the RF flatness config array is negative. BB is never tested by UserRun, so it would
        /// fall into the default branch of the switch and throw.
        /// </summary>
        protected enum ControlModeType { Coarse, Fine, RF, BB, All };
        
        /// <summary>
        /// Reader for the "RF: ALC_LOG_DET" ABUS node, built in UserRun. Every power reading in
        /// this class passes through it, either directly in MeasAbusSensitivity or via
        /// MeasPowerDbm. It must exist before any Meas* method is called.
        /// </summary>
        protected AbusMeas mAlcLogDetAbusMeasObj;
        /// <summary>
        /// Reader for the "RF: ALC_LOOP_INT" node; it is the measured side of the offset minimizer
        /// built below it in UserRun.
        /// </summary>
        protected AbusMeas mAlcLoopIntAbusMeasObj;
        /// <summary>
        /// DAC on "RF: ALC_MOD_OFFSET_DAC", constructed with a range of 0 to 4095
        /// (DAC_RANGE_ALC_MOD_OFFSET_DAC − 1).
        /// </summary>
        protected DacSetting mAlcModOffsetDacSettingObj;
        /// <summary>
        /// Ties the ALC mod offset DAC to the loop integrator reading; it is handed to PowerSearch
        /// before each reference measurement in the coarse, fine and baseband steps.
        /// </summary>
        protected MinimizeOffsetIteration mAlcModOffsetMinimizeOffsetIterationObj;

        /// <summary>
        /// Parallel IQ system tables read by GetIqSystemArraysForRead. mIqIndex holds frequencies
        /// (converted to Hz) and each other list holds one DAC or gain value per index entry.
        /// SetIqSystem interpolates all of them at one frequency, so they must stay the same length
        /// and in the same order.
        /// </summary>
        protected List<double> mIqIndex;
        protected List<double> mIqQuad;
        protected List<double> mIqGain;
        protected List<double> mIqIOff;
        protected List<double> mIqQOff;
        protected List<double> mIqPrelevel;
        protected List<double> mIqVblo;

        /// <summary>
        /// Entry count of "BB: RF FREQ INDEX", set by GetIqSystemArraysForRead and passed along
        /// with the IQ tables.
        /// </summary>
        protected int mNumIqElements = 0;

        /// <summary>
        /// Defaults to All, so without a change every step runs and the prerequisite check in
        /// UserRun is skipped.
        /// </summary>
        protected ControlModeType mControlMode = ControlModeType.All;

        /// <summary>
        /// Detector voltage measured at each RF chain frequency at its mid-vernier power, filled by
        /// MeasAbusSensitivity and sized to mNumRfChainElements.
        /// </summary>
        protected List<double> mMidVernierVolts = new List<double>();
        /// <summary>
        /// Detector slope in volts per dB for each RF chain frequency; MeasPowerDbm divides by an
        /// interpolated value of this list.
        /// </summary>
        protected List<double> mSensitivity = new List<double>();

        /// <summary>
        /// Run title used for log sections and for the invalid-mode exception; the RunName property
        /// reads and writes it.
        /// </summary>
        protected string mRunName = "CalIqChannelFlatness2";
       #region Component Constructors
        /// <summary>
        /// Designer constructor; hands the container to the base component.
        /// </summary>
        public IQChannelFlatnessCal2(IContainer container)
            : base(container)
        {
        }

        public IQChannelFlatnessCal2()
        {
        }
        #endregion

        #region Component Properties
        /// <summary>
        /// Exposes mRunName so the run title can be changed from the property grid under "File
        /// Name".
        /// </summary>
        [Description("CalIqChannelFlatness2")]
        [Category("File Name")]
        [Browsable(true)]
        public override string RunName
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
        #endregion

        #region Base Overrides
        /// <summary>
        /// Adds nothing to the base assembly step.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
        }

        /// <summary>
        /// Puts the instrument in a known state before UserRun: preset or reset, wait, pulse RF on
        /// then off, then 1 GHz at +10 dBm with RF on. OperationComplete makes the reset finish
        /// before the waits and the RF toggles.
        /// </summary>
        protected override void UserSetup()
        {
            const double NV130_INIT_FREQ_HZ = 1e9; // 1.0 GHz
            const double NV130_INIT_RF_AMPL_DBM = 10.0;

            base.UserSetup();

            this.CalibrationBegin();

            // rebootFlag chooses a power-on preset over a plain reset; both lead to the same RF
            // and frequency settings below.
            if (this.rebootFlag)
            {
                this.mDut.PowerOnPreset();
            }
            else
            {
                this.mDut.Reset();
            }
            this.mDut.OperationComplete();
            // Both waits of 2000 separate the reset from the RF toggles; the second is a
            // Thread.Sleep of 2000 ms.
            MiscUtils.sleep(2000);
            this.mDut.RFState = true;
            // Fix for Front Panel shows RF is ON after cal is done
            System.Threading.Thread.Sleep(2000);
            this.mDut.RFState = false;


            // 1e9 Hz / 1e6 = 1000 MHz, since Frequency_MHz takes megahertz.
            this.mDut.Frequency_MHz = NV130_INIT_FREQ_HZ / 1e6;
            this.mDut.Amplitude_dBm = NV130_INIT_RF_AMPL_DBM;
            this.mDut.RFState = true;

            // Instrument errors from setup are checked here; the returned flag is not used by this
            // method.
            MxgUtilities.checkInstErrors(this.mDut);
        }

        /// <summary>
        /// Drives the whole calibration and returns its outcome. After the abort, firmware and
        /// prerequisite checks, it initializes and refreshes arrays for the selected mode, reads
        /// the IQ and power tables, builds the ALC objects, then runs the per-attenuator loop. On a
        /// pass it writes the config array and commits the cached arrays; on abort or fail it
        /// writes nothing further.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            const double NV130_INIT_FREQ_HZ = 1e9; // 1.0 GHz
            const double NV130_INIT_RF_AMPL_DBM = 10.0;
            const int DAC_RANGE_ALC_MOD_OFFSET_DAC = 4096;
            const string NV_RF_FLATNESS_CONFIG = "BB: RF FLATNESS CONFIG";

            bool successFlag = true;
            string runTitle = "";

            bool cw_change_flag = false;

            // An abort before any work returns at once with Aborted, so no arrays are touched.
            if (this.AbortRequested)
            {
                base.Status = PrimaryOutcome.Aborted;
                runTitle = "\nIQ Channel Flatness Calibration Aborted by User. \n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TERSE, runTitle);
                return base.Status;
            }
            else if (!MiscUtils.FwRevAfter(this.mDut.FWRev, "B.01.10"))
            {
                // FactoryLimitFail with mFwErrorMessage set is what UserCleanup later sends in its
                // error report.
                this.Status = PrimaryOutcome.FactoryLimitFail;
                this.mFwErrorMessage = "Invalid FW for this algorithm.  The FW revision must be B.01.10 or later.";
                runTitle = "\nIQ Channel Flatness Calibration Failure.\nInvalid FW for this algorithm.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR_VERBOSE, runTitle);
                return base.Status;
            }
            
            LogSectionDelimeter(this.mRunName, "Begin");

            // Config array read for later rewrite. Element 3 is the mode marker this method writes
            // on a pass, and here a negative value blocks Fine and RF modes with FactoryLimitFail.
            List<double> rfFlatnessConfigArray = this.GetCalArrayForReadWriteLocal(NV_RF_FLATNESS_CONFIG);
            if (rfFlatnessConfigArray[3] < 0
                && (this.mControlMode == ControlModeType.Fine || this.mControlMode == ControlModeType.RF))
            {
                this.Status = PrimaryOutcome.FactoryLimitFail;
                this.mFwErrorMessage = "Prerequisite calibration(s) not completed.";
                runTitle = "\nIQ Channel Flatness Calibration Failure.\nPrerequisite calibration not completed.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR_VERBOSE, runTitle);
                return base.Status;
            }

            // numSteps sets the progress bar total; the three flags decide which array
            // initializers run before measuring.
            int numSteps = 0;
            bool doRfRcFlag = false;
            bool doAsymmetricRcFlag = false;
            bool doSymmetricRcFlag = false;

            switch (this.mControlMode)
            {
                case ControlModeType.Coarse:
                    // Coarse:  Reference + AlcMod Offset minimization + Midband Vernier Alignment + Coarse RC + IQ RC.
                    numSteps = 65;

                    // Coarse sets all three flags, so all three initializers run and a refresh
                    // follows.
                    doRfRcFlag = true;
                    doSymmetricRcFlag = true;
                    doAsymmetricRcFlag = true;

                    break;
                case ControlModeType.Fine:
                    // Fine:  (Prereq Coarse Flatness) + Fine RC 
                    numSteps = 65;

                    // Fine and RF set no flags, so the arrays already on the instrument are not
                    // re-initialized before the fine step reads them.
                    doRfRcFlag = false;
                    doSymmetricRcFlag = false;
                    doAsymmetricRcFlag = false;
                    
                    break;
                case ControlModeType.RF:
                    // RF:  (Prereq Coarse Flatness) + Fine RC + RF RC
                    numSteps = 75;

                    doRfRcFlag = false;
                    doSymmetricRcFlag = false;
                    doAsymmetricRcFlag = false;
                    break;
                case ControlModeType.All:
                    // All:  Handles all cases properly.
                    numSteps = 80;

                    doRfRcFlag = true;
                    doSymmetricRcFlag = true;
                    doAsymmetricRcFlag = true;
                    break;
                // Reached only by BB or a value cast outside the enum.
                default:
                    throw new Exception("Invalid ControlModeType case in " + this.mRunName);
            }

            this.SetProgressBarTotalSteps(numSteps);

            // Each set flag runs its initializer and marks that a refresh is needed; in Coarse and
            // All all three run.
            if (doRfRcFlag == true)
            {
                this.InitializeRfFlatnessArrays(true);
                cw_change_flag = true;
            }

            if (doSymmetricRcFlag == true)
            {
                this.InitalizeAsymmetricFlatnessArrays();
                cw_change_flag = true;
            }

            if (doAsymmetricRcFlag == true)
            {
                this.InitializeIqSkewArray();
                cw_change_flag = true;
            }

            // Refresh only when something was re-initialized; OperationComplete makes it finish
            // before the next reads.
            if (cw_change_flag == true)
            {
                // REFRESH new arrays
                runTitle = "REFRESHing the calibration arrays from RAM to FW. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TERSE, runTitle);
                this.mDut.RefreshCals();
                this.mDut.OperationComplete();
            }
            this.IncrementProgress();
            
            // Getting values from instrument 
            this.GetIqSystemArraysForRead();
            this.GetPowerSystemArraysForRead();

            // Initialize calculated arrays
            this.InitializeWorkingArrays();

            //Setting limits
            this.mMaxIqFreq_MHz = this.mDut.MaxFrequency_MHz;
            this.mMaxRfFreq_MHz = this.mMaxIqFreq_MHz;

            // Set up instrument objects
            this.mAlcModOffsetDacSettingObj = new DacSetting(this.mDut, "RF: ALC_MOD_OFFSET_DAC", 0, 0, DAC_RANGE_ALC_MOD_OFFSET_DAC - 1, 1.0);
            this.mAlcLoopIntAbusMeasObj = new AbusMeas(this.mDut, "RF: ALC_LOOP_INT", 0.0, 1, 1, 16);

            // The minimizer pairs the offset DAC with the loop integrator reading; PowerSearch
            // uses it in every Meas* step.
            this.mAlcModOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC", this.mAlcModOffsetDacSettingObj, this.mAlcLoopIntAbusMeasObj, 0, 0.0, 0.0, 0.05, 0, 35);

            this.mAlcLogDetAbusMeasObj = new AbusMeas(this.mDut, "RF: ALC_LOG_DET", 0.0, 10, 1, 1024);

            // Same 1000 MHz and +10 dBm start as in UserSetup, restored after the table reads.
            this.mDut.Frequency_MHz = NV130_INIT_FREQ_HZ / 1e6;
            this.mDut.Amplitude_dBm = NV130_INIT_RF_AMPL_DBM;

            // Attenuator held manual and the two latches set for the whole loop; all three are
            // restored after the loop.
            this.mDut.WriteDevice("POW:ATT:AUTO OFF");
            this.mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            this.mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);

            // Running RF Flatness for the different attenuation step values
            foreach (string attenuatorStep in this.mAttenuatorSteps)
            {
                runTitle = this.mRunName + " Attenuation Step " + attenuatorStep;
                LogSectionDelimeter(runTitle, "Begin");

                // Step 1: Create reference power using sensitivity and mid-vernier
                successFlag = (this.GetMidVernierPowerTotal(attenuatorStep) && successFlag);
                this.IncrementProgress();

                // Step 2: Sensitivity 
                if (successFlag && !this.AbortRequested)
                {
                    // Fills mMidVernierVolts and mSensitivity for this attenuator step; the
                    // flatness steps below convert detector volts to dBm with them.
                    successFlag = (this.MeasAbusSensitivity(this.mAlcLogDetAbusMeasObj,
                                                            this.mRfChainIndex,
                                                            this.mMidVernierPowerTotal, this.mMidVernierVolts,
                                                            this.mSensitivity, this.mNumRfChainElements) && successFlag);
                }
                this.IncrementProgress();
                // Step 3: Determine Coarse RF Flatness Correction
                if (successFlag && !this.AbortRequested
                    && (this.mControlMode == ControlModeType.Coarse
                        || this.mControlMode == ControlModeType.RF
                        || this.mControlMode == ControlModeType.All))
                {
                    successFlag = (this.MeasRfFlatnessCoarse(attenuatorStep,
                                                            this.mAlcLogDetAbusMeasObj,
                                                            this.mRfChainIndex,
                                                            this.mMidVernierPowerTotal, this.mMidVernierVolts,
                                                            this.mSensitivity, this.mNumRfChainElements,
                                                            this.mIqIndex, this.mIqQuad, this.mIqGain, this.mIqIOff, this.mIqQOff, this.mIqPrelevel, this.mIqVblo,
                                                            this.mNumIqElements,
                                                            this.mAlcModOffsetMinimizeOffsetIterationObj) && successFlag);
                }
                this.IncrementProgress();
                // Step 4: Baseband flatness
                if (successFlag && !this.AbortRequested
                    && (attenuatorStep.ToUpper()).Equals("5DB")
                    && (this.mControlMode == ControlModeType.Coarse
                        || this.mControlMode == ControlModeType.All))
                {
                    successFlag = (this.MeasBbFlatness(this.mAlcLogDetAbusMeasObj,
                                                        this.mRfChainIndex,
                                                        this.mMidVernierPowerTotal, this.mMidVernierVolts,
                                                        this.mSensitivity, this.mNumRfChainElements,
                                                        this.mIqIndex, this.mIqQuad, this.mIqGain, this.mIqIOff, this.mIqQOff, this.mIqPrelevel, this.mIqVblo,
                                                        this.mNumIqElements,
                                                        this.mAlcModOffsetMinimizeOffsetIterationObj) && successFlag);
                }
                this.IncrementProgress();
                // Step 5: Determine Fine RF Flatness Correction
                if (successFlag && !this.AbortRequested
                    && (this.mControlMode == ControlModeType.Fine
                        || this.mControlMode == ControlModeType.RF
                        || this.mControlMode == ControlModeType.All))
                {
                    successFlag = (this.MeasRfFlatnessFine(attenuatorStep,
                                                        this.mAlcLogDetAbusMeasObj,
                                                        this.mRfChainIndex,
                                                        this.mMidVernierPowerTotal, this.mMidVernierVolts,
                                                        this.mSensitivity, this.mNumRfChainElements,
                                                        this.mIqIndex, this.mIqQuad, this.mIqGain, this.mIqIOff, this.mIqQOff, this.mIqPrelevel, this.mIqVblo,
                                                        this.mNumIqElements,
                                                        this.mAlcModOffsetMinimizeOffsetIterationObj) && successFlag);
                }
                LogSectionDelimeter(runTitle, "End");
            }
            
            // Undoes the loop settings: latches back to 0, ALC speed-up on, auto attenuation on.
            this.mDut.WriteLatch("RF: ALC_RF_OFF_L", 0);
            this.mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
            this.mDut.SetALCSpeedUp(true);
            this.mDut.WriteDevice("POW:ATT:AUTO ON");
            this.IncrementProgress();
            // The final flag is true only with no instrument error, every step passing and no
            // abort.
            successFlag = ((!(MxgUtilities.checkInstErrors(this.mDut))) && (successFlag) && (!this.AbortRequested));

            // Abort is tested first, so an aborted run is reported as Aborted even though
            // successFlag is also false.
            if (this.AbortRequested)
            {
                this.Status = PrimaryOutcome.Aborted;
            }
            else if (!successFlag)
            {
                this.Status = PrimaryOutcome.Fail;
            }
            else
            {
                // Elements 0 and 1 get the IQ range in MHz × 1000; for example 6000 MHz becomes 6
                // 000 000. Element 2 gets the date code.
                rfFlatnessConfigArray[0] = this.mMinIqFreq_MHz * 1000;
                rfFlatnessConfigArray[1] = this.mMaxIqFreq_MHz * 1000;
                rfFlatnessConfigArray[2] = this.GetDateCode();
                // Element 3 becomes 1 after Fine or RF and −1 after Coarse or All.
                switch (this.mControlMode)
                {
                    case ControlModeType.Coarse:
                        rfFlatnessConfigArray[3] = -1;
                        break;
                    case ControlModeType.Fine:
                    case ControlModeType.RF:
                        rfFlatnessConfigArray[3] = 1;
                        break;
                    default:
                        rfFlatnessConfigArray[3] = -1;
                        break;
                }
                // Config is written, then the arrays written during the run are committed; both
                // happen only on a pass.
                this.mDut.WriteCalArray(NV_RF_FLATNESS_CONFIG, rfFlatnessConfigArray);
                this.CommitPreviouslyWrittenArraysByClearingArrayCache(successFlag);

                this.Status = PrimaryOutcome.Pass;
            }
            this.IncrementProgress();
            LogSectionDelimeter(this.mRunName, "End");
            return this.Status;
        }

        /// <summary>
        /// Base cleanup, wait, reset and CalibrationEnd run first, then the outcome is reported to
        /// the instrument. None and Pass send nothing, Aborted sends the abort error, and any other
        /// status sends the failure error with mFwErrorMessage. This class sets that message only
        /// for the firmware and prerequisite failures.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

            this.mDut.OperationComplete();
            this.mDut.Reset();

            this.CalibrationEnd();

            switch (base.Status)
            {
                case PrimaryOutcome.None:
                case PrimaryOutcome.Pass:
                    break;
                case PrimaryOutcome.Aborted:
                    this.mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                    break;
                default:
                    this.mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure', '" + this.mFwErrorMessage + "'");
                    break;
            }
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Reads the seven IQ system tables into the mIq* fields. The count comes from the index
        /// array, and only that many index entries are converted from kHz to Hz, so the other
        /// tables are assumed to match the index length.
        /// </summary>
        protected virtual void GetIqSystemArraysForRead()
        {
            this.mNumIqElements = this.mDut.GetCalArraySize("BB: RF FREQ INDEX");

            // Get from instrument
            this.mIqIndex = this.GetCalArrayForRead("BB: RF FREQ INDEX");
            this.mIqQuad = this.GetCalArrayForRead("BB: IQ QUAD");
            this.mIqGain = this.GetCalArrayForRead("BB: IQ GAIN IMB");
            this.mIqIOff = this.GetCalArrayForRead("BB: IQ I OFFSET");
            this.mIqQOff = this.GetCalArrayForRead("BB: IQ Q OFFSET");
            this.mIqPrelevel = this.GetCalArrayForRead("BB: IQ PRELEVEL REF");
            this.mIqVblo = this.GetCalArrayForRead("BB: IQ VBLO");
            MiscUtils.convertFreqArrayToHz(this.mIqIndex, this.mNumIqElements);
        }

        /// <summary>
        /// Measures, for each RF chain frequency inside the IQ range, the detector voltage at
        /// mid-vernier power and its slope over ±6 dB. These fill the lists MeasPowerDbm later
        /// interpolates. The sweep stops at the first slope outside 0.004..0.012 V/dB or on abort,
        /// and the result also fails on any instrument error.
        /// </summary>
        protected virtual bool MeasAbusSensitivity(AbusMeas logAbusNodeMeasObj,
                                                    List<double> rfChainIndex,
                                                    List<double> midVernierPower, List<double> midVernierVolts,
                                                    List<double> sensitivity, int numRfChainElements)
        {
            // Slope = (V at +6 dB − V at −6 dB) / 12. For example 0.30 V and 0.21 V give 0.09 / 12
            // = 0.0075 V/dB, inside the 0.004..0.012 range.
            const double PWR_SENSE_ATTEN = 6.0;

            const double SENSITIVITY_MAX_WARN = 0.012;
            const double SENSITIVITY_MIN_WARN = 0.004;


            bool successFlag = true;
            string runTitle = "MeasAbusSensitivity";
            string resultString = "";
            int index = 0;

            double tempMin;
            double tempMax;

            double lastFreq = 0;

            // IQ limits in Hz, matching the Hz units of rfChainIndex.
            double eminFreq = this.mMinIqFreq_MHz * 1e6;
            double emaxFreq = this.mMaxIqFreq_MHz * 1e6;

            LogSectionDelimeter(runTitle, "Begin");

            // Both lists are resized to this.mNumRfChainElements, not to the numRfChainElements
            // parameter, and zeroed only when the size differs.
            if (midVernierVolts.Count != this.mNumRfChainElements)
            {
                midVernierVolts.Clear();
                MxgUtilities.initArray(midVernierVolts, this.mNumRfChainElements, 0.0);
            }
            if (sensitivity.Count != this.mNumRfChainElements)
            {
                sensitivity.Clear();
                MxgUtilities.initArray(sensitivity, this.mNumRfChainElements, 0.0);
            }

            IXYGraphProperties graph = this.GraphingService.GetGraphProperties();
            IXYCurveProperties curve = this.GraphingService.GetCurveProperties();
            this.CreateSensitivityGraph(graph, curve);

            // The ARB file result is ANDed in; if it fails, the loop below does not run because it
            // tests successFlag.
            successFlag = (this.CreateDcIqArbFile() && successFlag);

            // The offset is written as 100 then 0, so it ends at 0 for the sensitivity sweep.
            resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            this.mDut.WriteDevice(resultString);
            resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            this.mDut.WriteDevice(resultString);
            resultString = "DM:INT:CHAN:CORR:STATE OFF";
            this.mDut.WriteDevice(resultString);
            // ALC_OPEN_LOOP_H is written 0 here, while the flatness steps write 1 while they
            // measure.
            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);

            resultString = string.Format("Index\tFreq(MHz)\tMidV(dB)\tMidV-d(V)\tMidV(V)\tMidV+d(V)\tSens(V/dB)");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

            // Starts at index 1, so element 0 keeps its prior value (zero after
            // InitializeWorkingArrays), and index − 1 below is always valid.
            index = 1;
            for (; index < numRfChainElements && successFlag != false && !this.AbortRequested; index++)
            {
                // Entries outside the IQ range are logged as skipped and keep their prior values.
                if (rfChainIndex[index] >= eminFreq && rfChainIndex[index] <= emaxFreq)
                {
                    // A frequency equal to the last measured one (a repeated table entry) copies
                    // the previous element's slope and voltage instead of measuring again.
                    // lastFreq starts at 0, so the first entry in range is always measured.
                    if (rfChainIndex[index] == lastFreq)
                    {
                        sensitivity[index] = sensitivity[index - 1];
                        midVernierVolts[index] = midVernierVolts[index - 1];
                    }
                    else
                    {
                        // PreFreqChange and PostFreqChange wrap every frequency change in this
                        // class.
                        this.PreFreqChange();
                        this.mDut.Frequency_MHz = rfChainIndex[index] / 1e6;
                        this.PostFreqChange();
                        lastFreq = rfChainIndex[index];
                        // Auto attenuation is on only while the amplitude is set, then switched
                        // off so the ±6 dB steps below move only the ALC level.
                        this.mDut.WriteDevice("POW:ATT:AUTO ON");
                        this.mDut.Amplitude_dBm = midVernierPower[index];
                        this.mDut.WriteDevice("POW:ATT:AUTO OFF");
                        this.mDut.OperationComplete();
                        // Three readings: mid-vernier power, +6 dB and −6 dB; OperationComplete
                        // before each makes sure the amplitude has been applied.
                        midVernierVolts[index] = logAbusNodeMeasObj.MakeMeas();
                        this.mDut.Amplitude_dBm = midVernierPower[index] + PWR_SENSE_ATTEN;
                        this.mDut.OperationComplete();
                        tempMax = logAbusNodeMeasObj.MakeMeas();
                        this.mDut.Amplitude_dBm = midVernierPower[index] - PWR_SENSE_ATTEN;
                        this.mDut.OperationComplete();
                        tempMin = logAbusNodeMeasObj.MakeMeas();
                        sensitivity[index] = (tempMax - tempMin) / (2 * PWR_SENSE_ATTEN);
                        // An out-of-range slope fails the method and ends the loop; its row is
                        // still logged and plotted.
                        if (sensitivity[index] > SENSITIVITY_MAX_WARN || sensitivity[index] < SENSITIVITY_MIN_WARN)
                        {
                            resultString = "ALC Log Det Sensitivity out of allowable range.";
                            LoggingUtils.logErrorMessage("measAbusSensitivity()", resultString);
                            successFlag = false;
                        }
                        resultString = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}\t,{6,-7:f5}",
                                                                    index, rfChainIndex[index] / 1e6, midVernierPower[index], tempMin, midVernierVolts[index], tempMax, sensitivity[index]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                        // X is the frequency in Hz from rfChainIndex.
                        this.GraphingService.AddPointToCurve(graph, curve, rfChainIndex[index], sensitivity[index]);
                    }
                }
                else
                {
                    resultString = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2}",
                                                                    index, rfChainIndex[index] / 1e6, "skipped");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                }
            }
            // Restored after the sweep whatever the result.
            this.mDut.SetALCSpeedUp(false);

            this.mDut.WriteDevice("POW:ATT:AUTO ON");

            // The result also fails on instrument errors or an abort during the sweep.
            successFlag = ((!(MxgUtilities.checkInstErrors(this.mDut))) && (successFlag) && (!this.AbortRequested));

            this.LogSectionStatus(runTitle, successFlag);
            LogSectionDelimeter(runTitle, "End");
            return successFlag;
        }

        /// <summary>
        /// Clears the three shared tables and refills them with zeros, mNumRfChainElements long,
        /// before any attenuator step uses them.
        /// </summary>
        protected override void InitializeWorkingArrays()
        {
            this.mMidVernierPowerTotal.Clear();
            MxgUtilities.initArray(this.mMidVernierPowerTotal, this.mNumRfChainElements, 0.0);

            this.mMidVernierVolts.Clear();
            MxgUtilities.initArray(this.mMidVernierVolts, this.mNumRfChainElements, 0.0);

            this.mSensitivity.Clear();
            MxgUtilities.initArray(this.mSensitivity, this.mNumRfChainElements, 0.0);
        }

        /// <summary>
        /// Runs before each frequency change. It writes 0 to ALC_INT_GATE_HOLD_L and enables ALC
        /// speed-up only when the frequency being left is above mSpeedupFreq_MHz. The frequency is
        /// read before the change, so the old setting decides.
        /// </summary>
        private void PreFreqChange()
        {
            double freqTest = 0;

            this.mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0);

            freqTest = this.mDut.Frequency_MHz;
            if (freqTest > this.mSpeedupFreq_MHz)
            {
                this.mDut.SetALCSpeedUp(true);
            }
            else
            {
                this.mDut.SetALCSpeedUp(false);
            }
        }

        /// <summary>
        /// Runs after each frequency change: it sets the pulse mux and RF-off latches, turns
        /// speed-up off and writes ALC_INT_GATE_HOLD_L back to 1. Speed-up is therefore on only
        /// between PreFreqChange and this call.
        /// </summary>
        private void PostFreqChange()
        {
            this.mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);
            this.mDut.SetALCSpeedUp(false);
            this.mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            this.mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1);
        }

        /// <summary>
        /// Measures coarse RF flatness for each of ten segments whose center is within maxFreq. It
        /// takes a reference power at the segment center, then sweeps the segment forward and back,
        /// averages the two linear corrections and checks that they repeat. It derives phases and
        /// writes magnitude and phase arrays named for the segment and attenuator step. The loop
        /// stops at the first failed segment, and a refresh follows only on success.
        /// </summary>
        protected virtual bool MeasRfFlatnessCoarse(string attenuatorStep,
                                                AbusMeas logAbusNodeMeasObj,
                                                List<double> rfChainIndex,
                                                List<double> midVernierPower, List<double> midVernierVolts,
                                                List<double> sensitivity, int numRfChainElements,
                                                List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements,
                                                MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            // Ten segments, each with a [start, stop, step] index array of ARRAY_ENTRIES values;
            // BAND_EDGE_FREQ is 3 GHz in Hz.
            const int NUM_RF_FREQUENCY_SEGMENTS = 10;
            const int ARRAY_ENTRIES = 3;
            const double BAND_EDGE_FREQ = 3e9;

            int segmentIndex = 0;

            bool successFlag = true;
            bool initialSegmentFlag = false;

            string runTitle = "MeasRfFlatness";
            string resultString;

            //Names of the arrays to be written
            string segmentIndexName = "";
            string segmentMagnitudeName = "";
            string segmentPhaseName = "";

            int indexLocation = 0;
            int i = 0;

            double segmentCenterFreq = 0;
            double maxFreq = this.mMaxIqFreq_MHz * 1e6;
            double alcMidVernierPower = 0;
            double zeroReferencePower = 0;
            double lowerBoundFreq = 0;
            double upperBoundFreq = 0;
            double highFrequency = 0;
            double tempFreq = 0;
            double measuredPower = 0;
            double actualFrequency = 0.0;
            double correction = 0;
            double freqMHz = 0;
            double freqOffsetMag = 0;
            double freqOffsetMagCW = 0;
            // The synthesizer stays within the segment bounds, and up to ±80 MHz of the remaining
            // distance is reached with the baseband frequency offset.
            double crossoverRegion = 80000000;
            double computedFrequency = 0.0;

            List<double> segmentIndexArray;

            List<double> newFreqs;
            List<double> newMagnitudeVals = new List<double>();
            List<double> newPhaseVals = new List<double>();
            List<double> correctionValues = new List<double>();
            List<double> segmentFreqs = new List<double>();
            
            LogSectionDelimeter(runTitle, "Begin");

            MxgUtilities.initArray(newMagnitudeVals, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(newPhaseVals, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(correctionValues, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(segmentFreqs, NUM_RF_FLATNESS_COLS);

            // Band edge table in kHz, converted to Hz for ten entries: newFreqs[k] is the upper
            // edge of segment k and newFreqs[k − 1] the lower edge.
            newFreqs = this.GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
            MiscUtils.convertFreqArrayToHz(newFreqs, NUM_RF_FREQUENCY_SEGMENTS);

            successFlag = (this.CreateDcIqArbFile() && successFlag);

            resultString = "DM:INT:CHAN:CORR:STATE OFF";
            this.mDut.WriteDevice(resultString);
            // Open loop is set here and cleared after all segments.
            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
            this.mDut.OperationComplete();

            IXYGraphProperties graphMagnitudeObjIQ = this.GraphingService.GetGraphProperties();
            IXYGraphProperties graphPhaseObjIQ = this.GraphingService.GetGraphProperties();
            IXYCurveProperties[] curveMagnitudeObjIQ = new IXYCurveProperties[NUM_RF_FREQUENCY_SEGMENTS];
            IXYCurveProperties[] curvePhaseObjIQ = new IXYCurveProperties[NUM_RF_FREQUENCY_SEGMENTS];

            this.CreateRfMagnitudeFlatnessGraph(graphMagnitudeObjIQ, curveMagnitudeObjIQ, "BB RF FLATNESS MAGNITUDE - COARSE vs Index", "BB RF FLATNESS MAGNITUDE - COARSE vs Index");
            this.CreateRfPhaseFlatnessGraph(graphPhaseObjIQ, curvePhaseObjIQ, "BB RF FLATNESS PHASE - COARSE vs Index", "BB RF FLATNESS PHASE - COARSE vs Index");

            // The loop also ends once a segment fails or an abort is requested.
            for (segmentIndex = 0; segmentIndex < NUM_RF_FREQUENCY_SEGMENTS && successFlag != false && !this.AbortRequested; segmentIndex++)
            {
                resultString = "Collecting Flatness data for segment " + segmentIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                LogSectionDelimeter(runTitle, resultString);

                segmentIndexName = GenerateRfFlatnessIndexArrayName(segmentIndex);
                segmentMagnitudeName = GenerateRfFlatnessMagnitudeArrayName(segmentIndex, attenuatorStep);
                segmentPhaseName = GenerateRfFlatnessPhaseArrayName(segmentIndex, attenuatorStep);

                // Segment index array [start, stop, step], converted from kHz to Hz.
                segmentIndexArray = this.GetCalArrayForRead(segmentIndexName);
                MiscUtils.convertFreqArrayToHz(segmentIndexArray, ARRAY_ENTRIES);

                // Per-segment working lists are cleared and refilled, so values from the previous
                // segment do not carry over.
                newMagnitudeVals.Clear();
                newPhaseVals.Clear();
                segmentFreqs.Clear();
                MxgUtilities.initArray(newMagnitudeVals, NUM_RF_FLATNESS_COLS);
                MxgUtilities.initArray(newPhaseVals, NUM_RF_FLATNESS_COLS);
                MxgUtilities.initArray(segmentFreqs, NUM_RF_FLATNESS_COLS);

                // Center = start + round((stop − start) / 2 / step) × step, so it lies on the
                // sweep grid. For example start 1000 MHz, stop 1500 MHz, step 10 MHz gives 1000 +
                // 25 × 10 = 1250 MHz.
                segmentCenterFreq = segmentIndexArray[0] + MiscUtils.pround((segmentIndexArray[1] - segmentIndexArray[0]) / 2 / (segmentIndexArray[2]), 0) * segmentIndexArray[2];

                // Segments centered above maxFreq are skipped entirely: no arrays are written and
                // no progress step is counted for them.
                if (segmentCenterFreq <= maxFreq)
                {
                    // The reference power for the segment is interpolated from the mid-vernier
                    // table at the center frequency.
                    alcMidVernierPower = MxgUtilities.interpolateArray(segmentCenterFreq, rfChainIndex, midVernierPower, numRfChainElements);
                    this.PreFreqChange();
                    this.mDut.Frequency_MHz = segmentCenterFreq / 1e6;
                    this.PostFreqChange();
                    this.mDut.WriteDevice("POW:ATT:AUTO ON");
                    this.mDut.Amplitude_dBm = alcMidVernierPower;
                    this.mDut.WriteDevice("POW:ATT:AUTO OFF");
                    resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
                    this.mDut.WriteDevice(resultString);
                    resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
                    this.mDut.WriteDevice(resultString);
                    freqOffsetMag = 0.0;
                    freqOffsetMagCW = 0.0;

                    // RF_OFF latch set and a short wait before the power search.
                    this.mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);
                    // Wait for ALC to Settle
                    this.mDut.OperationComplete();
                    MiscUtils.sleep(10);
                    // Perform Pwr search
                    successFlag = (this.PowerSearch(iqAlcModMinimizeOffsetIterationObj) && successFlag);

                    // if it failed give output message			    
                    if (!successFlag)
                    {
                        freqMHz = segmentCenterFreq / 1e6;
                        resultString = "Error in " + runTitle + " at Midband Freq: " + freqMHz.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz\n Power Search --> FAILED";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR_VERBOSE, resultString);
                    }

                    // The first reading is discarded, and only the reading after the pause becomes
                    // zeroReferencePower.
                    this.MeasPowerDbm(logAbusNodeMeasObj, segmentCenterFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                    MiscUtils.sleep(1500);

                    zeroReferencePower = this.MeasPowerDbm(logAbusNodeMeasObj, segmentCenterFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                    resultString = string.Format("MidBandFreq: {0,-4:f3} MHz,  midVernPower: {1,-7:f3}dBm,  RefPower: {2,-7:f3}dBm", segmentCenterFreq / 1e6, alcMidVernierPower, zeroReferencePower);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, resultString);

                    resultString = string.Format("\nFreq (MHz)\tMeasPower (dB)\tCorrection (dB)\tCorrection (Mag)");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                    // Segment 0 starts 80 MHz above its start, so its lowest points are reached by
                    // offset. Later segments start at the larger of their start and the previous
                    // band edge. For example, start 920 MHz gives a lower bound of 1000 MHz.
                    if (segmentIndex == 0)
                    {
                        initialSegmentFlag = true;
                        lowerBoundFreq = segmentIndexArray[0] + crossoverRegion;
                    }
                    else
                    {
                        initialSegmentFlag = false;
                        lowerBoundFreq = MiscUtils.maxValue(segmentIndexArray[0], newFreqs[segmentIndex - 1]);
                    }
                    // The last segment may reach its band edge, and the others stop 1000 Hz below
                    // theirs, so adjacent segments do not share a synth frequency.
                    if (segmentIndex == NUM_RF_FREQUENCY_SEGMENTS - 1)
                    {
                        upperBoundFreq = MiscUtils.minValue(segmentIndexArray[1], newFreqs[segmentIndex]);
                    }
                    else
                    {
                        upperBoundFreq = MiscUtils.minValue(segmentIndexArray[1], newFreqs[segmentIndex] - 1000);
                    }

                    // indexLocation counts the points of this segment and sizes the arrays written
                    // below.
                    indexLocation = 0;
                    highFrequency = segmentIndexArray[0];
                    for (; highFrequency <= segmentIndexArray[1] && !this.AbortRequested; highFrequency += segmentIndexArray[2])
                    {
                        segmentFreqs[indexLocation] = highFrequency;
                        // The synth target is the point limited by clip to the bounds, and the
                        // offset is the remainder limited to ±80 MHz. With a lower bound of 1000
                        // MHz, the point 930 MHz gives synth 1000 MHz and offset −70 MHz.
                        tempFreq = MiscUtils.clip(highFrequency, lowerBoundFreq, upperBoundFreq);
                        freqOffsetMag = MiscUtils.clip(highFrequency - tempFreq, -crossoverRegion, crossoverRegion);
                        // The synth and IQ system are reprogrammed only when the target changes.
                        // computedFrequency persists across segments, so an unchanged target is
                        // not written again.
                        if (tempFreq != computedFrequency)
                        {
                            this.PreFreqChange();
                            MxgUtilities.setSynthFreq(this.mDut, tempFreq, initialSegmentFlag);
                            this.SetIqSystem(tempFreq, iqIndex, iqQuad, iqGain, iqIOff, iqQOff, iqPrelevel, iqVblo, numIqElements);
                            computedFrequency = tempFreq;
                        }
                        // The offset is sent only when it changes; freqOffsetMagCW was reset to 0
                        // for this segment after the offset was zeroed.
                        if (freqOffsetMag != freqOffsetMagCW)
                        {
                            resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + freqOffsetMag.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            this.mDut.WriteDevice(resultString);
                            freqOffsetMagCW = freqOffsetMag;
                        }
                        this.PostFreqChange();
                        this.mDut.OperationComplete();

                        // Wait for ALC to Settle initially at the new Synth setting...
                        if (indexLocation == 0)
                        {
                            MiscUtils.sleep(500);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                        if (upperBoundFreq == BAND_EDGE_FREQ && highFrequency > BAND_EDGE_FREQ)
                        {
                            actualFrequency = BAND_EDGE_FREQ;
                        }
                        else if (lowerBoundFreq == BAND_EDGE_FREQ + 1000 && highFrequency < BAND_EDGE_FREQ + 1000)
                        {
                            actualFrequency = BAND_EDGE_FREQ + 1000;
                        }
                        else
                        {
                            actualFrequency = highFrequency;
                        }
                        // The reading is scaled with table values at the synth frequency, not the
                        // swept point. The correction is reference − measured in dB, stored as
                        // 10^(dB/20): reference −2.0 and measured −2.5 give 0.5 dB, or about
                        // 1.059.
                        measuredPower = this.MeasPowerDbm(logAbusNodeMeasObj, tempFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                        correction = zeroReferencePower - measuredPower;
                        newMagnitudeVals[indexLocation] = Math.Pow(10, (correction / 20));

                        resultString = string.Format("{0,-6:f2}\t\t, {1,-6:f4}\t\t, {2,-6:f4}\t\t,{3,-6:f4}",
                                                        highFrequency / 1e6,
                                                        measuredPower,
                                                        correction,
                                                        newMagnitudeVals[indexLocation]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                        // An exact match with the center is logged as the correction error at the
                        // center.
                        if (highFrequency == segmentCenterFreq)
                        {
                            resultString = string.Format("Mid Band Freq: {0:f}\t Flatness correction error (dB): {1,-6:f4}", highFrequency / 1e6, correction);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, resultString);
                        }

                        indexLocation = indexLocation + 1;
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "Start of Reverse Coarse Flatness Sweep.");

                    // The reverse sweep is a sanity sweep for instruments showing a fixed amount of magnitude error for the sweep.
                    // Each value is averaged with the forward sweep and a jump of more than 20% fails the cal.
                    i = indexLocation - 1;
                    highFrequency = segmentIndexArray[1];
                    for (; highFrequency >= segmentIndexArray[0] && !this.AbortRequested; highFrequency -= segmentIndexArray[2])
                    {
                        tempFreq = MiscUtils.clip(highFrequency, lowerBoundFreq, upperBoundFreq);
                        freqOffsetMag = MiscUtils.clip(highFrequency - tempFreq, -crossoverRegion, crossoverRegion);
                        if (tempFreq != computedFrequency)
                        {
                            this.PreFreqChange();
                            MxgUtilities.setSynthFreq(this.mDut, tempFreq, initialSegmentFlag);
                            this.SetIqSystem(tempFreq, iqIndex, iqQuad, iqGain, iqIOff, iqQOff, iqPrelevel, iqVblo, numIqElements);
                            computedFrequency = tempFreq;
                        }
                        if (freqOffsetMag != freqOffsetMagCW)
                        {
                            resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + freqOffsetMag.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            this.mDut.WriteDevice(resultString);
                            freqOffsetMagCW = freqOffsetMag;
                        }
                        this.PostFreqChange();
                        this.mDut.OperationComplete();

                        // Wait for ALC to Settle initially at the new Synth setting...
                        if (i == indexLocation - 1)
                        {
                            MiscUtils.sleep(500);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                        }
                        if (upperBoundFreq == BAND_EDGE_FREQ && highFrequency > BAND_EDGE_FREQ)
                        {
                            actualFrequency = BAND_EDGE_FREQ;
                        }
                        else if (lowerBoundFreq == BAND_EDGE_FREQ + 1000 && highFrequency < BAND_EDGE_FREQ + 1000)
                        {
                            actualFrequency = BAND_EDGE_FREQ + 1000;
                        }
                        else
                        {
                            actualFrequency = highFrequency;
                        }

                        measuredPower = this.MeasPowerDbm(logAbusNodeMeasObj, tempFreq, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                        correction = zeroReferencePower - measuredPower;

                        // The logged magnitude is the forward value before averaging.
                        resultString = string.Format("{0,-6:f2}\t\t, {1,-6:f4}\t\t, {2,-6:f4}\t\t,{3,-6:f4}",
                                                        highFrequency / 1e6,
                                                        measuredPower,
                                                        correction,
                                                        newMagnitudeVals[i]);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                        if (highFrequency == segmentCenterFreq)
                        {
                            resultString = string.Format("Mid Band Freq: {0:f}\t Flatness correction error (dB): {1,-6:f4}", highFrequency / 1e6, correction);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, resultString);
                        }
                        
                        // Convert to magnitude
                        correction = Math.Pow(10, (correction / 20));
                        // For example, forward 1.10 and reverse 1.00 average to 1.05, off by 5%
                        // from the reverse value and accepted. Forward 1.60 and reverse 1.00
                        // average to 1.30, off by 30%, which fails the cal.
                        newMagnitudeVals[i] = (newMagnitudeVals[i] + correction) / 2;
                        // Check jump 	
                        if (Math.Abs((newMagnitudeVals[i] - correction) / correction) > 0.2)
                        {
                            resultString = string.Format("RF Magnitude Correction data unrepeatable at {0:f6} MHz.", highFrequency / 1e6);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TERSE, resultString);
                            successFlag = false;
                        }

                        i = i - 1;
                    }

                    // An instrument error or abort after the sweep fails the segment and blocks
                    // its writes.
                    successFlag = ((MxgUtilities.checkInstErrors(this.mDut)) || (this.AbortRequested)) ? false : successFlag;

                    if (successFlag)
                    {
                        // Phases are derived from the averaged magnitudes over the indexLocation
                        // measured points before plotting and writing.
                        PhaseApproximation(segmentFreqs, 
                                                newMagnitudeVals,
                                                indexLocation,
                                                newPhaseVals);
                       
                        for (i = 0; i < indexLocation; i++)
                        {
                            this.GraphingService.AddPointToCurve(graphMagnitudeObjIQ, curveMagnitudeObjIQ[segmentIndex], i, newMagnitudeVals[i]);
                            this.GraphingService.AddPointToCurve(graphPhaseObjIQ, curvePhaseObjIQ[segmentIndex], i, newPhaseVals[i]);
                        }

                        //  Store magnitude array
                        MxgUtilities.initList(correctionValues, indexLocation, 0.0);
                        correctionValues = newMagnitudeVals.GetRange(0, indexLocation);

                        // The array is read through GetCalArrayForReadWriteLocal, then resized to
                        // the point count if needed, before it is written.
                        this.GetCalArrayForReadWriteLocal(segmentMagnitudeName);
                        if (this.mDut.GetCalArraySize(segmentMagnitudeName) != indexLocation)//Setting Array size
                        {
                            this.mDut.SetCalArraySize(segmentMagnitudeName, indexLocation);
                        }
                        this.mDut.WriteCalArray(segmentMagnitudeName, correctionValues);

                        // Store the phase array
                        MxgUtilities.initList(correctionValues, indexLocation, 0.0);
                        correctionValues = newPhaseVals.GetRange(0, indexLocation);

                        this.GetCalArrayForReadWriteLocal(segmentPhaseName);
                        if (this.mDut.GetCalArraySize(segmentPhaseName) != indexLocation)//Setting Array size
                        {
                            this.mDut.SetCalArraySize(segmentPhaseName, indexLocation);
                        }
                        this.mDut.WriteCalArray(segmentPhaseName, correctionValues);

                        this.mDut.OperationComplete();
                    }

                    else
                    {
                        freqMHz = highFrequency / 1e6;
                        resultString = "Error During Coarse RF Flatness Alignment Procedure at Midband Freq: " + freqMHz.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                    }

                    this.IncrementProgress();
                }
            } // End of Number of Coarse segments

            // Restores closed loop, auto attenuation and zero offset, turns the ARB off and
            // deletes the generated waveform file, whether or not the segments passed.
            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
            this.mDut.WriteDevice("POW:ATT:AUTO ON");
            resultString = ":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0";
            this.mDut.WriteDevice(resultString);
            this.mDut.WriteDevice("RAD:ARB:STATE OFF");

            this.mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");
            // The refresh runs only on success, so the baseband and fine steps after this one use
            // the new coarse arrays.
            successFlag = ((MxgUtilities.checkInstErrors(this.mDut)) || (this.AbortRequested)) ? false : successFlag;
            if (successFlag)
            {
                // REFRESH 
                resultString = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TERSE, resultString);
                this.mDut.RefreshCals();
                this.mDut.OperationComplete();
            }

            this.LogSectionStatus(runTitle, successFlag);
            LogSectionDelimeter(runTitle, "End");
            this.IncrementProgress();
            return successFlag;
        }

        /// <summary>
        /// Refines the coarse RF magnitudes with channel corrections on. For each segment within
        /// the instrument maximum, it reads the stored magnitudes and sweeps the points. The synth
        /// moves in jumps of up to 160 MHz, and each new synth position gets a fresh reference
        /// chained to the last correction. The measured residual in dB is added to each coarse
        /// value, and the edges past the crossover limit are extrapolated. It then normalizes,
        /// derives phases and writes both arrays back.
        /// </summary>
        protected virtual bool MeasRfFlatnessFine(string attenuatorStep,
                                                AbusMeas logAbusNodeMeasObj,
                                                List<double> rfChainIndex,
                                                List<double> midVernierPower, List<double> midVernierVolts,
                                                List<double> sensitivity, int numRfChainElements,
                                                List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements,
                                                MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            const int NUM_RF_FREQUENCY_SEGMENTS = 10;
            const int ARRAY_ENTRIES = 3;
            const double BAND_EDGE_FREQ = 3e9;

            bool successFlag = true;
            // Per-point state: initial and final mark points clipped at the lower and upper bound;
            // crossoverExceeded marks points more than 80 MHz from the synth; crossoverFlag starts
            // a backfill at the lower edge; cw_change_flag forces a new reference measurement.
            bool initialSegmentFlag = true;
            bool cw_change_flag = true;
            bool overlappedkValue = false;
            bool crossoverExceededFlag = false;
            bool finalSegmentFlag = false;
            bool crossoverFlag = false;

            string resultString = "";

            //Names of the arrays to be written
            string runTitle = "MeasRfFineFlatness";
            string segmentIndexName = "";
            string segmentMagnitudeName = "";
            string segmentPhaseName = "";

            int i = 0;
            int segmentIndex = 0;
            int indexLocation = 0;
            int xoverStart = 0;
            int xoverIndex = 0;

            double highFrequency = 0;
            double segmentPower = 0;
            double zeroReferencePower = 0;
            double segmentCenterFreq = 0;
            double maxFreq = 0;
            double lowerBoundFreq = 0;
            double upperBoundFreq = 0;
            double tempFreqCW = 0;
            double measuredPower = 0;
            // tempFreq is the synth target; it starts at 1 GHz and persists across points and
            // segments, and the in-bounds branch moves it only when a point runs 80 MHz past it.
            double tempFreq = 1e+09;
            double freqOffsetMag = 0;
            double coarseLoF = 0;
            double crossoverCorrection = 0;
            // Last synth frequency programmed; it persists across segments, so a repeated target
            // is not reprogrammed.
            double computedFrequency = 0;
            double crossoverRegionFreq = 8e+07;
            double cTemp = 0;
            double coarseCorrectionDb = 0;
            double fineMinimum = 0;
            double fineMaximum = 0;
            double actualFrequency = 0;
            double seg_synth_freq_cw = 0;
            double graphIndex = 0;

            List<double> segmentIndexArray = new List<double>();
            List<double> newMagnitudeVals = new List<double>();
            List<double> newPhaseVals = new List<double>();
            List<double> correctionValues = new List<double>();
            List<double> newFreq = new List<double>();

            // Bands frequencies
            List<double> newFreqs;

            LogSectionDelimeter(runTitle, "Begin");

            //Array initializations
            MxgUtilities.initArray(segmentIndexArray, ARRAY_ENTRIES);
            MxgUtilities.initArray(newMagnitudeVals, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(newPhaseVals, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(correctionValues, NUM_RF_FLATNESS_COLS);
            MxgUtilities.initArray(newFreq, NUM_RF_FLATNESS_COLS);

            //Getting the new Freqs
            newFreqs = this.GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
            MiscUtils.convertFreqArrayToHz(newFreqs, NUM_RF_FREQUENCY_SEGMENTS);

            successFlag = (this.CreateDcIqArbFile() && successFlag);

            this.mDut.Frequency_MHz = tempFreq / 1e6;

            resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            this.mDut.WriteDevice(resultString);

            resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            this.mDut.WriteDevice(resultString);

            // Channel corrections are on for this step, so each measurement shows only the error
            // left after the coarse arrays.
            resultString = "DM:INT:CHAN:CORR:STATE ON";
            this.mDut.WriteDevice(resultString);
            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
            this.mDut.OperationComplete();


            IXYGraphProperties graphMagnitudeObjIQFine = this.GraphingService.GetGraphProperties();
            IXYGraphProperties graphPhaseObjIQFine = this.GraphingService.GetGraphProperties();
            IXYCurveProperties[] curveMagnitudeObjIQFine = new IXYCurveProperties[NUM_RF_FREQUENCY_SEGMENTS];
            IXYCurveProperties[] curvePhaseObjIQFine = new IXYCurveProperties[NUM_RF_FREQUENCY_SEGMENTS];


            CreateRfMagnitudeFlatnessGraph(graphMagnitudeObjIQFine, curveMagnitudeObjIQFine, "BB RF FINE FLATNESS MAGNITUDE - FINE vs Index", "BB RF FINE FLATNESS MAGNITUDE - FINE vs Index");
            CreateRfPhaseFlatnessGraph(graphPhaseObjIQFine, curvePhaseObjIQFine, "BB RF FLATNESS PHASE - FINE vs Index", "BB RF FLATNESS PHASE - FINE vs Index");

            for (segmentIndex = 0; segmentIndex < NUM_RF_FREQUENCY_SEGMENTS && successFlag != false && !this.AbortRequested; segmentIndex++)
            {
                resultString = "Collecting Flatness data for segment " + segmentIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                LogSectionDelimeter(resultString, resultString);

                segmentIndexName = GenerateRfFlatnessIndexArrayName(segmentIndex);
                segmentMagnitudeName = GenerateRfFlatnessMagnitudeArrayName(segmentIndex, attenuatorStep);
                segmentPhaseName = GenerateRfFlatnessPhaseArrayName(segmentIndex, attenuatorStep);

                //Getting the coarse correction values present in Flash/NVRAM
                segmentIndexArray = this.GetCalArrayForRead(segmentIndexName);
                MiscUtils.convertFreqArrayToHz(segmentIndexArray, ARRAY_ENTRIES);

                newMagnitudeVals.Clear();
                newPhaseVals.Clear();
                newFreq.Clear();
                MxgUtilities.initArray(newMagnitudeVals, NUM_RF_FLATNESS_COLS);
                MxgUtilities.initArray(newPhaseVals, NUM_RF_FLATNESS_COLS);
                MxgUtilities.initArray(newFreq, NUM_RF_FLATNESS_COLS);

                // The stored coarse magnitudes replace the freshly filled list, so the sweep below
                // needs at least as many stored entries as points.
                newMagnitudeVals = this.GetCalArrayForRead(segmentMagnitudeName);

                // Getting the segment center frequency
                segmentCenterFreq = segmentIndexArray[0] + MiscUtils.pround((segmentIndexArray[1] - segmentIndexArray[0]) / 2 / (segmentIndexArray[2]), 0) * segmentIndexArray[2];
                // The limit here is the instrument maximum from getMaxFreq, not mMaxIqFreq_MHz as
                // in the coarse step.
                maxFreq = MxgUtilities.getMaxFreq(this.mDut);

                if (segmentCenterFreq <= maxFreq)
                {
                    // Bounds follow the same rules as the coarse step: 80 MHz in from the start
                    // for segment 0, then the band edge table.
                    if (segmentIndex == 0)
                    {
                        lowerBoundFreq = segmentIndexArray[0] + crossoverRegionFreq;
                    }
                    else
                    {
                        lowerBoundFreq = MiscUtils.maxValue((segmentIndexArray[0]), (newFreqs[segmentIndex - 1]));
                    }

                    if (segmentIndex == NUM_RF_FREQUENCY_SEGMENTS - 1)
                    {
                        upperBoundFreq = MiscUtils.minValue((segmentIndexArray[1]), newFreqs[segmentIndex]);
                    }
                    else
                    {
                        upperBoundFreq = MiscUtils.minValue((segmentIndexArray[1]), newFreqs[segmentIndex] - 1000);
                    }

                    // Per-segment reset: cw_change_flag true forces a reference measurement at the
                    // first point.
                    initialSegmentFlag = false;
                    finalSegmentFlag = false;
                    cw_change_flag = true;
                    overlappedkValue = false;
                    cTemp = 0;
                    indexLocation = 0;
                    xoverStart = 0;
                    crossoverFlag = false;

                    highFrequency = segmentIndexArray[0];
                    for (; highFrequency <= segmentIndexArray[1] && !this.AbortRequested; highFrequency += segmentIndexArray[2])
                    {
                        // Save for next flatness cycle
                        newFreq[indexLocation] = highFrequency;

                        // Outside the bounds the synth is limited by clip to the nearer bound. At
                        // the upper bound coarseLoF takes that bound and the final flag is set; at
                        // the lower bound the initial flag is set.
                        if (highFrequency < lowerBoundFreq || highFrequency > upperBoundFreq)
                        {
                            tempFreq = MiscUtils.clip(highFrequency, lowerBoundFreq, upperBoundFreq);

                            if (tempFreq == upperBoundFreq)
                            {
                                coarseLoF = upperBoundFreq;
                                finalSegmentFlag = true;
                            }
                            else if (tempFreq == lowerBoundFreq)
                            {
                                coarseLoF = 0;
                                initialSegmentFlag = true;
                            }

                            // True when the distance to the synth exceeds ±80 MHz, so the offset
                            // alone cannot reach the point. With a lower bound of 1000 MHz, 910
                            // MHz is 90 MHz away and is exceeded; xoverStart records the last such
                            // index.
                            crossoverExceededFlag = !(highFrequency - tempFreq == MiscUtils.clip((highFrequency - tempFreq), -crossoverRegionFreq, crossoverRegionFreq));

                            if (crossoverExceededFlag)
                            {
                                // Starting index for crossover
                                xoverStart = indexLocation;
                            }

                            freqOffsetMag = MiscUtils.clip(highFrequency - tempFreq, -crossoverRegionFreq, crossoverRegionFreq);
                        }
                        else
                        {
                            // Inside the bounds the synth stays where it is until a point is more
                            // than 80 MHz above it.
                            initialSegmentFlag = false;
                            finalSegmentFlag = false;

                            // Case where we reach the upper band limit coming from below cutoff edge
                            if (highFrequency > tempFreq + crossoverRegionFreq)
                            {
                                coarseLoF = tempFreq + crossoverRegionFreq;
                                tempFreq = MiscUtils.clip(tempFreq + 2 * crossoverRegionFreq, lowerBoundFreq, upperBoundFreq);

                                while (Math.Abs(tempFreq - (highFrequency - segmentIndexArray[2])) > crossoverRegionFreq)
                                {
                                    tempFreq = tempFreq - segmentIndexArray[2];
                                }
                                resultString = string.Format("Segment Fine Correction Min: {0,-7:f4}", fineMinimum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                                resultString = string.Format("Segment Fine Correction Max: {0,-7:f4}", fineMaximum);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                            }

                            crossoverExceededFlag = !(highFrequency - tempFreq == MiscUtils.clip((highFrequency - tempFreq), -crossoverRegionFreq, crossoverRegionFreq));
                            freqOffsetMag = MiscUtils.clip(highFrequency - tempFreq, -crossoverRegionFreq, crossoverRegionFreq);
                        }

                        // The backfill below is armed only by a point that is both clipped at the
                        // lower bound and out of offset reach.
                        if (initialSegmentFlag && crossoverExceededFlag)
                        {
                            crossoverFlag = true;
                        }

                        // Don't reload synth if the same value
                        if (tempFreq != computedFrequency)
                        {
                            segmentPower = MxgUtilities.interpolateArray(tempFreq, rfChainIndex, midVernierPower, numRfChainElements);
                            this.PreFreqChange();
                            this.mDut.Frequency_MHz = tempFreq / 1e6;
                            this.PostFreqChange();
                            this.mDut.WriteDevice("POW:ATT:AUTO ON");
                            this.mDut.Amplitude_dBm = segmentPower;
                            this.mDut.WriteDevice("POW:ATT:AUTO OFF");
                            computedFrequency = tempFreq;
                            cw_change_flag = true;
                            seg_synth_freq_cw = tempFreq / 1e6;
                            resultString = "\nSegment CW Frequency: " + seg_synth_freq_cw.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                        }

                        // Runs when the synth moves and at each segment's first point. At the
                        // lower edge the reference is taken at synth + 80 MHz with no carried
                        // correction. Otherwise it is taken at the previous point, and
                        // crossoverCorrection carries that point's correction, so references stay
                        // chained across synth jumps.
                        if (cw_change_flag == true)
                        {
                            if (initialSegmentFlag == true)
                            {
                                actualFrequency = MiscUtils.clip(tempFreq + crossoverRegionFreq, lowerBoundFreq, upperBoundFreq);
                                seg_synth_freq_cw = actualFrequency - tempFreq;
                                resultString = ":RAD:ARB:BAS:FREQ:OFFS:NLIM " + seg_synth_freq_cw.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                crossoverCorrection = 0;
                            }
                            else
                            {
                                actualFrequency = MiscUtils.clip(highFrequency - segmentIndexArray[2], lowerBoundFreq, upperBoundFreq);
                                // The offset written here puts the RF at the reference point; for
                                // example synth 1160 MHz and previous point 1080 MHz give −80 MHz.
                                seg_synth_freq_cw = actualFrequency - tempFreq;
                                resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + seg_synth_freq_cw.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                crossoverCorrection = cTemp;
                                if (!finalSegmentFlag)
                                {
                                    overlappedkValue = false;
                                }
                            }

                            this.mDut.WriteDevice(resultString);
                            this.mDut.OperationComplete();
                            MiscUtils.sleep(10);
                            // A failed power search fails the segment but measurement continues to
                            // the end of the sweep.
                            successFlag = this.PowerSearch(iqAlcModMinimizeOffsetIterationObj) && successFlag;
                            this.mDut.OperationComplete();

                            if (!successFlag)
                            {
                                seg_synth_freq_cw = segmentCenterFreq / 1e6;
                                resultString = "Error in " + runTitle + " at Midband Freq: " + seg_synth_freq_cw.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz\n Power Search --> FAILED";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR_VERBOSE, resultString);
                            }

                            // The first reading is thrown away; only the one after the pause
                            // becomes zeroReferencePower.
                            MeasPowerDbm(logAbusNodeMeasObj, actualFrequency, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                            MiscUtils.sleep(1500);

                            // The logged min and max restart with each new reference.
                            fineMinimum = 100000;
                            fineMaximum = -100000;

                            zeroReferencePower = MeasPowerDbm(logAbusNodeMeasObj, actualFrequency, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                            seg_synth_freq_cw = actualFrequency / 1e6;
                            resultString = "Segment Reference Frequency: " + seg_synth_freq_cw.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
                            resultString = string.Format("Segment Reference Power: {0,-7:f4}", zeroReferencePower) + " dBm";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                            resultString = "Index\t   Freq\t\tMeas Power\t" +
                                "  Coarse  \t   Fine   \t" +
                                "Coarse +\t" +
                                "Crossover";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                            resultString = "  #  \t   (MHz)\t  (dBm) \t" +
                                "Correction\t" +
                                "Correction\t" +
                                "  Fine  \t" +
                                "Correction";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                            cw_change_flag = false;
                        }

                        // Unlike the coarse step, the offset is written at every point, followed
                        // by a 50 ms settle.
                        resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + freqOffsetMag.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        this.mDut.WriteDevice(resultString);
                        this.mDut.OperationComplete();
                        MiscUtils.sleep(50);

                        // Selects the table frequency used to scale the reading. An upper bound of
                        // exactly 3 GHz pins points above it to 3 GHz, a lower bound of 3 GHz +
                        // 1000 Hz pins points below it to that value, and otherwise the point is
                        // limited by clip to the bounds.
                        if (upperBoundFreq == BAND_EDGE_FREQ && highFrequency > BAND_EDGE_FREQ)
                        {
                            tempFreqCW = BAND_EDGE_FREQ;
                        }
                        else if (lowerBoundFreq == BAND_EDGE_FREQ + 1000 && highFrequency < BAND_EDGE_FREQ + 1000)
                        {
                            tempFreqCW = BAND_EDGE_FREQ + 1000;
                        }
                        else
                        {
                            tempFreqCW = MiscUtils.clip(highFrequency, lowerBoundFreq, upperBoundFreq);
                        }
                        measuredPower = this.MeasPowerDbm(logAbusNodeMeasObj, tempFreqCW, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                        if (overlappedkValue)
                        {
                            if (Math.Abs(cTemp - (zeroReferencePower - measuredPower + crossoverCorrection)) > 0.8)
                            {
                                resultString = "Segment Crossover Correction magnitude violation.";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR_VERBOSE, resultString);
                                successFlag = false;
                            }
                            overlappedkValue = false;
                        }

                        // Residual correction in dB, chained through crossoverCorrection. For
                        // example reference −3.0, measured −3.4 and carried 0.1 give 0.5 dB.
                        cTemp = zeroReferencePower - measuredPower + crossoverCorrection;

                        if (cTemp < fineMinimum)
                        {
                            fineMinimum = cTemp;
                        }
                        if (cTemp > fineMaximum)
                        {
                            fineMaximum = cTemp;
                        }
                        // The coarse value goes to dB, takes the residual, and goes back to
                        // linear; a point whose frequency equals coarseLoF keeps its coarse value.
                        coarseCorrectionDb = MiscUtils.linearToDb(newMagnitudeVals[indexLocation], false);

                        if (!(highFrequency == coarseLoF))
                        {
                            newMagnitudeVals[indexLocation] = MiscUtils.dbToLinear(coarseCorrectionDb + cTemp, false);
                        }

                        // Two points after the last out-of-reach point at the lower edge, every
                        // earlier entry is rebuilt by backward linear extrapolation: v[x] = v[x+1]
                        // − (v[x+2] − v[x+1]). For example v[3] = 1.02 and v[4] = 1.03 give v[2] =
                        // 1.01, v[1] = 1.00 and v[0] = 0.99.
                        if (crossoverFlag && !crossoverExceededFlag && xoverStart == (indexLocation - 2))
                        {
                            xoverIndex = indexLocation - 2;
                            while (xoverIndex >= 0)
                            {
                                newMagnitudeVals[xoverIndex] = newMagnitudeVals[xoverIndex + 1] - (newMagnitudeVals[xoverIndex + 2] - newMagnitudeVals[xoverIndex + 1]);
                                xoverIndex = xoverIndex - 1;
                            }
                            crossoverFlag = false;
                        }

                        // At the upper edge, a point beyond offset reach is extrapolated from the
                        // two before it: 1.00 and 1.02 give 1.04. This needs at least two earlier
                        // points.
                        if (finalSegmentFlag && crossoverExceededFlag)
                        {
                            newMagnitudeVals[indexLocation] = (newMagnitudeVals[indexLocation - 1] - (newMagnitudeVals[indexLocation - 2] - newMagnitudeVals[indexLocation - 1]));
                        }

                        resultString = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}\t,{4,-7:f4}\t,{5,-7:f4}\t,{6,-7:f4}", 
                                                    indexLocation,
                                                    highFrequency / 1e6,
                                                    measuredPower, coarseCorrectionDb, cTemp,
                                                    coarseCorrectionDb + cTemp,
                                                    crossoverCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, resultString);

                        indexLocation = indexLocation + 1;
                    }

                    resultString = string.Format("Segment Fine Correction Min: {0,-7:f4}", fineMinimum);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                    resultString = string.Format("Segment Fine Correction Max: {0,-7:f4}", fineMaximum);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                }
                // Instrument errors are checked for every segment, including skipped ones.
                successFlag = (MxgUtilities.checkInstErrors(this.mDut)) ? false : successFlag;

                // Only measured segments that passed are processed: magnitudes are normalized to
                // the center, phases are derived from them, then the phases are offset to the
                // center before graphing and writing.
                if (successFlag && segmentCenterFreq <= maxFreq)
                {
                    NormalizeToCenter(newMagnitudeVals, indexLocation);

                    //Getting Phase from magnitude
                    PhaseApproximation(newFreq,
                                            newMagnitudeVals,
                                            indexLocation,
                                            newPhaseVals);

                    OffsetToCenter(newPhaseVals, indexLocation);

                    graphIndex = 0;
                    for (i = 0; i < indexLocation; i++)
                    {
                        graphIndex = i;
                        this.GraphingService.AddPointToCurve(graphMagnitudeObjIQFine, curveMagnitudeObjIQFine[segmentIndex], graphIndex, newMagnitudeVals[i]);
                        this.GraphingService.AddPointToCurve(graphPhaseObjIQFine, curvePhaseObjIQFine[segmentIndex], graphIndex, newPhaseVals[i]);
                    }
                    //Getting set of new Values
                    this.GetCalArrayForReadWriteLocal(segmentMagnitudeName);
                    MxgUtilities.initList(correctionValues, indexLocation, 0.0);
                    correctionValues = newMagnitudeVals.GetRange(0, indexLocation);

                    this.mDut.WriteCalArray(segmentMagnitudeName, newMagnitudeVals);

                    this.GetCalArrayForReadWriteLocal(segmentPhaseName);
                    MxgUtilities.initList(correctionValues, indexLocation, 0.0);
                    correctionValues = newPhaseVals.GetRange(0, indexLocation);

                    this.mDut.WriteCalArray(segmentPhaseName, correctionValues);

                    this.mDut.OperationComplete();
                }
                else if (!successFlag)
                {
                    // The failure log shows the last synth frequency in MHz.
                    highFrequency = tempFreq / 1e6;
                    resultString = "Error During Fine RF Flatness Alignment Procedure at CW Freq: " + highFrequency.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz.";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR_VERBOSE, resultString);
                }

                this.IncrementProgress();
            } // End of segment loop
            // Restores closed loop and zero offset and turns off both correction states and the
            // ARB, whether or not the segments passed.
            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
            resultString = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            this.mDut.WriteDevice(resultString);
            resultString = "DM:INT:CHAN:CORR:STATE OFF";
            this.mDut.WriteDevice(resultString);
            resultString = "DIAG:DM:INT:CHAN:CORR:FREQ:STATE OFF";
            this.mDut.WriteDevice(resultString);
            this.mDut.WriteDevice("RAD:ARB:STATE OFF");

            this.mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

            successFlag = ((MxgUtilities.checkInstErrors(this.mDut)) || (this.AbortRequested)) ? false : successFlag;
            // The refresh runs only on success, so the instrument uses the refined arrays after
            // this step.
            if (successFlag)
            {
                resultString = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TERSE, resultString);
                this.mDut.RefreshCals();
                this.mDut.OperationComplete();
            }
            this.LogSectionStatus(runTitle, successFlag);
            LogSectionDelimeter(runTitle, "End");
            this.IncrementProgress();
            return successFlag;
        }



        protected virtual bool MeasBbFlatness(AbusMeas logAbusNodeMeasObj,
                                            List<double> rfChainIndex,
                                            List<double> midVernierPower, List<double> midVernierVolts,
                                            List<double> sensitivity, int numRfChainElements,
                                            List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements,
                                            MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            bool successFlag = true;

            string runTitle = "MeasBbFlatness";
            string resultString;

            //Baseband Flatness correction
            const int BASEBAND_ARRAY_ENTRIES = 3;
            // 2190000000 Hz, that is 2190 MHz; every reading in this method is scaled with table
            // values at this frequency.
            const double BASEBAND_CUT_OFF_FREQ = 2190000000;

            int index_location = 0;
            int crossover_flag_location = 0;
            int crossover_start_location = 0;

            double high_freq;
            double bbFrequency = 0;

            double asymAmp = 0;			//   Asym cw power

            double BaseBandSourceFreq = 0;
            // Lowest tone sent: points below 2 MHz, including 0 Hz, are played at 2 MHz.
            double baseBandSpitFreq = 2000000;

            double asymmetricPowerReference = 0;
            double asymmetricPowerMeasurement = 0;

            List<double> baseBandIndexArray;

            List<double> newArray = new List<double>();
            List<double> basebandIMagnitude = new List<double>();
            List<double> basebandIPhase = new List<double>();
            List<double> basebandQMagnitude = new List<double>();
            List<double> basebandQPhase = new List<double>();
            List<double> basebandFreq = new List<double>();

            // The sweep writes these lists by index, so the number of sweep points must fit in the
            // NUM_COLS entries they are built with, and its mirrored count 2n − 1 as well.
            const int NUM_COLS = 200;

            double result;

            LogSectionDelimeter(runTitle, "Begin");

            MxgUtilities.initArray(basebandIMagnitude, NUM_COLS);
            MxgUtilities.initArray(basebandIPhase, NUM_COLS);
            MxgUtilities.initArray(basebandQMagnitude, NUM_COLS);
            MxgUtilities.initArray(basebandQPhase, NUM_COLS);
            MxgUtilities.initArray(newArray, NUM_COLS);
            MxgUtilities.initArray(basebandFreq, NUM_COLS);

            // Index array [start, stop, step] in Hz after conversion; the sweeps run from 0 to
            // element 1 in steps of element 2. For example a stop of 80 MHz and a step of 2 MHz
            // give 41 points.
            baseBandIndexArray = this.GetCalArrayForRead("BB: ASYMMETRIC IQ FLATNESS INDEX");
            MiscUtils.convertFreqArrayToHz(baseBandIndexArray, BASEBAND_ARRAY_ENTRIES);

            // Get the arrays that need to be written
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS MAGNITUDE");
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS PHASE");
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS MAGNITUDE");
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS PHASE");

            // Carrier moved to the cutoff frequency and set to the table power there, with the
            // attenuator then held.
            this.PreFreqChange();
            // Goto seg edge freq
            this.mDut.Frequency_MHz = BASEBAND_CUT_OFF_FREQ / 1e6;
            this.PostFreqChange();

            //  Obtain power
            asymAmp = MxgUtilities.interpolateArray(BASEBAND_CUT_OFF_FREQ,
                                        rfChainIndex,
                                        midVernierPower, numRfChainElements);

            // Go to the seg edge power
            this.mDut.WriteDevice("POW:ATT:AUTO ON");
            this.mDut.Amplitude_dBm = asymAmp;
            this.mDut.WriteDevice("POW:ATT:AUTO OFF");

            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
            this.mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");
            // A diagnostic command is sent between correction states; the fine pass sends 118,3,0
            // instead.
            this.mDut.WriteDevice("DIAG:FMWR:TEST 118,2,0");

            this.mDut.WriteDevice("DM:INT:CHAN:CORR:STATE ON");
            this.mDut.WriteDevice("RAD:ARB:GPL:TONE I, " + baseBandSpitFreq.ToString(System.Globalization.CultureInfo.InvariantCulture));
            this.mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            this.mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            this.mDut.OperationComplete();

            // Wait for ALC to Settle
            successFlag = (this.PowerSearch(iqAlcModMinimizeOffsetIterationObj) && successFlag);
            this.MeasPowerDbm(logAbusNodeMeasObj, BASEBAND_CUT_OFF_FREQ, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
            this.mDut.OperationComplete();
            
            MiscUtils.sleep(500);

            IXYGraphProperties graphMagnitudeObjIQBB = this.GraphingService.GetGraphProperties();
            IXYGraphProperties graphPhaseObjIQBB = this.GraphingService.GetGraphProperties();
            IXYCurveProperties[] curveMagnitudeObjIQBB = new IXYCurveProperties[4];
            IXYCurveProperties[] curvePhaseObjIQBB = new IXYCurveProperties[4];

            CreateIQMagnitudeFlatnessGraph(graphMagnitudeObjIQBB, curveMagnitudeObjIQBB, "BB IQ MAGNITUDE FLATNESS vs Index", "BB IQ MAGNITUDE FLATNESS vs Index");
            CreateIQPhaseFlatnessGraph(graphPhaseObjIQBB, curvePhaseObjIQBB, "BB IQ PHASE FLATNESS vs Index", "BB IQ PHASE FLATNESS vs Index");

            LogSectionDelimeter("Baseband IQ Flatness Correction Coarse ", "Begin");
            resultString = "Index\t  bbFreq\tiMagnitude\tqMagnitude";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
            resultString = "  #  \t  (MHz) \t  (dB)\t  (dB)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
            index_location = 0;
            high_freq = 0;
            for (; high_freq <= baseBandIndexArray[1] && successFlag != false && !this.AbortRequested; high_freq = high_freq + baseBandIndexArray[2])
            {
                // IQ frequency spit only at cutoff
                if (high_freq < baseBandSpitFreq)
                {
                    BaseBandSourceFreq = baseBandSpitFreq;
                }
                else
                {
                    BaseBandSourceFreq = high_freq;
                }

                // Save for next flatness cycle
                basebandFreq[index_location] = high_freq + BASEBAND_CUT_OFF_FREQ;

                this.mDut.WriteDevice("RAD:ARB:GPL:TONE I, " + BaseBandSourceFreq.ToString(System.Globalization.CultureInfo.InvariantCulture));
                this.mDut.OperationComplete();
                MiscUtils.sleep(50);

                basebandIMagnitude[index_location] = -MeasPowerDbm(logAbusNodeMeasObj, BASEBAND_CUT_OFF_FREQ, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                this.mDut.WriteDevice("RAD:ARB:GPL:TONE Q, " + BaseBandSourceFreq.ToString(System.Globalization.CultureInfo.InvariantCulture));
                this.mDut.OperationComplete();
                MiscUtils.sleep(50);

                basebandQMagnitude[index_location] = -MeasPowerDbm(logAbusNodeMeasObj, BASEBAND_CUT_OFF_FREQ, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

                resultString = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}", index_location, basebandFreq[index_location] / 1e6, basebandIMagnitude[index_location], basebandQMagnitude[index_location]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                index_location = index_location + 1;
            }
            // Mirror the coarse corrections
            crossover_flag_location = index_location;
            // This index location defines that number of points in the magnitude correction
            crossover_start_location = 2 * index_location - 1;
            // Pack the array and update array indexing
            ShiftAndSymmetricMirror(basebandFreq, crossover_flag_location);

            index_location = 0;
            // The lower half is rewritten to step down from the carrier: entry n − 1 is 2190 MHz,
            // and with a 2 MHz step entry n − 2 is 2188 MHz.
            for (; index_location < crossover_flag_location; index_location++)
            {
                basebandFreq[crossover_flag_location - index_location - 1] = BASEBAND_CUT_OFF_FREQ - index_location * baseBandIndexArray[2];
            }

            ShiftAndSymmetricMirror(basebandIMagnitude, crossover_flag_location);
            ShiftAndSymmetricMirror(basebandQMagnitude, crossover_flag_location);

            // Convert values from dBm to into a power magnitude

            ConvertDBmToVrms(basebandIMagnitude, crossover_start_location);
            ConvertDBmToVrms(basebandQMagnitude, crossover_start_location);

            // normalized to midband

            NormalizeToCenter(basebandIMagnitude, crossover_start_location);
            NormalizeToCenter(basebandQMagnitude, crossover_start_location);

            //Magnitude to phase conversion

            PhaseApproximation(basebandFreq,
                                        basebandIMagnitude,
                                        crossover_start_location,
                                        basebandIPhase);

            // Get the Phase corrections
            PhaseApproximation(basebandFreq,
                                        basebandQMagnitude,
                                        crossover_start_location,
                                        basebandQPhase);

            LogSectionDelimeter("Baseband Magnitude and Phase Corrections Coarse", "Begin");
            resultString = "Index\tbbFreq\tiMagnitude\t  iPhase\tqMagnitude\t  qPhase";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
            resultString = "  #  \t(MHz) \t  (Mag)\t  (Rad) \t (Mag)\t  (rad)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

            result = 0;
            index_location = 0;
            // Graph x is the array index, not the frequency.
            for (; index_location < crossover_start_location; index_location++)
            {
                result = (double)index_location;
                this.GraphingService.AddPointToCurve(graphMagnitudeObjIQBB, curveMagnitudeObjIQBB[0], result, basebandIMagnitude[index_location]);
                this.GraphingService.AddPointToCurve(graphMagnitudeObjIQBB, curveMagnitudeObjIQBB[1], result, basebandQMagnitude[index_location]);
                this.GraphingService.AddPointToCurve(graphPhaseObjIQBB, curvePhaseObjIQBB[0], result, basebandIPhase[index_location]);
                this.GraphingService.AddPointToCurve(graphPhaseObjIQBB, curvePhaseObjIQBB[1], result, basebandQPhase[index_location]);

                resultString = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}", index_location, basebandFreq[index_location] / 1e6, basebandIMagnitude[index_location], basebandIPhase[index_location], basebandQMagnitude[index_location], basebandQPhase[index_location]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
            }

            successFlag = ((MxgUtilities.checkInstErrors(this.mDut)) || (this.AbortRequested)) ? false : successFlag;


            // The arrays are written only on success, each cut to 2n − 1 entries.
            if (successFlag)
            {
                newArray.Clear();
                MxgUtilities.initList(newArray, crossover_start_location, 0.0);
                newArray = basebandIMagnitude.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS MAGNITUDE", newArray);
                newArray = basebandIPhase.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS PHASE", newArray);
                newArray = basebandQMagnitude.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", newArray);
                newArray = basebandQPhase.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS PHASE", newArray);
                this.mDut.OperationComplete();
            }
            successFlag = ((MxgUtilities.checkInstErrors(this.mDut)) || (this.AbortRequested)) ? false : successFlag;

            // The refresh makes the coarse baseband corrections active before the fine pass
            // measures.
            if (successFlag)
            {
                // Perform REFRESH so that new arrays are accessible by Synth
                resultString = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TERSE, resultString);
                this.mDut.RefreshCals();
                this.mDut.OperationComplete();
            }

            this.LogSectionStatus("Baseband IQ Flatness Correction Coarse ", successFlag);
            LogSectionDelimeter("Baseband IQ Flatness Correction Coarse ", "End");
            this.IncrementProgress();

            // Mirror back RCs after coarse iq RC 
            index_location = 0;
            // Undoes the mirror: afterwards entries 0..n−1 hold what was at n−1..2n−2 (the carrier
            // and the upper half) and the rest are zero, so index k again matches sweep point k
            // for the fine pass. Each source is read before it is zeroed.
            for (; index_location < crossover_flag_location; index_location++)
            {
                basebandIMagnitude[index_location] = basebandIMagnitude[crossover_flag_location + index_location - 1];
                basebandIMagnitude[crossover_flag_location + index_location - 1] = 0;
                basebandIPhase[index_location] = basebandIPhase[crossover_flag_location + index_location - 1];
                basebandIPhase[crossover_flag_location + index_location - 1] = 0;
                basebandQMagnitude[index_location] = basebandQMagnitude[crossover_flag_location + index_location - 1];
                basebandQMagnitude[crossover_flag_location + index_location - 1] = 0;
                basebandQPhase[index_location] = basebandQPhase[crossover_flag_location + index_location - 1];
                basebandQPhase[crossover_flag_location + index_location - 1] = 0;
            }

            //Initialize
            this.PreFreqChange();
            // change the desired CW frequency
            this.mDut.Frequency_MHz = BASEBAND_CUT_OFF_FREQ / 1e6;
            this.PostFreqChange();
            this.mDut.WriteDevice("POW:ATT:AUTO ON");
            this.mDut.Amplitude_dBm = asymAmp;
            this.mDut.WriteDevice("POW:ATT:AUTO OFF");
            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
            this.mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");
            this.mDut.WriteDevice("DIAG:FMWR:TEST 118,3,0");
            this.mDut.WriteDevice("DM:INT:CHAN:CORR:STATE ON");
            this.mDut.WriteDevice("RAD:ARB:GPL:TONE I, " + (baseBandSpitFreq).ToString(System.Globalization.CultureInfo.InvariantCulture));
            this.mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            this.mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            this.mDut.OperationComplete();
            MiscUtils.sleep(10);

            // Wait for ALC to Settle
            successFlag = (this.PowerSearch(iqAlcModMinimizeOffsetIterationObj) && successFlag);
        
            this.MeasPowerDbm(logAbusNodeMeasObj, BASEBAND_CUT_OFF_FREQ, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);

            MiscUtils.sleep(1500);

            LogSectionDelimeter("Baseband IQ Flatness Correction Fine ", "Begin");
            resultString = "Index\t  bbFreq\tiMagnitude\tqMagnitude";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
            resultString = "  #  \t  (MHz) \t  (dB)\t  (dB)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

            index_location = 0;
            high_freq = 0;
            // Fine sweep: the coarse linear value is turned back to dB and the new negated reading
            // is added, so the corrections accumulate. For example, a coarse value of 1.3 dB plus
            // a reading of −0.2 dBm gives 1.5 dB.
            for (; high_freq <= baseBandIndexArray[1] && successFlag != false && !this.AbortRequested; high_freq += baseBandIndexArray[2])
            {

                if (high_freq < baseBandSpitFreq)
                {
                    BaseBandSourceFreq = baseBandSpitFreq;
                }
                else
                {
                    BaseBandSourceFreq = high_freq;
                }
                
                this.mDut.WriteDevice("RAD:ARB:GPL:TONE I, " + BaseBandSourceFreq.ToString(System.Globalization.CultureInfo.InvariantCulture));
                this.mDut.OperationComplete();
                MiscUtils.sleep(50);

                asymmetricPowerReference = -MeasPowerDbm(logAbusNodeMeasObj, BASEBAND_CUT_OFF_FREQ, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                basebandIMagnitude[index_location] = MiscUtils.linearToDb(basebandIMagnitude[index_location], false) + asymmetricPowerReference;

                this.mDut.WriteDevice("RAD:ARB:GPL:TONE Q, " + BaseBandSourceFreq.ToString(System.Globalization.CultureInfo.InvariantCulture));
                this.mDut.OperationComplete();
                MiscUtils.sleep(50);

                asymmetricPowerMeasurement = -MeasPowerDbm(logAbusNodeMeasObj, BASEBAND_CUT_OFF_FREQ, rfChainIndex, midVernierPower, midVernierVolts, sensitivity, numRfChainElements);
                basebandQMagnitude[index_location] = MiscUtils.linearToDb(basebandQMagnitude[index_location], false) + asymmetricPowerMeasurement;

                bbFrequency = high_freq / 1e6;
                resultString = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}", index_location, bbFrequency, basebandIMagnitude[index_location], basebandQMagnitude[index_location]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

                index_location = index_location + 1;
            }
            // Mirror the fine corrections
            ShiftAndSymmetricMirror(basebandIMagnitude, crossover_flag_location);
            ShiftAndSymmetricMirror(basebandQMagnitude, crossover_flag_location);

            // Convert values from dBm to into a power magnitude

            ConvertDBmToVrms(basebandIMagnitude, crossover_start_location);
            ConvertDBmToVrms(basebandQMagnitude, crossover_start_location);

            // normalized to midband

            NormalizeToCenter(basebandIMagnitude, crossover_start_location);
            NormalizeToCenter(basebandQMagnitude, crossover_start_location);

            //Magnitude to phase conversion

            PhaseApproximation(basebandFreq,
                                       basebandIMagnitude,
                                        crossover_start_location,
                                        basebandIPhase);

            // Get the Phase corrections
            PhaseApproximation(basebandFreq,
                                        basebandQMagnitude,
                                        crossover_start_location,
                                        basebandQPhase);

            LogSectionDelimeter("Baseband Magnitude and Phase Corrections Coarse", "Begin");
            resultString = "Index\tbbFreq\tiMagnitude\t  iPhase\tqMagnitude\t  qPhase";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
            resultString = "  #  \t(MHz) \t  (Mag)\t  (Rad) \t (Mag)\t  (rad)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);

            index_location = 0;
            for (; index_location < crossover_start_location; index_location++)
            {
                result = (double)index_location;
                this.GraphingService.AddPointToCurve(graphMagnitudeObjIQBB, curveMagnitudeObjIQBB[2], result, basebandIMagnitude[index_location]);
                this.GraphingService.AddPointToCurve(graphMagnitudeObjIQBB, curveMagnitudeObjIQBB[3], result, basebandQMagnitude[index_location]);
                this.GraphingService.AddPointToCurve(graphPhaseObjIQBB, curvePhaseObjIQBB[2], result, basebandIPhase[index_location]);
                this.GraphingService.AddPointToCurve(graphPhaseObjIQBB, curvePhaseObjIQBB[3], result, basebandQPhase[index_location]);

                // The logged frequency is element 0 plus index × step, not the stored basebandFreq
                // value.
                bbFrequency = (baseBandIndexArray[0] + index_location * baseBandIndexArray[2]) / 1e6;
                resultString = string.Format("{0,-4:g4}\t,{1,-7:f3}\t,{2,-7:f5}\t,{3,-7:f5}\t,{4,-7:f5}\t,{5,-7:f5}", index_location, bbFrequency, basebandIMagnitude[index_location], basebandIPhase[index_location], basebandQMagnitude[index_location], basebandQPhase[index_location]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, resultString);
            }

            successFlag = ((MxgUtilities.checkInstErrors(this.mDut)) || (this.AbortRequested)) ? false : successFlag;

            // The fine arrays overwrite the coarse ones, again only on success.
            if (successFlag)
            {
                newArray = basebandIMagnitude.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS MAGNITUDE", newArray);
                newArray = basebandIPhase.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS PHASE", newArray);
                newArray = basebandQMagnitude.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", newArray);
                newArray = basebandQPhase.GetRange(0, crossover_start_location);
                this.mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS PHASE", newArray);
                this.mDut.OperationComplete();
            }


            // Restores closed loop, resends the diagnostic command, turns off corrections and the
            // ARB, and deletes the generated waveform file.
            this.mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
            this.mDut.WriteDevice("DIAG:FMWR:TEST 118,3,0");

            this.mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");


            this.mDut.WriteDevice("RAD:ARB:STATE OFF");
            this.mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

            successFlag = ((MxgUtilities.checkInstErrors(this.mDut)) || (this.AbortRequested)) ? false : successFlag;
            // Refresh on success so the fine baseband arrays take effect.
            if (successFlag)
            {
                resultString = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TERSE, resultString);
                this.mDut.RefreshCals();
                this.mDut.OperationComplete();
            }
            LogSectionDelimeter("Baseband IQ Flatness Correction Fine ", "End");

            this.LogSectionStatus(runTitle, successFlag);
            LogSectionDelimeter(runTitle, "End");
            this.IncrementProgress();
            return successFlag;
        }

        /// <summary>
        /// Converts the current detector voltage to dBm at freq: base power + (measured V − mid V)
        /// / slope, each table value interpolated over the RF chain index. For example base −5 dBm,
        /// mid 1.200 V, slope 0.008 V/dB and a reading of 1.216 V give −5 + 2 = −3 dBm. A zero
        /// slope gives an infinite or NaN result in double arithmetic.
        /// </summary>
        protected virtual double MeasPowerDbm(AbusMeas logAbusNodeMeasObj,
                                                double freq,
                                                List<double> rfChainIndex,
                                                List<double> midVernierPower, List<double> midVernierVolts,
                                                List<double> sensitivity, int numRfChainElements)
        {
            double sensitivityValue = 0;
            double measuredVolts = 0;
            double midRc_Volts = 0;
            double basePower = 0;
            double measuredPower = 0;

            basePower = MxgUtilities.interpolateArray(freq, rfChainIndex, midVernierPower, numRfChainElements);
            sensitivityValue = MxgUtilities.interpolateArray(freq, rfChainIndex, sensitivity, numRfChainElements);
            midRc_Volts = MxgUtilities.interpolateArray(freq, rfChainIndex, midVernierVolts, numRfChainElements);

            measuredVolts = logAbusNodeMeasObj.MakeMeas();
            measuredPower = basePower + ((measuredVolts - midRc_Volts) / sensitivityValue);
            return measuredPower;
        }

        /// <summary>
        /// Sets the IQ DACs for a frequency by linear interpolation between the two IQ table
        /// entries around it. The frequency is first limited to the IQ range, and index + 1 must be
        /// a valid entry. For example entries 2000 at 1000 MHz and 2100 at 1100 MHz give 2050 at
        /// 1050 MHz, cast to an unsigned value.
        /// </summary>
        private void SetIqSystem(double freq, List<double> iqIndex, List<double> iqQuad, List<double> iqGain, List<double> iqIOff, List<double> iqQOff, List<double> iqPrelevel, List<double> iqVblo, int numIqElements)
        {
            string resultString = "";
            int index;
            uint tempValue = 0;
            double minimumVal = this.mMinIqFreq_MHz * 1e6;
            double maximumVal = this.mMaxIqFreq_MHz * 1e6;
            double gainValue = 0;

            freq = MiscUtils.clip(freq, minimumVal, maximumVal);

            index = MiscUtils.findIndexLowerBound(iqIndex, freq);

            tempValue = (UInt32)MiscUtils.linearInterpolate(freq, iqIndex[index], iqPrelevel[index], iqIndex[index + 1], iqPrelevel[index + 1]);
            this.mDut.WriteLatch("BB: PRE_LEVEL_REF_DAC", tempValue);

            tempValue = (UInt32)MiscUtils.linearInterpolate(freq, iqIndex[index], iqVblo[index], iqIndex[index + 1], iqVblo[index + 1]);
            this.mDut.WriteLatch("BB: VBLO_DAC", tempValue);

            tempValue = (UInt32)MiscUtils.linearInterpolate(freq, iqIndex[index], iqQuad[index], iqIndex[index + 1], iqQuad[index + 1]);
            this.mDut.WriteLatch("BB: QUAD_DAC", tempValue);

            tempValue = (UInt32)MiscUtils.linearInterpolate(freq, iqIndex[index], iqIOff[index], iqIndex[index + 1], iqIOff[index + 1]);
            this.mDut.WriteLatch("BB: SPIT_I_OFFSET_DAC", tempValue);

            tempValue = (UInt32)MiscUtils.linearInterpolate(freq, iqIndex[index], iqQOff[index], iqIndex[index + 1], iqQOff[index + 1]);
            this.mDut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", tempValue);

            tempValue = (UInt32)this.mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            this.mDut.WriteLatch("BB: IQ_I_GAIN_DAC", tempValue);


            // Gain is interpolated the same way but sent as a ratio in a diagnostic command, not
            // as a latch.
            gainValue = MiscUtils.linearInterpolate(freq, iqIndex[index], iqGain[index], iqIndex[index + 1], iqGain[index + 1]);

            resultString = "DIAG:BBG:CAL:GAIN RATIO, " + gainValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

            this.mDut.WriteDevice(resultString);
        }

        /// <summary>
        /// Sets up a single green curve; its x-axis range comes from mIqIndex, so
        /// GetIqSystemArraysForRead must have run.
        /// </summary>
        protected virtual void CreateSensitivityGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            curve.Color = System.Drawing.Color.Green;
            curve.SymbolType = SymbolType.Circle;
            curve.Label = "ABUS Sensitivity (V/dB)";
            graph.Name = this.OperationName;
            graph.Title = "ABUS Sensitivity (V/dB) vs. Frequency";
            graph.YAxisLabel = "ALC Log Detector ABUS (V/dB)";
            graph.XAxisLabel = "Cal Frequency (GHz)";
            graph.XAxisMin = this.mIqIndex[0];
            graph.XAxisMax = this.mIqIndex[this.mIqIndex.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            this.GraphingService.PlotCurveOnGraph(graph, curve);
        }
        /// <summary>
        /// Fills ten curves, one per RF segment, so the array passed in needs at least ten slots.
        /// Curve k carries colors[k] and the label ending in k, and the fixed x range of 0..350
        /// covers the point index.
        /// </summary>
        protected virtual void CreateRfMagnitudeFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Title, string Name)
        {
            System.Drawing.Color[] colors = { System.Drawing.Color.Green, System.Drawing.Color.Blue, System.Drawing.Color.Red, System.Drawing.Color.Purple, System.Drawing.Color.Orange,
                                        System.Drawing.Color.Gray, System.Drawing.Color.GreenYellow, System.Drawing.Color.LightBlue, System.Drawing.Color.Pink, System.Drawing.Color.Magenta};

            curves[0] = this.GraphingService.GetCurveProperties();
            curves[0].Color = colors[0];
            curves[0].SymbolType = SymbolType.Circle;
            curves[0].Label = "BB: RF FLATNESS MAGNITUDE 0";

            curves[1] = this.GraphingService.GetCurveProperties();
            curves[1].Color = colors[1];
            curves[1].SymbolType = SymbolType.Circle;
            curves[1].Label = "BB: RF FLATNESS MAGNITUDE 1";

            curves[2] = this.GraphingService.GetCurveProperties();
            curves[2].Color = colors[2];
            curves[2].SymbolType = SymbolType.Circle;
            curves[2].Label = "BB: RF FLATNESS MAGNITUDE 2";

            curves[3] = this.GraphingService.GetCurveProperties();
            curves[3].Color = colors[3];
            curves[3].SymbolType = SymbolType.Circle;
            curves[3].Label = "BB: RF FLATNESS MAGNITUDE 3";

            curves[4] = this.GraphingService.GetCurveProperties();
            curves[4].Color = colors[4];
            curves[4].SymbolType = SymbolType.Circle;
            curves[4].Label = "BB: RF FLATNESS MAGNITUDE 4";

            curves[5] = this.GraphingService.GetCurveProperties();
            curves[5].Color = colors[5];
            curves[5].SymbolType = SymbolType.Circle;
            curves[5].Label = "BB: RF FLATNESS MAGNITUDE 5";

            curves[6] = this.GraphingService.GetCurveProperties();
            curves[6].Color = colors[6];
            curves[6].SymbolType = SymbolType.Circle;
            curves[6].Label = "BB: RF FLATNESS MAGNITUDE 6";

            curves[7] = this.GraphingService.GetCurveProperties();
            curves[7].Color = colors[7];
            curves[7].SymbolType = SymbolType.Circle;
            curves[7].Label = "BB: RF FLATNESS MAGNITUDE 7";

            curves[8] = this.GraphingService.GetCurveProperties();
            curves[8].Color = colors[8];
            curves[8].SymbolType = SymbolType.Circle;
            curves[8].Label = "BB: RF FLATNESS MAGNITUDE 8";

            curves[9] = this.GraphingService.GetCurveProperties();
            curves[9].Color = colors[9];
            curves[9].SymbolType = SymbolType.Circle;
            curves[9].Label = "BB: RF FLATNESS MAGNITUDE 9";

            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Magnitude";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0;
            graph.XAxisMax = 350;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            this.GraphingService.PlotCurveOnGraph(graph, curves[0]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[1]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[2]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[3]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[4]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[5]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[6]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[7]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[8]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[9]);
        }

        /// <summary>
        /// Same ten-curve layout as the magnitude graph, with phase labels and a radian axis; the
        /// parameters arrive in the order Name, Title.
        /// </summary>
        protected virtual void CreateRfPhaseFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Name, string Title)
        {
            System.Drawing.Color[] colors = { System.Drawing.Color.Green, System.Drawing.Color.Blue, System.Drawing.Color.Red, System.Drawing.Color.Purple, System.Drawing.Color.Orange,
                                        System.Drawing.Color.Gray, System.Drawing.Color.GreenYellow, System.Drawing.Color.LightBlue, System.Drawing.Color.Pink, System.Drawing.Color.Magenta};

            curves[0] = this.GraphingService.GetCurveProperties();
            curves[0].Color = colors[0];
            curves[0].SymbolType = SymbolType.Circle;
            curves[0].Label = "BB: RF FLATNESS PHASE 0";

            curves[1] = this.GraphingService.GetCurveProperties();
            curves[1].Color = colors[1];
            curves[1].SymbolType = SymbolType.Circle;
            curves[1].Label = "BB: RF FLATNESS PHASE 1";

            curves[2] = this.GraphingService.GetCurveProperties();
            curves[2].Color = colors[2];
            curves[2].SymbolType = SymbolType.Circle;
            curves[2].Label = "BB: RF FLATNESS PHASE 2";

            curves[3] = this.GraphingService.GetCurveProperties();
            curves[3].Color = colors[3];
            curves[3].SymbolType = SymbolType.Circle;
            curves[3].Label = "BB: RF FLATNESS PHASE 3";

            curves[4] = this.GraphingService.GetCurveProperties();
            curves[4].Color = colors[4];
            curves[4].SymbolType = SymbolType.Circle;
            curves[4].Label = "BB: RF FLATNESS PHASE 4";

            curves[5] = this.GraphingService.GetCurveProperties();
            curves[5].Color = colors[5];
            curves[5].SymbolType = SymbolType.Circle;
            curves[5].Label = "BB: RF FLATNESS PHASE 5";

            curves[6] = this.GraphingService.GetCurveProperties();
            curves[6].Color = colors[6];
            curves[6].SymbolType = SymbolType.Circle;
            curves[6].Label = "BB: RF FLATNESS PHASE 6";

            curves[7] = this.GraphingService.GetCurveProperties();
            curves[7].Color = colors[7];
            curves[7].SymbolType = SymbolType.Circle;
            curves[7].Label = "BB: RF FLATNESS PHASE 7";

            curves[8] = this.GraphingService.GetCurveProperties();
            curves[8].Color = colors[8];
            curves[8].SymbolType = SymbolType.Circle;
            curves[8].Label = "BB: RF FLATNESS PHASE 8";

            curves[9] = this.GraphingService.GetCurveProperties();
            curves[9].Color = colors[9];
            curves[9].SymbolType = SymbolType.Circle;
            curves[9].Label = "BB: RF FLATNESS PHASE 9";

            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Phase (rad)";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0;
            graph.XAxisMax = 350;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            this.GraphingService.PlotCurveOnGraph(graph, curves[0]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[1]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[2]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[3]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[4]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[5]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[6]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[7]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[8]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[9]);
        }

        /// <summary>
        /// Fills four curves using the first four colors: coarse I, coarse Q, fine I, fine Q,
        /// matching the indices MeasBbFlatness plots to.
        /// </summary>
        protected virtual void CreateIQMagnitudeFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Title, string Name)
        {
            System.Drawing.Color[] colors = { System.Drawing.Color.Green, System.Drawing.Color.Blue, System.Drawing.Color.Red, System.Drawing.Color.Purple, System.Drawing.Color.Orange,
                                        System.Drawing.Color.Gray, System.Drawing.Color.GreenYellow, System.Drawing.Color.LightBlue, System.Drawing.Color.Pink, System.Drawing.Color.Magenta};

            curves[0] = this.GraphingService.GetCurveProperties();
            curves[0].Color = colors[0];
            curves[0].SymbolType = SymbolType.Circle;
            curves[0].Label = "BB: I MAGNITUDE FLATNESS -> COURSE";

            curves[1] = this.GraphingService.GetCurveProperties();
            curves[1].Color = colors[1];
            curves[1].SymbolType = SymbolType.Circle;
            curves[1].Label = "BB: Q MAGNITUDE FLATNESS -> COURSE";

            curves[2] = this.GraphingService.GetCurveProperties();
            curves[2].Color = colors[2];
            curves[2].SymbolType = SymbolType.Circle;
            curves[2].Label = "BB: I MAGNITUDE FLATNESS -> FINE";

            curves[3] = this.GraphingService.GetCurveProperties();
            curves[3].Color = colors[3];
            curves[3].SymbolType = SymbolType.Circle;
            curves[3].Label = "BB: Q MAGNITUDE FLATNESS -> FINE";


            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Magnitude";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0;
            graph.XAxisMax = 350;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            this.GraphingService.PlotCurveOnGraph(graph, curves[0]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[1]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[2]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[3]);
        }

        /// <summary>
        /// Same four-curve layout for phase; the parameters arrive in the order Name, Title.
        /// </summary>
        protected virtual void CreateIQPhaseFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Name, string Title)
        {
            System.Drawing.Color[] colors = { System.Drawing.Color.Green, System.Drawing.Color.Blue, System.Drawing.Color.Red, System.Drawing.Color.Purple, System.Drawing.Color.Orange,
                                        System.Drawing.Color.Gray, System.Drawing.Color.GreenYellow, System.Drawing.Color.LightBlue, System.Drawing.Color.Pink, System.Drawing.Color.Magenta};

            curves[0] = this.GraphingService.GetCurveProperties();
            curves[0].Color = colors[0];
            curves[0].SymbolType = SymbolType.Circle;
            curves[0].Label = "BB: I PHASE FLATNESS -> COURSE";

            curves[1] = this.GraphingService.GetCurveProperties();
            curves[1].Color = colors[1];
            curves[1].SymbolType = SymbolType.Circle;
            curves[1].Label = "BB: Q PHASE FLATNESS -> COURSE";

            curves[2] = this.GraphingService.GetCurveProperties();
            curves[2].Color = colors[2];
            curves[2].SymbolType = SymbolType.Circle;
            curves[2].Label = "BB: I PHASE FLATNEESS -> FINE";

            curves[3] = this.GraphingService.GetCurveProperties();
            curves[3].Color = colors[3];
            curves[3].SymbolType = SymbolType.Circle;
            curves[3].Label = "BB: Q PHASE FLATNEESS -> FINE";


            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Phase (rad)";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0;
            graph.XAxisMax = 350;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            this.GraphingService.PlotCurveOnGraph(graph, curves[0]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[1]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[2]);
            this.GraphingService.PlotCurveOnGraph(graph, curves[3]);
        }
        #endregion
    }
    #endregion
}
