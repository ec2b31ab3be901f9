/*
 * Calibrates the synthesizer sum-loop pretune DAC at each frequency in the "RF: SYNTH SUM FREQ"
 * cal array and stores the results in "RF: SYNTH SUM PRETUNE". UserRun depends on state that
 * UserSetup leaves behind: the two loaded arrays, the zeroed pretune array and the recorded
 * interrupt-enable latch. UserRun first searches for a starting DAC value. For each frequency it
 * then calls CalSumPretuneAt, which sweeps the DAC coarsely and then finely to where the sum
 * indicators flip, and afterwards checks lock and tune voltage and predicts the next starting
 * value. Points are graphed as they are found, then logged and reported by
 * OutputSumPretuneResults, and UserCleanup restores the band-crossover constant and resets the
 * instrument.
 */
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.WrapperServices;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.Apa.Padb;
using System.Drawing;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Class to calibrate synthesizer sum pretune
    /// OP 113-Synthesizer Sum Pretune Calibration
    /// </summary>
    [CalTestAlgorithmAttribute(113, "Synthesizer Sum Pretune Calibration", OperationTypeEnum.Other, OperationRecoverTypeEnum.RepeatableWhenFailed)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class CalSynthSumPretune : MxgAdjustmentBase
    {
        /// <summary>
        /// Interrupt-enable latch value read once in UserSetup. Every later write to INT_ENABLE
        /// uses this value with mask 0xffffffcf, which clears only bits 4 and 5 (0x30) and keeps
        /// all other bits.
        /// </summary>
        private int intEnable;
        /// <summary>
        /// Sum frequencies in kHz, one per calibration point, index-aligned with
        /// calArraySumPretune. The list must be non-empty because CreateGraph reads its first and
        /// last elements.
        /// </summary>
        private List<Double> calArraySumFreq_kHz = new List<Double>();
        /// <summary>
        /// Pretune DAC result per frequency. It is zeroed in UserSetup, so a point that fails or is
        /// never reached stays 0 and is marked FAIL in the output.
        /// </summary>
        private List<Double> calArraySumPretune = new List<Double>();

        public CalSynthSumPretune(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalSynthSumPretune()
        {
        }

        /// <summary>
        /// This is where the user puts their code to execute on setup.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();
            // Band-crossover entry 11 is set to 3e6 only while the calibration runs; UserCleanup
            // writes the default back, and RefreshCals applies the change before any measurement.
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3e6);
            Dut.RefreshCals();
            calArraySumFreq_kHz = GetCalArrayForRead("RF: SYNTH SUM FREQ");
            calArraySumPretune = GetCalArrayForReadWrite("RF: SYNTH SUM PRETUNE");
            // Clears every pretune entry so values from an earlier run cannot survive for points
            // this run does not reach.
            for (int i = 0; i < calArraySumPretune.Count; i++)
                calArraySumPretune[i] = 0;

            // record intEnable.
            intEnable = (int)Dut.ReadLatch("RF: INT_ENABLE");

            // disable interrupts during the cal
            Dut.WriteLatch("RF: INT_ENABLE", intEnable & 0xffffffcf);

        }

        /// <summary>
        /// This is where the user puts there code to execute on cleanup.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            // -------------------------------
            // restore the two band crossover constant to its default value
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11,
                MxgUtilities.CalDefaults_SynthBandcrossFreq[11]);
            // The default crossover constant is applied with RefreshCals, followed by FlushCal and
            // Reset before CalibrationEnd.
            Dut.RefreshCals();
            Dut.FlushCal();
            Dut.Reset();
            CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = default(PrimaryOutcome);
            // One step per frequency plus three: graph creation, the start search and the results
            // output, matching the IncrementProgress calls below.
            SetProgressBarTotalSteps(calArraySumFreq_kHz.Count + 3);

            // Starting DAC guess for the first frequency. The search below raises it by stepSize
            // (50) while the averaged sum indicator reads 2.
            int minPretune = 300;
            int stepSize = 50;
            // Previous point's pretune, used to check that each new value rises with frequency.
            int lastValidPretune = 0;
            bool success = true;
            bool freqSuccess;

            IXYGraphProperties graphProperties;
            IXYCurveProperties curveProperties;

            // Create the Sum Pretune Graph
            CreateGraph(out graphProperties, out curveProperties);
            IncrementProgress();			// Progress Bar Increment

            // open sum loop
            Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);

            //make sure synth knows that it's in CW mode
            Dut.WriteDevice(":DIAG:SYNT:FREQ 3e9");

            // disable interrupts during the cal
            Dut.WriteLatch("RF: INT_ENABLE", intEnable & 0xffffffcf);

            // Set the Pretune to find the sum lock.
            Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", minPretune);
            Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);

            MxgUtilities.ReportSynthLockState(Dut);

            int i = 0;
            int currentInd = GetSumIndicatorValue();
            // Runs at most 50 passes. minPretune is raised after each reading, so the loop exits
            // with minPretune one step above the last value written. Example: if 300 reads 2 and
            // 350 does not, the loop exits with 400. If the indicator still reads 2 after 50
            // passes, it stops at 300 + 50*50 = 2800.
            while ((i++ < 50) && (currentInd == 2))
            {
                Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", minPretune);
                MiscUtils.sleep(100);
                currentInd = GetSumIndicatorValue();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Higher, "P: searching for sum pretune start: pretune=" + minPretune.ToString()
                                                        + " indicators=" + MxgUtilities.IndicatorToString(currentInd));
                if (currentInd == MxgUtilities.LOCKED)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Sum unlock indicators report unexpected lock.");
                }
                minPretune += stepSize;
            }
            MxgUtilities.ReportSynthLockState(Dut);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
                "P: sum start pretune=" + minPretune.ToString()
                + " indicators=" + MxgUtilities.IndicatorToString(currentInd));

            // A lock seen in this single raw reading is only logged and does not fail the run.
            if (MxgUtilities.GetSumIndicatorValue(Dut) == MxgUtilities.LOCKED)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Sum unlock indicators report unexpected lock.");
            }

            IncrementProgress();			// Progress Bar Increment

            for (int idxFreq = 0; idxFreq < calArraySumFreq_kHz.Count; idxFreq++)
            {
                // The first point starts from the search result; each later point starts from the
                // prediction made at the end of the previous iteration.
                int newPretune = CalSumPretuneAt(idxFreq, minPretune, out freqSuccess);
                if (!freqSuccess)
                {
                    success = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Sum pretune failed at " + (calArraySumFreq_kHz[idxFreq] / 1000) + " MHz.");
                    // A point that could not be tuned stores 0, which OutputSumPretuneResults
                    // reports as FAIL.
                    calArraySumPretune[idxFreq] = 0;
                }
                else if (newPretune <= lastValidPretune)
                {
                    // A value that does not rise above the previous one fails the run, but it is
                    // still stored and used as the basis for the next point.
                    success = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Pretune value of " + newPretune + " at "
                                            + calArraySumFreq_kHz[idxFreq] / 1000 + " MHz is less than previous pretune value of " + lastValidPretune + " at " + calArraySumFreq_kHz[idxFreq - 1] + " MHz.");
                    calArraySumPretune[idxFreq] = newPretune;

                }
                else
                {
                    calArraySumPretune[idxFreq] = newPretune;
                }

                // Both variables follow newPretune even after a failure. After a failed point (0),
                // the next point therefore starts at 0 + stepSize = 50.
                minPretune = newPretune;
                lastValidPretune = minPretune;

                GraphingService.AddPointToCurve(graphProperties, curveProperties,
                    calArraySumFreq_kHz[idxFreq] / 1000, minPretune);

                // Test for successful lock.
                Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
                // Waits 100 ms for the loop to settle before the first INT_SUM2 reading. That
                // reading is taken with the latch at 0 and compared with a second one taken after
                // setting it to 1.
                MiscUtils.sleep(100);

                // Do a sanity check of pretune by making sure pretune and vtune are close
                double vtune_open = Dut.ReadAbus("RF: INT_SUM2", 128, 20, 1);
                Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);
                MiscUtils.sleep(100);
                MxgUtilities.ReportSynthLockState(Dut);
                // An unlocked sum loop fails the run, but the sweep continues.
                if (MxgUtilities.GetSumIndicatorValue(Dut) != MxgUtilities.LOCKED)
                {
                    success = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "SUM FAILED TO LOCK");
                }
                double vtune_lock = Dut.ReadAbus("RF: INT_SUM2", 128, 20, 1);
                double chk = vtune_lock - vtune_open;
                // A difference of 0.1 or more fails the run and breaks out of the sweep, skipping
                // the progress step and leaving later points at 0. A difference above 0.05 and
                // below 0.1 only logs a warning. Example: 0.07 warns and continues; 0.12 breaks.
                if (Math.Abs(chk) >= 0.1)
                {
                    success = false;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Locked VTune too far from pretune");
                    break;
                }
                else if (Math.Abs(chk) > 0.05)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "P: WARNING! Locked state VTune (INT_SUM2) too far from open loop VTune: "
                        + chk.ToString() + " - did we get the right freq?");
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium,
                    "P: " + calArraySumFreq_kHz[idxFreq] * 1e3 + " -> " + minPretune +
                    "   L:" + vtune_lock.ToString("f4") + " - O:" + vtune_open.ToString("f4") + " = " + chk.ToString("f4"));

                // The first point has no predecessor and the last has no following frequency, so
                // both simply add stepSize.
                if (idxFreq > 0 && idxFreq != calArraySumFreq_kHz.Count - 1)
                {
                    // try to guess the next value starting point.
                    if (calArraySumPretune[idxFreq] <= calArraySumPretune[idxFreq - 1])
                    {
                        // If pretune did not rise from the previous point, the start is raised by
                        // one step instead of extrapolated.
                        minPretune += stepSize;
                    }
                    else
                    {
                        // Extrapolates the line through the previous and current (frequency,
                        // pretune) points to the next frequency, truncated to int. Example: (100
                        // kHz, 1000) and (200 kHz, 1200) give a slope of 2 per kHz, so at 300 kHz
                        // the start is 1000 + 2*200 = 1400.
                        minPretune = (int)LinearInterpolate(
                            calArraySumFreq_kHz[idxFreq + 1], calArraySumFreq_kHz[idxFreq - 1],
                            calArraySumPretune[idxFreq - 1], calArraySumFreq_kHz[idxFreq], calArraySumPretune[idxFreq]);
                    }
                }
                else
                {
                    minPretune += stepSize;
                }

                IncrementProgress();			// Progress Bar Increment
                // An abort stops the sweep, but the results gathered so far are still output
                // below.
                if (AbortRequested)
                {
                    break;
                }
            }

            OutputSumPretuneResults();

            IncrementProgress();			// Progress Bar Increment

            // Abort takes precedence over failure when the outcome is chosen.
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
            }
            else if (!success)
            {
                Status = PrimaryOutcome.Failed;
            }
            else
            {
                Status = PrimaryOutcome.Passed;
            }
            return Status;
        }

        /// <summary>
        /// Calibrate sum pretune for specified frequency
        /// </summary>
        /// <param name="index">Frequency to calibrate</param>
        /// <param name="startPretune">Start pretune</param>
        /// <param name="success">Was calibration successful at this frequency?</param>
        /// <returns>Calibrated sum pretune</returns>
        private int CalSumPretuneAt(int index, int startPretune, out bool success)
        {
            int pretune = startPretune;
            int pretuneCoarseStep = 5;
            int coarseSteps = 50;
            // fineSteps (16) is larger than the coarse step (5), so the fine walk back can cover
            // the whole last coarse step.
            int fineSteps = pretuneCoarseStep + 11;
            // Converts kHz to Hz for the synthesizer command and the logs.
            double freq = calArraySumFreq_kHz[index] * 1.0E+03;
            int dirCorrection = 1;

            success = true;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Higher,
                "P: idx=" + index + " -> sum=" + freq + " startPretune=" + startPretune);

            // open sum loop
            Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);

            //make sure synth knows that it's in CW mode
            Dut.WriteDevice(":DIAG:SYNT:FREQ " + freq);

            // disable interrupts during the cal
            Dut.WriteLatch("RF: INT_ENABLE", intEnable & 0xffffffcf);

            // start sweeping pretune back and forth to figure out which granularity lock state boundary we're in
            Dut.WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
            Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", pretune);
            MiscUtils.sleep(100);
            MxgUtilities.ReportSynthLockState(Dut);

            // If the offset loop is not locked, the point fails at once with result 0.
            if (MxgUtilities.GetOffsetIndicatorValue(Dut) != MxgUtilities.LOCKED)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "ERROR:  Offset loop not locked!");
                success = false;
                return 0;
            }

            int curIndInit;

            // Repeats the averaged reading, with no retry limit, until it is nonzero.
            do
            {
                curIndInit = GetSumIndicatorValue();
                if (curIndInit == 0)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "Sum unlock indicators report both UNDER and OVER.  Retrying.");
                }
            } while (curIndInit == 0);

            // An initial value of 2 sweeps the DAC downward (dirCorrection -1). Any other value,
            // including an unexpected lock, sweeps upward.
            if (curIndInit == MxgUtilities.LOCKED)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Sum unlock indicators report unexpected lock.");
            }
            else if (curIndInit == 2) dirCorrection = -1;

            int i = 0;
            int curInd;
            // Coarse sweep: writes the DAC, takes one raw reading, and moves 5 counts in the
            // chosen direction until the reading differs from the averaged initial value. It
            // covers at most 50 * 5 = 250 counts.
            while (i++ < coarseSteps)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Higher, "P: " + i + ", coarse adjust p=" + pretune);
                Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", pretune);
                MiscUtils.sleep(100);
                curInd = MxgUtilities.GetSumIndicatorValue(Dut);
                if (curInd == MxgUtilities.LOCKED)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Sum unlock indicators report unexpected lock.");
                }
                if (curInd != curIndInit)
                {
                    break;
                }
                pretune += (pretuneCoarseStep * dirCorrection);
            }
            MxgUtilities.ReportSynthLockState(Dut);
            // If all 50 coarse steps ran, one more averaged reading decides: the point fails only
            // if that reading still matches the initial value.
            if ((i >= coarseSteps) && (GetSumIndicatorValue() == curIndInit))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "P: Could not find sum indicators flip while coarse adjusting");
                success = false;
                return 0;
            }

            // fine-tune pretune
            i = 0;
            // Fine walk: steps one count at a time, opposite to the coarse direction, until a raw
            // reading matches the initial value again. Pretune ends on the last value on the
            // initial side of the flip.
            while (i++ < fineSteps)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Higher, "P: " + i + " fine adjust p=" + pretune);
                Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", pretune);
                MiscUtils.sleep(100);
                curInd = MxgUtilities.GetSumIndicatorValue(Dut);
                if (curInd == MxgUtilities.LOCKED)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Sum unlock indicators report unexpected lock.");
                }
                if (curInd == curIndInit)
                {
                    break;
                }
                pretune -= dirCorrection;
            }
            MxgUtilities.ReportSynthLockState(Dut);
            if ((i >= fineSteps) && (MxgUtilities.GetSumIndicatorValue(Dut) != curIndInit))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "P: Could not find sum indicators flip while fine adjusting");
                success = false;
                return 0;
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Higher, "P: pret=" + pretune + " FLIPPED!");

            // The decrement puts the result on the lower side of the flip in both directions.
            // Example, flip between 812 and 813: sweeping up from 800, coarse stops at 815 and
            // fine at 812. Sweeping down from 830, coarse stops at 810, fine at 813, and the
            // decrement gives 812.
            if (dirCorrection == -1) pretune--;
            // The chosen value is left written to the DAC so the lock check in UserRun measures
            // it.
            Dut.WriteLatch("RF: SYNTH_SUM_PRETUNE_DAC", pretune);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Higher, "Setting pretune to " + pretune + " for lock check");
            MiscUtils.sleep(100);

            return pretune;
        }

        // take average of many adhoc indicator readbacks - retry if LOCKED or UNDEF
        private int GetSumIndicatorValue()
        {
            double ival = 0;
            // Sums 11 readings, each retried with no limit until it is neither 0 nor LOCKED.
            // Example: ten readings of 2 and one of 1 sum to 21; 21/11 ≈ 1.91 is not whole, so the
            // flipping message is logged and the result rounds to 2.
            for (int i = 0; i < 11; i++)
            {
                int readback;
                do
                {
                    readback = MxgUtilities.GetSumIndicatorValue(Dut);
                } while ((readback == 0) || (readback == MxgUtilities.LOCKED));
                ival += readback;
            }
            if ((ival / 11.0) != Math.Round(ival / 11.0))
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Higher, "Sum indicators are flipping during a readback");

            return (int)Math.Round(ival / 11.0);
        }

        /// <summary>
        /// Given two points in the form of (X1,Y1) & (X2,Y2), determine Y at X
        /// </summary>
        /// <param name="X">Point to retrieve Y value for.</param>
        /// <param name="X1">First point, X</param>
        /// <param name="Y1">First point, Y</param>
        /// <param name="X2">Second point, X</param>
        /// <param name="Y2">Second point, Y</param>
        /// <returns>Y at point X</returns>
        private double LinearInterpolate(double X, double X1, double Y1, double X2, double Y2)
        {
            double m = 0.0;			           // slope of line

            //avoid divide-by-zero error
            if ((X2 - X1) != 0)
            {
                m = ((Y2 - Y1) / (X2 - X1));
            }
            else
            {
                // Equal X values would divide by zero, so Y1 is returned unchanged.
                return Y1;
            }

            // Also extrapolates when X lies outside X1..X2, which is how UserRun uses it.
            return Y1 + (m * (X - X1));		// y = mx + b
        }

        private void CreateGraph(out IXYGraphProperties graph, out IXYCurveProperties curve
        )
        {
            graph = GraphingService.GetGraphProperties();
            curve = GraphingService.GetCurveProperties();

            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Star;
            curve.Label = "Sum Pretune DAC value";

            graph.Name = OperationName;
            graph.Title = "Sum Pretune DAC vs. Frequency (MHz)";
            graph.YAxisLabel = "Dac Value";
            graph.YAxisMin = 0;
            // The Y range is fixed at 0 to 4095, with autoscaling turned off below.
            graph.YAxisMax = 4095;
            graph.XAxisLabel = "Frequency (MHz)";
            // The X axis spans the first to the last frequency in MHz, read directly from the
            // list.
            graph.XAxisMin = calArraySumFreq_kHz[0] / 1000;
            graph.XAxisMax = calArraySumFreq_kHz[calArraySumFreq_kHz.Count - 1] / 1000;
            graph.YAxisMaxAutoScale = false;
            graph.YAxisMinAutoScale = false;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            // Create the graph now
            GraphingService.PlotCurveOnGraph(graph, curve);

        }

        private void OutputSumPretuneResults()
        {
            double minValid = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Raw, "\n"
                                                   + string.Format("{0,16} {1,12} {2,15} {3,7}", "Sum Freq (Hz)", "Pretune DAC", "Tune Voltage", "Status")
        );

            for (int i = 0; i < calArraySumPretune.Count; i++)
            {
                double pretune = calArraySumPretune[i];
                // Example: a pretune of 2048 gives 24.9 * 2048 / 4096 = 12.45.
                double tuneVoltage = 24.9 * pretune / 4096;
                string textResult = string.Format("{0,16} {1,12} {2,15:f6}", calArraySumFreq_kHz[i] * 1e3, calArraySumPretune[i], tuneVoltage);
                // Since minValid is 0, a row is marked FAIL whenever its pretune is 0 or negative.
                if ((pretune == 0) || (pretune <= minValid))
                    textResult += "    FAIL";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Raw, textResult);
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Raw, "");

            for (int i = 0; i < calArraySumPretune.Count; i++)
            {
                // Each point is reported against its frequency in MHz, with the fixed arguments
                // 4000 and 300.
                UpdateFrequencyIndexedResult("RF: SYNTH SUM PRETUNE", calArraySumFreq_kHz[i] / 1000.0, calArraySumPretune[i], "", 4000, 300);
            }
        }
    }
}
