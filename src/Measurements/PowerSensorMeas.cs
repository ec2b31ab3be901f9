/*
 * Defines four alignment steps that work on a power sensor fetched as the "LF" submodule: zeroing
 * and calibrating sensor A, plus B variants that subclass those two unchanged. Each step gets the
 * sensor in UserAssemble and calls CalibrationBegin in UserSetup after the base setup. In UserRun
 * it turns the sensor's boolean result into Pass or Fail on Status and returns that. Zeroing also
 * turns the source's RF output off while it runs and then restores the state it found.
 */
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataStorage;
using Agilent.TMFramework.Measurements;
using Agilent.TMFramework.Instruments;
using Agilent.TMFramework.StepGenerators;
using Agilent.TMFramework.UtilityServices;

using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.SandardStepGenCreator;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Framework;

using Agilent.TMDriverInterface;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.TMFramework.ComponentModel.Services;

using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    #region Power sensor zero
    /// <summary>
    /// Registered as alignment 303. PowerSensorZeroB inherits its RF handling.
    /// </summary>
    [Agilent.CalTest.ModuleCommon.CalTestAlgorithmAttribute(
         303,
         "Power Sensor A Zero",
         OperationTypeEnum.Alignment)]
    [DesignerCategory("Code")]
    public class PowerSensorZero : MxgAdjustmentBase
    {

        #region Init and variable declarations
        public PowerSensorZero(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public PowerSensorZero()
        {
        }


        [Resource(ResourceKind.Instrument, "LF")]
        private IPowerSensor mPowerSensor;
        private PowerMeterMeas mPMMeasObj;
        /// <summary>
        /// Holds the latest ZeroMeter result. It starts as true, but UserRun overwrites it before
        /// it is read.
        /// </summary>
        private bool mPassStatus = true;

        /// <summary>
        /// Resources Assembly. 
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Fetches the "LF" submodule and casts it to IPowerSensor. The cast throws if
            // GetSubmodule returns an object of another type.
            this.mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        /// <summary>
        /// Setup Method.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            this.CalibrationBegin();

            this.mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
        }
        #endregion



        /// <summary>
        /// Perform the power meter zero calibration.
        /// </summary>
        /// <param name="vars"> not used by this method </param>
        public override PrimaryOutcome UserRun(params object[] vars)
        {
            // query current RF state before we zero/cal 
            bool rfState = ((ISourceAdjustment)mDut).RFState;
            ((ISourceAdjustment)mDut).RFState = false;

            // RF is off at this point. The saved rfState is written back after Status is set,
            // whatever ZeroMeter returns.
            mPassStatus = this.mPowerSensor.ZeroMeter();

            // true becomes Pass and false becomes Fail. No other outcome is produced.
            if (mPassStatus == true)
                Status = PrimaryOutcome.Pass;
            else
                Status = PrimaryOutcome.Fail;

            // set RF back to the original state
            ((ISourceAdjustment)mDut).RFState = rfState;
            return this.Status;
        }

    }
    #endregion
    #region Power sensor B zero
    /// <summary>
    /// Inherits every member of PowerSensorZero, including the "LF" lookup and the RF switching.
    /// Only the algorithm id 304 and the name differ.
    /// </summary>
    [Agilent.CalTest.ModuleCommon.CalTestAlgorithmAttribute(
     304,
     "Power Sensor B Zero",
     OperationTypeEnum.Alignment)]
    [DesignerCategory("Code")]
    class PowerSensorZeroB : PowerSensorZero
    {
        #region Init and variable declarations
        /// <summary>
        /// C# does not inherit constructors, so this class has only this parameterless one and no
        /// container overload.
        /// </summary>
        public PowerSensorZeroB()
        {
        }
        #endregion

    }
    #endregion

    #region Power sensor cal
    /// <summary>
    /// Registered as alignment 305. Unlike the zero step, it leaves the DUT's RF state as it is.
    /// </summary>
    [Agilent.CalTest.ModuleCommon.CalTestAlgorithmAttribute(
         305,
         "Power Sensor A Calibration",
         OperationTypeEnum.Alignment)]
    [DesignerCategory("Code")]
    public class PowerSensorCal : MxgAdjustmentBase
    {

        #region Init and variable declarations
        public PowerSensorCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public PowerSensorCal()
        {
        }


        /// <summary>
        /// Uses the same "LF" resource as the zero steps. UserAssemble assigns it again through the
        /// submodule service.
        /// </summary>
        [Resource(ResourceKind.Instrument, "LF")]
        private IPowerSensor mPowerSensor;
        private PowerMeterMeas mPMMeasObj;
        private bool mPassStatus = true;

        /// <summary>
        /// Resources Assembly. 
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            this.mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        /// <summary>
        /// Setup Method.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            this.CalibrationBegin();

            this.mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
        }
        #endregion



        /// <summary>
        /// Perform the power meter calibration.
        /// </summary>
        /// <param name="vars"> not used by this method </param>
        public override PrimaryOutcome UserRun(params object[] vars)
        {
            // Runs the sensor's own calibration. Its boolean result sets Status in the same way as
            // in the zero step.
            mPassStatus = this.mPowerSensor.CalMeter();

            if (mPassStatus == true)
                Status = PrimaryOutcome.Pass;
            else
                Status = PrimaryOutcome.Fail;

            return this.Status;
        }
    }
    #endregion
    #region Power sensor B cal
    /// <summary>
    /// Algorithm 306. It inherits all of PowerSensorCal, including the "LF" lookup.
    /// </summary>
    [Agilent.CalTest.ModuleCommon.CalTestAlgorithmAttribute(
     306,
     "Power Sensor B Calibration",
     OperationTypeEnum.Alignment)]
    [DesignerCategory("Code")]
    class PowerSensorCalB : PowerSensorCal
    {
        #region Init and variable declarations
        /// <summary>
        /// As with PowerSensorZeroB, only this parameterless constructor exists.
        /// </summary>
        public PowerSensorCalB()
        {
        }
        #endregion

    }
    #endregion
}
