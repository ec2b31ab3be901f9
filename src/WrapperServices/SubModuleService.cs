/*
 * Resolves measurement drivers by name for calibration modules. GetSubmodule first asks the base
 * service. If that finds nothing, it fetches the named device as an IDirectIO from the equipment
 * service, wraps it in the driver class matching the requested type, and adds it to
 * mDriverDictionary. Power sensor results then get their meter channel set, either from
 * configuration or from the requesting operation's number. A missing driver throws only when the
 * caller asks for that.
 */
using System;
using System.Windows.Forms;

using Agilent.CalTest.Common.Services;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;
using Agilent.Etms.MeasurementDrivers;
using Agilent.CalTest.ModuleCommon;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Modules.MxgCalibration.WrapperServices
{
    /// <summary>
    /// Wrapper services subclass
    /// To be used if measurment driver and instrument resource are
    /// in the same server dll.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService
    {

        public SubModuleService(Agilent.CalTest.ModuleCommon.IEquipmentService eqService)
            : base(eqService)
        {
        }

        public override object GetSubmodule(object requestor, string moduleName,
                                               Type type, bool throwException)
        {
            // The base lookup is called with throwException false, so a miss falls through to
            // driver construction instead of throwing here.
            object submodule = base.GetSubmodule(requestor, moduleName, false);
            IDirectIO rm;
            // Built up front so it can be thrown at the end when nothing is found; a caught
            // exception replaces it.
            Exception theException = new Exception(String.Format(
                                "SubModuleService could not find a match for {0} of type {1}",
                                moduleName, type.Name));

            if (submodule == null)
            {
                try //If any of this fails I don't care, it just means we try again later
                {
                    // IsAssignableFrom is true when the requested type is IMxgAdjustment or one of
                    // its base types. This branch is tested before the other interfaces.
                    if (type.IsAssignableFrom(typeof(IMxgAdjustment)))
                    {
                        if (submodule == null)
                        {
                            rm = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));
                            if (rm != null)
                            {
                                submodule = new MxgAdjustmentDriver(rm);
                            }
                        }
                    }
                    else
                    {
                        rm = (IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(IDirectIO));

                        if (rm == null)
                        {
                            submodule = null;
                        }
                        else if (type.IsAssignableFrom(typeof(IPowerSensor)))
                        {
                            submodule = new PowerSensorWithEPM(rm);
                        }
                        else if (type.IsAssignableFrom(typeof(IPowerMeter)))
                        {
                            submodule = new PowerMeterDriver(rm);
                        }
                        else if (type.IsAssignableFrom(typeof(ISpectrumAnalyzer)))
                        {
                            submodule = new XsaSpectrumAnalyzer(rm);
                        }
                    }

                    // Only drivers that were actually created are added, so a null result is
                    // retried on the next call.
                    if (submodule != null)
                        mDriverDictionary.Add(moduleName, submodule);
                }
                catch (Exception ex)
                {
                    // Errors are not rethrown here; the exception is kept and thrown at the end
                    // only when throwException is set.
                    theException = ex;
                }
            }

            //Set the current sensor's attributes if this submodule is a sensor
            if (submodule != null && type.IsAssignableFrom(typeof(IPowerSensor)))
            {
                if(ConfigurationService != null && ConfigurationService.GetFlag(moduleName + " Channel") != null)
                {
                    // The flag value is upper-cased, so "b", "B" or "2" selects channel B and any
                    // other value selects channel A.
                    string channel = ConfigurationService.GetFlag(moduleName + " Channel").ToUpper();
                    switch (channel)
                    {
                        case "B":
                        case "2":
                            ((PowerSensorWithEPM)submodule).Channel = PwrMtrChannel.CHB;
                            break;
                        default:
                            ((PowerSensorWithEPM)submodule).Channel = PwrMtrChannel.CHA;
                            break;
                    }
                }
                else
                {
                    // With no channel flag, requestors with operation numbers 302, 304, 306 or 308
                    // get channel B and all others get channel A. The requestor is cast to
                    // TmrMeasurementModule to read the number.
                    if ((((Agilent.CalTest.Common.BaseTypes.TmrMeasurementModule)requestor).OperationNumber == 308) ||
                        (((Agilent.CalTest.Common.BaseTypes.TmrMeasurementModule)requestor).OperationNumber == 304) ||
                        (((Agilent.CalTest.Common.BaseTypes.TmrMeasurementModule)requestor).OperationNumber == 306) ||
                        (((Agilent.CalTest.Common.BaseTypes.TmrMeasurementModule)requestor).OperationNumber == 302))
                    {
                        ((PowerSensorWithEPM)submodule).Channel = PwrMtrChannel.CHB;
                    }
                    else
                    {
                        ((PowerSensorWithEPM)submodule).Channel = PwrMtrChannel.CHA;
                    }
                }
            }

            // The exception thrown is either the not-found message or the one caught during
            // construction.
            if ((submodule == null) && throwException)
                throw theException;

            return submodule;
        }
    }
}
