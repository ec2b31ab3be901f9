/*
 * Calibrates the generator's baseband I/Q path by measuring multitone signals on a spectrum
 * analyzer, estimating I/Q timing skew plus frequency-dependent magnitude and phase imbalance, and
 * writing the resulting correction arrays back to the generator. UserAssemble fetches the analyzer
 * into mSA. UserSetup then identifies the analyzer by its model string and resets both
 * instruments. UserRun checks prerequisites, measures the analyzer's own flatness across 21 tones,
 * then repeats an I-only, Q-only and mixed tone sequence, feeding the linearised readings to
 * CalculateIqSkew and folding polynomial fits of the results into the flatness arrays until the
 * limits are met or 25 passes have run. UserCleanup resets both instruments and, for any outcome
 * but Pass, Marginal or Abort, reports an error containing mFwErrorMessage to the generator.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Summary description for CalIqSkew.
    /// </summary>
    [CalTestAlgorithmAttribute(212, "I/Q Skew Calibration SA")]
    [System.ComponentModel.DesignerCategory("Code")]
    public class IQSkewCal2 : IQChannelFlatnessBase
    {
        /// <summary>
        /// Odd so that one tone sits exactly at the center frequency: 21 / 2 = 10, so indices 0..20
        /// map to offsets of -10..+10 tone steps, and index 10 is the center used by the neighbour
        /// averaging and normalisation routines.
        /// </summary>
        protected const int NUMBER_OF_TONES = 21;
		
        /// <summary>
        /// Declared as an "SA" instrument resource; UserAssemble assigns it, and UserSetup reads
        /// from it, so assembly must run first.
        /// </summary>
        [Resource(ResourceKind.Instrument, "SA")]
        protected ISpectrumAnalyzer mSA;

        /// <summary>
        /// Built in UserRun once the analyzer is configured; every tone reading in the measurement
        /// helpers goes through this single object.
        /// </summary>
        protected SpecAnalyzerMeas mSAMeas = null;
        /// <summary>
        /// Set in UserSetup from the model string; Unknown goes with a failed connection.
        /// </summary>
        protected SpecAnalyzerModelType mModelType;
		
        /// <summary>
        /// When true, UserRun returns Abort before sending any command to the generator.
        /// </summary>
        protected bool mAbortRequested = false;
        /// <summary>
        /// True only after UserSetup has read a model string matching one of the listed families;
        /// UserRun refuses to run with TestError otherwise.
        /// </summary>
        protected bool mConnectionSuccess = false;
        protected bool mExternalReference = false;

        /// <summary>
        /// Passed to LogSectionDelimeter to bracket this run's log output.
        /// </summary>
        protected string mRunName="CalIqSkew2";

        #region Constructors

        /// <summary>
        /// Designer-style constructor that registers with the given container through the base
        /// class.
        /// </summary>
        public IQSkewCal2(System.ComponentModel.IContainer container) : base(container)
        {
            ///
            /// Required for Windows Forms Class Composition Designer support
            ///

        }

        /// <summary>
        /// This constructor does NOT have a "container" parameter, but still provides "Add()" functionality.  
        /// </summary>
        public IQSkewCal2() 
        {
        }
        #endregion

        #region Data Members
        /// <summary>
        /// Browsable so the run name appears under "File Name" in a property grid.
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Category("File Name")]
        [System.ComponentModel.Description("CalIqSkew2")]
        public override string RunName
        {
            // Backed by mRunName, so a value set here also changes the log section names in
            // UserRun.
            get { return mRunName; }
            set { mRunName = value; }
        }

        #endregion


        /// <summary>
        /// Get required sub-module interface.
        /// </summary>
        protected override void UserAssemble()
        {
            // Base assembly runs first; the analyzer is then requested under the same "SA" key as
            // the Resource attribute and cast to ISpectrumAnalyzer.
            base.UserAssemble();
            //--
            //--     Custom required submodules for this measurement service.
            //--
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }
		
        /// <summary>
        /// Identifies the analyzer and brings both instruments to a known state; it records failure
        /// in mConnectionSuccess rather than throwing, and UserRun checks that flag.
        /// </summary>
        protected override void UserSetup()
        {
            string s = "";  // reuseable string to format messages to user(s).
            int dr = 0;     // user response from modual dialog

            // Base setup and CalibrationBegin come before any instrument access.
            base.UserSetup();
            CalibrationBegin();

            // The cabling this text describes matches what the code assumes later: the generator
            // RF output goes into the analyzer input, and the analyzer's reference output drives
            // the generator's reference input.
            s = string.Format("Connection Instructions:\n  1.  Connect the Spectrum Analyzer RF Input\n      to the MXG RF Output.\n" +
                "  2.  Connect the MXG Reference Input\n      to the SA Reference Output.\n" +
                "  3.  Connect the MXG to the communication bus.\n" +
                "  4.  Connect the SA to communication bus.");

            //--
            //--  If all conditions are met, turn on RF output.
            //--
            if (dr == 2)
            {
                mAbortRequested = true;
            }
            else
            {
                string model_number = "";

                // Reading the model number is the first analyzer bus access. Any exception clears
                // mConnectionSuccess and returns before the generator is touched.
                try
                {
                    model_number=mSA.ModelNumber;
                }
                catch (Exception)
                {
                    mConnectionSuccess = false;
                    return;
                }

                // Substring matching means any model string that merely contains one of these
                // codes, including suffixed variants, is accepted.
                if ((model_number.Contains("E4440A")) ||
                    (model_number.Contains("E4443A")) ||
                    (model_number.Contains("E4445A")) ||
                    (model_number.Contains("E4446A")) ||
                    (model_number.Contains("E4448A")))
                {
                    mModelType = SpecAnalyzerModelType.PSA;
                    mConnectionSuccess = true;
                }
                else if (model_number.Contains("N9020A"))
                {
                    mModelType = SpecAnalyzerModelType.MXA;
                    mConnectionSuccess = true;
                }
                else if (model_number.Contains("N9030A"))
                {
                    mModelType = SpecAnalyzerModelType.EXA;
                    mConnectionSuccess = true;
                }
                else 
                {
                    // An unrecognised model stops setup here, so neither instrument is reset or
                    // preset.
                    mModelType = SpecAnalyzerModelType.Unknown;
                    mConnectionSuccess = false;
                    return;
                }

                // The analyzer's reference output is enabled, followed by a 500 ms pause, before
                // the generator is reset, because per the connection text the generator takes its
                // reference from this output.
                mSA.InternalReferenceOutState = true;
                MfgUtils.MiscUtils.sleep(500);

                // Generator reset, then RF switched on, off and on again with a 200 ms pause. The
                // error queue is cleared last so later checkInstErrors calls only see errors
                // raised during the calibration.
                mDut.Reset();
                mDut.RFState = true;
                Thread.Sleep(200);
                mDut.RFState = false;
                mDut.RFState = true;
                mDut.OperationComplete();
                mDut.ClearErrorQueue();


                // Analyzer reset and preset, then automatic alignment turned off so it cannot
                // interrupt sweeps mid-measurement; UserCleanup turns alignment back on.
                mSA.Reset();
                mSA.Preset();
                mSA.Align("OFF");
                mSA.OperationComplete();
                mSA.ClearErrorQueue();
            }
        }

		
        /// <summary>
        /// Runs the whole calibration and returns its outcome. Early exits return TestError or
        /// Abort. Otherwise the result is Pass only if the iteration loop met the normal or
        /// extended criteria with no instrument errors and no abort.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Kept false, so the block that temporarily narrows the generator's cal start/stop to
            // the center frequency is skipped.
            bool userInputHold = false;  // This causes the process to remain at center frequency.
            bool keep_array_cache = false;
            bool better_cal = true;
            string s = "";
            string scpi_cmd = "";
         
            // Maximum number of measure-and-correct passes; cycle_count starts at 1 and the loop
            // continues while cycle_count <= 25.
            int iterations = 25;
            int meas_n = 0;
            // Also the exact size the "BB: ASYMMETRIC IQ FLATNESS INDEX" array must have; its
            // three entries serve as start, stop and step of the correction frequency sweep.
            int interpolation_order = 3;
            uint security_key = 0;

            double sqrt2 = Math.Sqrt(2.0);

            double total_skew_guess = 0;
            // With 21 tones at 8 MHz steps, the tones span 2.11 GHz to 2.27 GHz around this
            // center.
            double tone_center_freq = 2.19e9;
            double rf_level_dbm = -10;
            double tone_step_freq = 8e6;
            double saFlatness = 0;
            double iq_skew_min_limit_ps = -1000;
            double iq_skew_max_limit_ps = 1000;

            double carrier_freq_start_orig=0;
            double carrier_freq_stop_orig=0;
			
            double[] magnitudeI1 = new double[NUMBER_OF_TONES];
            double[] magnitudeI2 = new double[NUMBER_OF_TONES];
            double[] magnitudeQ1 = new double[NUMBER_OF_TONES];
            double[] magnitudeQ2 = new double[NUMBER_OF_TONES];
            double[] magnitudeIQ1 = new double[NUMBER_OF_TONES];
            double[] magnitudeIQ2 = new double[NUMBER_OF_TONES];
            double[] saTrueFreqHz = new double[NUMBER_OF_TONES];
            double[] saFlatnessCorrection = new double[NUMBER_OF_TONES];

            int sa_verbosity = 10;
            int sa_attenuation = 20;
            int sa_sweep_points = 8192;
            int sa_averages = 0;
            double sa_timeout = 2.0;
            double sa_sweeptime = 0.020;
            double sa_span = 0;
            // Derived from the initial -10 dBm before rf_level_dbm is replaced by the interpolated
            // power, so the reference level is -5 dBm.
            double sa_ref_level = rf_level_dbm + 5;
            double sa_rbw = 100;

            // Also fixed by the initial -10 dBm: -30 dBm is the minimum for the single connection
            // check and -50 dBm the minimum for any individual tone.
            double amplitude_cal_limit_db = rf_level_dbm - 20;
            double amplitude_cal_limit_low_db = amplitude_cal_limit_db - 20;
			
            // Degree 6 fits have 7 coefficients, which is the size of pPolyBG.
            int poly_order = 6;
            double[] pPolyBG = new double[poly_order + 1];
			
		
            bool criterion_met = false;
            bool single_write = true;
            // Of the two flatness stages, only dwarpProc is enabled; single_write selects how the
            // skew total is written, and generate_dcIQ brackets the run with the DIAG gain command
            // and its default restore.
            bool aquadProc = false;
            bool dwarpProc = true;
            bool generate_dcIQ = true;
            int cycle_count=1;
            int poly_n = 0;
            double dNormBase = 0;
            double poly_dbl = 0.0;

            // Normal pass limits: skew under 3 ps, magnitude imbalance ratio under 1.005, phase
            // imbalance under 0.0035 (the radians produced by Math.Asin in CalculateIqSkew), and
            // I+Q max/min flatness under 1.01.
            double iq_skew_limit_ps = 3.0;
            double mag_imbalance_limit = 1.005;
            double phase_imbalance_limit = 0.0035;
            double mag_flat_iq_limit = 1.01;
            // Scales the limits for the fallback test after the loop: 9 ps, 1.015, 0.0105 and,
            // with the extra 1.5 factor, a flatness ratio of 1.045.
            double extended_limit_factor = 3;
            double iq_skew_ps=0;
            double max_mag_imbalance = 0;
            double max_phase_imbalance = 0;
            double max_mag_flatness_iq = 0;
            
            // Keeps the tone step a whole number of Hz; it is formatted into every tone-table
            // command and passed to the security key, and 8e6 is unchanged.
            tone_step_freq = Math.Floor(tone_step_freq);

            // Either the framework abort or the setup flag stops the run before any generator
            // command is sent.
            if ( ( AbortRequested) || (mAbortRequested))
            {
                Status = PrimaryOutcome.Abort;
                s="\nIQ Skew2 Calibration Aborted by User. \n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                return(Status);
            }

            // The firmware check runs before the connection check, so an unsupported firmware is
            // reported even when the analyzer is also missing.
            if (!MiscUtils.FwRevAfter(mDut.FWRev, "B.01.10"))
            {
                Status = PrimaryOutcome.TestError;
                mFwErrorMessage = "Invalid FW for this algorithm.  The FW revision must be B.01.10 or later.";
                s="\nIQ Channel Flatness Calibration Failure.\nInvalid FW for this algorithm.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);
                return(Status);
            }
            else if (!mConnectionSuccess)
            {
                // mFwErrorMessage set here is what UserCleanup puts in the generator's error
                // report.
                Status = PrimaryOutcome.TestError;
                mFwErrorMessage = "SA not detected or model not supported.";
                s = "\nIQ Skew2 Calibration Failure. Spectrum Analyzer Not Detected\nOr The Detected Model Is Not Supported.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);

                return (Status);
            }
			
            //--------------------------------------------------------------------
            //---                     Setup
            //--------------------------------------------------------------------

            
            LogSectionDelimeter(mRunName, "Begin");
            // Element 3 doubles as a completion marker. A value below -1 means the prerequisite
            // flatness calibration has not run, and a passing run writes it as 0.0.
            List<double> pCalArrTemp = GetCalArrayForReadWriteLocal("BB: RF FLATNESS CONFIG");
            if (pCalArrTemp[3] < -1)
            {
                Status = PrimaryOutcome.TestError;
                mFwErrorMessage = "Prerequisite calibration(s) not completed.";
                s = "\nIQ Skew2 Calibration Failure.\nPrerequisite calibration not completed.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);

                return (Status);
            }
            // Check whether previous calibrations (iq flatness, NCO image rejection) are completed.
            List<double> pCalArrTemp3 = GetCalArrayForRead("BB: ASYMMETRIC IQ FLATNESS INDEX");
            // The index array is read on the previous line but validated only by size here; any
            // other size than interpolation_order (3) is treated as a missing prerequisite.
            if (mDut.GetCalArraySize("BB: ASYMMETRIC IQ FLATNESS INDEX") != interpolation_order)
            {
                Status = PrimaryOutcome.TestError;
                mFwErrorMessage = "Prerequisite calibration(s) not completed.";
                s = "\nIQ Skew2 Calibration Failure.\nPrerequisite calibration not completed.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);

                return (Status);
            }

            // After this call the loops below use entries 0, 1 and 2 as start, stop and step
            // offsets in Hz, added to tone_center_freq.
            MfgUtils.MiscUtils.convertFreqArrayToHz(pCalArrTemp3, interpolation_order);
            // Computed from the same step and tone count that each tone-table command sends, and
            // embedded as the first field of every such command.
            security_key = GetMultitoneSecurityKey(tone_step_freq, NUMBER_OF_TONES);

            // Local read/write copies; the loop adjusts them in memory, and they only reach the
            // generator through WriteCalArray when a pass ends with better_cal still true.
            List<double> pCalArr_iMagFlat = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS MAGNITUDE");
            List<double> pCalArr_iPhaseFlat = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS PHASE");
            List<double> pCalArr_qMagFlat = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS MAGNITUDE");
            List<double> pCalArr_qPhaseFlat = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS PHASE");
            List<double> pCalArrTemp2 = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC IQ SKEW CORRECTION");
			
            // Element 0 of the skew correction array is the running total skew in ps, which seeds
            // the accumulation done later in the loop.
            total_skew_guess = pCalArrTemp2[0];
			// need to hit every tone; add some to let meas stablize.
            meas_n = iterations * 5 + 10;

            // 25 * 5 + 10 = 135 progress steps.
            SetProgressBarTotalSteps(meas_n);
            IncrementProgress();

         		
            //--------------------------------------------------------------------
            //---                     Initializations
            //--------------------------------------------------------------------
            // Clear & Init if needed.
            //Load into FW RAM from Flatness
            //

            GetPowerSystemArraysForRead();
            // Base-class working arrays are prepared after the power system arrays are read, so
            // that GetMidVernierPowerTotal below has data to use.
            InitializeWorkingArrays();

            //--------------------------------------------------------------------
            //---     Initial RF Power Level
            //--------------------------------------------------------------------
            mMaxIqFreq_MHz = mDut.MaxFrequency_MHz;
            // RF frequency range is clamped to the same maximum as the I/Q range.
            mMaxRfFreq_MHz = mMaxIqFreq_MHz;

			
            // Measurement array inits
            MxgUtilities.initArray(magnitudeI1, NUMBER_OF_TONES, 0.0);
            // saFlatnessCorrection and the *2 arrays start at zero because they are new C# arrays;
            // MeasureSaAmplitudeFlatness and CalculateIqSkew fill them.
            MxgUtilities.initArray(magnitudeQ1, NUMBER_OF_TONES, 0.0);
            MxgUtilities.initArray(magnitudeIQ1, NUMBER_OF_TONES, 0.0);
            MxgUtilities.initArray(saTrueFreqHz, NUMBER_OF_TONES, 0.0);
            MxgUtilities.initArray(magnitudeQ2, NUMBER_OF_TONES, 0.0);

            IncrementProgress();
            
            // The "call ? false : better_cal" pattern latches failure: once any step returns
            // false, better_cal stays false for the rest of the run, and later successes cannot
            // restore it.
            better_cal = !GetMidVernierPowerTotal(mAttenuatorSteps[0]) ? false : better_cal;

            // The original start and stop are queried before being overwritten, so the same values
            // can be written back after the 5 s user-control window.
            if (userInputHold)
            {
                scpi_cmd = "CAL:IQ:START?";
                mDut.QueryDevice(scpi_cmd, out carrier_freq_start_orig);
                scpi_cmd = "CAL:IQ:STOP?";
                mDut.QueryDevice(scpi_cmd, out carrier_freq_stop_orig);

                // Invariant culture keeps the decimal point in SCPI numbers regardless of the
                // machine's locale.
                scpi_cmd = "CAL:IQ:START "+tone_center_freq.ToString(CultureInfo.InvariantCulture);
                mDut.WriteDevice(scpi_cmd);
                scpi_cmd = "CAL:IQ:STOP "+tone_center_freq.ToString(CultureInfo.InvariantCulture);
                mDut.WriteDevice(scpi_cmd);
                // User control is intended to fix the CORRECTION CENTER FREQ
                scpi_cmd = "CAL:IQ:USER";
                mDut.WriteDevice(scpi_cmd);
                System.Threading.Thread.Sleep(5000);
                scpi_cmd = "CAL:IQ:START "+carrier_freq_start_orig.ToString(CultureInfo.InvariantCulture);
                mDut.WriteDevice(scpi_cmd);
                scpi_cmd = "CAL:IQ:STOP "+carrier_freq_stop_orig.ToString(CultureInfo.InvariantCulture);
                mDut.WriteDevice(scpi_cmd);
            }
            IncrementProgress();

            // Builds and loads the waveform used for the tone tables; its failure only latches
            // better_cal, so the run continues and ends as Fail.
            better_cal = !CreateDcIqArbFile() ? false : better_cal;

            // We need a 100Hz offset to force the DWARP off.
            scpi_cmd = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            // The offset is set back to 0 at once, leaving the tones on the nominal frequencies
            // that the measurement helpers compute.
            mDut.WriteDevice(scpi_cmd);
            scpi_cmd = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            mDut.WriteDevice(scpi_cmd);

			
            mDut.Frequency_MHz = tone_center_freq / 1.0e6;
            // rf_level_dbm now takes the interpolated mid-vernier power at the center frequency;
            // the per-tone upper-bound checks in the loop compare against this value.
            rf_level_dbm = MxgUtilities.interpolateArray(tone_center_freq, mRfChainIndex, mMidVernierPowerTotal, mNumRfChainElements);
            mDut.Amplitude_dBm = rf_level_dbm;

            mDut.RFState = true;
            mDut.OperationComplete();

			
            // saFlatness is still 0 when passed here; the same variable then receives the
            // connection-check reading.
            mSAMeas = new SpecAnalyzerMeas(mSA, "SA IQ Skew Measurement", saFlatness, sa_verbosity, sa_averages, false, "Off", "Normal");
            mSA.Frequency_MHz = tone_center_freq / 1.0e6;
            mSA.FrequencySpan_MHz = sa_span;
            mSA.ReferenceLevel_dBm = sa_ref_level;
            mSA.InternalReferenceState = true;
            mSA.InternalReferenceOutState = true;
            // Zero span with a 100 Hz resolution bandwidth, converted to MHz as 1e-4, so each
            // MakeMeas reads the level at whichever frequency the analyzer is currently tuned to.
            mSA.ResolutionBandwidth_MHz = sa_rbw / 1.0e6;
            mSA.SweepTime_s = sa_sweeptime;
            mSA.SweepNumPoints = sa_sweep_points;
            mSA.MarkerType = "Normal";
            mSA.MarkerFunction = "Band";
            mSA.Attenuation_dB = sa_attenuation;
            // 2.0 s becomes 2000 ms.
            mSA.TimeOut_ms = (int)(sa_timeout * 1.0e3);
            mSA.OperationComplete();
            //Make connection validation
            saFlatness = mSAMeas.MakeMeas();

            // A CW reading below -30 dBm at the center means the RF or reference cabling is wrong,
            // and the run stops with TestError before any tones are measured.
            if (saFlatness < amplitude_cal_limit_db)
            {
                Status = PrimaryOutcome.TestError;
                mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", saFlatness);
                s = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                return (Status);
            }

            //--------------------------------------------------------------------
            //---         Measure I and Q Channel levels
            //--------------------------------------------------------------------
            if ((better_cal) && (!AbortRequested))
            {
                // Both instruments step through the 21 tone frequencies here, and saTrueFreqHz
                // receives the tone grid that every later measurement and fit reuses.
                better_cal = !MeasureSaAmplitudeFlatness(tone_center_freq, tone_step_freq, mSAMeas, saTrueFreqHz, saFlatnessCorrection, NUMBER_OF_TONES) ? false : better_cal;
                if (!MfgUtils.MiscUtils.isEven(NUMBER_OF_TONES))
                {
                    for (int k = 0; (k < NUMBER_OF_TONES) && (!AbortRequested); k++)
                    {
                        // The exact floating-point match is reliable because the center entry is
                        // computed as center + 0 * step, so only index 10 matches, and both of its
                        // neighbours exist.
                        if (saTrueFreqHz[k] == tone_center_freq)
                        {
                            // The center correction is replaced by the mean of its neighbours, for
                            // example -0.2 and 0.4 dB become 0.1 dB, matching the same
                            // substitution that MeasureToneMagnitudes applies to the tone
                            // readings.
                            saFlatnessCorrection[k] = (saFlatnessCorrection[k - 1] + saFlatnessCorrection[k + 1]) / 2.0;
                        }
                    }
                }
            }
            // MeasureSaAmplitudeFlatness left the generator at the last tone frequency, so it is
            // returned to the center.
            mDut.Frequency_MHz = tone_center_freq / 1.0e6;

            // ALC opened, then power search switched on and straight off, before the multitone
            // passes start.
            mDut.AlcOpen = true;
            mDut.PowerSearchMode(true);
            mDut.PowerSearchMode(false);
            IncrementProgress();

            // Each pass measures I, Q and mixed tones, computes skew and imbalance, and, if the
            // limits are not yet met, updates and writes the correction arrays that the next pass
            // then measures through.
            do
            {
                //--------------------------------------------------------------------
                //---         Re-initialize state
                //--------------------------------------------------------------------
                mDut.Frequency_MHz = tone_center_freq / 1.0e6;
                // Frequency and amplitude are reapplied every pass in case a previous pass's
                // writes or refresh changed them.
                mDut.Amplitude_dBm = rf_level_dbm;

                //--------------------------------------------------------------------
                //---         Measure I Channel levels
                //--------------------------------------------------------------------
                // Clear IQ tone to base level
                //	Set IQ Base Band Cal Frequency
                s = "DM:INT:CHAN:CORR:STATE OFF";
                // Channel correction is switched off and back on each pass, with 50 ms pauses,
                // before the tone table is loaded.
                mDut.WriteDevice(s);
                System.Threading.Thread.Sleep(50);

                s = "DM:INT:CHAN:CORR:STATE ON";
                mDut.WriteDevice(s);
                mDut.OperationComplete();
                System.Threading.Thread.Sleep(50);

                // cycle_count is 1-based, so the log shows Iteration 1 to 25.
                s = "\nIteration: " + cycle_count.ToString(CultureInfo.InvariantCulture) + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);

                //	Enable and apply I Tones
                s = ":RAD:ARB:GPL:TTAB " + security_key.ToString(CultureInfo.InvariantCulture) + "," + tone_step_freq.ToString(CultureInfo.InvariantCulture) + "," +
                    NUMBER_OF_TONES.ToString(CultureInfo.InvariantCulture) + ",0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1";
                mDut.WriteDevice(s);

                //	Correct Slow Group AWG Group Gain, W/ Normalize Issues
                if (generate_dcIQ)
                {
                    // Applied only when generate_dcIQ is set; the same flag triggers
                    // DIAG:BBG:CAL:DEF after the loop to restore the default.
                    s = "DIAG:BBG:CAL:GAIN GAIN, .7";
                    mDut.WriteDevice(s);
                }
                mDut.OperationComplete();
                System.Threading.Thread.Sleep(50);

                IncrementProgress();
                // Analyzer-only tuning: the generator stays at the center while the waveform
                // supplies the tones, and the dB flatness correction is added before any range
                // check.
                better_cal = !MeasureToneMagnitudes(tone_center_freq, tone_step_freq, mSAMeas, saTrueFreqHz, magnitudeI1, NUMBER_OF_TONES) ? false : better_cal;
                ApplySaAmplitudeFlatness(magnitudeI1, saFlatnessCorrection, NUMBER_OF_TONES);
                // Any tone below -50 dBm, or above the interpolated output level, ends the run at
                // once with TestError; this skips the waveform deletion and correction-off
                // commands near the end of this method.
                if ((MfgUtils.MiscUtils.minValue(magnitudeI1) < amplitude_cal_limit_low_db) ||
                    (MfgUtils.MiscUtils.maxValue(magnitudeI1) > rf_level_dbm))
                {
                    Status = PrimaryOutcome.TestError;
                    mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", MfgUtils.MiscUtils.minValue(magnitudeI1));
                    s = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                    return (Status);
                }

                //--------------------------------------------------------------------
                //---         Measure Q Channel levels
                //--------------------------------------------------------------------
                // clear IQ tone to base level
                //	Set IQ Base Band Cal Frequency
                //	Enable and apply Q Tones
                s = ":RAD:ARB:GPL:TTAB " + security_key.ToString(CultureInfo.InvariantCulture) + "," + tone_step_freq.ToString(CultureInfo.InvariantCulture) + "," +
                    NUMBER_OF_TONES.ToString() + ",90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1";
                // Same table format, with every pair beginning with 90 for the Q tones.
                mDut.WriteDevice(s);

                mDut.OperationComplete();
                System.Threading.Thread.Sleep(50);

                IncrementProgress();
                better_cal = !MeasureToneMagnitudes(tone_center_freq, tone_step_freq, mSAMeas, saTrueFreqHz, magnitudeQ1, NUMBER_OF_TONES) ? false : better_cal;
                ApplySaAmplitudeFlatness(magnitudeQ1, saFlatnessCorrection, NUMBER_OF_TONES);
                if ((MfgUtils.MiscUtils.minValue(magnitudeQ1) < amplitude_cal_limit_low_db) ||
                    (MfgUtils.MiscUtils.maxValue(magnitudeQ1) > rf_level_dbm))
                {
                    Status = PrimaryOutcome.TestError;
                    mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", MfgUtils.MiscUtils.minValue(magnitudeQ1));
                    s = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                    return (Status);
                }

                //--------------------------------------------------------------------
                //---         Measure IQ Channel levels
                //--------------------------------------------------------------------
                // clear IQ tone to base level
                //	Set IQ Base Band Cal Frequency
                //	Enable and apply I Tones
                //	Enable and apply Q Tones
                //	Measure and Record

                s = ":RAD:ARB:GPL:TTAB " + security_key.ToString(CultureInfo.InvariantCulture) + "," + tone_step_freq.ToString(CultureInfo.InvariantCulture) + "," +
                    NUMBER_OF_TONES.ToString(CultureInfo.InvariantCulture) + ",0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1";
                // The mixed table has 11 pairs beginning with 0 followed by 10 beginning with 90.
                mDut.WriteDevice(s);

                mDut.OperationComplete();
                System.Threading.Thread.Sleep(50);

                // A pending generator error latches better_cal false, which also blocks this
                // pass's array writes.
                better_cal = MxgUtilities.checkInstErrors(mDut) ? false : better_cal;

                IncrementProgress();
                better_cal = !MeasureToneMagnitudes(tone_center_freq, tone_step_freq, mSAMeas, saTrueFreqHz, magnitudeIQ1, NUMBER_OF_TONES) ? false : better_cal;
                ApplySaAmplitudeFlatness(magnitudeIQ1, saFlatnessCorrection, NUMBER_OF_TONES);
                if ((MfgUtils.MiscUtils.minValue(magnitudeIQ1) < amplitude_cal_limit_low_db) ||
                    (MfgUtils.MiscUtils.maxValue(magnitudeIQ1) > rf_level_dbm))
                {
                    Status = PrimaryOutcome.TestError;
                    mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", MfgUtils.MiscUtils.minValue(magnitudeIQ1));
                    s = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                    better_cal = false;
                }
                //--------------------------------------------------------------------
                //---         Calculate Skew in dBm domain
                //--------------------------------------------------------------------
                // Skew comes as a relative power level, dBc, not as a true
                // RF left/right amplitude.  To manage limit violations and
                // keep differences and ratio's positive, we'll convert first
                // to linear voltage.
                //
                // We take this conversion as 
                // (Vrms)= pow (( Pdbm/20 , 10 ) ) The 20 is a divider,
                // not an exponent, to convert from dBm to dB.
                // 
                ConvertDBmToVrms(magnitudeI1, NUMBER_OF_TONES);
                // Conversion must come after ApplySaAmplitudeFlatness, because that correction is
                // additive in dB. Following the formula above, -20 dBm becomes 10^(-1) = 0.1.
                ConvertDBmToVrms(magnitudeQ1, NUMBER_OF_TONES);
                ConvertDBmToVrms(magnitudeIQ1, NUMBER_OF_TONES);
                // With RF offset errors removed, normalize to center tones.
                NormalizeToCenter(magnitudeI1, NUMBER_OF_TONES);
                // All three arrays are scaled against their own center tone, so CalculateIqSkew
                // sees ratios rather than absolute voltages.
                NormalizeToCenter(magnitudeQ1, NUMBER_OF_TONES);
                NormalizeToCenter(magnitudeIQ1, NUMBER_OF_TONES);

                IncrementProgress();
                // Outputs follow the parameter order: magnitudeIQ2 receives the magnitude
                // imbalance and magnitudeI2 the phase imbalance, so these names do not describe
                // their contents.
                better_cal = !CalculateIqSkew(saTrueFreqHz, magnitudeI1, magnitudeQ1, magnitudeIQ1, NUMBER_OF_TONES, 
                                              out iq_skew_ps, magnitudeIQ2, magnitudeI2) ? false : better_cal;
                // Logs element 0 before this pass updates it, that is, the total skew already
                // loaded in the generator.
                s = "Total IQ Skew (ps): " + pCalArrTemp2[0] + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

                // Taking max(max, 1/min) folds imbalances below 1 into the same scale; a minimum
                // of 0.99 counts as about 1.0101, which exceeds the 1.005 limit.
                max_mag_imbalance = MfgUtils.MiscUtils.maxValue(MfgUtils.MiscUtils.maxValue(magnitudeIQ2), 1.0 / MfgUtils.MiscUtils.minValue(magnitudeIQ2));
                max_phase_imbalance = MfgUtils.MiscUtils.maxValue(Math.Abs(MfgUtils.MiscUtils.maxValue(magnitudeI2)), Math.Abs(MfgUtils.MiscUtils.minValue(magnitudeI2)));
                max_mag_flatness_iq = MfgUtils.MiscUtils.maxValue(magnitudeIQ1) / MfgUtils.MiscUtils.minValue(magnitudeIQ1);
                // All four metrics must be under their limits at once; the skew test uses the
                // absolute value, so -2 ps passes just as +2 ps does.
                criterion_met = ((Math.Abs(iq_skew_ps) < iq_skew_limit_ps) &&
                            (max_mag_imbalance < mag_imbalance_limit) &&
                            (max_phase_imbalance < phase_imbalance_limit) &&
                            (max_mag_flatness_iq < mag_flat_iq_limit));

                better_cal = MxgUtilities.checkInstErrors(mDut) ? false : better_cal;
                // The same four conditions as the loop's while clause, so corrections are computed
                // and written only on passes that will be followed by another pass.
                if ((!criterion_met) && (cycle_count <= iterations) && (!AbortRequested) && (better_cal))
                {
                    // A skew outside ±1000 ps is treated as a bad measurement rather than
                    // something to correct, so the run ends with TestError and no arrays are
                    // written.
                    if ((iq_skew_ps < iq_skew_min_limit_ps) || (iq_skew_ps > iq_skew_max_limit_ps))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);
                        Status = PrimaryOutcome.TestError;
                        mFwErrorMessage = String.Format("Measured IQ Skew too high: {0,-7:f4} ps.", iq_skew_ps);
                        s = "CalIqSkew.cs:  Calibraiton limit violation.  IQ Skew out of range.";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                        return (Status);
                    }

                    // total_skew_guess is already set initially or modified from previous processes,
                    // don't repeat the same addition after the significant variation of the measurement during the algorithm.
                    if (single_write)
                        pCalArrTemp2[0] = iq_skew_ps + total_skew_guess;
                    else
                        pCalArrTemp2[0] = iq_skew_ps;
					
                    // With single_write set, element 0 becomes the measured skew plus the running
                    // total, which then absorbs it. For example, a start of 10 ps with a measured
                    // 2 ps writes 12; a next measurement of -1 ps writes 11.
                    total_skew_guess = total_skew_guess + iq_skew_ps;

                    if (aquadProc)  // Adjust for the symmetic basebase flatness not compensated for by regular routines.
                    {
                        s = String.Format("\nRemoving the Symmeteric baseband flatness error.\n");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

                        for (int k = NUMBER_OF_TONES; k < NUMBER_OF_TONES; k++)
                        {
                            magnitudeQ2[k] = Math.Sqrt(magnitudeI1[k] * magnitudeQ1[k]);
                        }

                        for (int k = 0; k < 10; k++)
                        {
                            magnitudeQ2[k] = ((magnitudeQ2[k] + (magnitudeQ2[NUMBER_OF_TONES - k - 1])) / 2.0);
                        }

                        for (int k = 10; k < NUMBER_OF_TONES; k++)
                        {
                            magnitudeQ2[k] = magnitudeQ2[NUMBER_OF_TONES - k - 1];
                        }

                        better_cal = !MfgUtils.MiscUtils.polynomialCurvefit(saTrueFreqHz, magnitudeQ2, poly_order, out pPolyBG) ? false : better_cal;

                        meas_n = 0;
                        for (dNormBase = pCalArrTemp3[0]; dNormBase <= pCalArrTemp3[1]; dNormBase = dNormBase + pCalArrTemp3[2])
                        {
                            poly_dbl = 1.0 / MfgUtils.MiscUtils.evaluatePolynomial(pPolyBG, Math.Abs(dNormBase + tone_center_freq), poly_order);
                            pCalArr_iMagFlat[meas_n] = pCalArr_iMagFlat[meas_n] * poly_dbl;
                            pCalArr_qMagFlat[meas_n] = pCalArr_qMagFlat[meas_n] * poly_dbl;
                            meas_n++;
                        }
                    }

                    if (dwarpProc)  // Adjust for the asymmetric basebase flatness not compensated for by regular routines.
                    {
                        s = String.Format("\nRemoving the Asymmeteric baseband Flatness error.\n");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

                        for (int k = 0; k < NUMBER_OF_TONES; k++)
                        {
                            magnitudeQ2[k] = Math.Sqrt(magnitudeI1[k] * magnitudeQ1[k]);
                        }
                        // The sixth-order fit runs against absolute tone frequencies in Hz, so
                        // evaluations below add the center back onto each index offset.
                        better_cal = !MfgUtils.MiscUtils.polynomialCurvefit(saTrueFreqHz, magnitudeQ2, poly_order, out pPolyBG) ? false : better_cal;

                        meas_n = 0;
                        // One iteration per index point from start to stop inclusive; meas_n
                        // counts them, and that count must not exceed the length of the flatness
                        // arrays.
                        for (dNormBase = pCalArrTemp3[0]; dNormBase <= pCalArrTemp3[1]; dNormBase = dNormBase + pCalArrTemp3[2])
                        {
                            // Multiplying by the reciprocal of the fitted shape flattens it; a
                            // point where the fit reads 1.01 is scaled by about 0.990.
                            poly_dbl = 1.0 / MfgUtils.MiscUtils.evaluatePolynomial(pPolyBG, dNormBase + tone_center_freq, poly_order);
                            pCalArr_iMagFlat[meas_n] = pCalArr_iMagFlat[meas_n] * poly_dbl;
                            pCalArr_qMagFlat[meas_n] = pCalArr_qMagFlat[meas_n] * poly_dbl;
                            meas_n++;
                        }
                    }

                    // Always adjust  for the asymmetric basebase flatness not compensated for by regular routines.
                    s = String.Format("\nRemoving the Asymmeteric baseband Gain imbalance.\n");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

                    // This stage always runs and splits the fitted Q/I magnitude ratio evenly
                    // between the channels.
                    better_cal = !MfgUtils.MiscUtils.polynomialCurvefit(saTrueFreqHz, magnitudeIQ2, poly_order, out pPolyBG) ? false : better_cal;

                    meas_n = 0;
                    for (dNormBase = pCalArrTemp3[0]; dNormBase <= pCalArrTemp3[1]; dNormBase = dNormBase + pCalArrTemp3[2])
                    {
                        poly_dbl = Math.Sqrt(MfgUtils.MiscUtils.evaluatePolynomial(pPolyBG, dNormBase + tone_center_freq, poly_order));
                        pCalArr_iMagFlat[meas_n] = pCalArr_iMagFlat[meas_n] * poly_dbl;
                        pCalArr_qMagFlat[meas_n] = pCalArr_qMagFlat[meas_n] * 1.0 / poly_dbl;
                        meas_n++;
                    }
                    // The number of index points visited, reused as the element count for
                    // normalisation and the correction log.
                    poly_n = meas_n;


                    s = String.Format("\nRemoving the Asymmeteric baseband Phase imbalance.\n");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

                    better_cal = !MfgUtils.MiscUtils.polynomialCurvefit(saTrueFreqHz, magnitudeI2, poly_order, out pPolyBG) ? false : better_cal;

                    meas_n = 0;
                    for (dNormBase = pCalArrTemp3[0]; dNormBase <= pCalArrTemp3[1]; dNormBase = dNormBase + pCalArrTemp3[2])
                    {
                        poly_dbl = MfgUtils.MiscUtils.evaluatePolynomial(pPolyBG, dNormBase + tone_center_freq, poly_order) / 2.0;
                        pCalArr_iPhaseFlat[meas_n] = pCalArr_iPhaseFlat[meas_n] + poly_dbl;
                        pCalArr_qPhaseFlat[meas_n] = pCalArr_qPhaseFlat[meas_n] - poly_dbl;
                        meas_n++;
                    }
					
                    // Magnitudes are scaled and phases offset relative to the center, so the
                    // center index point keeps its reference value after each pass's adjustments.
                    NormalizeToCenter(pCalArr_iMagFlat, poly_n);
                    NormalizeToCenter(pCalArr_qMagFlat, poly_n);
                    OffsetToCenter(pCalArr_iPhaseFlat, poly_n);
                    OffsetToCenter(pCalArr_qPhaseFlat, poly_n);

                    s = String.Format("\nFreq(MHz)\tiMagCorr\t\tiPhaseCorr\tqMagCorr\t\tqPhaseCorr");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

                    for (int k = 0; k < poly_n; k++)
                    {
                        s = String.Format("{0:f6}\t{1:f6}\t\t{2:f6}\t{3:f6}\t\t{4:f6}",
                            k * 1.0e6, pCalArr_iMagFlat[k], pCalArr_iPhaseFlat[k], pCalArr_qMagFlat[k], pCalArr_qPhaseFlat[k]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);
                    }

                    IncrementProgress();

                    // Nothing reaches the generator if any step so far latched failure or an abort
                    // arrived, even though the in-memory arrays were already changed.
                    if ((better_cal) && (!AbortRequested))
                    {
                        // Element 1 is set equal to the new total skew before the array is
                        // written.
                        pCalArrTemp2[1] = pCalArrTemp2[0];

                        s = "Writing new BB: IQ SKEW CORRECTION cal array in RAM. ";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                        mDut.WriteCalArray("BB: ASYMMETRIC IQ SKEW CORRECTION", pCalArrTemp2);

                        //--------------------------------------------------------------------
                        //---         flatness correction values
                        //--------------------------------------------------------------------
                        s = "Writing new BB: ASYMMETRIC I FLATNESS MAGNITUDE cal array in RAM. ";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                        mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS MAGNITUDE", pCalArr_iMagFlat);

                        s = "Writing new BB: ASYMMETRIC Q FLATNESS MAGNITUDE cal array in RAM. ";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                        mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", pCalArr_qMagFlat);

                        s = "Writing new BB: ASYMMETRIC I FLATNESS PHASE cal array in RAM. ";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                        mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS PHASE", pCalArr_iPhaseFlat);

                        s = "Writing new BB: ASYMMETRIC Q FLATNESS PHASE cal array in RAM. ";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                        mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS PHASE", pCalArr_qPhaseFlat);

                        mDut.OperationComplete();
                        s = "REFRESHing the calibration arrays from RAM to FW. ";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                        // The five arrays are written to RAM first; RefreshCals is then needed so
                        // that the next pass measures with the new corrections active.
                        mDut.RefreshCals();
                        mDut.OperationComplete();
                    }
                }


                // Metrics are logged every pass, including the pass that meets the criterion and
                // skips the correction block.
                s = "\nMaxMagnitudeImbalance: " + max_mag_imbalance.ToString(CultureInfo.InvariantCulture);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);

                s = "MaxPhaseImbalance: " + max_phase_imbalance.ToString(CultureInfo.InvariantCulture);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
	
                s = "MaxMagnitudeFlatness: " + max_mag_flatness_iq.ToString(CultureInfo.InvariantCulture);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);

                s = "\nExit criterion met for Iteration " + cycle_count.ToString(CultureInfo.InvariantCulture) + ":  " + criterion_met.ToString(CultureInfo.InvariantCulture) + "\n";

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mandatory, s);
                // The increment happens after the writes, so after the 25th pass cycle_count is 26
                // and the while clause ends the loop.
                cycle_count = cycle_count + 1;
            } while ((!criterion_met) && (cycle_count <= iterations) && (!AbortRequested) && better_cal);

            //--------------------------------------------------------------------
            //---         clean up
            //--------------------------------------------------------------------
            if (!criterion_met)
            {
                // Fallback grading for a loop that ran out of passes: each limit is widened by
                // extended_limit_factor, measured as distance from 1 for the ratio metrics.
                bool iqSkewTest = Math.Abs(iq_skew_ps) < extended_limit_factor * iq_skew_limit_ps;
                // 3 * (1.005 - 1) + 1 = 1.015.
                bool magImbTest = max_mag_imbalance < extended_limit_factor * (mag_imbalance_limit - 1.0) + 1.0;
                bool phaImbTest = max_phase_imbalance < extended_limit_factor * phase_imbalance_limit;
                // Flatness gets an extra 1.5 factor: 1.5 * 3 * 0.01 + 1 = 1.045.
                bool magFltTest = max_mag_flatness_iq < 1.5 * extended_limit_factor * (mag_flat_iq_limit - 1.0) + 1.0;

                // Passing the widened limits counts as success; the individual results are logged
                // only when the widened test also fails.
                criterion_met = iqSkewTest && magImbTest && phaImbTest && magFltTest;

                if (!criterion_met)
                {
                    s = "\nExtended IQ Skew criterion met for Adjustment:  " + iqSkewTest.ToString(CultureInfo.InvariantCulture) + "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);
                    s = "\nExtended IQ Magnitude Imbalance criterion met for Adjustment:  " + magImbTest.ToString(CultureInfo.InvariantCulture) + "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);
                    s = "\nExtended IQ Phase Imbalance criterion met for Adjustment:  " + phaImbTest.ToString(CultureInfo.InvariantCulture) + "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);
                    s = "\nExtended IQ Magnitude Flatness criterion met for Adjustment:  " + magFltTest.ToString(CultureInfo.InvariantCulture) + "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);

                }
		
                s = "\nExtended criterion met for Adjustment:  " + criterion_met.ToString(CultureInfo.InvariantCulture) + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, s);
            }

            // Failing both the normal and the widened limits turns the outcome into Fail even if
            // every instrument step succeeded.
            if (!criterion_met)
            {
                better_cal = false;
            }

            // Restores the default for the gain diagnostic applied at the start of each pass.
            if (generate_dcIQ)
            {
                s = "DIAG:BBG:CAL:DEF";
                mDut.WriteDevice(s);
            }

            // The graph shows the last pass's I, Q and mixed readings after linear conversion and
            // center normalisation, not the raw dBm values.
            IXYGraphProperties gp = GraphingService.GetGraphProperties();
            IXYCurveProperties[] cp = new IXYCurveProperties[3];
            CreateGraph(gp, cp, magnitudeI1, magnitudeQ1, magnitudeIQ1, saTrueFreqHz);

            // The tone waveform is stopped and deleted and channel correction switched off on
            // every path that reaches this point, pass or fail.
            mDut.WriteDevice("RAD:ARB:STATE OFF");
            mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");
            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");
            IncrementProgress();

            // A final instrument error or an abort here still downgrades a run that met its
            // criteria.
            better_cal = (!MxgUtilities.checkInstErrors(mDut) && (!AbortRequested)) ? better_cal : false;

            if (AbortRequested)
                Status = PrimaryOutcome.Abort;
            else if (!better_cal)
            {

                Status = PrimaryOutcome.Fail;
            }
            else
            {
                // Writes the I/Q frequency range as MHz * 1000 plus a date code; element 3 = 0.0
                // is the completion marker checked by the prerequisite test at the start.
                pCalArrTemp[0] = mMinIqFreq_MHz * 1000;
                pCalArrTemp[1] = mMaxIqFreq_MHz * 1000;
                pCalArrTemp[2] = GetDateCode();
                pCalArrTemp[3] = 0.0;
                mDut.WriteCalArray("BB: RF FLATNESS CONFIG", pCalArrTemp);

                // keep_array_cache is false, so the arrays written to RAM during the passes are
                // committed on every successful run.
                if (!keep_array_cache)
                    CommitPreviouslyWrittenArraysByClearingArrayCache(better_cal);

                Status = PrimaryOutcome.Pass;
            }

            IncrementProgress();
            LogSectionDelimeter(mRunName, "End");
            return (Status);
        }
        

        /// <summary>
        /// Runs after UserRun whatever its outcome, and reports anything but Pass, Marginal or
        /// Abort as an IQ skew failure.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            
            // Generator and analyzer are both reset; the analyzer wait takes 3000 before alignment
            // is turned back on, undoing the Align("OFF") from setup.
            mDut.OperationComplete();
            mDut.Reset();
            mSA.Reset();
            mSA.OperationComplete(3000);
            mSA.Align("ON");

            CalibrationEnd();
            
            // Marginal and Pass fall through to the same empty case, so neither sends a report.
            switch (Status)
            {
                case PrimaryOutcome.Marginal:
                case PrimaryOutcome.Pass:
                    {
                        break;
                    }
                case PrimaryOutcome.Abort:
                    {
                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                        break;
                    }
                // Failure and test-error outcomes alike send mFwErrorMessage; paths that never set
                // it send whatever value it already holds.
                default:
                    {
                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Mod_Skew_Failure', '" + mFwErrorMessage + "'");
                        break;
                    }
            }
        }

        /// <summary>
        /// Measure I and Q Channel response while stimulating with multitones.
        /// </summary>
        /// <param name="frequencyHz">The center frequency for tones.</param>
        /// <param name="toneFreqSpacingHz">Frequency spacing between tones.</param>
        /// <param name="SpecAnalyzer_MeasObj"></param>
        /// <param name="frequencyIndexHz">An array of tone frequencies.</param>
        /// <param name="magnitude">An empty array of magnitudes (dims same as freqIndexHz).</param>
        /// <param name="numElements">Number of tones for measurement, must be odd.</param>
        /// <returns></returns>
        protected virtual bool MeasureToneMagnitudes(double frequencyHz, double toneFreqSpacingHz, SpecAnalyzerMeas SpecAnalyzer_MeasObj, double[] frequencyIndexHz, double[] magnitude, int numElements)
        {
            // Tunes only the analyzer; the generator keeps playing the current tone table, so each
            // reading is that tone's level at its computed frequency.
            bool status = true;
            int q;
            for (q = 0; ((q < numElements) && (!AbortRequested)); q++)
            {
                // Integer division centres the grid: with 21 tones, q = 0 gives -10 steps, and
                // with 2.19 GHz and 8 MHz this is 2.11 GHz; q = 20 gives 2.27 GHz.
                frequencyIndexHz[q] = frequencyHz + (q - numElements / 2) * toneFreqSpacingHz;
                mSA.Frequency_MHz = frequencyIndexHz[q] / 1e6;
                magnitude[q] = SpecAnalyzer_MeasObj.MakeMeas();
            }

            // The center replacement needs an odd count of at least 3, so that the center index
            // has a neighbour on each side.
            if (!MfgUtils.MiscUtils.isEven(numElements))
            {
                for (q = 0; (q < numElements) && (!AbortRequested); q++)
                {
                    // The exact double comparison works because the center entry is computed with
                    // a zero multiple of the step.
                    if (frequencyIndexHz[q] == frequencyHz)
                    {
                        magnitude[q] = ((magnitude[q - 1] + magnitude[q + 1]) / 2.0);
                    }
                }
            }
            // An abort during either loop leaves the remaining entries untouched and makes the
            // method return false.
            if (AbortRequested)
                status = false;

            return (status);
        }

        /// <summary>
        /// Measure Spectrum Analyzer's response to an amplitude calibration tone.
        /// </summary>
        /// <param name="frequencyHz">The center frequency for tones.</param>
        /// <param name="toneFreqSpacingHz">Frequency spacing between tones.</param>
        /// <param name="SpecAnalyzer_MeasObj"></param>
        /// <param name="frequencyIndexHz">An array of tone frequencies.</param>
        /// <param name="saFlatnessCorrection">An empty array of amplitudes for correction related to the SA response (dims same as freqIndexHz).</param>
        /// <param name="numElements">Number of tones for measurement, must be odd.</param>
        /// <returns></returns>
        protected virtual bool MeasureSaAmplitudeFlatness(double frequencyHz, double toneFreqSpacingHz, SpecAnalyzerMeas SpecAnalyzer_MeasObj, double[] frequencyIndexHz, double[] saFlatnessCorrection, int numElements)
        {
            // Unlike MeasureToneMagnitudes, this moves the generator's CW output along with the
            // analyzer, so it measures the analyzer's response at each tone frequency without the
            // multitone waveform.
            bool status = true;

            for (int q = 0; ((q < numElements) && (!AbortRequested)); q++)
            {
                // Same centred grid as MeasureToneMagnitudes, so both fill frequencyIndexHz
                // identically and corrections line up index for index.
                frequencyIndexHz[q] = frequencyHz + (q - numElements / 2) * toneFreqSpacingHz;
                mSA.Frequency_MHz = frequencyIndexHz[q] / 1e6;
                mDut.Frequency_MHz = frequencyIndexHz[q]/1.0e6;
                mDut.OperationComplete();
                MfgUtils.MiscUtils.sleep(5);
                // The reading is stored negated, so that adding it to a later dBm reading cancels
                // the analyzer's level at that frequency.
                saFlatnessCorrection[q] = -SpecAnalyzer_MeasObj.MakeMeas();
            }

            // Makes the corrections relative to the center tone, so they remove only the
            // analyzer's shape across the band and not its absolute level.
            OffsetToCenter(saFlatnessCorrection, numElements);

            string line_out = string.Format("\nFreq(MHz)\tSA Corr (dB)");
            // Logged only at Maximum verbosity.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Maximum, line_out);

            for (int q = 0; q < numElements; q++)
            {
                line_out = string.Format("{0:f6}\t{1:f6}", frequencyIndexHz[q] / 1.0e6, saFlatnessCorrection[q]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Maximum, line_out);
            }

            if (AbortRequested)
                status = false;

            return (status);
        }

        /// <summary>
        /// Adds element-wise in dB; both arrays must hold at least numElements entries.
        /// </summary>
        protected virtual void ApplySaAmplitudeFlatness(double[] amplitude, double[] saFlatnessCorrection, int numElements)
        {
            for (int k = 0; k < numElements; k++)
            {
                amplitude[k] = amplitude[k] + saFlatnessCorrection[k];
            }
        }

        /// <summary>
        /// The array overloads copy into a List, call the List form, and copy back only the first
        /// numElements entries.
        /// </summary>
        protected virtual void ConvertDBmToVrms(double[] arrayPassed, int numElements)
        {
            List<double> pArray = new List<double>(arrayPassed);
            ConvertDBmToVrms(pArray,numElements);
            for (int k = 0; k < numElements; k++)
            {
                arrayPassed[k] = pArray[k];
            }
        }

        /// <summary>
        /// Same copy-in, copy-out wrapper, here around the List form of NormalizeToCenter.
        /// </summary>
        protected virtual void NormalizeToCenter(double[] arrayPassed, int numElements)
        {
            List<double> pArray = new List<double>(arrayPassed);
            NormalizeToCenter(pArray, numElements);
            for (int k = 0; k < numElements; k++)
            {
                arrayPassed[k] = pArray[k];
            }
        }

        /// <summary>
        /// Calls the base List form explicitly, so a derived override of the List form is not used
        /// here.
        /// </summary>
        protected virtual void OffsetToCenter(double[] arrayPassed, int numElements)
        {
            List<double> pArray = new List<double>(arrayPassed);
            base.OffsetToCenter(pArray, numElements);
            for (int k = 0; k < numElements; k++)
            {
                arrayPassed[k] = pArray[k];
            }
        }

        /// <summary>
        /// Calculates the quadratic I/Q skew by computing the phase difference between the I and Q channels of a narrow pulse.
        /// </summary>
        /// <param name="frequencyIndexHz">An array of tone frequencies.</param>
        /// <param name="iMagnitude">Array of I magnitudes.</param>
        /// <param name="qMagnitude">Array of Q magnitudes.</param>
        /// <param name="iqMagnitude">Array of sum of I and Q magnitudes.</param>
        /// <param name="numElements">Number of tones for measurement, must be odd.</param>
        /// <param name="iqSkewPs">The computed I/Q skew in picoseconds.</param>
        /// <param name="iqMagnitudeImbalance">Asymmetric magnitude imbalance.</param>
        /// <param name="iqPhaseImbalance">Asymmetric phase imbalance.</param>
        /// <returns></returns>
        protected virtual bool CalculateIqSkew(double[] frequencyIndexHz, double[] iMagnitude, double[] qMagnitude, double[] iqMagnitude, int numElements, out double iqSkewPs, double[] iqMagnitudeImbalance, double[] iqPhaseImbalance)
        {
            // With the fixed flags below (parabolic ratio on, legacy method off, bypass off), each
            // tone yields an angle theta. A straight line fitted to theta against frequency gives
            // the skew from its slope, and the residuals from that line give the phase imbalance.
            bool status = true;
            bool useColtToneParabolicMethod = true;
            bool pulseUseLegacyAlgo = false;
            bool lbypass = false;
            string s = "";

            int iIndex = 0;
            int jIndex = 0;
            int polynomialDegree = 1;
            double pi = Math.PI;
            double phaseImbalance = 0;  //phase imbalance in radians
            double sqrt2 = Math.Sqrt(2.0);
            double[] polynomialArray = new double[2];

            // These three arrays are sized by NUMBER_OF_TONES rather than numElements, so
            // numElements must not exceed 21.
            double[] iqMagnitudeRatio = new double[NUMBER_OF_TONES];
            double[] iqMagnitudeRatioSqrt2 = new double[NUMBER_OF_TONES];
            double[] theta = new double[NUMBER_OF_TONES];
            double[] unwrappedPhase = new double[numElements];
            double[] unwrappedFrequency = new double[numElements];

            s = String.Format("\nFreq(MHz)\tiMag\t\tqMag\t\tiqMag\t\tbeta\t\tgama\t\ttheta");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

            for (iIndex = 0; iIndex < numElements; iIndex++)
            {
                if (!pulseUseLegacyAlgo)
                {   
                    //Method: Complex Coherent detection technique
                    // Evaluate IQ magnitude ratio
                    iqMagnitudeRatio[iIndex]=qMagnitude[iIndex] / iMagnitude[iIndex];
                    // Evaluate the ratio (iqMagnitude/iqMagnitudeI) where iqMagnitudeI = iMagnitude*(1+j)/sqrt(2) 
                    if (useColtToneParabolicMethod)
                    {
                        iqMagnitudeRatioSqrt2[iIndex] = sqrt2 * iqMagnitude[iIndex]  / iMagnitude[iIndex];
			        }    
			        else
			        {
				        iqMagnitudeRatioSqrt2[iIndex] = iqMagnitude[iIndex] / iMagnitude[iIndex];  
			        }    
                    // Evaluate the phase imbalance
                    theta[iIndex] = Math.Asin((1 + iqMagnitudeRatio[iIndex]*iqMagnitudeRatio[iIndex] -
						                        iqMagnitudeRatioSqrt2[iIndex]*iqMagnitudeRatioSqrt2[iIndex]) / (2*iqMagnitudeRatio[iIndex]));
                }
                else  // pulseUseLegacyAlgo == true
                { 
                     // Method: Coherent detection technique which may have limitation in the calculation of 
                    // the phase imblance due to amplitude imbalance
                    // Evaluate the phase imbalance 
                    if (useColtToneParabolicMethod)
                    {
                        theta[iIndex] = -pi/2.0 + 
				                    Math.Acos((2*iqMagnitude[iIndex]*iqMagnitude[iIndex] - iMagnitude[iIndex]*iMagnitude[iIndex] - qMagnitude[iIndex]*qMagnitude[iIndex]) /
				                                (2*iMagnitude[iIndex]) * qMagnitude[iIndex]);
                    }
                    else
                    {
                        theta[iIndex] = -pi/2.0 + 
				                 Math.Acos((iqMagnitude[iIndex]*iqMagnitude[iIndex] - iMagnitude[iIndex]*iMagnitude[iIndex] - qMagnitude[iIndex]*qMagnitude[iIndex]) /
				                             (2*iMagnitude[iIndex]) * qMagnitude[iIndex]);
                    }
                }
                s = "{0:f6}\t{1:f6}\t{2:f6}\t{3:f6}\t{4:f6}\t{5:f6}\t{6:f6}";
                s = String.Format(s, frequencyIndexHz[iIndex]/1.0e6, iMagnitude[iIndex], qMagnitude[iIndex], iqMagnitude[iIndex], 
                                    iqMagnitudeRatio[iIndex], iqMagnitudeRatioSqrt2[iIndex], theta[iIndex]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);
            }

            // Unwrap Phases
            jIndex = 0;
            // Copies every tone's frequency and angle unchanged, leaving jIndex equal to
            // numElements for the fit.
            for (iIndex = 0; iIndex < numElements; iIndex++)
            {
                unwrappedFrequency[jIndex] = frequencyIndexHz[iIndex];
                unwrappedPhase[jIndex] = theta[iIndex];
                jIndex++;
            }

            if (lbypass)
            {
                iqSkewPs = 0;
            }
            else
            {
                // Fits a degree 1 line of theta in radians against frequency in Hz, so coefficient
                // 1 is the slope in radians per Hz.
                status = !MiscUtils.polynomialCurvefit(unwrappedFrequency, unwrappedPhase, jIndex, polynomialDegree, out polynomialArray) ? false : status;
                // Skew in ps is -slope / (2π) * 1e12, rounded to whole ps; a slope of -1.2566e-11
                // rad/Hz gives 2 ps.
                iqSkewPs = MiscUtils.pround((-polynomialArray[1] / (2 * pi)) * 1.0e12, 0);
            }
			

            //Calculate phase imbalance
            s = String.Format("\nFreq(MHz)\tiMag\t\tqMag\t\tiqMag\t\tbeta\t\tgama\t\ttheta\t\tphi");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);

            // Phase imbalance per tone is whatever the straight line does not explain; magnitude
            // imbalance is simply beta.
            for (iIndex = 0; iIndex < numElements; iIndex++)
            {
                // This uses polynomialArray as set by the fit above.
                phaseImbalance = theta[iIndex] - MiscUtils.evaluatePolynomial(polynomialArray, frequencyIndexHz[iIndex], polynomialDegree);
                iqPhaseImbalance[iIndex] = phaseImbalance;
                iqMagnitudeImbalance[iIndex] = iqMagnitudeRatio[iIndex];
            }

            // Both outputs are referenced to the center tone before logging and return, and these
            // are the arrays UserRun fits to build its gain and phase corrections.
            OffsetToCenter(iqPhaseImbalance, numElements);
            NormalizeToCenter(iqMagnitudeImbalance, numElements);

            for (jIndex = 0; jIndex < numElements; jIndex++)
            {
                s = "{0:f6}\t{1:f6}\t{2:f6}\t{3:f6}\t{4:f6}\t{5:f6}\t{6:f6}\t{7:f6}";
                s = String.Format(s, frequencyIndexHz[jIndex] / 1.0e6, iMagnitude[jIndex], qMagnitude[jIndex], iqMagnitude[jIndex],
                                    iqMagnitudeImbalance[jIndex], iqMagnitudeRatioSqrt2[jIndex], theta[jIndex], iqPhaseImbalance[jIndex]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);
            }
            
            s = "\nIQ Skew (ps): " + iqSkewPs.ToString(CultureInfo.InvariantCulture);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, s);
            return (status);
        }

        /// <summary>
        /// Plots the three magnitude arrays against the tone frequencies in Hz; curves must have at
        /// least three slots, and both data arrays need NUMBER_OF_TONES entries.
        /// </summary>
        private void CreateGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, double[] iMagnitude, double[] qMagnitude, double[] iqMagnitude, double[] frequencyIndexHz)
        {
            Color[] color_array1 = new Color[] { Color.Green, Color.Blue, Color.Red,
                Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };

            // Only the first three colours are used, one per curve, with automatic colour and
            // symbol selection turned off below so these choices stay.
            curves[0] = GraphingService.GetCurveProperties();            
            curves[0].Color = color_array1[0];
            curves[0].SymbolType = SymbolType.XMark;
            curves[0].Label = "I Magnitude";

            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = color_array1[1];
            curves[1].SymbolType = SymbolType.XMark;
            curves[1].Label = "Q Magnitude";

            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = color_array1[2];
            curves[2].SymbolType = SymbolType.XMark;
            curves[2].Label = "IQ Magnitude";

            // The graph is named after the current operation.
            graph.Name = OperationName;
            graph.Title = "Residual Flatness Error";
            graph.YAxisLabel = "Unitless ratio";
            graph.XAxisLabel = "Offset Frequency (GHz)";
            // The X range runs from the first to the last tone frequency in Hz.
            graph.XAxisMin = frequencyIndexHz[0];
            graph.XAxisMax = frequencyIndexHz[NUMBER_OF_TONES - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            
                
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);


            // Points are added after the curves are attached to the graph, one per tone for each
            // of the three curves.
            for (int k = 0; k < NUMBER_OF_TONES; k++)
            {
                GraphingService.AddPointToCurve(graph, curves[0], frequencyIndexHz[k], iMagnitude[k]);
                GraphingService.AddPointToCurve(graph, curves[1], frequencyIndexHz[k], qMagnitude[k]);
                GraphingService.AddPointToCurve(graph, curves[2], frequencyIndexHz[k], iqMagnitude[k]);
            }
        }
    }
}
