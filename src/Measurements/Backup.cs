/*
 * Registers a calibration step that asks the device under test to back up its calibration data and
 * then reports Pass.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System.ComponentModel;

    using Agilent.Apa.MfgTools.MfgUtils;

    using Agilent.CalTest.ModuleCommon;

    using Agilent.TMFramework.ComponentModel;


    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(147, "Back up Cal Files", OperationTypeEnum.Standard, OperationRecoverTypeEnum.Standard)]
    public class Backup : MxgAdjustmentBase
    {
        public Backup(IContainer container)
            : base(container)
        {
        }

        public Backup()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // No result from BackupCals is checked, so the step passes whenever this call returns
            // without throwing.
            mDut.BackupCals();

            Status = PrimaryOutcome.Pass;

            return Status;
        }
    }
}
