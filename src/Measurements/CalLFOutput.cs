/*
 * Calibrates an LF output: defaults its gain, offset and maximum-amplitude calibration entries,
 * then measures the output at three offset latch codes to derive a new gain and offset. UserSetup
 * starts calibration and fetches the three lists, UserRun performs the defaulting step and then
 * the measurement step, and UserCleanup refreshes, flushes and resets the device before ending
 * calibration. Only index 0 of each list is read or written.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.TMFramework.ComponentModel;

//
//Do not remove
//
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	#region Actual Class Definitions

	/// <summary>
	/// Summary description for CalLFOutput.
	/// </summary>
	[DesignerCategory("Code")]
    [CalTestAlgorithm(132, "LF Output Calibration", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    public class CalLFOutput : MxgAdjustmentBase
    {
        /// <summary>
        /// Lists fetched in UserSetup; every use touches only element 0, so each list must hold at
        /// least one entry.
        /// </summary>
        private List<double> mLfOutGain;
        private List<double> mLfOutOffset;
        private List<double> mLfOutMaxAmplitude;

        public CalLFOutput(System.ComponentModel.IContainer container)
            : base(container)
        {
            ///
            /// Required for Windows.Forms Class Composition Designer support
            ///
        }

        public CalLFOutput()
            : base()
        {
        }

        //
        //Do not remove
        //
        protected override void UserAssemble()
        {
            base.UserAssemble();
        }

        //
        //Do not remove
        //
        protected override void UserSetup()
        {
            base.UserSetup();
            // Calibration is begun before the arrays are fetched for read-write.
            CalibrationBegin();

            mLfOutGain = this.GetCalArrayForReadWrite("RF: LFOUT GAIN");
            mLfOutOffset = this.GetCalArrayForReadWrite("RF: LFOUT OFFSET");
            mLfOutMaxAmplitude = this.GetCalArrayForReadWrite("RF: LFOUT MAX AMPL");
        }

        //
        //Do not remove
        //
        protected override void UserCleanup()
        {
            base.UserCleanup();
			// Refresh, flush and reset run after the base cleanup and before CalibrationEnd closes
			// the calibration.
			Dut.RefreshCals();
            Dut.FlushCal();
            Dut.Reset();          
            CalibrationEnd();
        }

        //
        //Do not remove
        //
        /// <summary>
        /// This method is called when the measurement is run.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Starts true and is only ever ANDed, so any failed step keeps it false.
            bool objectivesMet = true;

            SetProgressBarTotalSteps(2);

            // Abort is polled before each of the two steps, so an abort after defaulting skips the
            // measurement.
            if (!AbortRequested)
            {
                InitializeCalArrays();
				IncrementProgress();
            }

            if (!AbortRequested)
            {
                objectivesMet &= CalDCGainAndOffset();
                IncrementProgress();
            }

            //
            //Set status on exit based on attainment of objectives
            //
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "A user abort occurred during the calibration.");
                this.Status = PrimaryOutcome.Abort;
            }
            else if (!objectivesMet)
            {
                this.Status = PrimaryOutcome.Fail;
            }
            else
            {
                this.Status = PrimaryOutcome.Pass;
            }

            return this.Status;
        }

        private void InitializeCalArrays()
        {
			// Defaults are written to the device and refreshed before CalDCGainAndOffset runs, so
			// its readings are taken with these values in place.
			mLfOutGain[0] = 1.0;
			mLfOutOffset[0] = 0.0;
			mLfOutMaxAmplitude[0] = 5.0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "Defaulting LFOUT Cal arrays...");
            Dut.WriteCalArray("RF: LFOUT GAIN", mLfOutGain);
            Dut.WriteCalArray("RF: LFOUT OFFSET", mLfOutOffset);
            Dut.WriteCalArray("RF: LFOUT MAX AMPL", mLfOutMaxAmplitude);
			Dut.RefreshCals();
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "");
        }

		private bool CalDCGainAndOffset()
		{
            const double gainTermMin = 0.75;
            const double gainTermMax = 1.0;
            const double offsetTermMin = -0.1;
            const double offsetTermMax = 0.1;
            bool result = true;
			
			//set the LFOUT_CAL_SCALE to 1!
			Dut.WriteLatch("RF: LFOUT_CAL_SCALE", 0); //EXEC: SCALE 1
			Dut.WriteLatch("RF: LFOUT_CAL_OFFSET", 0x4000);  //maps to 0x0000 //EXEC: OFFS 1
			MiscUtils.sleep(250);
			//read the LFOUT_CAL_OFFSET value at code 0x4000 
			double offsetFor0x4000 = Dut.ReadAbus("RF: LFOUT", 0x100, 20, 0) / 2;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "\"RF: LFOUT_CAL_OFFSET\" at 0x4000:  " + offsetFor0x4000);
			//write OFFS to C000
			Dut.WriteLatch("RF: LFOUT_CAL_OFFSET", 0xC000); //EXEC: OFFS 2
			//wait for settling
			MiscUtils.sleep(250);
			//read the value at c000 - If the LFOUT_CAL_SCALE is set properly, measured value should be the max value
			double offsetFor0xC000 = Dut.ReadAbus("RF: LFOUT", 0x100, 20, 0) / 2;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "\"RF: LFOUT_CAL_OFFSET\" at 0xC000:  " + offsetFor0xC000);
        	// Compute the new gain term
			double dGainTerm = GetCalArrayForRead("RF: LFOUT MAX AMPL")[0] / (offsetFor0x4000 - offsetFor0xC000);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "Calculated gain term is " + dGainTerm);
            // The result is recorded with the upper limit passed before the lower limit.
            UpdateIndexedResult("RF: LFOUT GAIN", 0, dGainTerm, "", gainTermMax, gainTermMin);
            if (dGainTerm > gainTermMax || dGainTerm < gainTermMin)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "The measured gain term falls outside the acceptable range.  Calibration has been marked as a FAIL .");
                result = false;
            }
			// The term is stored even when it is out of range; failure is reported only through
			// the return value.
			mLfOutGain[0] = dGainTerm;

			//write the OFFS to 0x0000
            Dut.WriteLatch("RF: LFOUT_CAL_OFFSET",0);  //EXEC: OFFS 3
			// This uses the same 250 ms pause as the earlier reads before sampling.
			MiscUtils.sleep(250);
            double offsetFor0x0000 = Dut.ReadAbus("RF: LFOUT", 0x100, 20, 0) / 2;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "\"RF: LFOUT_CAL_OFFSET\" at 0x0000:  " + offsetFor0x0000);
            // The offset is the negated reading at code 0. A reading of 0.04 gives -0.04, which
            // passes. A reading of 0.15 gives -0.15, which is below -0.1 and fails.
            double dOffsTerm = -offsetFor0x0000;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "Calculated offset term is " + dOffsTerm);
            UpdateIndexedResult("RF: LFOUT OFFSET", 0, dOffsTerm, "", offsetTermMax, offsetTermMin);
            if (dOffsTerm > offsetTermMax || dOffsTerm < offsetTermMin)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "The measured offset term falls outside the acceptable range.  Calibration has been marked as a FAIL.");
                result = false;
            }
			// As with the gain, the value is stored whether or not it passed.
			mLfOutOffset[0] = dOffsTerm;
            return result;
		}			
	}
	#endregion
}
