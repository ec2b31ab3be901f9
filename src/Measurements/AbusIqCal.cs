/*
 * Calibrates the baseband ADC gain and offset from two ABUS readings, one on the I/Q analog common
 * node and one on the +2.5 V reference. UserSetup resets the instrument, switches off modulation
 * and RF output, builds both AbusMeas objects and loads the ADC GAIN and ADC OFFSET cal arrays.
 * UserRun writes unity gain and zero offset to every channel, measures both nodes, derives one
 * gain and one offset, checks them against limits and, on pass, copies them into every channel of
 * the in-memory lists. UserCleanup resets the instrument and closes the calibration opened in
 * UserSetup.
 */
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using System.ComponentModel;
using System.Collections.Generic;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Algorithm for Abus calibration - Abus measurments both Vretragle Ref and Ground and stores values
    /// </summary>

    [DesignerCategory("Code")]
    [CalTestAlgorithm( 200,"I/Q ABUS Calibration", OperationTypeEnum.AlgorithmBasedCalibration, OperationRecoverTypeEnum.NoRecovery)]
    public class AbusIqCal : MxgAdjustmentBase
    {

        #region Class Scope data ---------------------------------------------------

        /// <summary>
        /// Both measurement objects are created in UserSetup and each is read once in UserRun, so
        /// UserSetup must run first.
        /// </summary>
        AbusMeas mAbus2V5RMeasObj;
        AbusMeas mAbusGndMeasObj;


        //a list of doubles to hold calculated offset (in DAC counts) values
        private List<double> mCalArrayIQGain = new List<double>(2);
        /// <summary>
        /// These initial lists are replaced in UserSetup by the lists from GetCalArrayForReadWrite;
        /// UserRun takes the gain list's count as the channel count, so the offset list needs at
        /// least as many entries.
        /// </summary>
        private List<double> mCalArrayIQOffset = new List<double>(2);
        
        //a list of doubles to hold measured values of ABUS voltages - index 0 is gnd and index 1 is Ref

        private List<double> mAbusCalArray = new List<double>(2);

        private string mRunName = "";


        /// <summary>
        /// The Constructor
        /// </summary>
        public AbusIqCal(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Default Constructor
        /// </summary>
        public AbusIqCal()
            : base()
        {
        }


        [Category("File Name"), Description("Unique file name specifier i.e. IQAbusCal"), Browsable(true)]
        public string RunName
        {
            get { return mRunName; }
            set { mRunName = value; }
        }

        #endregion  Class Scope data -----------------------------------------------


        #region Methods called by Base Class in this Algorithm -----------------
        /// <summary>
        /// Configure the hardware prior to the Run.  
        /// </summary>
        protected override void UserSetup()
        {

            //This is to be sure we call the base class (MxgAdjustmentBase)
            base.UserSetup();

            // Paired with CalibrationEnd in UserCleanup.
            CalibrationBegin();

            // The reset comes first so that digital modulation and RF output are off for the ABUS
            // readings whatever state the instrument was left in.
            mDut.Reset();
            mDut.DigModState = false;
            mDut.RFState = false;

            int measpoints = 100;
            int numAveragingPoints = 20;
            int measDelay = 1024;


            // Both nodes use identical point, averaging and delay settings, so the two readings
            // differ only in the node measured.
            mAbusGndMeasObj = new AbusMeas( mDut, "BB: ACOM_IQ", 0, measpoints, numAveragingPoints, measDelay);
            mAbus2V5RMeasObj = new AbusMeas(mDut, "BB: +2V5R", 0, measpoints, numAveragingPoints, measDelay);

            //reading all the gain and offset values in arrays
            mCalArrayIQGain = GetCalArrayForReadWrite("BB: ADC GAIN");
            mCalArrayIQOffset = GetCalArrayForReadWrite("BB: ADC OFFSET");

        }

        /// <summary>
        /// Contains the opertional logic for the algorithm.
        /// </summary>
        /// <param name="vars">Vairables passed into the Run method. Currently unused.</param>
        /// <returns>Returns the Status.</returns>
        public override PrimaryOutcome UserRun(Object[] vars)
        {
            double  tolGndAbus = 0.070;   //The ground abus measurment must be between -0.07 and +0.07 after correction
            double  tolGainAbus = 0.07;  //The gain correction ratio must be between 0.93 and 1.07
            double  midVoltRef = 2.5;      //The nominal +2.5 Ref abus voltage
            double  cnt2V5Value = -2.5;     //The nominal gnd abus voltage as measured in counts
            double LowLimit = 0;
            double UpperLimit = 0;
            double offsetCorrection = 0;
            double gainCorrection = 0;
            double UpperLimitGain = 0;
            double LowLimitGain = 0;
            double AbusGndMeas = 0;
            double Abus2V5Meas = 0;

            bool retGainPass = false;
            bool retOffsetPass = false;

            string MsgString = "";

            // Eight steps in all: seven increments in UserRun and one in UserCleanup.
            this.SetProgressBarTotalSteps(8);
            // Status starts as Fail and becomes Pass only when both limit checks succeed with no
            // abort.
            Status = PrimaryOutcome.Fail;

            base.IncrementProgress();

            int numChans = mCalArrayIQGain.Count;

            if (!AbortRequested)
            {

                // Every channel is set to gain 1 and offset 0, written and refreshed before
                // measuring, so the ABUS readings are taken with no earlier correction in place.
                for (int i = 0; i < numChans; i++)
                {
                    mCalArrayIQGain[i]  = 1;
                    mCalArrayIQOffset[i]= 0;
                }

                base.IncrementProgress();

                mDut.WriteCalArray("BB: ADC GAIN", mCalArrayIQGain);
                mDut.WriteCalArray("BB: ADC OFFSET", mCalArrayIQOffset);
                mDut.RefreshCals();
                base.IncrementProgress();
            }

            if (!AbortRequested)
            {
                AbusGndMeas = mAbusGndMeasObj.MakeMeas();
                Abus2V5Meas = mAbus2V5RMeasObj.MakeMeas();

                // The offset is the negated ground reading, and the gain maps the measured span
                // between the two nodes onto 2.5 V; e.g. ground 0.02 and reference 2.52 give
                // offset -0.02 and gain 2.5 / 2.50 = 1.0.
                offsetCorrection = -AbusGndMeas;

                gainCorrection = midVoltRef / (Abus2V5Meas - AbusGndMeas);


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abus Gnd Meas:        " + AbusGndMeas);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abus +2.5V Ref Meas:  " + Abus2V5Meas);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Offset Correction:    " + offsetCorrection);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Gain Correction:      " + gainCorrection);

                base.IncrementProgress();

                // The offset window is centred on -2.5 with half-width 0.07, giving -2.57 to
                // -2.43; since the offset is the negated ground reading, a ground reading from
                // 2.43 to 2.57 passes.
                UpperLimit = cnt2V5Value + tolGndAbus;
                LowLimit = cnt2V5Value - tolGndAbus;

                retOffsetPass = MiscUtils.CheckLimits(offsetCorrection, LowLimit, UpperLimit);

                //the gain correction must be 1.07 or less and 0.93 or more

                LowLimitGain = 1 - tolGainAbus;
                UpperLimitGain = 1 + tolGainAbus;

                // With tolerance 0.07 the gain must lie in 0.93 to 1.07, so the example gain of
                // 1.0 passes.
                retGainPass = MiscUtils.CheckLimits(gainCorrection, LowLimitGain, UpperLimitGain);

                base.IncrementProgress();

                // Each failing check logs its own value and limits to six decimals; both tables
                // appear when both checks fail.
                if (!retOffsetPass)
                {
                    MsgString = "\nMeasured Offset\tLower Limit\tUpper Limit";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, MsgString);

                    MsgString = offsetCorrection.ToString("F6") + "\t\t" + LowLimit.ToString("F6") + "\t" + UpperLimit.ToString("F6") + "\t----> Fail";

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, MsgString);
                }

                if (!retGainPass)
                {
                    MsgString = "\nMeasured Gain  \tLower Limit\tUpper Limit";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, MsgString);

                    MsgString = gainCorrection.ToString("F6") + "\t\t" + LowLimitGain.ToString("F6") + "\t" + UpperLimitGain.ToString("F6") + "\t----> Fail";

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, MsgString);
                }

                base.IncrementProgress();
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");

            // An abort leaves both pass flags false; if the first block already ran, the device
            // keeps the unity gain and zero offset written there.
            if (AbortRequested)
            {
                MsgString = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, MsgString);
                Status = PrimaryOutcome.Aborted;
            }
            else if (retGainPass && retOffsetPass)
            {
                Status = PrimaryOutcome.Pass;
                // The same gain and offset go into every channel; no WriteCalArray follows here,
                // so only the lists obtained in UserSetup change.
                for (int i = 0; i < numChans; i++)
                {
                    mCalArrayIQGain[i] = gainCorrection;
                    mCalArrayIQOffset[i] = offsetCorrection;
                }
                MsgString = "IQ ABUS Cal --> PASSED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, MsgString);

            }
            else
            {
                Status = PrimaryOutcome.Fail;
                MsgString = "IQ ABUS Cal --> FAILED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, MsgString);
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n");



            base.IncrementProgress();

            return Status;
        }

        /// <summary>
        /// The base cleanup runs first, then OperationComplete and a reset, the eighth progress
        /// step, and finally CalibrationEnd.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            mDut.OperationComplete();
            mDut.Reset();

            base.IncrementProgress();

            CalibrationEnd();

        }

        #endregion


    }

}
