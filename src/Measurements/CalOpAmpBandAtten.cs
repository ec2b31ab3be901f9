#define OAB_SCALE

using System;
using System.ComponentModel;
using System.Collections.Generic;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using CommonTypes = Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// Calibrates the op amp band attenuator.
	/// </summary>
	[DesignerCategory("Code")]
	[CalTestAlgorithmAttribute(126, "Op Amp Band Attenuator Calibration")]
	public class CalOpAmpBandAtten : MxgAdjustmentBase

	{
		public CalOpAmpBandAtten(System.ComponentModel.IContainer container)
			: base(container)
		{
		}

		public CalOpAmpBandAtten() : base()
		{

		}

		const int MAX_NUM_CAL_ELEMENTS = 500;
		const int NUM_CRITICAL_ATTEN_COMBOS = 19;
		const int NUM_ATTEN_COMBOS = 28;
		const int ATTEN_STEP_MAX = 26;
		const int ATTEN_STEP_MIN = 1;
		const int ATTEN_SELECTION_POINTS = 180;
		const int CROSSCAL_ATTEN_STEP = 0;
		const int REFERENCE_AMPLITUDE = 5;
		const int CURVES_PER_GRAPH = 8;

		[Resource(ResourceKind.Analyzer, "SA")]
		private ISpectrumAnalyzer mSA;

		private double mOpampBand;

		private List<double> mFreqIndexArray = new List<double>(MAX_NUM_CAL_ELEMENTS);
		private List<double> mLowXcalData = new List<double>();
		#region basic module run-time functions

		protected override void UserAssemble()
		{
			// submodule management services
			base.UserAssemble();

			// cast the submodules into their expected types
			mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);

		}

		protected override void UserSetup()
		{
			base.UserSetup();

			CalibrationBegin();

			//Extend the overrange limit
			mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
			mDut.WriteCal("RF: RF BANDCROSS", 2, 12000d);
			mDut.RefreshCals();
		}

		protected override void UserCleanup()
		{
			//Restore the bandcross
			mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);
			mDut.RefreshCals();
			mDut.FlushCal();
			mDut.Reset();
			mSA.Preset();
			CalibrationEnd();
			base.UserCleanup();
		}

		public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
		{
			double maxCalibratedFreqInHz = 0;

			List<double> opAmpBandAttenCorrOffsetHz = new List<double>();

			int numOfFreqPoints = 0;

			int arraySize;
			Status = PrimaryOutcome.Failed;

			maxCalibratedFreqInHz = GetCalArrayForRead("RF: RF BANDCROSS")[2] * 1000;

			int numCalValues = mDut.GetCalArraySize("RF: OPAMP ATTEN SELECTION");
			List<double> attenSelectionArrayHz = new List<double>();
			for (int i = 0; i < numCalValues; ++i)
				attenSelectionArrayHz.Add(255);

			mFreqIndexArray = GetCalArrayForRead("RF: OPAMP CHAIN INDEX");
			numOfFreqPoints = mFreqIndexArray.Count;
			MiscUtils.convertFreqArrayToHz(mFreqIndexArray, numOfFreqPoints);

			for (int i = 0; i < numOfFreqPoints; i++)
			{
				mLowXcalData.Add(0);
			}

			int numFreqSections = mFreqIndexArray.IndexOf(mFreqIndexArray[mFreqIndexArray.Count - 1]) + 1;
			SetProgressBarStepsForPercentage(numFreqSections + 2, 90);
			IncrementProgress();
			const int mSABandMin = 10;
			const int mSABandMax = 0;
			var calSAMeas = new CommonTypes.SpecAnalyzerMeas(mSA, 
				"ATTENUATOR CAL", 
				0, 
				mSABandMin, 
				mSABandMax, 
				false,// no log plot
				"Off", 
				"Normal");

			bool saSetUp = setupSaForAdjustment(calSAMeas);

			if (!saSetUp)
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, "Connection to Spectrum Analyzer failed");
				Status = PrimaryOutcome.Failed;
				return Status;
			}

			mSA.InputCouplingDCState = true;
			mSA.AdcDitherState = true;
			mSA.TraceDetector = "AVER";

			IncrementProgress();
			if (!AbortRequested)
			{
				var attenuationValue = new int[NUM_CRITICAL_ATTEN_COMBOS];
				arraySize = fillAttenArray(attenuationValue);

				IXYGraphProperties[] graphs = new IXYGraphProperties[3];
				IXYCurveProperties[] curves = new IXYCurveProperties[NUM_CRITICAL_ATTEN_COMBOS];

				CreateGraphs(mFreqIndexArray, attenuationValue, graphs, curves);
				saSetUp = calCriticalAttenuations(attenuationValue,
											arraySize,
											mFreqIndexArray,
											mLowXcalData,
											mFreqIndexArray.Count,
											maxCalibratedFreqInHz,
											calSAMeas,
											graphs,
											curves);

				if (!AbortRequested)
				{
					MxgUtilities.writeArrayToFile("RF: OPAMP CHAIN INDEX", "LOW XCAL DATA", mFreqIndexArray, mLowXcalData, true);
					int progressMaxIncrement = numCalValues / mFreqIndexArray.Count;
					SetProgressBarStepsForPercentage(progressMaxIncrement + 1, 10);
					calculateAndStoreAttenCalValues(mFreqIndexArray,
													opAmpBandAttenCorrOffsetHz,
													attenuationValue,
													numOfFreqPoints,
													maxCalibratedFreqInHz);
				}
			}

			if (AbortRequested)
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "A user abort occurred during the calibration.");
				Status = PrimaryOutcome.UserAborted;
			}
			else if (saSetUp)
			{
				Status = PrimaryOutcome.Passed;

				//This is the flush of the cal to NVRAM!!!
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FLUSHing the calibration array from RAM to NVRAM.");
				mDut.FlushCal();
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "REFRESHing the calibration arrays from RAM to FW.");
				mDut.RefreshCals();
			}
			else
				Status = PrimaryOutcome.Failed;

			return Status;
		}

		#endregion

		#region helper functions

		private bool setupSaForAdjustment(CommonTypes.SpecAnalyzerMeas mSAMeas)
		{
			const bool isSaSetup = true;
			const double startFreq = 1000;
			const double freqSpan = 10;
			const double refLevel = 0;
			const double resolutionBw = 0.3 / 1000;
			const double sweepTimeSec = 0.01;
			const int attenValSa = 20;
			const int numAvg = 0;
			const int pointsPerSweep = 8192;
			const bool preampOn = false;
			const bool internalReferenceOn = true;
			const bool internalReferenceOutputOn = true;

			if (isSaSetup)
			{
				int mSATimeOut_ms = mSA.TimeOut_ms;
				mSA.TimeOut_ms = 30000;
				mSA.InstrumentPreset();
				mSA.Align("OFF");
				mSA.OperationComplete();
				mSA.Frequency_MHz = startFreq;
				mSA.FrequencySpan_MHz = freqSpan;
				mSA.ReferenceLevel_dBm = refLevel;
				mSA.ResolutionBandwidth_MHz = resolutionBw;
				mSA.Attenuation_dB = attenValSa;
				mSA.SweepType = "SWE";
				mSA.SweepTime_s = sweepTimeSec;
				mSA.SweepNumPoints = pointsPerSweep;
				mSA.NumAverages = numAvg;
				mSA.PreampOnState = preampOn;
				mSA.InternalReferenceState = internalReferenceOn;
				mSA.InternalReferenceOutState = internalReferenceOutputOn;
				((Meas)mSAMeas).SetupMeas();
				mSA.FrequencySpan_MHz = 0;
				mSA.SweepContinuousState = false;
				mSA.MarkerFunction = "Band";
				mSA.MarkerSetBand(sweepTimeSec / 20, sweepTimeSec * 0.95);
				MiscUtils.sleep(500);
			}

			return isSaSetup;
		}

		private int fillAttenArray(int[] attenuationValue)
		{
			int index = 0;
			int numAttenSteps = 0;

			//critical values
			for (index = 0; index < NUM_CRITICAL_ATTEN_COMBOS; index++)
			{
				attenuationValue[index] = 5 + index * 5;
				numAttenSteps++;
			}

			//manual adjustment of end point
			attenuationValue[index - 1] = 95;

			return numAttenSteps;
		}

		/// <summary>
		/// This function calibrates the critical attenuations for each of the frequencies.
		/// </summary>
		/// <param name="attenuationValue"></param>
		/// <param name="numAttenSteps"></param>
		/// <param name="freqIndexArray"></param>
		/// <param name="lowXcalData"></param>
		/// <param name="numberOfArrayElements"></param>
		/// <param name="dutMaxFrequencyHz"></param>
		/// <returns></returns>
		private bool calCriticalAttenuations(int[] attenuationValue,
											int numAttenSteps,
											List<double> freqIndexArray,
											List<double> lowXcalData,
											int numberOfArrayElements,
											double dutMaxFrequencyHz,
											CommonTypes.SpecAnalyzerMeas SpecAnalyzer_MeasObj,
											IXYGraphProperties[] graphs,
											IXYCurveProperties[] curves)
		{

			double Freq = 0;
			double saveFreq = 0;
			double powerLevel = 15;
			double actualFreq;
			double settleCheckMeas;
			double calPower = 0;
			double lastMeasuredPower = 999;
			double errorSa = 0;
			double meas = 0;
			double measHiXcal = 0;
			double measLowXcal = 0;
			double diff = 0;
			int attenuationSetting = 0;
			int attenuationLatch;
			int freqArrayIndex = 0;
			int attenInc = 0;
			int failCount = 0;
			string errorStr = "";
			List<double> oabScale;
			string diagStr;
			bool xcalPass = true;
			double xcalMaxError = 17;
			double xcalMinError = -2;
			var highXcal = false;
			bool powerGreaterOverride = false;

			double mSAMinPreamp;
			double mSAMaxPreamp;

			const double preampXoverFreqMHz = 10;

			// setup for xcal
			mSAMinPreamp = mSA.PreampMinFreq_MHz;
			mSAMaxPreamp = mSA.PreampMaxFreq_Mhz;

			mSA.PreampOnState = false;

			mSA.Frequency_MHz = 1;
			mSA.ResolutionBandwidth_MHz = 0.3 / 1000;
			mSA.ReferenceLevel_dBm = powerLevel + 2;
			if (mSA.ModelNumber.Contains("N9020A"))
			{
				mSA.Attenuation_dB = 20;
			}
			else
			{
				mSA.Attenuation_dB = 10;
			}
			mSA.FrequencySpan_MHz = 0;
			mSA.NumAverages = 0;

			mDut.Frequency_MHz = 1;
			mDut.Amplitude_dBm = powerLevel;
			mDut.RFState = true;
			if (mDut.IsDigital)
				mDut.WriteDevice("SOUR:DM:STATE OFF");

			oabScale = GetCalArrayForRead("RF: OPAMP 16384DAC VOLTS");

			MiscUtils.sleep(500);

			do
			{

				mDut.WriteLatch("RF: OAB_SCALE", 0);
				MiscUtils.sleep(1000);

				mSA.PreampOnState = false;
				mSA.ResolutionBandwidth_MHz = 0.3 / 1000;
				mSA.NumAverages = 0;

				Freq = freqIndexArray[freqArrayIndex];

				powerLevel = 5;

				double scaleVolts = oabScale[freqArrayIndex] / 16384.0 * 32768;
				powerLevel = 10.0 * Math.Log10(scaleVolts * scaleVolts / 2.0 / 50.0 * 1000.0);


				var dValue = powerLevel;
				mSA.Attenuation_dB = (int)(Math.Floor(dValue + 4.0) + 10);

				mDut.Frequency_MHz = Freq / 1e6;
				mSA.Frequency_MHz = Freq / 1e6;
				mSA.ReferenceLevel_dBm = powerLevel + 5;

				MxgUtilities.attenControl(mDut, 0);

				mDut.WriteLatch("RF: OAB_SCALE", 32768);
				MiscUtils.sleep(1);

				mDut.WriteDevice("*OPC?");
				diagStr = mDut.ReadDevice();

				MiscUtils.sleep(500);
				mSA.OperationComplete();
				for (int i = 0; i < 3; i++)
					((Meas)SpecAnalyzer_MeasObj).MakeMeas();
				meas = ((Meas)SpecAnalyzer_MeasObj).MakeMeas();
				calPower = meas;
				actualFreq = Freq / 1e6;

				errorStr = "\nIndex: " + freqArrayIndex.ToString();
				errorStr += string.Format("\tFreq: {0:f6} MHz\tOAB_SCALE: {1:g6}\tMeasured Sa Power: {2:f6}", actualFreq, mDut.ReadLatch("RF: OAB_SCALE"), meas);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryVerbose, errorStr);

				MiscUtils.sleep(100);

				errorStr = string.Format("numAttenSteps: {0:d}", numAttenSteps);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, errorStr);

				errorStr = string.Format("Atten Step #\tAtten\tSA Power\tError", attenuationSetting, meas, errorSa);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryVerbose, errorStr);
				var storeErrorSa = new double[numAttenSteps];
				for (attenInc = 0; attenInc < numAttenSteps; attenInc++)
				{
					if (Math.Abs(Freq - 1e9) < .00001)
					{
						MiscUtils.sleep(100);
					}
					attenuationSetting = attenuationValue[attenInc];
					int attenStep = attenuationSetting / 5;

					attenuationLatch = getAttenLatch(attenStep);

					if (mDut.IsuWave)
						mDut.WriteLatch("MW: ATTEN", attenuationLatch);
					else
						mDut.WriteLatch("RF: ATTEN", attenuationLatch);

					mDut.WriteDevice("*OPC?");
					diagStr = mDut.ReadDevice();

					if (attenuationSetting < 55)			// Xcal must be done here
					{

						// Configure the Spectrum Analyzer
						mSA.Attenuation_dB = (int)(Math.Floor(dValue + 4.0) + 10); // (int)(Floor(Power + 4.0) + 10)
						powerLevel = dValue - attenuationSetting;

						mSA.ReferenceLevel_dBm = powerLevel + 2;
						mSA.ResolutionBandwidth_MHz = 0.3 / 1000;
						mSA.NumAverages = 0;

						mSA.OperationComplete();

						// SA measure
						meas = ((Meas)SpecAnalyzer_MeasObj).MakeMeas();

						// Determine the error, accounting for the current atten value.
						errorSa = (calPower - attenuationSetting) - meas;

					}
					else      //(attenuationSetting >= 55)
					{
						if (attenuationSetting == 55)
						{
							mSA.ResolutionBandwidth_MHz = 0.3 / 1000;
							mSA.PreampOnState = false;

							mSA.OperationComplete();

							measHiXcal = SpecAnalyzer_MeasObj.MakeSettledMeas(0.02, 50);
							mSA.ResolutionBandwidth_MHz = .001 / 100;
							//		Set the preamp based on a comparison to the (first) preamp transition frequency
							//		(i.e. SA preamp transitions at a different frequency than the Opamp).
							if (actualFreq >= mSAMinPreamp)
							{
								mSA.PreampOnState = true;
								MiscUtils.sleep(100);
								powerGreaterOverride = true;
							}
							else
								powerGreaterOverride = false;

#if OAB_SCALE
							if (actualFreq >= preampXoverFreqMHz)
							{
								var osTemp = mDut.ReadLatch("RF: OAB_SCALE");
								mDut.WriteLatch("RF: OAB_SCALE", Math.Round(osTemp / Math.Sqrt(10.0)));	// otherwise gloms onto the low portion of the A2D and will not set up the calibration reference correcty
							}
#endif
							mSA.Attenuation_dB = 0;
							mSA.OperationComplete();

							if (highXcal) MiscUtils.sleep(500);

							measLowXcal = SpecAnalyzer_MeasObj.MakeSettledMeas(0.02, 50);

							meas = measLowXcal;

							lowXcalData[freqArrayIndex] = measHiXcal - measLowXcal;
							errorStr = string.Format("HighMeas: {0:f6}\tLowMeas: {1:f6}\tLowXcal: {2:f6}\tLow OAB_SCALE: {3:g}", measHiXcal, measLowXcal, lowXcalData[freqArrayIndex], mDut.ReadLatch("RF: OAB_SCALE"));
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryVerbose, errorStr);

						}

						//	Xcal Error calculation

						powerLevel = dValue - attenuationSetting - lowXcalData[freqArrayIndex];

						mSA.ReferenceLevel_dBm = powerLevel + 5;
						mSA.ResolutionBandwidth_MHz = .001 / 100;

						if ((powerLevel < -65) && !powerGreaterOverride)
						{
							mSA.NumAverages = 5;
						}
						else if (powerLevel > -85)
						{
							mSA.NumAverages = 0;
						}
						else
						{
							mSA.NumAverages = 2;
						}

						mSA.OperationComplete();

						meas = ((Meas)SpecAnalyzer_MeasObj).MakeMeas();

						//	The "55" steps always will be the low Xcal. All others will contain the high xcal and low Xcal as
						//	well as the OAB_SCaLE value
						errorSa = calPower - attenuationSetting - (meas + lowXcalData[freqArrayIndex]);
					}

					writeAtten(attenStep, (float)errorSa, freqArrayIndex);

					string tmpstr = "   {0:d}\t\t{1:d}\t{2:f6}\t{3:f6}";

					errorStr = string.Format(tmpstr, attenInc, attenuationSetting, meas, errorSa);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryVerbose, errorStr);

					this.GraphingService.AddPointToCurve(graphs[attenInc / CURVES_PER_GRAPH],
						curves[attenInc],
						actualFreq,
						errorSa);

					if (AbortRequested)
						return false;

					diff = Math.Abs(meas - lastMeasuredPower);

					if (diff < .15)
					{
						settleCheckMeas = ((Meas)SpecAnalyzer_MeasObj).MakeMeas();
					}

					lastMeasuredPower = meas;

					// Check the pass fail of the attenuator calibration.
					// If the error is too large we need to tell the operator as well as fail the unit
					if (errorSa > xcalMaxError || errorSa < xcalMinError)
					{
						errorStr = string.Format("Freq: {0:f6}  Atten: {1:d}\tSA Power: {2:f6}\terror: {3:f6}", Freq, attenuationSetting, meas, errorSa);

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, errorStr);
						errorStr = string.Format("{0}\n{1}\n", "********** FAIL: The attenuator correction was over the limit.  This DUT will FAIL", "This Atten has too much or too little loss, something is wrong with it!");

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, errorStr);

						xcalPass = false;
					}

					//Check if the power is still settled after the low xcal.

					if (attenuationSetting == 55)
					{
						// Check to see if there is a 0.1 error from the change from low to high xcal.  This indicates the settling takes a while and
						//is not a problem with the actual xcal algorithm.
						if (Math.Abs(measLowXcal - meas) > 0.1)
						{
							errorStr = string.Format("{0}\n{1}\n", "Error: The 55 dB atten step and the low xcal differ by more than .1 dB. ", "This indicates that the power is not settling as it should after the Xcal");

							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, errorStr);

							highXcal = true;
						}
						else
						{
							highXcal = false;
							failCount = 0;
						}
					}

					storeErrorSa[attenInc] = errorSa;
				}	//end attenInc for loop


				if (highXcal)
				{
					failCount += 1;
				}
				else
				{
					freqArrayIndex++;
				}

				if (failCount > 1)
				{
					errorStr = "The Low XCal failed twice! This Test will FAIL\n";

					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, errorStr);
					xcalPass = false;
					freqArrayIndex += 1;
				}

				IncrementProgress();

				for (attenInc = 0; attenInc < numAttenSteps; attenInc++)
				{
					UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, attenuationValue[attenInc] / 5), actualFreq, storeErrorSa[attenInc], "dB", xcalMaxError, xcalMinError);
				}

				if (AbortRequested)
					return false;


				if (freqArrayIndex > 1)
				{
					for (attenInc = 0; attenInc < numAttenSteps; attenInc++)
					{
						double atten1 = getAtten(attenuationValue[attenInc] / 5, freqArrayIndex - 1);
						double atten2 = getAtten(attenuationValue[attenInc] / 5, freqArrayIndex - 2);

						diff = Math.Abs(atten1 - atten2);
						if (diff > 2)
						{
							xcalPass = false;

							errorStr = string.Format("{0}{1}{2}\n{3}",
								"For atten step= ",
								attenuationValue[attenInc],
								"dB,  Last Freq's correction differs by > 2 dB This test will now FAIL",
								"Adjacent cal freq's atten correction should not vary this much, something is wrong with this atten!");
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, errorStr);

							errorStr = "Atten Step: " + attenuationValue[attenInc].ToString() + "Delta correction: " + diff.ToString();
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, errorStr);
						}
					}
				}

				if (!highXcal)
				{
					saveFreq = Freq;
				}

				if (freqArrayIndex < numberOfArrayElements)
					Freq = freqIndexArray[freqArrayIndex];

			} while (Math.Abs(Freq - saveFreq) > 0.001 && freqArrayIndex < numberOfArrayElements);

			return xcalPass;
		}

		private void writeAtten(int arrayNum, double value, int index)
		{
			mDut.WriteCal(MxgUtilities.getOpAmpAttenArrayName(mDut, arrayNum), index, value);
		}

		private double getAtten(int arrayNum, int index)
		{
			double value = 0;

			value = mDut.ReadCal(MxgUtilities.getOpAmpAttenArrayName(mDut, arrayNum), index);

			return value;
		}
		private int getAttenLatch(int attenStep)
		{
			int ESGRatten;
			int MXGatten;

			switch (attenStep)
			{
				case (-1):
					ESGRatten = 0xFE;
					MXGatten = 0;
					break;
				case (0):
					ESGRatten = 0xFF;
					MXGatten = 0;
					break;
				case (1):
					ESGRatten = 0xFD;
					MXGatten = 1;
					break;
				case (2):
					ESGRatten = 0x7D;
					MXGatten = 2;
					break;
				case (3):
					ESGRatten = 0xF9;
					MXGatten = 3;
					break;
				case (4):
					ESGRatten = 0x79;
					MXGatten = 8;
					break;
				case (5):
					ESGRatten = 0xB9;
					MXGatten = 9;
					break;
				case (6):
					ESGRatten = 0x39;
					MXGatten = 10;
					break;
				case (7):
					ESGRatten = 0xE9;
					MXGatten = 11;
					break;
				case (8):
					ESGRatten = 0x69;
					MXGatten = 16;
					break;
				case (9):
					ESGRatten = 0xA9;
					MXGatten = 17;
					break;
				case (10):
					ESGRatten = 0x29;
					MXGatten = 18;
					break;
				case (11):
					ESGRatten = 0xD9;
					MXGatten = 19;
					break;
				case (12):
					ESGRatten = 0x59;
					MXGatten = 24;
					break;
				case (13):
					ESGRatten = 0x99;
					MXGatten = 25;
					break;
				case (14):
					ESGRatten = 0x19;
					MXGatten = 26;
					break;
				case (15):
					ESGRatten = 0xC9;
					MXGatten = 27;

					break;
				case (16):
					ESGRatten = 0x49;
					MXGatten = 20;
					break;
				case (17):
					ESGRatten = 0x89;
					MXGatten = 21;
					break;
				case (18):
					ESGRatten = 0x09;
					MXGatten = 22;
					break;
				case (19):
					ESGRatten = 0xD1;
					MXGatten = 23;
					break;
				case (20):
					ESGRatten = 0x51;
					MXGatten = 28;
					break;
				case (21):
					ESGRatten = 0x91;
					MXGatten = 29;
					break;
				case (22):
					ESGRatten = 0x11;
					MXGatten = 30;
					break;
				case (23):
					ESGRatten = 0xC1;
					MXGatten = 31;
					break;
				case (24):
					ESGRatten = 0x41;
					MXGatten = 31;
					break;
				case (25):
					ESGRatten = 0x81;
					MXGatten = 31;
					break;
				case (26):
					ESGRatten = 0x01;
					MXGatten = 31;
					break;
				default:
					ESGRatten = 0xFF;
					MXGatten = 0;
					break;
			}

			return MxgUtilities.isRf(mDut) ? ESGRatten : MXGatten;
		}
