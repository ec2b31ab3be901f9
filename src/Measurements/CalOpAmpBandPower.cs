/*
 * Calibrates an op-amp band in two stages and stores the results in the instrument's cal arrays.
 * UserSetup saves entry 2 of RF BANDCROSS into mOpampBand, overrides it with 12000.0 and
 * configures the LF power sensor; UserCleanup writes the saved value back before flushing and
 * resetting. UserRun sets entry 4 of ALC AM MOD GAIN, then runs calOffset, an iterative search
 * that nulls an AM offset DAC against an analog bus reading. Only if that passes and no abort
 * occurred does calPowerAt16384Dac step through the op-amp chain index frequencies with OAB_SCALE
 * at 16384. It measures the power at each one, converts it to peak volts and writes the array only
 * if every reading reaches 2 dBm.
 */
using System;
using System.Collections.Generic;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithm(125, "Op Amp Band Power Calibration", OperationTypeEnum.Calibrator, OperationRecoverTypeEnum.Restart_From_Beginning_Of_Operation)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class CalOpAmpBandPower : MxgAdjustmentBase
    {
        /// <summary>
        /// Filled in UserAssemble from the submodule service under the name LF; all power readings
        /// in calPowerAt16384Dac come from it.
        /// </summary>
        [Resource(ResourceKind.Submodule, "LF")]
        IPowerSensor mPowerSensor;
        /// <summary>
        /// Entry 2 of RF BANDCROSS as it was before UserSetup overrode it; UserCleanup restores it.
        /// </summary>
        double mOpampBand;


        public CalOpAmpBandPower(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalOpAmpBandPower()
            : base()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)this.SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor), true);
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            this.CalibrationBegin();
            mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
            mDut.WriteCal("RF: RF BANDCROSS", 2, 12000.0);
            mDut.RefreshCals();

            mPowerSensor.Reset();
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3.0;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1;
        }


        protected override void UserCleanup()
        {
            // The saved value is restored before FlushCal, so the 12000.0 override is not what
            // cleanup flushes.
            mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);
            mDut.RefreshCals();

            mDut.FlushCal();

            this.Dut.Reset();

            this.CalibrationEnd();

            // Here the base cleanup runs last; CalExtModInputs calls it first.
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool passed = true;
            // Two steps cover the two IncrementProgress calls below, around the gain write and
            // calOffset.
            base.SetProgressBarStepsForPercentage(2, 10);

            // Adjust ALC ACGAIN to match use OPAMP band in DAC regime
            // Otherwise the power with OAB_SCALE DAC set to 16000 will be off

            List<double> vals = this.GetCalArrayForRead("RF: ALC AM MOD GAIN");
            // Only entry 4 is changed; the whole array is written back and refreshed before either
            // stage measures anything.
            vals[4] = 0.99996965;

            Dut.WriteCalArray("RF: ALC AM MOD GAIN", vals);
            Dut.RefreshCals();

            base.IncrementProgress();

            // calOffset always runs; the power stage runs only if calOffset passed and no abort
            // was requested.
            passed &= this.calOffset();
            base.IncrementProgress();

            if (passed && !this.AbortRequested)
                passed = this.calPowerAt16384Dac() && passed;

            if (this.AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, "A user abort occurred during the calibration.");
                this.Status = PrimaryOutcome.Aborted_User;
            }
            else if (!passed)
                this.Status = PrimaryOutcome.Failed;
            else
            {
                this.Status = PrimaryOutcome.Passed;

                //Flush the cal array out to NVRAM
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, "FLUSHing the calibration array from RAM to NVRAM.");
                // The flush happens here only on a pass, but UserCleanup flushes again in every
                // case.
                mDut.FlushCal();
            }
            return this.Status;
        }

        /// <summary>
        /// Cal op-amp offset.
        /// </summary>
        /// <returns>true if it passes, false otherwise</returns>
        private bool calOffset()
        {
            // Assume failure unless we reach success
            bool result = false;

            // measLatch is the DAC that the search adjusts, while sourceLatch is the point read
            // back through the analog bus.
            string measLatch = "RF: AM_CAL_OFFSET";
            string sourceLatch = "RF: OPAMP_BAND";

            double interval = 0.0;
            double lastLoss = 0;
            double start = 0;
            double end = 0;
            // The search is bounded by a resolution of 0.00001 and at most 35 iterations;
            // interval, lastLoss, start and end are all passed as zero.
            double resolution = 0.00001;
            int maxItr = 35;

            int numErrors;
            int numToConverge;

            // These ±250 limits are only reported; pass or fail comes solely from whether the
            // search converged.
            double maxSignedValue = 250;
            double minSignedValue = -250;

            // Instantiate setting object
            SignedDacSetting mySetting = new SignedDacSetting(this.Dut, measLatch, 0.0, (-32768.0), 32768.0, 1.0, 16);

            // Instantiate measurement object
            AbusMeas myMeas = new AbusMeas(this.Dut, sourceLatch, 0.0, 0, 20, Convert.ToUInt16(256));

            // Instantiate minimize offset iteration object
            MinimizeOffsetIteration minOffset = new MinimizeOffsetIteration("", mySetting, myMeas, interval, lastLoss, start, resolution, end, maxItr);

            // At 1 MHz, the scale DAC and the offset DAC are zeroed so that the search starts from
            // a known state.
            Dut.Frequency_MHz = 1.0;
            Dut.WriteLatch("RF: AM_CAL_SCALE", 0);
            Dut.WriteLatch(measLatch, 0);

            // numErrors and numToConverge are returned by the search but not used afterwards.
            result = IterationRoutines.minimizeOffset(minOffset, out numErrors, out numToConverge);
            if (result)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, "Op-amp offset cal result is " + mySetting.SettingValue + " (RF: AM_CAL_OFFSET)");

                // Entry 4 matches the entry set in ALC AM MOD GAIN by UserRun.
                UpdateIndexedResult("RF: ALC AM MOD OFFSET PRE ALC GAIN", 4, mySetting.SettingValue, "", maxSignedValue, minSignedValue);

                // Commit the result if necessary
                List<double> vals = base.GetCalArrayForReadWrite("RF: ALC AM MOD OFFSET PRE ALC GAIN");
                // The converged DAC value goes into entry 4 of the cached array, which is then
                // committed to the instrument.
                vals[4] = mySetting.SettingValue;
                base.CommitModifiedArrayToDut(result, "RF: ALC AM MOD OFFSET PRE ALC GAIN");

                Dut.RefreshCals();
            }
            else // Keep result at a nan
            {
                // -99999.0 is reported as the result when the search fails, and the cal array is
                // left unchanged.
                UpdateIndexedResult("RF: ALC AM MOD OFFSET PRE ALC GAIN", 4, -99999.0, "", maxSignedValue, minSignedValue);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, "The op-amp offset calibration has failed.  Cal array will not be updated.");
            }

            return result;
        }

        /// <summary>
        /// Cal op-amp power
        /// DAC = 16384
        /// Chain index in Hz         0    1203750   2407500   3011875   3514687   3916875   4419375    5022187  ...
        /// OAB band                  0    0         1         1         2         2         2          3
        /// OAB band for DAC regime   0    0                             0         0         1          2          2
        /// Op-amp band multiplier    1    1         0.00931   0.009266  0.0016941 0.0015641 0.00978169 0.0016938
        /// </summary>
        /// <returns>True if it passes, false otherwise</returns>
        private bool calPowerAt16384Dac()
        {
            bool result = true;

            List<double> opampChainIndexMhz = GetCalArrayForRead("RF: OPAMP CHAIN INDEX");
            // Every entry is scaled by 0.001 in place; the scaled values are used both as
            // Frequency_MHz and as graph X values.
            MiscUtils.Scale(opampChainIndexMhz, 0.001);

            List<double> measuredVolts = new List<double>();

            double minimumPowerDbm = 2.0;

            double lastVolts = 0;
            double lastFreq = 0;
            // Peak voltage for 2 dBm into 50 ohms: 1.585 mW gives 0.2815 V rms, which is about
            // 0.398 V peak. This is reported as the lower limit for every entry.
            double voltageThreshold = Math.Sqrt(Math.Pow(10, (minimumPowerDbm / 10)) / 1000.0 * 50.0) * Math.Sqrt(2);

            // Turn on the RF

            Dut.RFState = true;

            // Instantiate peak power meas

            PowerMeterMeas myPwrPeakMeas;
            double numAvgs = 10.00;
            bool useCorrection = false;

            myPwrPeakMeas = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, useCorrection, (int)numAvgs);

           
            //Select last index for progress bar reasons
            int lastOpampIndex = opampChainIndexMhz.IndexOf(opampChainIndexMhz[(opampChainIndexMhz.Count - 1)]) + 1;
            // IndexOf finds the first occurrence of the last value, so repeated trailing
            // frequencies are counted once. For example, [0, 0, 1.2, 2.4, 2.4] gives 3 + 1 = 4,
            // plus 2 for the final steps.
            base.SetProgressBarStepsForPercentage(lastOpampIndex + 2, 90);

            IXYGraphProperties graph;
            IXYCurveProperties curve;
            this.CreateGraph(opampChainIndexMhz, out graph, out curve);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, "\nOutput power with RF: OAB_SCALE set to 16384");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, string.Format("\n{0,15} {1,15} {2,15} {3,7}", "Freq (MHz)", "Power (dBm)", "Vpeak (V)", "Status"));

            double tempFrequency;
            foreach (double opampFrequency in opampChainIndexMhz)
            {
                tempFrequency = opampFrequency;

                // A repeated consecutive frequency reuses the previous reading, so measuredVolts
                // stays aligned with the chain index list. A leading 0 matches the initial
                // lastFreq, so it is recorded as 0 V without measuring.
                if (tempFrequency == lastFreq)
                {
                    measuredVolts.Add(lastVolts);
                    continue;
                }

                Dut.Frequency_MHz = tempFrequency;
                // Attenuation, AM scale and OAB_SCALE are set again at every new frequency before
                // the 500 ms settle and the sensor synchronisation.
                this.Dut.SetAtten(0);

                Dut.WriteLatch("RF: AM_CAL_SCALE", 32767);

                Dut.WriteLatch("RF: OAB_SCALE", 16384);

                MiscUtils.sleep(500);

                mPowerSensor.OperationComplete();

                //Throw out 3 measurements for settling
                for (int x = 0; x < 3; x++) myPwrPeakMeas.MakeMeas(tempFrequency);

                //Take a final reading
                double powerDbm = myPwrPeakMeas.MakeMeas(tempFrequency);
                // Converts dBm to peak volts at 50 ohms; for example, 10 dBm is 10 mW, which gives
                // 0.7071 V rms and 1.0 V peak.
                lastVolts = Math.Sqrt(Math.Pow(10, (powerDbm / 10)) / 1000.0 * 50.0) * Math.Sqrt(2);

                string theLogResult = string.Format("{0,15} {1,15:f3} {2,15:f6}", tempFrequency, powerDbm, lastVolts);

                // Plot the data on the graph
                this.GraphingService.AddPointToCurve(graph, curve, tempFrequency, powerDbm);

                // A low reading marks the stage failed, but the loop keeps measuring the remaining
                // frequencies.
                if (powerDbm < minimumPowerDbm)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, string.Format("Power too low!!!  Freq: {0} MHz   Power: {1} dBm   Peak Voltage: {2} V", tempFrequency, powerDbm, lastVolts));

                    result = false;
                    theLogResult += "    FAIL";
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, theLogResult);

                measuredVolts.Add(lastVolts);
                lastFreq = tempFrequency;

                base.IncrementProgress();

                // On abort the loop stops early, so measuredVolts can be shorter than the
                // frequency list; the reporting loop below uses its count.
                if (this.AbortRequested) break;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, "");

            // Write the values to the log
            for (int i = 0; i < measuredVolts.Count; i++)
            {
                // The limits are +infinity and the 2 dBm voltage, so the reported pass window
                // matches the powerDbm check above.
                UpdateFrequencyIndexedResult("RF: OPAMP 16384DAC VOLTS", opampChainIndexMhz[i], measuredVolts[i], "V", Double.PositiveInfinity, voltageThreshold);
            }

            base.IncrementProgress();
            if (!this.AbortRequested)
            {
                if (result)
                {
                    // The array is written only when every measured frequency reached 2 dBm and no
                    // abort occurred.
                    Dut.WriteCalArray("RF: OPAMP 16384DAC VOLTS", measuredVolts);
                    Dut.RefreshCals();
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, "The op-amp power calibration has failed.  Cal array will not be updated.");
                }

                base.IncrementProgress();
                return result;
            }
            else
            {
                // On abort the stage returns false and writes nothing, and its last progress step
                // is skipped.
                return false;
            }
        }

        /// <summary>
        /// Sets up a power-versus-frequency graph whose X axis runs from the first to the last
        /// scaled chain index, so the list must not be empty. The curve is attached here, before
        /// the measurement loop adds points to it.
        /// </summary>
        private void CreateGraph(List<double> opampChainIndexMhz, out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            graph = GraphingService.GetGraphProperties();
            curve = GraphingService.GetCurveProperties();

            // Curves
            curve.Color = System.Drawing.Color.Green;
            curve.SymbolType = Agilent.Gondor.Base.SymbolType.EmptyTriangle;
            curve.Label = "Power";

            // Graph
            graph.Name = base.OperationName;
            graph.Title = "Power with OAB_SCALE DAC at 16384";

            graph.YAxisLabel = "Power (dBm)";
            graph.XAxisLabel = "Frequency (MHz)";

            graph.XAxisMin = opampChainIndexMhz[0];
            graph.XAxisMax = opampChainIndexMhz[opampChainIndexMhz.Count - 1];

            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;

            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);
        }
    }
}
