/*
 * Calibrates the FracN synthesizer loop gain. Setup moves bandcross entry 11 to 3 GHz, reads the
 * FracN frequency list and loop-gain array, and keeps a copy of the original gains; cleanup
 * restores entry 11 from the defaults, flushes cals and resets. The run builds a table that maps
 * resistor-network parallel resistances to relay control codes, then tunes to each FracN frequency
 * and reads the VCO tune voltage and the lock state. Slopes of frequency over voltage give Kv per
 * point, which is graphed and checked against 30 to 200 MHz/V. Each Kv becomes a target
 * resistance, and the control code of the nearest resistance goes into the gain array.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common.CommonTypes; // TMF 5.0 API, ISweepAdjustment, ComputedParamConfiguration, ICachable.
using Agilent.CalTest.ModuleCommon; // TMF 5.0 API, MeasurementAttribute.
using Agilent.CalTest.ModuleCommon.ModuleTypes; // TMF 5.0 API, SourceAdjustmentModuleBase.
using Agilent.CalTest.ModuleCommon.Abstractions; // TMF 5.0 API, ICalibrationDocumentationService.
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// Description:
	/// This operation Calibrates Synthesizer FracN Kv.
	/// </summary>
	[CalTestAlgorithm (116,"Synthesizer FracN Kv Calibration",OperationTypeEnum.CppCpkTest,OperationRecoverTypeEnum.RecoverNothing)]
   [DesignerCategory("Code")]
   public class CalSynthFracNKv : MxgAdjustmentBase
   {

      #region Constructor

      public CalSynthFracNKv(System.ComponentModel.IContainer container)
         : base(container)
      {
      }

      public CalSynthFracNKv():base()
      {
      }

      #endregion

      #region Local Attributes

      /// <summary>
      /// Frequencies are in kHz and are index-aligned with the gain array and with the voltage and
      /// Kv lists built in UserRun.
      /// </summary>
      private List<double> mCalArrayFracNFreq_kHz = new List<double>();
      private List<double> mCalArrayFracNGain = new List<double>();
      /// <summary>
      /// Filled in UserSetup with a copy of the gains as read, before UserRun overwrites entries.
      /// </summary>
      private List<double> mCalArrayFracNGainOrig = new List<double>();

      #endregion

      #region LocalMethods

      /// <summary>
      /// This method Configure Input and Output Variables.
      /// </summary>
      protected override void UserSetup()
      {
         base.UserSetup();

         // Set things up for a Calibration.
         CalibrationBegin();

         // Set bandcross frequency 11 to 3 GHz.
         Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3e6);
         Dut.RefreshCals();

         // Read cal arrays
         mCalArrayFracNFreq_kHz = GetCalArrayForRead("RF: SYNTH FRN FREQ");
         // Only the gain array is read-write; the read-only frequency list sets how many points
         // UserRun measures.
         mCalArrayFracNGain = GetCalArrayForReadWrite("RF: SYNTH FRN LOOP GAIN");

         // Save orig FracN loop gain values
         foreach (double val in mCalArrayFracNGain)
         {
            // The values are copied one by one, so later writes to mCalArrayFracNGain leave this
            // list unchanged.
            mCalArrayFracNGainOrig.Add(val);
         }
      }
      
      protected override void UserCleanup()
      {
         // Entry 11 is set back to index 11 of the default table, which undoes the 3 GHz override
         // from UserSetup before the cals are flushed and the DUT is reset.
         base.UserCleanup();

         // Restore default bandcross frequency, flush cals and reset
         Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.CalDefaults_SynthBandcrossFreq[11]);
         Dut.RefreshCals();

         Dut.FlushCal();
         Dut.Reset();

         // Clean things up after Calibration
         CalibrationEnd();
      }

      /// <summary>
      /// This method will start the Measurement.
      /// </summary>
      public override PrimaryOutcome UserRun(Object[] vars)
      {
         Status = PrimaryOutcome.None;

         // Total number of progress updates for this measurement.
         SetProgressBarTotalSteps(mCalArrayFracNFreq_kHz.Count * 2 + 4);

         // Initialize control lock and kvs limits
         bool pass = true;
         double kvMin_Hz = 30e6;
         double kvMax_Hz = 200e6;
         int i = 0;
         int cnt = 0;

         // For n FracN frequencies the progress total is 2n + 4. It is matched by this call, one
         // after the resistor table, one per point in each of the two loops, one after the graph
         // and one at the end.
         IncrementProgress();

         // Compute possible control voltage values for various parallel resistor combinations
         Hashtable controlVals = ComputePossibleParallelResistance(new double[] { 26100 /* 24.9k + O + 2.7k */, 10000, 21500, 42200, 82500 });
         // Five resistors give 31 non-empty subsets. The keys are copied to targetR because the
         // loop below removes and rewrites entries, and changing a Hashtable while enumerating its
         // Keys throws.
         List<double> targetR = new List<double>();

         foreach (double key in controlVals.Keys)
         {
            targetR.Add(key);
         }
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,"");
         foreach (double key in targetR)
         {
            // Bit 0 of each mask selects the first resistor (26100), and masks without it are
            // dropped. The rest become (mask >> 1) ^ 5, since shift binds before XOR. For example,
            // mask 3 (26100 with 10000, about 7230 ohms) becomes 1 ^ 5 = 4, and mask 1 becomes 5.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("{0} {1}",key,controlVals[key]));
            // If path not available then remove (even numbers are not valid paths)
            if (((int)controlVals[key] & 1) == 0)
            {
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("removing {0} {1}", key, controlVals[key]));
               controlVals.Remove(key);
            }
            else
            {
               // Otherwise add invert relays, 0-7 -> 5,4,7,6,1,0,3,2
               controlVals[key] = ((int)controlVals[key]) >> 1 ^ 5;
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("corrected {0} {1}", key, controlVals[key]));
            }
         }
         // The list is rebuilt from the surviving keys and sorted only for the verbose listing;
         // the nearest-resistance search later walks controlVals directly.
         targetR.Clear();

         foreach (object key in controlVals.Keys)
         {
            targetR.Add((double)key);
         }
         targetR.Sort();
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,"");
         foreach (double val in targetR)
         {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("{0} {1}", val, controlVals[val]));
         }
         IncrementProgress();


         // Start with reasonable frequency
         string abusNode = "RF: FRACN_VCO_TUNE";
         List<double> measVoltages = new List<double>();

         // The synthesizer is first set to 3 GHz and a diagnostic query is read back. Its reply,
         // parsed with the invariant culture and multiplied by 1000, is subtracted from 3 GHz to
         // give fracNOffset, which is used in every point's tuning frequency.
         Dut.WriteDevice(":DIAG:SYNT:FREQ 3e9");
         Dut.WriteDevice(":DIAG:FMWR:TEST? 3153,0,0,''");
         double fracNDivider = Convert.ToDouble(Dut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture) * 1e3;
         double fracNOffset = 3.0e9 - fracNDivider;

         // Cycle thru all FracN frequencies and iterate till valid control voltage is drawn
         if (!AbortRequested)
         {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, "F: frnFreq,actFreq,fpFreq,vtune");
            foreach (double val in mCalArrayFracNFreq_kHz)
            {
               double frnFreq = val;
               double actFreq = frnFreq * 1e3;

               // The tuning frequency is 3 GHz plus one sixteenth of the FracN frequency in Hz,
               // minus fracNOffset. For example, 800000 kHz gives 8e8 Hz, which is 5e7 Hz after
               // division, so fpFreq = 3.05e9 - fracNOffset.
               double fpFreq = 3.0e9 + ((actFreq / 16.0) - fracNOffset);

               Dut.WriteDevice(String.Concat(":DIAG:SYNT:FREQ ", fpFreq.ToString(System.Globalization.CultureInfo.InvariantCulture)));
               Dut.WriteDevice(":DIAG:FMWR:TEST? 3101,0,0,''");
               // vHigh only appears in the log line below; vLow, read from the tune node, is the
               // value kept for the Kv fit.
               double vHigh = Convert.ToDouble(Dut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture) + 0.0;

               // Read the VCO tune voltage
               double vLow = Dut.ReadAbus(abusNode, 128, 20.0, 1.0);
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Info, String.Format("F: {0},{1},{2},{3,8:f4}", actFreq, vHigh, fpFreq, vLow));
               // After a 1 s wait the lock state is reported. An unlocked FracN marks the run
               // failed, but its voltage is still stored so the list stays aligned with the
               // frequencies.
               MiscUtils.sleep(1000);

               MxgUtilities.ReportSynthLockState(Dut);
               if (MxgUtilities.GetFracnIndicatorValue(Dut) == 0)
               {
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorInfo, "ERROR:  FRACN FAILED TO LOCK");
                  pass = false;
               }

               measVoltages.Add(vLow);
               IncrementProgress();

               // An abort leaves measVoltages shorter than the frequency list; every later block
               // checks AbortRequested, so the short list is never indexed.
               if (AbortRequested)
               {
                  break;
               }
            }
         }

         // Compute slopes of graph of measured voltage versus frequency
         double[] computedKvs = new double[0];

         if (!AbortRequested)
         {
            // The Kv values come out in kHz per volt because the frequencies are passed in kHz.
            computedKvs = ComputeKvs(mCalArrayFracNFreq_kHz.ToArray(), measVoltages.ToArray());
         }

         // Create FracN Kv Graph
         if (!AbortRequested)
         {
            CreateKvGraph(computedKvs);
         }
         IncrementProgress();

         if (!AbortRequested)
         {
            // Now write cal and compute output voltage
            cnt = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\n{0,16} {1,8} {2,8} {3,10} {4,8} {5,8} {6,5} {7,7}",
               "FracN Freq (Hz)", "Divider", "Vtune", "Kv (Hz/V)", "Target R", "Best R", "CTRL", "Status"));

            foreach (double val in mCalArrayFracNFreq_kHz)
            {
               double frnFreq = val;
               double actFreq = frnFreq * 1e3;
               double vLow = measVoltages[cnt];
               // Per point: Kv in Hz/V; the divider as frequency over 50 MHz; the estimate as Kv
               // over the divider; and the target resistance as 3.262 * estimate / 1000. For
               // example, a Kv of 100e6 Hz/V at 5e9 Hz gives a divider of 100, an estimate of 1e6
               // and a target of 3262 ohms.
               double kvAtAct = computedKvs[cnt] * 1e3;
               double computedDiv = actFreq / 50e6;
               double estControlVoltage = (kvAtAct / computedDiv);
               double targetAttenR = (3.262 * estControlVoltage) / 1000.0;

               // Find closest target R
               double closestR = double.MaxValue;
               // closestR starts at double.MaxValue, so the first key always replaces it. After
               // that a key wins only when it is strictly closer, so on a tie the key met first in
               // Hashtable order stays.
               foreach (double key in controlVals.Keys)
               {
                  if (Math.Abs(closestR - targetAttenR) > Math.Abs(key - targetAttenR))
                     closestR = key;
               }
               // The control code of the chosen resistance is what gets written into the gain
               // array for this point.
               int ctrl = (int)controlVals[closestR];

               string pts = String.Format("{0,16} {1,8:f2} {2,8:f4} {3,10:f0} {4,8:f0} {5,8:f0} {6,5:d}",
                  actFreq, computedDiv, vLow, kvAtAct, targetAttenR, closestR, ctrl);


               // A Kv outside 30e6 to 200e6 Hz/V fails the run, but its control code is still
               // written.
               if ((kvAtAct < kvMin_Hz) || (kvAtAct > kvMax_Hz))
               {
                  pts += "    FAIL";
                  pass = false;
               }

               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, pts);

               mCalArrayFracNGain[cnt] = ctrl;
               cnt++;
               IncrementProgress();

               if (AbortRequested)
               {
                  break;
               }
            }
         }

         // Publish Computed Parameter
         if (!AbortRequested)
         {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");
            // Only the cnt points actually processed are published. Frequency is converted to MHz,
            // Kv from kHz/V to MHz/V, and the limits from Hz/V to MHz/V (200 and 30).
            for (i = 0; i < cnt; i++)
            {
               UpdateFrequencyIndexedResult("RF: SYNTH FRN LOOP GAIN", mCalArrayFracNFreq_kHz[i] / 1000.0, computedKvs[i] / 1000.0, "MHz/V", kvMax_Hz / 1e6, kvMin_Hz / 1e6);
            }
         }

         IncrementProgress();

         // Determine AOS_Status
         if (AbortRequested)
         {
            Status = PrimaryOutcome.ToolException;
         }
         else if (!pass)
         {
            Status = PrimaryOutcome.Failure;
         }
         else
         {
            Status = PrimaryOutcome.Passed;
         }

         return Status;
      }

      #endregion

      #region Helper functions
      /// <summary>
      /// Enumerates every subset of the resistors as a bitmask from 0 to 2^n - 1, with bit j
      /// selecting resistors[j], and maps each subset's parallel resistance to its mask. Mask 0 has
      /// no resistors and is left out. Hashtable.Add throws if two subsets give exactly the same
      /// resistance.
      /// </summary>
      private Hashtable ComputePossibleParallelResistance(double[] resistors)
      {
         // Hashtable uses the parallel resistance as the key and the valid states as a value.
         Hashtable ht = new Hashtable();
         int stateCount = resistors.Length;
         int max = 1 << stateCount;
         for (int i = 0; i < max; i++)
         {
            double res = 0.0;
            for (int j = 0; j < stateCount; j++)
            {
               if ((i & (1 << j)) != 0)
                  res += 1.0 / resistors[j];
            }
            // The 99999999 key is only logged for mask 0; it is never added to the table.
            double key = (res != 0.0) ? (1.0 / res) : 99999999;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("{0} -> {1}", i, key));
            if (res != 0.0)
               ht.Add(key, i);
         }
         return ht;
      }

      /// <summary>
      /// Estimates df/dV at each point from its neighbours. Interior points average the slopes to
      /// the left and right; the first point takes the left slope at index 1, and the last takes
      /// the right slope at index last-1. For example, 1000, 2000, 3000 kHz at 1, 2, 4 V give 1000,
      /// 750 and 500 kHz/V. With fewer than three points the loop never runs and every value stays
      /// 0, and equal neighbouring voltages give an infinite slope.
      /// </summary>
      private double[] ComputeKvs(double[] freqs, double[] volts)
      {
         double[] fOut = new double[freqs.Length];
         int last = freqs.Length - 1;
         for (int i = 1; i < last; ++i)
         {
            double lf = freqs[i - 1];
            double ef = freqs[i];
            double hf = freqs[i + 1];
            double lv = volts[i - 1];
            double ev = volts[i];
            double hv = volts[i + 1];

            double ksls = (ef - lf) / (ev - lv);
            double kshs = (hf - ef) / (hv - ev);
            double emks = (ksls + kshs) / 2.0;
            fOut[i] = emks;

            // First and last data points, just use available values (low slope, high slope)
            if (i == 1)
               fOut[0] = ksls;
            if (i == last - 1)
               fOut[last] = kshs;
         }
         return fOut;
      }

      /// <summary>
      /// Plots one point per FracN frequency, with X in MHz and Y in MHz/V, both divided by 1000
      /// from kHz units; fracnKvs needs an entry for each frequency.
      /// </summary>
      private void CreateKvGraph(double[] fracnKvs)
      {
         IXYGraphProperties graphProperties = this.GraphingService.GetGraphProperties();
         IXYCurveProperties curveProperties = this.GraphingService.GetCurveProperties();

         curveProperties.Color = Color.Green;
         curveProperties.SymbolType = SymbolType.SquareLarge;
         curveProperties.Label = "FracN Kv (MHz/V)";

         graphProperties.Name = this.OperationName;
         graphProperties.Title = "FracN Kv (MHz/V) vs. Frequency (MHz)";
         graphProperties.YAxisLabel = "FracN Kv (MHz/V)";
         graphProperties.XAxisLabel = "Frequency (MHz)";
         graphProperties.XAxisMin = mCalArrayFracNFreq_kHz[0] / 1000;
         graphProperties.XAxisMax = mCalArrayFracNFreq_kHz[mCalArrayFracNFreq_kHz.Count - 1] / 1000;
         graphProperties.YAxisMaxAutoScale = true;
         graphProperties.YAxisMinAutoScale = true;
         graphProperties.CurveColorAutoMode = false;
         graphProperties.SymbolTypeAutoMode = false;

         this.GraphingService.PlotCurveOnGraph(graphProperties, curveProperties);

         for (int i = 0; i < mCalArrayFracNFreq_kHz.Count; i++)
         {
            this.GraphingService.AddPointToCurve(graphProperties, curveProperties, mCalArrayFracNFreq_kHz[i] / 1000, fracnKvs[i] / 1000);
         }
      }
      #endregion
   }
}
