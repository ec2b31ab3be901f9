/*
 * Calibrates the synthesizer offset-loop pretune DAC for each offset frequency in the DUT's cal
 * table, then checks that the loop locks at the value found. UserSetup locks the spectrum analyzer
 * and the DUT to references and loads the offset, sum and gain cal arrays. It also builds a sorted
 * list of unique offset frequencies and clears bits 4 to 7 of the INT_ENABLE latch. UserRun finds
 * a starting DAC value, walks the sorted frequencies upward through CalOffsetPretuneForFreq with a
 * start guess taken from earlier results, and writes the pretune cal array only if every frequency
 * succeeded. UserCleanup restores the bandcross cal, the reference settings and the saved
 * INT_ENABLE value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Foundation;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.Services;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.Padb;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Finds and writes the optimum pretune value for each offset point calibrated.
    /// </summary>
    [CalTestAlgorithmAttribute(110, "Synthesizer Offset Pretune Calibration", OperationTypeEnum.CALIBRATION, OperationRecoverTypeEnum.ABORT)]
    [DesignerCategory("Code")]
    public class CalSynthOfsPretune : MxgAdjustmentBase
    {
        /// <summary>
        /// Spectrum analyzer submodule; no measurements are taken with it here, only its reference
        /// state, lock status and reset are used.
        /// </summary>
        [ResourceAttribute(ResourceKind.SUBMODULE, "SA")]
        ISpectrumAnalyzer mSpecAnalyzer;
        /// <summary>
        /// INT_ENABLE latch value read in UserSetup before bits 4 to 7 are cleared; UserCleanup
        /// writes it back unchanged, so UserSetup must have run first.
        /// </summary>
        int mIntEnable;

        /// <summary>
        /// Raw cal arrays read from the DUT, indexed in parallel: entry i of the sum, gain and
        /// pretune arrays belongs to offset frequency entry i, and a frequency may appear more than
        /// once.
        /// </summary>
        List<double> mCalArrayOffsetFreq_kHz = new List<double>();
        List<double> mCalArraySumFreq_kHz = new List<double>();
        List<double> mCalArrayOffsetGain = new List<double>();
        /// <summary>
        /// Only this array is opened for read-write; UserRun overwrites it by raw index when the
        /// batch passes.
        /// </summary>
        List<double> mCalArrayOffsetPretune = new List<double>();
        
        /// <summary>
        /// Unique offset frequencies in ascending order, matched by position with the results
        /// below.
        /// </summary>
        List<double> mOffsetFreqSorted_kHz = new List<double>();
        /// <summary>
        /// UserRun appends one value per frequency in sorted order, with 0 for a failed frequency,
        /// so position k here belongs to position k of mOffsetFreqSorted_kHz.
        /// </summary>
        List<double> mOffsetPretuneSorted = new List<double>();
      
        /// <summary>
        /// Constructor based on IContainer.
        /// </summary>
        /// <param name="container"></param>
        public CalSynthOfsPretune(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Empy constructor.
        /// </summary>
        public CalSynthOfsPretune()
        {
        }

        /// <summary>
        /// Acquires submodules required for running this algorithm.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Resolves the "SA" submodule declared by the ResourceAttribute on mSpecAnalyzer.
            mSpecAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// Performs initial setup before actual algorithm run.
        /// Gets calibration for slope and initial pretune value.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            
            // Set band to ensure expected curve is read
            CalibrationBegin();
            ((ISourceAdjustment)Dut).WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3e6);
            ((ISourceAdjustment)Dut).RefreshCals();

            // Prepare SA for a pretune value lock check
            mSpecAnalyzer.InternalReferenceState = true;
            // Preset clears earlier analyzer state before the reference source is chosen;
            // OperationComplete waits for it to finish.
            mSpecAnalyzer.Preset();
            mSpecAnalyzer.OperationComplete();

            // SA lock issues when cals run with SA using HSC as reference standard
            if (IsHouseStdConnectedToSA)
                mSpecAnalyzer.InternalReferenceState = false;
            else
                mSpecAnalyzer.InternalReferenceState = true;
            // Reference output is enabled in both branches.
            mSpecAnalyzer.InternalReferenceOutState = true;
            mSpecAnalyzer.OperationComplete();

            // One-second pause lets the analyzer settle on the chosen reference before
            // ReferenceFrequencyLocked is read.
            MiscUtils.sleep(1000);

            // SA lock issues when cals run with SA using HSC as reference standard
            if (!mSpecAnalyzer.ReferenceFrequencyLocked)
                throw new Exception("SA frequency reference is unlocked.  If SA is set to use a 10MHz house standard, make sure this signal is present on the Ext Ref port.");

            // Set the DUT reference to external and check for lock
            Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
            Dut.OperationComplete();

            DateTime endTime;
            // Polls the DUT for up to five seconds; the loop exits as soon as
            // InternalFrequencyReference reads false, meaning the external reference has been
            // taken.
            endTime = DateTime.Now.Add(new TimeSpan(0, 0, 5));

            bool externalSensed;
            do
            {
                externalSensed = !((ISourceAdjustment)Dut).InternalFrequencyReference;
            }
            while (!externalSensed && (DateTime.Now.CompareTo(endTime) < 0));

            if (!externalSensed)
            {
                throw new Exception("DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.");
            }

            mCalArrayOffsetFreq_kHz        = base.GetCalArrayForRead("RF: SYNTH OFS FREQ");
            mCalArraySumFreq_kHz           = base.GetCalArrayForRead("RF: SYNTH SUM FREQ");
            mCalArrayOffsetGain            = base.GetCalArrayForRead("RF: SYNTH OFS GAIN");
            mCalArrayOffsetPretune         = base.GetCalArrayForReadWrite("RF: SYNTH OFS PRETUNE");

            // remove duplicates in offset freq list (Option 1EA - offset freqs duplicated in lower and upper VCO)
            foreach (double d in mCalArrayOffsetFreq_kHz)
                if (!mOffsetFreqSorted_kHz.Contains(d)) mOffsetFreqSorted_kHz.Add(d);
            // Ascending order lets UserRun require rising pretune values and extrapolate the next
            // start point; for example raw frequencies {2000, 1000, 2000} become {1000, 2000}.
            mOffsetFreqSorted_kHz.Sort();

            // check IntEnable state and set to Lock Detect
            mIntEnable = (int)((ISourceAdjustment)Dut).ReadLatch("RF: INT_ENABLE");
            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", (mIntEnable & 0xffffff0f));
        }

        /// <summary>
        /// Performs final cleanup after algorithm run is complete.
        /// Writes bandcross side effect to 0.
        /// Restores Reference States.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

            ((ISourceAdjustment)Dut).WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.CalDefaults_SynthBandcrossFreq[11] );
            ((ISourceAdjustment)Dut).RefreshCals();
            // Runs after RefreshCals so the restored default for bandcross entry 11 is the value
            // flushed.
            Dut.FlushCal();

            // Restore DUT and SA reference settings
            mSpecAnalyzer.InternalReferenceState = true;
            mSpecAnalyzer.InternalReferenceOutState = true;
            // Reset follows the reference writes and is given up to 3000 in OperationComplete to
            // finish.
            mSpecAnalyzer.Reset();
            mSpecAnalyzer.OperationComplete(3000);

            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", mIntEnable);
            ((IInstrument)Dut).Reset();
            // Closes the CalibrationBegin opened in UserSetup, after the DUT has been reset.
            CalibrationEnd();
        }

        /// <summary>
        /// Sets up and performs the actual algorithm run.
        /// </summary>
        /// <param name="vars"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = default(PrimaryOutcome);
            // Three extra progress steps: one after the graph is created, one after the starting
            // search and one after the cal arrays are handled; the rest advance once per
            // frequency.
            SetProgressBarTotalSteps(mOffsetFreqSorted_kHz.Count + 3);
            int startPretune = 550;
            // Fixed step added to the start guess when there is no rising pair of results to
            // extrapolate from.
            int offsetDacPretuneStep = 200;

            // Initialize Max Pretune to be 0
            int maxPretune = 0;

            // Goes false on any failed or non-rising frequency; cal values are written only while
            // it stays true.
            bool batchSucceeded = true;

            IXYGraphProperties p;
            IXYCurveProperties c;

            CreateGraph(out p, out c);
            IncrementProgress();
            // Overwrites startPretune with the value found, or with 0 on failure.
            bool success = FindStartingPretune(out startPretune);
            IncrementProgress();
           
            if (!success)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "Could not find a valid starting pretune point.  Calibration will not continue.");
                batchSucceeded = false;
            }
            else
            {
                bool pretuneSucceeded;
                int pretune=0;
                foreach (double freq in mOffsetFreqSorted_kHz)
                {
                    // Each frequency starts its search from the guess computed at the end of the
                    // previous iteration.
                    pretune = CalOffsetPretuneForFreq(freq, startPretune, out pretuneSucceeded);
                    if (!pretuneSucceeded)
                    {
                        batchSucceeded = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "Offset pretune failed at " + freq / 1000 + " MHz.");
                        // The 0 placeholder keeps both sorted lists aligned; the next frequency
                        // then compares against 0 as the previous maximum.
                        mOffsetPretuneSorted.Add(0.0);
                    }
                    else if (pretune <= maxPretune)
                    {
                        // Pretune must rise strictly with frequency; an equal or lower value fails
                        // the batch but is still recorded and plotted.
                        batchSucceeded = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, string.Format("Pretune value of {0} at {1} MHz is less than previous pretune value of {2}.", pretune, freq / 1000.0, maxPretune));
                        mOffsetPretuneSorted.Add(pretune);
                    }
                    else
                    {
                        mOffsetPretuneSorted.Add(pretune);
                    }

                    // Later frequencies start from this result and compare against it even when it
                    // failed or did not rise, so one bad frequency does not stop the sweep.
                    startPretune = pretune;
                    maxPretune = startPretune;
                    // freq * 1000 logs the frequency in Hz.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, string.Format("P: {0} -> {1}", freq * 1000, startPretune));

                    GraphingService.AddPointToCurve(p, c, freq / 1000.0, (double)startPretune);

                    int count = mOffsetPretuneSorted.Count;

                    // After the last frequency count equals the list size and there is no next
                    // frequency to guess for; the test also keeps mOffsetFreqSorted_kHz[count] in
                    // range.
                    if (count > 1 && count != mOffsetFreqSorted_kHz.Count)
                    {
                        // Extrapolates a rising pair to the next frequency: for 1000 kHz -> 800
                        // and 2000 kHz -> 1000, the next frequency at 3000 kHz gets 1000 + 0.2 *
                        // 1000 = 1200; a flat or falling pair, including one ending in a failed 0,
                        // gets the fixed step instead.
                        if (mOffsetPretuneSorted[count - 1] <= mOffsetPretuneSorted[count - 2])
                        {
                            // no data to interpolate from so make a guess (1 step)
                            startPretune += offsetDacPretuneStep;
                        }
                        else
                        {
                            // interpolate to guess the starting pretune point
                            startPretune = (int)LinearInterpolate(mOffsetFreqSorted_kHz[count],
                                mOffsetFreqSorted_kHz[count - 2], mOffsetPretuneSorted[count - 2],
                                mOffsetFreqSorted_kHz[count - 1], mOffsetPretuneSorted[count - 1]);
                        }
                    }
                    else
                    {
                        // Taken after the first frequency and after the last one.
                        startPretune += offsetDacPretuneStep;
                    }
                    IncrementProgress();
                    // An abort leaves mOffsetPretuneSorted shorter than the frequency list;
                    // results are still printed, but the cal array is not touched.
                    if (AbortRequested)
                    {
                        break;
                    }
                }
                
                // Output Results
                OutputOfsPretuneResults();               
            }

            // Make cal adjustments.
            if (!AbortRequested)
            {
                if (batchSucceeded)
                {
                    // update cal values
                    for (int i = 0; i < mCalArrayOffsetFreq_kHz.Count; i++)
                    {
                        // Maps each raw entry to its unique sorted frequency, so duplicate raw
                        // frequencies receive the same pretune value.
                        mCalArrayOffsetPretune[i] = mOffsetPretuneSorted[mOffsetFreqSorted_kHz.IndexOf(mCalArrayOffsetFreq_kHz[i])];
                    }
                }
            }

            // Update user's yield
            IncrementProgress();

            // stop running if requested
            if (AbortRequested)
            {
                // Abort takes priority over failure when choosing the outcome.
                Status = PrimaryOutcome.ABORTED;
            }
            else if (!batchSucceeded)
            {
                Status = PrimaryOutcome.FAILED;
            }
            else
            {
                Status = PrimaryOutcome.PASSED;
            }
            return Status;
        }
        
        /// <summary>
        /// Pretunes the synthesizer at the lowest frequency to find a valid lock
        /// for all frequencies.
        /// </summary>
        /// <returns>True if a valid pretune is found, false otherwise.</returns>
        private bool FindStartingPretune(out int pretune)
        {
            int initialpretune = 250;
            pretune = initialpretune;
            int dacStep = 50;
            int searchIterations = 50;
            double pretuneError;
            bool foundValidPt = true;

            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);

            // Opens the sum loop, sets the synthesizer to the first raw sum frequency converted
            // from kHz to Hz, reapplies the INT_ENABLE mask and then closes the loop.
            Dut.WriteDevice(":DIAG:SYNT:FREQ " + (mCalArraySumFreq_kHz[0]*1000.0));
            
            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", (mIntEnable & 0xffffff0f));

            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);

            int wideBWSetting = Convert.ToInt32(((ISourceAdjustment)Dut).ReadLatch("RF: SYNTH_OFFSET_CTL"));

            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_DAC", pretune);
            MiscUtils.sleep(100);
            // Tune reading at the initial DAC value of 250; the search below runs only while the
            // reading is positive.
            pretuneError = ((ISourceAdjustment)Dut).ReadAbus("RF: OFFSET_VCO_TUNE", 1024, 20, 10);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, "Searching for a valid starting pretune value.");
            int attempts = 0;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("P: searching for ofs pretune start: Pretune = {0}   Pretune Error = {1}", pretune, pretuneError));
            // Raises the DAC by 50 until the tune reading is 0 or below, at most 50 times, so the
            // highest value tried is 250 + 50 * 50 = 2750; the counter is incremented inside the
            // test, so it reaches 51 only when the count limit ends the loop.
            for (; attempts++ < searchIterations && pretuneError > 0 && foundValidPt; )
            {
                if (AbortRequested)
                {
                    // On abort, returns false with pretune left at the last value written rather
                    // than 0.
                    return false;
                }
                pretune = pretune + dacStep;

                ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_DAC", pretune);
                MiscUtils.sleep(100);   // settle with loop closed
                pretuneError = ((ISourceAdjustment)Dut).ReadAbus("RF: OFFSET_VCO_TUNE", 1024, 20, 10);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("P: searching for ofs pretune start: Pretune = {0}   Pretune Error = {1}", pretune, pretuneError));
            }

            // force failure or initial accurate pretune
            if (attempts > searchIterations)
            {
                foundValidPt = false;
            }

            if (!foundValidPt)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "Could not find a valid starting pretune value!");
                // 0 is returned on failure; UserRun then skips every frequency.
                pretune = 0;
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, "Valid starting pretune DAC value found at " + pretune);
            }
            return foundValidPt;
        }

        /// <summary>
        /// Finds the best pretune value for a given offset frequency in kHz.
        /// </summary>
        /// <param name="offsetFreq_kHz"></param>
        /// <param name="startPretune"></param>
        /// <param name="success"></param>
        /// <returns></returns>
        private int CalOffsetPretuneForFreq(double offsetFreq_kHz, int startPretune, out bool success)
        {
            int pretune = startPretune;

            int COARSE_DAC_STEP = 10;
            int COARSE_DAC_ATTEMPTS = 50;
            // Fine search length is tied to the coarse step so that backing off can span one full
            // coarse step plus a margin.
            int FINE_DAC_ATTEMPTS = COARSE_DAC_STEP + 3;

            // IndexOf returns the first raw entry, so a repeated frequency takes its sum frequency
            // from its first occurrence.
            int index = mCalArrayOffsetFreq_kHz.IndexOf(offsetFreq_kHz);
            double offsetFreq = offsetFreq_kHz * 1e3;
            double SumFreq = mCalArraySumFreq_kHz[index] * 1e3;

            double pretuneError;
            int direction = 1;

            success = true;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("P: idx={0} -> sum={1} ofs={2} startPretune={3}", index, SumFreq, offsetFreq, startPretune));

            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1);
            // Same open, set, mask and close order as in FindStartingPretune, here at this
            // frequency's sum frequency.
            Dut.WriteDevice(":DIAG:SYNT:FREQ " + SumFreq);
            ((ISourceAdjustment)Dut).WriteLatch("RF: INT_ENABLE", (mIntEnable & 0xffffff0f));
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 0);
            // Offset frequency is sent in Hz through a firmware test command.
            Dut.WriteDevice("DIAG:FMWR:TEST 3181,0," + (offsetFreq) + ",''");
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_PT_WIDE_BW_H", 0);
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_DAC", pretune);
            MiscUtils.sleep(100);

            //Report the all locked bit indicators
            MxgUtilities.ReportSynthLockState(Dut);

            // get the offset indicators and skip to the other end if in opposite condition
            int indicator = MxgUtilities.GetOffsetIndicatorValue(Dut);
            // The indicator at the start DAC value gives the side the search starts from: OPPOSITE
            // makes the DAC move down, any other value makes it move up; a LOCKED reading is only
            // logged.
            if (indicator == (int)OffsetIndicatorEnum.LOCKED)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "Offset unlock indicators report unexpected lock.");
            else if (indicator == (int)OffsetIndicatorEnum.OPPOSITE) 
                direction = -1;

            // coarse adjustment
            int attempts = 0;
            // Coarse search moves the DAC 10 counts per try, for up to 50 tries (500 counts),
            // until the indicator differs from the starting reading.
            while (attempts++ < COARSE_DAC_ATTEMPTS)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("P: {0}, coarse adjust p={1}", attempts, pretune));
                ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_DAC", pretune);
                MiscUtils.sleep(100);
                if (MxgUtilities.GetOffsetIndicatorValue(Dut) == (int)OffsetIndicatorEnum.LOCKED)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "Offset unlock indicators report unexpected lock.");
                }

                // A fresh reading is taken after the LOCKED check, and that reading decides
                // whether to keep stepping.
                if (MxgUtilities.GetOffsetIndicatorValue(Dut) == indicator) // not flipped yet
                    pretune += (COARSE_DAC_STEP * direction);
                else break;
            }

            // report Unlock bits
            MxgUtilities.ReportSynthLockState(Dut);
            // Fails only when every try was used and the indicator is unchanged; a flip seen on
            // the 50th try leaves attempts at 50 but passes.
            if (attempts >= COARSE_DAC_ATTEMPTS && MxgUtilities.GetOffsetIndicatorValue(Dut) == indicator)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "P: Could not find offset indicators flip while coarse adjusting");
                success = false;
                return 0;
            }
            
            // fine adjustment - back off same direction
            indicator = MxgUtilities.GetOffsetIndicatorValue(Dut);
            // check again for meaningless indicator values
            if (indicator == (int)OffsetIndicatorEnum.LOCKED)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "Offset unlock indicators report unexpected lock.");

            // Fine search steps one count back against the coarse direction until the indicator
            // leaves the side the coarse search ended on.
            attempts = 0;
            while (attempts++ < FINE_DAC_ATTEMPTS)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("P: {0} fine adjust p={1}", attempts, pretune));
                ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_DAC", pretune);
                MiscUtils.sleep(100);   
                
                int curIndicator = MxgUtilities.GetOffsetIndicatorValue(Dut);
                if(curIndicator == (int)OffsetIndicatorEnum.LOCKED)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "Offset unlock indicators report unexpected lock.");
                }

                if (curIndicator == indicator) // not flipped yet
                    pretune -= direction;
                else break;
            }

            // report Unlock bits
            MxgUtilities.ReportSynthLockState(Dut);
            // Same failure rule as the coarse search: all tries used with no change in the
            // indicator.
            if (attempts >= FINE_DAC_ATTEMPTS && MxgUtilities.GetOffsetIndicatorValue(Dut) == indicator)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "P: Could not find offset indicators flip while fine adjusting");
                success = false;
                return 0;
            }

            // final value is the last locked position
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("P: pret={0} FLIPPED!", pretune));
            // With direction +1 and a flip between 1018 and 1019, the fine loop ends at 1018,
            // which is kept; with direction -1 and a flip between 982 and 983, it ends at 983 and
            // the decrement gives 982. Either way, the lower of the two codes straddling the flip
            // is written.
            if (direction == -1) pretune -= 1;
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_DAC", pretune);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, string.Format("Setting pretune to {0} for lock check", pretune));
            MiscUtils.sleep(100);
            
            // Set Gain based on cal freq
            Dut.WriteDevice("DIAG:FMWR:TEST 3183,0," + mCalArrayOffsetGain[mCalArrayOffsetFreq_kHz.IndexOf(offsetFreq_kHz)] + ",''");
            //Set Int Bypass to LF needed for lock on 1EA
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 0);

            //Set wide BW to off
            ((ISourceAdjustment)Dut).WriteLatch("RF: SYNTH_OFFSET_PT_WIDE_BW_H", 0);

            //Wait a bit to let the loop settle before we look for unlocks
            MiscUtils.sleep(500);

            //Report the all locked bit indicators
            MxgUtilities.ReportSynthLockState(Dut);

            indicator = MxgUtilities.GetOffsetIndicatorValue(Dut);
            // The loop gets two chances to lock, each after a 500 ms wait, before the frequency
            // fails.
            if (indicator != (int)OffsetIndicatorEnum.LOCKED)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, "OFFSET FAILED TO LOCK indicators=" + indicator + ".  Will try again after longer wait.");
                MiscUtils.sleep(500);

                //Report the all locked bit indicators
                MxgUtilities.ReportSynthLockState(Dut);

                indicator = MxgUtilities.GetOffsetIndicatorValue(Dut);
                if (indicator != (int)OffsetIndicatorEnum.LOCKED)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "OFFSET STILL FAILED TO LOCK indicators=" + indicator);
                    success = false;
                    return 0;
                }
            }

            pretuneError = ((ISourceAdjustment)Dut).ReadAbus("RF: OFFSET_VCO_TUNE", 128, 20, 1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, "OFS Vtune=" + pretuneError);
            // Lock alone is not enough: a tune reading of 0.1 or more in magnitude fails the
            // frequency, so 0.08 passes and -0.12 fails.
            if (Math.Abs(pretuneError) >= 0.1)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FAILURE, "OFS Vtune=" + pretuneError + " too big (locked to different Freq?)");
                success = false;
                return 0;
            }
            // The returned value is also the one left written to the DAC.
            return pretune;
        }


        /// <summary>
        /// Returns the rounded average of 11 offset indicator readings.  A reading of 0 or 3
        /// is re-read up to 10 times before it is accepted.
        /// </summary>
        /// <returns></returns>
        private int GetOffsetIndicatorValue(out bool flipping)
        {
            // setup for this method
            double offsetIndicatorVal = 0;
            flipping = false;

            // Takes 11 samples; the odd count means the average can never fall exactly halfway
            // between two integers, so the final rounding has no ties.
            for (int i = 0; i < 11; i++)
            {
                int indicator, retries;
                retries = 0;

                // need to double check indicator because a valid 0 or 3 will abort busy cal
                do
                {
                    // Each sample is read at most ten times while it reads UNLOCKED or LOCKED, and
                    // the last read is kept whatever it is.
                    indicator = MxgUtilities.GetOffsetIndicatorValue(Dut);
                }
                while ((indicator == (int)OffsetIndicatorEnum.UNLOCKED || indicator == (int)OffsetIndicatorEnum.LOCKED)
                    && ++retries < 10);

                offsetIndicatorVal += indicator;
            }
            // Flags flipping when the sum is not a multiple of 11; for example ten readings of 1
            // and one of 2 sum to 12, setting flipping, and the method returns 1.
            if (offsetIndicatorVal / 11.0 != Math.Round(offsetIndicatorVal / 11.0))
            {
                flipping = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, "Offset indicators are flipping during a readback");
            }

            return  (int) Math.Round(offsetIndicatorVal / 11.0);
        }

        /// <summary>
        /// Linearly interpolate the Y-value at X for a line created with two points. (X1, Y1) and (X2, Y2)
        /// </summary>
        /// <param name="X"></param>
        /// <param name="X1"></param>
        /// <param name="Y1"></param>
        /// <param name="X2"></param>
        /// <param name="Y2"></param>
        /// <returns></returns>
        private double LinearInterpolate(double X, double X1, double Y1, double X2, double Y2)
        {
            double m = 0;

            // Equal X values would divide by zero, so Y1 is returned for that case.
            if (X2 - X1 != 0)
            {
                m = (Y2 - Y1) / (X2 - X1);
            }
            else
            {
                return Y1;
            }

            // Point-slope form; X can lie outside X1..X2, which is how UserRun extrapolates to the
            // next frequency.
            return Y1 + (m * (X - X1));
        }

        /// <summary>
        /// Creates and populates the graph object.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="curve"></param>
        private void CreateGraph(out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            graph = GraphingService.GetGraphProperties();
            curve = GraphingService.GetCurveProperties();
            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.SQUARE;
            curve.Label = "Offset Pretune DAC value";

            graph.Name = OperationName;
            graph.Title = "Offset Pretune DAC vs. Frequency (MHz)";
            graph.YAxisLabel = "Dac Value";
            graph.YAxisMin = 0;
            // Fixed Y range, kept because autoscaling is disabled below, so plotted points never
            // rescale the axis.
            graph.YAxisMax = 16383;
            graph.XAxisLabel = "Frequency (MHz)";
            // Needs at least one offset frequency; the X axis spans the lowest to the highest
            // sorted frequency in MHz.
            graph.XAxisMin = mOffsetFreqSorted_kHz[0] / 1000.0;
            graph.XAxisMax = mOffsetFreqSorted_kHz[mOffsetFreqSorted_kHz.Count - 1] / 1000.0;

            graph.YAxisMaxAutoScale = false;
            graph.YAxisMinAutoScale = false;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);
        }

        /// <summary>
        /// Display results.
        /// </summary>
        private void OutputOfsPretuneResults()
        {
            double ofsPretuneIntMin = 0;
            double ofsPretuneScale = 0.25;
            double ofsPretuneTargetV = -10 + (ofsPretuneScale * 0.07633587786259542 * 2.0);
            double ofsPretuneVCoarseTune = -ofsPretuneTargetV * 2.2109004739336493 * 0.9099099099099099;

            // Display results
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, string.Format("\n{0,16} {1,12} {2,15} {3,7}", "Ofs Freq (Hz)", "Pretune DAC", "Tune Voltage", "Status"));
            int count = 0;
            // Iterates only over recorded results, so after an abort it prints fewer rows than
            // there are frequencies.
            foreach (double offsetPretune in mOffsetPretuneSorted)
            {
                // Tune voltage is proportional to the DAC value over 16384, so a DAC value of 8192
                // shows half of ofsPretuneVCoarseTune.
                double tuneVoltage = ofsPretuneVCoarseTune * offsetPretune / 16384.0;
                string result = string.Format("{0,16} {1,12} {2,15:f6}", mOffsetFreqSorted_kHz[count] * 1e3, mOffsetPretuneSorted[count], tuneVoltage);
                // ofsPretuneIntMin is 0, so FAIL marks zero or negative values, including the 0
                // stored for a failed frequency.
                if (offsetPretune == 0 || offsetPretune <= ofsPretuneIntMin)
                    result = result + "    FAIL";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, result);
                ++count;
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, "");

            // Update cal data
            count = 0;
            foreach (double offsetPretune in mOffsetPretuneSorted)
            {
                // Reports each unique frequency in MHz with its pretune, zeros included; this runs
                // even when the batch failed, unlike the cal array update in UserRun.
                UpdateFrequencyIndexedResult("RF: SYNTH OFS PRETUNE", mOffsetFreqSorted_kHz[count] / 1000.0, mOffsetPretuneSorted[count++], "", 15000, 200);
            }
        }

    }
}
