/*
 * Calibrates the offsets of three ABUS ADC channels on the device, then checks each channel
 * against a known reference voltage. UserSetup resets the device, turns modulation and RF output
 * off, reads the offset and gain cal arrays and builds the ground-point measurements. UserRun
 * writes zeroed offsets and unity gains, measures each ground point and stores the negated reading
 * as that channel's offset, failing if any exceeds 0.07 V. The offsets are written back and the
 * reference points re-measured only if everything passed and no abort was requested. The gain
 * array stays at 1.0 throughout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(100,"RF ABUS Calibration", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    public class CalAbusRf : MxgAdjustmentBase
    {
        #region private variables
        // LOCAL variables only used between Algorithm and the methods
        private List<double> mCalArrayGain;
        /// <summary>
        /// Indices 0, 1 and 2 are written as the RF, Synth and Ref ground offsets, so this list
        /// needs at least three entries. The gain list's Count drives the re-check loop, so it must
        /// have no more than the three entries of the arrays it indexes.
        /// </summary>
        private List<double> mCalArrayOffset;

        /// <summary>
        /// Each AbusMeas ties the device to one named ABUS point. The ground points give the
        /// offsets, and the reference points are built here under the same names that UserRun uses.
        /// </summary>
        private Agilent.CalTest.Common.CommonTypes.AbusMeas mRfGndAbus;
        private Agilent.CalTest.Common.CommonTypes.AbusMeas mRfRefAbus;
        private Agilent.CalTest.Common.CommonTypes.AbusMeas mSynthGndAbus;
        private Agilent.CalTest.Common.CommonTypes.AbusMeas mSynthRefAbus;
        private Agilent.CalTest.Common.CommonTypes.AbusMeas mRefGndAbus;
        private Agilent.CalTest.Common.CommonTypes.AbusMeas mRefRefAbus;
        #endregion

        public CalAbusRf(System.ComponentModel.IContainer container) : base(container)
        {
        }

        public CalAbusRf() : base()
        {
        }

        protected override void UserSetup()
        {
            bool isDigitalDut = false;

            // Perform base class algorithm setup first
            base.UserSetup();

            // Required at the beginning for the ADJUST PROCESS
            CalibrationBegin();

            // Reset first, so the cal starts from a known instrument state.
            mDut.Reset();

            isDigitalDut = mDut.IsDigital;
            if( isDigitalDut)
            {
                // Digital modulation is turned off only on digital units.
                mDut.DigModState = false;
            }
            
            mDut.WriteDevice("OUTput:MODulation:STATe OFF");

            //ooooooooooooooooooooooooooooooooooooooo
            // TURN RF OFF
            //ooooooooooooooooooooooooooooooooooooooo
            mDut.RFState = false;


            // Get the Cal info Here
            mCalArrayGain = base.GetCalArrayForReadWrite("RF: ADC GAIN");
            // Both arrays are fetched for read-write because UserRun overwrites them in place and
            // writes them back.
            mCalArrayOffset = base.GetCalArrayForReadWrite("RF: ADC OFFSET");

            // Status starts as Passed and UserRun only ever lowers it to Failed. The gain check
            // runs only while it is still Passed.
            Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Passed;


            mRfGndAbus = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: ATTEN_ACOM");
            mRfRefAbus = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: POS_10VF");
            mSynthGndAbus = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: SYNTH_GND");
            mSynthRefAbus = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: NEG_5VA_OFFSET_PD_REG");
            mRefGndAbus = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: REF_GND", delay: 1500);
            mRefRefAbus = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "RF: POS_8V2_VREG", delay: 1500);

        }
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            double abusValue = 0;
            // Absolute limit on each offset correction.
            const double ERROR_TOL = 0.07;   // This is in VOLTS
            // Relative limit on |1 - measured/reference|, that is 7%.
            const double GAIN_ERROR_TOL = 0.07;   // Relative difference from REF ABUS

            List<string> offsetNames = new List<string>(new string[] { "RF ADC Abus Gnd", "Synth ADC Abus Gnd", "Ref ADC Abus Gnd" });
            List<string> gainNames = new List<string>(new string[] { "RF ADC Abus +10V Ref", "Synth ADC Abus -5.0V Ref", "Ref ADC Abus +8.2V Ref" });
            // Paired by index with gainNames and abusMeasCollection. For the +10 V point, readings
            // pass between about 9.325 and 10.729 V.
            double[] referenceValues = new double[] { 10.027165, -5.0031, 8.198572};

            AbusMeas[] abusMeasCollection = new AbusMeas[]
            {
                new AbusMeas(mDut, "RF: POS_10VF"),
                new AbusMeas(mDut, "RF: NEG_5VA_OFFSET_PD_REG"),
                new AbusMeas(mDut, "RF: POS_8V2_VREG", delay: 1500)
            };

            // One step is counted after the cals are cleared and one at the end.
            SetProgressBarTotalSteps(2);

            if (!AbortRequested)
            {
                // Zero all cals
                for (int i = 0; i < mCalArrayOffset.Count; i++)
                {
                    // Offsets are cleared so that the ground readings taken next are raw, with no
                    // earlier correction applied.
                    mCalArrayOffset[i] = 0.0;
                }

                mDut.WriteCalArray("RF: ADC OFFSET", mCalArrayOffset);
                // If an abort arrives after the offset write, the gain reset is skipped, but
                // RefreshCals and the progress step still run.
                if (!AbortRequested)
                {
                    for (int i = 0; i < mCalArrayGain.Count; i++)
                    {
                        mCalArrayGain[i] = 1.0;
                    }
                    
                    mDut.WriteCalArray("RF: ADC GAIN", mCalArrayGain);
                }
                // Reload the cals so the zeroed values take effect before measuring.
                mDut.RefreshCals();
                IncrementProgress();
            }

            //++++++++++++++++++++++++++++++++++++++++++
            //      MEASURE ABUS
            //++++++++++++++++++++++++++++++++++++++++++
            if (!AbortRequested)
            {

                // NEXT SET THE OFFSET CAL
                abusValue = mRfGndAbus.MakeMeas();
                // The correction is the negated ground reading, e.g. a reading of 0.012 V stores
                // -0.012.
                mCalArrayOffset[0] = -abusValue;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TraceVerbose, String.Format("{0} Meas = {1}", offsetNames[0], abusValue));


                abusValue = mSynthGndAbus.MakeMeas();
                mCalArrayOffset[1] = -abusValue;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TraceVerbose, String.Format("{0} Meas = {1}", offsetNames[1], abusValue));


                abusValue = mRefGndAbus.MakeMeas();
                mCalArrayOffset[2] = -abusValue;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TraceVerbose, String.Format("{0} Meas = {1}", offsetNames[2], abusValue));
     
                // Check that each offset correction is within tolerance
                for (int i = 0; i < mCalArrayOffset.Count;i++ )
                {
                    // The loop does not stop at the first failure, so every out-of-range offset is
                    // logged.
                    if (Math.Abs(mCalArrayOffset[i]) > ERROR_TOL)
                    {
                        Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Failed;
                        LoggingUtils.logErrorMessage("MOAB Abus Calibration", String.Format("The {0} offset correction {1} is > the of tolerance of +/- {2} mV. ***** FAIL", offsetNames[i],  mCalArrayOffset[i], ERROR_TOL));
                    }
                }
            }

            //++++++++++++++++++++++++++++++++++++++++++
            //      LOAD CALS, THEN MEASURE ABUS - GAIN CAL
            //++++++++++++++++++++++++++++++++++++++++++
            if (Status == Agilent.TMFramework.ComponentModel.PrimaryOutcome.Passed && !AbortRequested)
            {
                // Offsets reach the device only after every correction passed. A failed run leaves
                // the zeroed offsets written earlier.
                mDut.WriteCalArray("RF: ADC OFFSET", mCalArrayOffset);
                mDut.RefreshCals();

                // Then re-read and re-test the abus in comparison to REF
                for (int i = 0; i < mCalArrayGain.Count; i++)
                {
                    // Re-measured with the new offsets loaded.
                    abusValue = abusMeasCollection[i].MakeMeas();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TraceVerbose, String.Format("{0} Meas = {1}", gainNames[i], abusValue));
                    
                    // Example: reading 9.90 V against 10.027165 gives |1 - 0.9873| = 0.0127, which
                    // passes. A reading whose sign is opposite to the reference makes the ratio
                    // negative and always fails.
                    if (Math.Abs(1d - abusValue/ referenceValues[i]) > GAIN_ERROR_TOL)
                    {
                        Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Failed;
                        LoggingUtils.logErrorMessage("MOAB Abus Calibration", String.Format("The {0} measured voltage is > the of tolerance of {1} +/- {2:g}%. ***** FAIL", gainNames[i], referenceValues[i],GAIN_ERROR_TOL * 100));
                        // Do NOT break out of the loop here - so that the entire state of all ABUS can be acquired.
                    }
                }
            }

            // Reached on failure and abort as well, so the bar completes.
            IncrementProgress();
            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
            // Cals are reloaded and flushed before the device is reset.
            Dut.RefreshCals();
            Dut.FlushCal();
            mDut.Reset();
            // Pairs with the CalibrationBegin call in UserSetup.
            CalibrationEnd();
        }
    }
}
