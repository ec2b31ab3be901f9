namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using Agilent.CalTest.ModuleCommon;
    using System.Collections.Generic;
    using System.Drawing;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMDeveloper.ComponentModel.Common;
    using Agilent.TMDeveloper.ComponentModel.Data;
    using Agilent.TMDeveloper.ComponentModel.Services;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.ComponentModel.Design;
    using Agilent.TMFramework.ComponentModel.Common;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.Gondor.Base;
    
    /// <summary>
    /// Provide instrument adjustment utility functions
    /// </summary>
    [CalTestAlgorithm(425, "uWave High Band Absolute Power Calibration", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.ByAbortOperation)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class UwaveHighBandAbsolutePower : MxgAdjustmentBase
    {
		private const int REFATTEN = -1;
		private const int MWREFATTEN = 0;
        private const int MAX_NUM_CAL_ELEMENTS = 500;
		/******************Data Structures*****************/
		/* Meas Obj section        **********
		   This includes meas objs, filters, etc. 
		   This section must always be present
		*/
		#region Meas Obj section

        [Resource(ResourceKind.Submodule, "MM")]
        protected IPowerSensor mPowerSensor; 
		
		// meas objects
        protected PowerMeterMeas mPMMeasObj;  	
		protected DacSetting mAlcRefDacSettingObj;
		protected AbusMeas mIntV, mDetV;
		
        // calibration

		protected List<double> mRfChainIndexArray, mMeasuredMIDVPowerAnalog, mAlcRefDacMIDVAnalogArray, mAlcRefDacMIDVDigitalArray, mAlcRefDacMIDVAmArray,
		 mMeasuredMIDVPowerAm, mMeasuredMIDVPowerDigital = new List<double>(), mAttenBypass = new List<double>(), mDigitalDeltaArray = new List<double>();

        private double mOpampBand;
        protected List<double> mAtten0db, mAtten5db;
		protected List<List<double>> mALCSelection;      
        protected List<String> mDetVAtMidV = new List<String>();
		
		
		/* configuration vars */
        protected double mMaxFreq_MHz;        					// determine maximum frequency
        protected int mFreqIndexCount;
        protected int mNumAttenStepsToCal;
        protected int mRefAtten;
        protected bool mPassStatus = true;
		#endregion
		
		
		#region Constructors
		/// <summary>
		/// Default constructor required to support designer serialization.
		/// DO NOT USE THIS DIRECTLY!
		/// </summary>
		public UwaveHighBandAbsolutePower(System.ComponentModel.IContainer container) : base(container)
		{
		}
		
		/// <summary>
		/// Public constructor
		/// </summary>
		public UwaveHighBandAbsolutePower() : base()
		{
		}
		#endregion
		
		#region Operation (assemble, setup, run, cleanup, dispose) methods
		/// <summary>
		/// Called to invoke custom code when this diagnostic is assembled under an executive
		/// </summary>
		protected override void UserAssemble()
		{
			base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "MM", typeof(IPowerSensor));
		}

		/// <summary>
		/// Called to invoke custom code just prior to execution
		/// </summary>
		protected override void UserSetup()
		{
			bool rtnval=false;
			
			
			base.UserSetup();
			CalibrationBegin();
			// resetting
			mDut.Reset();
			mPowerSensor.Reset();
            mDut.DigModState = false;
            Status = PrimaryOutcome.Pass;
			
			// clear error queue
			mDut.RFState = false;
			mDut.ClearErrorQueue();

		    // configure MM
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1;
						
            rtnval = false;
            const int kCalFrequency_MHz = 450;  // for nominal settings
			
			// create meas objs
            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup",
                            -99, rtnval, kCalFrequency_MHz);
			
			// int and det V
			IntDacAbus();
		}
		
		/// <summary>
		/// Called to invoke custom code when user executes
		/// </summary>
		/// <param name="vars"></param>
		/// <returns></returns>
		public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
		{
			bool success = true;
			bool successFlag = false;
			string rspStr = "";
			double curfreq = 0;
            int totalCalSteps;
			
			/* set things back to nominal */
			mDut.Amplitude_dBm = 10.0;
			mDut.RFState = false;
			mDut.Frequency_MHz = 2000;
			mDut.AlcOpen = false;
			
			mDut.SetAtten(0);
			mDut.AttenHoldState = true;
            mMaxFreq_MHz = mDut.MaxFrequency_MHz;

			// Zeroing happens while RF is still off, so the zero does not include DUT output; RF
			// is enabled right after.
			mPowerSensor.ZeroMeter();

			mDut.RFState = true;
			GetCalArrays();
			
            int totalActiveFreqPoints = 0;
            // Chain index entries are in kHz and divided as doubles, so 2450500 gives 2450.5 MHz.
            // Only entries after the first that differ from their predecessor and lie at or below
            // the maximum are counted.
            for(int i=0; i<mRfChainIndexArray.Count; i++)
            {
                curfreq = mRfChainIndexArray[i]/1000;
                if ((i > 0) && (curfreq <= mMaxFreq_MHz))
                {
                    if (mRfChainIndexArray[i] != mRfChainIndexArray[i - 1])
                        totalActiveFreqPoints += 1;
                }           
            }
            // Two attenuator passes are counted per active point, so 120 active points give 240
            // steps.
            totalCalSteps = totalActiveFreqPoints * mNumAttenStepsToCal;
            SetProgressBarTotalSteps(totalCalSteps);

			//setting the ALC Selection
			DefaultALCSelection();

            // mRefAtten is 0 here, as set in GetCalArrays.
            successFlag = FillRefPathNomVPowerArray(mRefAtten);

			if (AbortRequested)
				return Status;
			// Both fill methods report failure through Status, which is what is checked here.
			if (Status == PrimaryOutcome.Fail)
			{
                rspStr = "FillRefPathNomVPowerArray  -> Failed";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, rspStr);
				return Status;
			}

            // Send the modified array to the calibration machine
            if (mDut.IsuWave)
                WriteModifiedArrayToDut("MW: ALC REF DAC MIDV ANALOG");
            else
                WriteModifiedArrayToDut("RF: ALC REF DAC MIDV POWER");
            rspStr = "Writing the calibration array to RAM: RF: ALC REF DAC MIDV POWER";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, rspStr);

            /* Attenuator correction */
            IXYGraphProperties atten5Graph;
            CreateGraph("Attenuator Correction", "Correction Value (dB)",
                            mDut.MinFrequency_MHz, mDut.MaxFrequency_MHz, out atten5Graph);
            IXYCurveProperties atten5Curve = CreateCurve("MW: ATTEN 5DB");
            GraphingService.PlotCurveOnGraph(atten5Graph, atten5Curve);
				    	
			successFlag = FillAttenFlatCorrArray(mAtten5db, 5, "MW: ATTEN 5DB", false, 
                atten5Curve, atten5Graph);
            if (AbortRequested)
                return Status;
			if (Status == PrimaryOutcome.Fail)
			{
                rspStr = "FillAttenFlatCorrArray : 5 dB Attenuation -> Failed";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, rspStr);
				return Status;
			}
			RestoreALCSelection();

            return Status;
            
		}
		
		private void RestoreALCSelection()
		{
		}
		
		#region Calibration Process methods
        /// <summary>
		/// Initializes Ref DAC and Abus measurements
		/// All parameters are use defaults
		/// </summary>
		public void IntDacAbus()
		// this "Ref DAC" is actually the RefDac vs ALC output setting.
		// the default settings object was removed so that
		// a cal setting(s) variable can be passed easily
		{			
		    // reference dac setting			
			double settingValue = 0x8000;   // overwritten later
            double settingLowerLimit = 0;
            double settingUpperLimit = 0xFFFF;
            double settingResolution = 1;

            // The DAC setting spans 0 to 0xFFFF in steps of 1, and its upper limit also caps the
            // servo loop below.
            mAlcRefDacSettingObj = new DacSetting(mDut, "MW: ALC_LVL_DAC", 
                settingValue, settingLowerLimit, settingUpperLimit, settingResolution);
                        
            mIntV = new AbusMeas(mDut, "MW: INT_OUT", 0, 1, 1, 100);
            mDetV = new AbusMeas(mDut, "MW: DET_LVL", 0, 1, 1, 100);
		}
		
		/// <summary>
		/// Gets the calibration arrays 
		/// </summary>
		protected void GetCalArrays()
		{
            // Only the MIDV ANALOG DAC array and the 5 dB attenuator array are fetched read-write,
            // since this calibration changes them. MIDV POWER is read-only and serves as the
            // target power. The fill methods read these lists, so this must run before them.
            mRfChainIndexArray = GetCalArrayForRead("MW: RF CHAIN INDEX");
            mMeasuredMIDVPowerAnalog = GetCalArrayForRead("MW: ALC REF DAC MIDV POWER");
            mAlcRefDacMIDVAnalogArray = GetCalArrayForReadWrite("MW: ALC REF DAC MIDV ANALOG");
            mAtten5db = GetCalArrayForReadWrite("MW: ATTEN 5DB");
            mAlcRefDacMIDVAmArray = GetCalArrayForRead("MW: ALC REF DAC MIDV AM");
            mMeasuredMIDVPowerAm = GetCalArrayForRead("MW: ALC AM MIDV DELTA");

            mRefAtten = 0;
            mNumAttenStepsToCal = 2;

            // Every array is indexed with the same i up to this count, so each must be at least as
            // long as the chain index array.
            mFreqIndexCount = mRfChainIndexArray.Count;
		}
		
		private void DefaultALCSelection()
		{
		}

		protected override void UserCleanup()
		{
			// allow all other commands to complete
			mDut.OperationComplete();
			mDut.Reset();
			mPowerSensor.Reset();
			CalibrationEnd();
			
			base.UserCleanup();
		}
		#endregion
		
		#region Diagnostic helper methods
        /* 
		Since the Ref DAC setting is both an input and an output 
		(a single cal value is read, optimized during the measurement, 
		and then the optimized value is written into the "vs Power" array), 
		a cal setting cannot be created. There's not point in having the
		setting interface anyway, since the optimized value is not applied to
		the instrument by the setting (instead it's written to the array.)
		So we just get the "vs Power" cal array and do all the reading and writing
		within the loop.
		*/
        /// <summary>
        /// calls the function to find the Reference Path Nominal V Power
        /// <returns></returns>
        /// </summary>
		private bool FillRefPathNomVPowerArray(int attenValue)
		{
            double curfreq = 0;
			double lastfreq = 0;
			double newPowerValue = 0;
			double settingsPowerValueLowerlimit = 0, settingsPowerValueUpperlimit = 0;
			double fltPowerValue = 0;
			int intPowerValue = 0;
			string txtAnaOrDig = "Bypass";
			string strResult = "";
			bool success = true;
			double tempPwr;
            const double kTolerance = 0.01;


			mPowerSensor.TriggerMode = "FreeRun";
			// Amplitude is the negated attenuation, so with a reference attenuation of 0 the
			// points are taken at 0 dBm.
			mDut.Amplitude_dBm = -attenValue;

			/* input preparation */
			mDut.AttenHoldState = true;
            strResult = "\nIdx\tFreq(MHz)\tRef Dac\tPower At Nom Vernier";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, strResult);
			
			
			IXYGraphProperties nomVerGraph;
			CreateGraph("Absolute Amplitude of Mid Vernier", "midVpower (dB)",
								mDut.MinFrequency_MHz, mDut.MaxFrequency_MHz, out nomVerGraph);
			IXYCurveProperties nomVerCurve = CreateCurve("RF: ALC REF DAC MIDV POWER");
			GraphingService.PlotCurveOnGraph(nomVerGraph, nomVerCurve);
			
			int numSamp;
			// loop
			for (int i = 0; i < mFreqIndexCount; i++)
			{
				curfreq = mRfChainIndexArray[i]/1000;
				numSamp = 0;
				// Consecutive entries with the same frequency copy the previous power and DAC
				// instead of remeasuring. Entries at or below 50 MHz or above the DUT maximum are
				// left as read. The first entry must not be 0, since it would match lastfreq's
				// start value and copy from index -1.
				if (curfreq == lastfreq)
				{
					mMeasuredMIDVPowerAnalog[i] = mMeasuredMIDVPowerAnalog[i-1];
					mAlcRefDacMIDVAnalogArray[i] = mAlcRefDacMIDVAnalogArray[i-1];
				}
				else if (curfreq <= mMaxFreq_MHz && curfreq > 50)
				{
					try
					{
                        // set frequency
                        mDut.Frequency_MHz = curfreq;

                        mPowerSensor.Frequency_MHz = curfreq;
                        // set up the dut
                        if (curfreq > 5)
                        {
                            mDut.SetALCSpeedUp(true);
                        }
                        
                        // get the reference dac estimate at nominal vernier from the previous sweep
						fltPowerValue = mAlcRefDacMIDVAnalogArray[i];
						// The latch gets the stored value rounded to the nearest integer, with
						// halves going to the even integer.
						intPowerValue = Convert.ToInt32(fltPowerValue);
						
                        // write refdac
                        mDut.WriteLatch("RF: ALC_REF_DAC", intPowerValue);
						
						MxgUtilities.attenControl(mDut, attenValue);
						
						// OK, we're all ready to do the measurements and array manipulation.
                        newPowerValue = mAlcRefDacMIDVAnalogArray[i];
						mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVAnalogArray[i]);
						MiscUtils.sleep(10);
						// An unleveled ALC throws to the catch below, which marks failure and
						// moves on without updating lastfreq or progress.
						if (mDut.unleveled)
						{
                            Status = PrimaryOutcome.Fail;
                            throw new Exception("Dut unleveled at NomVernier .....FAIL");
						}
                        // Each pass measures the output and stops if it is within 0.01 dB of the
                        // stored mid-vernier power. Otherwise it moves the DAC 900 counts per dB
                        // of error in the opposite direction, clipped to 0 through the setting's
                        // upper limit. For example, reading 0.2 dB high lowers the DAC by 180.
                        // After ten corrections the last applied value is kept whether or not it
                        // converged.
                        do
                        {
                            MiscUtils.sleep(10);
                            tempPwr = MiscUtils.pround(mPMMeasObj.MakeMeas(curfreq), -3);
                            if (Math.Abs(tempPwr - mMeasuredMIDVPowerAnalog[i]) < kTolerance)
                                break;
                            // The subtraction assumes that output power rises with the DAC value.
                            newPowerValue = MiscUtils.clip(newPowerValue - ((tempPwr - mMeasuredMIDVPowerAnalog[i]) * 900),
                                0, mAlcRefDacSettingObj.SettingUpperLimit);
                            mAlcRefDacSettingObj.ApplySetting(newPowerValue);
                            numSamp += 1;
                        } while (numSamp < 10);
                        mAlcRefDacMIDVAnalogArray[i] = newPowerValue;

                        GetLimits(curfreq, out settingsPowerValueLowerlimit, out settingsPowerValueUpperlimit);
                        // A pass requires only a DAC value inside GetLimits and a leveled ALC;
                        // power convergence itself is not checked here.
                        if (mAlcRefDacMIDVAnalogArray[i] < settingsPowerValueLowerlimit
                            || mAlcRefDacMIDVAnalogArray[i] > settingsPowerValueUpperlimit
                            || mDut.unleveled)
                        {
                            Status = PrimaryOutcome.Fail;
                            mPassStatus = false;
                            success = false;

                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic,
                                txtAnaOrDig + "Power at nom Vernier is " +
                                mMeasuredMIDVPowerAnalog[i] + " dBm,  Ref Dac: " +
                                mAlcRefDacMIDVAnalogArray[i] + "at " + mRfChainIndexArray[i] + " MHz is out of bounds --> FAIL\n");
                        }
                        else
                        {
                            curfreq = mRfChainIndexArray[i] / 1000;
                            strResult = i + "\t" + curfreq.ToString("F2") + " MHz\t" +
                                mAlcRefDacMIDVAnalogArray[i] + "\t\t" + mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm" +
                                "\tLL: " + settingsPowerValueLowerlimit.ToString("F3") + "\tUL: " + settingsPowerValueUpperlimit.ToString("F3");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, strResult);

                            success = true;
                        }
                        
						GraphingService.AddPointToCurve(nomVerGraph, nomVerCurve, curfreq,
                            mAlcRefDacMIDVAnalogArray[i], success);
						UpdateFrequencyIndexedResult("RF: ALC REF DAC MIDV POWER", 
                            mRfChainIndexArray[i], mAlcRefDacMIDVAnalogArray[i], "DAC Value", 
                            settingsPowerValueUpperlimit, settingsPowerValueLowerlimit);

                        PauseService.Check(this);
						
						// Increment progress
						IncrementProgress();
						
						// lastfreq advances only after a completed point, so a duplicate of a
						// failed point is measured again.
						lastfreq = curfreq;
					}
					catch(Exception exc)
					{
						Status = PrimaryOutcome.Fail;
						mPassStatus = false;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, exc.Message);
					}
				}
			}
			// Returns the shared mPassStatus, which is cleared on failure and never set back to
			// true here.
			return mPassStatus;
		}

        /// <summary>
        /// The same window of 10000 to 46000 DAC counts applies at every frequency; the frequency
        /// argument is not used.
        /// </summary>
        private void GetLimits(double freq_MHz, out double minPassVal, out double maxPassVal)
        {
            minPassVal = 10000;
            maxPassVal = 46000;
        }
        private double RefDacSanity(int i)
        {
            double deltaRefdac;
            double extrapolatedPowerValue;

            deltaRefdac = mAlcRefDacMIDVAnalogArray[i] - mAlcRefDacMIDVAnalogArray[i - 1];
            if (deltaRefdac == 0)
                extrapolatedPowerValue = mMeasuredMIDVPowerAnalog[i - 1];
            else
                extrapolatedPowerValue = mMeasuredMIDVPowerAnalog[i - 1] + (deltaRefdac) / 800;
            return extrapolatedPowerValue;
        }
        
		/// <summary>
		/// Measures attenuator error and applies a correction factor for each attenuator step.
		/// </summary>
		/// <param name="attenuatorStep">The collection of attenuator correction values (<b>output</b>).</param>
        /// <param name="attenValue">Attenuator step value [dB].</param>
		/// <param name="arrayName">Cal array name for reading and writing the correction values.</param>
		/// <returns></returns>
		protected virtual bool FillAttenFlatCorrArray(List<double> attenuatorStep, int attenValue, string arrayName, bool enableDigitalMode,
            IXYCurveProperties curve, IXYGraphProperties graph)
		{
            double curfreq = 0;
            double lastfreq = 0;
            string setBand;
            // The step correction window is -3 to 3 dB when IsuWave is set, 0 to 12 dB otherwise.
            double highLimit = (mDut.IsuWave) ? 3 : 12;
            double lowLimit = (mDut.IsuWave) ? -3 : 0;
            double measuredPowerMeterValue = 0;
            double measuredOutputLevel_dBm = 0;
            string strResult = "";
            bool successFlag = true;

            mDut.Frequency_MHz = mRfChainIndexArray[0];
            setBand = attenValue + " dB";
            mPowerSensor.TriggerMode = "FreeRun";
            // Amplitude is set to the negated step, for example -5 dBm for the 5 dB pass, with the
            // attenuator held at that step.
            mDut.Amplitude_dBm = -attenValue;

            // prepare hardware
            mDut.AttenHoldState = true;
            mDut.WriteDevice("POW:ATT " + attenValue.ToString());
            
            strResult = "\nIdx\tFreq(MHz)\tAtten(dB)\tMeas Pwr(dBm)\tRef (dBm)\tAtten Step(dB)\tRef DAC";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, strResult);
			// run loop
			for(int i = 0; i < mFreqIndexCount; i++)
			{
                curfreq = mRfChainIndexArray[i] / 1000;
					if ( curfreq == lastfreq )
					{
						attenuatorStep[i] = attenuatorStep[i-1]; // NO-OP
					}
					else if (curfreq <= mMaxFreq_MHz && curfreq > 50)
					{
						mDut.Frequency_MHz = curfreq;					// set frequency
						mPowerSensor.Frequency_MHz = curfreq;        	// set frequency
						// The DAC found by FillRefPathNomVPowerArray is applied here, so that
						// method must run first and both measurements share the same ALC
						// reference.
						mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVAnalogArray[i]);   	        // access the middle of the frequency table	
						
						// conduct the measurement
						MxgUtilities.attenControl(mDut, attenValue);
						
                        mDut.OperationComplete();
                        if (mDut.unleveled)
                        {
                            Status = PrimaryOutcome.Fail;
                            strResult = "Ind #:" + i.ToString() + "Freq: " + curfreq.ToString() + " MHz --> ALC Unleveled";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, strResult);
                            successFlag = false;
                        }

                        // Measure
                        if ((curfreq - lastfreq) <= 1)
                            MiscUtils.sleep(100);   // added for MxG 9.3
                        // The sleep above adds settling only when the frequency moved 1 MHz or
                        // less since the last measured point.
                        measuredPowerMeterValue = mPMMeasObj.MakeMeas(curfreq);
                        // Adding the attenuation back gives the output level before the step, and
                        // the correction is the reference power minus that. For example, a
                        // reference of 8.200 dBm and a meter reading of 3.150 dBm at 5 dB give an
                        // output of 8.150 and a correction of +0.050 dB.
                        measuredOutputLevel_dBm = measuredPowerMeterValue + attenValue;
                        attenuatorStep[i] = MiscUtils.pround(mMeasuredMIDVPowerAnalog[i] - measuredOutputLevel_dBm, -3);

                        if (attenuatorStep[i] < lowLimit || attenuatorStep[i] > highLimit)
                        {
							Status = PrimaryOutcome.Fail;
                            strResult = attenValue + " dB attenuator step correction " + attenuatorStep[i] +
                                " dB at " + mRfChainIndexArray[i] + " MHz is out of bounds --> FAIL";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, strResult);
							successFlag = false;
						}
						else
						{
                            measuredOutputLevel_dBm = mRfChainIndexArray[i] / 1000;
                            strResult = i + "\t" + measuredOutputLevel_dBm.ToString("F3") +
                                " MHz\t" + attenValue + " dB\t\t" + measuredPowerMeterValue.ToString("F3") + " dBm\t" +
                                mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t" + attenuatorStep[i].ToString("F3") + "dB\t\t" +
                                mAlcRefDacMIDVAnalogArray[i];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Flatness, strResult);
						    successFlag = true;
						}
						
                        GraphingService.AddPointToCurve(graph, curve, curfreq, attenuatorStep[i], successFlag);
                        UpdateFrequencyIndexedResult(arrayName, curfreq, attenuatorStep[i], "DB");

						// On abort the loop ends before the point is counted as done.
						if (AbortRequested)
                        {
                            break;
                        }
						
						// Increment progress
						IncrementProgress();
					
						lastfreq = curfreq;
				
                        // With ReturnImmediatelyUponFailure set, the first failing point stops the
                        // sweep, and the remaining entries keep their read values.
                        if (Status == PrimaryOutcome.Fail && ReturnImmediatelyUponFailure)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Mnemonic, "Return Immediately Upon Failure Flag is set.  Test will now abort!");
                            break;
                        }
                    }
				}
			
            // This method does not change mPassStatus, so its failures show only in Status.
            return mPassStatus;
        }

        /// <summary>
        /// Creates XY graph properties and sets axis parameters
        /// </summary>
        /// <param name="title">The title of the graph.</param>
        /// <param name="label">The Y-axis label.</param>
        /// <param name="calStartFreq_MHz">Starting frequency of the cal step [MHz].</param>
        /// <param name="calStopFreq_MHz">Stop frequency of the cal step [MHz].</param>
        /// <param name="graph">The resulting graph properties object.</param>
        protected void CreateGraph(string title, string label, double calStartFreq_MHz, 
            double calStopFreq_MHz, out IXYGraphProperties graph)
        {
            // The X axis is fixed to the calibration range while the Y axis autoscales.
            graph = GraphingService.GetGraphProperties();
            graph.Name = title;
            graph.Title = title;
            graph.YAxisLabel = label;
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = true;
            graph.SymbolTypeAutoMode = true;
            graph.LedgendPosition = LedgendPosition.Top;
            graph.FirstAutoSymbol = SymbolType.NoSymbol;
        }

        /// <summary>
        /// Creates an XY curve for the graph
        /// </summary>
        /// <param name="curveName">The name of the curve</param>
        /// <returns></returns>
        protected IXYCurveProperties CreateCurve(string curveName)
        {
            IXYCurveProperties curve = GraphingService.GetCurveProperties();
            // Points flagged as failing are drawn in red.
            curve.YDataLimitViolationColor = Color.Red;
            curve.Label = curveName;
            curve.SymbolType = Agilent.Gondor.Base.SymbolType.NoSymbol;
            return curve;
        }
		#endregion

		#endregion

	}
}
