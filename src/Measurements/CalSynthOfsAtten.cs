namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using Agilent.CalTest.ModuleCommon;
    using System.Collections.Generic;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMDeveloper.ComponentModel.Common;
    using Agilent.TMDeveloper.ComponentModel.Data;
    using Agilent.TMDeveloper.ComponentModel.Services;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.ComponentModel.Design;
    using Agilent.TMFramework.ComponentModel.Common;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    /// <summary>
    /// Provide instrument adjustment utility functions
    /// </summary>
    [CalTestAlgorithm(111, "Synthesizer Offset Attenuation Calibration", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.ByAbortOperation)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class CalSynthOfsAtten : MxgAdjustmentBase
    {
        List<double> mCalArrayOffsetAtten = new List<double>();

        #region Constructors
        /// <summary>
        /// Default constructor required to support designer serialization.
        /// DO NOT USE THIS DIRECTLY!
        /// </summary>
        public CalSynthOfsAtten(System.ComponentModel.IContainer container) : base(container)
        {
        }
        /// <summary>
        /// Public constructor
        /// </summary>
        public CalSynthOfsAtten() : base()
        {
        }
        #endregion
        #region Operation (assemble, setup, run, cleanup, dispose) methods
        /// <summary>
        /// Called to invoke custom code just prior to execution
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();
            //Move the bandcross upward
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3000000);
            // Runs after the bandcross write and before the array is fetched, so that fetch
            // follows the new setting.
            Dut.RefreshCals();
            // UserRun zeroes this list in place, so its element count sets how many entries are
            // cleared.
            mCalArrayOffsetAtten = GetCalArrayForReadWrite("RF: SYNTH OFS ATTEN");
        }
        /// <summary>
        /// Called to invoke custom code when this diagnostic is cleaned up under an executive
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

            //Restore the bandcross
	        Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.CalDefaults_SynthBandcrossFreq[11]);
	        Dut.RefreshCals();
            // Flushing comes after the bandcross restore, so the restored value is included with
            // the zeroed array.
            Dut.FlushCal();
            Dut.Reset();
            CalibrationEnd();
        }

        /// <summary>
        /// Called to invoke custom code when user executes
        /// </summary>
        /// <param name="vars"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One step, since the whole array is cleared in a single pass.
            SetProgressBarTotalSteps(1);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic,"Defaulting all elements in the \"RF: SYNTH OFS ATTEN\" cal array to 0.");
            // Every element is cleared whatever its prior value; an empty array writes nothing and
            // still passes.
            for (int i = 0; i < mCalArrayOffsetAtten.Count; ++i )
                mCalArrayOffsetAtten[i] = 0.0;
            IncrementProgress();

            // Abort is checked only after the loop, so an aborted run still leaves every element
            // at zero.
            if (AbortRequested)
                Status = PrimaryOutcome.Abort;
            else
                Status = PrimaryOutcome.Pass;
            return Status;
        }
        #endregion
    }
}
