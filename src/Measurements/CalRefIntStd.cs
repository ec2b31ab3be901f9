/*
 * Tunes the DUT's internal reference oscillator DAC until its 1 GHz RF output, frequency-counted
 * by a spectrum analyzer, sits within a few hertz of 1 GHz. The result is stored at index 1 of the
 * "RF: REF MISC" cal array. UserAssemble resolves the analyzer, which every later step uses.
 * UserSetup sets up the analyzer's reference and checks that the DUT senses an external reference.
 * UserRun then checks the analyzer is not locked to the DUT, waits for the oscillator to warm up,
 * runs coarse, coarse and fine offset-minimizing passes, and checks the MUAT tune voltage on both
 * references. The cal array is committed only when every check passes, and UserCleanup discards
 * uncommitted cal edits and restores the analyzer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using SA = Agilent.Etms.MeasurementDrivers.SS.Standalone.Driver_SSSACore;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Factory Module for Adjustment and Recovery algorithm.
    /// </summary>
    //This attribute is used for adding controls to CalTest UI. 
    [DesignerCategory("Code"),
    CalTestAlgorithm(102, "Reference Internal Standard Calibration",
    ModuleCommon.OperationTypeEnum.Adjustment, ModuleCommon.OperationRecoverTypeEnum.Adjustment)]
    public class CalRefIntStd : MxgAdjustmentBase
    {
        /// <summary>
        /// One DAC setting object is shared by both iteration objects, so the coarse and fine
        /// passes drive the same DUT DAC and see each other's last applied value.
        /// </summary>
        private DacSetting mRefIntRefOscTuneDacSettingObj;
        /// <summary>
        /// Coarse and fine measurement objects are built from the same arguments except settle
        /// delay: measDelay/4 (2500) for coarse and measDelay (10000) for fine.
        /// </summary>
        private SpecAnalyzerMeas mSpecAnalyzerMeasObjCoarse;
        private SpecAnalyzerMeas mSpecAnalyzerMeasObjFine;
        private MinimizeOffsetIteration mMinimizeOffsetIterationObjCoarse;
        private MinimizeOffsetIteration mMinimizeOffsetIterationObjFine;
        /// <summary>
        /// Replaced in UserRun by the array from GetCalArrayForReadWrite, so the empty list is only
        /// an initial value; only index 1 is written.
        /// </summary>
        private List<double> mCalArrayRefMisc = new List<double>();
        
        /// <summary>
        /// Filled by UserAssemble from the submodule registered as "SA"; every analyzer call in
        /// this class goes through it.
        /// </summary>
        [Resource(ResourceKind.SubModuleResource, "SA")]
        private ISpectrumAnalyzer mSpecAnalyzer;

        /// <summary>
        /// When true, UserRun replaces the multi-minute warm-up wait with a single progress step.
        /// </summary>
        private bool mSkipRefOscWarmup = false;

        public CalRefIntStd(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalRefIntStd()
        {

        }

        public bool SkipRefOscWarmup
        {
            get
            {
                return mSkipRefOscWarmup;
            }
            set
            {
                mSkipRefOscWarmup = value;
            }
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The cast throws InvalidCastException if the "SA" submodule does not implement
            // ISpectrumAnalyzer.
            mSpecAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// Execute setup logic for the module.
        /// </summary>
        protected override void UserSetup()
        {
            // The analyzer is forced to internal reference before preset, then switched to
            // external only when a house standard feeds it. Its reference output is also enabled
            // before the DUT is asked to detect an external reference.
            base.UserSetup();
            //Add user setup logic.
            CalibrationBegin();

            //Set SA to internal reference.
            mSpecAnalyzer.InternalReferenceState = true;

            //Preset the SA to the startup condition
            mSpecAnalyzer.Preset();

            mSpecAnalyzer.OperationComplete();

            // Equivalent to !IsHouseStdConnectedToSA: external reference with a house standard,
            // internal otherwise.
            mSpecAnalyzer.InternalReferenceState = IsHouseStdConnectedToSA ? false : true;
            mSpecAnalyzer.InternalReferenceOutState = true;
            mSpecAnalyzer.OperationComplete();
            // One-second pause before the lock query, so the reference switch made just above has
            // time to settle.
            MiscUtils.sleep(1000);  //wait for things to settle after a switch change

            //Check for SA lock
            if (!(mSpecAnalyzer.ReferenceFrequencyLocked))
            {
                // Throwing here ends setup before any DUT command is sent.
                string note = "SA frequency reference is unlocked.  If SA is set to use a 10MHz house " +
                    "standard, make sure this signal is present on the Ext Ref port.";
                throw new Exception(note);
            }

            //Turn Auto Reference selection ON.
            Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
            // With automatic selection on, the DUT's InternalFrequencyReference reading reports
            // whether it has picked up an external signal, which the poll below relies on.
            Dut.OperationComplete();

            //Make sure DUT is sensing the external reference.
            bool refSensed = false;
            // Polls with no pause between reads for up to 5 seconds and stops at the first reading
            // that shows the DUT is not on its internal reference.
            DateTime timeout = DateTime.Now.Add(new TimeSpan(0, 0, 0, 5, 0));
            do
            {
                refSensed = !Dut.InternalFrequencyReference;
            } while ((refSensed == false) && (DateTime.Now.CompareTo(timeout) < 0));
            if (!refSensed)
            {
                throw new Exception("DUT did not sense the external 10 MHz reference.  " +
                    "Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.");
            }

            // Automatic alignment stays off for the whole run; UserCleanup turns it back on.
            mSpecAnalyzer.Align("OFF");
            mSpecAnalyzer.OperationComplete();
        }

        /// <summary>
        /// Execute cleanup logic for the module.
        /// </summary>
        protected override void UserCleanup()
        {
            // Cal values are refreshed and flushed so that adjustments not committed by UserRun
            // are not kept in the DUT.
            base.UserCleanup();
            Dut.RefreshCals();  //do not commit to the test boundary data
            Dut.FlushCal();
            mSpecAnalyzer.InternalReferenceState = true;
            mSpecAnalyzer.InternalReferenceOutState = true;
            mSpecAnalyzer.Preset();
            // Preset is waited on, with 3000 passed as the completion timeout, before alignment is
            // re-enabled and the DUT reset.
            mSpecAnalyzer.OperationComplete(3000); //wait for preset to complete 
            mSpecAnalyzer.Align("ON");
            Dut.Reset();

            // Pairs with CalibrationBegin in UserSetup.
            CalibrationEnd();
        }


        /// <summary>
        /// This is the method that is called by the framework to execute your adjustment.
        /// PrimaryOutcomes are Execution Complete, Aborted, Failed
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Reset so a status left by an earlier run cannot leak into this one; every normal
            // exit reassigns it at the end.
            Status = default(PrimaryOutcome);

            string funcTag = "CalRefIntStd.Run";

            // *** CalConstant variables ***
            string settingType = "RF: REF_INT_REF_OSC_TUNE_DAC";
            string measType = "SA Frequency Measurement";
            // This is the CalArray tag for the Ref Misc cal.
            string calArrayNameRefMisc = "RF: REF MISC";
            string settingUnits = "";
            // Position of the tune DAC value inside the "RF: REF MISC" array.
            int calArrayIndexRef = 1;

            // *** Pass/Fail variables ***
            bool passedOverall = true;
            string failureString = "";
            double result = 0;

            // *** Standard test variables ***
            bool abort = false;

            // *** Test limit variables ***
            double specResultLim = 5000;
            // Passed as the upper limit and specResultLim (5000) as the lower limit when the final
            // DAC value is reported, so a setting outside 5000..60535 reports out of range.
            double specSettingLim = 60535;

            // *** Setting variables ***
            int maxIterations = 35;
            int settingIndex = 0;
            // DAC value applied after the lock check, which is where the warm-up and the first
            // frequency reading start from.
            double settingValueInitial = 32768;
            int settingValueMax = 0;

            // *** User input variables ***
            double amplitude = 0;
            double amplitudeRangeLim = -25;
            // Coarse search covers the full 16-bit DAC range 0..65535, starting near mid-scale
            // with scale 1.0.
            double coarse1StartValue = 32767;
            double coarse1LowerBoundValue = 0;
            double coarse1UpperBoundValue = 65535;
            double coarse1Scale = 1.0;
            double coarse1Tol = 0.5;

            // Used as the target frequency: it goes to both iteration objects, and the final check
            // accepts 1e9 ± 6·tolerance, that is 999999997 to 1000000003 Hz.
            double frequencyRangeLim = 1.0e9;

            double tolerance = 0.5;
            double MUATUpperLimit = 7.5;
            double MUATLowerLimit = -7.5;

            // Settle delay in ms: 2500 for coarse pass 1, reset to 5000 for coarse pass 2, 10000
            // for the fine pass.
            int measDelay = 10000;
            
            int resolutionBandwidth = -1;
            int sweepNumPoints = 601;
            int numAverages = 0;
            
            double sweepTime = 5.0;
            double timeout = -1.0;

            double frequency = 0.0;
            double frequencyInitial = 1.0e9;   
            double frequencySpan = 1.0e6;
            // Analyzer spans: 50 kHz for the first frequency check and coarse pass 1, 20 kHz for
            // coarse pass 2 and the fine pass.
            double frequencySpanLimitCoarse1 = 50000;
            double frequencySpanLimitCoarse2 = 20000;
            double frequencySpanLimitFine = 20000;

            double refLevel = 10;
            double resBW = -1;

            string markerType = "FrequencyCount";

            string measTypeSpecAnalyzer = "Off";

            // Reference states for the SA.
            bool referenceInState = IsHouseStdConnectedToSA ? false : true;
            bool referenceOutState = false;

            // Set progress bar step values.
            SetProgressBarStepsForPercentage(3, 5);
            IncrementProgress();

            // Switch path to Internal Reference for this calibration
            Dut.InternalFrequencyReference = true;

            //Populate cal array from the database - this will have committed adjustments from previous program runs. If this is the first adjustment, then the factory defaults
            //will be used by the software.
            mCalArrayRefMisc = GetCalArrayForReadWrite(calArrayNameRefMisc);

            // Do this only if there has no been a user abort.
            if (AbortRequested == false)
            {
                // The start value is applied immediately, so the DAC is at a known mid-scale value
                // before the DUT is tuned.
                this.mRefIntRefOscTuneDacSettingObj = new DacSetting(Dut, settingType, coarse1StartValue, coarse1LowerBoundValue, coarse1UpperBoundValue, coarse1Scale);
                mRefIntRefOscTuneDacSettingObj.ApplySetting(coarse1StartValue);

                //The coarse adjust will be performance poorly if a loop bandwidth breakpoint is accidentally crossed
                //during the sweeping of the Ref Osc Tune.  Therefore, the DUT will be tuned near the test frequency
                //before the adjust starts:

                int i = 0;
                // The body runs at most four times, because the post-increment test passes for i =
                // 0, 1 and 2. It exits early once all five bits under mask 0xF8 of the
                // INT_CONDITION latch byte are set.
                do  // Try up to 3 times if we got a UnderRange or OverRange error on tuning the DUT.
                {
                    Dut.Frequency_MHz = frequencyInitial / 1.0e6;
                    MiscUtils.sleep(100);
                    
                    byte intCon = (byte)Dut.ReadLatch("RF: INT_CONDITION");
                    if((intCon & 0xF8) == 0xF8) break;
                } 
                while (i++ < 3);
                
                
                // 0 dBm output with RF on; the amplitude checks later compare the analyzer's
                // reading against -25 dBm.
                Dut.Amplitude_dBm = amplitude;
                Dut.RFState = true;
                
                // 5.0 s sweep time gives a 5000 ms analyzer timeout.
                mSpecAnalyzer.TimeOut_ms = (int)(sweepTime * 1000.0);
                mSpecAnalyzer.Reset();
                // The analyzer is reset before the measurement objects are built. The frequency
                // argument is 0.0 here because frequency is not measured until the adjustment
                // phase.
                mSpecAnalyzerMeasObjCoarse = new SpecAnalyzerMeas(mSpecAnalyzer, measType, frequency, measDelay / 4, numAverages, true, measTypeSpecAnalyzer, markerType);

                // The coarse object gets 10·coarse1Tol = 5.0 where the fine object gets coarse1Tol
                // = 0.5; both share the DAC setting, the start value and the 1e9 target.
                mMinimizeOffsetIterationObjCoarse = new MinimizeOffsetIteration(settingUnits, mRefIntRefOscTuneDacSettingObj, mSpecAnalyzerMeasObjCoarse, coarse1StartValue, frequency, frequencyRangeLim, (10.0 * coarse1Tol), tolerance, maxIterations);
                mSpecAnalyzerMeasObjFine = new SpecAnalyzerMeas(mSpecAnalyzer, measType, frequency, measDelay, numAverages, true, measTypeSpecAnalyzer, markerType);
                mMinimizeOffsetIterationObjFine = new MinimizeOffsetIteration(settingUnits, mRefIntRefOscTuneDacSettingObj, mSpecAnalyzerMeasObjFine, coarse1StartValue, frequency, frequencyRangeLim, coarse1Tol, tolerance, maxIterations);

                // Center at 1000 MHz with a 1 MHz span, so the later 50 kHz and 20 kHz spans
                // narrow around the same center.
                mSpecAnalyzer.Frequency_MHz = frequencyInitial / 1e6;
                mSpecAnalyzer.FrequencySpan_MHz = frequencySpan / 1e6;
                mSpecAnalyzer.ReferenceLevel_dBm = refLevel;
                mSpecAnalyzer.ResolutionBandwidth_MHz = resBW;
                mSpecAnalyzer.Attenuation_dB = resolutionBandwidth;
                mSpecAnalyzer.SweepType = "SWE";
                mSpecAnalyzer.SweepTime_s = timeout;
                mSpecAnalyzer.SweepNumPoints = sweepNumPoints;
                mSpecAnalyzer.NumAverages = numAverages;
                mSpecAnalyzer.PreampOnState = false;
                // Reference states are written after the reset so that they apply for the rest of
                // the run.
                mSpecAnalyzer.InternalReferenceState = referenceInState;
                mSpecAnalyzer.InternalReferenceOutState = referenceOutState;
            }
            IncrementProgress();

            // Check to make sure the SA is not locked to the DUT.
            double measFreqLoDAC = -999.0;
            double measFreqHiDAC = -999.0;
            double measFreqMinDAC = double.MaxValue;
            double measFreqmaxDAC = double.MinValue;

            if (AbortRequested == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogShortOnly, "Checking to make sure the SA is not locked to the DUT.");
                // Check at DAC value lower than reference frequency.
                if (AbortRequested == false)
                {
                    
                    // Driving the DAC to its lowest and highest codes should move the DUT
                    // frequency. The Normal-marker readings go into the Lo/Hi variables and are
                    // tested as amplitudes against -25 dBm; the FrequencyCount readings go into
                    // the Min/max variables.
                    mRefIntRefOscTuneDacSettingObj.ApplySetting(coarse1LowerBoundValue);
                    
                    // Wait while the SA phase loop stablizes with the new LO.
                    MiscUtils.sleep(250);

                    mSpecAnalyzer.MarkerType = "Normal";
                    measFreqLoDAC = mSpecAnalyzerMeasObjCoarse.MakeMeas();
                    mSpecAnalyzer.MarkerType = "FrequencyCount";
                    measFreqMinDAC = mSpecAnalyzerMeasObjCoarse.MakeMeas();
                }

                // Check at DAC value higher than reference frequency.
                if (AbortRequested == false)
                {
                    mRefIntRefOscTuneDacSettingObj.ApplySetting(coarse1UpperBoundValue);

                    // Wait while the SA phase loop stablizes with the new LO.
                    MiscUtils.sleep(250);

                    mSpecAnalyzer.MarkerType = "Normal";
                    measFreqHiDAC = mSpecAnalyzerMeasObjCoarse.MakeMeas();
                    mSpecAnalyzer.MarkerType = "FrequencyCount";
                    measFreqmaxDAC = mSpecAnalyzerMeasObjCoarse.MakeMeas();
                }

                if (AbortRequested == false)
                {
                    // Either extreme reading below -25 dBm means too little power reaches the
                    // analyzer; Status and result are set before the throw ends the run.
                    if ((measFreqLoDAC < amplitudeRangeLim) || (measFreqHiDAC < amplitudeRangeLim))
                    {
                        passedOverall = false;
                        result = -1;
                        failureString = "Low RF output power measured by the Spectrum Analyzer.\n" +
                                        "Check the Instrument to Spectrum Analyzer RF cabling.";
                        Status = PrimaryOutcome.Failed;
                        throw new Exception(failureString);
                    }

                    // Fails when both extreme counts lie within 3 Hz of each other and of 1 GHz.
                    // For example, 1e9+1 and 1e9-1 would fail, meaning the full DAC sweep did not
                    // move the measured signal.
                    if ((Math.Abs(measFreqmaxDAC - measFreqMinDAC) < 3) && (Math.Abs(measFreqmaxDAC - 1e9) < 3) && (Math.Abs(measFreqMinDAC - 1e9) < 3))
                    {
                        passedOverall = false;
                        result = -1;
                        failureString = "Signal is not moving as expected.\n" +
                                        "Check that the SA is not locked to the DUT.";
                        Status = PrimaryOutcome.Failed;
                        LoggingUtils.logErrorMessage(funcTag, failureString);
                        throw new Exception(failureString);
                    }
                }
                if (passedOverall)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogShortOnly, "Check is OK.  SA appears to not be locked to the DUT.");
                }

                // The DAC returns to 32768 so the warm-up and first measurement happen near
                // mid-scale.
                mRefIntRefOscTuneDacSettingObj.ApplySetting(settingValueInitial);
            }

            IncrementProgress();

            if (mSkipRefOscWarmup)
            {
                SetProgressBarStepsForPercentage(1, 55);
                IncrementProgress();
            }
            else
            {
                SetProgressBarStepsForPercentage(100, 55);
                // Single-loop, non-uWave DUTs wait 10 minutes; all others wait 3 minutes. Each
                // wait spreads its 100 progress steps over the time.
                if ((passedOverall) && (AbortRequested == false))
                {
                    if (Dut.IsSingleLoop && !Dut.IsuWave)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogShortOnly, "Waiting 10 minutes to allow TCXO to get up to temperature and stabilize.");
                        Sleep(10 * 60 * 1000, out abort, 100);  //Sleep in 100 progress steps for TCXO
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogShortOnly, "Waiting 3 minutes to allow OCXO to get up to temperature and stabilize.");
                        Sleep(3 * 60 * 1000, out abort, 100);  //Sleep in 100 progress steps for OCXO
                    }
                    // An abort ends the wait early; every later phase is gated on AbortRequested.
                    if (AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogShortOnly, "A user abort occurred while waiting for the internal reference to settle.");
                    }
                }
            }
            
            // Do the rest of the steps only if there has not been failures or user abort.
            SetProgressBarStepsForPercentage(4, 35);
            // First reading at 50 kHz span. The count must be within 25 kHz of 1 GHz and the
            // amplitude at least -25 dBm, or the run throws with result -1 or -2.
            if ((passedOverall) && (AbortRequested == false))
            {
                mSpecAnalyzer.FrequencySpan_MHz = frequencySpanLimitCoarse1 / 1e6;
                mSpecAnalyzer.MarkerType = "FrequencyCount";
                frequency = mSpecAnalyzerMeasObjCoarse.MakeMeas();
                // settingUnits is reused only as a log line buffer; the iteration objects already
                // received its empty value. {0,-20} left-aligns the label in 20 characters and
                // {1,13:g11} right-aligns the number in 13 with up to 11 significant digits.
                settingUnits = string.Format("{0,-20},{1,13:g11}", "Setting Value: ", coarse1StartValue);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVeryShortOnly, settingUnits);
                settingUnits = string.Format("{0,-20},{1,13:g11}", "Meas Freq: ", frequency);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVeryShortOnly, settingUnits);
                mSpecAnalyzer.MarkerType = "Normal";
                amplitude = mSpecAnalyzerMeasObjCoarse.MakeMeas();
                mSpecAnalyzer.MarkerType = "FrequencyCount";
                settingUnits = string.Format("{0,-20},{1,13:g11}\n", "Meas Ampl: ", amplitude);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogVeryShortOnly, settingUnits);
                if (amplitude < amplitudeRangeLim)
                {
                    passedOverall = false;
                    result = -1;
                    failureString = "Low RF output power measured by the Spectrum Analyzer.\n" +
                                    "Check the Instrument to Spectrum Analyzer RF cabling.";
                    LoggingUtils.logErrorMessage(funcTag, failureString);
                    throw new Exception(failureString);
                }
                // Example: a count of 1000030000 Hz is 30 kHz off, more than 50000/2 = 25000, so
                // it throws with result -2.
                if (Math.Abs(frequency - frequencyInitial) > (frequencySpanLimitCoarse1 / 2.0))
                {
                    passedOverall = false;
                    result = -2;
                    failureString = "The RF output frequency is outside the expected tuning range.\n" +
                                    "Check the External Reference to Spectrum Analyzer connection.";
                    LoggingUtils.logErrorMessage(funcTag, failureString);
                    throw new Exception(failureString);
                }
            }
            IncrementProgress();
            
            // Do coarse minimize offset algorithm #1.
            if ((passedOverall) && (AbortRequested == false))
            {
                mMinimizeOffsetIterationObjCoarse.IterationName = "MinimizeOffset Iteration - Coarse 1";
                // MeasValue is cleared before the pass. &= keeps any earlier failure, and result
                // -3 marks a pass that did not converge.
                mMinimizeOffsetIterationObjCoarse.MeasValue = 0.0;

                passedOverall &= IterationRoutines.minimizeOffset(mMinimizeOffsetIterationObjCoarse, out settingValueMax, out settingIndex);
                if (!passedOverall)
                    result = -3;
                // The iteration's final setting is written to the DAC so the next pass and the
                // stored result start from the hardware's real state.
                mRefIntRefOscTuneDacSettingObj.ApplySetting(mMinimizeOffsetIterationObjCoarse.SettingValue);
                IncrementProgress();

                // Do coarse minimize offset algorithm #2.
                if (passedOverall)
                {
                    mSpecAnalyzer.FrequencySpan_MHz = frequencySpanLimitCoarse2 / 1e6;
                    mMinimizeOffsetIterationObjCoarse.IterationName = "MinimizeOffset Iteration - Coarse 2";
                    // Coarse pass 2 reuses the coarse object, so it continues from pass 1's
                    // SettingValue with tolerance raised to 2.0, a 5000 ms delay and a 20 kHz
                    // span.
                    mMinimizeOffsetIterationObjCoarse.Tolerance = (4.0) * tolerance;
                    mMinimizeOffsetIterationObjCoarse.MeasDelay_ms = measDelay / 2;
                    passedOverall &= IterationRoutines.minimizeOffset(mMinimizeOffsetIterationObjCoarse, out settingValueMax, out settingIndex);
                    if (!passedOverall)
                        result = -3;
                    mRefIntRefOscTuneDacSettingObj.ApplySetting(mMinimizeOffsetIterationObjCoarse.SettingValue);
                }
                IncrementProgress();

                // Do fine minimize offset algorithm.
                if (passedOverall)
                {
                    mSpecAnalyzer.FrequencySpan_MHz = frequencySpanLimitFine / 1e6;
                    mMinimizeOffsetIterationObjFine.IterationName = "MinimizeOffset Iteration - Fine";
                    // The fine pass starts from the coarse result and is limited to ±300 DAC codes
                    // around it. For example, coarse 31000 allows 30700..31300.
                    mMinimizeOffsetIterationObjFine.SettingValue = mMinimizeOffsetIterationObjCoarse.SettingValue;
                    mMinimizeOffsetIterationObjFine.SettingLowerLimit = mMinimizeOffsetIterationObjCoarse.SettingValue - 300.0;
                    mMinimizeOffsetIterationObjFine.SettingUpperLimit = mMinimizeOffsetIterationObjCoarse.SettingValue + 300.0;
                    mMinimizeOffsetIterationObjFine.MeasValue = 0.0;
                    passedOverall &= IterationRoutines.minimizeOffset(mMinimizeOffsetIterationObjFine, out settingValueMax, out settingIndex);
                    if (!passedOverall)
                        result = -3;
                    mRefIntRefOscTuneDacSettingObj.ApplySetting(mMinimizeOffsetIterationObjFine.SettingValue);
                }

                // Runs even if a pass above failed. The fine object's MeasValue must lie within
                // 1e9 ± 3 Hz, or the run throws with result -4.
                if (!MiscUtils.CheckLimits(mMinimizeOffsetIterationObjFine.MeasValue, (frequencyRangeLim - (6.0 * tolerance)), (frequencyRangeLim + (6.0 * tolerance))))
                {
                    passedOverall = false;
                    result = -4;
                    failureString = "Cannot adjust the Reference Internal Standard to the \n" +
                        "desired frequency within the required tolerance.  \n" +
                        "Check to see that the adjustment can be made manually.";
                    LoggingUtils.logErrorMessage(funcTag, failureString);
                    throw new Exception(failureString);
                }

                //Store the final setting in the cal array
                result = mMinimizeOffsetIterationObjFine.SettingValue;
                // Only the in-memory array changes; it reaches the DUT through
                // CommitModifiedArrayToDut at the end.
                mCalArrayRefMisc[calArrayIndexRef] = result;
            }
            IncrementProgress();


            SetProgressBarStepsForPercentage(5, 5);
            if (AbortRequested == false)
            {
                //Report the final setting.
                UpdateIndexedResult(calArrayNameRefMisc, calArrayIndexRef, result, "", specSettingLim, specResultLim);
            }
            IncrementProgress();

            //check MUAT_TUNE_VOLT
            //With tuning control switches set to internal reference in MXG this should be +/- 7.5 V.
            //Can't use this spec alone for module pass/fail.
            double muatTuneIntRef = 0;
            double muatTuneExtRef = 0;

            if (AbortRequested == false)
            {
                // MUAT tune voltage read with the internal reference in use. It must lie strictly
                // inside ±7.5 V, so exactly 7.5 V fails, and failing blocks the commit without
                // throwing.
                muatTuneIntRef = Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 1024, 20, 500);
                UpdateIndexedResult("MUAT Tune Voltage (Int Ref)", 0, muatTuneIntRef, "V", MUATUpperLimit, MUATLowerLimit);
                if (muatTuneIntRef <= MUATLowerLimit || muatTuneIntRef >= MUATUpperLimit) passedOverall = false;
            }
            IncrementProgress();

            //set the tuning control to external then read again: see N5193A CalTest program notes spreadsheet
            if (AbortRequested == false)
            {
                mSpecAnalyzer.InternalReferenceOutState = true;
                // The DUT switches to its external reference with the analyzer's reference output
                // on. The ten-second wait lets the voltage recover before the second reading, and
                // its abort flag skips that reading.
                mDut.InternalFrequencyReference = false;
                Sleep(10000, out abort);  //give the MUAT_TUNE_VOLT a few seconds to recover after the ref source switch
                if (!abort)
                {
                    muatTuneExtRef = Dut.ReadAbus("RF: MUAT_TUNE_VOLT", 1024, 20, 500);
                    UpdateIndexedResult("MUAT Tune Voltage (Ext Ref)", 0, muatTuneExtRef, "V", MUATUpperLimit, MUATLowerLimit);
                    if (muatTuneExtRef <= MUATLowerLimit || muatTuneExtRef >= MUATUpperLimit) passedOverall = false;
                }
            }
            IncrementProgress();

            //Check the delta of MUAT_TUNE_VOLT between Ext ref and Int Ref.  Limits +/- 100 mV
            if (AbortRequested == false)
            {
                // Int minus ext must lie strictly inside ±0.1 V. For example, 2.35 V and 2.30 V
                // give 0.05 V, which passes.
                double delta = muatTuneIntRef - muatTuneExtRef;
                UpdateIndexedResult("MUAT Tune Delta (Int - Ext)", 0, delta, "V", 0.1, -0.1);
                if (delta <= -0.1 || delta >= 0.1) passedOverall = false;
            }
            IncrementProgress();


            //Save the refMisc cal
            if (passedOverall && !AbortRequested)
            {
                // The MUAT checks also gate this, so a tuned DAC value is kept in the DUT only
                // when every check in the run passed.
                CommitModifiedArrayToDut(passedOverall, calArrayNameRefMisc);
            }
            IncrementProgress();

            // Abort takes priority over failure. Runs that threw never reach this point, so their
            // Status is whatever was set before the throw.
            if (AbortRequested)
                Status = PrimaryOutcome.Aborted;
            else if (passedOverall == false)
                Status = PrimaryOutcome.Failed;
            else
                Status = PrimaryOutcome.ExecutionComplete;
            return Status;
        }

        /// <summary>
        /// Busy-waits time_ms while spreading totalProgressSteps progress increments evenly over
        /// the interval, and stops early on abort. time_ms must be at least totalProgressSteps,
        /// otherwise updateInterval is 0 and the division below throws.
        /// </summary>
        private void Sleep(int time_ms, out bool abort, int totalProgressSteps)
        {

            long startTime = DateTime.Now.Ticks;
            long timeDiff_ms = 0;
            int progress = 0;
            // Example: 600000 ms over 100 steps gives one increment every 6000 ms.
            long updateInterval = time_ms / totalProgressSteps;
            abort = false;
            while (timeDiff_ms < time_ms && !abort)
            {
                // Adds the steps owed since the last check. At 13000 ms elapsed with 6000 ms
                // steps, 13000/6000 = 2, so two steps are counted minus those already made.
                int progressFromThisSleep = (int)(timeDiff_ms / updateInterval - progress);
                for (int i = 0; i < progressFromThisSleep; i++)
                {
                    IncrementProgress();
                    progress++;
                }
                if (AbortRequested)
                {
                    abort = true;
                }
                // DateTime ticks are 100 ns, so dividing by 10000 gives milliseconds.
                timeDiff_ms = (DateTime.Now.Ticks - startTime) / 10000;
            }
            
            //fill in progress bar in case time out left some progress unvisited
            for (int i = 0; i < totalProgressSteps - progress; i++)
            {
                // Tops up the remaining steps after an abort or rounding, so each call always adds
                // exactly totalProgressSteps increments.
                IncrementProgress();
            }
        }
    }
}
