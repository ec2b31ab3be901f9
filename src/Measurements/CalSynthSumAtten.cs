/*
 * Finds, for each frequency in the "RF: SYNTH SUM FREQ" cal array, the attenuation whose sum-loop
 * detector reading comes closest to a fixed target voltage. It stores the result in "RF: SYNTH SUM
 * ATTEN" as a count of 0.25 dB steps. UserSetup writes band-cross entry 11 and fetches both
 * arrays. UserRun tunes each frequency, checks both lock indicators, calls calSumAtten to search
 * the attenuation, applies and rereads it, then logs, graphs and stores the result. Each search
 * starts from the previous frequency's result. UserCleanup restores entry 11 to its default,
 * refreshes and flushes the cals and resets the instrument.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools;
using Agilent.Apa.Padb;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(114, "Synthesizer Sum Attenuation Calibration", OperationTypeEnum.Standard, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    //------------------------------------------------------------------------------------------------
    // class CalSynthSumAtten
    // 
    // Purpose: Calibrates the synth's sum attenuation table
    //
    // Instrument: MXGX
    //------------------------------------------------------------------------------------------------
    public class CalSynthSumAtten : MxgAdjustmentBase
    {
        /// <summary>
        /// Frequencies in kHz and the writable attenuation array, sharing one index. UserRun writes
        /// each attenuation as a count of mAttenStepdB steps.
        /// </summary>
        private List<Double> mCalArraySumFreqKhz = new List<Double>();
        private List<Double> mCalArraySumAtten = new List<Double>();
        /// <summary>
        /// Target detector voltage per frequency, matched by position to mCalArraySumFreqKhz. It
        /// holds 49 values, so the frequency array may have no more entries than that.
        /// </summary>
        private List<Double> mTargetSumDetV = new List<Double>(new Double[] {
            0.62166,
            0.60555,
            0.52917,
            0.51701,
            0.47565,
            0.47367,
            0.46183,
            0.46230,
            0.48832,
            0.35245,
            0.49820,
            0.51268,
            0.52334,
            0.50293,
            0.51081,
            0.37425,
            0.37425,
            0.51323,
            0.49793,
            0.51291,
            0.50293,
            0.48357,
            0.44428,
            0.40995,
            0.39524,
            0.41506,
            0.39635,
            0.39629,
            0.39759,
            0.41019,
            0.40840,
            0.42969,
            0.44434,
            0.45906,
            0.44773,
            0.47342,
            0.44945,
            0.43455,
            0.41018,
            0.39551,
            0.36634,
            0.35500,
            0.32555,
            0.32099,
            0.29795,
            0.30092,
            0.27357,
            0.28332,
            0.27344
        });

        /// <summary>
        /// Step size in dB, set in UserRun before calSumAtten is called. The search range, the
        /// stored step count and the reported dB value all depend on it.
        /// </summary>
        private double mAttenStepdB;

        public CalSynthSumAtten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalSynthSumAtten() : base()
        {
        }

        //------------------------------------------------------------------------------------------------
        // Method: userSetup
        //
        // Purpose: does setup before the run loop is started
        //
        //------------------------------------------------------------------------------------------------
		protected override void UserSetup()
		{
			base.UserSetup();

			// Backup the instrument's current SA sfadj and SA atten adjustment values
			// so they can be restored upon cleanup
			CalibrationBegin();

			// Set band cross freq to 3 MHz (must be set to lowest between 2M-4M)
			Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3E6);
            Dut.RefreshCals();

			// Create dataset for sum atten cals
			mCalArraySumFreqKhz = GetCalArrayForRead("RF: SYNTH SUM FREQ");
			mCalArraySumAtten = GetCalArrayForReadWrite("RF: SYNTH SUM ATTEN");
		}

        //------------------------------------------------------------------------------------------------
        // Method: userCleanup
        //
        // Purpose: does cleanup after the run loop has finished
        //
        //------------------------------------------------------------------------------------------------
		protected override void UserCleanup()
		{
			base.UserCleanup();

			// Restore Bandcross freq to the default value
			Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.CalDefaults_SynthBandcrossFreq[11]);
            Dut.RefreshCals();
			Dut.FlushCal();

			// Reset the signal generator
			Dut.Reset();
			// CalibrationEnd follows the reset and pairs with CalibrationBegin in UserSetup.
			CalibrationEnd();
			base.UserCleanup();
		}

        //------------------------------------------------------------------------------------------------
        // Method: userRun
        //
        // Purpose: does the main run loop
        //
        //------------------------------------------------------------------------------------------------
        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = default(PrimaryOutcome);

            // Steps are one for creating the graph, one per frequency, and one before the status
            // is set.
            SetProgressBarTotalSteps(mCalArraySumFreqKhz.Count + 2);
            
            bool allPassed = true;
            // Starting attenuation for the first search. Afterwards it holds the last result, so
            // each frequency begins where the previous one ended.
            double attenTwoDigits = 16.0;
            mAttenStepdB = 0.25;
            bool success;

			// create graph
			IXYGraphProperties labGraph;
			IXYCurveProperties labCurve;
			CreateGraph(out labGraph, out labCurve);
			IncrementProgress();


            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                string.Format("\n{0,15} {1,10} {2,10} {3,10} {4,10}",
                "Sum Freq (Hz)",
                "Atten",
                "Det Volts",
                "Target",
                "Error"));

            // i counts finished frequencies. It indexes the target table and, after an abort,
            // limits the report loop to entries actually written.
            int i = 0;
            foreach (double freqKhz in mCalArraySumFreqKhz)
            {
                double freq = freqKhz * 1000;
                double targetDetV = mTargetSumDetV[i];                

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format("SA{0}: {1} {2} {3}", i, i, freq, targetDetV));

                // Tunes the synthesizer. The invariant culture keeps a decimal point in the
                // command whatever the machine's locale.
                Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture,
                    ":DIAG:SYNT:FREQ {0}", freq));
                
                MiscUtils.sleep(100);
                MxgUtilities.ReportSynthLockState(Dut);

                // A lock failure marks the run failed, but the frequency is still calibrated and
                // stored.
                if (MxgUtilities.GetOffsetIndicatorValue(Dut) != MxgUtilities.LOCKED)
                {
                    allPassed = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error,
                        "ERROR:  Offset loop not locked!");
                }

                if (MxgUtilities.GetSumIndicatorValue(Dut) != MxgUtilities.LOCKED)
                {
                    allPassed = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error,
                        "ERROR:  Sum loop not locked!");
                }

                // Determine the sum atten and power for this frequency
                attenTwoDigits = calSumAtten(targetDetV, attenTwoDigits, out success);
                // A failed search still returns an attenuation, which is applied and stored below.
                if (!success)
                {
                    allPassed = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error,
                        "ERROR: Offset PD atten cal FAILED for Sum Frequency of " + freq);
                }
                // Apply atten
                Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture,
                    "DIAG:FMWR:TEST 3184,0,{0},''", attenTwoDigits));

                // Take final reading
                double detV = Dut.ReadAbus("RF: DET_LO_MIXER_SUM_LOOP", 128, 20.0, 1.0);
                // The error is positive when the detector reads above its target.
                double detErr = detV - targetDetV;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    string.Format("{0,15} {1,10:f2} {2,10:f6} {3,10:f6} {4,10:f6}",
                    freq,
                    attenTwoDigits,
                    detV,
                    targetDetV,
                    detErr));

                // Stored as a step count; for example, 16.25 dB / 0.25 = 65.
                mCalArraySumAtten[i] = attenTwoDigits / mAttenStepdB;
                GraphingService.AddPointToCurve(labGraph, labCurve, freqKhz / 1000, attenTwoDigits);
				
                // The tolerance scales with the target; for a 0.5 V target, errors beyond ±0.05 V
                // fail.
                if (Math.Abs(detErr) > (targetDetV * 0.1))
                {
                    allPassed = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error,
                        "ERROR: Sum PD atten cal off target by more than 10%");
                }
              
                ++i;

                IncrementProgress();

                if (AbortRequested)
                {
                    break;
                }
            } // foreach frequency


            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");

            for (int j = 0; j < i; j++)
            {
                // Converts steps back to dB for reporting, with limits of 32 and 0 dB.
                UpdateFrequencyIndexedResult("RF: SYNTH SUM ATTEN", mCalArraySumFreqKhz[j] / 1000, 
                    mCalArraySumAtten[j] * mAttenStepdB, "dB", 32.0, 0);
            }

			IncrementProgress();

            // An abort takes precedence over a failure.
            if (AbortRequested)
                Status = PrimaryOutcome.Abort;
            else if (!allPassed)
                Status = PrimaryOutcome.Fail;
            else
                Status = PrimaryOutcome.Pass;
            return Status;
        }

        //------------------------------------------------------------------------------------------------
		// Method: calSumAtten
		// 
		// Purpose: step the sum attenuation until the SUM detector reading crosses the
        // target detector voltage, and return the attenuation closest to the target.
        //------------------------------------------------------------------------------------------------
		private double calSumAtten(double targetAbus, double startAtten, out bool success)
		{
            double atten = startAtten;
			string abus = "RF: DET_LO_MIXER_SUM_LOOP";
			// The large starting error means the first pass can break only if |err| exceeds 11111.
			double prevErr = 11111.0;
            double prevAtten = atten;
            double abusVal, err, margin, attenStep;
            // i counts passes, capped at (int)(33.0 / mAttenStepdB), which is 132 with 0.25 dB
            // steps; reaching the cap flags the search as failed.
            int i = 0;

            success = true;

            // Attempt to center the actual detector reading close to the target detector reading
            while (i++ < (int)(33.0 / mAttenStepdB))
            {
                Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture,
                    "DIAG:FMWR:TEST 3184,0,{0},''", atten));

                MiscUtils.sleep(100);

                if (i == 1)
                {
                    Dut.ReadAbus(abus, 128, 20.0, 1.0); // burn one
                }
                // Each pass writes the attenuation, waits, and then reads the detector once (twice
                // on the first pass).
                abusVal = Dut.ReadAbus(abus, 128, 20.0, 1.0);
                err = abusVal - targetAbus;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                    String.Format("SA{0,2:d2}: {1,5:f2} target={2} -> meas={3,7:f5} err={4}",
                    i, atten, targetAbus, abusVal, err));

                // When err switches sign on application of the attenuation, choose
                // the best attenuation.
                // for err > 0, attenStep must be positive ---> atten+attenStep --> err >= 0
                // for err < 0, attenStep must be negative ---> atten+attenStep --> err <= 0
                margin = ((prevErr * err >= 0) ? Math.Abs(err) * 0.001 : 0.000001); // margin because loop gain avoids equality
                // Stops when the error has changed sign or touched zero and is now larger than the
                // previous error by more than the margin; the previous attenuation is then the
                // better one. Trace with target 0.5: at 16 dB err is 0.1, so step up. At 16.25 dB
                // err is -0.02, and 0.1 > 0.02 means no stop. Step down to 16 dB: err 0.1 > 0.02,
                // so stop and return 16.25.
                if ((Math.Abs(prevErr) + margin) < Math.Abs(err)
                    && (prevErr * err <= 0))
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                        String.Format("atten chosen: atten={0} err={1} (next a={2} e={3} margin={4})",
                        prevAtten, prevErr, atten, err, margin));
                    break;
                }

                prevErr = err;
                prevAtten = atten;

                // A positive error steps the attenuation up; a negative or exactly zero error
                // steps it down.
                attenStep = ((err > 0 ) ? mAttenStepdB : -mAttenStepdB);

                atten = atten + attenStep;

                // Reaching either end, 0 or 31.75 dB, stops the search without a failure flag.
                // prevAtten, the last measured value, is returned rather than the clamped one.
                if (atten < 0)
                {
                    atten = 0;
                    break;
                }
                if (atten > (32.0 - mAttenStepdB))
                {
                    atten = 32.0 - mAttenStepdB;
                    break;
                }
            }

            // Only running out of passes counts as a failure.
            if (i >= (int)(33.0 / mAttenStepdB))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error,
                    "ERROR: Sum Attenuation cal failed.  Cannot converge.  Check ABUS and power.");
                success = false;
            }
			
			// Returns the last attenuation that was measured and kept, which may differ from the
			// value currently written to the device.
			return prevAtten;
		}
		
		// Creates the graph for the sum attenuation calibration.
        private void CreateGraph(out IXYGraphProperties graph,
                                out IXYCurveProperties curve)
		{
			graph = GraphingService.GetGraphProperties();
			curve = GraphingService.GetCurveProperties();

			curve.Color = System.Drawing.Color.Green;
			curve.SymbolType = SymbolType.Star5;
			curve.Label = "Sum Atten";

			graph.Name = OperationName;
			graph.Title = "Sum Atten vs. Frequency (MHz)";
			graph.YAxisLabel = "Sum Atten";
			graph.XAxisLabel = "Frequency (MHz)";

			// graph is the same for all operation runs, so fix the limits of the graph
			graph.XAxisMin = mCalArraySumFreqKhz[0] / 1000;
			// The axis ends come from the first and last stored entries rather than a min/max
			// search, and the array must not be empty.
			graph.XAxisMax = mCalArraySumFreqKhz[mCalArraySumFreqKhz.Count - 1] / 1000;
			graph.YAxisMaxAutoScale = true;
			graph.YAxisMinAutoScale = true;
			graph.CurveColorAutoMode = false;
			graph.SymbolTypeAutoMode = false;

			// Only the empty curve is plotted here; UserRun adds one point per frequency.
			GraphingService.PlotCurveOnGraph(graph, curve);
		}
	}
}
