/*
 * Aligns the ALC modulation DACs for a microwave-capable source in open loop. It overrides three
 * steps of CalOpenLoop: counting the calibration points, tuning the mod gain DAC, and tuning the
 * mod linearity DAC at the current point. The inherited mFreqIndex and mfreq_Mhz select that
 * point. Both tuning methods seed their DACs from the calibration arrays of the chosen mode
 * (digital, AM, microwave or analog). Each then repeatedly sets a DAC and takes three readings
 * from MeasureAbusValues, then writes the converged setting back into that mode's array at
 * mFreqIndex, where later points seed from it.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows.Forms;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;

// Mx4 uWave Calibration Steps

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Registered as algorithm 424 so the framework can run it as a Calibrate operation; all
    /// behaviour beyond the overridden steps comes from CalOpenLoop.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(424, "uWave Open Loop Calibration", OperationTypeEnum.Calibrate, OperationRecoverTypeEnum.Default)]
    public class UwaveOpenLoop : MxgCalibration.Measurements.CalOpenLoop // Open Loop Power Alignment
    {
        #region constructor

        public UwaveOpenLoop(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public UwaveOpenLoop()
        {
        }
        #endregion

        #region Implementation
        //*************************************************
        // Protected function called by Automatic methods
        //*************************************************

        protected override int FindCalFreqs()
        {
            // Upper bound for the microwave driver points; driver points at or above it end the
            // count.
            double maxFreq = mDut.MaxFrequency_MHz;
            int numPlots;

            // The multiplier on the point count; it stays 1 here.
            int NumSetsVNACal = 1;

            // Locate the start and stop
            int ii;
            for (ii = 0; ii < mCalArrayRfChainIndex.Count; ii++)
            {
                // Keeps moving the start forward, so it ends on the last entry at or below 5
                // before the 3199.999 cut-off; if no entry qualifies, mCalStartIndex keeps its
                // previous value.
                if (mCalArrayRfChainIndex[ii] <= 5)
                    mCalStartIndex = ii;
                if (mCalArrayRfChainIndex[ii] >= 3199.999)
                {
                    break;
                }
            }
            // The stop is the first entry at or above 3199.999, or Count if none is reached.
            mCalStopIndex = ii;
            
            // Scanning starts at 2, so driver entries 0 and 1 are never counted; ii ends at the
            // first entry at or above maxFreq, or at Count.
            for (ii = 2; ii < mCalArrayMWModDriverIndex.Count; ii++)
            {
                if (mCalArrayMWModDriverIndex[ii] >= maxFreq)
                {
                    break; // this is the last point
                }
            }

            // Take off the low frequency points that are not used
            numPlots = mCalStopIndex - mCalStartIndex + 1 + ii - 2;
            // Example: start 2 and stop 20 give 19 RF-chain points; a driver break at ii = 7 adds
            // 5, returning 24.
            return NumSetsVNACal*numPlots;
        }

        // **********************************************
        /// <summary>
        ///  Calibrate the pwr mod/gain offset over freq....
        ///  
        ///  This is where we appy the dac and then read our power meter to figure out the step size.
        ///  It will then adjust the gain dac by a certian amount so we can get to our reference value.
        ///  
        /// </summary>
        protected override void CalModGain(bool digRun, bool AMRun, bool uWaveRun, bool secondTime)
        {
            List<double> abusValues, lastabusValues;
            abusValues = new List<double>();
            lastabusValues = new List<double>();

            double abusCenter;
            // Centre of the three readings: 8000 for digital, 8000 at or above 40 MHz otherwise,
            // 6000 below. AM overrides both with 12000.
            if (digRun)
                abusCenter = 8000.0;
            else
            {
                if (mfreq_Mhz >= 40.0) // use small filter means spark no need for diag modulation.
                    abusCenter = 8000.0;
                else
                    abusCenter = 6000.0;
            }

            if (AMRun)
                abusCenter = 12000.0;

            // use minimum filter during alignment
            double srcOffset, srcGain, lin, refMidv;
            double midAbus, LERR, lastSrcOffset, lastLin, lastMidAbus, lastGainError, lastLinError, lastGainOld, lastGainNew;
            midAbus = LERR = lastSrcOffset = lastLin = lastMidAbus = lastGainError = lastLinError = 0.0;
            lastGainOld = lastGainNew = 0.0;
            int lastAbusPeakIndex = mFreqIndex == 0 ? 0 : mFreqIndex - 1;

            if (!uWaveRun)
            {
                if (mFreqIndex > 1)
                {
                    if ((mCalArrayRfChainIndex[mFreqIndex] - mCalArrayRfChainIndex[mFreqIndex - 1]) > .1)
                    lastAbusPeakIndex = mFreqIndex;
                }
            }
            // ************************************************************************
            if (secondTime) // for some reason the first time always has crapy dac estimsations so we always do it twice!
                lastAbusPeakIndex = mFreqIndex;

            bool firsttime = true;
            double scaleFactor = .003;

            // Initial slope guess, in gain error per DAC step, used until two iterations give a
            // measured slope.
            double dacscale = mDut.IsuWave ? 0.01 : 0.005;
            
            // Loop tolerance on |high − low|; it is looser at or above 20 GHz and doubles again
            // after 10 iterations.
            double abusError = 0.015;

            if (mfreq_Mhz >= 20000.0)
                abusError = 0.025;

            double biggerror = 2 * abusError;
            
            int numIter = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "*****MOD GAIN ADJUST****");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "offset\tgain\tlin\tLowAbus\tMidAbus\tHighAbus\tgainError\tlinError");

            // start adjust the modulation gain
            if (digRun)
            {
                // Digital and AM seed from the current point's own array entries; the lin DAC is
                // only reapplied past index 10, on a first pass, when the RF chain index jumps by
                // more than 0.1.
                srcOffset = mCalArrayAlcModOffsetDigital[mFreqIndex];
                srcGain = mCalArrayAlcModGainDigital[mFreqIndex];
                lin = mCalArrayALCModLinDigital[mFreqIndex];
                refMidv = mCalArrayAlcRefDacMidvDigital[mFreqIndex];
                // Aim: To speed up the value adjusting solution.
                if ((mFreqIndex > 10) && ((mCalArrayRfChainIndex[mFreqIndex] - mCalArrayRfChainIndex[mFreqIndex - 1]) > 0.1) && (!secondTime))
                {                                                                                                                               // only adjust lin DAC if RF chain is changed by more than 0.1
                    mModLinDac.ApplySetting(lin);
                }
                mModGainDac.ApplySetting(srcGain);
                MeasureAbusValues(refMidv, abusCenter, abusValues);
            }
            else if (AMRun)
            {
                srcOffset = mCalArrayAlcModOffsetAm[mFreqIndex];
                srcGain = mCalArrayAlcModGainAm[mFreqIndex];
                lin = mCalArrayAlcModLinAm[mFreqIndex];
                // The AM reference midpoint is shifted from the analog one by 800 per unit of
                // mAMMidVDelta, less 5600.
                refMidv = mCalArrayAlcRefDacMidvAnalog[mFreqIndex] + 800 * mAMMidVDelta[mFreqIndex] - 5600;

                if ((mFreqIndex > 10) && ((mCalArrayRfChainIndex[mFreqIndex] - mCalArrayRfChainIndex[mFreqIndex - 1]) > 0.1) && (!secondTime))
                {                                                                 // only adjust lin DAC if RF chain is changed by more than 0.1
                    mModLinDac.ApplySetting(lin);
                }
                mModGainDac.ApplySetting(srcGain);
                MeasureAbusValues(refMidv, abusCenter, abusValues);
            }
            else if (uWaveRun)
            {
                // Microwave seeds offset and gain from the previous point, so mFreqIndex must be
                // at least 1 here; lin comes from the current point.
                srcOffset = mCalArrayAlcModOffsetMW[mFreqIndex - 1];
                srcGain = mCalArrayAlcModGainMW[mFreqIndex - 1];
                lin = mCalArrayALCModLinMW[mFreqIndex];

                // The microwave points have no midpoint array of their own; the analog entry is
                // found by locating this driver frequency in mCalArrayMWRFChianIndex.
                refMidv = mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(mCalArrayMWRFChianIndex, mCalArrayMWModDriverIndex[mFreqIndex])];

                if (((mCalArrayMWModDriverIndex[mFreqIndex] - mCalArrayMWModDriverIndex[mFreqIndex - 1]) > 0.1) && (!secondTime))
                {                                                                 // only adjust lin DAC if RF chain is changed by more than 0.1
                    mModLinDac.ApplySetting(lin);
                }
                mModGainDac.ApplySetting(srcGain);
                MeasureAbusValues(refMidv, abusCenter, abusValues);
            }
            else // Analog
            {
                
                // Analog also seeds from the previous point, again needing mFreqIndex ≥ 1.
                srcOffset = mCalArrayAlcModOffsetAnalog[mFreqIndex - 1];
                srcGain = mCalArrayAlcModGain[mFreqIndex - 1];
                lin = mCalArrayALCModLin[mFreqIndex];
                if (mDut.IsuWave)
                    refMidv = mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(mCalArrayMWRFChianIndex, mCalArrayRfChainIndex[mFreqIndex])];
                else
                    refMidv = mCalArrayAlcRefDacMidvAnalog[mFreqIndex];

                // Below 10 MHz or when the RF chain index barely moves, the current point's own
                // gain and lin are used instead, and lin is always applied.
                if ((mfreq_Mhz < 10) || ((mCalArrayRfChainIndex[mFreqIndex] - mCalArrayRfChainIndex[mFreqIndex - 1]) < 0.1))
                {
                    srcGain = mCalArrayAlcModGain[mFreqIndex];
                    lin = mCalArrayALCModLin[mFreqIndex];
                    mModLinDac.ApplySetting(lin);
                }

                mModGainDac.ApplySetting(srcGain);
                MeasureAbusValues(refMidv, abusCenter, abusValues);
            }
            
            // Gain error is high reading minus low reading; the loop drives it toward zero.
            lastGainOld = MiscUtils.pround(abusValues[2] - abusValues[0], -5);

            
            // Runs at most 20 times; each pass adjusts only the gain DAC and re-measures.
            while (Math.Abs(lastGainOld) > abusError && numIter < 20)
            {
                numIter++;
                if (numIter > 10)
                    abusError = biggerror;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All,
                    string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}",
                          srcOffset, srcGain, lin, abusValues[0], abusValues[1], abusValues[2], lastGainOld, LERR));

                // calculate the slope
                // Saturation in ALC gain loop happens in high frequency, but not in low frequency
                // Do not use arbitrary gain 0.03 = (gainStep 1 / filterStep 3) for high frequency
                if (firsttime)
                    firsttime = false;
                else if (srcGain != lastGainNew)
                {
                    // Secant slope from the last two gain settings and their errors. It is skipped
                    // on the first pass, and when the gain did not move, to avoid dividing by
                    // zero. It is clipped so one noisy pair cannot produce a huge or reversed
                    // step.
                    if (uWaveRun)
                        dacscale = MiscUtils.clip((lastGainOld - lastGainError) / (srcGain - lastGainNew), 0.03, 0.06);
                    else
                        dacscale = MiscUtils.clip((lastGainOld - lastGainError) / (srcGain - lastGainNew), .001, 0.06);

                }

                // Saves this pass's setting and error so the next pass can compute the secant.
                lastSrcOffset = srcOffset;
                lastGainNew = srcGain;
                lastLin = lin;
                lastMidAbus = midAbus;
                lastGainError = lastGainOld;
                lastLinError = LERR;
                lastabusValues = new List<double>(abusValues.ToArray());

                // take the same linear scaling as Exhumed code
                if (uWaveRun)
                    srcGain = MiscUtils.clip(MiscUtils.pround(srcGain - lastGainOld / dacscale, 0), 10.0, 255.0);
                else
                    srcGain = MiscUtils.clip(MiscUtils.pround(srcGain - lastGainOld / dacscale, 0), 100.0, 4095.0);

                mModGainDac.ApplySetting(srcGain);
                MeasureAbusValues(refMidv, abusCenter, abusValues);
                midAbus = MiscUtils.pround(abusValues[1], -5);
                lastGainOld = MiscUtils.pround(abusValues[2] - abusValues[0], -5);
                // Linearity error is (high − mid) − (mid − low); it is only logged here.
                LERR = MiscUtils.pround(abusValues[2] - abusValues[1] - (abusValues[1] - abusValues[0]), -5);// using low and high to calcualated the error
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All,
                string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\n",
                      srcOffset, srcGain, lin, abusValues[0], abusValues[1], abusValues[2], lastGainOld, LERR));
            // Fail is set whenever all 20 iterations were used, even if the last reading
            // converged. Points at or below 5 MHz are exempt.
            if ((numIter >= 20) && (mfreq_Mhz > 5))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Unable to align the mod Gain dac after 10 tries ..... FAIL");
                Status = PrimaryOutcome.Fail;
            }
            // Stores the result in the active mode's gain array at this point.
            if (digRun)
                mCalArrayAlcModGainDigital[mFreqIndex] = srcGain;
            else if (AMRun)
                mCalArrayAlcModGainAm[mFreqIndex] = srcGain;
            else if (uWaveRun)
                mCalArrayAlcModGainMW[mFreqIndex] = srcGain;
            else
                mCalArrayAlcModGain[mFreqIndex] = srcGain;
        }


        // **********************************************
        // ****** Modulation linearity Calibration ******//
        // **********************************************

        protected override void CalModLin(bool digRun, bool AMRun, bool uWaveRun)
        {

            // Above 20 GHz no measurement is made: the microwave lin entry is fixed at 3000,
            // whatever mode flag is passed.
            if(mfreq_Mhz>20000)
            {
                mCalArrayALCModLinMW[mFreqIndex]=3000;
                return;
            }

            List<double> abusValues, lastabusValues;
            abusValues = new List<double>();
            lastabusValues = new List<double>();

            double abusCenter;

            // Same centre selection as in CalModGain.
            if (digRun)
                abusCenter = 8000.0;
            else
            {
                if (mfreq_Mhz >= 40.0)
                    abusCenter = 8000.0;
                else
                    abusCenter = 6000.0;
            }

            if (AMRun)
                abusCenter = 12000.0;


            double srcOffset, srcGain, lin, refMidv;
            double oldLinDelta, linLast = 0.0, lastSrcOffset, lastSrcGain, lastLinError, lastLinOld;
            lastSrcOffset = lastSrcGain = lastLinError = lastLinOld = 0.0;
            double gainLast = 0.0, gainL=0.0, lastgainError = 0.0, gainError = 0.0;
            // Starting slope, in linearity error per lin DAC step, used until a secant can be
            // measured.
            oldLinDelta = 0.001;

            // use minimum filter during alignment
            int lastAbusPeakIndex = mFreqIndex == 0 ? 0 : mFreqIndex - 1;

            bool firsttime = true;

            double scaleFactor = .003;
            double abusError = 0.015;


            int numIter = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "*****MOD LIN ADJUST****");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, "offset\tgain\tlin\tLowAbus\tMidAbus\tHighAbus\tgainError\tlinError");
            if (digRun)
            {
                srcOffset = mCalArrayAlcModOffsetDigital[mFreqIndex];
                refMidv = mCalArrayAlcRefDacMidvDigital[mFreqIndex];
                srcGain = mCalArrayAlcModGainDigital[mFreqIndex];
                lin = mCalArrayALCModLinDigital[mFreqIndex];
            }
            else if (AMRun)
            {
                refMidv = mCalArrayAlcRefDacMidvAnalog[mFreqIndex] + 800 * mAMMidVDelta[mFreqIndex] - 5600;
                srcOffset = mCalArrayAlcModOffsetAm[mFreqIndex];
                srcGain = mCalArrayAlcModGainAm[mFreqIndex];
                lin = mCalArrayAlcModLinAm[mFreqIndex];
            }
            else if (uWaveRun)
            {
                // Microwave seeds offset, gain and lin from the previous point, so mFreqIndex must
                // be at least 1.
                srcOffset = mCalArrayAlcModOffsetMW[mFreqIndex - 1];
                srcGain = mCalArrayAlcModGainMW[mFreqIndex - 1];
                lin = mCalArrayALCModLinMW[mFreqIndex - 1];

                refMidv = mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(mCalArrayMWRFChianIndex, mCalArrayMWModDriverIndex[mFreqIndex])];
            }
            else // Analog
            {

                // Analog uses the current point's values below 10 MHz or when the RF chain index
                // changes by less than 0.1. Otherwise it seeds from the previous point.
                if ((mfreq_Mhz < 10) || ((mCalArrayRfChainIndex[mFreqIndex] - mCalArrayRfChainIndex[mFreqIndex - 1]) < .1))
                {
                    // LEAVE THE WAY IT IS
                    srcOffset = mCalArrayAlcModOffsetAnalog[mFreqIndex];
                    srcGain = mCalArrayAlcModGain[mFreqIndex];
                    lin = mCalArrayALCModLin[mFreqIndex];
                }
                else
                {
                    srcOffset = mCalArrayAlcModOffsetAnalog[mFreqIndex - 1];
                    srcGain = mCalArrayAlcModGain[mFreqIndex - 1];
                    lin = mCalArrayALCModLin[mFreqIndex - 1];
                }
                
                if (mDut.IsuWave)
                    refMidv = mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(mCalArrayMWRFChianIndex, mCalArrayRfChainIndex[mFreqIndex])];//below 3GHz the uW midv are the same as the analog, so we index off the rf chain index, not the MW_MOD_DRIVER, which is above 3GHz
                else
                    refMidv = mCalArrayAlcRefDacMidvAnalog[mFreqIndex];

            }

            // Offset, gain and lin are all applied before the first reading so the baseline
            // reflects the full seed.
            mModOffsetDac.ApplySetting(srcOffset);
            mModGainDac.ApplySetting(srcGain);
            mModLinDac.ApplySetting(lin);
            MeasureAbusValues(refMidv, abusCenter, abusValues); // calucated the change in power for the three points

            // Linearity error: how far the mid reading sits from halfway between low and high.
            lastLinOld = MiscUtils.pround(abusValues[2] - abusValues[1] - (abusValues[1] - abusValues[0]), -5);


            // Targets |error| ≤ 0.005 within 20 passes; only the lin DAC changes inside the loop.
            while (Math.Abs(lastLinOld) > .005 && numIter < 20)
            {
                
                numIter++;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All,
                    string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}",
                           srcOffset, srcGain, lin, abusValues[0], abusValues[1], abusValues[2], gainError, lastLinOld));
                // Saturation in ALC gain loop happens in high frequency, but not in low frequency
                // Do not use arbitrary gain 0.03 = (gainStep 1 / filterStep 3) for high frequency

                if (firsttime)
                    firsttime = false;
                else if (lin != linLast)
                {
                    // Microwave passes the secant through MiscUtils.BoxOut with bounds ±0.0001.
                    // Other modes clip it to 0.0003–0.001. Both are skipped on the first pass and
                    // when lin did not move.
                    if (uWaveRun)
                        oldLinDelta = MiscUtils.BoxOut((lastLinOld - lastLinError) / (lin - linLast), -0.0001, 0.0001);
                    else
                        oldLinDelta = MiscUtils.clip((lastLinOld - lastLinError) / (lin - linLast), 0.0003, 0.001);
                    //an arbitrary limit, but this is to keep Lin DAC from getting too far out of range//
                }

                lastSrcOffset = srcOffset;
                lastSrcGain = srcGain;
                linLast = lin;
                gainLast = gainL;
                lastgainError = gainError;
                lastLinError = lastLinOld;
                lastabusValues = new List<double>(abusValues.ToArray());


                // Example: lin 2000, error 0.01, slope 0.001 gives 1990; the result is kept within
                // 0–4000.
                lin = MiscUtils.clip(MiscUtils.pround(lin - lastLinOld / oldLinDelta, 0), 0.0, 4000.0);// take the same linear scaling as Exhumed code
                mModLinDac.ApplySetting(lin);
                MeasureAbusValues(refMidv, abusCenter, abusValues);
                lastLinOld = MiscUtils.pround(abusValues[2] - abusValues[1] - (abusValues[1] - abusValues[0]), -5);
                // Mid level and gain error are recorded only for logging.
                gainL = MiscUtils.pround(abusValues[1], -5);
                gainError = MiscUtils.pround(abusValues[2] - abusValues[0], -5);

                // Below mSpeedupFreqMHz the loop accepts |error| < 0.01 at once; at or above it,
                // that looser limit applies only after more than 10 passes.
                if (mfreq_Mhz < mSpeedupFreqMHz)
                {
                    if (Math.Abs(lastLinOld) < 0.01)
                        break;// if too small error, do not need to run in 20 iterations
                }
                else
                {
                    if ((Math.Abs(lastLinOld) < 0.01) && (numIter > 10)) // relax the criterion // 
                        break;
                }
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All,
                string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\n",
                       srcOffset, srcGain, lin, abusValues[0], abusValues[1], abusValues[2], gainError, lastLinOld));
            // Fail needs all 20 passes above 5 MHz with lin still strictly inside 0–4000; a lin
            // pinned at a clip limit is not flagged.
            if ((numIter >= 20) && (mfreq_Mhz > 5) && (lin > 0) && (lin < 4000))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Unable to align the mod lin dac after 20 tries ..... FAIL");
                Status = PrimaryOutcome.Fail;
            }

            // Stores the tuned lin in the active mode's array at this point.
            if (digRun)
                mCalArrayALCModLinDigital[mFreqIndex] = lin;
            else if (AMRun)
                mCalArrayAlcModLinAm[mFreqIndex] = lin;
            else if (uWaveRun)
                mCalArrayALCModLinMW[mFreqIndex] = lin;
            else
                mCalArrayALCModLin[mFreqIndex] = lin;
        }




        #endregion
    }// class UwaveOpenLoop 
}