#endregion

		/// <summary>
		/// This function calculates all of the non-critical attenuators for
		/// each of the frequencies and stores the attenuator selection table.
		/// </summary>
		/// <param name="freqIndexArray">Frequency array used to calibrate at</param>
		/// <param name="xcalDataPMCorr"></param>
		/// <param name="attenuationValue">Complete list of all of the attenuations</param>
		/// <param name="numberOfArrayElements">Number of correction elements in the frequency array</param>
		/// <param name="dutMaxFrequencyHz">Maximum frequency the instrument can output</param>
		private void calculateAndStoreAttenCalValues(List<double> freqIndexArray
											, List<double> xcalDataPMCorr
											, int[] attenuationValue
											, int numberOfArrayElements
											, double dutMaxFrequencyHz)
		{
			int freqIndex = 0;
			int index;
			int index2 = 0;
			int attenStepMinus = 0;
			int attenStepMinus2 = 0;
			int attenStepPlus = 0;
			double aryColumn = 0;
			int attenStep = 0;
			int lastAttenUsed = 0;
			int highAddr;
			int attenIncValue = 0;

			double freqTest = 0;
			double prevFreqTest = 0;

			double errorCur = 0;
			double attenStepMinusError = 0;
			double attenStepPlusError = 0;
			double absTest1 = 0;
			double absTest2 = 0;
			double absTest3 = 0;
			double absTest4 = 0;
			double minValue = 0;
			double atten = 0;

			double offset55 = 0;
			double offset60 = 0;
			double offset65 = 0;
			double offset70 = 0;
			double offset75 = 0;
			double offset80 = 0;
			double offset85 = 0;
			double offset90 = 0;
			double offset95 = 0;

			double delta60 = 0;
			double delta65 = 0;
			double delta70 = 0;
			double delta75 = 0;
			double delta80 = 0;
			double delta85 = 0;
			double delta90 = 0;

			string attenStepMinusArrayName = "";
			string attenStepPlusArrayName = "";

			string errorStr = "";

			// For determining attenuation step test passes.
			double xcalMaxError = 17;
			double xcalMinError = -2;

			List<double> temp = new List<double>();

			freqTest = freqIndexArray[freqIndex];

			do
			{

				// Read the current (calibrated) offsets of the 55 dB to 95 dB steps
				offset55 = getAtten(11, freqIndex);
				offset60 = getAtten(12, freqIndex);
				offset65 = getAtten(13, freqIndex);
				offset70 = getAtten(14, freqIndex);
				offset75 = getAtten(15, freqIndex);
				offset80 = getAtten(16, freqIndex);
				offset85 = getAtten(17, freqIndex);
				offset90 = getAtten(18, freqIndex);
				offset95 = getAtten(19, freqIndex);

				//Calculate offsets relative to the 55 dB step.
				delta60 = offset60 - offset55;
				delta65 = offset65 - offset55;
				delta70 = offset70 - offset55;
				delta75 = offset75 - offset55;
				delta80 = offset80 - offset55;
				delta85 = offset85 - offset55;
				delta90 = offset90 - offset55;

				writeAtten(20, offset95 + delta60, freqIndex);
				UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 20), freqIndexArray[freqIndex] / 1E6f, offset95 + delta60, "dB", xcalMaxError, xcalMinError);
				writeAtten(21, offset95 + delta65, freqIndex);
				UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 21), freqIndexArray[freqIndex] / 1E6f, offset95 + delta65, "dB", xcalMaxError, xcalMinError);
				writeAtten(22, offset95 + delta70, freqIndex);
				UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 22), freqIndexArray[freqIndex] / 1E6f, offset95 + delta70, "dB", xcalMaxError, xcalMinError);
				writeAtten(23, offset95 + delta75, freqIndex);
				UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 23), freqIndexArray[freqIndex] / 1E6f, offset95 + delta75, "dB", xcalMaxError, xcalMinError);
				writeAtten(24, offset95 + delta80, freqIndex);
				UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 24), freqIndexArray[freqIndex] / 1E6f, offset95 + delta80, "dB", xcalMaxError, xcalMinError);
				writeAtten(25, offset95 + delta85, freqIndex);
				UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 25), freqIndexArray[freqIndex] / 1E6f, offset95 + delta85, "dB", xcalMaxError, xcalMinError);
				writeAtten(ATTEN_STEP_MAX, offset95 + delta90, freqIndex);
				UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, ATTEN_STEP_MAX), freqIndexArray[freqIndex] / 1E6f, offset95 + delta90, "dB", xcalMaxError, xcalMinError);

				freqIndex++;

				if (AbortRequested)
					return;

				prevFreqTest = freqTest;

				if (freqIndex < numberOfArrayElements)
					freqTest = freqIndexArray[freqIndex];

			} while (Math.Abs(freqTest - prevFreqTest) > 1e-9 && freqIndex < numberOfArrayElements && freqTest <= dutMaxFrequencyHz);

			IncrementProgress();

			mDut.WriteDevice("SERV:CAL:REFRESH");       // Refresh the calibration arrays

			int numCalValues = mDut.GetCalArraySize("RF: OPAMP CHAIN INDEX");

			int numCalValues2 = mDut.GetCalArraySize("RF: OPAMP ATTEN SELECTION");

			temp = GetCalArrayForRead("RF: POWER SELECTION INDICES");
			double[] arb16384DAC;

			// We need the 16k table.
			arb16384DAC = GetCalArrayForRead("RF: OPAMP 16384DAC VOLTS").ToArray();
			atten = temp[0];

			if (numCalValues > 1)
			{
				attenIncValue = numCalValues2 / numCalValues;
			}
			else
			{

				errorStr = "Error Unable to get the \"RF: OPAMP CHAIN INDEX\" array from the unit";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, errorStr);
				return;
			}

			double tempatten = atten + attenIncValue - 1;

			index2 = 0;
			index = 0; // freq index  

			attenStepMinus = 0;
			attenStepMinus2 = 0;
			attenStepPlus = 0;

			//freqIndex is the number of freq points measured
			for (aryColumn = atten; aryColumn <= tempatten; aryColumn++)
			{

				//one index at a time.
				for (index = 0; index < freqIndex; index++)		// Only FreqIndex number of indices are carried.
				{
#region scale correction

					var scale = arb16384DAC[index] / 16384.0 * 65535.0 / 1.7782794100389228;
					var power = 10.0 * Math.Log10(scale * scale / 2.0 / 50.0 * 1000.0);
#endregion

					//The Attenuator error correction is equal to (target power) - (dutxscale)

					var midBandPowerTarget = 7.0d;

					errorCur = midBandPowerTarget - aryColumn;

					if (errorCur < 0)
					{
						lastAttenUsed = 0;
					}
					else
					{

						// Calculate each atten step with error for this start attenuation.
						attenStep = (int)(errorCur / 5);

						//Case for illegal values.
						if (attenStep > ATTEN_STEP_MAX) attenStep = ATTEN_STEP_MAX;	// This handles the single maximum limit.

						attenStepMinusArrayName = MxgUtilities.getOpAmpAttenArrayName(mDut, attenStep);	// Special op amp attenuator array correction

						//Get value from array
						// Force attenuation values to zero for fixed reference codes.
						attenStepMinusError = (attenStep > 0 ? mDut.ReadCal(attenStepMinusArrayName, index) : 0);

						absTest1 = Math.Abs(errorCur - ((attenStep * 5) + attenStepMinusError));	// Error correction value

						if (attenStep > 1)
						{
							attenStepMinus = attenStep - 1;
							attenStepMinusArrayName = MxgUtilities.getOpAmpAttenArrayName(mDut, attenStepMinus);	// Special op amp attenuator array correction
							attenStepMinusError = mDut.ReadCal(attenStepMinusArrayName, index);	// Get value from array

							absTest2 = Math.Abs(errorCur - ((attenStepMinus * 5) + attenStepMinusError));
						}
						else
						{
							absTest2 = 999;
						}

						if (attenStep > 2)
						{
							attenStepMinus2 = attenStep - 2;
							attenStepMinusArrayName = MxgUtilities.getOpAmpAttenArrayName(mDut, attenStepMinus2);	// Special op amp attenuator array correction
							attenStepMinusError = mDut.ReadCal(attenStepMinusArrayName, index);	// Get value from array
							absTest4 = Math.Abs(errorCur - ((attenStepMinus2 * 5) + attenStepMinusError));

						}
						else
						{
							absTest4 = 999;
						}

						if (attenStep < ATTEN_STEP_MAX)
						{
							// Test attenstep + 1
							attenStepPlus = attenStep + 1;
							attenStepPlusArrayName = MxgUtilities.getOpAmpAttenArrayName(mDut, attenStepPlus);	// Special op amp attenuator array correction
							attenStepPlusError = mDut.ReadCal(attenStepPlusArrayName, index);	// Get value from array

							absTest3 = Math.Abs(errorCur - ((attenStepPlus * 5) + attenStepPlusError));					// Error correction value
						}
						else
						{
							absTest3 = 999;
						}
						//Test which attenuator setting has the least amount of error

						if (absTest2 < absTest4)
						{
							minValue = absTest2;
							lastAttenUsed = attenStepMinus;					// attenStep - 1
						}
						else
						{
							minValue = absTest4;
							lastAttenUsed = attenStepMinus2;					// attenStep - 2
						}

						if (absTest1 < minValue)
						{
							minValue = absTest1;
							lastAttenUsed = attenStep;
						}

						if (absTest3 < minValue)
						{
							lastAttenUsed = attenStepPlus;
						}
					}

					if (AbortRequested)
						return;

					attenStep = lastAttenUsed;

					var attenLatch = getAttenLatch(attenStep);

					highAddr = index2 * numCalValues + index;		// Address in the attenuator selection array

					mDut.WriteCal("RF: OPAMP ATTEN SELECTION", highAddr, (double)attenLatch);

				}	// Index loop (frequency array)

				index2 = index2 + 1;

				IncrementProgress();
			}	// Column loop (attenuator combinations)
		}

		private void CreateGraphs(List<double> opampChainIndexHz,
									int[] attenValues,
									IXYGraphProperties[] graphs,
									IXYCurveProperties[] curves)
		{
			System.Drawing.Color[] colors = new System.Drawing.Color[] {System.Drawing.Color.Green,System.Drawing.Color.Blue,
				System.Drawing.Color.Red,System.Drawing.Color.Purple,System.Drawing.Color.Orange,System.Drawing.Color.Gray,
				System.Drawing.Color.GreenYellow,System.Drawing.Color.LightBlue,System.Drawing.Color.Pink,System.Drawing.Color.Magenta};
			for (int i = 0; i < attenValues.Length; i++)
			{
				curves[i] = GraphingService.GetCurveProperties();
				curves[i].Color = colors[i % CURVES_PER_GRAPH];
				curves[i].SymbolType = SymbolType.Cross;
				curves[i].Label = "Atten " + attenValues[i] + " dB";
			}
			for (int i = 0; i <= attenValues.Length / CURVES_PER_GRAPH; i++)
			{
				graphs[i] = GraphingService.GetGraphProperties();
				graphs[i].Name = OperationName + " " + (i + 1);
				graphs[i].Title = "Critical Attenuation Error " + (i + 1);
				graphs[i].YAxisLabel = "Error (dB)";
				graphs[i].XAxisLabel = "Frequency (MHz)";
				graphs[i].XAxisMin = opampChainIndexHz[0] / 1E6f;
				graphs[i].XAxisMax = opampChainIndexHz[opampChainIndexHz.Count - 1] / 1E6f;
				graphs[i].YAxisMaxAutoScale = true;
				graphs[i].YAxisMinAutoScale = true;
				graphs[i].CurveColorAutoMode = false;
				graphs[i].SymbolTypeAutoMode = false;
			}
			for(int i = 0; i < attenValues.Length; i++)
				GraphingService.PlotCurveOnGraph(graphs[i / CURVES_PER_GRAPH], curves[i]);
		}
	}
}
