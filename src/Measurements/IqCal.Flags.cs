/*
 * Static fields for the partial IqCal class: a counter starting at zero and six boolean flags
 * starting false. Being static, they are shared by every IqCal instance and keep their values
 * across instances until assigned again.
 */
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.CommonCoreServices;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        private static int mTestFreqs = 0;
        private static bool calGainDacFlag = false;
        private static bool calRFOutputFlag = false;
        private static bool calExternIqInputFlag = false;
        private static bool calExternIqOutputFlag = false;
        private static bool calImpairmentScaleFlag = false;
        private static bool post1_31_fw = false;
    }
}
