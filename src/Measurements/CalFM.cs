/*
 * Calibrates the synthesizer's out-of-band FM gain tables. At each calibration frequency it reads
 * the tuning voltage with the FM cal scale and offset latches cleared. It then sets the offset
 * latch and searches for the diagnostic command value that brings the voltage back to that
 * reading; the gain is that value divided by the deviation. UserSetup opens the calibration,
 * caches the writable FracN and Sum gain lists and forces bandcross entry 11 to 3e6, which
 * UserCleanup restores before flushing and resetting. UserRun zeroes both tables, then runs the
 * FracN pass (triple-loop units only) and the Sum pass, each going through CalMod and Tune and
 * writing its list back to the device.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.MeasurementHelpers;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithm(131, "Synthesizer FM Calibration", OperationTypeEnum.SingleOperation)]
    [DesignerCategory("Code")]
    public class CalFM : MxgAdjustmentBase
    {
        /// <summary>
        /// Writable FracN gain list, zeroed by DefaultCalArrays and filled in place by CalMod;
        /// written back by CalFracNMod unless aborted.
        /// </summary>
        private List<double> mFracNFmCalArray;
        private List<double> mSumFmCalArray;
        /// <summary>
        /// Copied from Dut.IsTripleLoop in UserSetup; it decides whether the FracN pass runs and
        /// whether its points count toward the progress total.
        /// </summary>
        private bool mTripleLoop = true;

        public CalFM(IContainer container)
            : base(container)
        {
        }

        public CalFM()
        {
        }

        protected override void UserSetup()
        {
            //Perform Pre Algorithm Code
            base.UserSetup();
            // CalibrationBegin must come first: the cal-array reads below and the array-size
            // queries in UserRun rely on it.
            CalibrationBegin();

            mFracNFmCalArray = GetCalArrayForReadWrite("RF: SYNTH FRN FM OB GAIN");
            mSumFmCalArray = GetCalArrayForReadWrite("RF: SYNTH SUM FM OB GAIN");

            mTripleLoop = Dut.IsTripleLoop;

            //temporarily set the N/M bandswitch so it always goes
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3e6);
            Dut.RefreshCals();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

            //restore the N/M bandswitch.
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.CalDefaults_SynthBandcrossFreq[11]);
            Dut.RefreshCals();

            Dut.FlushCal();
            Dut.Reset();

            CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = PrimaryOutcome.Nil;

            //Determine how many frequencies we'll have to loop over, this of course needs
            //to happen after CalibrationBegin is executed.
            if (mTripleLoop)
            {
                // One step for the zeroing in DefaultCalArrays plus one per point, since CalMod
                // increments once per frequency. Example: 20 FracN and 30 Sum points give 51
                // steps.
                SetProgressBarTotalSteps(1 + Dut.GetCalArraySize("RF: SYNTH FRN FREQ") + Dut.GetCalArraySize("RF: SYNTH SUM FREQ"));
            }
            else
            {
                SetProgressBarTotalSteps(1 + Dut.GetCalArraySize("RF: SYNTH SUM FREQ"));
            }

            bool retVal = true;

            if (!AbortRequested)
            {
                DefaultCalArrays();

                IncrementProgress();
            }

            if (!AbortRequested && mTripleLoop)
            {
                // The pass is called on the left of && so it runs even after an earlier failure;
                // retVal only accumulates failure.
                retVal = CalFracNMod() && retVal;
                Dut.RefreshCals();
            }

            if (!AbortRequested)
            {
                retVal = CalSumMod() && retVal;
                Dut.RefreshCals();
            }

            //Determine the status of the algorithm
            if (AbortRequested)
            {
                Status = PrimaryOutcome.UserAbort;
            }
            else if (!retVal)
            {
                Status = PrimaryOutcome.Fail;
            }
            else
            {
                Status = PrimaryOutcome.Pass;
            }

            return Status;
        }

        /// <summary>
        /// Sets the first size entries of each cached list to zero (size from the device frequency
        /// array), writes them and refreshes, so every point starts from zero gain. Each cached
        /// list must hold at least that many entries or the indexer throws.
        /// </summary>
        private void DefaultCalArrays()
        {
            //things are calibrated by trying to get the FM moving by some amount across the entire band.
            //As a result, we'll start by assuming nothing is correct and multiply the FM curve by zero
            int size = Dut.GetCalArraySize("RF: SYNTH SUM FREQ");
            
            for (int i = 0; i < size; i++)
                mSumFmCalArray[i] = 0;

            Dut.WriteCalArray("RF: SYNTH SUM FM OB GAIN", mSumFmCalArray);

            if (Dut.IsTripleLoop)
            {
                //things are calibrated by trying to get the FM moving by some amount across the entire band.
                //As a result, we'll start by assuming nothing is correct and multiply the FM curve by zero
                size = Dut.GetCalArraySize("RF: SYNTH FRN FREQ");
                
                for (int i = 0; i < size; i++)
                    mFracNFmCalArray[i] = 0;

                Dut.WriteCalArray("RF: SYNTH FRN FM OB GAIN", mFracNFmCalArray);
            }

            Dut.RefreshCals();
        }


        /// <summary>
        /// Derives a front-panel frequency for each FracN cal frequency from an offset measured at
        /// 3 GHz, enables 1 MHz FM, and calibrates and plots every point through CalMod. Each
        /// scaled gain is then limit-checked. On abort the graph is closed and nothing is written;
        /// otherwise the list is written even when a limit fails.
        /// </summary>
        private bool CalFracNMod()
        {
            bool retVal = true;

            String vtuneAbus = "RF: FRACN_VCO_TUNE";

            String vtuneWriteCommand = ":DIAG:FMWR:TEST 3106,0,{0:e},''";

            double deviation = 1e6; //1MHz peak is the value that the MXG appears to use, but we need to be consistent.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("Calibrating the FracN OOB FM with a deviation of {0} kHz", deviation / 1000));

            //now perform the measurement setup for the FM.
            List<double> frnFreqs = GetCalArrayForRead("RF: SYNTH FRN FREQ");
            List<double> vcoFreqs = new List<double>();

            //Determine the actual VCO frequency required
            Dut.WriteDevice(":DIAG:SYNT:FREQ 3e9");
            Dut.WriteDevice(":DIAG:FMWR:TEST? 3153,0,0,''");
            // The reply is parsed with invariant culture and scaled by 1e3; fpdif is its distance
            // from the requested 3e9. Example: a reply of 2999990 gives fp 2.99999e9 and fpdif
            // 1e4.
            double fp = Convert.ToDouble(Dut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture) * 1e3;
            double fpdif = 3e9 - fp;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, "F: frnFreq,actFreq,fpFreq,vtune");

            double frnFreq;
            double actFreq;
            double fpFreq;

            //Calculate the required front panel frequency from the VCO frequncy list
            List<double> fpFreqs = new List<double>();
            foreach (double d in frnFreqs)
            {
                frnFreq = d;                                        // fracN freq (GHz)
                actFreq = frnFreq * 1e3;                            // fracN freq machine readable
                // Example: actFreq 4.8e9 and fpdif 1e4 give fpFreq = 3e9 + 3e8 - 1e4 = 3.29999e9.
                fpFreq = 3e9 + (actFreq / 16 - fpdif); // fp freq corresponding to fracN

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("{0:g},{1:g},{2:g}", fpFreq, actFreq, fpdif));

                fpFreqs.Add(fpFreq);
                vcoFreqs.Add(actFreq);
            }
            Dut.WriteDevice("FM:DEV " + deviation);
            Dut.WriteDevice("FM:STAT 1");

            //Prepare the graph
            IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
            IXYCurveProperties curveProperties = GraphingService.GetCurveProperties();

            curveProperties.Color = System.Drawing.Color.Green;
            curveProperties.SymbolType = SymbolType.Square;
            curveProperties.Label = "FracN OOB FM Gain";
            graphProperties.Name = "FracN OOB FM Gain";
            graphProperties.Title = "FracN OOB FM Gain";
            graphProperties.YAxisLabel = "Gain";
            graphProperties.XAxisLabel = "Frequency (MHz)";
            // Indexing the first and last entries requires a non-empty FracN frequency array.
            graphProperties.XAxisMin = vcoFreqs[0] / 1e6;
            graphProperties.XAxisMax = vcoFreqs[vcoFreqs.Count - 1] / 1e6;
            graphProperties.YAxisMaxAutoScale = true;
            graphProperties.YAxisMinAutoScale = true;
            graphProperties.CurveColorAutoMode = false;
            graphProperties.SymbolTypeAutoMode = false;

            //Now add the curves to the graph
            GraphingService.PlotCurveOnGraph(graphProperties, curveProperties);

            // make the calls with this instrument...
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("{0,15}   {1,10}   {2,10}   {3,15}", "Frn Freq (MHz)", "Vtune CW", "Vtune FM", "Cal Value"));
            // Deviations up to 2.5e6 are multiplied by 16, so with 1e6 here CalMod divides each
            // tuned value by 1.6e7. retVal takes CalMod's result, which is false only on abort.
            retVal = CalMod(fpFreqs, vcoFreqs, mFracNFmCalArray, vtuneAbus, vtuneWriteCommand, (deviation > 2.5e6 ? deviation : deviation * 16), graphProperties, curveProperties);

            for (int i = 0; i < mFracNFmCalArray.Count; i++)
            {
                UpdateFrequencyIndexedResult("RF: SYNTH FRN FM OB GAIN", vcoFreqs[i]/1e6, mFracNFmCalArray[i]*1e9, "", 100, 1e-3);

                // Scaled by 1e9, each gain must lie in 1e-3..100, so the raw gain must be
                // 1e-12..1e-7. Example: 0.1 / 1.6e7 = 6.25e-9 scales to 6.25 and passes.
                if (mFracNFmCalArray[i] * 1e9 > 100 || mFracNFmCalArray[i] * 1e9 < 1e-3)
                {
                    retVal = false;
                }
            }


            if (AbortRequested)
            {
                GraphingService.CloseGraph(graphProperties);
                return false;
            }

            Dut.WriteCalArray("RF: SYNTH FRN FM OB GAIN", mFracNFmCalArray);

            GraphingService.SaveGraphToFile(graphProperties, true);
            GraphingService.CloseGraph(graphProperties);

            return retVal;

        }

        /// <summary>
        /// Same flow as the FracN pass. The differences are that the Sum frequencies times 1e3
        /// serve as both front-panel and VCO lists, the deviation is 10 MHz and passed unscaled,
        /// and another abus and test command are tuned. Example: 0.1 / 1e7 = 1e-8, scaled to 10.
        /// </summary>
        private bool CalSumMod()
        {
            bool retVal = true;

            String vtuneAbus = "RF: INT_SUM2";
            String vtuneWriteCommand = ":DIAG:FMWR:TEST 3107,0,{0:e},''";
            double deviation = 1e7; //10MHz peak is the value that the MXG appears to use, but we need to be consistent.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("Calibrating the Sum OOB FM with a deviation of {0} kHz", deviation / 1000));

            //now perform the measurement setup for the FM.
            List<double> sumFreqs = GetCalArrayForRead("RF: SYNTH SUM FREQ");

            List<double> vcoFreqs = new List<double>();

            foreach (double d in sumFreqs)
                vcoFreqs.Add(d * 1e3);

            Dut.WriteDevice("FM:DEV " + deviation);
            Dut.WriteDevice("FM:STAT 1");

            //Prepare the graph
            IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
            IXYCurveProperties curveProperties = GraphingService.GetCurveProperties();

            curveProperties.Color = System.Drawing.Color.Green;
            curveProperties.SymbolType = SymbolType.Square;
            curveProperties.Label = "Sum OOB FM Gain";
            graphProperties.Name = "Sum OOB FM Gain";
            graphProperties.Title = "Sum OOB FM Gain";
            graphProperties.YAxisLabel = "Gain";
            graphProperties.XAxisLabel = "Frequency (MHz)";
            graphProperties.XAxisMin = vcoFreqs[0] / 1e6;
            graphProperties.XAxisMax = vcoFreqs[vcoFreqs.Count - 1] / 1e6;
            graphProperties.YAxisMaxAutoScale = true;
            graphProperties.YAxisMinAutoScale = true;
            graphProperties.CurveColorAutoMode = false;
            graphProperties.SymbolTypeAutoMode = false;

            //Now add the curves to the graph
            GraphingService.PlotCurveOnGraph(graphProperties, curveProperties);

            // make the calls with this instrument...
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("{0,15}   {1,10}   {2,10}   {3,15}", "Sum Freq (MHz)", "Vtune CW", "Vtune FM", "Cal Value"));
            retVal = CalMod(vcoFreqs, vcoFreqs, mSumFmCalArray, vtuneAbus, vtuneWriteCommand, deviation, graphProperties, curveProperties);

            for (int i = 0; i < mSumFmCalArray.Count; i++)
            {
                UpdateFrequencyIndexedResult("RF: SYNTH SUM FM OB GAIN", vcoFreqs[i] / 1e6, mSumFmCalArray[i] * 1e9, "", 100, 1e-3);

                if (mSumFmCalArray[i] * 1e9 > 100 || mSumFmCalArray[i] * 1e9 < 1e-3)
                {
                    retVal = false;
                }
            }

            if (AbortRequested)
            {
                GraphingService.CloseGraph(graphProperties);
                return false;
            }

            Dut.WriteCalArray("RF: SYNTH SUM FM OB GAIN", mSumFmCalArray);

            GraphingService.SaveGraphToFile(graphProperties, true);
            GraphingService.CloseGraph(graphProperties);

            return retVal;
        }

        /// <summary>
        /// Per index: sets the synth to frontPanelFreqs[i] and reads the CW voltage with both FM
        /// cal latches at 0. It then sets the offset latch to 0x7fff and lets Tune find the command
        /// value that reads back that voltage; value / dev is stored in fmGains[i]. vcoFreqs only
        /// feeds logs and the graph, and fmGains must be at least as long as frontPanelFreqs.
        /// </summary>
        private bool CalMod(List<double> frontPanelFreqs, List<double> vcoFreqs, List<double> fmGains, String vtuneAbus, String tuneCommand, double dev, IXYGraphProperties graph, IXYCurveProperties curve)
        {
            bool retVal = true;
            // Carried across points: each tuned value seeds Tune at the next frequency, so only
            // the first point starts from 0.1.
            double startValue = 0.1;

            for (int i = 0; i < frontPanelFreqs.Count; i++)
            {
                double freq = frontPanelFreqs[i];

                // set the source frequency/amplitude
                int cnt = 0;

                // Rewrites the frequency every 100 ms until all bits of mask 0x00f8 in the
                // condition latch are set; the post-increment allows at most four writes, after
                // which the point proceeds regardless.
                do
                {
                    Dut.WriteDevice(":DIAG:SYNT:FREQ " + freq);
                    MiscUtils.sleep(100);
                }
                while ((((uint)Dut.ReadLatch("RF: INT_CONDITION")) & 0x00f8) != 0x00f8 && cnt++ < 3);

                Dut.WriteLatch("RF: FM_CAL_SCALE", 0);
                Dut.WriteLatch("RF: FM_CAL_OFFSET", 0);

                MiscUtils.sleep(100);

                double measTuneVolt = Dut.ReadAbus(vtuneAbus, 65535, 1, 0);

                Dut.WriteLatch("RF: FM_CAL_OFFSET", 0x7fff);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, string.Format("M: {0:g},{1,8:f4}", freq, measTuneVolt));
            
                //tune the oscillator to approximately dev
                startValue = Tune(vtuneAbus, measTuneVolt, tuneCommand, startValue);

                //get the gain.
                double measPptVtune = Dut.ReadAbus(vtuneAbus, 65535, 1, 0);

                // Example: tuned value 0.08 with dev 1.6e7 gives gain 5e-9.
                double gain = startValue / dev;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, String.Format("{0,15:g}   {1,10:f6}   {2,10:f6}   {3,15:e}", vcoFreqs[i] / 1e6, measTuneVolt, measPptVtune, gain));

                fmGains[i] = gain;

                GraphingService.AddPointToCurve(graph, curve, vcoFreqs[i] / 1e6, gain);

                IncrementProgress();

                if (AbortRequested)
                    break;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "");

            return retVal && !AbortRequested;
        }

        /// <summary>
        /// Secant search: writes 0 and measures, then writes startValue, and each pass extrapolates
        /// through the last two (value, reading) pairs toward target. It stops on relative error
        /// below 1e-5, a reading change under one 1/65536 step, a next value outside (0,1), or
        /// after 21 passes. Returns the written value whose reading was nearest target, or 0 if
        /// none beat the first.
        /// </summary>
        private double Tune(String abus, double target, String tune, double startValue)
        {
            double resolution = 1 / 65536.0;
            int numSamples = 1000;

            double prevValue = 0;

            Dut.WriteDevice(String.Format(System.Globalization.CultureInfo.InvariantCulture, tune, prevValue));
            MiscUtils.sleep(100);

            string output;

            double prevMeas = Dut.ReadAbus(abus, numSamples, 1, 0);
            double currValue = startValue;
            double currMeas;

            int cnt = 0;
            double bestValue = prevValue;
            double bestMeas = prevMeas;
            double currErr;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, string.Format("{0,10} {1,10} {2,10} {3,10} {4,10} {5,10} {6,5} {7,10} {8,10}", "Target", "Prev", "PrevMeas", "Curr", "CurrMeas", "RelErr", "AVER", "Gain", "Next"));

            while (cnt++ <= 30)
            {
                //write the current value
                Dut.WriteDevice(String.Format(System.Globalization.CultureInfo.InvariantCulture, tune, currValue));

                MiscUtils.sleep(100);

                currMeas = Dut.ReadAbus(abus, numSamples, 1, 0);


                currErr = currMeas - target;
                if (Math.Abs(currErr) < Math.Abs(bestMeas - target))
                {
                    bestValue = currValue;
                    bestMeas = currMeas;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, String.Format("*** New best {0}, {1}, {2}", bestValue, bestMeas, currErr));
                }


                double relError = Math.Abs(currErr / target);

                output = String.Format("{0,10:f6} {1,10:f6} {2,10:f6} {3,10:f6} {4,10:f6} {5,10:f6} {6,5}", target, prevValue, prevMeas, currValue, currMeas, relError, numSamples);

                // The resolution test also keeps the gain line below from dividing by zero when
                // two readings are equal.
                if (relError < 0.00001 || Math.Abs(currMeas - prevMeas) < resolution)
                {
                    output += "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, output);
                    break;
                }

                double gain = (currValue - prevValue) / (currMeas - prevMeas);
                // Example: prev (0, 1.00 V), curr (0.1, 1.20 V), target 1.10 V gives gain 0.5 and
                // next 0 + 0.10 × 0.5 = 0.05.
                double next = prevValue + (target - prevMeas) * gain;

                output += String.Format(" {0,10:f6} {1,10:f6}", gain, next);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, output);

                if (next >= 1)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.GENERAL, "ERROR --- MOD GAIN >= 1");
                    break;
                }

                if (next <= 0)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.GENERAL, "ERROR --- MOD GAIN <= 0");
                    break;
                }

                prevValue = currValue;
                currValue = next;
                prevMeas = currMeas;

                // Averaging grows as the error shrinks: 5000 samples below 1%, 15000 below 0.1%,
                // 65535 below 0.01%; numSamples is only ever raised.
                if (relError < 0.01 && numSamples < 5000)
                    numSamples = 5000;
                if (relError < 0.001 && numSamples < 15000)
                    numSamples = 15000;
                if (relError < 0.0001 && numSamples < 65535)
                    numSamples = 65535;
                
                // cnt is incremented in the while test, so this exits after the 21st pass and the
                // bound of 30 is never reached.
                if (cnt > 20)
                    break;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.GENERAL, String.Format("\n{0}: tune={1} meas={2} cnt={3}", target, bestValue, bestMeas, cnt));

            return bestValue;
        }
    }
}
