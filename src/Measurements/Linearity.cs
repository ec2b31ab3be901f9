/*
 * Linearizes the ALC at a list of frequencies: for each one it steps the ALC reference DAC through
 * the values from GetRefDacValues, measures output power on a zero-span spectrum analyzer, turns
 * the power-per-count slopes into corrections for the detector-offset and bulk-R DACs, and repeats
 * until the slopes agree or 15 tries pass. The settled DAC values for each frequency are collected
 * in order and, if no abort occurred, mapped onto the RF chain index by StoreArrays and pushed
 * with RefreshCals. UserAssemble obtains the analyzer, UserSetup configures it and loads the cal
 * arrays and DAC objects, and UserRun drives PerformLinearityAdjust. Every array, DAC and ABUS
 * name switches between an MW: and an RF: prefix on IsuWave.
 */
using System;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(120, "ALC Linearity", OperationTypeEnum.AlgorithmBasedCalibration, OperationRecoverTypeEnum.NoRecovery)]

	public class Linearity : MxgAdjustmentBase
	{
		/// <summary>
		/// Set to the current calibration frequency inside the loop; GetRefDacValues reads it, so
		/// it must be updated before that call.
		/// </summary>
		protected double mFrequency_Mhz;
		protected List<double> mCalFreqs;
        /// <summary>
        /// Filled in UserAssemble from the submodule registered under the same key SA.
        /// </summary>
        [Resource(ResourceKind.Submodule, "SA")]
		protected ISpectrumAnalyzer mSA;
		protected SpecAnalyzerMeas mSAMeas;
		protected DacSetting mRefDac;
		protected DacSetting mBulkRDAC;
		protected DacSetting mLogOffsetDAC;
		protected DacSetting mDetOffsetDAC;
		protected DacSetting mPowerLimitDac;
		protected AbusMeas mGroundAbus;
		protected AbusMeas mDetAbus;
		protected AbusMeas mIntAbus;
		protected List<double> mRfChainIndexArray = new List<double>();
		protected List<double> mDetectorOffsetArray = new List<double>();
		protected List<double> mBulkRArray = new List<double>();
		protected List<double> mDetectorOffsetArrayTemp = new List<double>();
		protected List<double> mBulkRArrayTemp = new List<double>();
		protected List<double> mAlcRefDacMIDVArray = new List<double>();
		/// <summary>
		/// One entry is appended per processed frequency, in the order of mCalFreqs and including
		/// frequencies that failed; StoreArrays pairs these lists with mCalFreqs.
		/// </summary>
		protected List<double> mDetOfsCalValue = new List<double>();
		protected List<double> mBulkRCalValue = new List<double>();
		protected bool mBadOpAmpBandSwitch = false;

		public Linearity(System.ComponentModel.IContainer container)
			: base(container)
		{
		}

		public Linearity() : base()
		{
		}


        #region Cal Array properties

        /// <summary>
        /// Each name property returns the MW: name when the DUT reports IsuWave and the RF: name
        /// otherwise, so mDut must be set before any of them is read.
        /// </summary>
        public string RfChainIndexName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: RF CHAIN INDEX";
                else
                    return "RF: RF CHAIN INDEX";
            }
        }

        public string BulkRArrayName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: ALC BULK_R";
                else
                    return "RF: ALC BULK_R";
            }
        }

        public string DetectorOffsetArrayName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: ALC DET OFFSET";
                else
                    return "RF: ALC DET OFFSET";
            }
        }

        public string midVPowerArrayName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: ALC REF DAC MIDV ANALOG";
                else
                    return "RF: ALC REF DAC MIDV ANALOG";
            }
        }

        #endregion

        #region Setup Load date properties

        public string BulkRDacName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: ALC_BULK_R_DAC";
                else
                    return "RF: ALC_BULK_R_DAC";
            }
        }

        public string DetOffsetDacName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: DET_OFFSET_DAC";
                else
                    return "RF: ALC_DETECTOR_OFFSET_DAC";
            }
        }

        public string RefDacName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: ALC_LVL_DAC";
                else
                    return "RF: ALC_REF_DAC";
            }
        }

        public string powerLimitDACName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: POWER_LIMIT_DAC";
                else
                    return "RF: ALC_POWER_LIMIT_DAC";
            }
        }

        public string IntAbusName
        {
            get
            {
                if (this.mDut.IsuWave)
                    return "MW: INT_OUT";
                else
                    return "RF: ALC_LOOP_INT";
            }
        }
        #endregion

        protected override void UserAssemble()
        {
            base.UserAssemble();
            // The cast relies on the submodule registered as SA implementing ISpectrumAnalyzer;
            // UserSetup configures this object, so assembly must come first.
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

		protected override void UserSetup() 
		{
			base.UserSetup();

			CalibrationBegin();

			mCalFreqs = GetCalFreqs();

			bool digital;

			mDut.Reset();

			// Modulation output is switched off on every unit, while DigModState is cleared only
			// on digital units.
			mDut.WriteDevice("OUTput:MODulation:STATe OFF");

			digital = mDut.IsDigital;

			if (digital)
				mDut.DigModState = false;

			mDut.RFState = false;

			// Zero span, a 20 ms single sweep and 10 kHz resolution bandwidth have the analyzer
			// read power at the tuned frequency; mSAMeas is built once here and reused for every
			// reading.
			mSA.FrequencySpan_MHz = 0;
			mSA.SweepTime_s = 0.02; //20ms
			mSAMeas = new SpecAnalyzerMeas(mSA, "Linearity Cal", 0, 0, 0, false, "Band", "Normal");
			mSA.Attenuation_dB = 36;
			mSA.SweepNumPoints = 8192;
			mSA.NumAverages = 0;
			mSA.ResolutionBandwidth_MHz = 0.01;
			mSA.SweepContinuousState = false;
			mSA.ReferenceLevel_dBm = 20;
			mSA.Align("OFF");
			mSA.InternalReferenceOutState = true;
			mSA.InternalReferenceState = true;

			// The chain index is scaled by 0.001 and rounded to four decimals, so a stored 3000001
			// becomes 3000.001, matching the value in GetCalFreqs and the band edge in
			// StoreArrays; the rounding removes residue left by the multiplication.
			mRfChainIndexArray = GetCalArrayForRead(RfChainIndexName);
			MiscUtils.Scale(mRfChainIndexArray, 0.001);

            for (int kk = 0; kk < mRfChainIndexArray.Count; kk++)
                mRfChainIndexArray[kk] = Math.Round(mRfChainIndexArray[kk], 4);

            // These two arrays are opened for writing because StoreArrays overwrites their
            // contents.
            mDetectorOffsetArray = GetCalArrayForReadWrite(DetectorOffsetArrayName);
            mBulkRArray = GetCalArrayForReadWrite(BulkRArrayName);
            mAlcRefDacMIDVArray = GetCalArrayForRead(midVPowerArrayName);

            mRefDac = new DacSetting(mDut, RefDacName, 32000, 0, 65535, 1);
            mBulkRDAC = new DacSetting(mDut, BulkRDacName, 2048, 0, 4095, 1);
            mDetOffsetDAC = new DacSetting(mDut, DetOffsetDacName, 2048, 0, 4095, 1);
            mPowerLimitDac = new DacSetting(mDut, powerLimitDACName, 4095, 0, 4095, 1);
            mIntAbus = new AbusMeas(mDut, IntAbusName, 0, 1, 0, 20);

            // Status starts as Pass; later steps only ever set Fail, so a single failure lasts to
            // the end of the run.
            Status = PrimaryOutcome.Pass;


        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One progress step for the step below plus one per calibration frequency.
            int countTotalSteps = mCalFreqs.Count + 1;
            SetProgressBarTotalSteps(countTotalSteps);

            mDut.AlcOpen = false;
            IncrementProgress();

            PerformLinearityAdjust();

            return Status;
      }

        /// <summary>
        /// The base cleanup runs last, after the instrument is reset, the analyzer preset and
        /// CalibrationEnd called.
        /// </summary>
        protected override void UserCleanup()
        {
            mDut.OperationComplete();
            mDut.Reset();

            mSA.Preset();
            CalibrationEnd();
            base.UserCleanup();
        }


        protected virtual void PerformLinearityAdjust()
        {
            List<double> calSlopeList = new List<double>();
            List<double> prevCalSlope = new List<double>();
            double targetSlopeTolerance;

            double targetSlopeToleranceLoose = 0.008;

            double targetBulkRSlope = 0.0000003;
            double targetDetOffsetSlope = -0.000005;
            double prevBulkR;
            double prevBulkROffset;
            double prevBulkR2;
            double prevBulkROffset2;

            double targetSlopeToleranceTight = 0.004;
            double slopeMinTolerance = 0.001;
            double slopeMaxTolerance = 0.0015;


            prevBulkR = 0;
            prevBulkROffset = 0;
            prevBulkR2 = 0;
            prevBulkROffset2 = 0;

            // The DUT first goes to 1000 MHz at 10 dBm with RF on; each pass of the loop then
            // retunes both DUT and analyzer to the calibration frequency.
            mDut.Frequency_MHz = 1000;
            mDut.Amplitude_dBm = 10;
            mDut.RFState = true;
            mDut.AlcOpen = false;

            for (int fIndex = 0; fIndex < mCalFreqs.Count; fIndex++)
            {
                // A frequency above the DUT maximum ends the whole loop rather than skipping one
                // entry, so later frequencies get no results either.
                if (mCalFreqs[fIndex] > mDut.MaxFrequency_MHz)
                    break;

                mSA.Frequency_MHz = mCalFreqs[fIndex];
                mDut.Frequency_MHz = mCalFreqs[fIndex];
                mFrequency_Mhz = mCalFreqs[fIndex];

                mDut.AttenLevel_dB = -1;
                mDut.SetALCSpeedUp(true);

                List<double> refDacValues = GetRefDacValues();

                // The power limit DAC is driven to its own upper limit before the sweep.
                mPowerLimitDac.ApplySetting(mPowerLimitDac.SettingUpperLimit);


                // Each frequency starts from the values currently in the DACs, which after the
                // first frequency are the ones settled at the previous frequency; the learned
                // sensitivities targetBulkRSlope and targetDetOffsetSlope also carry over between
                // frequencies.
                prevBulkR = mBulkRDAC.ReadSetting();
                prevBulkROffset = mDetOffsetDAC.ReadSetting();


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("\nFrequency: {0}", mFrequency_Mhz));
                int i = 0;
                //iterate to fit
                do
                {
                    i++;
                    // Iterations 1 to 6 use the tight tolerance 0.004 and iterations 7 to 15 the
                    // loose 0.008.
                    if (i > 6)
                        targetSlopeTolerance = targetSlopeToleranceLoose;
                    else
                        targetSlopeTolerance = targetSlopeToleranceTight;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("BulkR: {0}\tDet Offset: {1}", prevBulkR, prevBulkROffset));
                    calSlopeList = MeasurePowerAtDACSettings(refDacValues, mCalFreqs[fIndex]);

                    if (!InTolerance(calSlopeList, targetSlopeTolerance))
                    {
                        // From the second iteration on, each sensitivity is re-estimated as change
                        // in slope over change in DAC value, skipped when that DAC did not move so
                        // there is no division by zero, and clipped to 5e-8..6e-7 for bulk R and
                        // -2e-5..-8e-6 for detector offset.
                        if (i > 1)
                        {
                            if (prevBulkR != prevBulkR2)
                            {
                                targetBulkRSlope = MiscUtils.clip((calSlopeList[3] - prevCalSlope[3]) / (prevBulkR - prevBulkR2), 5e-8, 6e-7);
                            }
                            if (prevBulkROffset != prevBulkROffset2) targetDetOffsetSlope = MiscUtils.clip((calSlopeList[0] - prevCalSlope[0]) / (prevBulkROffset - prevBulkROffset2), -2e-5, -8e-6);
                        }
                        prevBulkR2 = prevBulkR;
                        prevBulkROffset2 = prevBulkROffset;

                        // Detector offset moves to cancel the gap between the first two slopes and
                        // bulk R the gap between the last two. Example: slopes 0.0011 and 0.0012
                        // with sensitivity -5e-6 move the offset by 0.0001 / -5e-6 = -20 counts;
                        // slopes 0.00125 and 0.00122 with 3e-7 move bulk R by 0.00003 / 3e-7 =
                        // +100 counts. Results are clipped to 500..4095 and 100..4000 and rounded
                        // to whole counts.
                        prevBulkROffset = MiscUtils.pround(MiscUtils.clip(prevBulkROffset + ((calSlopeList[1] - calSlopeList[0]) / targetDetOffsetSlope), 500, 4095), 0);
                        prevBulkR = MiscUtils.pround(MiscUtils.clip(prevBulkR + ((calSlopeList[2] - calSlopeList[3]) / targetBulkRSlope), 100, 4000), 0);


                        mBulkRDAC.ApplySetting(prevBulkR);
                        mDetOffsetDAC.ApplySetting(prevBulkROffset);

                        // A copy is kept so the next iteration can difference its fresh slopes
                        // against these.
                        prevCalSlope = new List<double>(calSlopeList.ToArray());

                        // An abort leaves the iteration loop; the check after the loop then leaves
                        // the frequency loop, and StoreArrays is skipped.
                        if (AbortRequested)
                            break;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("BlkR: {0}   DetOFF: {1}    Bulkr Slope: {2}     Det Offset Slope: {3}", prevBulkR, prevBulkROffset, targetBulkRSlope, targetDetOffsetSlope));

                    }

                } while (!InTolerance(calSlopeList, targetSlopeTolerance) && i < 15);



                if (AbortRequested)
                    break;

                // Reaching the 15-iteration cap marks the run failed, but this frequency's DAC
                // values are still recorded below.
                if (i == 15)
                {
                    Status = PrimaryOutcome.Fail;
                    LoggingUtils.logErrorMessage("Linearity.PerformLinearityAdjust", string.Format("Unalbe to linearize alc after {0} adjustments!!",i));
                }

                // The second slope must end between 0.001 and 0.0015 per DAC count, whatever the
                // iteration outcome.
                if (calSlopeList[1] < slopeMinTolerance || calSlopeList[1] > slopeMaxTolerance)
                {
                    Status = PrimaryOutcome.Fail;
                    LoggingUtils.logErrorMessage("Linearity.PerformLinearityAdjust", string.Format("The ALC Slope ({0}/Dac Count) is out of tolerance  ***** FAIL", calSlopeList[1]));
                }


                mDetOfsCalValue.Add(prevBulkROffset);
                mBulkRCalValue.Add(prevBulkR);

                IncrementProgress();


            }

            // Cal arrays change only when no abort occurred; a Fail status does not stop them from
            // being stored.
            if (!AbortRequested)
            {
                StoreArrays();
                mDut.RefreshCals();
            }
        }

        public virtual void StoreArrays()
        {

            // Each array is filled in two passes, over 0.1 to 3000 and over 3000.001 to 6000, the
            // second pass taking the first pass's output as its source, so results from both bands
            // end up in one list.
            MiscUtils.FillArrayWithNewIndex(out mDetectorOffsetArrayTemp, mDetectorOffsetArray, mRfChainIndexArray, mDetOfsCalValue, mCalFreqs, 0.1, 3000, true);
            MiscUtils.FillArrayWithNewIndex(out mDetectorOffsetArrayTemp, mDetectorOffsetArrayTemp, mRfChainIndexArray, mDetOfsCalValue, mCalFreqs, 3000.001, 6000, true);

            MiscUtils.FillArrayWithNewIndex(out mBulkRArrayTemp, mBulkRArray, mRfChainIndexArray, mBulkRCalValue, mCalFreqs, 0.1, 3000, true);
            MiscUtils.FillArrayWithNewIndex(out mBulkRArrayTemp, mBulkRArrayTemp, mRfChainIndexArray, mBulkRCalValue, mCalFreqs, 3000.001, 6000, true);

            // Results are copied element by element into the lists obtained for writing in
            // UserSetup rather than replacing those references; the loop runs over the detector
            // offset count, so both temporary lists need at least that many entries.
            for (int kk = 0; kk < mDetectorOffsetArray.Count; kk++)
            {
                mDetectorOffsetArray[kk] = mDetectorOffsetArrayTemp[kk];
                mBulkRArray[kk] = mBulkRArrayTemp[kk];
            }
        }

        private void DefaultDacs()
        {
            this.mBulkRDAC.ApplySetting(2200);
            this.mDetOffsetDAC.ApplySetting(1960);
        }

        /// <summary>
        /// The first slope pair is compared against twice the tolerance and the last pair against
        /// the tolerance itself, each relative to the second or third slope. Example with tolerance
        /// 0.004: slopes 0.00118 and 0.0012 differ by 1.67%, beyond 0.8%, so the check fails. At
        /// least four slopes are needed, and a zero second or third slope throws.
        /// </summary>
        protected virtual bool InTolerance(List<double> alcSlopes, double tolerance)
        {
            bool retVal = true;

            double doubleTol = tolerance * 2;

            if (alcSlopes[1] != 0 && alcSlopes[2] != 0)
            {
                if ((Math.Abs((alcSlopes[ 1 ]- alcSlopes[ 0 ]) / alcSlopes[ 1 ]) > doubleTol))
                    retVal = false;
                if ((Math.Abs((alcSlopes[3] - alcSlopes[ 2 ]) / alcSlopes[ 2 ]) > tolerance))
                    retVal = false;
            }
            else
            {
                throw new Exception("Error: slope of 0 encountered in Linearity.InTolerance");
            }

            return retVal;
        }


        protected List<double> MeasurePowerAtDACSettings(List<double> refDacValues, double freq_Mhz)
        {
            List<double> measuredPower = new List<double>(new double[refDacValues.Count]);
            List<double> alcSlopes = new List<double>();
            string errMessage;
            double abusInt;


            for (int i = 0; i < refDacValues.Count; i++)
            {
                mRefDac.ApplySetting(refDacValues[i]);
                // Each reference DAC change is followed by a 500 ms wait before the analyzer
                // reading.
                System.Threading.Thread.Sleep(500);

                measuredPower[i] = MiscUtils.pround(mSAMeas.MakeMeas(), -3);

                // The unleveled flag is ignored at the first DAC value. On a uWave unit below 500
                // MHz, going unleveled at the last value only sets mBadOpAmpBandSwitch; any other
                // unleveled reading fails the run and is logged, but measuring continues.
                if (mDut.unleveled && i > 0)
                {
                    if (freq_Mhz < 500 && i == refDacValues.Count - 1 && mDut.IsuWave == true)
                    {
                        mBadOpAmpBandSwitch = true;

                    }
                    else
                    {
                        Status = PrimaryOutcome.Fail;
                        errMessage = string.Format("Error: Unit Went unleveled at Ref Dac = {0}, this unit has insufficent power",refDacValues[i]);
                        LoggingUtils.logErrorMessage("Linearity.MeasurePowerAtDACSetiings", errMessage);
                    }
                }


                abusInt = mIntAbus.MakeMeas();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Ref Dac: {0}      Power: {1}    INT ABUS: {2}", refDacValues[i], measuredPower[i], abusInt));
            }

            // N DAC values give N-1 slopes, each the power change over the DAC change clipped to
            // 0.0005..0.0025; e.g. a rise of 8 from 11500 to 19000 gives 8 / 7500 = 0.00107. The
            // clipping also keeps InTolerance from seeing a zero slope.
            for (int i = 0; i < refDacValues.Count-1; i++)
            {
                alcSlopes.Add(MiscUtils.clip((measuredPower[i+1] - measuredPower[i]) / (refDacValues[i+1] - refDacValues[i]), 0.0005, 0.0025));
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format(" Slope {0}-{1} = {2}",i,(i+1),alcSlopes[i]));
            }



            return alcSlopes;
        }

        public virtual List<double> GetCalFreqs()
        {
            // 3000.001 rather than 3000 puts the second point inside the upper band used by
            // StoreArrays, which runs from 3000.001 to 6000.
            return new List<double>(new double[] {1000, 3000.001, 4000, 5000, 6000 });
        }

        public virtual List<double> GetRefDacValues()
        {
            // Only the last value depends on frequency: 49000 up to 3000 MHz, 45000 above 3000 and
            // below 3900, and 47000 from 3900 up; e.g. 3000.001 gives 45000 and 4000 gives 47000.
            List<double> values = new List<double>(new double[] { 11500, 19000, 27000, 38000, 49000 });

            if (mFrequency_Mhz > 3000)
            {
                values[values.Count - 1] = 47000;

                if (mFrequency_Mhz < 3900)
                    values[values.Count - 1] = 45000;
            }

            return values;
        }

	}
}
