/*
 * Runs an I/Q skew calibration of the MXG held in mDut, using an external spectrum analyzer to
 * read tone levels. UserSetup shows connection instructions, identifies the analyzer from its
 * model string and sets the flags that UserRun checks before doing anything else. UserRun loads
 * three 21-tone ARB tables and measures every tone's level for each one. It then converts those
 * levels to normalized voltages and fits the per-tone angle against frequency to get a skew in
 * picoseconds. The result goes into element 0 of the BB: IQ SKEW CORRECTION cal array, which is
 * zeroed before measuring and restored to its saved value whenever the run does not pass.
 * UserCleanup resets both instruments and reports an error code unless the user aborted at the
 * connection prompt.
 */
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using System.Drawing;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary> 
    /// IQ Skew Cal, part of the MXG Calibration Module
    /// </summary>
    /// 
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(205,
    "I/Q Skew Calibration",
    OperationTypeEnum.Measurement,
    OperationRecoverTypeEnum.UnknownAndResistiveShort)]
    public class IQSkewCal : Agilent.CalTest.Modules.MxgCalibration.Measurements.MxgAdjustmentBase
    {
        #region Constants

        private const int MAX_SETTING = 32768;
        private const int MAX_NUM_CAL_ELEMENTS = 500;
        /// <summary>
        /// Sets the tone count for each ARB table and the length of every measurement array. With
        /// 21 tones the center is index 21 / 2 = 10, which both normalizeToCenter and the tone
        /// frequency offsets rely on.
        /// </summary>
        private const int NUMBER_OF_TONES = 21;

        #endregion

        #region IQSkewCal Variables

        /// <summary>
        /// Spectrum Analyzer.
        /// </summary>
        [Resource(ResourceKind.Instrument, "SA")]
        private ISpectrumAnalyzer mSA;

        private SpecAnalyzerMeas mSAMeas;
        /// <summary>
        /// Set by UserSetup from the analyzer's model string; only the PSA, MXA and PXA branches
        /// let the run proceed.
        /// </summary>
        private SpecAnalyzerModelType mModelType;

        /// <summary>
        /// Set when the connection prompt returns 2. It makes UserRun return Aborted at once and
        /// makes UserCleanup skip the instrument resets and error reports.
        /// </summary>
        private bool abortCalFlag = false;
        /// <summary>
        /// True only once a supported analyzer model has been recognized in UserSetup. While false,
        /// UserRun reports Error and writes only an error code to the DUT.
        /// </summary>
        private bool connectionSuccess = false;

        private bool externalReference = false;

        /// <summary>
        /// Replaced in UserSetup by the read/write copy of the BB: IQ SKEW CORRECTION array; only
        /// element 0, the skew in picoseconds, is read or written here.
        /// </summary>
        private List<double> mCalArrayIqSkewCorrection = new List<double>(2);

        private string mRunName = "";

        #endregion

        #region Constructors
        public IQSkewCal(System.ComponentModel.IContainer container) : base(container) { }
        public IQSkewCal() : base() { }
        #endregion

        #region Public Functions
        /// <summary>
        /// RunName is associated with a csv calibration data logfile name
        /// such as the.. 
        /// </summary>
        [System.ComponentModel.Browsable(true)]
        [System.ComponentModel.Description("CalIqSkew")]
        [System.ComponentModel.Category("File Name")]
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
        /// Resolves the instrument bound to the "SA" resource after base assembly; setup, run and
        /// cleanup all use this reference.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            this.mSA = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        #region UserSetup
        /// <summary>
        /// Resets the Spectrum Analyzer (SA).
        /// Checks that the SA is connected and gets the class model.
        /// Sets the DIG and RFOutput States to OFF.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            string temp = "";
            string sModel = "";

            // Called after base setup and before the prompt, so it runs even when the user aborts;
            // CalibrationEnd in UserCleanup is reached only when no abort was flagged.
            base.CalibrationBegin();

            /////Connection Instructions for IQ Skew Cal
            string connectionInstructions = string.Format(
                "Connection Instructions:\n" +
                "  1.  Connect the MXG RF Out to the\n" +
                "      Spectrum Analyzer (SA) RF In.\n" +
                "  2.  Connect the MXG Reference In to\n" +
                "      the SA Reference Out.\n" +
                "  3.  Connect the MXG to LAN.\n" +
                "  4.  Connect the SA to LAN or GPIB.");
            // A result of 2 is treated as the user declining to continue; any other result goes on
            // to the analyzer check.
            int msgResult = displayMessage(connectionInstructions);

            if (msgResult == 2)
            {
                this.abortCalFlag = true;
            }
            else
            {

                ////Determine which Spectrum Analyzer model and type is in use.
                sModel = "";
                // Reading the model number is the first query sent to the analyzer, so an
                // exception here is taken as no connection: status becomes Failed and setup stops.
                try
                {
                    sModel = this.mSA.ModelNumber;
                }
                catch
                {
                    this.connectionSuccess = false;
                    base.Status = PrimaryOutcome.Failed;
                    return;
                }
           
                // Matching is by substring, so longer model strings that contain one of these
                // codes still match.
                if (sModel.Contains("E4440A") || sModel.Contains("E4443A") || sModel.Contains("E4445A") || sModel.Contains("E4446A") || sModel.Contains("E4448A"))
                {
                    ////Using E4440A PSA
                    this.mModelType = SpecAnalyzerModelType.PSA;
                    this.connectionSuccess = true;
                }
                else if (sModel.Contains("N9020A"))
                {
                    ////Using N9020A MXA
                    this.mModelType = SpecAnalyzerModelType.MXA;
                    this.connectionSuccess = true;
                }
                else if (sModel.Contains("N9030"))
                {
                    ////Using N9030A PXA
                    this.mModelType = SpecAnalyzerModelType.PXA;
                    this.connectionSuccess = true;
                }
                else
                {
                    ////Assume using ESA-E
                    this.mModelType = SpecAnalyzerModelType.ESA;

                    ////IQ Skew cal is not supported on the ESA, kill rest of Cal - fail
                    this.connectionSuccess = false;
                    // Returns before the analyzer or DUT is configured; UserRun then sees
                    // connectionSuccess false and reports Error.
                    return;
                }

                // Turns on the analyzer's reference output, which step 2 of the instructions
                // connects to the MXG Reference In, followed by a 500 ms pause before the reset.
                this.mSA.InternalReferenceOutState = true;
                MiscUtils.sleep(500);

                this.mSAMeas = new SpecAnalyzerMeas(this.mSA, "SA IQ Skew Measurement", 0.0, 0, 0, false, "Band", "Normal");

                // Reset and preset put the analyzer in a known state; alignment is switched off
                // for the run and switched back on in UserCleanup.
                this.mSA.Reset();
                this.mSA.Preset();
                this.mSA.Align("OFF");
                this.mSA.OperationComplete();
                this.mSA.ClearErrorQueue();

                // Modulation and RF output are turned off here; UserRun turns RF back on only
                // after setting frequency and power.
                this.mDut.DigModState = false;
                this.mDut.RFState = false;
                this.mDut.OperationComplete();
                this.mDut.ClearErrorQueue();

                // Fetched during setup so that UserRun can save element 0 and then write a zeroed
                // array before measuring.
                this.mCalArrayIqSkewCorrection = base.GetCalArrayForReadWrite("BB: IQ SKEW CORRECTION");
            }
        }
        #endregion

        #region UserRun
        /// <summary>
        /// Returns Aborted or Error at once, based on the flags from UserSetup. Otherwise it
        /// configures both instruments and checks the carrier level, returning Failed if it is too
        /// low. It then measures three tone tables, computes the skew, and sets Status to Passed,
        /// Aborted or Error, which is also the return value.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool status = false;
            bool success = false;
            string temp = "";
            string errorString = "";

            string cmd = "";

            int calTotalSteps = 0;
            uint nibble = 0;
            double pretestCalValueHold = 0.0;

            ////Calibration Define Constants
            double freq = 2.19e9;               ////Hz
            double amptMXG = -10.0;             ////dBm
            double spacing = 8e6;               ////Hz
            // Filled by calculateIqSkew; the value is accepted only inside the ±1000 ps window
            // defined below.
            double iqSkewPs = 0.0;
            double iqSkewMinLimit = -1000.0;    ////picoSec
            double iqSkewMaxLimit = 1000.0;     ////picoSec

            ////Arbitrary temporary arrays
            double[] iRmsV = new double[NUMBER_OF_TONES];
            double[] qRmsV = new double[NUMBER_OF_TONES];
            double[] iqRmsV = new double[NUMBER_OF_TONES];

            double[] spectrumAnalyzerM5FreqsHz = new double[NUMBER_OF_TONES];

            ////SA Define Constants
            int measPoints = 100;
            // Sweep points set on the analyzer itself, separate from measPoints, which is passed
            // to the measurement object.
            int mePoints = 601;
            double sweepTime = 0.1;                                 ////sec
            // The -10 dBm output level plus 5 dB gives a -5 dBm reference level.
            double refLevel = amptMXG + 5.0;                        ////dBm
            // 100 Hz is passed as 0.0001 MHz, since the analyzer properties take MHz.
            double RBW = 100.0;                                     ////Hz
            double timeOutSec = 2.0;                                ////sec - SA specific
            int avgNum = 0;                                         ////0 for no averaging
            int attDbs = 20;                                        ////dB
            // Zero span, so each reading is taken at the single frequency the tone loop tunes to.
            double freqSpan = 0.0;                                  ////Hz
            double measLastStatus = 0.0;
            // Threshold for the carrier check: a first reading below -20 dBm fails the run.
            double measMin = -20.0;                                 ////dBm

            ////Cal Section
            if (this.abortCalFlag == true)
            {
                base.Status = PrimaryOutcome.Aborted;
                temp = "\n" + "IQ Skew Cal Aborted by User. " + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);
                this.mDut.WriteDevice("DIAG:ERR:REP" + " " + "'" + "Err_Cal_Aborted" + "'");
                return base.Status;
            }
            else if (this.connectionSuccess == false)
            {
                // Covers both an exception while reading the model and an unsupported analyzer; in
                // either case the DUT gets the IQ skew failure code.
                base.Status = PrimaryOutcome.Error;
                temp = "\n" + "Spectrum Analyzer is not attached or not supported." + "\n"
                    + "IQ Skew Cal will not complete and will be registered " + "\n"
                    + "as an error";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);
                this.mDut.WriteDevice("DIAG:ERR:REP" + " " + "'" + "Err_Cal_IQ_Mod_Skew_Failure" + "'");
                return base.Status;
            }
            else
            {
                // Total steps for the progress bar; increments come from this method and from
                // measureToneMagnitudes, which adds one per tone.
                calTotalSteps = 70;

                this.SetProgressBarTotalSteps(calTotalSteps);
                this.Status = PrimaryOutcome.Pass;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "calIqSkew -> Begin");

                // Local measurement object with marker mode Off, used for every reading in this
                // run; the analyzer's own marker settings are set just below.
                SpecAnalyzerMeas SpecAnalyzer_MeasObj = new SpecAnalyzerMeas(this.mSA, "SA IQ Skew Measurement", measLastStatus, measPoints, avgNum, false, "Off", "Normal");

                // Analyzer properties take MHz, so Hz values are divided by 1e6: 2.19e9 Hz becomes
                // 2190 MHz. The 2 s timeout is set as 2000 ms.
                this.mSA.Frequency_MHz = (freq / 1.0e6);
                this.mSA.FrequencySpan_MHz = freqSpan;
                this.mSA.ReferenceLevel_dBm = refLevel;
                this.mSA.ResolutionBandwidth_MHz = (RBW / 1.0e6);
                this.mSA.SweepTime_s = sweepTime;
                this.mSA.SweepNumPoints = mePoints;
                this.mSA.MarkerType = "Normal";
                this.mSA.MarkerFunction = "Band";
                this.mSA.Attenuation_dB = attDbs;
                this.mSA.TimeOut_ms = ((int) (timeOutSec * 1.0e3));

                this.mSA.OperationComplete();

                for (int cnt = 0; cnt < NUMBER_OF_TONES; cnt++)
                {
                    iRmsV[cnt] = 0.0;
                    qRmsV[cnt] = 0.0;
                    iqRmsV[cnt] = 0.0;
                    spectrumAnalyzerM5FreqsHz[cnt] = 0.0;
                }

                ////MXG Initial setup
                this.mDut.Frequency_MHz = (freq / 1.0e6);
                this.mDut.Amplitude_dBm = amptMXG;
                this.mDut.RFState = true;
                cmd = "DM:INT:CHAN:CORR:STATE ON";
                this.mDut.WriteDevice(cmd);
                this.mDut.OperationComplete();

                ////Allow 1.0 sec to settle
                System.Threading.Thread.Sleep(1000);

                // One reading at the carrier confirms the RF path. It happens before the cal array
                // is changed, so returning early here leaves the stored correction untouched.
                measLastStatus = SpecAnalyzer_MeasObj.MakeMeas();
                if (measLastStatus < measMin)
                {
                    temp = "Minimum RF Level not detected -> Check RF Connection from DUT to SA ";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);
                    this.mDut.WriteDevice("DIAG:ERR:REP" + " " + "'" + "Err_Cal_IQ_Mod_Skew_Failure" + "'");
                    base.Status = PrimaryOutcome.Failed;
                    success = false;
                    return base.Status;
                }


                ////Initialize correction array if it was NULL -- get arrays early to avoid a GetArray Refresh after apply
                pretestCalValueHold = this.mCalArrayIqSkewCorrection[0];
                // With status still false from its declaration, this block runs. It zeroes element
                // 0, writes the array to the DUT and refreshes it, so the tones are measured with
                // no skew correction applied.
                if (!status)
                {
                    this.mCalArrayIqSkewCorrection[0] = 0.0;
                    this.mDut.WriteCalArray("BB: IQ SKEW CORRECTION", this.mCalArrayIqSkewCorrection);

                    temp = "Writing initialized BB: IQ SKEW CORRECTION cal array to RAM. ";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);

                    temp = "REFRESHing the calibration arrays from RAM to FW. ";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);
                    this.mDut.WriteDevice("SERV:PROD:CAL:REFR");
                }
                this.IncrementProgress();


                ////Create and load a sinewave waveform for I Channel test
                nibble = (uint) (spacing + 0.5);
                nibble = nibble * ((uint) NUMBER_OF_TONES) ^ (uint) 0xB9EF63FF;
                nibble = nibble * ((uint) 0x4E9) ^ (uint) 0xDEADB38F;

                IXYGraphProperties graph;
                IXYCurveProperties[] curves;

                // Each tone-table command carries nibble, the spacing as 8000000, the count 21,
                // then 21 value pairs; in this first load every first value is 0.
                cmd = ":RAD:ARB:GPL:TTAB " + nibble.ToString() + "," + spacing.ToString() + "," + NUMBER_OF_TONES.ToString();
                cmd = cmd + ",0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1";
                this.mDut.WriteDevice(cmd);
                this.mDut.OperationComplete();
                this.mDut.ClearErrorQueue();

                this.IncrementProgress();

                // If an abort is requested, success stays false and every measurement stage below
                // is skipped, but the final error check, status choice and restore still run.
                if (this.AbortRequested == true)
                {
                    success = false;
                    base.Status = PrimaryOutcome.Aborted;
                }
                else
                {
                    success = true;
                }

                this.IncrementProgress();
                if (this.AbortRequested == false) 
                {
                    // Fills iRmsV with the 21 tone levels in dBm and spectrumAnalyzerM5FreqsHz
                    // with their frequencies; success stays true only if every stage succeeds.
                    success = (measureToneMagnitudes(freq, spacing, SpecAnalyzer_MeasObj, spectrumAnalyzerM5FreqsHz, iRmsV, NUMBER_OF_TONES) && success);

                    ////measure for Q Channel test
                    cmd = ":RAD:ARB:GPL:TTAB " + nibble.ToString() + "," + spacing.ToString() + "," + NUMBER_OF_TONES.ToString();
                    // Same table as the first load, except that the first value of each of the
                    // last ten pairs is 180.
                    cmd = cmd + ",0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 180, 1, 180, 1, 180, 1, 180, 1, 180, 1, 180, 1, 180, 1, 180, 1, 180, 1, 180, 1";
                    this.mDut.WriteDevice(cmd);
                    this.mDut.OperationComplete();
                }
                this.mDut.ClearErrorQueue();

                this.IncrementProgress();
                if (this.AbortRequested == false) 
                {
                    success =  (measureToneMagnitudes(freq, spacing, SpecAnalyzer_MeasObj, spectrumAnalyzerM5FreqsHz, qRmsV, NUMBER_OF_TONES) && success);

                    ////measure for iQ Channel test
                    cmd = ":RAD:ARB:GPL:TTAB " + nibble.ToString() + "," + spacing.ToString() + "," + NUMBER_OF_TONES.ToString();
                    // Third and last load: the first value of each of the last ten pairs is now
                    // 90.
                    cmd = cmd + ",0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1";
                    this.mDut.WriteDevice(cmd);
                    this.mDut.OperationComplete();
                }
                this.mDut.ClearErrorQueue();

                this.IncrementProgress();
                if (this.AbortRequested == false) 
                {
                    success =  (measureToneMagnitudes(freq, spacing, SpecAnalyzer_MeasObj, spectrumAnalyzerM5FreqsHz, iqRmsV, NUMBER_OF_TONES) && success);
                    // Conversion happens only after all three loads have been measured, so every
                    // array holds dBm readings up to this point.
                    convertDBmToVrms(iRmsV, NUMBER_OF_TONES);
                    convertDBmToVrms(qRmsV, NUMBER_OF_TONES);
                    convertDBmToVrms(iqRmsV, NUMBER_OF_TONES);

                    ////// Normalize to center of plot to isolate amplitude imbalance
                    normalizeToCenter(iRmsV, NUMBER_OF_TONES);
                    normalizeToCenter(qRmsV, NUMBER_OF_TONES);
                    normalizeToCenter(iqRmsV, NUMBER_OF_TONES);
                }

                ////Calculations
                this.IncrementProgress();
                if (this.AbortRequested == false)
                {
                    // Both the fit result and the limit check below can clear success.
                    success = (calculateIqSkew(spectrumAnalyzerM5FreqsHz, iRmsV, qRmsV, iqRmsV, NUMBER_OF_TONES, out iqSkewPs) && success);

                    // An out-of-range skew leaves element 0 at the zero written earlier, and the
                    // non-Passed status later restores the saved value.
                    if ((iqSkewPs < iqSkewMinLimit) || (iqSkewPs > iqSkewMaxLimit))
                    {
                        temp = "CalIqSkew.cs:  Calibraiton limit violation.  IQ Skew out of range.";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, temp);
                        success = false;
                    }
                    else
                    {
                        this.mCalArrayIqSkewCorrection[0] = iqSkewPs;
                    }

                    ////Do plot
                    graph = base.GraphingService.GetGraphProperties();
                    curves = new IXYCurveProperties[3];
                    CreateGraph(graph, curves, iRmsV, qRmsV, iqRmsV, spectrumAnalyzerM5FreqsHz);
                    ////end of Do plot
                }
                ////end of calculations

                this.IncrementProgress();
                errorString = this.mDut.GetError();

                // A DUT error reply that does not contain "No error" fails the run.
                if (!errorString.Contains("No error"))
                {
                    success = false;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");

                // An abort takes precedence over success when the final status is chosen.
                if (this.AbortRequested)
                {
                    temp = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);
                    base.Status = PrimaryOutcome.Aborted;
                }
                else if (success == true)
                {
                    base.Status = PrimaryOutcome.Passed;
                    temp = "IQ Skew Cal --> PASSED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);
                }
                else
                {
                    base.Status = PrimaryOutcome.Error;
                    temp = "IQ Skew Cal --> FAILED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temp);
                }

                // Failed, Error and Aborted all restore the saved value, write it to the DUT and
                // refresh; on Passed the measured skew stays in element 0.
                if (base.Status != PrimaryOutcome.Passed)
                {
                    this.mCalArrayIqSkewCorrection[0] = pretestCalValueHold;
                    this.mDut.WriteCalArray("BB: IQ SKEW CORRECTION", this.mCalArrayIqSkewCorrection);
                    this.mDut.WriteDevice("SERV:PROD:CAL:REFR");
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");

                ////Clean-up -- must do here and not UserCleanup() because of invalid out putbuffer error to recreate waveform during other tests throughout a test executive service measuremen`t set execution
                this.mDut.WriteDevice("RAD:ARB:STATE OFF");
                this.mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

                this.IncrementProgress();

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "calIqSkew -> End");

                return base.Status;
            }

        }
        #endregion

        #region UserCleanup
        /// <summary>
        /// Waits for the DUT to finish, then runs the resets only when the prompt was not declined.
        /// It ends the calibration and reports an error code for any status other than Passed or
        /// Marginal.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

            this.mDut.OperationComplete();

            ////Only reset the Dut and SA if the Cal was not aborted by the user
            /////  after the connection to the Dut and SA had been made
            /////  otherwise the cal will continue on even after Hitting
            /////  the abort button
            if (this.abortCalFlag == false)
            {
                this.mDut.Reset();

                this.mSA.Preset();
                // Preset is followed by an operation-complete wait with 3000 as its argument
                // before alignment is turned back on.
                this.mSA.OperationComplete(3000);
                this.mSA.Align("ON");

                base.CalibrationEnd();

                if (this.Status == PrimaryOutcome.Passed)
                {
                }
                else if (this.Status == PrimaryOutcome.Marginal)
                {
                }
                else if (this.Status == PrimaryOutcome.Aborted)
                {
                    // Aborted gets the abort code; every status not matched above gets the IQ skew
                    // failure code.
                    this.mDut.WriteDevice("DIAG:ERR:REP" + " " + "'" + "Err_Cal_Aborted" + "'");
                }
                else
                {
                    this.mDut.WriteDevice("DIAG:ERR:REP" + " " + "'" + "Err_Cal_IQ_Mod_Skew_Failure" + "'");
                }
            }
        }
        #endregion
   
        #endregion

        #region private methods
        /// <summary>
        /// Tunes the analyzer to each tone in turn and stores one reading per tone. Frequencies are
        /// centered on frequencyHz: with 21 tones at 8 MHz spacing, index 0 is 2.19e9 + (0 - 10) ×
        /// 8e6 = 2.11e9 Hz, index 10 is the carrier and index 20 is 2.27e9 Hz. Integer division
        /// picks the center, so an even count would place one more tone below the center than
        /// above.
        /// </summary>
        private bool measureToneMagnitudes(double frequencyHz, double toneFreqSpacingHz, SpecAnalyzerMeas SpecAnalyzer_MeasObj, double[] frequencyIndexHz, double[] magnitude, int numElements)
        {
            ////get IQ measurements for each tone we just programmed into the arb
            
            bool status = true;
            bool abortRequested = false;
            int index = 0;

            for (index = 0; (index < numElements) && !abortRequested; index++)
            {
                frequencyIndexHz[index] = frequencyHz + (index - (numElements / 2)) * toneFreqSpacingHz;
                this.mSA.Frequency_MHz = (frequencyIndexHz[index] / 1.0e6);
                magnitude[index] = SpecAnalyzer_MeasObj.MakeMeas();
                // One progress step per tone: 21 per call and 63 over the three calls.
                this.IncrementProgress();
                if (abortRequested)
                {
                    status = false;
                    break;
                }
            }

            return status;
        }


        /// <summary>
        /// Converts each reading in place with 0.224 × 10^(dBm/20): 0 dBm gives 0.224 V and -20 dBm
        /// gives 0.0224 V. Only the first numElements entries are changed.
        /// </summary>
        private void convertDBmToVrms(double[] arrayPassed, int numElements)
        {
            //Convert measured SA readings from dBm to Vrms
            int index = 0;

            for (index = 0; index < numElements; index++)
            {
                arrayPassed[index] = 0.224 * Math.Pow(10.0, (arrayPassed[index] / 20.0));
            }
        }

        /// <summary>
        /// Divides every entry by the center entry (index 10 for 21 tones), so the center becomes
        /// 1.0 and the others become ratios to it. The divisor is read once before the loop, so
        /// overwriting the center mid-loop does not change it. A zero center gives infinities or
        /// NaN.
        /// </summary>
        private void normalizeToCenter(double[] arrayPassed, int numElements)
        {
            //normalize all arrays in order to remove amplitude imbalance from calculation
            int index = 0;
            double normalFactor = 0.0;

            normalFactor = arrayPassed[numElements / 2];

            for (index = 0; index < numElements; index++)
            {
                arrayPassed[index] =  arrayPassed[index] / normalFactor;
            }
        }

        /// <summary>
        /// Computes a per-tone angle from the three normalized magnitude sets, fits a line through
        /// the angles against frequency, and converts the slope to picoseconds. The return value is
        /// the fit's success flag.
        /// </summary>
        private bool calculateIqSkew(double[] frequencyIndexHz, double[] iMagnitude, double[] qMagnitude, 
            double[] iqMagnitude, int numElements, out double iqSkewPs)
        {
            bool success = false;
            string errstr = "";

            int index = 0;
            int order = 1;
            double beta = 0.0;
            double gama = 0.0;
            double pi = 3.14159265358979;
            double sqrt2 = Math.Sqrt(2.0);
            double theta = 0.0;

            // p receives the fit coefficients; p[1] is read as the slope.
            double[] p = new double[2];
            // Sized by the constant rather than by numElements, so numElements must not exceed 21.
            double[] thetaUnwrapped = new double[NUMBER_OF_TONES];

            // print header
            errstr = string.Format("Freq(MHz)\tiMag\t\tqMag\t\tiqMag\t\tbeta\t\tgama\t\ttheta");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ChattyDebug, errstr);

            for (index = 0; index < numElements; index++)
            {
                beta =  ((qMagnitude[index] / iMagnitude[index]));
                gama = ((sqrt2 * iqMagnitude[index] / iMagnitude[index]));
                // beta is Q/I and gama is √2·IQ/I. With I = Q = IQ = 1 after normalization, beta =
                // 1 and gama = √2, so the angle is asin((1 + 1 - 2) / 2) = asin(0) = 0. An
                // argument outside [-1, 1] makes Math.Asin return NaN.
                thetaUnwrapped[index] = Math.Asin((1.0 + beta * beta - gama * gama) / (2.0 * beta));
                errstr = string.Format("{0:f6}\t{1:f6}\t{2:f6}\t{3:f6}\t{4:f6}\t{5:f6}\t{6:f6}", frequencyIndexHz[index] / 1e6, iMagnitude[index], qMagnitude[index], iqMagnitude[index], beta, gama, thetaUnwrapped[index]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ChattyDebug, errstr);
            }

            // get slope with polynomial curve fit
            success = Agilent.Apa.MfgTools.MfgUtils.MiscUtils.polynomialCurvefit(frequencyIndexHz, thetaUnwrapped, order, out p);
            // With angles in radians and frequencies in Hz, the slope is in rad/Hz. Dividing by 2π
            // gives seconds and scaling by 1e12 gives picoseconds; the result is passed to pround
            // with 0. For example, a slope of -6.283e-12 rad/Hz gives 1 ps.
            theta = Agilent.Apa.MfgTools.MfgUtils.MiscUtils.pround((-p[1] / (2.0 * pi)) * 1.0e12, 0);
            iqSkewPs = theta;

            // print result
            errstr = string.Format("Freq(MHz)\tiMag\t\tqMag\t\tiqMag\t\tbeta\t\tgama\t\ttheta\t\tphi");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ChattyDebug, errstr);

            double phi = 0.0;
            for (index = 0; index < numElements; index++)
            {
                beta =  qMagnitude[index] / iMagnitude[index];
                gama =  sqrt2 * iqMagnitude[index] / iMagnitude[index];
                // phi is each tone's residual from the fitted line; it is only logged and does not
                // affect the returned skew.
                phi = thetaUnwrapped[index] - Agilent.Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(p, frequencyIndexHz[index], order);
                errstr = string.Format("{0:f6}\t{1:f6}\t{2:f6}\t{3:f6}\t{4:f6}\t{5:f6}\t{6:f6}\t{7:f6}", frequencyIndexHz[index] / 1e6, iMagnitude[index], qMagnitude[index], iqMagnitude[index], beta, gama, thetaUnwrapped[index], phi);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ChattyDebug, errstr);
            }

            errstr = "\n" + "IQ Skew (ps): " + iqSkewPs.ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ChattyDebug, errstr);

            return success;
        }

        ////Create the Graphs
        private void CreateGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, double[] iMagnitude, double[] qMagnitude, double[] iqMagnitude, double[] frequencyIndexHz)
        {
            // Only the first three colors are used.
            Color[] colorArray = new Color[10] { Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };

            curves[0] = this.GraphingService.GetCurveProperties();
            curves[0].Color = colorArray[0];
            curves[0].SymbolType = SymbolType.Star;
            curves[0].Label = "I Magnitude";

            curves[1] = this.GraphingService.GetCurveProperties();
            curves[1].Color = colorArray[1];
            curves[1].SymbolType = SymbolType.Star;
            curves[1].Label = "Q Magnitude";

            curves[2] = this.GraphingService.GetCurveProperties();
            curves[2].Color = colorArray[2];
            curves[2].SymbolType = SymbolType.Star;
            curves[2].Label = "IQ Magnitude";

            graph.Name = this.OperationName;
            graph.Title = "I, Q, and IQ Magnitude values used in IQ Skew Calculations";
            graph.YAxisLabel = "V(rms) - Normalized";
            graph.XAxisLabel = "Offset Frequency (GHz)";

            graph.XAxisMin = frequencyIndexHz[0];
            graph.XAxisMax = frequencyIndexHz[20];

            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            this.GraphingService.PlotCurveOnGraph(graph, curves[0]);  ////Put the curve on the graph
            this.GraphingService.PlotCurveOnGraph(graph, curves[1]);  ////Put the curve on the graph
            this.GraphingService.PlotCurveOnGraph(graph, curves[2]);  ////Put the curve on the graph

            for (int index = 0; index < NUMBER_OF_TONES; index++)
            {
                this.GraphingService.AddPointToCurve(graph, curves[0], frequencyIndexHz[index], iMagnitude[index]);
                this.GraphingService.AddPointToCurve(graph, curves[1], frequencyIndexHz[index], qMagnitude[index]);
                this.GraphingService.AddPointToCurve(graph, curves[2], frequencyIndexHz[index], iqMagnitude[index]);
            }

        }
        #endregion

    }
}
