/*
 * Calibrates a DUT reference VCO by measuring the slope of frequency against tune voltage, in
 * Hz/V, and storing it in the "RF: REF MISC" cal array. UserSetup locks the spectrum analyzer
 * reference, waits for the DUT to sense an external 10 MHz reference, saves the interrupt-enable
 * latch, masks some of its bits and writes fixed reference latches. UserRun steps the reference
 * N.f through three frequencies, fits a line to the measured tune voltages, range-checks the slope
 * and writes it to index 2. UserCleanup writes back the saved latch, restores the reference
 * settings and resets both instruments, so it relies on UserSetup having run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MxgUtils;
using System.Globalization;
using System.ComponentModel.Design;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.Padb;
using System.Drawing;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
  [CalTestAlgorithm(103, "Reference VCO Kv Calibration")]
	[DesignerCategory("Code")]
	public class CalRefVcoKv : MxgAdjustmentBase
	{

		#region Fields

		/// <summary>
		/// INT_ENABLE latch value read in UserSetup and written back unchanged in UserCleanup; it
		/// stays 0 until UserSetup reaches the read.
		/// </summary>
		private int mIntEnable;

		[Resource(ResourceKind.Submodule, "SA")]
		private ISpectrumAnalyzer mSpecAnalyzer;

		/// <summary>
		/// UserSetup replaces this empty list with the cal array it fetches, and UserRun writes
		/// only element 2.
		/// </summary>
		private List<double> mCalArrayRefMisc = new List<double>();

		#endregion

		#region Constructors and Destructors

		public CalRefVcoKv(System.ComponentModel.IContainer container) : base(container)
		{
		}


		public CalRefVcoKv()
		{
		}

		/// <summary>
		/// Called by .NET 2.0 Framework framework to enable services on the module.
		///   This is used by the framework.  All users should overwrite UserAssemble.
		/// </summary>
		protected override void  UserAssemble()
		{
            base.UserAssemble();
            // Binds the same "SA" submodule named in the field's Resource attribute.
            this.mSpecAnalyzer = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
		}

		#endregion

		#region Standard Calibration Methods

		/// <summary>
		/// User setup prior to run.
		/// </summary>
		protected override void  UserSetup()
		{
            base.UserSetup();
            CalibrationBegin();

            // UserRun changes this array in place, so the new value reaches the cal array only
            // through this reference.
            mCalArrayRefMisc = base.GetCalArrayForReadWrite("RF: REF MISC");

            // The analyzer is preset on its internal reference, then its reference output is
            // enabled before the final reference source is chosen.
            mSpecAnalyzer.InternalReferenceState = true;
            mSpecAnalyzer.Preset();
            mSpecAnalyzer.OperationComplete();

            mSpecAnalyzer.InternalReferenceOutState = true;
            mSpecAnalyzer.OperationComplete();

            // With a house standard on the analyzer, the analyzer follows the external reference;
            // otherwise it stays internal.
            if (IsHouseStdConnectedToSA) mSpecAnalyzer.InternalReferenceState = false;
            else mSpecAnalyzer.InternalReferenceState = true;

            mSpecAnalyzer.OperationComplete();

            // A one-second settle lets the analyzer reference lock before the lock state is
            // checked.
            Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(1000);
            if (!mSpecAnalyzer.ReferenceFrequencyLocked)
                throw new Exception("SA frequency reference is unlocked.  If SA is set to use a 10MHz house standard, make sure this signal is present on the Ext Ref port.");

						Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
						Dut.OperationComplete();

            // Polls for up to five seconds, with no delay between reads, until the DUT reports it
            // is not on its internal reference.
            DateTime end = DateTime.Now.Add(new TimeSpan(0, 0, 5));

            bool bExternal;
            do
            {
                bExternal = !Dut.InternalFrequencyReference;
            } while (!bExternal && DateTime.Now.CompareTo(end) < 0);

            if (!bExternal)
            {
                throw new Exception("DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.");
            }

            //Save reference control settings
            mIntEnable = (int)Dut.ReadLatch("RF: INT_ENABLE");

            // Temporarily turn off internal reference message interrupts to avoid positive phase noise spikes at 115kHz from noisy 10MHz ref
						Dut.WriteLatch("RF: INT_ENABLE", (double)(mIntEnable & 0xFFFFFB07L));

            // Set reference oscillator control to not use an external reference
            //Overridden control setting to lessen VCT leakage
						Dut.WriteDevice("DIAG:REF:NF 40");
						// Fixed divider, control and PLL values used for the whole measurement;
						// UserCleanup does not write these latches back, but it ends with a DUT
						// reset.
						Dut.WriteLatch("RF: REF_DIVIDER", 3);
						Dut.WriteLatch("RF: REF_CTL", 2);
						Dut.WriteLatch("RF: REF_PLL_CONTROL", 43);
						Dut.WriteLatch("RF: REF_PLL_GAIN_BW", 155);
        }

		/// <summary>
		/// User cleanup after run.
		/// </summary>
		protected override void  UserCleanup()
		{
            base.UserCleanup();

						Dut.RefreshCals();
						Dut.FlushCal();

            mSpecAnalyzer.InternalReferenceState = true;
            mSpecAnalyzer.InternalReferenceOutState = true;
            mSpecAnalyzer.Reset();
            mSpecAnalyzer.OperationComplete(3000);

            // restore oscillator control settings
						Dut.WriteLatch("RF: INT_ENABLE", (double)mIntEnable);

						// Points the DUT back at a 10 MHz external reference with automatic source
						// selection before the reset.
						mDut.WriteDevice("ROSC:FREQ:EXT 10e6");
						mDut.WriteDevice("ROSC:SOUR:AUTO ON");
						Dut.Reset();

            CalibrationEnd();
		}

		/// <summary>
		/// Runs the algorithm.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] vars)
		{
            // Clears any outcome left from an earlier run before the new one is decided.
            Status = default(PrimaryOutcome);
            string METHOD_NAME = "CalRefVcoKv.run";
            string latchStr = "RF: REF MISC";
						string latchMuat = "RF: MUAT_TUNE_VOLT";
            string cmd = "";
            string msg = "";
            bool bmeas = true;
            bool verifyCal = false;

            // The three frequencies are 100 Hz apart; the slope stored later is the fitted
            // frequency change per volt over this span.
            const int REF_MISC_DATA_POINTS = 3;
            double[] mean = new double[REF_MISC_DATA_POINTS];
            int kvIndex = 2;
            int ndegree = 1;
            int ntime = 500; //ms
            int nloop = 20;
            int nsec = 64;
            int i = 0;
            const double standardFreq = 2.5e6;
            double[] ffreq = { 99.999900e6, 100.000000e6, 100.0001e6 };
            double[] y = new double[2];
            double tune_volt = 0, fNF = 40, deltaF = 0, xstart = 50, xend = 450;

						// A single measurement object reads the MUAT tune-voltage latch for every
						// frequency point.
						AbusMeas meas = new AbusMeas((ISourceAdjustment)mDut, latchMuat, 0, ntime, nloop, nsec);

            // Five steps: one here, one per frequency point (three) and one before the outcome is
            // returned.
            SetProgressBarTotalSteps(5);
            IncrementProgress();

            msg = string.Format("\n{0,20} {1,15} {2,15}", "Reference N.f", "Reference Freq", "Tune Voltage");
                   
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LowVerbosity, msg);

            for (i = 0; i <= (REF_MISC_DATA_POINTS - 1) && !AbortRequested; i++)
            {
                IncrementProgress();
                // N.f is the target frequency divided by 2.5 MHz, for example 100e6 / 2.5e6 = 40
                // and 99.9999e6 / 2.5e6 = 39.99996.
                fNF = ffreq[i] / standardFreq;
                Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture, "DIAG:REF:NF {0}", new object[] { fNF }));
                // One-second settle after each N.f change so the tune voltage is read after the
                // loop responds.
                MiscUtils.sleep(1000);
                mean[i] = meas.MakeMeas();
                msg = string.Format("{0,20:g11} {1,15:g12} {2,15:g11}", fNF, ffreq[i], mean[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LowVerbosity, msg);
            }

            if (!AbortRequested)
            {
                // Fits frequency as a first-degree polynomial of measured voltage, and y[1] is
                // taken as the slope. For example, voltages of -1, 0 and 1 V give 100 Hz/V, which
                // lies inside the 50 to 450 limits. bmeas carries the fit's success into the final
                // outcome.
                bmeas = MiscUtils.polynomialCurvefit(mean, ffreq, ndegree, out y);
                deltaF = y[1];
                msg = string.Format("\n{0,-20}{1,13:g11}\n", "Ref VCO Kv Calc: ", deltaF);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LowVerbosity, msg);
                // The result is reported with limits 450 and 50 before the range check, so an
                // out-of-range slope is still recorded as a result.
                UpdateIndexedResult(latchStr, kvIndex, deltaF, "Hz/V", xend, xstart);

                // An out-of-range slope fails the run and leaves the cal array entry unchanged.
                if (deltaF < xstart || deltaF > xend)
                {
                    msg = string.Format("{0}{1,13:g11}", "Ref VCO Kv value out of range: ", y[1]);
                    LoggingUtils.logErrorMessage(METHOD_NAME, msg);
                    bmeas = false;
                }
                else
                {
                    //min/max OK, now write value to array
                    mCalArrayRefMisc[kvIndex] = y[1];
                    // Logs the value read back from the array, which confirms the write at index
                    // 2.
                    msg = string.Format("\n{0,-20}{1,13:g11}", "Ref VCO Kv Cal: ", mCalArrayRefMisc[kvIndex]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighVerbosity, msg);
                }
            }

            if (!AbortRequested)
            {
                if (verifyCal)
                {
                    msg = string.Format("\n{0,15}{1,15},{2,15}", "Reference N.f", "Reference Freq", "Tune Voltage");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighVerbosity, msg);
                    IXYGraphProperties graphProps = GraphingService.GetGraphProperties();
                    graphProps.Name = "Reference MUAT Tuning Graph";
                    graphProps.Title = "Reference MUAT Tune vs Frequency";

                    graphProps.YAxisLabel = "MUAT Tune Voltage (V)";
                    graphProps.YAxisMin = -15.0;
                    graphProps.YAxisMax = 15.0;
                    graphProps.XAxisLabel = "Ref Frequency (MHz)";
                    graphProps.XAxisMin = 99.996;
                    graphProps.XAxisMax = 100.004;

                    graphProps.YAxisMaxAutoScale = false;
                    graphProps.YAxisMinAutoScale = false;
                    graphProps.CurveColorAutoMode = false;
                    graphProps.SymbolTypeAutoMode = false;

                    IXYCurveProperties curveProps = GraphingService.GetCurveProperties();
                    curveProps.Color = Color.Green;
                    curveProps.SymbolType = Agilent.Gondor.Base.SymbolType.Triangle;
                    curveProps.Label = "MUAT Tuning Voltage";
                    GraphingService.PlotCurveOnGraph(graphProps, curveProps);
                    
                    IncrementProgress();
                    for (i = -40; i <= 40 && !AbortRequested; i++)
                    {
                        IncrementProgress();
                        deltaF = 100e6 + i * 100;
                        fNF = 40 * deltaF / 100e6;

                        cmd = "DIAG:REF:NF " + String.Format("{0,-12:f10}", fNF);
                        mDut.WriteDevice(cmd);

                        tune_volt = meas.MakeMeas();

                        msg = string.Format("{0,15:g11}{1,15:g11}{2,15:g11}", fNF, deltaF, tune_volt);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighVerbosity, msg);
                        GraphingService.AddPointToCurve(graphProps, curveProps, deltaF / 1e06, tune_volt);
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighVerbosity, "");
                }
            }

            IncrementProgress();
            // An abort takes precedence over a failed fit or range check; Pass requires both the
            // fit and the range check to succeed.
            if (AbortRequested)
                Status = PrimaryOutcome.Aborted;
            else if (!bmeas)
                Status = PrimaryOutcome.Fail;
            else
                Status = PrimaryOutcome.Pass;

            return Status;
		}

		#endregion
	}
}
