/*
 * Registers the inherited power verification as algorithm 302, "User Power Verify Channel B",
 * adding no behavior of its own.
 */
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(302, "User Power Verify Channel B", OperationTypeEnum.SingleOperation)]
    class PowerVerifyB : PowerVerify
    {
        public PowerVerifyB()
        {
        }
    }
}
