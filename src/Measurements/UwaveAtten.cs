/*
 * Registers operation 423, uWave Atten Calibration, as a subclass of AttenCal that adds no
 * members, so all of its calibration behavior comes from AttenCal. The two constructors only
 * forward to the base class, one of them passing a component container.
 */
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgCalibration.WrapperServices;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Class for calibrating attenuator path.
    /// OP 423-Atten Calibration
    /// </summary>
    [CalTestAlgorithmAttribute(423, "uWave Atten Calibration", OperationTypeEnum.Other, OperationRecoverTypeEnum.RepeatableWhenFailed)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class UwaveAtten : AttenCal
    {
        public UwaveAtten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public UwaveAtten()
        {
        }
    }
}
