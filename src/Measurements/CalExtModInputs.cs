/*
 * Calibrates the offset and gain of two external modulation inputs, each at three path settings
 * logged as 50 ohms, 600 ohms and 1 Mohms. UserSetup caches four cal arrays for read/write. It
 * also reads the RF board serial number to decide whether the MOD_PATH_LATCH words must be
 * bit-inverted. UserRun first writes neutral values into the arrays, then runs CalOffsets for
 * inputs 1 and 2, then CalGains for inputs 1 and 2, writing each array back after its stage. The
 * order matters because CalGains loads the offsets that CalOffsets just stored in the shared lists
 * into the CAL_OFFSET latch. UserCleanup refreshes, flushes and resets the instrument whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;

using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Registered as calibrator operation 133; on recovery the whole operation restarts from the
    /// beginning.
    /// </summary>
    [CalTestAlgorithm(133, "External Mod Inputs", OperationTypeEnum.Calibrator, OperationRecoverTypeEnum.Restart_From_Beginning_Of_Operation)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class CalExtModInputs : MxgAdjustmentBase
    {
        /// <summary>
        /// Offsets for input 1, indexed by path setting z (0, 1, 2); CalOffsets fills these entries
        /// and CalGains reads them back.
        /// </summary>
        List<double> mExtOffset1;
        List<double> mExtOffset2;
        /// <summary>
        /// Gain latch values for input 1 at each path setting; UserRun resets them to 16384 and
        /// CalGains overwrites them.
        /// </summary>
        List<double> mExtGain1;
        List<double> mExtGain2;
        /// <summary>
        /// True only when the parsed board serial number is below 1131; while false, both cal
        /// methods invert every path latch word before writing it.
        /// </summary>
        bool mIsMoabProto = false;

        public CalExtModInputs(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalExtModInputs()
            : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            this.CalibrationBegin();

            //Cache the array to modify so it starts in a known state if it passes
            mExtOffset1 = base.GetCalArrayForReadWrite("RF: EXT1 OFFSET");
            mExtOffset2 = base.GetCalArrayForReadWrite("RF: EXT2 OFFSET");
            mExtGain1 = base.GetCalArrayForReadWrite("RF: EXT1 GAIN");
            mExtGain2 = base.GetCalArrayForReadWrite("RF: EXT2 GAIN");

            // We need to determine if this is moab proto 
            // This is needed to know the polarity of the MOD_PATH latches
            try
            {
                // Parses the four characters starting at index 2 of the RF serial number, so
                // digits 1130 there give 1130 < 1131 and mark a prototype. Any exception, such as
                // a short or non-numeric string, is swallowed and leaves the flag false.
                int sn = Convert.ToInt32(MxgUtilities.getBoardSerialNumber(Dut, "RF").Substring(2, 4));
                mIsMoabProto = (sn < 1131);
            }
            catch { }
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

            //Attempt to set the arrays to a known state

            Dut.RefreshCals();

            // Cleanup runs the same refresh, flush and reset sequence on pass, fail or abort, so
            // whatever UserRun last wrote to the arrays is the state being flushed.
            Dut.FlushCal();

            this.Dut.Reset();

            this.CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            base.Status = PrimaryOutcome.Idle;
            bool result = true;

            base.SetProgressBarTotalSteps(13);
            Dut.Reset();

            // Initialize offsets to zero and gains to 16384
            for (int i = 0; i < 3; ++i)
            {
                // Only indices 0 to 2 are reset, one for each path setting z used by CalOffsets
                // and CalGains; any later entries keep their cached values.
                mExtOffset1[i] = 0;
                mExtOffset2[i] = 0;
                mExtGain1[i] = 16384;
                mExtGain2[i] = 16384;
            }
            // The neutral values are written and refreshed before any measurement, so the raw
            // readings start from these known array contents rather than from earlier ones.
            Dut.WriteCalArray("RF: EXT1 OFFSET", mExtOffset1);
            Dut.WriteCalArray("RF: EXT2 OFFSET", mExtOffset2);
            Dut.WriteCalArray("RF: EXT1 GAIN", mExtGain1);
            Dut.WriteCalArray("RF: EXT2 GAIN", mExtGain2);
            Dut.RefreshCals();
            base.IncrementProgress();

            // Offset cal for Ext1
            if (!this.AbortRequested)
            {
                // The call comes before "&& result", so each stage still runs after an earlier one
                // has failed; only an abort skips a stage.
                result = this.CalOffsets(1) && result;
                // The array is written back whether or not the offsets passed, and the refresh
                // waits until both inputs are written.
                Dut.WriteCalArray("RF: EXT1 OFFSET", mExtOffset1);
            }

            // Offset cal for Ext2
            if (!this.AbortRequested)
            {
                result = this.CalOffsets(2) && result;
                Dut.WriteCalArray("RF: EXT2 OFFSET", mExtOffset2);
                Dut.RefreshCals();
            }

            // Gain cal for Ext1
            if (!this.AbortRequested)
            {
                // CalGains loads the offsets stored above into the hardware, so it must follow
                // both offset stages.
                result = this.CalGains(1) && result;
                Dut.WriteCalArray("RF: EXT1 GAIN", mExtGain1);
            }

            // Gain cal for Ext2
            if (!this.AbortRequested)
            {
                result = this.CalGains(2) && result;
                Dut.WriteCalArray("RF: EXT2 GAIN", mExtGain2);
                Dut.RefreshCals();
            }
            base.IncrementProgress();

            // Respond to test outcome
            if (this.AbortRequested)
            {
                // Abort is checked first, so it outranks a failure; a stage skipped by abort
                // leaves result unchanged.
                this.Status = PrimaryOutcome.Aborted_User;
            }
            else if (!result)
            {
                this.Status = PrimaryOutcome.Failed;
            }
            else
            {
                this.Status = PrimaryOutcome.Passed;
            }

            return this.Status;
        }

        /// <summary>
        /// Returns false if any of the three rounded offsets falls outside ±983; every path is
        /// still measured, and each one advances the progress bar once. For each path it routes the
        /// input, discards one CAL_DATA read, averages ten signed reads and stores the negated,
        /// scaled and rounded average in the input's offset list.
        /// </summary>
        private bool CalOffsets(int inputNumber)
        {
            double maxSignedValue = 983;
            double minSignedValue = -983;
            bool result = true;

            // Only inputNumber 2 selects the second list; any other value uses input 1's list,
            // while the latch names are still built from the number.
            List<double> extOffset = mExtOffset1;
            if (inputNumber == 2)
            {
                extOffset = mExtOffset2;
            }

            Dut.WriteLatch("RF: EXT" + inputNumber + "_CAL_SCALE", 32767);
            Dut.WriteLatch("RF: EXT" + inputNumber + "_CAL_OFFSET", 0);

            // Write sync ext mod path off
            int syncModPath = (int)Dut.ReadLatch("RF: SYNTH_PRESTO_00");
            // Masking with 0xFFE7 clears bits 3 and 4 (0x18) and keeps the rest; for example,
            // 0x00FF becomes 0x00E7.
            Dut.WriteLatch("RF: SYNTH_PRESTO_00", syncModPath & 0xFFE7);

            // Get the mask bits for adc_data
            int mask1024Meg = 0x3636;

            // Measure offsets at 50 ohms, 600 ohms, and 1 Mohms
            for (int z = 0; z < 3; ++z)
            {
                string mLogString = "Calibrating offset for Ext" + inputNumber;
                int pathBits;
                // For input 1 the mask keeps the high byte of 0x3636, and the path bits go in the
                // low byte; input 2 swaps these roles.
                int mask = 0xFF00;
                if (z == 0)
                {
                    // Path bits 30, 29 and 28 are 0x1E, 0x1D and 0x1C for z = 0, 1 and 2.
                    pathBits = 30;
                    mLogString += " 50 ohms:";
                }
                else if (z == 1)
                {
                    pathBits = 29;
                    mLogString += " 600 ohms:";
                }
                else
                {
                    pathBits = 28;
                    mLogString += " 1 Mohms:";
                }

                if (inputNumber == 2)
                {
                    // For input 2 the path bits move to the high byte and the mask becomes 0x00FF;
                    // for example, 30 becomes 0x1E00.
                    pathBits <<= 8;
                    mask >>= 8;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, mLogString);
                // Worked values at z = 0: input 1 gives 0x3600 | 0x1E = 0x361E, and input 2 gives
                // 0x0036 | 0x1E00 = 0x1E36.
                int pathLatchEquip = (mask1024Meg & mask) | pathBits;

                // Polarity of path latch is inverted for MOAB 2.0 
                if (!mIsMoabProto)
                {
                    // Inverting within 16 bits turns 0x361E into 0xC9E1.
                    pathLatchEquip = (~pathLatchEquip) & 0xFFFF;
                }

                Dut.WriteLatch("RF: MOD_PATH_LATCH", pathLatchEquip);
                // A 250 ms wait follows each path change before any CAL_DATA read.
                MiscUtils.sleep(250);

                // This first read is discarded; only the ten reads that follow are averaged.
                Dut.ReadLatch("RF: EXT" + inputNumber + "_CAL_DATA");
                double valSum = 0;
                for (int k = 0; k < 10; ++k)
                {
                    MiscUtils.sleep(1);
                    int measOff = (int)Dut.ReadLatch("RF: EXT" + inputNumber + "_CAL_DATA");
                    // The reading is treated as a 16-bit two's complement value: 65535 becomes -1,
                    // and 32768 becomes -32768.
                    if (measOff >= 32768) measOff -= 65536;

                    double intVal = measOff * 1.0;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_VERBOSE, "   " + k + ":  " + intVal);
                    valSum += intVal;
                }
                double measoff = valSum / 10;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, "Average raw data is " + measoff);

                // Minus sign here is because we want to subtract this offset from the I and Q offsets as measured by the IQ ADCs
                double tempOffset = -measoff * 32768.0 / 32767.0;
                // Example: an average of -12.3 gives 12.3 × 32768 / 32767 ≈ 12.3004, which rounds
                // to 12. Math.Round sends exact .5 values to the nearest even number.
                extOffset[z] = Math.Round(tempOffset);

                // The value is reported with its limits before the pass check; the limits ±983
                // themselves pass, because only values beyond them fail.
                UpdateIndexedResult("RF: EXT" + inputNumber + " OFFSET", z, extOffset[z], "", maxSignedValue, minSignedValue);

                if (extOffset[z] > maxSignedValue || extOffset[z] < minSignedValue)
                {
                    result = false;
                }

                base.IncrementProgress();
            }

            return result;
        }

        /// <summary>
        /// Returns false if any gain falls outside 31250 to 34500 or needs a scale of more than
        /// 65535/32768. For each path it loads the previously found offset, averages ten signed
        /// CAL_DATA reads and sets the gain latch to 32768 × expected / measured.
        /// </summary>
        private bool CalGains(int inputNumber)
        {
            double sigGenAmp;
            // The RF board revision, as an integer, feeds the choice of reference amplitude below.
            int rfhw = Convert.ToInt32(this.Dut.ModuleOfRev(MxgBoardNameEnum.RF));

            // The condition reduces to "uWave, or revision 1 or higher"; only a non-uWave unit
            // with revision 0 measures the reference.
            if ( (!Dut.IsuWave && rfhw >= 1) ||
                 (Dut.IsuWave))
            {
                // Change the value the signal generator should be producing in uWave and cleanup
                sigGenAmp = 0.993;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, "This is cleanup or uW MOAB.  Assume +1VP cal signal is " + sigGenAmp);
            }
            else
            {
                // The reference reading from the analog bus is divided by the stored ADC gain
                // (index 0) to give the amplitude used in place of the fixed 0.993.
                double adcGain = Dut.ReadCal("RF: ADC GAIN", 0);

                // Measure the position +1 V cal signal (From a different DAC than the one to which we are calibrating).  This will be our reference measurement.
                sigGenAmp = Dut.ReadAbus("RF: EXT_POS_1VP", 1024, 20, 10) / adcGain;

                // This is known to occur on MOAB version 0 and 1.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, "This is original MOAB.  The +1VP cal signal is actually being measured as " + sigGenAmp);
            }

            // Gain pass window; the ideal value of 32768 (a scale of 1.0) lies inside it.
            double maxSignedValue = 34500;
            double minSignedValue = 31250;
            bool result = true;

            List<double> extOffset = mExtOffset1;
            List<double> extGain = mExtGain1;
            if (inputNumber == 2)
            {
                extOffset = mExtOffset2;
                extGain = mExtGain2;
            }

            Dut.WriteLatch("RF: EXT" + inputNumber + "_CAL_SCALE", 32768);
            Dut.WriteLatch("RF: EXT" + inputNumber + "_CAL_OFFSET", 0);

            // Write sync ext mod path off
            int syncModPath = (int)Dut.ReadLatch("RF: SYNTH_PRESTO_00");
            Dut.WriteLatch("RF: SYNTH_PRESTO_00", syncModPath & 0xFFE7);

            // Get the mask bits for adc_data
            int mask1024Meg = 0x3636;

            // Measure gains at 50 ohms, 600 ohms, and 1 Mohms
            for (int z = 0; z < 3; ++z)
            {
                string mLogString = "Calibrating gain for Ext" + inputNumber;
                int pathBits;
                int mask = 0xFF00;
                if (z == 0)
                {
                    // Path bits 46, 45 and 44 (0x2E, 0x2D, 0x2C); input 1 at z = 0 gives 0x362E,
                    // which inverts to 0xC9D1.
                    pathBits = 46;
                    mLogString += " 50 ohms:";
                }
                else if (z == 1)
                {
                    pathBits = 45;
                    mLogString += " 600 ohms:";
                }
                else
                {
                    pathBits = 44;
                    mLogString += " 1 Mohms:";
                }

                if (inputNumber == 2)
                {
                    pathBits <<= 8;
                    mask >>= 8;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, mLogString);
                int pathLatchEquip = (mask1024Meg & mask) | pathBits;

                // Polarity of path latch is inverted for MOAB 2.0 
                if (!mIsMoabProto) pathLatchEquip = (~pathLatchEquip) & 0xFFFF;

                Dut.WriteLatch("RF: MOD_PATH_LATCH", pathLatchEquip);

                // Write offset to 2's complement
                int twosCompOffset = (int)extOffset[z];
                // A negative offset is converted to a 16-bit two's complement value, so -12 is
                // written as 65524.
                if (twosCompOffset < 0)
                {
                    twosCompOffset = twosCompOffset + 65536;
                }
                Dut.WriteLatch("RF: EXT" + inputNumber + "_CAL_OFFSET", twosCompOffset);

                MiscUtils.sleep(250);
                Dut.ReadLatch("RF: EXT" + inputNumber + "_CAL_DATA");
                double valSum = 0;
                for (int k = 0; k < 10; ++k)
                {
                    MiscUtils.sleep(1);
                    int measOff = (int)Dut.ReadLatch("RF: EXT" + inputNumber + "_CAL_DATA");
                    if (measOff >= 32768) measOff -= 65536;

                    double intVal = measOff * 1.0;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_VERBOSE, "   " + k + ":  " + intVal);
                    valSum += intVal;
                }
                double measGain = valSum / 10;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, "Average raw ADC data is " + measGain);

                // Set the gain
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_LESS_VERBOSE, "Ideal raw data should be " + (16384.0 * sigGenAmp * 90.90909 * 0.01)); // Logging
                // Example: with sigGenAmp = 0.993 the expected reading is 16384 × 0.993 ×
                // 0.9090909 ≈ 14790.3. A measured average of the same value gives 1.0, and so a
                // gain latch of 32768.
                double preConverge = 16384.0 * sigGenAmp * 90.90909 * 0.01 / measGain;
                // 1.999969482421875 is exactly 65535/32768, the largest scale that fits the 16-bit
                // latch.
                if (preConverge > 1.999969482421875) // Approximately 65535/2^15
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CALLOG_LEVEL_NORMAL, "The +1V cal signal appears to be too low.  This cal has been marked as a FAIL .");
                    result = false;
                }

                // The scale is converted to a fixed-point value with 15 fractional bits and
                // clamped at 65535; for example, 1.05 becomes 34406.
                int gainLatch = (int)Math.Round(preConverge * (1 << 15));
                if (gainLatch >= (1 << 16))
                {
                    gainLatch = (1 << 16) - 1;
                }
                extGain[z] = gainLatch;

                UpdateIndexedResult("RF: EXT" + inputNumber + " GAIN", z, extGain[z], "", maxSignedValue, minSignedValue);

                // A gain clamped at 65535, or one from a negative average, also fails here.
                if (extGain[z] > maxSignedValue || extGain[z] < minSignedValue)
                {
                    result = false;
                }

                base.IncrementProgress();
            }

            return result;
        }
    }
}
