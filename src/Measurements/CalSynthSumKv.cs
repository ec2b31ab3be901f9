/*
 * Measures the synthesizer sum-path tuning sensitivity (Kv, Hz per volt) at each cal frequency,
 * checks each value against fixed limits, and picks the attenuation row for each point. UserSetup
 * begins the calibration, pins bandcross entry 11 and loads the cal arrays. UserRun runs
 * computeSumKvs to fill mSumKvs, plots it with CreateKvGraph, picks an attenuation row per
 * frequency, and reports each Kv in MHz/V. UserCleanup restores the bandcross entry, resets the
 * instrument and ends the calibration. The lists are indexed in parallel by frequency position,
 * and an abort request stops each stage early.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    using System.Drawing;

    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.CalTest.ModuleCommon;

    using Agilent.Gondor.Base;

    using Agilent.TMFramework.ComponentModel;

    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(115, "Synthesizer Sum Kv Calibration", OperationTypeEnum.Standard, OperationRecoverTypeEnum.Standard)]
    public class CalSynthSumKv : MxgAdjustmentBase
    {
        //Local version of the data arrays, initialized to the current cal values for RF: ..
        private List<double> mCalArraySumFreq_kHz = new List<double>();
        private List<double> mCalArraySumPretune = new List<double>();
        private List<double> mCalArraySumGain = new List<double>();
        /// <summary>
        /// Measured Kv in Hz/V, one entry per frequency in mCalArraySumFreq_kHz at the same index;
        /// rebuilt by computeSumKvs on each run.
        /// </summary>
        private List<double> mSumKvs = new List<double>();
        /// <summary>
        /// Decides whether attenuation is chosen from the measured Kv or fixed at unity; read from
        /// the device in UserSetup.
        /// </summary>
        private bool mTripleLoop = true;

        public CalSynthSumKv(IContainer container)
            : base(container)
        {
        }

        public CalSynthSumKv()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();

            // Read before any measurement because UserRun's attenuation choice depends on it.
            mTripleLoop = Dut.IsTripleLoop;

            //Force bandcross to max (11) for this measurement
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3.0e6);
            // Refreshed right after the write so the measurements run with the forced bandcross
            // value.
            Dut.RefreshCals();

            //get a local copy of cal arrays
            mCalArraySumFreq_kHz = GetCalArrayForRead("RF: SYNTH SUM FREQ");
            mCalArraySumPretune = GetCalArrayForRead("RF: SYNTH SUM PRETUNE");
            //initialize to the currently stored cal (don't want to lose voltage or addr values
            mCalArraySumGain = GetCalArrayForReadWrite("RF: SYNTH SUM GAIN");

        }
        protected override void UserCleanup()
        {
            base.UserCleanup();

            // The bandcross entry forced in UserSetup is put back to its default before the cals
            // are refreshed, flushed and the instrument reset.
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.CalDefaults_SynthBandcrossFreq[11]);
            Dut.RefreshCals();
            Dut.FlushCal();
            Dut.Reset();

            // Pairs with the CalibrationBegin call in UserSetup.
            CalibrationEnd();
        }

        /// <summary>This is the main calibration algorithm</summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = default(PrimaryOutcome);
            // One step per frequency from computeSumKvs plus the three IncrementProgress calls
            // below, so 20 frequencies give 23 steps.
            SetProgressBarTotalSteps(mCalArraySumFreq_kHz.Count + 3);

            bool pass = true;
            // Kv values in Hz/V: the target sets the needed attenuation, and the min and max mark
            // a point as failed.
            double kvTarget = 130.0e6;
            double kvMin = 100.0e6;
            double kvMax = 400.0e6;
            int vi = 0;

            // Measure Sum Kv
            computeSumKvs();

            //Make the (T001 frequency vs, Sum Kv) graph
            if (!AbortRequested)
            {
                CreateKvGraph();
            }
            IncrementProgress();

            // Verify Functionality
            if (!AbortRequested)
            {
                List<double> attnLstDb = new List<double>(new double[] { 0.0, -1.75, -3.5, -5.2 });
                List<double> attnLstLin = new List<double>(new double[attnLstDb.Count]);
                // Converts each dB step to a linear amplitude ratio with 10^(dB/20): 0, -1.75,
                // -3.5 and -5.2 dB give about 1.000, 0.818, 0.668 and 0.550.
                for (int i = 0; i < attnLstDb.Count; ++i ) attnLstLin[i] =  Math.Pow(10.0, attnLstDb[i]/20.0);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                        string.Format("\n{0,16} {1,16} {2,19} {3,19} {4,19} {5,10} {6,7}",
                        "Sum Freq (Hz)", "Sum Kv (Hz/V)", "Needed Atten (Lin)", "Actual Atten (Lin)", "Actual Atten (dB)",
                        "Row Index", "Status"));

                // vi tracks the row shared by mSumKvs, the frequency list and the gain list; after
                // the loop it counts the rows processed, which bounds the write-back loop.
                vi = 0;
                foreach (double sumkv in mSumKvs)
                {
                    double kv = sumkv;
                    double neededAtten;
                    if (mTripleLoop)
                    {
                        // Example: a Kv of 200e6 Hz/V needs 130e6/200e6 = 0.65, which the search
                        // below matches to row 2 (0.668), since 0.018 away beats 0.100 away for
                        // row 3.
                        neededAtten = kvTarget / kv;
                    }
                    else
                    {
                        // Without triple loop the ratio is fixed at 1.0, so row 0 (0 dB) is always
                        // chosen.
                        neededAtten = 1.0;
                    }

                    // find closest match in the attenuation list
                    int bestIndex = 0;
                    for (int j = 0; j < attnLstLin.Count; ++j)
                    {
                        // The strict less-than keeps the earlier row when two rows are equally
                        // close.
                        if (Math.Abs(neededAtten - attnLstLin[j]) < Math.Abs(neededAtten - attnLstLin[bestIndex]) )
                            bestIndex = j;
                    }

                    // Sign is flipped so the logged value is the attenuation as a positive dB
                    // amount.
                    double attDb = -attnLstDb[bestIndex];    //dB needed
                    double attLin = attnLstLin[bestIndex];   //linear equiv

                    string line = string.Format("{0,16:g} {1,16:g} {2,19:f6} {3,19:f6} {4,19} {5,10:d}",
                            (mCalArraySumFreq_kHz[vi]*1000.0), //freq
                            kv,
                            neededAtten,
                            attLin, //actual atten in linear
                            attDb, //actual atten in log
                            bestIndex
                    );

                    // A point outside 100e6 to 400e6 Hz/V marks the row and fails the whole run,
                    // but its row choice is still stored and logging continues.
                    if (kv < kvMin || kv > kvMax)
                    {
                        line += "    FAIL";
                        pass = false;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, line);

                    // The gain list entry for this frequency is replaced by the chosen row index,
                    // not by a gain value.
                    mCalArraySumGain[vi] = (double)bestIndex;
                    vi++;

                    if (AbortRequested)
                    {
                        break;
                    }
                }
            }
            IncrementProgress();

            // Write back the computed Kvs
            if (!AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "");
                // Frequencies are passed in MHz (kHz / 1000) and Kv in MHz/V, with the max limit
                // given before the min.
                for (int i = 0; i < vi; i++)
                {
                    //avoid the code in write cal and do the following 
                    UpdateFrequencyIndexedResult("RF: SYNTH SUM GAIN", mCalArraySumFreq_kHz[i] / 1000.0, mSumKvs[i] / 1.0e6, "MHz/V", kvMax / 1.0e6, kvMin / 1.0e6);
                }
            }

            IncrementProgress();

            //-------------------------------------------
            // Set the final status as appropriate
            //-------------------------------------------
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Abort;
            }
            else if (!pass)
            {
                Status = PrimaryOutcome.Fail;
            }
            else
            {
                Status = PrimaryOutcome.Pass;
            }

            return Status;
        }

        private void computeSumKvs()
        {
            mSumKvs.Clear();
            // Pre-sizes the list with zeros so results can be stored by index; an abort leaves the
            // unmeasured points at zero.
            mSumKvs.AddRange(new double[mCalArraySumFreq_kHz.Count]);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                    "New Sum Kv algorithm.  Measured using " + 10.0 + " MHz deviation.");

            //
            // Measure the SUM TUNE voltages at each frequency
            //
            for (int freqIndx = 0; freqIndx < mCalArraySumFreq_kHz.Count; freqIndx++)
            {
                double beforeV = 0.0;
                double afterV = 24.0;
                double centerV = 12.0;

                // Neighbour points sit 10 MHz either side of the cal frequency, which is stored in
                // kHz and converted to Hz here.
                double beforeF = mCalArraySumFreq_kHz[freqIndx] * 1000.0 - 10.0e6;
                double targetF = mCalArraySumFreq_kHz[freqIndx] * 1000.0;
                double afterF = mCalArraySumFreq_kHz[freqIndx] * 1000.0 + 10.0e6;

                //measure the tune voltage at target frequency
                //if not locked, try a reprogram a few times
                int retries = 0;
                // Reprograms and waits 100 ms until the masked latch bits all read 0xF8; the
                // post-increment allows at most four writes before the voltage is read anyway.
                do
                {
                    Dut.WriteDevice(":DIAG:SYNT:FREQ " + targetF);
                    MiscUtils.sleep(100);
                } while (((int)Dut.ReadLatch("RF: INT_CONDITION") & 0xF8) != 0xF8 && retries++ < 3);
                // The voltage is read whether or not the loop ended with the latch condition met.
                centerV = Dut.ReadAbus("RF: INT_SUM2", 1024, 20.0, 1.0);

                if (AbortRequested)
                {
                    return;
                }

                // if a cal point before the current load
                if (freqIndx > 0)
                {
                    // Only measured when a point exists below; otherwise beforeV keeps its 0 V
                    // default, which feeds only the unused kvBefore.
                    retries = 0;
                    do
                    {
                        Dut.WriteDevice(":DIAG:SYNT:FREQ " + beforeF);
                        MiscUtils.sleep(100);
                    } while (((int)Dut.ReadLatch("RF: INT_CONDITION") & 0xF8) != 0xF8 && retries++ < 3);
                    beforeV = Dut.ReadAbus("RF: INT_SUM2", 1024, 20.0, 1.0);
                }

                if (AbortRequested)
                {
                    return;
                }

                // if a cal point after the current load
                if (freqIndx < mCalArraySumFreq_kHz.Count - 1)
                {
                    // Only measured when a point exists above; otherwise afterV keeps its 24 V
                    // default.
                    retries = 0;
                    do
                    {
                        Dut.WriteDevice(":DIAG:SYNT:FREQ " + afterF);
                        MiscUtils.sleep(100);
                    } while (((int)Dut.ReadLatch("RF: INT_CONDITION") & 0xF8) != 0xF8 && retries++ < 3);
                    afterV = Dut.ReadAbus("RF: INT_SUM2", 1024, 20.0, 1.0);
                }

                if (AbortRequested)
                {
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, string.Format("Measuring Sum tune voltages at {0} MHz", targetF/1.0e6));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, string.Format("   {0:g} MHz  --->  {1} V", beforeF / 1.0e6, beforeV));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, string.Format("   {0:g} MHz  --->  {1} V", targetF / 1.0e6, centerV));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, string.Format("   {0:g} MHz  --->  {1} V", afterF / 1.0e6, afterV));

                //
                // Compute the two Kvs on each side of the cal frequency
                //

                //uses the actual spacing so unevenly spaced points are handled
                double kvBefore = (targetF - beforeF) / (centerV - beforeV);
                // Example: 990, 1000 and 1010 MHz reading 11.9, 12.0 and 12.1 V give 10e6 / 0.1 =
                // 100e6 Hz/V on each side; equal voltages on one side give an infinite Kv, which
                // later fails the range check.
                double kvAfter = (afterF - targetF) / (afterV - centerV);

                // Average of both slopes, used only for interior points.
                double kvCenterAlt = (kvBefore + kvAfter) / 2.0;

                //trim non-significant digits
                kvBefore = Math.Round(kvBefore);
                kvAfter = Math.Round(kvAfter);
                kvCenterAlt = Math.Round(kvCenterAlt);

                // The first point has no measured lower neighbour and the last no upper one, so
                // each uses its one measured side; with a single frequency the first branch wins
                // and kvAfter comes from the 24 V default.
                if (freqIndx == 0)
                {
                    // 1st point use the Kv after
                    mSumKvs[freqIndx] = kvAfter;
                }
                else if (freqIndx == mCalArraySumFreq_kHz.Count - 1)
                {
                    // last point use the Kv before
                    mSumKvs[freqIndx] = kvBefore;
                }
                else
                {
                    //interior points use the average of both sides
                    mSumKvs[freqIndx] = kvCenterAlt;
                }

                if (AbortRequested) return;
                // Counted once per frequency, matching the per-frequency part of the total set in
                // UserRun.
                IncrementProgress();
            }
        }

        private void CreateKvGraph()
        {
            IXYGraphProperties gp = GraphingService.GetGraphProperties();
            IXYCurveProperties cp = GraphingService.GetCurveProperties();

            cp.Color = Color.Green;
            cp.SymbolType = SymbolType.Square;
            cp.Label = "Sum Kv (MHz/V)";

            gp.Name = OperationName;
            gp.Title = "Sum Kv (MHz/V) vs. Frequency (MHz)";
            gp.YAxisLabel = "Sum Kv (MHz/V)";
            gp.XAxisLabel = "Frequency (MHz)";
            // The X range comes from the first and last stored frequencies, so at least one
            // frequency is needed or the index access throws.
            gp.XAxisMin = (mCalArraySumFreq_kHz[0] / 1000.0);
            gp.XAxisMax = (mCalArraySumFreq_kHz[mCalArraySumFreq_kHz.Count - 1] / 1000.0);
            gp.YAxisMaxAutoScale = true;
            gp.YAxisMinAutoScale = true;
            gp.CurveColorAutoMode = false;
            gp.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(gp, cp);

            // Points are plotted in MHz against Kv in MHz/V, one per frequency, in stored order.
            for (int i = 0; i < mCalArraySumFreq_kHz.Count; i++)
                GraphingService.AddPointToCurve(gp, cp, mCalArraySumFreq_kHz[i] / 1000.0, mSumKvs[i] / 1.0e6);
        }
    }
}
