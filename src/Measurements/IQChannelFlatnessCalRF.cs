/*
 * Registers, as algorithm 214, a variant of IQChannelFlatnessCal2 whose two constructors differ
 * only in the base constructor called and both select RF control mode and the run name
 * CalIqChannelFlatnessRF.
 */
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(214, "I/Q Int Channel Correction Cal RF", OperationTypeEnum.AlgorithmBasedCalibration, OperationRecoverTypeEnum.NoRecovery)]
    internal class IQChannelFlatnessCalRF : IQChannelFlatnessCal2
    {
        public IQChannelFlatnessCalRF(System.ComponentModel.IContainer container) : base(container)
        {
            mControlMode = ControlModeType.RF;
            mRunName = "CalIqChannelFlatnessRF";
        }

        public IQChannelFlatnessCalRF() : base()
        {
            mControlMode = ControlModeType.RF;
            mRunName = "CalIqChannelFlatnessRF";
        }
    }
}
