/*
 * Restores a fixed list of 24 baseband I/Q calibration arrays on the instrument to their stored
 * factory versions, then reloads and refreshes the calibration data so the firmware uses the
 * restored values. UserSetup opens the calibration session. UserRun sends one service command per
 * array, then the reload and refresh commands. After every write it reads the instrument's error
 * queue, and any reported error turns the outcome into a failure and sends a diagnostic error
 * report. UserCleanup waits for the instrument to finish, advances progress and closes the
 * calibration session.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;


//necessary for each module
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(206, "I/Q Calibration Factory Restore")]
    internal class IqCalFactoryRestore : MxgAdjustmentBase
    {

        string mTestName = "IQ Calibration Factory Restore";
        string mRunName = "";

        #region constructor / disposer
        public IqCalFactoryRestore(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public IqCalFactoryRestore()
            : base()
        {
        }
        #endregion

        [Browsable(true), Category("File Name"), Description("CalIqFactoryRetore")]
        public string RunName
        {
            set { mRunName = value; }
            get { return mRunName; }
        }


        /// <summary>
        /// Base setup runs before CalibrationBegin; UserCleanup later calls CalibrationEnd before
        /// base cleanup, so the two calls bracket the run.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();

        }//end of UserSetup

        public override PrimaryOutcome UserRun(params object[] vars)
        {
            bool passed = true;
            int count=0, i;
            string msgString = "";
            string serviceCmd = "";

            // Each name carries its own single quotes, so it can be appended directly to the
            // service command as a quoted string argument.
            List<string> calArrays = new List<string>()
            {{"'BB: IQ I GAIN DAC LINEARITY'"},
            {"'BB: IQ Q GAIN DAC LINEARITY'"},
            {"'BB: IQ QUAD'"},
            {"'BB: IQ GAIN IMB'"},
            {"'BB: IQ I OFFSET'"},
            {"'BB: IQ Q OFFSET'"},
            {"'BB: IQ EXT IN I ATTEN GAIN'"},
            {"'BB: IQ EXT IN Q ATTEN GAIN'"},
            {"'BB: IQ EXT IN FINE DAC SENS'"},
            {"'BB: IQ EXT IN FINE DAC ZERO'"},
            {"'BB: IQ EXT IN ATTEN FS CORR'"},
            {"'BB: IQ EXT IN GAIN IMB'"},
            {"'BB: IQ I OFFSET EXT IN'"},
            {"'BB: IQ Q OFFSET EXT IN'"},
            {"'BB: IQ I OFFSET SUM'" },
            {"'BB: IQ Q OFFSET SUM'"},
            {"'BB: IQ GAIN IMB SUM'"},
            {"'BB: IQ I OFFSET EXT OUT CM'"},
            {"'BB: IQ Q OFFSET EXT OUT CM'"},
            {"'BB: IQ GAIN IMB EXT OUT'"},
            {"'BB: IQ IMPAIRMENT SCALING'"},
            {"'BB: IQ EXT OUT FINE OFFSET GAIN'"},
            {"'BB: IQ I SPITFIRE EXT OFST SENS'"},
            {"'BB: IQ Q SPITFIRE EXT OFST SENS'"}};


            // Errors left over from earlier steps are read and the queue cleared before the
            // restore, so they cannot count against this measurement.
            MxgUtilities.checkInstErrors(mDut);

            ( (IInstrument)mDut ).ClearErrorQueue();
            // Status starts as Fail and only becomes Pass at the end, so leaving UserRun early
            // through an exception leaves Fail.
            Status = PrimaryOutcome.Fail;

            // Restore Cal Arrays from NVRAM
            count = calArrays.Count;
            for (i = 0; i < count; i++)
            {
                serviceCmd = "SERV:PROD:CAL:DEFAULT " + calArrays[i];
                mDut.WriteDevice(serviceCmd);
                // checkInstErrors is evaluated before the && so every command's errors are drained
                // even after an earlier failure; ANDing into passed means one error anywhere keeps
                // the result false.
                passed = (!MxgUtilities.checkInstErrors(mDut)) && passed;
                msgString = i.ToString() + ": Overwriting cal array -> " + calArrays[i] + " with factory version stored on Carronade NVRAM";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msgString);

            }

            //this will have to be a write, not a query so that we don't get *VOI problems
            serviceCmd = "SERV:PROD:CAL:RELOAD";
            mDut.WriteDevice(serviceCmd);
            passed = ( !MxgUtilities.checkInstErrors(mDut) ) && passed;

            serviceCmd = "SERV:PROD:CAL:REFR";
            mDut.WriteDevice(serviceCmd);
            passed = ( !MxgUtilities.checkInstErrors(mDut) ) && passed;

            msgString = "\nREFRESHing the calibration arrays from RAM to FW.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, msgString);
            // Waits after the refresh before the outcome is decided and returned.
            MiscUtils.sleep(2000);

            if (passed)
            {
                Status = PrimaryOutcome.Pass;
            }//end if
            else
            {
                Status = PrimaryOutcome.Fail;
                // A failure is also reported to the instrument's diagnostic error log by name, in
                // addition to the Fail outcome.
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
            }//end else

            return Status;

        }//end of UserRun


        /// <summary>
        /// OperationComplete runs before progress and CalibrationEnd so cleanup does not start
        /// while the instrument is still working on the last command.
        /// </summary>
        protected override void UserCleanup()
        {
            ( (IInstrument)mDut ).OperationComplete();
            IncrementProgress();
            CalibrationEnd();
            base.UserCleanup();


        }//end of UserCleanup

    }//end of IQCalFactoryRestore



}//end of namespace
