using Agilent.CalTest.Common.CommonTypes;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System;
using System.Drawing;
using System.Windows.Forms;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.Padb;
using Agilent.Etms.Drivers.Interfaces;
using System.Globalization;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Calibrates the synthesizer's out-of-band FM gain tables for the Sum loop and, on triple-loop
    /// units, the FracN loop. A DC pass sets gains from the VCO tune voltage, then a Bessel-null
    /// pass refines them on the spectrum analyzer.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute((int)MxgCalibrationEnums.MoabAlignmentsEnum.CalFmUsingBesselNulls, "Synthesizer FM (Bessel) Calibration", Agilent.CalTest.ModuleCommon.OperationTypeEnum.Cal, Agilent.CalTest.ModuleCommon.OperationRecoverTypeEnum.None)]
    public class CalFMUsingBesselNulls : MxgAdjustmentBase
    {
        public CalFMUsingBesselNulls(System.ComponentModel.IContainer container)
            : base(container)
        { }
        public CalFMUsingBesselNulls()
            : base()
        { }

        // Declarations
        private bool mTripleLoop = true;
        private List<double> mFracNFmCalArray;
        private List<double> mSumFmCalArray;
        private List<double> mFracNFreqs_kHz;
        private List<double> mSumFreqs_kHz;
        [ResourceAttribute(ResourceKind.SA, "SA")]
        private ISpectrumAnalyzer mSpecAnalyzer = null;

        #region Module Framework Functions

        protected override void UserAssemble()
        {
            base.UserAssemble();
            this.mSpecAnalyzer = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// Puts the DUT in cal mode with this cal's sloppiness and bandcross values and sets both
        /// instruments to a known state. It then requires the DUT to lock to an external 10 MHz
        /// reference. UserCleanup puts the synth settings back.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            this.CalibrationBegin();

            // Enable Cal Supplement to speed up I/O transactions
            this.Dut.WriteDevice(":DIAG:OPS:STAT:SUPP ON");

            // The gain arrays are written back later, and the frequency tables are only read. Each
            // gain array is indexed in step with its frequency table.
            this.mFracNFmCalArray = GetCalArrayForReadWrite("RF: SYNTH FRN FM OB GAIN");
            this.mSumFmCalArray = GetCalArrayForReadWrite("RF: SYNTH SUM FM OB GAIN");
            this.mFracNFreqs_kHz = GetCalArrayForRead("RF: SYNTH FRN FREQ");
            this.mSumFreqs_kHz = GetCalArrayForRead("RF: SYNTH SUM FREQ");

            this.mTripleLoop = Dut.IsTripleLoop;
            // Triple loop sets elements 9 and 10 to 2.0. UserCleanup returns 10 to 1.0 and leaves
            // 9 at 2.0.
            if (mTripleLoop)
            {
                // Set sloppiness levels max for doing the FracN cal (especially needed for EXT VCO cals)
                this.Dut.WriteCal("RF: SYNTH MISC", 9, 2.0);
                this.Dut.WriteCal("RF: SYNTH MISC", 10, 2.0);
            }
            else
            {
                this.Dut.WriteCal("RF: SYNTH MISC", 9, 1.0);
                this.Dut.WriteCal("RF: SYNTH MISC", 10, 1.0);
            }
            this.Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3.0e6);

            // Makes the cal writes above take effect before the reset and the measurements.
            this.Dut.RefreshCals();

            // Setup Front-panel RF channel
            if (!this.AbortRequested)
            {
                this.Dut.Reset();

                if (MxgUtilities.isRf(this.Dut))
                    this.Dut.Frequency_MHz = 1000;
                else
                    this.Dut.Frequency_MHz = 6000;

                this.Dut.Amplitude_dBm = 0;
                this.Dut.RFState = true;

                this.IncrementProgress();
            }

            // Setup SpecAnalyzer
            if (!this.AbortRequested)
            {
                this.mSpecAnalyzer.Reset();
                this.mSpecAnalyzer.SweepContinuousState = false; // for external solution only
                this.mSpecAnalyzer.Frequency_MHz = 3000;
                this.mSpecAnalyzer.FrequencySpan_MHz = 0.1;
                this.mSpecAnalyzer.ReferenceLevel_dBm = 5;
                this.mSpecAnalyzer.ResolutionBandwidth_MHz = -1;
                this.mSpecAnalyzer.NumAverages = 4;
                this.mSpecAnalyzer.InternalReferenceState = true;
                this.mSpecAnalyzer.InternalReferenceOutState = true;

                this.IncrementProgress();
            }
			this.Dut.WriteDevice("ROSC:SOURCE:AUTO ON");

			#region Waiting on Reference

			// Wait on UUT to sense the external 10 MHz reference.
			this.Dut.OperationComplete();
			// Polls for up to 5 s; the reference counts as sensed once the DUT stops reporting its
			// internal reference.
			DateTime timeOut = DateTime.Now.Add(new TimeSpan(0, 0, 5));
			bool isRefSensed;
			do { isRefSensed = !this.Dut.InternalFrequencyReference; } while (!isRefSensed && (DateTime.Now.CompareTo(timeOut) < 0));

			if (!isRefSensed)
			{
				throw new Exception("DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.");
			}
			#endregion
		}

        protected override void UserCleanup()
        {
            base.UserCleanup();

            // Do this first to get the synth loop gain back to a reasonable value before we do any wider pokes.
            this.Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.CalDefaults_SynthBandcrossFreq[11]);

            // Restore sloppiness levels
            if (this.mTripleLoop)
            {
                this.Dut.WriteCal("RF: SYNTH MISC", 9, 2.0);
                this.Dut.WriteCal("RF: SYNTH MISC", 10, 1.0);
            }
            else
            {
                this.Dut.WriteCal("RF: SYNTH MISC", 9, 1.0);
                this.Dut.WriteCal("RF: SYNTH MISC", 10, 1.0);
            }

            this.Dut.RefreshCals();
            this.Dut.FlushCal();    // use this after all cals are complete.

            // Do this last, because it is the only way to turn off diagnostics mode after cal is complete
            this.Dut.WriteDevice(":DIAG:OPS:STAT:SUPP OFF");
            this.Dut.Reset();

            this.CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(params Object[] vars)
        {
            this.Status = PrimaryOutcome.Pass;

            bool success = true;

            // One step for DefaultCalArrays plus one per frequency per pass. Triple loop runs two
            // passes per table, so 10 FracN and 12 Sum frequencies give 1 + 20 + 24 = 45 steps.
            // Otherwise only the Sum Bessel pass runs.
            if (this.mTripleLoop)
            {
                // This cal computes
                // "RF: SYNTH FRN FM OB GAIN", frn values (done if second pass)
                // "RF: SYNTH SUM FM OB GAIN", sum values (done in all passes), also computes Frn values as an intermediate step
                this.SetProgressBarTotalSteps(1 + (2 * this.mFracNFreqs_kHz.Count) + (2 * this.mSumFreqs_kHz.Count));
            }
            else
            {
                this.SetProgressBarTotalSteps(1 + this.mSumFreqs_kHz.Count);
            }

            // Zero out the cal arrays, disables the FM feedback circuit, to yield maximum deviation in the modulated
            // output signal, needed for both the initial DC calibration stage and the secondary Bessel Null Calibration.
            if (!this.AbortRequested)
            {
                // Must run first: SetSynthFreq reads both gain arrays, so zeroing them gives every
                // pass a known start. Running FracN before Sum lets the Sum passes use the new
                // FracN gains.
                DefaultCalArrays();
                this.IncrementProgress();
            }

            if (!this.AbortRequested && this.mTripleLoop)
            {
                // The call sits left of & so it always runs once reached. Later stages are skipped
                // after a failure only when ReturnImmediatelyUponFailure is set.
                success = CalFrnModUsingDC() & success;
                this.Dut.RefreshCals();
            }

            if (!this.AbortRequested && (!this.ReturnImmediatelyUponFailure || success) && this.mTripleLoop)
            {
                success = CalSumModUsingDC() & success;
                this.Dut.RefreshCals();
            }

            // Run the Bessel null calibration. The initial pass resulted in errors (too high and too low in
            // amplitude for fine tuning algorithm). This section both does a new pass with an evaluated starting
            // point as well as do a FracN cal at points which needed re-evaluation.
            // It is also important to use the new deviation (2.40466 * current modulation rate) to calibrate the Mod in this pass, because
            // it yields a better result.
            if (!this.AbortRequested && (!this.ReturnImmediatelyUponFailure || success) && this.mTripleLoop)
            {
                success = CalFracNModUsingBesselNull() & success;
                this.Dut.RefreshCals();
            }
            // Runs on every unit; on non-triple-loop units this is the only calibration stage.
            if (!this.AbortRequested && (!this.ReturnImmediatelyUponFailure || success))
            {
                success = CalSumModUsingBesselNull() & success;
                this.Dut.RefreshCals();
            }

            // Set the program status before exiting, pass or we already failed.
            if (this.AbortRequested)
            {
                this.Status = PrimaryOutcome.NotTested;
            }
            else if (!success)
            {
                this.Status = PrimaryOutcome.Failed;
            }
            else
            {
                this.Status = PrimaryOutcome.Completed;
            }

            return this.Status;
        }

        #endregion

        #region Calibration Functions

        // Sets FM gains to default calibration values
        private void DefaultCalArrays()
        {
            // Each gain array must hold at least as many entries as its frequency table.
            int calCount = this.mSumFreqs_kHz.Count;
            for (int i = 0; i < calCount; ++i)
            {
                this.mSumFmCalArray[i] = 0;
            }
            this.Dut.WriteCalArray("RF: SYNTH SUM FM OB GAIN", this.mSumFmCalArray);

            if (Dut.IsTripleLoop)
            {
                calCount = this.mFracNFreqs_kHz.Count;
                for (int i = 0; i < calCount; ++i)
                {
                    this.mFracNFmCalArray[i] = 0;
                }
                this.Dut.WriteCalArray("RF: SYNTH FRN FM OB GAIN", this.mFracNFmCalArray);
            }

            this.Dut.RefreshCals();
        }

        // Performs FracN OOB FM Gain using the Bessel Null method; which is the second cal stage in
        // computing the OOB FM Gain. This method uses the FrN values computed in the previous cal (DC calibration),
        // to get closer to the magic Bessel null.
        private bool CalFracNModUsingBesselNull()
        {
            bool calSuccess = true;

            double modRate = 300e3; // Set this to 300 kHz,(2x our default mod rate) of 150 kHz for Bessel Null cal of FracN
            // 300e3 * 2.40466 = 721398 Hz, the deviation that puts the carrier at the first Bessel
            // null for this rate.
            double modDev = modRate * 2.40466;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format("Calibrating the FracN OOB FM using Bessel null method with a rate of {0} kHz and a deviation of {1} kHz", modRate / 1e3, modDev / 1e3));

            // Adjust span so that at least three data points are on the display
            this.mSpecAnalyzer.FrequencySpan_MHz = modRate / 2 / 1e6;
            // The span is half the rate: 0.15 MHz here, not above 0.4119 MHz, so the FFT sweep is
            // used.
            this.mSpecAnalyzer.SweepType = (this.mSpecAnalyzer.FrequencySpan_MHz > 0.4119) ? "SWE" : "FFT";
            this.mSpecAnalyzer.TimeOut_ms = 15000;

            // Front panel FracN frequencies
            List<double> fracnFreqs = new List<double>();

            // Determine where the actual initial guesses for the tuning fine will be placed; which will hopefully
            // be close, and verify that all guesses have already been made.
            List<double> frnFreqs = new List<double>();
            Dut.WriteDevice(":DIAG:SYNT:FREQ 3e9");
            Dut.WriteDevice(":DIAG:FMWR:TEST? 3153,0,0,''");
            double frn0Freq_kHz = Convert.ToDouble(Dut.ReadDevice(), CultureInfo.InvariantCulture) * 1e3;
            double actFreq = 3e9 - frn0Freq_kHz;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "F: frnFreq,actFreq,fpFreq,vtune");

            foreach (double frn_kHz in this.mFracNFreqs_kHz)
            {
                double fpFreq_kHz = frn_kHz;
                double frnFreq = fpFreq_kHz * 1e3;

                // The 3e9 terms cancel, so guess = frnFreq / 16 + frn0Freq_kHz. Each 16 Hz step in
                // frnFreq moves guess by 1 Hz.
                double guess = 3e9 + (frnFreq / 16.0 - actFreq);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("{0:g},{1:g},{2:g}", guess, frnFreq, actFreq));
                frnFreqs.Add(guess);
                fracnFreqs.Add(frnFreq);
            }

            Dut.WriteDevice("FM:SOUR FUNC1");
            Dut.WriteDevice("FM:INT:FUNC1:FREQ " + modRate);
            Dut.WriteDevice("FM:INT:FUNC1:SHAPE SINE");
            Dut.WriteDevice("FM:DEV 10e3");
            Dut.WriteDevice("FM:STAT 1");

            // Create a graph
            IXYGraphProperties iGraphProperties = this.GraphingService.GetGraphProperties();
            IXYCurveProperties iCurveProperties = this.GraphingService.GetCurveProperties();

            iCurveProperties.Color = Color.Green;
            iCurveProperties.SymbolType = SymbolType.Square;
            iCurveProperties.Label = "FracN OOB FM Gain";

            iGraphProperties.Name = "FracN OOB FM Gain (Bessel)";
            iGraphProperties.Title = "Second Pass: FracN OOB FM Gain using Bessel null method";
            iGraphProperties.YAxisLabel = "Gain";
            iGraphProperties.XAxisLabel = "Frequency (MHz)";
            iGraphProperties.XAxisMin = fracnFreqs[0] / 1e6;
            iGraphProperties.XAxisMax = fracnFreqs[fracnFreqs.Count - 1] / 1e6;
            iGraphProperties.YAxisMaxAutoScale = true;
            iGraphProperties.YAxisMinAutoScale = true;
            iGraphProperties.CurveColorAutoMode = false;
            iGraphProperties.SymbolTypeAutoMode = false;
            this.GraphingService.PlotCurveOnGraph(iGraphProperties, iCurveProperties);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format("{0,15}   {1,15}", "Frn Freq (MHz)", "Cal Value"));

            // 721398 is below 1.25e6, so this passes dev = 721398 * 16 = 11542368 with wideFm
            // false.
            calSuccess &= CalModUsingBesselNull(frnFreqs, fracnFreqs, this.mFracNFmCalArray, FmOobGainSetting.VcoLoop.FracN, (modDev > 1.25e6) ? modDev : (modDev * 16.0), (modDev > 1.25e6), iGraphProperties, iCurveProperties);

            // Assumes fracnFreqs and the cal array have the same length. Gains are reported scaled
            // by 1e9 and pass only from 1 to 15.
            for (int i = 0; i < this.mFracNFmCalArray.Count; i++)
            {
                this.UpdateFrequencyIndexedResult("RF: SYNTH FRN FM OB GAIN (Bessel null)", fracnFreqs[i] / 1e6, this.mFracNFmCalArray[i] * 1e9, "", 15, 1.0);

                if ((this.mFracNFmCalArray[i] * 1e9 > 15) || (this.mFracNFmCalArray[i] * 1e9 < 1.0))
                {
                    calSuccess = false; // flag that the cal failed.
                }
            }

            // On abort the gains already in the in-memory array are neither written to the DUT nor
            // saved with the graph.
            if (this.AbortRequested)
            {
                this.GraphingService.CloseGraph(iGraphProperties);
                return false;
            }

            this.Dut.WriteCalArray("RF: SYNTH FRN FM OB GAIN", this.mFracNFmCalArray);
            this.GraphingService.SaveGraphToFile(iGraphProperties, true);
            this.GraphingService.CloseGraph(iGraphProperties);

            return calSuccess;
        }

        // Performs SUM OOB FM Gain using the Bessel Null method; which is the second cal stage in
        // computing the OOB FM Gain. This method uses the Sum values computed in the previous cal (DC calibration),
        // to get closer to the magic Bessel null.
        private bool CalSumModUsingBesselNull()
        {
            bool calSuccess = true;

            double modRate;
            double modDev;
            // Both rates give deviations above 1.25e6 (2404660 and 6011650). wideFm is therefore
            // always true in this pass, and dev is used unscaled.
            if (Dut.IsSingleLoop)
            {
                modRate = 1.0e06;
                modDev = modRate * 2.40466;
            }
            else
            {
                modRate = 2.5e6;
                modDev = modRate * 2.40466;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format("Calibrating the Sum OOB FM using Bessel null method with a rate of {0} kHz and a deviation of {1} kHz", modRate / 1e3, modDev / 1e3));

            // Adjust span so that at least three data points are on the display
            this.mSpecAnalyzer.FrequencySpan_MHz = modRate / 2 / 1e6;
            // A 1 MHz rate gives a 0.5 MHz span and 2.5 MHz gives 1.25 MHz. Both are above 0.4119
            // MHz, so the swept mode is used.
            this.mSpecAnalyzer.SweepType = (this.mSpecAnalyzer.FrequencySpan_MHz > 0.4119) ? "SWE" : "FFT";
            this.mSpecAnalyzer.TimeOut_ms = 15000;

            // Convert front panel sum frequencies to actual sum frequencies
            List<double> sumFreqs = new List<double>();

            foreach (double sum_kHz in this.mSumFreqs_kHz)
            {
                double fpFreq_kHz = sum_kHz;
                sumFreqs.Add(fpFreq_kHz * 1e3);
            }

            Dut.WriteDevice("FM:SOUR FUNC1");
            Dut.WriteDevice("FM:INT:FUNC1:FREQ " + modRate);
            Dut.WriteDevice("FM:INT:FUNC1:SHAPE SINE");
            Dut.WriteDevice("FM:DEV 1.25e6");
            Dut.WriteDevice("FM:STAT 1");

            // Create a graph
            IXYGraphProperties iGraphProperties = this.GraphingService.GetGraphProperties();
            IXYCurveProperties iCurveProperties = this.GraphingService.GetCurveProperties();

            iCurveProperties.Color = Color.Green;
            iCurveProperties.SymbolType = SymbolType.Square;
            iCurveProperties.Label = "Sum OOB FM Gain";

            iGraphProperties.Name = "Sum OOB FM Gain (Bessel)";
            if (mTripleLoop)
                iGraphProperties.Title = "Second Pass: Sum OOB FM Gain using Bessel null method";
            else
                iGraphProperties.Title = "Sum OOB FM Gain using Bessel null method";
            iGraphProperties.YAxisLabel = "Gain";
            iGraphProperties.XAxisLabel = "Frequency (MHz)";
            iGraphProperties.XAxisMin = sumFreqs[0] / 1e6;
            iGraphProperties.XAxisMax = sumFreqs[sumFreqs.Count - 1] / 1e6;
            iGraphProperties.YAxisMaxAutoScale = true;
            iGraphProperties.YAxisMinAutoScale = true;
            iGraphProperties.CurveColorAutoMode = false;
            iGraphProperties.SymbolTypeAutoMode = false;
            this.GraphingService.PlotCurveOnGraph(iGraphProperties, iCurveProperties);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format("{0,15}   {1,15}", "Sum Freq (MHz)", "Cal Value"));

            calSuccess &= CalModUsingBesselNull(sumFreqs, sumFreqs, this.mSumFmCalArray, FmOobGainSetting.VcoLoop.Sum, modDev, (modDev > 1.25e6), iGraphProperties, iCurveProperties);

            for (int i = 0; i < this.mSumFmCalArray.Count; i++)
            {
                this.UpdateFrequencyIndexedResult("RF: SYNTH SUM FM OB GAIN (Bessel null)", sumFreqs[i] / 1e6, this.mSumFmCalArray[i] * 1e9, "", 15, 1.0);

                if ((this.mSumFmCalArray[i] * 1e9 > 15) || (this.mSumFmCalArray[i] * 1e9 < 1.0))
                {
                    calSuccess = false; // flag that the cal failed.
                }
            }

            if (this.AbortRequested)
            {
                this.GraphingService.CloseGraph(iGraphProperties);
                return false;
            }

            this.Dut.WriteCalArray("RF: SYNTH SUM FM OB GAIN", this.mSumFmCalArray);
            this.GraphingService.SaveGraphToFile(iGraphProperties, true);
            this.GraphingService.CloseGraph(iGraphProperties);

            return calSuccess;
        }

        /// <summary>
        /// For each frequency, tunes the loop's FM gain setting until the carrier at freq reaches a
        /// minimum on the spectrum analyzer, then stores setting / dev. The FM carrier vanishes
        /// when deviation / rate equals 2.40466, the first zero of the Bessel function J0, so the
        /// minimum marks the setting that yields exactly dev. frontPanelFreqs and vcoFreqs are
        /// index-aligned, and fmGains must be at least as long.
        /// </summary>
        private bool CalModUsingBesselNull(
            List<double> frontPanelFreqs,
            List<double> vcoFreqs,
            List<double> fmGains,
            FmOobGainSetting.VcoLoop loop,
            double dev,
            bool wideFm,
            IXYGraphProperties graph,
            IXYCurveProperties curve)
        {
            // guess carries from one frequency to the next, so FindGainEstimate starts from the
            // previous result.
            double guess = 5e-2; // Maximum initial guess. Limit is changed, when making decreases, for each subsequent frequency.
            double measurement = 0;
            bool calSuccess = true;

            // Instantiate Objects needed for cal
            FmOobGainSetting fmGainSettingObj = new FmOobGainSetting(this.Dut, loop, false, guess, 0, 1.0, 1.52587890625e-5);
            SpecAnalyzerMeas SpecAnalyzerObj = new SpecAnalyzerMeas(this.mSpecAnalyzer, "SA Frequency Measurement", measurement, 100, 10, true, "Off", "Normal");
            FindMinMaxIteration iterationObj = new FindMinMaxIteration("FindMinMax Iteration - FM OB Gain", fmGainSettingObj, SpecAnalyzerObj, guess, measurement, 1e-6, false, 35);

            for (int idx = 0; idx < frontPanelFreqs.Count; ++idx)
            {
                double freq = frontPanelFreqs[idx];
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format(
                    "Current freq:  {0,15:g}", vcoFreqs[idx] / 1e6));

                // Same frequency-setting retry as in CalModUsingDC: at most four attempts, then
                // continue.
                int trys = 0;
                do
                {
                    SetSynthFreq(freq, loop, dev, wideFm);
                    MiscUtils.sleep(100); // it takes a bit of time for the circuits to respond.
                } while ((((uint)this.Dut.ReadLatch("RF: INT_CONDITION") & 0xF8) != 0xF8) && (trys++ < 3));

                // Do the cal for this frequency a maximum of 3 times.
                bool success;
                // Up to three attempts per frequency (trys 0, 1, 2).
                trys = 0;
                do
                {
                    // Adjust the the SA freqency
                    this.mSpecAnalyzer.Frequency_MHz = freq / 1e6; // in MHz

                    // Make estimate for FM Gain
                    if (trys != 0)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format("The previous iteration failed ({0} MHz).  Will repeat again.", freq / 1e6));
                    }
                    // On triple-loop units the first attempt reuses the DC-pass gain, turned back
                    // into a setting with the current dev. Retries, and non-triple-loop units,
                    // search with FindGainEstimate instead.
                    if (mTripleLoop && trys == 0)
                    {
                        // first guess will be relatively close, so no need to do FindGainEstimate
                        guess = fmGains[idx] * dev; // use this guess for 2nd time through
                    }
                    else
                    {
                        guess = FindGainEstimate(freq, dev, guess, fmGainSettingObj, wideFm);
                    }

                    // Apply the FM Gain Setting, and note that the zero gain is no longer applied
                    fmGainSettingObj.ApplySetting(1.0e-5);

                    // Wait a bit for change to stabilize
                    MiscUtils.sleep(1000);
                    // With the near-zero setting the carrier should be strong. Below -65 dBm the
                    // signal is treated as lost, and the frequency fails at once without a retry.
                    measurement = SpecAnalyzerObj.MakeMeas();
                    // Check the measured value
                    if (measurement < -65)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "Seems the signal got lost.  Signal amplitude is too low when OOB gain set to 0." +
                            "\nFrequency = " + freq / 1e6 + " MHz .... Measured Power = " + measurement + " dBm.");
                        success = false;
                        break;
                    }

                    // Apply the FM Gain Setting
                    fmGainSettingObj.ApplySetting(guess);

                    // Wait a bit for change to stabilize
                    MiscUtils.sleep(1000);

                    // Adjust Iteration Limits
                    iterationObj.SettingLowerLimit = MiscUtils.clip(guess * 0.5, 0, 1.0);
                    // The search window is 50 % to 110 % of the estimate, clipped to [0, 1].
                    // Example: guess 0.2 gives 0.1 to 0.22.
                    iterationObj.SettingUpperLimit = MiscUtils.clip(guess * 1.1, 0, 1.0);

                    // Perform the iteration
                    int stop_reason;
                    int overrange;
                    success = true;
                    if (!IterationRoutines.findMinMax(iterationObj, out stop_reason, out overrange))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "ERROR --- Error occurred in findMinMax.");
                        success = false;
                    }
                    else
                    {
                        // ASG went FUR if Abort Requested. Not going to record value.
                        if (this.AbortRequested) break;

                        // Check to see if the minimum was close to what we wanted. If not, repeat iterations.
                        if (iterationObj.MakeMeas() > -55.0)
                        {
                            // A minimum above -55 dBm gets one more search with the same window.
                            // After it, anything above -40 dBm fails the attempt.
                            if (!IterationRoutines.findMinMax(iterationObj, out stop_reason, out overrange))
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "ERROR --- Error occurred in findMinMax.");
                                success = false;
                            }
                            else
                            {
                                measurement = iterationObj.MakeMeas();
                                if (measurement > -40)
                                {
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format(
                                        "\n\nFAIL - Desired Bessel null of -40 dBc not achieved.\nFrequency (MHz): {0:g}\nLevel (dBm): {1:g}",
                                        freq / 1e6, measurement));
                                    success = false;
                                }
                            }
                        }

                        if (success == true)
                        {
                            // Only a successful attempt updates guess; a failed one leaves the
                            // estimate for the retry.
                            guess = iterationObj.SettingValue; // grab minimum.
                        }
                    }

                } while (!success && (trys++ < 2) && !this.AbortRequested);

                // Stop if abort requested.
                if (this.AbortRequested) break;

                double val;
                if (!success)
                {
                    // Reported as -1 after scaling by 1e9, below the lower limit of 1, so the
                    // caller also flags this frequency.
                    val = -1e-9;
                }
                else
                {
                    // Example: setting 0.1 with dev 11542368 gives about 8.66e-9, reported as
                    // 8.66.
                    val = guess / dev;
                }


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format(
                    "Last freq:  {0,15:g}   {1,15:e}{2}\n", vcoFreqs[idx] / 1e6, val,
                    success == true ? "" : "   FAIL"));
                fmGains[idx] = val;

                // Graph the value.
                this.GraphingService.AddPointToCurve(graph, curve, vcoFreqs[idx] / 1e6, val);

                calSuccess &= success;

                // Up date progress bar.
                this.IncrementProgress();

                // Stop if abort requested.
                if (this.AbortRequested) break;

                if (this.ReturnImmediatelyUponFailure && !calSuccess)
                {
                    break; // quit attempting the remainder of the numbers.
                }
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, "");
            return calSuccess && !this.AbortRequested;
        }

        // Use initial guess and work up from that point. If an improvement is made,
        // adjust the limit for 0.05 to roughly the new minimum value.
        private double FindGainEstimate(double frequency, double dev, double initialGuess, FmOobGainSetting fmGainSettingObj, bool wideFm)
        {
            // Estimates the gain setting by steering the tune voltage at frequency back to its
            // reading with FM-cal scale and offset zeroed, starting from initialGuess. Falls back
            // to initialGuess if that search fails. The scale and offset latches and
            // ZeroInbandGain are put back before returning. The limits set here stay on
            // fmGainSettingObj.
            double gainEstimate = initialGuess;
            double measurement = 0;

            // Which VCO Tune node to use
            string tuneLatch;
            if (fmGainSettingObj.Loop == FmOobGainSetting.VcoLoop.FracN)
                tuneLatch = "RF: FRACN_VCO_TUNE";
            else
                tuneLatch = "RF: INT_SUM2";

            // Turn off any cal for residual offset and residual gain. This will set them to a known state.
            uint originalFmCalScaleSetting = (uint)this.Dut.ReadLatch("RF: FM_CAL_SCALE");
            uint originalFmCalOffsetSetting = (uint)this.Dut.ReadLatch("RF: FM_CAL_OFFSET");

            bool originalZeroInbandState = fmGainSettingObj.ZeroInbandGain;

            fmGainSettingObj.ZeroInbandGain = false;

            // Setup parameters to use the large signal gain above 1 kHz.  May fail for setting of
            // value and also hang.
            fmGainSettingObj.SettingLowerLimit = 1e-9;
            fmGainSettingObj.SettingUpperLimit = 0.99999;
            AbusMeas vtuneMeasObj = new AbusMeas(this.Dut, tuneLatch, measurement, 100, 20, 4096);

            int trys = 0;
            do
            {
                SetSynthFreq(frequency, fmGainSettingObj.Loop, dev, wideFm);
                MiscUtils.sleep(100); // it takes a bit of time for the circuits to respond.
            } while ((((uint)this.Dut.ReadLatch("RF: INT_CONDITION") & 0xF8) != 0xF8) && (trys++ < 3));

            // Apply setting for Scale and Offset after slope is found, and they seem to behave now as
            // intended
            this.Dut.WriteLatch("RF: FM_CAL_SCALE", 0);
            this.Dut.WriteLatch("RF: FM_CAL_OFFSET", 0);

            MiscUtils.sleep(100);
            // Must be read before the offset moves to mid-scale below, because the search steers
            // back to this value.
            double zeroMeas = vtuneMeasObj.MakeMeas();

            // Tune for Frn Gains
            MinimizeOffsetIteration iterObj = new MinimizeOffsetIteration(
                "Tune Gain for " + fmGainSettingObj.Loop,
                fmGainSettingObj, vtuneMeasObj, gainEstimate, measurement, zeroMeas, 1e-3,
                0, 35);

            // Apply offset to the UUTs sumOffset
            this.Dut.WriteLatch("RF: FM_CAL_OFFSET", MxgUtilities.UINT16_MAX / 2);

            // Run the iteration
            int stopReason, overRange;

            if (!IterationRoutines.minimizeOffset(iterObj, out stopReason, out overRange))
            {
                // If the iteration fails to find a value within the tolerance, set the gain to the initial value.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
                    "ERROR occurred while finding a best guess for the gain at frequency of " + (frequency / 1.0e6) + " MHz.  Will use initial guess of " + initialGuess + ".");
                gainEstimate = initialGuess;
            }

            // Return the value.
            else
            {
                gainEstimate = iterObj.SettingValue;
            }
            // Restore Inband Gain Setting
            fmGainSettingObj.ZeroInbandGain = originalZeroInbandState;

            // Restore the original cal scale and offset
            this.Dut.WriteLatch("RF: FM_CAL_SCALE", originalFmCalScaleSetting);
            this.Dut.WriteLatch("RF: FM_CAL_OFFSET", originalFmCalOffsetSetting);

            return gainEstimate;
        }

        // Performs Frn OOB FM Gain using the Direct Current method; which is the first cal stage in
        // computing the OOB FM Gain. This method gets the FrN values as an intermediate step, which
        // will be needed to determine the FrN FM OOB Gain
        private bool CalFrnModUsingDC()
        {
            bool calSuccess = true;
            string vtuneAbus = "RF: FRACN_VCO_TUNE";
            string tuneCmd = ":DIAG:FMWR:TEST 3106,0,{0:e},''";
            double modDev = 1e6;

            LoggingUtils.WriteTextBasedOnVerbosity(
                LogVerbosityEnum.Minimum,
                string.Format("Calibrating the FracN OOB FM using DC method with a deviation of {0} kHz", modDev / 1e3));

            // Convert front panel frn frequencies to actual frn frequencies
            List<double> fracnFreqs = new List<double>();

            Dut.WriteDevice(":DIAG:SYNT:FREQ 3e9");
            Dut.WriteDevice(":DIAG:FMWR:TEST? 3153,0,0,''");
            double frn0Freq_khz = Convert.ToDouble(Dut.ReadDevice(), CultureInfo.InvariantCulture) * 1000;
            double actFreq = 3e9 - frn0Freq_khz;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "F: frnFreq,actFreq,fpFreq,vtune");
            List<double> frnFreqs = new List<double>();

            foreach (double frn_kHz in this.mFracNFreqs_kHz)
            {
                double fpFreq_kHz = frn_kHz;
                double frnFreq = fpFreq_kHz * 1e3;

                // Same mapping as in the Bessel pass: guess = frnFreq / 16 + frn0Freq_khz.
                double guess = 3e9 + (frnFreq / 16.0 - actFreq);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("{0:g},{1:g},{2:g}", guess, frnFreq, actFreq)); 
                frnFreqs.Add(guess);
                fracnFreqs.Add(frnFreq);
            }

            Dut.WriteDevice("FM:DEV 1.25e6");
            Dut.WriteDevice("FM:STAT 1");

            // Create a graph
            IXYGraphProperties iGraphProperties = this.GraphingService.GetGraphProperties();
            IXYCurveProperties iCurveProperties = this.GraphingService.GetCurveProperties();

            iCurveProperties.Color = Color.Green;
            iCurveProperties.SymbolType = SymbolType.Square;
            iCurveProperties.Label = "FracN OOB FM Gain";

            iGraphProperties.Name = "FracN OOB FM Gain (DC)";
            iGraphProperties.Title = "First Pass: FracN OOB FM Gain using DC method";
            iGraphProperties.YAxisLabel = "Gain";
            iGraphProperties.XAxisLabel = "Frequency (MHz)";
            iGraphProperties.XAxisMin = fracnFreqs[0] / 1e6;
            iGraphProperties.XAxisMax = fracnFreqs[fracnFreqs.Count - 1] / 1e6;
            iGraphProperties.YAxisMaxAutoScale = true;
            iGraphProperties.YAxisMinAutoScale = true;
            iGraphProperties.CurveColorAutoMode = false;
            iGraphProperties.SymbolTypeAutoMode = false;
            this.GraphingService.PlotCurveOnGraph(iGraphProperties, iCurveProperties);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format("{0,15}   {1,10}   {2,10}   {3,15}", "Frn Freq (MHz)", "Vtune CW", "Vtune FM", "Cal Value"));

            // 1e6 is not above 1.25e6, so the FracN DC pass runs narrow with dev = 16e6.
            calSuccess &= CalModUsingDC(frnFreqs, fracnFreqs, this.mFracNFmCalArray, FmOobGainSetting.VcoLoop.FracN, vtuneAbus, tuneCmd, (modDev > 1.25e6) ? modDev : (modDev * 16.0), (modDev > 1.25e6), iGraphProperties, iCurveProperties);

            for (int i = 0; i < this.mFracNFmCalArray.Count; i++)
            {
                // The DC pass accepts a wider range than the Bessel pass: 0.001 to 100 after
                // scaling by 1e9.
                this.UpdateFrequencyIndexedResult("RF: SYNTH FRN FM OB GAIN (DC)", fracnFreqs[i] / 1e6, this.mFracNFmCalArray[i] * 1e9, "", 100, 0.001);

                if ((this.mFracNFmCalArray[i] * 1e9 > 100) || (this.mFracNFmCalArray[i] * 1e9 < 0.001))
                {
                    calSuccess = false; // flag that the cal failed.
                }
            }

            if (this.AbortRequested)
            {
                this.GraphingService.CloseGraph(iGraphProperties);
                return false;
            }

            this.Dut.WriteCalArray("RF: SYNTH FRN FM OB GAIN", this.mFracNFmCalArray);
            this.GraphingService.SaveGraphToFile(iGraphProperties, true);
            this.GraphingService.CloseGraph(iGraphProperties);

            return calSuccess;
        }

        // Performs Sum OOB FM Gain using the Direct Current method; which is the first cal stage in
        // computing the OOB FM Gain
        private bool CalSumModUsingDC()
        {
            bool calSuccess = true;
            string vtuneAbus = "RF: INT_SUM2";
            string tuneCmd = ":DIAG:FMWR:TEST 3107,0,{0:e},''";
            double modDev = 10e6;

            LoggingUtils.WriteTextBasedOnVerbosity(
                LogVerbosityEnum.Minimum,
                string.Format("Calibrating the Sum OOB FM using DC method with a deviation of {0} kHz", modDev / 1e3));

            // Convert front panel sum frequencies to actual sum frequencies
            List<double> sumFreqs = new List<double>();

            foreach (double sum_kHz in this.mSumFreqs_kHz)
            {
                double fpFreq_kHz = sum_kHz;
                sumFreqs.Add(fpFreq_kHz * 1e3);
            }

            Dut.WriteDevice("FM:DEV 1.25e6");
            Dut.WriteDevice("FM:STAT 1");

            // Create a graph
            IXYGraphProperties iGraphProperties = this.GraphingService.GetGraphProperties();
            IXYCurveProperties iCurveProperties = this.GraphingService.GetCurveProperties();

            iCurveProperties.Color = Color.Green;
            iCurveProperties.SymbolType = SymbolType.Square;
            iCurveProperties.Label = "Sum OOB FM Gain";

            iGraphProperties.Name = "Sum OOB FM Gain (DC)";
            iGraphProperties.Title = "First Pass: Sum OOB FM Gain using DC method";
            iGraphProperties.YAxisLabel = "Gain";
            iGraphProperties.XAxisLabel = "Frequency (MHz)";
            iGraphProperties.XAxisMin = sumFreqs[0] / 1e6;
            iGraphProperties.XAxisMax = sumFreqs[sumFreqs.Count - 1] / 1e6;
            iGraphProperties.YAxisMaxAutoScale = true;
            iGraphProperties.YAxisMinAutoScale = true;
            iGraphProperties.CurveColorAutoMode = false;
            iGraphProperties.SymbolTypeAutoMode = false;
            this.GraphingService.PlotCurveOnGraph(iGraphProperties, iCurveProperties);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format("{0,15}   {1,10}   {2,10}   {3,15}", "Sum Freq (MHz)", "Vtune CW", "Vtune FM", "Cal Value"));

            // 10e6 is above 1.25e6, so the Sum DC pass runs wide with dev = 10e6 unscaled.
            calSuccess &= CalModUsingDC(sumFreqs, sumFreqs, this.mSumFmCalArray, FmOobGainSetting.VcoLoop.Sum, vtuneAbus, tuneCmd, modDev, (modDev > 1.25e6), iGraphProperties, iCurveProperties);

            for (int i = 0; i < this.mSumFmCalArray.Count; i++)
            {
                this.UpdateFrequencyIndexedResult("RF: SYNTH SUM FM OB GAIN (DC)", sumFreqs[i] / 1e6, this.mSumFmCalArray[i] * 1e9, "", 100, 0.001);

                if ((this.mSumFmCalArray[i] * 1e9 > 100) || (this.mSumFmCalArray[i] * 1e9 < 0.001))
                {
                    calSuccess = false; // flag that the cal failed.
                }
            }

            if (this.AbortRequested)
            {
                this.GraphingService.CloseGraph(iGraphProperties);
                return false;
            }

            this.Dut.WriteCalArray("RF: SYNTH SUM FM OB GAIN", this.mSumFmCalArray);
            this.GraphingService.SaveGraphToFile(iGraphProperties, true);
            this.GraphingService.CloseGraph(iGraphProperties);

            return calSuccess;
        }

        /// <summary>
        /// For each frequency, reads the tune voltage with FM-cal scale and offset zeroed as the
        /// target. It then tunes the loop's FM setting until the tune voltage returns to it, and
        /// stores setting / dev as the gain. frontPanelFreqs and vcoFreqs are index-aligned, and
        /// fmGains must be at least as long.
        /// </summary>
        private bool CalModUsingDC(
            List<double> frontPanelFreqs,
            List<double> vcoFreqs,
            List<double> fmGains,
            FmOobGainSetting.VcoLoop loop,
            string vtuneAbus,
            string tuneCommand,
            double dev,
            bool wideFm,
            IXYGraphProperties graph,
            IXYCurveProperties curve)
        {
            bool calSuccess = true;
            // Each frequency starts Tune from the previous frequency's result.
            double guess = 0.1;

            for (int idx = 0; idx < frontPanelFreqs.Count; ++idx)
            {
                bool success;
                double freq = frontPanelFreqs[idx];

                // Up to four attempts to set the frequency, stopping early once all bits of 0xF8
                // read back set in the condition latch. The cal goes on even if they never do.
                int trys = 0;
                do
                {
                    SetSynthFreq(freq, loop, dev, wideFm);
                    MiscUtils.sleep(100); // it takes a bit of time for the circuits to respond.
                } while ((((uint)this.Dut.ReadLatch("RF: INT_CONDITION") & 0xF8) != 0xF8) && (trys++ < 3));

                this.Dut.WriteLatch("RF: FM_CAL_SCALE", 0);
                this.Dut.WriteLatch("RF: FM_CAL_OFFSET", 0);

                MiscUtils.sleep(100); // it takes a bit of time for the circuits to respond.
                // Must be read while scale and offset are still zero.
                double target = this.Dut.ReadAbus(vtuneAbus, MxgUtilities.UINT16_MAX, 1.0, 0.0);
                this.Dut.WriteLatch("RF: FM_CAL_OFFSET", MxgUtilities.UINT16_MAX / 2); // so measurement will be correct when we go back.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format(
                    "M: {0:g},{1,8:f4}", freq, target));

                // This call will waste time if it cannot reach the target, because
                // the starting gain of 1.0 will always result in vtune = 0, and to make
                // matters worse will take the time to zoom in on tune=0 with increased
                // dev_vcotune precision.
                guess = Tune(vtuneAbus, target, tuneCommand, guess, out success);
                double vtuneMeas = this.Dut.ReadAbus(vtuneAbus, MxgUtilities.UINT16_MAX, 1.0, 0.0);
                // Example: setting 0.16 with dev 16e6 gives 1e-8, reported as 10 against limits of
                // 0.001 to 100.
                double val = guess / dev;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, string.Format(
                    "{0,15:g}   {1,10:f6}   {2,10:f6}   {3,15:e}", vcoFreqs[idx] / 1e6, target, vtuneMeas, val));
                fmGains[idx] = val;

                // Graph the value.
                this.GraphingService.AddPointToCurve(graph, curve, vcoFreqs[idx] / 1e6, val);

                // A failed Tune still stores and graphs its value; only the overall result is
                // marked failed.
                calSuccess &= success;

                // Up date progress bar.
                this.IncrementProgress();

                // Stop if abort requested.
                if (this.AbortRequested) break;

                // Check to see if should keep running.
                if (this.ReturnImmediatelyUponFailure && !calSuccess)
                {
                    break; // quit attempting the remainder of the numbers.
                }
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, "");
            return calSuccess && !this.AbortRequested;
        }

        // Support function to the OOB FM Gain algorithm
        private double Tune(string abus, double target, string tune, double startValue, out bool success)
        {
            // Secant search for the FM gain setting whose tune voltage on abus equals target. It
            // starts from a reading at setting 0 and one at startValue. It returns the best
            // setting seen, not the last one. If no reading beats the one at 0, it returns 0.
            success = true;
            // Equals 2^-16. Two successive readings closer than this count as converged.
            double scaleFromLsb = 1.52587890625e-5;
            int usingAbusLength = 1000;
            double prev = 0;

            this.Dut.WriteDevice(String.Format(CultureInfo.InvariantCulture, tune, prev));
            MiscUtils.sleep(100); // it takes a bit of time for the circuits to respond.

            double prevMeas = this.Dut.ReadAbus(abus, usingAbusLength);
            double gain = startValue;
            int cnt = 0;
            double bestGain = prev;
            double bestMeas = prevMeas;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High,
                string.Format("{0,10} {1,10} {2,10} {3,10} {4,10} {5,10} {6,5} {7,10} {8,10}",
                    "Target", "Prev", "PrevMeas", "Curr", "CurrMeas", "RelErr", "AVER", "Gain", "Next"));
            // With the cnt > 20 break below, at most 21 settings are tried after the one at 0.
            while (cnt++ <= 30)
            {
                this.Dut.WriteDevice(String.Format(CultureInfo.InvariantCulture, tune, gain));
                MiscUtils.sleep(100); // it takes a bit of time for the circuits to respond.
                double meas = this.Dut.ReadAbus(abus, usingAbusLength);
                double err = meas - target; // error

                if (Math.Abs(err) < Math.Abs(bestMeas - target)) // if better
                {
                    bestGain = gain;
                    bestMeas = meas;
                    LoggingUtils.WriteTextBasedOnVerbosity(
                        LogVerbosityEnum.High,
                        (String.Format("*** New best {0}, {1}, {2}", bestGain, bestMeas, err)));
                }

                double relErr = Math.Abs(err / target); // measure relative error

                string text = String.Format(
                    "{0,10:f6} {1,10:f6} {2,10:f6} {3,10:f6} {4,10:f6} {5,10:f6} {6,5}",
                    target, prev, prevMeas, gain, meas, relErr, usingAbusLength);

                // Success
                if ((relErr < 1e-5) || (Math.Abs(meas - prevMeas) < scaleFromLsb))
                {
                    text += "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);
                    break;
                }
                // Reached only when the two readings differ by at least scaleFromLsb, so the
                // denominator is never zero. Example: setting 0 read 0.0, setting 0.1 read 0.2,
                // target 0.5 gives slope 0.5 and next 0.25.
                double slope = (gain - prev) / (meas - prevMeas); // slope for closing in gain
                double next = prev + (target - prevMeas) * slope;

                {
                    text += String.Format(" {0,10:f6} {1,10:f6}", slope, next);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);
                }

                // If output seems to be limited, set to value that keeps device ON,
                // and declare a failed calibration
                if (next >= 1.0) // gain is >= 1
                { 
                    // A step that would leave (0, 1) ends the search as a failure; bestGain found
                    // so far is still returned.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "ERROR --- MOD GAIN >= 1");
                    success = false;
                    break;
                }

                // If output seems to be limited, set to value that keeps device ON,
                // and declare a failed calibration
                if (next <= 0.0) // gain is <= 0
                { 
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "ERROR --- MOD GAIN <= 0");
                    success = false;
                    break;
                }

                prev = gain;
                gain = next;
                prevMeas = meas;

                // Increase measurement time near desired tune value for better accuracy
                if ((relErr < 1e-2) && (usingAbusLength < 5000))
                {
                    // Readings are averaged longer as the error shrinks: 1000 samples, then 5000
                    // below 1 %, 15000 below 0.1 %, and UINT16_MAX below 0.01 %. The length only
                    // ever grows.
                    usingAbusLength = 5000;
                }
                if ((relErr < 1e-3) && (usingAbusLength < 15000))
                {
                    usingAbusLength = 15000;
                }
                if ((relErr < 1e-4) && (usingAbusLength < MxgUtilities.UINT16_MAX))
                {
                    usingAbusLength = MxgUtilities.UINT16_MAX;
                }

                // Reaching this cap does not clear success; only an out-of-range step or an abort
                // does.
                if (cnt > 20)
                {
                    break;
                }

                if (this.AbortRequested)
                {
                    break;
                }
            }

            // On abort the best setting is discarded: 0 is returned and the frequency counts as
            // failed.
            if (this.AbortRequested)
            {
                success = false;
                return 0;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format("\n{0}: tune={1} meas={2} cnt={3}", target, bestGain, bestMeas, cnt));
            return bestGain;
        }

        // Multi-purpose routine to set synthesizer output frequency.
        private void SetSynthFreq(double sumFreq, FmOobGainSetting.VcoLoop loop, double dev, bool wideFm)
        {
            // Read and written only on triple-loop units.
            uint synthLoopGain = 0;
            this.Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture, "DIAG:SYNT:FREQ {0}", sumFreq));

            // The first section sets the options to output the frequency presented by sumFreq
            if (MxgUtilities.isRf(this.Dut))
                this.Dut.WriteLatch("RF: RF_BAND_SEL", 10);
            else
            {
                this.Dut.WriteLatch("MW: FORTY_DOUBLER", 0);
                // Three bands: below 3.2 GHz, up to and including 5 GHz (the 5.000001e9 edge keeps
                // exactly 5e9 in the middle band), and above.
                if (sumFreq < 3.2e9)
                {
                    this.Dut.WriteLatch("RF: RF_BAND_SEL", 11);
                    this.Dut.WriteLatch("MW: LOB_MOD_EN_L", 0);
                    this.Dut.WriteLatch("MW: MOD_FILTER", 65);
                    this.Dut.WriteLatch("MW: MULT20_ATTEN1", 0);
                    this.Dut.WriteLatch("MW: MULT20_ATTEN2", 0);
                    this.Dut.WriteLatch("MW: MULT20_SW", 12);
                }
                else if (sumFreq < 5.000001e9)
                {
                    this.Dut.WriteLatch("RF: RF_BAND_SEL", 14);
                    this.Dut.WriteLatch("MW: LOB_MOD_EN_L", 1);
                    this.Dut.WriteLatch("MW: MOD_FILTER", 66);
                    this.Dut.WriteLatch("MW: MULT20_ATTEN1", 53);
                    this.Dut.WriteLatch("MW: MULT20_ATTEN2", 57);
                    this.Dut.WriteLatch("MW: MULT20_SW", 12);
                }
                else
                {
                    this.Dut.WriteLatch("RF: RF_BAND_SEL", 14);
                    this.Dut.WriteLatch("MW: LOB_MOD_EN_L", 1);
                    this.Dut.WriteLatch("MW: MOD_FILTER", 68);
                    this.Dut.WriteLatch("MW: MULT20_ATTEN1", 51);
                    this.Dut.WriteLatch("MW: MULT20_ATTEN2", 42);
                    this.Dut.WriteLatch("MW: MULT20_SW", 2);
                }
            }

            // This section sets up the 3 points used for the mod cal.
            if (Dut.IsTripleLoop)
            {
                synthLoopGain = (uint)this.Dut.ReadLatch("RF: SYNTH_LOOP_GAIN");

                List<double> sumFreqsList = this.mSumFreqs_kHz;
                // Returns the last table entry at or below sumFreq, or -1 when sumFreq is below
                // the first entry. The indexing below needs sumFreq inside the table range. locIdx
                // + 1 is only read when sumFreq is not an exact entry.
                int locIdx = sumFreqsList.FindLastIndex(freq_kHz => sumFreq >= freq_kHz * 1e3);

                // Picks a threshold from 62.5 MHz steps around 3 GHz; the cast truncates toward
                // zero and frqIdx / 2 is integer division. Example: sumFreq 3.1e9 gives frqIdx 1
                // (odd), so frqthres = 3.1875e9 + 1.25e8 * 0 = 3.1875e9. Sum 3.2e9 gives frqIdx 3
                // and frqthres 3.3125e9. Anything strictly between 2.9375e9 and 3.0625e9 gets
                // index 0 and 2.9375e9.
                int frqIdx = (int)((sumFreq - 3e9) / 62.5e6);
                double frqthres = ((frqIdx % 2) == 0) ? 2.9375e9 : 3.1875e9;
                frqthres += 1.25e8 * (frqIdx / 2);

                // Make any needed selections based on the current frequency
                double fracnFreq;
                if (!wideFm)
                {
                    // Narrow mode scales the distance from the threshold by 16. Example: sumFreq
                    // 3.1e9 against 3.1875e9 gives 87.5e6 * 16 = 1.4e9.
                    fracnFreq = Math.Abs(sumFreq - frqthres) * 16;
                    // Bit 0x2000 of the loop-gain latch follows wideFm: cleared here, set in the
                    // wide branch.
                    synthLoopGain = (synthLoopGain & ~0x2000u);
                }
                else
                {
                    // Wide mode adds 1 GHz to the distance instead, e.g. 87.5e6 + 1e9 = 1.0875e9.
                    fracnFreq = Math.Abs(sumFreq - frqthres) + 1e9;
                    synthLoopGain = (synthLoopGain | 0x2000u);
                }
                List<double> fracnFreqsList = mFracNFreqs_kHz;
                // Same rule for the FracN table: fracnFreq must lie between its first and last
                // entries.
                int frnLocIdx = fracnFreqsList.FindLastIndex(freq_kHz => fracnFreq >= freq_kHz * 1e3);

                uint nominalGainSetting = (uint)Dut.ReadCal("RF: SYNTH FRN LOOP GAIN", frnLocIdx);

                // Modify synthLoop bits 0-3; synthLoopGain at this point has
                //   wide band FM and wide mode isolation bits still intact.
                synthLoopGain = synthLoopGain | 0xFu;
                synthLoopGain = synthLoopGain & (nominalGainSetting | 0xFFFFFFF0u);

                Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture, ":DIAG:FRACN:FREQ {0}", fracnFreq));
				MiscUtils.sleep(500);// increase delay to ensure settling before latch changes
                this.Dut.WriteLatch("RF: SYNTH_LOOP_GAIN", synthLoopGain);

                double wideFreq, prevWideFreq;
                // FracN pass: the FracN correction uses dev, and the sum correction uses dev, or
                // dev / 16 in narrow mode. Sum pass: the reverse, with dev * 16 for the FracN
                // correction in narrow mode. Example: dev 11542368 in FracN narrow mode gives
                // prevWideFreq 721398.
                if (loop == FmOobGainSetting.VcoLoop.FracN)
                {
                    wideFreq = dev;
                    prevWideFreq = wideFm ? dev : dev / 16;
                }
                else
                {
                    wideFreq = wideFm ? dev : dev * 16;
                    prevWideFreq = dev;
                }
                // Example: wideFreq 1.25e6 gives (1.25e6 / 2.4999808e7) / 2, about 0.025.
                double sumCorrect = (wideFreq / 2.4999808e7) / 2.0;    // Sum Accelerator Setting
                double frnCorrect;                                                             // FracN Accelerator Setting
                // Comparing against double.Epsilon amounts to exact equality. An exact hit uses
                // the stored gain directly and never reads the next entry, so the last table
                // frequency needs no neighbour.
                if (Math.Abs(fracnFreq - mFracNFreqs_kHz[frnLocIdx] * 1e3) < double.Epsilon)
                {
                    // Both corrections read the gain arrays being calibrated. Gains from earlier
                    // stages, and entries already finished in the current stage, therefore shape
                    // the setup of every later frequency. After DefaultCalArrays they start at
                    // zero.
                    frnCorrect = wideFreq * mFracNFmCalArray[frnLocIdx];
                }
                else
                {
                    frnCorrect = wideFreq * MiscUtils.linearInterpolate(fracnFreq,
                        mFracNFreqs_kHz[frnLocIdx] * 1e3, mFracNFmCalArray[frnLocIdx],
                        mFracNFreqs_kHz[frnLocIdx + 1] * 1e3, mFracNFmCalArray[frnLocIdx + 1]);
                }
                double sumFreqCorrect;
                if (Math.Abs(sumFreq - mSumFreqs_kHz[locIdx] * 1e3) < double.Epsilon)
                {
                    sumFreqCorrect = prevWideFreq * mSumFmCalArray[locIdx];
                }
                else
                {
                    sumFreqCorrect = prevWideFreq * MiscUtils.linearInterpolate(sumFreq,
                        mSumFreqs_kHz[locIdx] * 1e3, mSumFmCalArray[locIdx], mSumFreqs_kHz[locIdx + 1] * 1e3, mSumFmCalArray[locIdx + 1]);
                }
                this.Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture, "DIAG:FMWR:TEST 3105, 0, {0}, \"\"", sumCorrect));
                this.Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture, "DIAG:FMWR:TEST 3106, 0, {0}, \"\"", frnCorrect));
                this.Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture, "DIAG:FMWR:TEST 3107, 0, {0}, \"\"", sumFreqCorrect));
            }
            else
            {
                // Non-triple-loop units only get the sum accelerator setting, with no loop-gain or
                // FracN correction. Example: dev 2.40466e6 gives about 0.0481.
                double sumCorrect = (dev / 2.4999808e7) / 2.0;

                this.Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture, "DIAG:FMWR:TEST 3105, 0, {0}, \"\"", sumCorrect));
            }
        }

        #endregion
    }
}
