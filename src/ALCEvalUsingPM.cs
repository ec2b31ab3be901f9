using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.MinervaTypes;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Dlg;

namespace Agilent.CalTest.Modules.MxgCalibration
{
    /// <summary>
    /// Registered as a diagnostics algorithm. It reuses the ALCEval frequency and ref DAC sweep and
    /// only replaces the frequency setup, the reading and the plot value.
    /// </summary>
    [CalTestAlgorithm((int)MxgCalibrationEnums.DiagnosticsEnum.AlcEvalUsingPm, "ALC EVAL using Power Meter", OperationTypeEnum.NONE, OperationRecoverTypeEnum.NONE)]
    [DesignerCategory("Code")]
    class ALCEvalUsingPM : ALCEval
    {
        [Resource(ResourceKind.Submodule, "LF")]
        private IPowerSensor mPM;

        private PowerMeterMeas mPMMeas;

        public ALCEvalUsingPM(System.ComponentModel.IContainer container)
            : base(container) { }

        public ALCEvalUsingPM() { }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Runs after base assembly so SubmoduleService is available. The name "LF" must match
            // the Resource attribute on mPM.
            mPM = (IPowerSensor)base.SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            // The measurement object wraps mPM and is created before the settings below, so the
            // sensor setup and the settling values apply to it.
            mPMMeas = new PowerMeterMeas(mPM, "Default meas Setup", -99, false, 10);
            //Reset the power sensor
            mPM.Reset();
            //Set Power Meter Auto average ON
            mPM.SetAveragingToAuto();
            //Set power probe resolution to 3.
            mPM.Resolution = 3;
            //Set power probe Speed to 5.
            mPM.ReadingsPerSecond = 5;
            //Set power probe Num Averages to auto.
            mPM.NumAverages = -1;
            //Set the settling Tolerance.
            mPMMeas.SettlingTolerance_dB = .1;
            //Set the power sensor settling delay msec:
            mPMMeas.SettlingDelay_mS = 10;
            //Turn on RFState
            mDut.RFState = true;
        }

        protected override void MeasFreq(double f)
        {
            // Keeps the sensor's frequency on the DUT frequency. ALCEval calls this once per
            // frequency, before the ref DAC sweep.
            mPM.Frequency_MHz = f;
        }

        /// <summary>
        /// Make the actual power meter measurement of the MXG power level
        /// </summary>
        /// <returns></returns>
        protected override double MakeTheMeasurement()
        {
            return mPMMeas.MakeMeas();
        }

        protected override double GetPlotValue(double measValue, double lastMeasValue)
        {
            double plotVal;

            // Returns ref DAC counts per unit of power change. Example: RefDacStep 200 with
            // readings -3.0 then -2.8 gives 200 / 0.2 = 1000. Equal readings return the reading
            // itself instead of dividing by zero.
            if (measValue == lastMeasValue)
                plotVal = measValue;
            else
                plotVal = RefDacStep / (measValue - lastMeasValue);

            return plotVal;
        }
    }
}
