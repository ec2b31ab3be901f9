/*
 * Calibrates microwave ALC linearity by adjusting three DACs at each calibration frequency until
 * the loop gains measured at the reference DAC points agree. PerformLinearityAdjust walks the
 * frequencies GetCalFreqs supplies and measures slopes at the GetRefDacValues points. It updates
 * the detector offset, bulk R and log breakpoint DACs from secant slope estimates until
 * InTolerance passes. It appends one value per frequency for each of the three calibrations.
 * StoreArrays then spreads these values into the cal arrays band by band and copies them back, and
 * the cals are refreshed unless an abort was requested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;


//necessary for each module
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(420, "uWave Linearity Calibration")]

    public class UwaveLinearity : Linearity
    {
        /// <summary>
        /// Live reference to the instrument's log breakpoint cal array, obtained in UserSetup;
        /// StoreArrays writes into it element by element.
        /// </summary>
        protected List<double> mLogBkptArray;
        /// <summary>
        /// Work copy filled by StoreArrays before the results are copied back into mLogBkptArray.
        /// </summary>
        protected List<double> mLogBkptArrayTemp;
        /// <summary>
        /// One log breakpoint DAC result per calibrated frequency, appended in the same order as
        /// mCalFreqs.
        /// </summary>
        protected List<double> mLogBkptCalValue = new List<double>();
        DacSetting mLogBkptDAC;
        /// <summary>
        /// Number of leading frequencies removed from the results and from mCalFreqs after the
        /// sweep; it is set when the op-amp band switch flag ends a measurement.
        /// </summary>
        protected int mBlankFreqIndexes=0;
        #region constructor / disposer


        public UwaveLinearity(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public UwaveLinearity()
            : base()
        {
        }

        #endregion


        protected override void UserSetup()
        {
            // Base setup runs first; the fields below are used later by PerformLinearityAdjust and
            // StoreArrays.
            base.UserSetup();

            //get references to the cal arrays that we are modifying in this test
            mLogBkptArray = GetCalArrayForReadWrite("MW: ALC LOG BREAKPT");
            //get references to the instrument DAC settings for ALC Loop and PL Loop
            mLogBkptDAC = new DacSetting(mDut, "MW: LOG_BREAKPT_DAC", 0, 0, 4095, 1);
            //set mIntAbus's measurement name for ALC measurements
            mIntAbus.MeasName = "MW: INT_OUT";
            
        }


        /// <summary>
        /// Frequencies come in pairs either side of band edges, such as 1999.999 and 2000.0, so
        /// StoreArrays has a point at each edge of its ranges 0.1 to 1999.999, 2000 to 3199.999 and
        /// the high band; the top point is the instrument's maximum for 40000 or 31800 MHz models
        /// and 20000 otherwise.
        /// </summary>
        public override List<double> GetCalFreqs()
        {
            if (mDut.MaxFrequency_MHz == 40000)
                return new List<double> {10.0, 100.0, 250.0,
				 	                500.0, 750.0, 1000.0, 1500.0,
				 	                1999.999,
                                    2000.0,
                                    3199.999, MWLOWHIGHBANDCROSSMHZ,
                                    9999.999, 10000.0, 19999.999, 20000.001, 40000.0};
            else if (mDut.MaxFrequency_MHz == 31800)
                return new List<double> {10.0, 100.0, 250.0,
				 	                500.0, 750.0, 1000.0, 1500.0,
				 	                1999.999,
                                    2000.0,
                                    3199.999, MWLOWHIGHBANDCROSSMHZ,
                                    9999.999, 10000.0, 19999.999, 20000.001, 31800.0};
            else
                return new List<double> {10.0, 100.0, 250.0,
				 	                500.0, 750.0, 1000.0, 1500.0,
				 	                1999.999,
                                    2000.0,
                                    3199.999, MWLOWHIGHBANDCROSSMHZ,
                                    9999.999, 10000.0, 20000.0};


        }
        
        /// <summary>
        /// Picks five reference DAC points by the current frequency, for example 2500 MHz gives
        /// 10000 to 52000; at 20000 MHz and above both branches return the same list.
        /// </summary>
        public override List<double> GetRefDacValues()
        {
            if (mFrequency_Mhz < 2000)
                return new List<double> { 12000,20000, 30000, 40000, 48000 };
            else if (mFrequency_Mhz < 20000)
                return new List<double> { 10000,25000, 37000, 44000, 52000 };
            else if (mFrequency_Mhz < 30000)
                return new List<double> { 13000,25000, 35000, 42000, 50000 };
            else
                return new List<double> { 13000,25000, 35000, 42000, 50000 };
        }


        /// <summary>
        /// Store arrays that we modified in this test
        /// </summary>
        public override void StoreArrays()
        {
            // Each cal array is filled in three passes, one per band range: the first pass starts
            // from the live array and later passes chain from the temp result, so values from
            // earlier bands are kept.
            MiscUtils.FillArrayWithNewIndex(out mDetectorOffsetArrayTemp,mDetectorOffsetArray, mRfChainIndexArray, mDetOfsCalValue,mCalFreqs,0.1, 1999.999, true);
            MiscUtils.FillArrayWithNewIndex(out mDetectorOffsetArrayTemp,mDetectorOffsetArrayTemp, mRfChainIndexArray, mDetOfsCalValue,mCalFreqs, 2000, 3199.999, true);
            MiscUtils.FillArrayWithNewIndex(out mDetectorOffsetArrayTemp,mDetectorOffsetArrayTemp, mRfChainIndexArray, mDetOfsCalValue,mCalFreqs, MWLOWHIGHBANDCROSSMHZ, 40000.0, true);

            MiscUtils.FillArrayWithNewIndex(out mBulkRArrayTemp,mBulkRArray, mRfChainIndexArray, mBulkRCalValue,mCalFreqs, 0.1, 1999.999, true);
            MiscUtils.FillArrayWithNewIndex(out mBulkRArrayTemp,mBulkRArrayTemp, mRfChainIndexArray, mBulkRCalValue,mCalFreqs, 2000, 3199.999, true);
            MiscUtils.FillArrayWithNewIndex(out mBulkRArrayTemp,mBulkRArrayTemp, mRfChainIndexArray, mBulkRCalValue,mCalFreqs, MWLOWHIGHBANDCROSSMHZ, 40000.0, true);

            MiscUtils.FillArrayWithNewIndex(out mLogBkptArrayTemp,mLogBkptArray, mRfChainIndexArray, mLogBkptCalValue,mCalFreqs, 0.1, 1999.999, true);
            MiscUtils.FillArrayWithNewIndex(out mLogBkptArrayTemp,mLogBkptArrayTemp, mRfChainIndexArray, mLogBkptCalValue,mCalFreqs, 2000, 3199.999, true);
            MiscUtils.FillArrayWithNewIndex(out mLogBkptArrayTemp,mLogBkptArrayTemp, mRfChainIndexArray, mLogBkptCalValue,mCalFreqs, MWLOWHIGHBANDCROSSMHZ, 40000.0, true);

            // copy temp arrays
            for (int i = 0; i < mDetectorOffsetArray.Count; i++)
            {
                mDetectorOffsetArray[i] = mDetectorOffsetArrayTemp[i];
                mBulkRArray[i] = mBulkRArrayTemp[i];
                mLogBkptArray[i] = mLogBkptArrayTemp[i];
            }
        }//end of StoreArrays


        /// <summary>
        /// Perform the RF power / ALC gain optimization
        /// </summary>
        protected override void PerformLinearityAdjust()
        {
            //create place holders for logic
            List<double> refDacValues;
            List<double> alcSlopes = new List<double>();
            List<double> lastAlcSlopes = new List<double>();
            // Allowed relative spread between slopes: 0.004 for the first 10 iterations, then
            // 0.008 so the loop can converge before its 15-iteration limit.
            double medTol = 0.004;
            double highTol = medTol*2;
            double lastBulkRVal = 0,
                lastDetOfsVal = 0,
                lastBkptVal = 0,
                prevBulkRVal = 0,
                prevDetOfsVal = 0,
                prevBkptVal = 0;
            // Starting estimates of how each DAC count changes its slope; the signs match the clip
            // ranges used later, and these estimates carry over from one frequency to the next.
            double bulkRSlope = -0.0000005,
                detOfsSlope = -0.0000008,
                bkptSlope = 0.0000004,
                alcSlopeMin = .001, alcSlopeMax = .0015;

            //setup test iteration variables
            lastBulkRVal = 0.0;
            lastDetOfsVal = 0.0;
            lastBkptVal = 0;
            double tolerance;
            ( (ISourceAdjustment)mDut ).Frequency_MHz = 1000.0;
            ( (ISourceAdjustment)mDut ).Amplitude_dBm = 10;
            ( (ISourceAdjustment)mDut ).RFState = true;
            // ALC loop is closed for the measurements.
            mDut.AlcOpen = false;

            int j;

            //loop through each calibration freqency
            for (j = 0; j < mCalFreqs.Count; j++)
            {
                // The frequency list is ascending, so the first frequency above the instrument's
                // maximum ends the sweep.
                if (mCalFreqs[j] > mDut.MaxFrequency_MHz)
                {
                    break;
                }

                //Tune analyzer to this frequency
                mSA.Frequency_MHz = mCalFreqs[j];
                //again, just for setting previous defaults in DAC setting module so it won't show frequencies that don't apply
                ((ISourceAdjustment)mDut).Frequency_MHz = mCalFreqs[j];
                mFrequency_Mhz = mCalFreqs[j];

                mDut.AttenLevel_dB = 0;
                //New, tweak the DAC hunt ranges at higher frequencies
                if (mFrequency_Mhz > 30000)
                {
                    // Above 30 GHz the analyzer gets a narrower resolution bandwidth, a longer
                    // sweep and a marker band before measuring.
                    mSA.ResolutionBandwidth_MHz = 0.0003;
                    mSA.SweepTime_s = 0.2;
                    mSA.MarkerSetBand(0.01, 0.199);
                }
                mDut.SetALCSpeedUp(true);

                //get reference dac values
                refDacValues = GetRefDacValues();

                //"zero-out" ALC Slope DAC.
                mPowerLimitDac.ApplySetting(mPowerLimitDac.SettingUpperLimit);
                //grab some initial cal factors
                lastBulkRVal = mBulkRDAC.ReadSetting();
                // Iteration starts from the DAC values currently set in the instrument.
                lastDetOfsVal = mDetOffsetDAC.ReadSetting();
                lastBkptVal = mLogBkptDAC.ReadSetting(); 

                int iterations = 0;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, string.Format("\nFrequency: {0}",mFrequency_Mhz));
                //loop while approaching alc slopes of 1 / Dac Count
                do
                {
                    iterations++;
                    // Tolerance is chosen per iteration, so iterations 11 to 15 are judged against
                    // 0.008.
                    if (iterations > 10) tolerance = highTol;
                    else tolerance= medTol;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, string.Format("BulkR: {0}\tDet Offset: {1}\tLog Bkpt: {2}", lastBulkRVal,lastDetOfsVal,lastBkptVal));
                    //measure power at these dac values
                    alcSlopes = MeasurePowerAtDACSettings(refDacValues,mCalFreqs[j]);
                    if (mBadOpAmpBandSwitch) // out of band4 frequency range for opAmp
                    {
                        // Records how many leading frequencies to drop after the sweep and leaves
                        // this frequency's iteration early.
                        mBlankFreqIndexes = j+1; 
                        break;
                    }
                    if (!InTolerance(alcSlopes, tolerance))
                    {
                        // From the second iteration on, each slope estimate is the change in its
                        // measured slope divided by the change in its DAC since the last step,
                        // clipped to a fixed range of one sign; a DAC that did not move keeps its
                        // old estimate to avoid dividing by zero.
                        if (iterations > 1)
                        {
                            if (lastBulkRVal != prevBulkRVal)
                            {
                                bulkRSlope = MiscUtils.clip((alcSlopes[3] - lastAlcSlopes[3]) / (lastBulkRVal - prevBulkRVal), -0.000009, -0.0000004);
                            }
                            if (lastDetOfsVal != prevDetOfsVal)
                                detOfsSlope = MiscUtils.clip((alcSlopes[0] - lastAlcSlopes[0]) / (lastDetOfsVal - prevDetOfsVal), -0.00002, -0.0000004);
                            if (lastBkptVal != prevBkptVal)
                                bkptSlope = MiscUtils.clip((alcSlopes[2] - lastAlcSlopes[2]) / (lastBkptVal - prevBkptVal), 0.00000007, 0.0000005);
                        } //compute slopes

                        //tweak dac values
                        prevBulkRVal = lastBulkRVal;
                        prevDetOfsVal = lastDetOfsVal;
                        prevBkptVal = lastBkptVal;
                        // Newton-style step: for example detector offset 2000 with slopes[1] minus
                        // slopes[0] of 0.00001 and slope -0.0000008 gives 2000 - 12.5 = 1987.5
                        // before clipping to 1500 to 4000 and pround.
                        lastDetOfsVal = MiscUtils.pround(MiscUtils.clip(lastDetOfsVal + (alcSlopes[1] - alcSlopes[0]) / detOfsSlope, 1500, 4000), 0);
                        lastBulkRVal = MiscUtils.pround(MiscUtils.clip(lastBulkRVal + (alcSlopes[1] - alcSlopes[3]) / bulkRSlope, 100, 4000), 0);
                        lastBkptVal = MiscUtils.pround(MiscUtils.clip(lastBkptVal + (alcSlopes[1] - alcSlopes[2]) / bkptSlope, 100, 4000), 0);

                        //re-apply slopes
                        mBulkRDAC.ApplySetting(lastBulkRVal);
                        mDetOffsetDAC.ApplySetting(lastDetOfsVal);
                        mLogBkptDAC.ApplySetting(lastBkptVal);
                        //measure at original points

                        lastAlcSlopes = new List<double>(alcSlopes.ToArray());
                        if (AbortRequested)
                        {
                            break;
                        }
                        
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, string.Format("BlkR: {0}  DetOFF: {1}   Bkpt: {2}    BR-Slope: {3:0.00E0}     D-Slope: {4:0.00E0}    Bk-Slope: {5:0.00E0}", lastBulkRVal, lastDetOfsVal, lastBkptVal, bulkRSlope, detOfsSlope, bkptSlope));			

                    }//end if
                    //check for convergence or unconvergence
                } while (( !InTolerance(alcSlopes, tolerance) ) && (iterations < 15));

                if (AbortRequested) break;

                // Using all 15 iterations is treated as failure to converge.
                if (iterations == 15)
                {
                    Status = PrimaryOutcome.Fail;
                    LoggingUtils.logErrorMessage("Linearity.PerformLinearityAdjust", string.Format("Unalbe to linearize alc after {0} adjustments!!", iterations));
                }
                //check alc gain
                if ((alcSlopes[1] < alcSlopeMin) || (alcSlopes[1] > alcSlopeMax))
                {
                    // The gain slope range check is skipped when the band switch flag is set, and
                    // the flag is then cleared for the next frequency.
                    if (!mBadOpAmpBandSwitch)
                    {
                        Status = PrimaryOutcome.Fail;
                        LoggingUtils.logErrorMessage("Linearity.PerformLinearityAdjust", string.Format("The ALC Slope ({0}/Dac Count) is out of tolerance  ***** FAIL", alcSlopes[1]));
                    }
                }
                mBadOpAmpBandSwitch = false;
                //accept calibration values for this index
                mDetOfsCalValue.Add(lastDetOfsVal);
                mBulkRCalValue.Add(lastBulkRVal);
                mLogBkptCalValue.Add(lastBkptVal);

                IncrementProgress();
            } //end outerfor
            // Dropping the same leading count from the three result lists and from mCalFreqs keeps
            // them in step for StoreArrays.
            if (mBlankFreqIndexes > 0)
            {
                mDetOfsCalValue.RemoveRange(0,mBlankFreqIndexes);
                mBulkRCalValue.RemoveRange(0,mBlankFreqIndexes);
                mLogBkptCalValue.RemoveRange(0, mBlankFreqIndexes);

                mCalFreqs.RemoveRange(0, mBlankFreqIndexes);
            }
            if (!AbortRequested)
            {
                StoreArrays();
                ((ISourceAdjustment)mDut).RefreshCals();
            }

        }//end of PerformLinearityAdjust


        /// <summary>
        /// Check to see if ALC slopes are in tolerance
        /// </summary>
        /// <param name="alcSlopes">measured alc slopes in /dacCount</param>
        /// <param name="tolerance">tolerance (in decimal percent) in which alcSlopes must be within eachother</param>
        protected override bool InTolerance(List<double> alcSlopes, double tolerance)
        {
            bool inTol = true;
            // Detector offset is allowed twice the tolerance of the other two comparisons; with
            // tolerance 0.004, slopes of 0.0012 and 0.00121 differ by about 0.0083 relative and
            // fail the 0.008 limit.
            double highTol = tolerance *2;

            // Index 1 is the divisor; a zero at index 1 or 2 throws instead of returning a result.
            if ((alcSlopes[1] != 0) && (alcSlopes[2] != 0))
            {
                if (Math.Abs((alcSlopes[1] - alcSlopes[0]) / alcSlopes[1]) > highTol) inTol = false;  // Prop/Gain loop Vs. Det Offset
                if (Math.Abs((alcSlopes[3] - alcSlopes[1]) / alcSlopes[1]) > tolerance) inTol = false;  // Prop/Gain loop Vs. Bulk R
                if (Math.Abs((alcSlopes[2] - alcSlopes[1]) / alcSlopes[1]) > tolerance) inTol = false;  // Prop/Gain loop Vs. Bkpt
            }
            else
            {
                throw new Exception("Error: slope of 0 encountered in Linearity.InTolerance");
            }

            return inTol;
        }//end of InTolerance


    }//end of uw Linearity
}//end namespace
