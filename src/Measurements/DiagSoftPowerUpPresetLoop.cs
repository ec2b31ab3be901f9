/*
 * Repeatedly soft-presets the DUT until an abort is requested, logging each loop number and the
 * instrument's identity reply. It reuses the inherited PerformPup with the Soft preset type. Any
 * exception from the preset or the query ends the loop and reports Error.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(905,                           // operation number
        "Diag Soft Power Up Preset Loop",                     // friendly name
        OperationTypeEnum.MainOperation,                      // operation type
        OperationRecoverTypeEnum.FailCompletely)]             // abort type
    [DesignerCategory("Code")]
    class DiagSoftPowerUpPresetLoop : DiagPowerUpPresetLoop
    {
        public override PrimaryOutcome UserRun(object[] vars)
        {
            int loopCount = 0;
            bool commError = false;

            try
            {
                while (!AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\nLoop {0} - Performing a soft power up preset", ++loopCount));
                    // Soft sends SERV:PRODUCTION:PUP, then polls *OPC? and throws if the DUT does
                    // not reconnect within 120 s; the catch below turns that into Error.
                    PerformPup(PresetType.Soft);
                    // The identity query confirms the DUT answers after PerformPup has restored
                    // its previous timeout.
                    Dut.WriteDevice("*IDN?");
                    string idn = Dut.ReadDevice();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n   " + idn);
                }
            }
            catch (Exception)
            {
                //this happens if we cant communicate with the unit after a pup for 120seconds
                commError = true;
            }

            // Error is checked before Abort, so a communication failure is still reported if an
            // abort was requested meanwhile.
            if (commError) return PrimaryOutcome.Error;               //no clean way to abort from here
            else if (AbortRequested) return PrimaryOutcome.Abort;
            else return PrimaryOutcome.Pass;
        }

        public DiagSoftPowerUpPresetLoop()
        {
        }
    }
}
