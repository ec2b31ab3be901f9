/*
 * Registers a calibrator operation that reuses IQChannelFlatnessCal2 unchanged and only presets
 * its control mode to Fine and its run name.
 */
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithm(213, "I/Q Int Channel Correction Cal Fine", OperationTypeEnum.Calibrator, OperationRecoverTypeEnum.Restart_From_Beginning_Of_Operation)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class IQChannelFlatnessCalFine : IQChannelFlatnessCal2
    {
        public IQChannelFlatnessCalFine(System.ComponentModel.IContainer container)
            : base(container)
        {
            // Both constructors set the same two fields after the base constructor runs, so either
            // way of creating the object yields fine mode.
            mControlMode = ControlModeType.Fine;
            mRunName = "CalIqChannelFlatnessFine";
        }

        public IQChannelFlatnessCalFine()
            : base()
        {
            mControlMode = ControlModeType.Fine;
            mRunName = "CalIqChannelFlatnessFine";
        }
    }
}
