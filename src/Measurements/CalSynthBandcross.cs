/*
 * Runs a synthesizer bandcross calibration. Setup reads the bandcross-frequency and RF-chain-index
 * cal arrays, resets the DUT and spectrum analyzer, and waits for the DUT to lock to an external
 * 10 MHz reference. The run moves bandcross entry 12 above the sweep, then steps the DUT from 3600
 * to 3800 MHz in 10 MHz steps. At each step it measures the carrier and the signal at 0.75 times
 * its frequency, then graphs and publishes the delta. It then sets entry 12 to the last swept
 * frequency before the delta rises above -81 dBc and moves the RF chain index boundary to match,
 * and cleanup resets both instruments.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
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
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.Etms.MeasurementDrivers.Standalone;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
   /// <summary>
   /// Description:
   /// This operation Calibrates Synthesizer Band Cross.
   /// </summary>
   [CalTestAlgorithm (117,"Synthesizer Bandcross Calibration",OperationTypeEnum.CppCpkTest,OperationRecoverTypeEnum.RecoverNothing)]
   [DesignerCategory("Code")]
   public class CalSynthBandcross : MxgAdjustmentBase
   {
      #region Constructor

      public CalSynthBandcross(System.ComponentModel.IContainer container) : base(container)
      {
      }

      public CalSynthBandcross():base()
      {
      }
      #endregion

      #region Submodule and local attributes

      /// <summary>
      /// Filled in UserAssemble from the submodule service under the name "SA"; every analyzer call
      /// in this class goes through the SA property.
      /// </summary>
      [ResourceAttribute(ResourceKind.Submodule, "SA")]
      private Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer mSpecAnalyzer;
      private Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer SA { get { return mSpecAnalyzer; } }

      /// <summary>
      /// Built once in UserSetup and reused for both the carrier reading and the subharmonic
      /// reading at every sweep point.
      /// </summary>
      private SpecAnalyzerMeas mSAMeasure;

      /// <summary>
      /// Values in these arrays are in kHz: MHz figures are multiplied by 1000 before they are
      /// stored and divided by 1000 when logged.
      /// </summary>
      private List<double>   mCalArraySynthBandcrossFreq = new List<double>();
      private List<double> mCalArrayRfChainIndex = new List<double>();

      /// <summary>
      /// These sweep limits feed the progress count, the graph axes, the sweep loop and the
      /// bandcross choice; with these values the sweep has (3800 - 3600) / 10 + 1 = 21 points.
      /// </summary>
      private double mStartFreq_MHz = 3600.0;
      private double mStopFreq_MHz = 3800.0;
      private double mStepFreq_MHz = 10.0;

      #endregion

      #region UserSetup

      protected override void UserAssemble()
      {
         base.UserAssemble();
         // A non-null result that is not an ISpectrumAnalyzer makes this cast throw.
         mSpecAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
      }

      /// <summary>
      /// This method Configure Input and Output Variables.
      /// </summary>
      protected override void UserSetup()
      {
         // After the base setup, CalibrationBegin starts the calibration and the progress total is
         // set to 6 fixed steps plus the 21 sweep points, 27 in all.
         base.UserSetup();

         // Set things up for a Calibration
         CalibrationBegin();

         // Total number of progress updates for this measurement.
         SetProgressBarTotalSteps(6 + (int)((mStopFreq_MHz - mStartFreq_MHz) / mStepFreq_MHz + 1.0));
         
         // Read Cal Arrays.
         mCalArraySynthBandcrossFreq = GetCalArrayForReadWrite("RF: SYNTH BANDCROSS FREQ");

         // The bandcross array is always read under its RF name, but the chain index array comes
         // from the RF or MW table depending on the DUT type; both are read-write because UserRun
         // edits them.
         if (MxgUtilities.isRf(Dut))
         {
            mCalArrayRfChainIndex = GetCalArrayForReadWrite("RF: RF CHAIN INDEX");
         }
         else
         {
            mCalArrayRfChainIndex = GetCalArrayForReadWrite("MW: RF CHAIN INDEX");
         }

         // Setup the SA
         Dut.Reset();

         // The DUT starts at the bottom of the sweep, 3600 MHz, at 10 dBm with RF on, and the
         // analyzer is tuned to the same frequency below.
         Dut.Frequency_MHz = 3600;
         Dut.Amplitude_dBm = 10;
         Dut.RFState = true;

         Dut.OperationComplete();

         SA.Reset();

         // Single zero-span sweeps with a 1 kHz resolution bandwidth (1.0e-3 MHz), 25 averages and
         // the averaging detector; every MakeMeas call in the sweep reads in this analyzer state.
         SA.SweepContinuousState = false;
         SA.Frequency_MHz = 3600;
         SA.FrequencySpan_MHz = 0;
         SA.ResolutionBandwidth_MHz = 1.0e-3;
         SA.NumAverages = 25;
         SA.TraceDetector = "AVER";

         mSAMeasure = new SpecAnalyzerMeas(SA, "SA Power Measurement", 0.0, 250, 100, false, "Band", "Normal");

         SA.SweepTime_s = 0.02;
         SA.MarkerSetBand(1.0e-3, 19.0e-3);

         // The analyzer keeps its internal reference with the reference output enabled, and only
         // then is the DUT switched to automatic reference selection.
         SA.InternalReferenceState = true;
         SA.InternalReferenceOutState = true;

         // Enable external 10MHz reference.
         Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
         Dut.OperationComplete();

         // Wait for DUT to switch over to lock to the external reference.
         DateTime exitTime = DateTime.Now.Add(new TimeSpan(0, 0, 5));
         // Polls the DUT for up to 5 seconds and stops as soon as it no longer reports its
         // internal reference; sense keeps the last reading, so a DUT still on its internal
         // reference at the deadline throws below and setup fails.
         bool sense;

         do
         {
            sense = Dut.InternalFrequencyReference;
         }
         while (sense != false && DateTime.Now.CompareTo(exitTime) < 0);

         if(sense)
         {
            throw new Exception("DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.");
         }
      }

      #endregion

      #region UserCleanup

      /// <summary>
      /// This method Close the Measurement and cleanup.
      /// </summary>
      protected override void UserCleanup()
      {
         // The base cleanup runs first, then both instruments are reset before CalibrationEnd.
         base.UserCleanup();

         Dut.Reset();
         SA.Reset();

         // Clean things up after Calibration.
         CalibrationEnd();
      }

      #endregion

      #region UserRun

      /// <summary>
      /// This method will start the Measurement.
      /// </summary>
      public override PrimaryOutcome UserRun(Object[] vars)
      {
         // The carrier is read with a 15 dBm reference level. limitSubMinLevel_dBc serves only as
         // the analyzer reference level (-50) for the subharmonic reading, and
         // limitSubMaxLevel_dBc (-81) is the delta threshold that picks the bandcross point. A
         // point fails when its delta falls outside -150 to -50 dBc.
         double refLevel_PowerUp_dBm = 15.0;
         double limitSubMinLevel_dBc = -50.0; // dBc
         double limitSubMaxLevel_dBc = -81.0; // dBc
         double limitSubMinDelta_dBc = -150.0; // dBc
         double limitSubMaxDelta_dBc = -50.0; // dBc

         // Keyed by sweep frequency in MHz; each frequency is visited once, so Add never meets a
         // duplicate key.
         Dictionary<double, double> measuredDeltas = new Dictionary<double, double>();

         bool pass = true;

         Status = PrimaryOutcome.None;

         // Total number of progress updates for this measurement.
         SetProgressBarTotalSteps(5 + (int)((mStopFreq_MHz - mStartFreq_MHz) / mStepFreq_MHz + 1.0));

         // The progress total here is 5 + 21 = 26. It is matched by this call, the one after the
         // bandcross write, one per sweep point and three more after the loop.
         IncrementProgress();

         // Initialize graph;
         IXYGraphProperties graphProperties = this.GraphingService.GetGraphProperties();
         IXYCurveProperties curveProperties = this.GraphingService.GetCurveProperties();

         curveProperties.Color = Color.Green;
         curveProperties.SymbolType = SymbolType.SquareLarge;
         curveProperties.Label = "0.75 Subharmonic Power";

         graphProperties.Name = this.OperationName;
         graphProperties.Title = "0.75 Subharmonic Power vs. Frequency (MHz)";
         graphProperties.YAxisLabel = "Subharmonic Power (dBc)";
         graphProperties.XAxisLabel = "Frequency (MHz)";
         graphProperties.XAxisMin = mStartFreq_MHz;
         graphProperties.XAxisMax = mStopFreq_MHz;
         graphProperties.YAxisMaxAutoScale = true;
         graphProperties.YAxisMinAutoScale = true;
         graphProperties.CurveColorAutoMode = false;
         graphProperties.SymbolTypeAutoMode = false;

         this.GraphingService.PlotCurveOnGraph(graphProperties, curveProperties);

         
         // Configure bandcross.
         if (!AbortRequested)
         {
            // Entry 12 becomes 3800 * 1000 + 1 = 3800001 kHz, one kHz above the top of the sweep,
            // and is written and refreshed in the DUT, so every swept frequency lies below the
            // crossover while measuring.
            mCalArraySynthBandcrossFreq[12] = (mStopFreq_MHz * 1000.0 + 1);
            Dut.WriteCalArray("RF: SYNTH BANDCROSS FREQ", mCalArraySynthBandcrossFreq);
            Dut.RefreshCals();
         }

         IncrementProgress();
         
         // Cycle thru all frequencies and check for subharmonics
         if (!AbortRequested)
         {
            // This header matches the per-point rows logged in the loop; both use 15-character
            // right-aligned fields.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\n{0,15} {1,15} {2,15} {3,15} {4,15}",
         "Freq (MHz)", "Sub Freq (MHz)", "Ref Pwr (dBm)", "Sub Pwr (dBm)", "Delta (dBc)"));
         }

         // Adding 10.0 to 3600.0 stays exact in double arithmetic, so the loop lands on 3800 and
         // runs 21 times; an abort breaks out before the point is measured.
         for (double freq = mStartFreq_MHz; freq <= mStopFreq_MHz; freq += mStepFreq_MHz)
         {
            bool passPt = true;
            if (AbortRequested)
            {
               break;
            }

            // Set signal gen frequency.
            Dut.Frequency_MHz = freq;
            Dut.OperationComplete();

            // Set SA center frequency.
            SA.Frequency_MHz = freq;

            // Measure reference power.
            SA.ReferenceLevel_dBm = refLevel_PowerUp_dBm;
            SA.OperationComplete();
            // The carrier power is read with the analyzer centred on the DUT frequency.
            double refPowerMeasure = mSAMeasure.MakeMeas();

            // Measure subharmonic power.
            SA.Frequency_MHz = freq * 0.75;

            // The weaker subharmonic is read with the lower -50 reference level; for example, at
            // 3700 MHz the analyzer is retuned to 2775 MHz.
            SA.ReferenceLevel_dBm = limitSubMinLevel_dBc;
            SA.OperationComplete();
            double subPowerMeasure = mSAMeasure.MakeMeas();

            //Compute the delta between reference and subharmonic.
            double subPowerDeltaMeasure = subPowerMeasure - refPowerMeasure;
            // The delta is subharmonic minus carrier in dB, so -85 dBm under a 10 dBm carrier
            // gives -95 dBc, which is inside the -150 to -50 pass window.
            String pts = String.Format("{0,15} {1,15} {2,15} {3,15} {4,15}",
           freq, 0.75*freq, refPowerMeasure, subPowerMeasure, subPowerDeltaMeasure);

            if ((subPowerDeltaMeasure < limitSubMinDelta_dBc) || (subPowerDeltaMeasure > limitSubMaxDelta_dBc))
            {
               pts += "   FAIL";
               passPt = false;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, pts);
            // Each point is plotted with its pass state and stored for publishing and for the
            // bandcross choice. It is also folded into the overall pass flag, so one failing point
            // fails the run while the sweep continues.
            this.GraphingService.AddPointToCurve(graphProperties, curveProperties, freq, subPowerDeltaMeasure, passPt);
            measuredDeltas.Add(freq, subPowerDeltaMeasure);
            pass &= passPt;
            
            IncrementProgress();
         }

         // Publish computed parameter.
         if (!AbortRequested)
         {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");
            foreach (var freq in measuredDeltas.Keys)
            {
               // Each stored point is published with -50 passed as the upper limit and -150 as the
               // lower limit, in that order.
               UpdateFrequencyIndexedResult("0.75 Subharmonic", freq, measuredDeltas[freq], "dBc", limitSubMaxDelta_dBc, limitSubMinDelta_dBc);
            }
         }

         IncrementProgress();
         
         // Configure bandcross at the last frequency before the subharmonic level limit is exceeded.
         if (!AbortRequested)
         {
            // The keys are copied to a list so that points can be addressed by index and the
            // previous point looked up.
            var subFreqHit = new List<double>(measuredDeltas.Keys);

            for (int i = 0; i < subFreqHit.Count; i++)
            {
               // The search stops at the first point whose delta is above -81 dBc and uses the
               // point before it. For example, deltas of -90, -88 and -79 at 3600, 3610 and 3620
               // MHz give 3610 * 1000 = 3610000. A first point already above the threshold gives
               // 3600000.
               if (measuredDeltas[subFreqHit[i]] > limitSubMaxLevel_dBc) 
               {
                  if (i == 0)
                  {
                     mCalArraySynthBandcrossFreq[12] = mStartFreq_MHz * 1000.0;
                  }
                  else
                  {
                     mCalArraySynthBandcrossFreq[12] = subFreqHit[i-1] * 1000.0;
                  }
                  break;
               }
               // Reached as a choice only when the last point is also at or under the threshold,
               // giving 3800000; otherwise the break above fires first.
               if (i == subFreqHit.Count-1)
               {
                  mCalArraySynthBandcrossFreq[12] = mStopFreq_MHz * 1000.0;
                  break;
               }
            }
            // The kHz entry is divided by 1000 so the log shows MHz.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format ("Cal point set to {0} MHz", mCalArraySynthBandcrossFreq[12]/1000.0));
         }

         IncrementProgress();
         
         // Modify RF Chain Index for band 13 to compensate
         if (!AbortRequested)
         {
            // Finds the first chain index entry at or above the new crossover and sets it to the
            // crossover, then sets the entry before it one kHz lower, so the band boundary follows
            // the crossover. For example, 3610000 makes the pair 3609999 and 3610000.
            int idx = mCalArrayRfChainIndex.FindIndex((double freq) =>
            {
               return freq >= mCalArraySynthBandcrossFreq[12];
            });

            mCalArrayRfChainIndex[idx] = mCalArraySynthBandcrossFreq[12];
            mCalArrayRfChainIndex[idx-1] = mCalArraySynthBandcrossFreq[12]-1;
         }

         // When choosing the outcome, an abort ranks above a failed point.
         IncrementProgress();

         // Determine AOS_Status
         if (AbortRequested)
            Status = PrimaryOutcome.ToolException; 
         else if (!pass)
            Status = PrimaryOutcome.Failure;
         else
            Status = PrimaryOutcome.Passed;

         return Status;
      }
      #endregion

   }
}
