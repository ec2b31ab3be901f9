using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.Padb;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// This module measures the MUAT tank DAC for the 100 MHz Reference VCO and the power level for the 100 MHz
    /// Reference VCO.
    /// </summary>
    [CalTestAlgorithm(101, "Reference VCO Tank DAC Calibration", OperationTypeEnum.Cal, OperationRecoverTypeEnum.Preset)]
    [DesignerCategory("Code")]
    public class CalRefVcoTankDac : MxgAdjustmentBase
    {
        # region Private Attributes

        // Instantiate an array reference that is read from the Mxg DUT.
        private List<double> mCalArrayRefMisc = new List<double>();

        /// <summary>
        /// Holds INT_ENABLE as read in UserSetup before masking. UserCleanup writes it back
        /// unchanged, so cleanup depends on setup having run.
        /// </summary>
        private int mIntEnable;

        #endregion

        //----------------------------------------------------------------
        public CalRefVcoTankDac(IContainer container)
            : base(container)
        {
        }

        //----------------------------------------------------------------
        public CalRefVcoTankDac()
        {
        }

        //----------------------------------------------------------------
        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();

            // Read the MISC array.
            mCalArrayRefMisc = GetCalArrayForReadWrite("RF: REF MISC");

            // The DUT is tuned to 1000 MHz before the baseband and interrupt changes.
            mDut.Frequency_MHz = 1000;

            if (mDut.IsDigital)
            {
                double GPL_CLOCK_FREQ_100e6 = 2.0e6;
                uint baseCode = 2;
                uint modCodeFIR = (((uint)((GPL_CLOCK_FREQ_100e6) + (0.5)) * baseCode ^ 0xB9EF63FF) * 0x4E9) ^ 0xDEADB38F;
                string CW = ":RAD:ARB:GPL:TTAB " + modCodeFIR.ToString() + "," + GPL_CLOCK_FREQ_100e6.ToString() + "," + baseCode.ToString() + ",0, 1, 0, 0";
                Dut.WriteDevice(CW);

                mDut.WriteDevice("RAD:ARB:STATE OFF");
                mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

                // The baseband is halted only on digital DUTs, and UserCleanup restarts it under
                // the same IsDigital check.
                mDut.WriteDevice("DIAG:BBG:HALT");
            }

            mIntEnable = (Int32)Dut.ReadLatch("RF: INT_ENABLE");
            // Clears every INT_ENABLE bit outside the 0x1FFF907 mask for the duration of the cal.
            mDut.WriteLatch("RF: INT_ENABLE", mIntEnable & 0x1FFF907);
        }

        //----------------------------------------------------------------
        protected override void UserCleanup()
        {
            if (mDut.IsDigital)
            {
                mDut.WriteDevice("DIAG:BBG:RESTART");
            }

            // The synthesizer is restarted while the interrupt enables are still masked;
            // INT_ENABLE is restored only afterwards.
            restartSynthesizer();

            mDut.WriteLatch("RF: INT_ENABLE", mIntEnable);

            base.UserCleanup();
            Dut.RefreshCals();
            Dut.FlushCal();
            Dut.Reset();

            CalibrationEnd();
        }

        //----------------------------------------------------------------
        public override PrimaryOutcome UserRun(params object[] vars)
        {
            // Stays Unreached until the final status is set at the end.
            Status = PrimaryOutcome.Unreached;

            // Setup common constants
            string MISC_RESULT_STRING = "RF: REF MISC";
            string PropertyName = "RF: REF_MUAT_TANK_DAC";
            string MEAS_PROPERTY_NAME = "RF: 100MHZ_DET";
            string result;
            bool valid = true;
            bool passFailStatus = true;

            // Index 0 of REF MISC holds the tank DAC; CalRefIntStd uses index 1 of the same array.
            int inc = 0;
            // The number of bits to handle.
            int numberOfBits = 35;
            int debugMode = 1000;

            double initValue, lowerLimit, upperLimit, incrementValue, tolerance, lowerLimitResult;
            initValue = 0;
            double OscillationThreshold = 0.04;
            double lowerSettingLimit = 500;
            // The pass window of 500 to 2400 is narrower than the DAC range of 0 to 4095, and the
            // failure codes -1, -2 and -3 all fall below it.
            double upperSettingLimit = 2400;

            // Setup Setting
            DacSetting SetupDacTankMuat = new DacSetting(mDut, PropertyName, initValue, lowerLimit = 0, upperLimit = 4095, incrementValue = 1);
            // The iteration starts from the value currently in the DUT, not from the 0 passed
            // above.
            initValue = SetupDacTankMuat.ReadSetting();

            // Setup the absolute bus measurement function.
            AbusMeas MeasDet100MHz = new AbusMeas(mDut, MEAS_PROPERTY_NAME, 500, debugMode, 20, 1024);

            // Setup iteration function.
            result = "FindMinMax Iteration - " + PropertyName;
            // Also sets lowerLimitResult = 0 and tolerance = 0.01 as it passes them.
            FindMinMaxIteration FindIterationMuatDac100MHzDet = new FindMinMaxIteration(result, SetupDacTankMuat, MeasDet100MHz, initValue, lowerLimitResult = 0, tolerance = 0.01, valid, numberOfBits);

            // Four steps, matched on every path by the four IncrementProgress calls below.
            SetProgressBarTotalSteps(4);

            IncrementProgress();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\n{0,7} {1,15} {2,15}  ",
                 "Meas", "MUAT Tank DAC", "100MHz Det"));

            // Check if Abort was requested.  If so, stop here.
            if (!AbortRequested)
            {
                // The DAC goes to 0 before the bound search.
                SetupDacTankMuat.ApplySetting(0);

                passFailStatus = findOscillationBounds(FindIterationMuatDac100MHzDet, OscillationThreshold) && passFailStatus;
            }

            IncrementProgress();

            // Check if Abort was requested.  If so, stop here.
            if (passFailStatus && !AbortRequested)
            {
                passFailStatus = performFineAdjustment(FindIterationMuatDac100MHzDet, OscillationThreshold) && passFailStatus;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");
            IncrementProgress();

            // Checked on every path. A failed search leaves SettingValue at -1, -2 or -3, which
            // also fails this range check.
            if ((FindIterationMuatDac100MHzDet.SettingValue < lowerSettingLimit) || (FindIterationMuatDac100MHzDet.SettingValue > upperSettingLimit))
                passFailStatus = false;

            // Reported even on failure or abort, so a negative code can appear as the result.
            UpdateIndexedResult(MISC_RESULT_STRING, inc, FindIterationMuatDac100MHzDet.SettingValue, "", upperSettingLimit, lowerSettingLimit);

            if (passFailStatus && !AbortRequested)
            {
                // Save the value in the MISC cal array after all iterations
                mCalArrayRefMisc[inc] = FindIterationMuatDac100MHzDet.SettingValue;

                // Committed only with a pass and no abort; otherwise the array is not written to
                // the DUT.
                CommitModifiedArrayToDut(passFailStatus, MISC_RESULT_STRING);
            }

            IncrementProgress();

            // Check if Abort was requested and set the Aborted status.
            if (AbortRequested) Status = PrimaryOutcome.Aborted;
            else if(!passFailStatus)
                    Status = PrimaryOutcome.Fail;
                 else Status = PrimaryOutcome.Pass;

            return Status;
        }


        /// <summary>
        /// Method that finds the possible upper/lower bounds for the output signal of the
        /// 100 MHz reference VCO.
        /// </summary>
        /// <param name="findMinMaxIterationObj">The found MinMaxInteraion object, defaulted to be true.</param>
        /// <param name="vcoOscThreshold">The oscillation threshold value.</param>
        /// <returns>A boolean: true - if able to find the VCO Oscillation upper/lower bound;
        ///                     false - if unable to find the bound.</returns>
        private bool findOscillationBounds(FindMinMaxIteration findMinMaxIterationObj, double vcoOscThreshold)
        {
            string FUNC_NAME = "CalRefVcoTankDac.findOscillationBounds";
            string temp;
            bool valid = true;
            // Bounds found with this step are only as fine as 100 codes; the peak search is left
            // to performFineAdjustment.
            double searchIncrement = 100; // The size of the search step.

            // Check if Abort was requested.  If so, stop here and return false.
            if (AbortRequested) return false;

            // Find the lower bound at which the VCO turns on.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullDebug, "\nFinding lower bound.");
            // Starting at 0 with a +100 step, the first code measured is 100.
            findMinMaxIterationObj.SettingValue = 0;
            temp = String.Format("{0,-12}{1,-12}", "Setting", "Measurement");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullDebug, temp);
            while (true)
            {
                findMinMaxIterationObj.ApplySetting(findMinMaxIterationObj.SettingValue + searchIncrement);
                MiscUtils.sleep(100); // Give it 0.1 second to settle
                // A reading at or above the threshold triggers a 3 s wait and a second reading.
                // The exit test below uses that second reading, so if it drops back below the
                // threshold the search goes on.
                if (findMinMaxIterationObj.MakeMeas() >= vcoOscThreshold)
                {
                    MiscUtils.sleep(3000); // Give it 3 sec to settle
                    findMinMaxIterationObj.MakeMeas(); // make the measurment anyway
                }

                temp = String.Format("{0,8:g4}  {1,10:g4}",
                    findMinMaxIterationObj.SettingValue,
                    findMinMaxIterationObj.MeasValue);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullDebug, temp);

                // Check if Abort was requested.  If so, stop here.
                if (AbortRequested) break;

                // Stops at the first oscillating code or once the upper limit is reached.
                if ((findMinMaxIterationObj.MeasValue >= vcoOscThreshold) ||
                         (findMinMaxIterationObj.SettingValue >= findMinMaxIterationObj.SettingUpperLimit))
                    break;

            }

            // Check if Abort was requested.  If so, stop here and return false.
            if (AbortRequested) return false;

            // Check if we did oscillate or get to the upper limit.
            if (findMinMaxIterationObj.SettingValue <= findMinMaxIterationObj.SettingUpperLimit)
            {
                // Ending at or inside the limit makes this code the lower limit for the downward
                // search. Overshooting takes the error branch; with a limit of 4095, for example,
                // 4000 is followed by 4100.
                findMinMaxIterationObj.SettingLowerLimit = findMinMaxIterationObj.SettingValue;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("{0,7} {1,15} {2,15:f6}",
                       "Lower", findMinMaxIterationObj.SettingValue, findMinMaxIterationObj.MeasValue));
            }
            else
            {
                valid = false;
                temp = String.Format("{0}\n{1}",
                        "Cannot find the 100 MHz Reference VCO oscillation.",
                        "Check the output signal of the 100 MHz Reference VCO.");
                LoggingUtils.logErrorMessage(FUNC_NAME, temp);
                // -1 tells UserRun the lower-bound search failed.
                findMinMaxIterationObj.SettingValue = -1;
                return valid;
            }

            // Begin search for the upper bound at which the VCO oscillates.
            // Check if Abort was requested.  If so, stop here and return false.
            if (AbortRequested) return false;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullDebug, "\nFinding upper bound.");
            // Starts at 4095 and steps down by 100, so the first code measured is 3995.
            findMinMaxIterationObj.SettingValue = 4095;
            temp = String.Format("{0,-12}{1,-12}", "Setting", "Measurement");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullDebug, temp);
            while (true)
            {
                findMinMaxIterationObj.ApplySetting(findMinMaxIterationObj.SettingValue - searchIncrement);
                MiscUtils.sleep(100); // Give it 0.1 second to settle
                if (findMinMaxIterationObj.MakeMeas() >= vcoOscThreshold)
                {
                    MiscUtils.sleep(3000); // Give it 3 sec to settle
                    findMinMaxIterationObj.MakeMeas(); // make the measurment anyway
                }

                temp = String.Format("{0,8:g4}  {1,10:g4}",
                    findMinMaxIterationObj.SettingValue,
                    findMinMaxIterationObj.MeasValue);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullDebug, temp);

                // Check if Abort was requested.  If so, stop here and return false.
                if (AbortRequested) return false;
                // Stops at the first oscillating code from the top or on reaching the lower bound
                // found above.
                if ((findMinMaxIterationObj.MeasValue >= vcoOscThreshold) ||
                    (findMinMaxIterationObj.SettingValue <= findMinMaxIterationObj.SettingLowerLimit))
                    break;
            }

            // Check if Abort was requested.  If so, stop here and return false.
            if (AbortRequested) return false;

            // Check if we did oscillate or get to the lower limit.
            if (findMinMaxIterationObj.SettingValue >= findMinMaxIterationObj.SettingLowerLimit)
            {
                findMinMaxIterationObj.SettingUpperLimit = findMinMaxIterationObj.SettingValue;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("{0,7} {1,15} {2,15:f6}",
                         "Upper", findMinMaxIterationObj.SettingValue, findMinMaxIterationObj.MeasValue));
            }
            else
            {
                valid = false;
                temp = String.Format("{0}\n{1}",
                        "Cannot find the 100 MHz Reference VCO oscillation.",
                        "Check the output signal of the 100 MHz Reference VCO.");
                LoggingUtils.logErrorMessage(FUNC_NAME, temp);
                // -2 tells UserRun the upper-bound search failed.
                findMinMaxIterationObj.SettingValue = -2;
                return valid;
            }

            // Check if Abort was requested.  If so, stop here and return false.
            if (AbortRequested) return false;

            // Go to the  center now
            findMinMaxIterationObj.SettingValue = (int)((findMinMaxIterationObj.SettingUpperLimit + findMinMaxIterationObj.SettingLowerLimit) / 2.0);
            // Midpoint, truncated to a whole code; for example, 600 and 1895 give 1247.
            findMinMaxIterationObj.ApplySetting(findMinMaxIterationObj.SettingValue);
            // Refreshes MeasValue to match the centre setting before the fine search.
            findMinMaxIterationObj.MakeMeas();

            return valid;
        }

        /// <summary>
        /// Perform fine adjustment in order to optimize the Tank DAC MUAT value and power level of 
        /// the 100 MHz reference VCO signal.
        /// </summary>
        /// <param name="findMinMaxIterationObj">The MinMaxInteraion object, defaulted to be true.</param>
        /// <param name="vcoOscThreshold">The oscillation threshold value.</param>
        /// <returns>A boolean: true - if was able to optimize the Tank DAC MUAT value and power level of 
        ///                     the 100 MHz reference VCO signal;
        ///                     false - if unable to optimize.</returns>
        private bool performFineAdjustment(FindMinMaxIteration findMinMaxIterationObj, double vcoOscThreshold)
        {
            string FUNC_NAME = "CalRefVcoTankDac.performFineAdjustment";
            string temp;

            bool valid = false;
            int iterPeak, iterValley;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullDebug, "\n");
            // findMinMax works within the lower and upper limits narrowed by
            // findOscillationBounds.
            valid = IterationRoutines.findMinMax(findMinMaxIterationObj, out iterValley, out iterPeak);

            // Rounds to a whole DAC code. Math.Round sends halves to even, so 1246.5 gives 1246.
            findMinMaxIterationObj.SettingValue = Math.Round(findMinMaxIterationObj.SettingValue);

            // Fails if the peak found is below the oscillation threshold (0.04), even when
            // findMinMax reports success.
            if (valid && (findMinMaxIterationObj.MeasValue >= vcoOscThreshold))
            {
                valid = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("{0,7} {1,15} {2,15:f6}",
                       "Peak", findMinMaxIterationObj.SettingValue, findMinMaxIterationObj.MeasValue));
            }
            else
            {
                temp = String.Format("{0}\n{1}",
                                        "Cannot peak the 100 MHz Reference VCO signal.  ",
                                        "Check the stability of the 100 MHz Reference VCO signal.");
                LoggingUtils.logErrorMessage(FUNC_NAME, temp);
                // -3 tells UserRun the peak search failed.
                findMinMaxIterationObj.SettingValue = -3;
            }

            return valid;
        }

        /// <summary>
        /// Method that restarts the synthesizer on the currently used DUT.
        /// </summary>
        private void restartSynthesizer()
        {
            mDut.WriteLatch("RF: DCM_RESET", 0);
            // The bypass is pulsed high for 50 ms and then released.
            mDut.WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 1);
            MiscUtils.sleep(50);
            mDut.WriteLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 0);

            // Up to 10 tries 250 ms apart, about 2.5 s in all. If bit 0x08 of INT_CONDITION never
            // sets, the method returns without reporting it.
            for (int i = 0; i < 10; i++)
            {
                // Check if the part locked. Exit if it did.
                if (((Int32)mDut.ReadLatch("RF: INT_CONDITION") & 0x08) != 0) return;

                // The dither reset is held low while the fractional-N frequency is rewritten, then
                // released.
                mDut.WriteLatch("RF: SYNTH_PRESTO_DITH_RST_L", 0);
                mDut.WriteDevice("diag:fracn:freq 1e9");
                mDut.WriteLatch("RF: SYNTH_PRESTO_DITH_RST_L", 1);

                MiscUtils.sleep(250);
            }
        }
    }
}
