/*
 * Runs the inherited I/Q channel flatness calibration with the control mode set to Coarse and its
 * own run name, CalIqChannelFlatnessCoarse.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System.ComponentModel;
    using System.Windows.Forms;
    using Agilent.CalTest.ModuleCommon;

    /// <summary>
    /// Same as IQChannelFlatnessCal2 but with a different internal Control Mode setting
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(211,"I/Q Int Channel Correct Cal Coarse", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    public class IQChannelFlatnessCalCoarse : IQChannelFlatnessCal2
    {

        public IQChannelFlatnessCalCoarse(System.ComponentModel.IContainer container) 
            : base(container)
        {
            // Assigned after the base constructor runs, so these values replace whatever the base
            // set. Both constructors do the same.
            mControlMode  = ControlModeType.Coarse;
            mRunName  = "CalIqChannelFlatnessCoarse";
        }


        public IQChannelFlatnessCalCoarse() : base()
        {
            mControlMode  = ControlModeType.Coarse;
            mRunName  = "CalIqChannelFlatnessCoarse";
        }
    }
}
