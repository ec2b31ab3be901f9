/*
 * Runs an I/Q channel flatness calibration that rewrites the instrument's RF flatness magnitude
 * and phase arrays from readings taken with an external power sensor, either at the RF output
 * connector (Full mode) or at a user reference plane (User mode). UserAssemble and UserSetup get
 * and probe the sensor, show the operator connection instructions and reset both instruments.
 * UserRun checks abort, firmware, sensor and prerequisite state, builds the ALC offset iteration
 * and the meter measurement, and then calls MeasRfFlatnessFinePM once per attenuator step; that
 * method sweeps ten bands with a CW carrier plus a baseband offset, reading power through
 * MeasPowerDbm. UserCleanup resets everything and reports any outcome other than Pass or Skipped
 * to the instrument. Fields carry the sensor, the measurement objects, the calibration range and
 * the abort and connection flags between these calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Drawing;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.CalTest.ModuleCommon;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Registered as a test-framework algorithm; it takes attenuator steps, IQ frequency limits,
    /// cal-array helpers and the power search from IQChannelFlatnessBase and adds the power-sensor
    /// measurement and the fine flatness sweep.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(215, "I/Q Int Channel Correction Cal PM", OperationTypeEnum.Normal, OperationRecoverTypeEnum.None)]
    public class IQChannelFlatnessCalPM2 : IQChannelFlatnessBase
    {
        /// <summary>
        /// A value of the ControlModeType indicates whether the MXG's calibration 
        /// arrays are being updated with the instrument's internal meter or using
        /// a user power sensor.  Full = internal meter.
        /// </summary>
        protected enum ControlModeType { User, Full };

        /// <summary>
        /// Determines whether MXG internal power meter or a user sensor is used.
        /// </summary>
        protected ControlModeType mControlMode = ControlModeType.Full;

        /// <summary>
        /// Calibration range in MHz. UserRun fills it from the instrument's channel start and stop
        /// queries in User mode, or from the base IQ limits in Full mode, and on success writes it
        /// to the config array in kHz.
        /// </summary>
        protected double mMinCalFreq_MHz = 0.0;
        protected double mMaxCalFreq_MHz = 0.0;
        /// <summary>
        /// Range that MeasPowerDbm clips every requested frequency into before measuring, so a 20
        /// MHz point is read with the sensor set to 50 MHz and a 7 GHz point with it set to 6 GHz.
        /// </summary>
        protected double mMinSensorFreq_Hz = 50e6;
        protected double mMaxSensorFreq_Hz = 6e9;

        /// <summary>
        /// mAbortRequested is set when the setup prompt returns 2, and mConnectionSuccess stays
        /// false until the LF sensor is obtained and answers a model-number query; UserRun checks
        /// both flags before it touches the instrument.
        /// </summary>
        protected bool mAbortRequested = false;
        protected bool mConnectionSuccess = false;
        /// <summary>
        /// Used as the log section name and in the exception text for an unknown control mode.
        /// </summary>
        protected string mRunName = "CalIqChannelFlatnessPM2";

        /// <summary>
        /// Built in UserRun; the DAC setting and the ALC loop readback are joined into the
        /// iteration object, which MeasRfFlatnessFinePM hands to PowerSearch every time the carrier
        /// moves.
        /// </summary>
        protected AbusMeas mAlcLoopIntAbusMeasObj = null;
        protected DacSetting mAlcModOffsetDacSettingObj = null;
        protected MinimizeOffsetIteration mAlcModOffsetMinimizeOffsetIterationObj = null;


        /// <summary>
        /// A sensor for the RF Flatness routine fine power measurements.
        /// </summary>
        [Resource(ResourceKind.Driver, "LF")]
        protected IPowerSensor mPowerSensor = null;

        /// <summary>
        /// Power meter measurement used for the flatness power measurements.
        /// </summary>
        protected PowerMeterMeas mPowerMeterMeas = null;

        /// <summary>
        /// Exposes mRunName in the designer under the File Name category.
        /// </summary>
        [CategoryAttribute("File Name"), DescriptionAttribute("CalIqChannelFlatnessPM2"), Browsable(true)]
        public string RunName
        {
            get { return mRunName; }
            set { mRunName = value; }
        }

        /// <summary>
        /// Both constructors only forward to the base; the sensor is obtained later in
        /// UserAssemble.
        /// </summary>
        public IQChannelFlatnessCalPM2(System.ComponentModel.IContainer container) : base(container) { }
        public IQChannelFlatnessCalPM2() : base() { }

        /// <summary>
        /// Runs base assembly, then tries to fetch the LF power sensor submodule. A failure is
        /// caught and recorded in mConnectionSuccess, so UserSetup can try again after the operator
        /// has connected the hardware.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            try
            {
                mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
                mConnectionSuccess = true;
            }
            catch
            {
                mConnectionSuccess = false;
            }
        }

        /// <summary>
        /// Begins the calibration and shows connection instructions for the current mode; the
        /// default case throws because only User and Full are handled. Unless the operator aborts,
        /// it makes sure the sensor is present and answering before it resets the instrument and
        /// the sensor. Each early return leaves mConnectionSuccess false, and UserRun turns that
        /// into an Error outcome.
        /// </summary>
        protected override void UserSetup()
        {
            string message = "";
            int result = 0;
            base.UserSetup();

            CalibrationBegin();

            switch (mControlMode)
            {
                case ControlModeType.User:
                    message = String.Format(
                        "Connection Instructions:\n" +
                        "  1.  Connect the Power Sensor RF Input\n" +
                        "      to the MXG RF Output at the desired\n" +
                        "      User calibration reference plane.\n" +
                        "  2.  Connect the MXG to the communication bus.\n" +
                        "  3.  Connect the Power Meter to the communication bus.\n" +
                        "      If using a USB sensor, connect to an MXG USB port.");
                    break;
                case ControlModeType.Full:
                    message = String.Format(
                        "Connection Instructions:\n" +
                        "  1.  Connect the Power Sensor RF Input\n" +
                        "      to the MXG RF Output connector.\n" +
                        "  2.  Connect the MXG to the communication bus.\n" +
                        "  3.  Connect the Power Meter to the communication bus.\n" +
                        "      If using a USB sensor, connect to an MXG USB port.");
                    break;
                default:
                    throw new Exception("Invalid ControlModeType case in " + mRunName);
            }

            // A reply of 2 only records the abort; the instrument is not reset, and UserRun
            // returns Aborted before it does anything else.
            result = displayMessage(message);
            if (result == 2)
            {
                mAbortRequested = true;
            }
            else
            {
                
                // Second attempt to get the sensor, for the case where it was not connected during
                // assembly.
                if (!mConnectionSuccess)
                {
                    try
                    {
                        mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
                        mConnectionSuccess = true;
                    }
                    catch
                    {
                        mConnectionSuccess = false;
                        return;
                    }
                }
                string tempString = "";
                //Check for working PM before resetting the MXG
                try
                {
                    // The model number is read only as a probe. An exception here means the sensor
                    // is not answering, so setup stops before the instrument is reset.
                    tempString = mPowerSensor.ModelNumber;
                    mConnectionSuccess = true;
                }
                catch
                {
                    mConnectionSuccess = false;
                    return;
                }

                // Leaves the instrument reset with RF on before both error queues are checked and
                // logged.
                mDut.Reset();
                mDut.RFState = true;
                Thread.Sleep(200);
                mDut.RFState = false;
                mDut.RFState = true;

                MxgUtilities.checkInstErrors(mDut);
                mPowerSensor.Reset();

                CheckPmErrors(mPowerSensor);
            }
        }

        /// <summary>
        /// Returns early with a logged outcome on abort, firmware older than the required revision,
        /// a missing sensor or an unmet prerequisite level in the RF FLATNESS CONFIG array. It then
        /// prepares the ALC offset iteration and the sensor, checks that the sensor sees enough
        /// power at both ends of the cal range, and measures each attenuator step. Only when
        /// everything passes does it write the mode's config array and commit the arrays. retVal is
        /// combined with AND, so the first failing step turns the outcome into Fail and the steps
        /// after it are skipped.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool retVal = true;
            string message = "";
            string tempStr = "";

            // Iteration limit handed to MinimizeOffsetIteration for every power search.
            int local_maxI = 35;

            int local_AbusMeasI = 1;
            int local_AbusMeas_avg = 1;
            int local_AbusMeas_lvl = 16;

            // These defaults are overwritten before they are used; the minimum-offset, delta and
            // delta-limit values go into the DAC setting and the iteration object below.
            double localFreq_Hz = 1e9;
            double pwrLevel_Dbm = -15.0;
            double init_val = 0.0;
			double local_MDIO_Old_Offset = 0.0;
			double local_AbusMeasOffset = 0.0;
			double local_AbusMeas_value = 0.0;
			double local_AbusMeas_prev = 4095;
			double local_AbusMeasDac_delta = 1;
			double local_AbusMeasDac_minOffset = 0;
			double local_delta_limit = 0.05;
            // Minimum acceptable sensor reading: -15 - 15 = -30 dBm. Full mode keeps this value,
            // and User mode replaces it according to the sensor type.
            double requiredPowerLevel = pwrLevel_Dbm - 15.0;

            //Insufficient power may cause the Sensor to be unstable and output
            //bad data; therefore a power level check is performed.

            if ((AbortRequested) || (mAbortRequested))
            {
                Status = PrimaryOutcome.Aborted;
                message = "\nIQ Channel Flatness PM2 Calibration Aborted by User. \n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, message); return Status;
            }
            else if (!MiscUtils.FwRevAfter(mDut.FWRev, "B.01.10"))
            {
                Status = PrimaryOutcome.Error;
                mFwErrorMessage = "Invalid FW for this algorithm.  The FW revision must be B.01.10 or later.";
                message = "\nIQ Channel Flatness Calibration Failure.\nInvalid FW for this algorithm.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredError, message); return Status;
            }
            else if (!mConnectionSuccess)
            {
                Status = PrimaryOutcome.Error;
                mFwErrorMessage = "Power Meter/Sensor not detected or model not supported.";
                message = "\nIQ Channel Flatness PM2 Calibration Failure.  Power Meter Not Detected\nOr The Detected Model Is Not Supported.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredError, message); return Status;
            }
            else
            {
                LogSectionDelimeter(mRunName, "Begin");

                // Read in the RF Flatness CONFIG array to check for prerequisite adjustments.
                List<double> arrayConfig = GetCalArrayForReadWriteLocal("BB: RF FLATNESS CONFIG");
                // Index 3 works as a prerequisite level: Full needs at least 1 and User needs at
                // least 2. A successful Full run of this algorithm writes 2, which satisfies the
                // User check.
                if (((arrayConfig[3] < 2) && (mControlMode == ControlModeType.User)) ||
                    ((arrayConfig[3] < 1) && (mControlMode == ControlModeType.Full)))
                {
                    Status = PrimaryOutcome.Error;
                    mFwErrorMessage = "Prerequisite calibration(s) not completed.";
                    message = "\nIQ Channel Flatness Calibration PM2 Failure.\nPrerequisite calibration not completed.\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredError, message); return Status;
                }
                else
                {
                    // Sets the number of progress steps; IncrementProgress is called from here and
                    // from the sweep, once per band and per attenuator step.
                    SetProgressBarTotalSteps(40);
                    // The power-system arrays are loaded before the working arrays are
                    // initialized, and both come before any interpolation of
                    // mMidVernierPowerTotal.
                    GetPowerSystemArraysForRead();
                    InitializeWorkingArrays();

                    switch (mControlMode)
                    {
                        case ControlModeType.User:
                            double tempFreq_Hz = 0.0;
                            double tempFreq2_Hz = 0.0;

                            //Read the minimum and maximum frequencies from the MXG.
                            tempStr = ":CALibration:BBG:CHANnel:STARt?";
                            // Both queries return Hz, so each is divided by 1e6; for example, 10e6
                            // Hz becomes 10 MHz.
                            mDut.QueryDevice(tempStr, out tempFreq_Hz);
                            mMinCalFreq_MHz = tempFreq_Hz / 1e6;

                            tempStr = ":CALibration:BBG:CHANnel:STOP?";
                            mDut.QueryDevice(tempStr, out tempFreq2_Hz);
                            mMaxCalFreq_MHz = tempFreq2_Hz / 1e6;

                            // A dual-range sensor is accepted down to -50 dBm, and any other
                            // sensor down to -30 dBm.
                            if (mPowerSensor.IsDualRange)
                                requiredPowerLevel = -50;
                            else
                                requiredPowerLevel = -30;
                            break;
                        case ControlModeType.Full:
                            // Full mode copies the base IQ limits here, before the next line
                            // changes mMaxIqFreq_MHz.
                            mMinCalFreq_MHz = mMinIqFreq_MHz;
                            mMaxCalFreq_MHz = mMaxIqFreq_MHz;
                            break;
                        default:
                            throw new Exception("Invalid ControlModeType case in " + mRunName);
                    }
                    // Because this runs after the switch, Full mode's mMaxCalFreq_MHz keeps the
                    // earlier limit, while MeasRfFlatnessFinePM, which reads mMaxIqFreq_MHz, uses
                    // the instrument's maximum frequency as its band cutoff.
                    mMaxIqFreq_MHz = mDut.MaxFrequency_MHz;
                    mMaxRfFreq_MHz = mMaxIqFreq_MHz;

					// The DAC setting, the loop readback and the iteration that links them are
					// built once per run and reused for every step and every band.
					mAlcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC",
										  local_AbusMeasOffset, local_AbusMeasDac_minOffset,
										  0xFFF, local_AbusMeasDac_delta);

					mAlcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", init_val, local_AbusMeasI,
										  local_AbusMeas_avg, local_AbusMeas_lvl);

					// Receives the DAC setting, the readback, the 0.05 delta limit and the
					// 35-iteration cap.
					mAlcModOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
										  "MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
										  mAlcModOffsetDacSettingObj, mAlcLoopIntAbusMeasObj,
										  local_AbusMeasOffset,
										  init_val, local_MDIO_Old_Offset,
										  local_delta_limit, local_AbusMeas_value,
										  local_maxI);

                    // The sensor is reset first so that the settings below apply to a known state.
                    mPowerSensor.Reset();

                    // set averaging to auto (still need to change resolution and integration times because 
                    //   power search needs these settings, not auto averaging)
                    mPowerSensor.SetAveragingToAuto();
                    mPowerSensor.Resolution = 3;
                    mPowerSensor.ReadingsPerSecond = 5;
                    mPowerSensor.NumAverages = -1;
                    // 40 s timeout for each sensor reading.
                    mPowerSensor.TimeOut_ms = 40000;

                    // MeasPowerDbm uses this object, so it must exist before the two power checks
                    // below.
                    mPowerMeterMeas = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99,
                        false, 10);

                    //Settling functional setup, sets how closely the next two measurements in a row 
                    //need to match within 10 ms.
                    mPowerMeterMeas.SettlingTolerance_dB = 0.1;
                    mPowerMeterMeas.SettlingDelay_mS = 10;

                    //Get the mid vernier power info.
                    retVal = !CheckPmErrors(mPowerSensor) && retVal;
                    // Loads mMidVernierPowerTotal for the first attenuator step so that the
                    // range-end amplitudes below can be interpolated.
                    retVal = GetMidVernierPowerTotal(mAttenuatorSteps[0]) && retVal;

                    // Sets the amplitude at the minimum cal frequency by interpolating
                    // mMidVernierPowerTotal over mRfChainIndex; a reading below requiredPowerLevel
                    // stops the run with Error.
                    mDut.Frequency_MHz = mMinCalFreq_MHz;
                    localFreq_Hz = mMinCalFreq_MHz * 1e6;
					pwrLevel_Dbm = MxgUtilities.interpolateArray(localFreq_Hz, this.mRfChainIndex,
										this.mMidVernierPowerTotal, mNumRfChainElements);
                    mDut.Amplitude_dBm = pwrLevel_Dbm;
                    init_val = MeasPowerDbm(localFreq_Hz);
                    if (init_val < requiredPowerLevel)
                    {
                        Status = PrimaryOutcome.Error;
                        mFwErrorMessage = String.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make an accurate measurement.", init_val);
                        message = String.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make \nan accurate measurement.", init_val);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredError, message); return Status;
                    }

                    // Same check at the maximum cal frequency; both ends must pass before any
                    // array is touched.
                    localFreq_Hz = mMaxCalFreq_MHz * 1e6;
					pwrLevel_Dbm = MxgUtilities.interpolateArray(localFreq_Hz, this.mRfChainIndex,
										this.mMidVernierPowerTotal, mNumRfChainElements);
                    mDut.Amplitude_dBm = pwrLevel_Dbm;
                    init_val = MeasPowerDbm(localFreq_Hz);
                    if (init_val < requiredPowerLevel)
                    {
                        Status = PrimaryOutcome.Error;
                        mFwErrorMessage = String.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make an accurate measurement.", init_val);
                        message = String.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make \nan accurate measurement.", init_val);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredError, message);
                        return Status;
                    }

                    // The ALC loop is opened before the sweep; MeasRfFlatnessFinePM opens it again
                    // after it reprograms the instrument.
                    mDut.AlcOpen = true;
                    IncrementProgress();

                    // Measure the CW RF Flatness for all attenuator steps and bands.
                    foreach (string step in mAttenuatorSteps)
                    {
                        message = mRunName + " Attenuation Step " + step;
                        LogSectionDelimeter(message, "Begin");

                        // The mid-vernier table is reloaded for each step, because
                        // MeasRfFlatnessFinePM interpolates each carrier's amplitude from it.
                        if (retVal && !AbortRequested) 
                            retVal = GetMidVernierPowerTotal(step) && retVal;
                        IncrementProgress();

                        if (retVal && !AbortRequested) 
						{
							// The same iteration object and the freshly loaded table are passed on
							// for this step's sweep.
							retVal = MeasRfFlatnessFinePM(step, mAlcModOffsetMinimizeOffsetIterationObj,
										this.mRfChainIndex, this.mMidVernierPowerTotal,
										mNumRfChainElements) && retVal;
						}
                        LogSectionDelimeter(message, "End");
                    }
                    IncrementProgress();

                    // Write results to FLASH and RAM
                    mDut.Reset();
                    // The instrument is reset first; instrument errors, sensor errors, the earlier
                    // result and an abort then all decide whether the config gets written.
                    retVal = !MxgUtilities.checkInstErrors(mDut) 
                        && !CheckPmErrors(mPowerSensor)
                        && retVal && !AbortRequested;

                    // Abort is tested first, so an aborted run reports Aborted even if retVal is
                    // also false.
                    if (AbortRequested)
                    {
                        Status = PrimaryOutcome.Aborted;
                    }
                    else if (!retVal)
                    {
                        Status = PrimaryOutcome.Fail;
                    }
                    else
                    {
                        // Write the updated RF FLATNESS CONFIG in FLASH and RAM.
                        if (mControlMode == ControlModeType.Full)
                        {
                            // kHz values: a 250 MHz limit is stored as 250000.
                            arrayConfig[0] = mMinCalFreq_MHz * 1000.0; 	// Store in kHz
                            arrayConfig[1] = mMaxCalFreq_MHz * 1000.0; 	// Store in kHz
                            // Index 2 holds the date code, and index 3 holds the level that later
                            // checks compare against.
                            arrayConfig[2] = GetDateCode();
                            arrayConfig[3] = 2.0; 		// prerequisite for IQ Front End Fine IQ Gain and Phase Cals PM

                            mDut.WriteCalArray("BB: RF FLATNESS CONFIG", arrayConfig);
                        }
                        else // ControlModeType.User
                        {
                            List<double> arrayUserConfig = GetCalArrayForReadWriteLocal("BB: RF FLATNESS USER CONFIG");
                            arrayUserConfig[0] = mMinCalFreq_MHz * 1000.0; 	// Store in kHz
                            arrayUserConfig[1] = mMaxCalFreq_MHz * 1000.0; 	// Store in kHz
                            arrayUserConfig[2] = GetDateCode();
                            arrayUserConfig[3] = 2.0; 		// prerequisite for IQ Front End Fine IQ Gain and Phase Cals PM

                            mDut.WriteCalArray("BB: RF FLATNESS USER CONFIG", arrayUserConfig);
                        }								
                        // Commits only on this success path; failed or aborted runs never reach
                        // it.
                        CommitPreviouslyWrittenArraysByClearingArrayCache(retVal);
                        Status = PrimaryOutcome.Pass;
                    }
                    IncrementProgress();
                    LogSectionDelimeter(mRunName, "End");
                    return Status;
                }
            }
        }

        /// <summary>
        /// Resets the instrument and, if one was obtained, the sensor, and ends the calibration
        /// that UserSetup began. It then reports to the instrument by SCPI: nothing for Pass or
        /// Skipped, an abort code for Aborted, and for any other outcome a User or internal failure
        /// code carrying mFwErrorMessage.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
            mDut.OperationComplete();
            mDut.Reset();

            // Reset the power meter.
            if (mPowerSensor != null)
                mPowerSensor.Reset();

            // Pairs with the CalibrationBegin call in UserSetup.
            CalibrationEnd();

            switch (Status)
            {
                // No Action Needed on Instrument. Normal Status
                case PrimaryOutcome.Pass: break;
                case PrimaryOutcome.Skipped: break;

                // Inform the instrument what caused the Status enumeration
                case PrimaryOutcome.Aborted: mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'"); break;
                // Any outcome other than Pass, Skipped or Aborted, such as Fail or Error, sends
                // the message escaped by EscapeScpiString so that it stays inside the quoted SCPI
                // argument.
                default:
                    switch (mControlMode)
                    {
                        case ControlModeType.User:
                            mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_UserChanCorr_Failure', '" + EscapeScpiString(mFwErrorMessage) + "'");
                            break;
                        case ControlModeType.Full:
                            mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure', '" + EscapeScpiString(mFwErrorMessage) + "'");
                            break;
                    }
                    break;
            }
            return;
        }

        /// <summary>
        /// Doubles single quotes so that a text can be sent inside a quoted SCPI string.
        /// </summary>
        private static string EscapeScpiString(string text)
        {
            // For example, the text can't becomes can''t; a null message is treated as empty text
            // instead of throwing.
            return (text ?? "").Replace("'", "''");
        }

		/// <summary>
		/// Measures fine RF flatness for one attenuator step across ten bands and rewrites each
		/// band's magnitude and phase arrays. A CW carrier kept between beginBandCor and
		/// endBandCor, plus a baseband offset of at most ±80 MHz, reaches each index frequency.
		/// Each time the carrier moves, a power search runs and a reference power is measured, and
		/// corrCrossover carries the last correction over so that segments join. Magnitudes become
		/// the linear value of coarse dB plus fine dB, and clipped points are replaced by linear
		/// extrapolation. Returns false on a measurement or error-queue failure, or on abort.
		/// </summary>
		protected virtual bool MeasRfFlatnessFinePM(string attenuatorStep,
										MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj,
										List<double> rfChainIndex, List<double> midVernierPower,
										int numRfChainElements)
		{
			bool retVal = true;
			bool flagLow = true;
			bool flagHigh = true;
			bool flagCheckCrossover = false;
			bool flagFixSegStart = false;
			bool flagOffsetClipped = false;
			bool flagSegEnd = false;

			string sectionName = "MeasRfFlatnessFinePM";
			string message = "";
			string arrayFreqName = "";
			string arrayName_RfFlatCorrectionMag = "";
			string arrayName_RfFlatCorrectionPhase = "";

			// Count of leading entries in each band's index array that are converted to Hz; the
			// sweep uses them as start [0], stop [1] and step [2].
			int indexOffset_tn = 3;
			int freqCent_i = 0;
			int newIndex = 0;
			double freqIq_Hz = 0.0;
			double pwrRefMeas_Dbm = 0.0;
			double pwrMeas_Dbm = 0.0;
			// Starting amplitude only; each carrier later gets its own level interpolated from
			// midVernierPower.
			double pwrRef_IQ = -20.0;
			double freqBandCenter_Hz = 0.0;
           
			// freqMax_11_Hz comes from mMaxIqFreq_MHz, which UserRun has already set to the
			// instrument's maximum, and bands whose center lies above it are not swept.
			double freqMin_11_Hz = mMinIqFreq_MHz * 1e6;
			double freqMax_11_Hz = mMaxIqFreq_MHz * 1e6;
			double freqStart_Hz = 0.0;
			double freqOffset_Hz = 0.0;
			// The carrier starts at 1 GHz and keeps its value from one band to the next;
			// freqTemp_Hz remembers the last programmed carrier, so the instrument is retuned only
			// when the carrier changes.
			double freqCw_Hz = 1e9;
			double freqPower_Hz = 0.0;
			double freqRef_Hz = 0.0;
			double freqTemp_Hz = 0.0;
			// Largest baseband offset used: every measured point lies within ±80 MHz of its
			// carrier.
			double freqBdwIQ_Hz = 80.0e6;
			double beginBandCor = 0.0;
			double endBandCor = 0.0;

			double corrCoarse = 0.0;
			double corrCrossover = 0.0;
			double corrFineMax = 0.0;
			double freqNoCorr_Hz = 0.0;
			double corrFine = 0.0;
			double corrFineMin = 0.0;

			List<double> arrayFloRegionFreqs_Hz = new List<double>();
			List<double> localArray = new List<double>();
			List<double> correctionArray_RfFlatnessMag = new List<double>();
			List<double> correctionArray_RfFlatnessPhase = new List<double>();
			List<double> writeArray = new List<double>();

			LogSectionDelimeter(sectionName, "Begin");
			MxgUtilities.initArray(localArray, indexOffset_tn, 0.0);
			MxgUtilities.initArray(correctionArray_RfFlatnessMag, NUM_RF_FLATNESS_COLS, 0.0);
			MxgUtilities.initArray(correctionArray_RfFlatnessPhase, NUM_RF_FLATNESS_COLS, 0.0);
			MxgUtilities.initArray(writeArray, NUM_RF_FLATNESS_COLS, 0.0);
			MxgUtilities.initArray(arrayFloRegionFreqs_Hz, NUM_RF_FLATNESS_COLS, 0.0);
				
			// Ten band edges, converted from kHz to Hz, that bound the carrier range of each band.
			List<double> arrayBands = GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
			MiscUtils.convertFreqArrayToHz(arrayBands, 10);
            
			// Create the RF FLATNESS Arbs if they don't already exist.
			retVal = CreateDcIqArbFile() && retVal;
			
			// Set the MXG cw frequency.
			mDut.Frequency_MHz = freqCw_Hz / 1e6;
				
            // The offset is written as 100 and then as 0, so the baseband starts at zero offset
            // before internal channel correction is switched on.
            message = String.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
			mDut.WriteDevice(message);
			message = String.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
			mDut.WriteDevice(message);
			message = "DM:INT:CHAN:CORR:STATE ON";
			mDut.WriteDevice(message);

			// Open ALC, RF on at -20 dBm, and power search toggled on and off before the first
			// carrier is programmed.
			mDut.AlcOpen = true;
			mDut.RFState = true;
			mDut.Amplitude_dBm = pwrRef_IQ;
			mDut.PowerSearchMode(true);
			mDut.PowerSearchMode(false);
			mDut.OperationComplete();

			// Each curve array has ten slots, one per band; the Create methods fill them, and the
			// band loop adds points to the slot for its band.
			IXYGraphProperties graphPropertiesMagnitude = GraphingService.GetGraphProperties();
			IXYGraphProperties graphPropertiesPhase = GraphingService.GetGraphProperties();
			IXYCurveProperties [] rfFlatnessCurvesMagnitude = new IXYCurveProperties[10];
			IXYCurveProperties [] rfFlatnessCurvesPhase = new IXYCurveProperties[10];

			// Create graphs to display the results.
			CreateRfMagnitudeFlatnessGraph(graphPropertiesMagnitude, rfFlatnessCurvesMagnitude, "BB RF FINE FLATNESS MAGNITUDE vs Index", "BB RF FINE FLATNESS MAGNITUDE vs Index");
			CreateRfPhaseFlatnessGraph(graphPropertiesPhase, rfFlatnessCurvesPhase, "BB RF FLATNESS PHASE vs Index", "BB RF FLATNESS PHASE vs Index");

			// Loop through the bands.
			for (int bandI = 0; ((bandI < 10) && retVal && !AbortRequested); bandI++)
			{
				// The band loop ends at the first band that leaves retVal false, or on abort, so
				// the later bands keep their stored arrays.
				message = "Collecting Flatness data for segment " + bandI.ToString(CultureInfo.InvariantCulture);
				LogSectionDelimeter(message, message);

				// The index array name depends only on the band, while the magnitude and phase
				// names depend on both the band and the attenuator step.
				arrayFreqName = GenerateRfFlatnessIndexArrayName(bandI);
				arrayName_RfFlatCorrectionMag = GenerateRfFlatnessMagnitudeArrayName(bandI, attenuatorStep);
				arrayName_RfFlatCorrectionPhase = GenerateRfFlatnessPhaseArrayName(bandI, attenuatorStep);

				// Get the calibration data.  Convert the RF flatness band freq range to Hz.
				localArray = GetCalArrayForRead(arrayFreqName);
				// Only the first three entries, start, stop and step, are converted to Hz.
				MiscUtils.convertFreqArrayToHz(localArray, indexOffset_tn);
				correctionArray_RfFlatnessMag.Clear();
				correctionArray_RfFlatnessPhase.Clear();
				arrayFloRegionFreqs_Hz.Clear();
				MxgUtilities.initArray(correctionArray_RfFlatnessMag, NUM_RF_FLATNESS_COLS, 0.0);
				MxgUtilities.initArray(correctionArray_RfFlatnessPhase, NUM_RF_FLATNESS_COLS, 0.0);
				MxgUtilities.initArray(arrayFloRegionFreqs_Hz, NUM_RF_FLATNESS_COLS, 0.0);

				// The stored magnitude array replaces the zeroed list and provides the coarse
				// correction for each index; it is updated in place and written back.
				correctionArray_RfFlatnessMag = GetCalArrayForRead(arrayName_RfFlatCorrectionMag);

				// Find the center frequency of the band.
				freqBandCenter_Hz = localArray[0] + MiscUtils.pround((localArray[1] - localArray[0]) / 2.0 / localArray[2], 0) * localArray[2];

				// Loop through the frequencies for each band.
                if (freqBandCenter_Hz <= freqMax_11_Hz)
                {
                    // In band 0 the carrier stays 80 MHz above the band start, so a -80 MHz offset
                    // still reaches the start; a 10 MHz start gives a lowest carrier of 90 MHz.
                    if (bandI == 0)
                    {
                        beginBandCor = localArray[0] + freqBdwIQ_Hz;
                    }
                    else
                    {
                        // In later bands the carrier is not set below the previous band's edge.
                        beginBandCor = MiscUtils.maxValue(localArray[0], arrayBands[bandI - 1]);
                    }

                    // Band 9 may reach its own edge, while other bands stop 1000 Hz short of it; a
                    // 500 MHz edge gives 499.999 MHz.
                    if (bandI == 9)
                    {
                        endBandCor = MiscUtils.minValue(localArray[1], arrayBands[bandI]);
                    }
                    else
                    {
                        endBandCor = MiscUtils.minValue(localArray[1], arrayBands[bandI] - 1000.0);
                    }

					// Reset per band: the index counter, the fine correction and all segment flags
					// start fresh.
					flagLow = false;
					flagSegEnd = false;
					flagHigh = true;
					flagCheckCrossover = false;
					corrFine = 0.0;
					freqCent_i = 0;
					newIndex = 0;
					flagFixSegStart = false;

					for (freqIq_Hz = localArray[0];
						((freqIq_Hz <= localArray[1]) && !AbortRequested);
						freqIq_Hz = freqIq_Hz + localArray[2])
					{
						// Each index's frequency is kept for PhaseApproximation.
						arrayFloRegionFreqs_Hz[freqCent_i] = freqIq_Hz;

						// Points outside the carrier corridor pin the carrier at the nearest bound
						// and rely on the offset alone.
						if ((freqIq_Hz < beginBandCor) || ((freqIq_Hz > endBandCor)))
						{
							freqCw_Hz = MiscUtils.clip(freqIq_Hz, beginBandCor, endBandCor);

							// At the top bound the point is marked as segment end; at the bottom
							// bound it is marked low, and the reference will be taken at carrier
							// plus 80 MHz.
							if (freqCw_Hz == endBandCor)
							{
								freqNoCorr_Hz = endBandCor;
								flagSegEnd = true;
							}
							else if (freqCw_Hz == beginBandCor)
							{
								freqNoCorr_Hz = 0.0;
								flagLow = true;
							}

							// Marks points that need more than ±80 MHz of offset. For example,
							// with the carrier at 90 MHz, a 5 MHz point needs -85 MHz, is clipped
							// to -80 MHz, and its index is kept in newIndex.
							flagOffsetClipped = ((freqIq_Hz - freqCw_Hz) != MiscUtils.clip(freqIq_Hz - freqCw_Hz,
								-freqBdwIQ_Hz, freqBdwIQ_Hz));
							if (flagOffsetClipped)
							{
								newIndex = freqCent_i;
							}

							freqOffset_Hz = MiscUtils.clip(freqIq_Hz - freqCw_Hz, -freqBdwIQ_Hz,
															freqBdwIQ_Hz);
						}
						else
						{
							// Inside the corridor the carrier may move; the low and end marks
							// apply only to points outside it.
							flagLow = false;
							flagSegEnd = false;

							// When a point is out of the current carrier's reach, the carrier
							// jumps 160 MHz (clipped) and then steps back until the previous index
							// lies within 80 MHz, so that index can serve as the new reference.
							// For example, carrier 500 MHz, step 10 MHz, point 590 MHz: the new
							// carrier is 660 MHz and 580 MHz lies exactly at -80 MHz.
							if (freqIq_Hz > (freqCw_Hz + freqBdwIQ_Hz))
							{
								freqNoCorr_Hz = freqCw_Hz + freqBdwIQ_Hz;
								freqCw_Hz = MiscUtils.clip(freqCw_Hz + 2 * freqBdwIQ_Hz, beginBandCor, endBandCor);
								while (Math.Abs(freqCw_Hz - (freqIq_Hz - localArray[2])) > freqBdwIQ_Hz)
								{
									freqCw_Hz = freqCw_Hz - localArray[2];
								}

								// Logs the limits of the segment that has just ended, before they
								// are reset for the new carrier.
								message = string.Format("Segment Fine Correction Min: {0,-7:f4}", corrFineMin);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
								message = string.Format("Segment Fine Correction Max: {0,-7:f4}", corrFineMax);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
							}

							flagOffsetClipped = ((freqIq_Hz - freqCw_Hz) != MiscUtils.clip(freqIq_Hz - freqCw_Hz,
								-freqBdwIQ_Hz, freqBdwIQ_Hz));
							freqOffset_Hz = MiscUtils.clip(freqIq_Hz - freqCw_Hz, -freqBdwIQ_Hz,
															freqBdwIQ_Hz);
						}

						// A clipped point in the low region means the start of the segment must be
						// back-filled once two good points follow.
						if (flagLow && flagOffsetClipped)
						{
							flagFixSegStart = true;
						}

						// Only a changed carrier triggers retuning, with the amplitude
						// interpolated from midVernierPower at that carrier.
						if (freqCw_Hz != freqTemp_Hz)
						{
							pwrRef_IQ = MxgUtilities.interpolateArray(freqCw_Hz, rfChainIndex, midVernierPower,
														numRfChainElements);
							mDut.Frequency_MHz = freqCw_Hz / 1e6;
							mDut.Amplitude_dBm = pwrRef_IQ;

							freqTemp_Hz = freqCw_Hz;
							flagHigh = true;
							freqRef_Hz = freqCw_Hz / 1e6;
							message = "\nSegment CW Frequency: " + freqRef_Hz.ToString(CultureInfo.InvariantCulture) + " MHz";
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
						}

						// Runs once per new carrier: choose the reference frequency, run the power
						// search, and measure the reference power.
						if (flagHigh)
						{
							if (flagLow)
							{
								// In the low region the reference sits 80 MHz above the carrier
								// (clipped), and no crossover is carried, since this segment
								// starts the band.
								freqStart_Hz = MiscUtils.clip(freqCw_Hz + freqBdwIQ_Hz, beginBandCor, endBandCor);
								freqRef_Hz = freqStart_Hz - freqCw_Hz;
								message = ":RAD:ARB:BAS:FREQ:OFFS:NLIM " + freqRef_Hz.ToString(CultureInfo.InvariantCulture);
								corrCrossover = 0.0;
							}
							else
							{
								// Otherwise the reference is the previous index, and corrCrossover
								// takes its last fine correction. For example, if the last value
								// was 0.25 dB, that point re-measured under the new carrier again
								// gives about 0.25 dB, so the segments join.
								freqStart_Hz = MiscUtils.clip(freqIq_Hz - localArray[2], beginBandCor, endBandCor);
								freqRef_Hz = freqStart_Hz - freqCw_Hz;
								message = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + freqRef_Hz.ToString(CultureInfo.InvariantCulture));
								corrCrossover = corrFine;

								if (!flagSegEnd)
								{
									flagCheckCrossover = false;
								}
							}

							// The offset is written and completed before the power search, and the
							// 50 ms waits follow both the write and the search.
							mDut.WriteDevice(message);
							mDut.OperationComplete();
							MiscUtils.sleep(50);

							retVal = PowerSearch(iqAlcModMinimizeOffsetIterationObj) && retVal;				
							mDut.OperationComplete();
							MiscUtils.sleep(50);
						
							// Initialize limits.
							corrFineMin = 100000;
							corrFineMax = -100000;
	
							// Measure the initial reference power.
                            pwrRefMeas_Dbm = MeasPowerDbm(freqStart_Hz);
							freqRef_Hz = freqStart_Hz / 1e6;
							message = "Segment Reference Frequency: " + freqRef_Hz.ToString(CultureInfo.InvariantCulture) + " MHz";
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
							message = string.Format("Segment Reference Power: {0,-7:f4}", pwrRefMeas_Dbm) + " dBm";
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
							message = "Index\t   Freq\\tMeas Power\t  Coarse  \t   Fine   \tCoarse +\tCrossover";
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
							message = "  #  \t   (MHz)\t  (dBm) \tCorrection\tCorrection\t  Fine  \tCorrection";
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);

							flagHigh = false;
						}

						// Moves the offset to the current point, clipped to ±80 MHz, and waits 50
						// ms before the reading.
						message = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + freqOffset_Hz.ToString(CultureInfo.InvariantCulture));   
						mDut.WriteDevice(message);

						mDut.OperationComplete();

						MiscUtils.sleep(50);
						freqPower_Hz = MiscUtils.clip(freqIq_Hz, beginBandCor, endBandCor);
	
						//Measure the power level at this frequency.
                        pwrMeas_Dbm = MeasPowerDbm(freqIq_Hz);
						
						// When this check is active, a difference above 0.4 dB between the
						// previous fine correction and this point's value fails the step.
						if (flagCheckCrossover)
						{
							if (Math.Abs(corrFine - (pwrRefMeas_Dbm - pwrMeas_Dbm + corrCrossover)) > 0.4)
							{
								message = "Segment Crossover Correction magnitude violation.";
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
								retVal = false;
							}
							flagCheckCrossover = false;
						}

						//Calculate the difference between the reference power level 
                        //and the current power level, take into account the crossover 
                        //correction to normalize.
						corrFine = pwrRefMeas_Dbm - pwrMeas_Dbm + corrCrossover;

						// Running minimum and maximum of the fine correction, logged when the
						// segment ends.
						if (corrFine < corrFineMin)
						{
							corrFineMin = corrFine;
						}

						if (corrFine > corrFineMax)
						{
							corrFineMax = corrFine;
						}

						// Converts the stored linear magnitude to dB so that the fine correction
						// can be added in dB.
						corrCoarse = MiscUtils.linearToDb(correctionArray_RfFlatnessMag[freqCent_i], false);

						// A point at freqNoCorr_Hz keeps its coarse value; any other point gets,
						// for example, 0.5 dB coarse plus 0.4 dB fine, stored as the linear value
						// of 0.9 dB.
						if (freqIq_Hz != freqNoCorr_Hz)
						{
							//Add coarse difference to fine difference.
						    correctionArray_RfFlatnessMag[freqCent_i] = MiscUtils.dbToLinear(
                                corrCoarse + corrFine, false);
						}

						// Segment-end points whose offset was clipped are extrapolated from the
						// two indices below: 1.02 then 1.04 gives 2 × 1.04 - 1.02 = 1.06. This
						// needs at least two earlier indices.
						if (flagSegEnd && flagOffsetClipped)
						{
							correctionArray_RfFlatnessMag[freqCent_i] =
								correctionArray_RfFlatnessMag[freqCent_i - 1] - (correctionArray_RfFlatnessMag[freqCent_i - 2] -
								correctionArray_RfFlatnessMag[freqCent_i - 1]);
						}
												
						// Once the index two places above the last clipped low point has been
						// measured, every index from there down to 0 is rewritten by the same
						// extrapolation, working downward from the two values above it.
						if (flagFixSegStart && !flagOffsetClipped && (newIndex == freqCent_i - 2))
						{
							for (int backIndex = freqCent_i - 2; backIndex >= 0; backIndex--)
							{
								correctionArray_RfFlatnessMag[backIndex] =
									correctionArray_RfFlatnessMag[backIndex + 1] - (correctionArray_RfFlatnessMag[backIndex +
									2] - correctionArray_RfFlatnessMag[backIndex + 1]);
							}
							flagFixSegStart = false;
						}

						// One log row per index: index, MHz, measured dBm, coarse, fine, their sum
						// and crossover.
						message = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}\t,{4,-7:f4}\t,{5,-7:f4}\t,{6,-7:f4}",
							freqCent_i, freqIq_Hz / 1e6, pwrMeas_Dbm, corrCoarse, corrFine,
							corrCoarse + corrFine, corrCrossover);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Silent, message);

						// increment frequency index.
						freqCent_i++;
					}// End of for loop
					// Limits of the last segment in the band.
					message = string.Format("Segment Fine Correction Min: {0,-7:f4}", corrFineMin);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
					message = string.Format("Segment Fine Correction Max: {0,-7:f4}", corrFineMax);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredInfo, message);
				}

				// Check for instrument and measurement errors.
				retVal = !MxgUtilities.checkInstErrors(mDut) && retVal;
				retVal = !CheckPmErrors(mPowerSensor) && retVal;

				if (retVal)
				{
					// Post-processing order: normalize the magnitudes, derive phase from
					// magnitudes and frequencies, then offset the phase, each over the first
					// freqCent_i entries.
					NormalizeToCenter(correctionArray_RfFlatnessMag, freqCent_i);
					PhaseApproximation(arrayFloRegionFreqs_Hz,
						correctionArray_RfFlatnessMag, freqCent_i,
						correctionArray_RfFlatnessPhase);
					OffsetToCenter(correctionArray_RfFlatnessPhase, freqCent_i);

					double dummy = 0.0;

					// Plots the value against the index in this band's magnitude and phase curves.
					for (int i = 0; i < freqCent_i; i++)
					{
						dummy = i;
						GraphingService.AddPointToCurve(graphPropertiesMagnitude, rfFlatnessCurvesMagnitude[bandI], dummy, correctionArray_RfFlatnessMag[i]);
						GraphingService.AddPointToCurve(graphPropertiesPhase, rfFlatnessCurvesPhase[bandI], dummy, correctionArray_RfFlatnessPhase[i]);
					}

					// Store in the File Location Calibration Array
					GetCalArrayForReadWriteLocal(arrayName_RfFlatCorrectionMag);
					// Only the first freqCent_i entries are written, so the stored array length
					// matches the number of points measured.
					MxgUtilities.initList(writeArray, freqCent_i, 0.0);
					writeArray = correctionArray_RfFlatnessMag.GetRange(0, freqCent_i);
					mDut.WriteCalArray(arrayName_RfFlatCorrectionMag, writeArray);

					GetCalArrayForReadWriteLocal(arrayName_RfFlatCorrectionPhase);
					MxgUtilities.initList(writeArray, freqCent_i, 0.0);
					writeArray = correctionArray_RfFlatnessPhase.GetRange(0, freqCent_i);
					mDut.WriteCalArray(arrayName_RfFlatCorrectionPhase, writeArray);
					mDut.OperationComplete();
				}
				else
				{
					// On failure nothing is written for the band, and the last carrier frequency
					// is logged.
					freqRef_Hz = freqCw_Hz / 1e6;
					message = "Error During IQ Channel Flatness PM2 Fine at CW Freq: " + freqRef_Hz.ToString(CultureInfo.InvariantCulture) + " MHz";
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.RequiredError, message);
				}
				// One progress step per band.
				IncrementProgress();
			}

			// Reset the instrument and delete the calibration waveform.
			mDut.Reset();
			// The instrument is reset before the calibration waveform is deleted from memory.
			message = "MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'";
			mDut.WriteDevice(message);

			// The arrays are refreshed from RAM only when no error and no abort occurred in any
			// band.
			retVal = !MxgUtilities.checkInstErrors(mDut) && retVal && !AbortRequested;
			if (retVal)
			{
				message = "REFRESHing the calibration arrays from RAM to FW.";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, message);
				mDut.RefreshCals();
				mDut.OperationComplete();
			}

			// Logs the result and closes the section opened at method entry.
			LogSectionStatus(sectionName, retVal);
			LogSectionDelimeter(sectionName, "End");
			IncrementProgress();
			return retVal;
		}

        /// <summary>
        /// Makes a measurement using the power meter setup in this calibration.
        /// </summary>
        /// <param name="freq">Frequency of the measurement in Hz.</param>
        /// <returns>Power measurement in dBm.</returns>
        protected double MeasPowerDbm(double freq)
        {
            // The frequency is clipped to the sensor range and passed to MakeMeas in MHz. A failed
            // reading is logged and retried once after the sensor's status and error queue are
            // cleared; a second failure sets Status to Error, stores its message for UserCleanup's
            // report, and rethrows.
            double result = -999.0;
            double localFreq_Hz = 0.0;

            try
            {
                localFreq_Hz = MiscUtils.clip(freq, mMinSensorFreq_Hz, mMaxSensorFreq_Hz);
                result = mPowerMeterMeas.MakeMeas(localFreq_Hz / 1e6);
            }
            catch (Exception e)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, e.ToString());
                try
                {
                    mPowerSensor.ClearStatus();
                    mPowerSensor.ClearErrorQueue();
                    localFreq_Hz = MiscUtils.clip(freq, mMinSensorFreq_Hz, mMaxSensorFreq_Hz);
                    result = mPowerMeterMeas.MakeMeas(localFreq_Hz / 1e6);
                }
                catch (Exception f)
                {
                    Status = PrimaryOutcome.Error;
                    mFwErrorMessage = f.Message;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, f.ToString());
					throw f;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true when the sensor's error queue is not empty, logging and draining each entry
        /// until the reply is exactly "+0,No error"; any other text counts as an error. Callers
        /// negate the result before ANDing it into their own.
        /// </summary>
        protected virtual bool CheckPmErrors(IPowerSensor pm)
        {
            bool result = false;
            string error = pm.GetError();

            if (error != "+0,No error")
            {
                result = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "Power Meter Errors Found:");
                while (error != "+0,No error")
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, error);
                    error = pm.GetError();
                }
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "No Power Meter Errors Found.");
            }
            return result;
        }

        /// <summary>
        /// Prepares ten magnitude curves, one per band as used by MeasRfFlatnessFinePM, each with a
        /// fixed colour, the OPlus symbol and a band-numbered label. The x axis runs over indices
        /// 0–350 and y auto-scales; curves must have room for ten entries.
        /// </summary>
        protected virtual void CreateRfMagnitudeFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Title, string Name)
        {
            Color[] colorArray = new Color[] { Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta  };

            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = colorArray[0];
            curves[0].SymbolType = SymbolType.OPlus;
            curves[0].Label = "BB: RF FLATNESS MAGNITUDE 0";

            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = colorArray[1];
            curves[1].SymbolType = SymbolType.OPlus;
            curves[1].Label = "BB: RF FLATNESS MAGNITUDE 1";

            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = colorArray[2];
            curves[2].SymbolType = SymbolType.OPlus;
            curves[2].Label = "BB: RF FLATNESS MAGNITUDE 2";

            curves[3] = GraphingService.GetCurveProperties();
            curves[3].Color = colorArray[3];
            curves[3].SymbolType = SymbolType.OPlus;
            curves[3].Label = "BB: RF FLATNESS MAGNITUDE 3";

            curves[4] = GraphingService.GetCurveProperties();
            curves[4].Color = colorArray[4];
            curves[4].SymbolType = SymbolType.OPlus;
            curves[4].Label = "BB: RF FLATNESS MAGNITUDE 4";

            curves[5] = GraphingService.GetCurveProperties();
            curves[5].Color = colorArray[5];
            curves[5].SymbolType = SymbolType.OPlus;
            curves[5].Label = "BB: RF FLATNESS MAGNITUDE 5";

            curves[6] = GraphingService.GetCurveProperties();
            curves[6].Color = colorArray[6];
            curves[6].SymbolType = SymbolType.OPlus;
            curves[6].Label = "BB: RF FLATNESS MAGNITUDE 6";

            curves[7] = GraphingService.GetCurveProperties();
            curves[7].Color = colorArray[7];
            curves[7].SymbolType = SymbolType.OPlus;
            curves[7].Label = "BB: RF FLATNESS MAGNITUDE 7";

            curves[8] = GraphingService.GetCurveProperties();
            curves[8].Color = colorArray[8];
            curves[8].SymbolType = SymbolType.OPlus;
            curves[8].Label = "BB: RF FLATNESS MAGNITUDE 8";

            curves[9] = GraphingService.GetCurveProperties();
            curves[9].Color = colorArray[9];
            curves[9].SymbolType = SymbolType.OPlus;
            curves[9].Label = "BB: RF FLATNESS MAGNITUDE 9";			
            
            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Magnitude";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0;
			graph.XAxisMax = 350;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
			
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
            GraphingService.PlotCurveOnGraph(graph, curves[3]);
            GraphingService.PlotCurveOnGraph(graph, curves[4]);
            GraphingService.PlotCurveOnGraph(graph, curves[5]);
            GraphingService.PlotCurveOnGraph(graph, curves[6]);
            GraphingService.PlotCurveOnGraph(graph, curves[7]);
            GraphingService.PlotCurveOnGraph(graph, curves[8]);
            GraphingService.PlotCurveOnGraph(graph, curves[9]);
        }

        /// <summary>
        /// Same layout as the magnitude graph, with phase in radians on the y axis and ten curves
        /// labelled by band.
        /// </summary>
        protected virtual void CreateRfPhaseFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Name, string Title)
        {
			Color[] colorArray = new Color[] { Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta  };

            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = colorArray[0];
            curves[0].SymbolType = SymbolType.OPlus;
            curves[0].Label = "BB: RF FLATNESS PHASE 0";

            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = colorArray[1];
            curves[1].SymbolType = SymbolType.OPlus;
            curves[1].Label = "BB: RF FLATNESS PHASE 1";

            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = colorArray[2];
            curves[2].SymbolType = SymbolType.OPlus;
            curves[2].Label = "BB: RF FLATNESS PHASE 2";

            curves[3] = GraphingService.GetCurveProperties();
            curves[3].Color = colorArray[3];
            curves[3].SymbolType = SymbolType.OPlus;
            curves[3].Label = "BB: RF FLATNESS PHASE 3";

            curves[4] = GraphingService.GetCurveProperties();
            curves[4].Color = colorArray[4];
            curves[4].SymbolType = SymbolType.OPlus;
            curves[4].Label = "BB: RF FLATNESS PHASE 4";

            curves[5] = GraphingService.GetCurveProperties();
            curves[5].Color = colorArray[5];
            curves[5].SymbolType = SymbolType.OPlus;
            curves[5].Label = "BB: RF FLATNESS PHASE 5";

            curves[6] = GraphingService.GetCurveProperties();
            curves[6].Color = colorArray[6];
            curves[6].SymbolType = SymbolType.OPlus;
            curves[6].Label = "BB: RF FLATNESS PHASE 6";

            curves[7] = GraphingService.GetCurveProperties();
            curves[7].Color = colorArray[7];
            curves[7].SymbolType = SymbolType.OPlus;
            curves[7].Label = "BB: RF FLATNESS PHASE 7";

            curves[8] = GraphingService.GetCurveProperties();
            curves[8].Color = colorArray[8];
            curves[8].SymbolType = SymbolType.OPlus;
            curves[8].Label = "BB: RF FLATNESS PHASE 8";

            curves[9] = GraphingService.GetCurveProperties();
            curves[9].Color = colorArray[9];
            curves[9].SymbolType = SymbolType.OPlus;
            curves[9].Label = "BB: RF FLATNESS PHASE 9";
			
            graph.Name = Name;
            graph.Title = Title;
            graph.YAxisLabel = "Phase (rad)";
            graph.XAxisLabel = "Cal Point Index";
            graph.XAxisMin = 0;
			graph.XAxisMax = 350;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
			
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
            GraphingService.PlotCurveOnGraph(graph, curves[3]);
            GraphingService.PlotCurveOnGraph(graph, curves[4]);
            GraphingService.PlotCurveOnGraph(graph, curves[5]);
            GraphingService.PlotCurveOnGraph(graph, curves[6]);
            GraphingService.PlotCurveOnGraph(graph, curves[7]);
            GraphingService.PlotCurveOnGraph(graph, curves[8]);
            GraphingService.PlotCurveOnGraph(graph, curves[9]);
        }
    }
}
