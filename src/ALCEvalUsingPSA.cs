namespace Agilent.CalTest.Modules.MxgCalibration
{
    using System.ComponentModel;

    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.CalTest.Modules.MxgCalibration.Measurements;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.Instruments;
    using Agilent.TMFramework.Measurements;
    using Agilent.TMFramework.UtilityServices;

    /// <summary>
    /// Uses algorithm id 902, while the base ALCEval registers 901.
    /// </summary>
    [CalTestAlgorithmAttribute(902, "ALC EVAL using PSA", OperationTypeEnum.Alignment)]
    [DesignerCategory("Code")]
    class ALCEvalUsingPSA : ALCEval
    {
        #region Constructors

        /// <summary>
        /// Constructor for algorithm
        /// </summary>
        public ALCEvalUsingPSA(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor for algorithm
        /// </summary>
        public ALCEvalUsingPSA()
        {
        }
        #endregion

        #region Instrument Definition

        /// <summary>
        ///  Declare variables the resources you will use.
        ///  Resource variables declared with this attribute
        ///  and delaration are automatically are initialized
        /// </summary>
        [Resource(ResourceKind.Instrument, "SA")]
        ISpectrumAnalyzer mSA;
        #endregion

        SpecAnalyzerMeas mSAMeas;
        #region User Implementation
        /// <summary>
        /// Executed on the Common Thread.  Any resources used here must
        /// not rely on any of the resources being in a particular state when
        /// you are called.  The UserAssemble method is executed before the
        /// call to this method.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The name "SA" matches the Resource attribute on mSA.
            this.mSA = (ISpectrumAnalyzer)this.SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        /// <summary>
        /// Executed on the Measurement thread. Setup up the resources here to
        /// run your measurement.
        /// </summary>		
        protected override void UserSetup()
        {
            base.UserSetup();

            // Zero span with 8192 points over 10 ms gives a time-domain trace at the tuned
            // frequency, about 1.22 us per point. The AVER detector turns that trace into one
            // power reading.
            mSA.SweepTime_s = 0.01;
            // Created after the sweep time is set. The remaining analyzer settings are written
            // directly to mSA afterwards.
            mSAMeas = new SpecAnalyzerMeas(mSA, "Linearity Cal", 0, 0, 0, false, "Band", "Normal");
            mSA.Attenuation_dB = 40; // may vary per frequency
            mSA.FrequencySpan_MHz = 0;
            mSA.SweepNumPoints = 8192;
            mSA.SweepContinuousState = false;
            mSA.NumAverages = 0;  // one power level trigger full set
            mSA.ResolutionBandwidth_MHz = 0.001;
            mSA.InputCouplingDCState = true;
            mSA.AdcDitherState = true;
            mSA.TraceDetector = "AVER";
            mSA.ReferenceLevel_dBm = +30; // this may change per frequency
            mSA.Align("OFF");
            // RF output is enabled only after the analyzer is fully configured.
            this.mDut.RFState = true;
            
        }

        /// <summary>
        /// Sets the frequency of interest
        /// </summary>
        /// <param name="f">frequency in MHz</param>
        protected override void MeasFreq(double f)
        {
            mSA.Frequency_MHz = f;
        }

        /// <summary>
        /// Makes a measurement
        /// </summary>
        protected override double MakeTheMeasurement()
        {
            return mSAMeas.MakeMeas();
        }

        /// <summary>
        /// return plot value
        /// </summary>
        /// <param name="measValue">current measurement</param>
        /// <param name="lastMeasValue">last measurement</param>
        /// <returns>plot value</returns>
        protected override double GetPlotValue(double measValue, double lastMeasValue)
        {
            double plotValue;
            // Returns ref DAC counts per unit of power change. Example: RefDacStep 200 with
            // readings 5.1 then 5.3 dBm gives 200 / 0.2 = 1000. Equal readings return the reading
            // itself instead of dividing by zero.
            if (measValue != lastMeasValue)
                plotValue = base.RefDacStep / (measValue - lastMeasValue);
            else
                plotValue = measValue;
            return plotValue;
        }

        #endregion
    }
}
