using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.MeasurementEngine.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using System.Globalization;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Stress tests the DUT to ensure QA in updates to Personality image files.
    /// This test repeatedly runs a default preset on the DUT and verifies that
    /// the instrument performs correctly
    /// </summary>
    [CalTestAlgorithmAttribute(904,                           // operation number
        "Diag Hard Power Up Preset Loop",                     // friendly name
        OperationTypeEnum.MainOperation,                      // operation type
        OperationRecoverTypeEnum.FailCompletely)]             // abort type
    [DesignerCategory("Code")]
    class DiagPowerUpPresetLoop : MxgAdjustmentBase
    {

        public DiagPowerUpPresetLoop(System.ComponentModel.IContainer container): base(container)
        {
        }

        /// <summary>Required default constructor.</summary>
        public DiagPowerUpPresetLoop()
        {
        }


        
        public override PrimaryOutcome UserRun(object[] vars)
        {
            int     loopCount = 0;
            bool    commError = false;

            try
            {
                while (!AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\nLoop {0} - Performing a hard power up preset", ++loopCount));
                    this.PerformPup(PresetType.Hard);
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

            if (commError)  return PrimaryOutcome.Error;               //no clean way to abort from here
            else if (AbortRequested) return PrimaryOutcome.Abort;
            else return PrimaryOutcome.Pass;
        }


         /// <summary>
         /// Helper function to conduct preset
         /// </summary>
         /// <param name="type">Hard or soft preset</param>
        protected void PerformPup(PresetType type) 
        {
            int prevTimeOutMs = Dut.TimeOut_ms;
            bool connected = false;
            String cmd;
            
            if (type == PresetType.Hard)
                cmd = "SERV:PRODUCTION:HPUP";
            else
                cmd = "SERV:PRODUCTION:PUP";
            
            //write clear text to the logfile
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n   " + type.ToString () +" Presetting DUT ...", 30);            
            
            //make the PUP occur quickly, gpib will not timeout in quick preset
            Dut.TimeOut_ms = 500;

            Dut.WriteDevice("SYST:PON:TYPE PRESET");
            Dut.WriteDevice("SYST:PRES:TYPE NORMAL");
            Dut.WriteDevice(cmd);


            DateTime startTime = DateTime.Now;            
            
            //dont release the SS, and dont do error checking or logging
            connected = false;

            //wait a little for the unit to shut down
            MiscUtils.sleep(10000);    

            //See how long it takes to re-establish the lost connection
            while (!connected)
            {
                int error;
                //poll the connection until we are reconnnected, or until 2 minutes have passed
                try
                {
                    Dut.QueryDevice ("*OPC?", out error);
                    connected = true;
                }
                catch (Exception) { }

                TimeSpan elapsed = DateTime.Now - startTime;
                
                //2 minutes
                if (elapsed.TotalMilliseconds > 120000)
                {
                    //write to the log
                    string message = "Error during DUT "+type.ToString ()+" Power up Preset.  Failed to reestablish connection to DUT.";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal , "   "+ message);
                    //throw exception                                      
                    throw new Exception (message);                   
                }
            }

            //allow for controller to "MiscUtils.sleep"
            MiscUtils.sleep(3000);

            //restore timeout
            Dut.TimeOut_ms = prevTimeOutMs;

            //write clear text to the logfile
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   DUT Preset");
            //check inst errors
            CheckInstErrors();
        }
        /// <summary>
        /// Utility to check for instrument errors.  Writes formated instrument errors
        /// to the log file
        /// </summary>
        /// <returns>True if errors are found</returns>
        private bool CheckInstErrors()
        {
            string errTxt = "";
            string message = "";
            string noError = "+0,No error";
            bool instErrorFound = false;
            Int32 errorCount = 0;
            Int32 maxErrors = 30;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n   Checking Instrument Errors.");

            Dut.WriteDevice("SYST:ERR:COUN?");
            errTxt = Dut.ReadDevice();
            if (Convert.ToInt32(errTxt, System.Globalization.CultureInfo.InvariantCulture) > 0)
                instErrorFound = true;

            // Enter error handling loop in while condition
            errTxt = MxgCalUtils.getInstError(Dut);
            while (instErrorFound && errTxt != noError && errorCount < maxErrors)
            {
                errorCount = errorCount + 1;
                message = string.Format("   {0}{1,2:d}{2}{3}", "Error ", errorCount, ": ", errTxt);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);
                errTxt = MxgCalUtils.getInstError(Dut);
            }
   
            //write clear text to the logfile
            if (!instErrorFound)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "   No Instrument Errors Found.");
            }

            return (instErrorFound);
        }

        protected enum PresetType {Hard,Soft};
    }

}
