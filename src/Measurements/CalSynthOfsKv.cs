/*
 * Derives an offset-loop Kv in Hz/V for each offset frequency from the stored pretune values, then
 * writes a matching gain-table choice into the "RF: SYNTH OFS GAIN" cal array. UserSetup reads the
 * frequency and pretune arrays and builds ascending, de-duplicated frequency and pretune lists.
 * UserRun calls ComputeOffsetKvs, which fills mOffsetKvsSorted from neighbouring points, and
 * CreateKvGraph, which plots those values. It then matches each Kv to the nearest entry of a fixed
 * attenuation table. The choices are copied back into the gain array, in its stored order, only
 * when every Kv lies inside the limits and no abort occurred.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.Apa.MfgTools;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.Padb;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using System.Drawing;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(112, "Synthesizer Offset Kv Calibration", OperationTypeEnum.Standard, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    //------------------------------------------------------------------------------------------------
    // class CalSynthOfsKv
    // 
    // Purpose: Calibrates the offset kVs
    //
    // Instrument: MXGX
    //------------------------------------------------------------------------------------------------
    public class CalSynthOfsKv : MxgAdjustmentBase
    {
        /// <summary>
        /// Cal arrays as fetched in UserSetup, in their stored order. The frequency, pretune and
        /// gain arrays share one index, so entry n of each belongs to the same point; both the
        /// pretune lookup and the final gain write rely on this.
        /// </summary>
        private List<Double> mCalArrayOffsetFreq_kHz = new List<Double>();
        private List<Double> mCalArrayOffsetPretune = new List<Double>();
        private List<Double> mCalArrayOffsetGain = new List<Double>();
        /// <summary>
        /// Working lists in ascending-frequency order with duplicates removed, all on one index.
        /// UserSetup fills frequency and pretune, ComputeOffsetKvs fills Kv, and UserRun fills
        /// gain.
        /// </summary>
        private List<double> mOffsetFreqSorted_kHz = new List<double>();
        private List<double> mOffsetPretuneSorted = new List<double>();
        private List<double> mOffsetKvsSorted = new List<double>();
        private List<double> mOffsetGainSorted = new List<double>();

        public CalSynthOfsKv(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalSynthOfsKv() : base()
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

			// Backup the instrument's current Offset Pretune and Offset Kv adjustment values
			// so they can be restored upon cleanup
			CalibrationBegin();

			// Create dataset for offset pretune and kv cals
            mCalArrayOffsetFreq_kHz = GetCalArrayForRead("RF: SYNTH OFS FREQ");
            mCalArrayOffsetPretune = GetCalArrayForRead("RF: SYNTH OFS PRETUNE");
			mCalArrayOffsetGain = GetCalArrayForReadWrite("RF: SYNTH OFS GAIN");

            // Create list of offsetPretunes sorted in order of increasing offsetFreq
            foreach (double freq in mCalArrayOffsetFreq_kHz)
            {
                // Each frequency is kept once, so a repeated value in the cal array yields a
                // single Kv and a single gain choice.
                if (!mOffsetFreqSorted_kHz.Contains(freq))
                    mOffsetFreqSorted_kHz.Add(freq);
            }
            mOffsetFreqSorted_kHz.Sort();

            foreach (double freq in mOffsetFreqSorted_kHz)
            {
                // IndexOf returns the first position of the frequency in the unsorted array, so a
                // repeated frequency uses the pretune at its first occurrence. The result lines up
                // index for index with the sorted frequency list.
                mOffsetPretuneSorted.Add( mCalArrayOffsetPretune[mCalArrayOffsetFreq_kHz.IndexOf(freq)] );
            }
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

			Dut.RefreshCals();
            Dut.FlushCal();

			// Reset the signal generator
			Dut.Reset();
			// CalibrationEnd comes last, after the reset, and pairs with CalibrationBegin in
			// UserSetup.
			CalibrationEnd();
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
            // Steps are one after the Kv computation and graph, one per frequency in the gain
            // loop, and one before the status is set, hence the count plus two.
            SetProgressBarTotalSteps(mOffsetPretuneSorted.Count + 2);  // a/c to how many frequencies
            bool allPassed = true;
            bool kvPassed = true;
            // Acceptance window for each Kv in Hz/V, 50 to 700 MHz/V. A value outside it fails the
            // run and blocks the write to the gain array.
            double kvMin = 50E6;
            double kvMax = 700E6;
            double kvTarget;

            ComputeOffsetKvs();
            if (!AbortRequested)
            {
                CreateKvGraph();
            }

			IncrementProgress();
			if (!AbortRequested)
            {
                List<double> gainIndexDB;
                List<double> gainIndexLinear;
                // Two gain tables are possible. The first uses a 148.5 MHz/V target with 2 dB
                // steps and stores the step's dB value. The second uses a 100 MHz/V target with a
                // finer table and stores the table index.
                if (!allPassed)
                {
                    kvTarget = 148.5E6;
                    double[] gainIndexArrayDB = { 0, -2.0, -4.0, -6.0, -8.0, -10.0, -12.0 };
                    gainIndexDB = new List<double>(gainIndexArrayDB);
                    gainIndexLinear = new List<double>(new double[gainIndexDB.Count]);
                }
                else
                {
                    kvTarget = 100E6;
                    double[] gainIndexArrayDB = { 0, -1.289, -2.582, -3.884, -5.184, -6.477, -7.780, -9.162, -10.455, -11.758, -13.043, -14.336, -15.638 };
                    gainIndexDB = new List<double>(gainIndexArrayDB);
                    gainIndexLinear = new List<double>(new double[gainIndexDB.Count]);
                }

                // Converts each dB entry to a linear ratio, 10^(dB/20); for example, -6.0 dB gives
                // about 0.501.
                for (int i = 0; i < gainIndexDB.Count; i++)
                    gainIndexLinear[i] = Math.Pow(10, (gainIndexDB[i] / 20));

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    string.Format("\n{0,16} {1,16} {2,19} {3,19} {4,19} {5,10} {6,7}",
                    "Ofs Freq (Hz)",
                    "Ofs Kv (Hz/V)",
                    "Needed Atten (Lin)",
                    "Actual Atten (Lin)",
                    "Actual Atten (dB)",
                    "Row Index",
                    "Status"));

                for (int i = 0; i < mOffsetFreqSorted_kHz.Count; i++)
                {
                    // Kv comes from ComputeOffsetKvs at the same index, so it belongs to
                    // mOffsetFreqSorted_kHz[i].
                    double kv = mOffsetKvsSorted[i];
                    double gainThis = kvTarget / kv;   // the linear value of the gain step size to cause the Kv shift
                    // Linear search for the table entry nearest gainThis; the strict comparison
                    // keeps the lower index on ties. With kv = 200E6 and a 100E6 target, gainThis
                    // is 0.5. Index 4 (-5.184 dB) gives about 0.551 and index 5 (-6.477 dB) about
                    // 0.474, so index 5 wins.
                    int closestIndex = 0;
                    for (int j = 0; j < gainIndexLinear.Count; j++)
                    {
                        if (Math.Abs(gainThis - gainIndexLinear[j]) < Math.Abs(gainThis - gainIndexLinear[closestIndex]))
                        {
                            closestIndex = j;
                        }
                    }
                    string outstr;
                    if (!allPassed)
                    {
                        // Table steps here are 2 dB apart, so the index times two is the
                        // attenuation in positive dB. This dB value, not the index, is what this
                        // branch stores.
                        double gainThisActual_dB = closestIndex * 2;
                        double gainThisActual_lin = gainIndexLinear[closestIndex];
                        // Columns follow the header above; the frequency is printed in Hz by
                        // scaling kHz by 1000.
                        outstr = string.Format("{0,16:g} {1,16:g} {2,19:f6} {3,19:f6} {4,19} {5,10:d}",
                            mOffsetFreqSorted_kHz[i] * 1000,
                            kv,
                            gainThis,
                            gainThisActual_lin,
                            gainThisActual_dB,
                            closestIndex);

                        if (kv < kvMin || kv > kvMax)
                        {
                            outstr += "    FAIL";
                            kvPassed = false;
                        }
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, outstr);
                        mOffsetGainSorted.Add(gainThisActual_dB);                    
                    }
                    else
                    {
                        // Positive dB is used only in the log line. This branch stores the table
                        // index itself in mOffsetGainSorted.
                        double gainThisActual_dB = -gainIndexDB[closestIndex];
                        double gainThisActual_lin = gainIndexLinear[closestIndex];
                        outstr = string.Format("{0,16:g} {1,16:g} {2,19:f6} {3,19:f6} {4,19} {5,10:d}",
                            mOffsetFreqSorted_kHz[i] * 1000,
                            kv,
                            gainThis,
                            gainThisActual_lin,
                            gainThisActual_dB,
                            closestIndex);

                        if (kv < kvMin || kv > kvMax)
                        {
                            // An out-of-range row is marked but still logged and stored; only
                            // kvPassed carries the failure forward.
                            outstr += "  ** ";
                            kvPassed = false;
                        }
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, outstr);
                        mOffsetGainSorted.Add(closestIndex);                    
                    }

                    IncrementProgress();
                    // An abort leaves mOffsetGainSorted shorter than the frequency list. Every
                    // later stage tests AbortRequested, so the partial list is neither reported
                    // nor written.
                    if (AbortRequested)
                    {
                        break;
                    }                    
                }
			}

            if (!AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");

                // Reports each Kv in MHz/V against its frequency in MHz (kHz / 1000), passing the
                // upper limit before the lower.
                for (int i = 0; i < mOffsetGainSorted.Count; i++)
                {
                    UpdateFrequencyIndexedResult("RF: SYNTH OFS GAIN", mOffsetFreqSorted_kHz[i] / 1000,
                        mOffsetKvsSorted[i] / 1E6, "MHz/V", kvMax / 1E6, kvMin / 1E6);
                }
            }

			if (!AbortRequested) 
			{
                if (kvPassed)
                {
                    // Maps each stored array position back to its sorted slot through its
                    // frequency. The written gains therefore keep the array's own order, and
                    // repeated frequencies receive the same value.
                    for (int i = 0; i < mCalArrayOffsetFreq_kHz.Count; i++)
                        mCalArrayOffsetGain[i] = mOffsetGainSorted[mOffsetFreqSorted_kHz.IndexOf(mCalArrayOffsetFreq_kHz[i])];                    
                }
			}

			IncrementProgress();

			// An abort takes precedence over a Kv failure.
			if (AbortRequested) 
                Status = PrimaryOutcome.Abort;
			else if (!kvPassed)
                Status = PrimaryOutcome.Fail;
			else
                Status = PrimaryOutcome.Pass;
            return Status;

        }

        private void ComputeOffsetKvs()
        {
            // Pre-sizes the Kv list with zeros so it can be written by index. With fewer than
            // three frequencies the loop below never runs, every Kv stays zero, and the range
            // check in UserRun then fails.
            mOffsetKvsSorted.AddRange(new double[mOffsetFreqSorted_kHz.Count]);

            // k is the last index. Interior points 1..k-1 each get a centred Kv, and the two ends
            // take the one-sided slope to their only neighbour.
            int k = mOffsetFreqSorted_kHz.Count - 1;

            // One sensor reading, taken before the loop, sets the pretune scale shared by all
            // points; the constants are applied as given.
            double vcoTemp = Dut.ReadAbus("RF: VCO_TEMPSENS", 1024, 20.0, 0.0);
            double tempDeg = -10.0 + vcoTemp * 7.633587786259542E-02 * 2.0;
            double pretuneStepFreq = -tempDeg * 2.2109004739336493;

            // Compute offset Kvs for each frequency
            for (int i = 1; i < k; i++)
            {
                double f1 = mOffsetFreqSorted_kHz[i - 1] * 1000;
                double f2 = mOffsetFreqSorted_kHz[i] * 1000;
                double f3 = mOffsetFreqSorted_kHz[i + 1] * 1000;

                double v1 = mOffsetPretuneSorted[i - 1];
                double v2 = mOffsetPretuneSorted[i];
                double v3 = mOffsetPretuneSorted[i + 1];

                // Each pretune code is scaled by pretuneStepFreq and divided by 0x4000 (16384) to
                // give the denominator terms for the slopes.
                double p2 = ((pretuneStepFreq * v1) / 0x4000);
                double p3 = ((pretuneStepFreq * v2) / 0x4000);
                double p4 = ((pretuneStepFreq * v3) / 0x4000);

                // Slope between neighbours: with f1 = 1e6 Hz, f2 = 2e6 Hz, p2 = 0.10 and p3 =
                // 0.11, Kv21 = 1e6 / 0.01 = 1e8. Equal pretunes give a zero denominator, which in
                // double arithmetic yields infinity or NaN rather than an exception.
                double Kv21 = (f2 - f1) / (p3 - p2);
                double Kv32 = (f3 - f2) / (p4 - p3);
                // The centred value averages the unrounded slopes; rounding happens only
                // afterwards.
                double Kv31 = ((Kv21 + Kv32) / 2);

                Kv21 = Math.Round(Kv21);
                Kv32 = Math.Round(Kv32);
                Kv31 = Math.Round(Kv31);

                // Save the averages
                mOffsetKvsSorted[i] = Kv31;
                // The end points are filled only on the first and last passes. An abort before i
                // reaches k-1 leaves the last Kv at zero.
                if (i == 1)
                    mOffsetKvsSorted[0] = Kv21;
                if (i == k - 1)
                    mOffsetKvsSorted[k] = Kv32;

                if (AbortRequested)
                    break;
            }
        }

        // Creates the graph for the offset Kv calibration.
        private void CreateKvGraph()
        {
            IXYGraphProperties graph = GraphingService.GetGraphProperties();
            IXYCurveProperties curve = GraphingService.GetCurveProperties();

            curve.Color = System.Drawing.Color.Green;
            curve.SymbolType = SymbolType.Star5;
            curve.Label = "Offset Kv (MHz/V)";

            graph.Name = OperationName;
            graph.Title = "Offset Kv (MHz/V) vs. Frequency (MHz)";
            graph.YAxisLabel = "Offset Kv (MHz/V)";
            graph.XAxisLabel = "Frequency (MHz)";

            // These values are unique to every execution
            graph.XAxisMin = mOffsetFreqSorted_kHz[0] / 1000;
            // The list is sorted, so its first and last entries are the lowest and highest
            // frequencies, shown in MHz.
            graph.XAxisMax = mOffsetFreqSorted_kHz[mOffsetFreqSorted_kHz.Count - 1] / 1000;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);

            // Reads every Kv, so CreateKvGraph must run after ComputeOffsetKvs; Kv is plotted in
            // MHz/V.
            for (int i = 0; i < mOffsetFreqSorted_kHz.Count; i++)
            {
                GraphingService.AddPointToCurve(graph, curve,
                    mOffsetFreqSorted_kHz[i] / 1000,
                    mOffsetKvsSorted[i] / 1E6);
            }
        }

    }	// class CalSynthOfsKv
}
