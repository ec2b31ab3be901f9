/*
 * Runs a user-mode fine RF flatness calibration of an I/Q channel with a power meter. For each of
 * ten flatness bands it steps across the band's frequency segment and measures power at baseband
 * offsets around a carrier that hops along the band. It turns the power differences into per-point
 * magnitude corrections and approximated phase corrections, then writes them back to the
 * instrument's calibration arrays. The constructors set the control mode to User, so each band
 * starts from unity magnitude corrections rather than the stored ones, and the two name overrides
 * direct results into arrays whose names carry a USER token. Each carrier position gets a fresh
 * reference power, and the running offset from the previous carrier is carried forward so
 * corrections stay continuous across hops. After all bands the instrument is reset and the
 * generated waveform deleted; the arrays are refreshed from RAM only if the run succeeded and was
 * not aborted.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;

using Agilent.CalTest.Common;

using Agilent.Etms.MeasurementDrivers.SS.Standalone;

using Agilent.Gondor.Base;

using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Services;

using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent;
using mfg = Agilent.Apa.MfgTools.MfgUtils;
using mxg = Agilent.Apa.MfgTools.MxgUtils;
using cal = Agilent.Apa.MfgTools.MxgUtils.MxgCalConstants;

using Agilent.CalTest.ModuleCommon;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// User-mode variant of the power-meter channel flatness calibration: it overrides the fine
    /// flatness sweep and the names of the magnitude and phase arrays it writes, and inherits
    /// everything else from its base class.
    /// </summary>
    [DesignerCategory("Code"), CalTestAlgorithmAttribute(250, "I/Q User Channel Correction Cal PM")]
    class IQChannelFlatnessCalUserPM : IQChannelFlatnessCalPM2
    {
        //=============================================
        public IQChannelFlatnessCalUserPM(IContainer container)
            : base(container)
        {
            //Assign enum
            mControlMode = ControlModeType.User;

            // Both constructors assign the same mode and run name, so either creation path yields
            // an identical measurement.
            mRunName = "CalIqChannelFlatnessUserPM";
        }
        //=============================================
        public IQChannelFlatnessCalUserPM()
            : base()
        {
            //Assign enum
            mControlMode = ControlModeType.User;

            mRunName = "CalIqChannelFlatnessUserPM";
        }
        //=============================================
        protected override bool MeasRfFlatnessFinePM(string attenuatorStep,
                                                     mfg.MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj,
                                                     List<double> rfChainIndex, List<double> midVernierPower,
                                                     int numRfChainElements)
        {
            // runOk accumulates success across every step. Once it is false the band loop ends
            // after the current band, but the reset, waveform deletion, error check and closing
            // log still run.
            bool runOk = true;
            // Set whenever the carrier moves, so the next point measures a new reference power
            // before any correction is computed.
            bool firstCorrectionPoint = true;
            bool correctionPointsValid = true;
            // Once a band's upper edge is at or above maxCalFreq, this flag makes every later band
            // skip measurement; the band that set it is still measured.
            bool badCorrectionData = false;
            // The detected flags mark points outside the usable range, measured from a carrier
            // pinned at the range edge; the Reset flags ask for invalid points on that side to be
            // filled from neighbouring valid corrections.
            bool rightShoulderDetected = false;
            bool leftShoulderDetected = true;
            bool leftShoulderReset = false;
            bool rightShoulderReset = false;
            // Stays false for a band that never reaches a reference measurement; such a band then
            // writes arrays sized from the stored magnitude array instead of measured data.
            bool collectData = false;
            bool checkCrossover = false;

            string cmd = "";
            string subSection = "MeasRfFlatnessFinePM";
            string msg = "";
            string arrayName = "";
            string arrayNameMag = "";
            string arrayNamePhase = "";


            // Each segment array holds three values: start frequency, stop frequency and step.
            int numSegments = 3;
            int indexIterator = 0;
            int msrmntNum = 0;
            int lastIndex = 0;

            // Carrier frequency in Hz, starting at one GHz; during a sweep it hops so each
            // measured point lies within flatnessBandNyqFreq of it.
            double fineVernierFrequency = cal.GHzToHz;
            /////////////
            double minIqSystemFreq = mMinIqFreq_MHz * cal.MHzToHz;
            double maxIqSystemFreq = mMaxIqFreq_MHz  * cal.MHzToHz;

            double minCalFreq = mMinCalFreq_MHz * cal.MHzToHz;
            double maxCalFreq = mMaxCalFreq_MHz * cal.MHzToHz;

            double minFreqRange = 0.0;
            double maxFreqRange = 0.0;

            double CWFreq = 0.0;

            // Frequency whose point is never overwritten in the correction array; set to the range
            // edge at a right shoulder or to the last reachable frequency before a carrier hop.
            double VernierFreqOffsetHz = 0.0;
            double VernierFreqOffsetConstrainedHz = 0.0;
            // dB offset of the last point measured from the previous carrier; it is added to every
            // new offset so corrections chain across hops, and it restarts at zero for a
            // left-shoulder reference.
            double previousOffset = 0.0;
            double MidVernierPower = 0.0;

            // Last carrier frequency sent to the instrument; starting at zero forces the first
            // point to program the carrier and take a reference.
            double AdjFreq = 0.0;

            // Largest baseband offset, 80 MHz, allowed either side of the carrier; points further
            // away are marked invalid.
            double flatnessBandNyqFreq = 80.0e6;

            double adjConstrainedFreq = 0.0;
            double AdjVernierConstrainedPower = 0.0;

            double refFrequency = 0.0;
            double refOffsetFreqHz = 0.0;

            // Smallest and largest dB offset since the last reference, used only for logging.
            double minCorrectionPower = 0.0;
            double maxCorrectionPower = 0.0;
            double previousNormValue = 0.0;
            double Offset = 0.0;

            double lastCorrection = 0.0;

            // Starting output level in dBm; replaced per carrier by interpolation from the chain
            // power table.
            double leftSweepPower = -20.0;

            List<double> segmentArray = new List<double>();
            List<double> correctionArray = new List<double>();
            List<double> phaseCorrectionArray = new List<double>();
            List<double> calArray = new List<double>();
            List<double> indexArray = new List<double>();

            LogSectionDelimeter(subSection, "Begin");

            // Sizes the working lists; the per-band lists are cleared and refilled again inside
            // the band loop.
            mxg.MxgUtilities.initArray(segmentArray, numSegments, 0.0);
            mxg.MxgUtilities.initArray(correctionArray, NUM_RF_FLATNESS_COLS, 0.0);
            mxg.MxgUtilities.initArray(phaseCorrectionArray, NUM_RF_FLATNESS_COLS, 0.0);
            mxg.MxgUtilities.initArray(calArray, NUM_RF_FLATNESS_COLS, 0.0);
            mxg.MxgUtilities.initArray(indexArray, NUM_RF_FLATNESS_COLS, 0.0);

            // Upper edges of the ten flatness bands, converted to Hz; the band loop indexes this
            // array from 0 to 9.
            List<double> freqBandRange = GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
            MiscUtils.convertFreqArrayToHz(freqBandRange, 10);

            // If the waveform cannot be created, runOk is false and the band loop body never
            // executes.
            runOk = runOk && CreateDcIqArbFile();

            mDut.Frequency_MHz = fineVernierFrequency / cal.MHzToHz;

            //Enable Override of wf center frequency adjustment.
            cmd = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            mDut.WriteDevice(cmd);
            cmd = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            mDut.WriteDevice(cmd);

            // Channel correction is switched on before any measurement in this routine.
            cmd = "DM:INT:CHAN:CORR:STATE ON";
            mDut.WriteDevice(cmd);

            // Opens the ALC loop and sets the starting level, toggling power search on and off and
            // waiting for completion before the first reference.
            mDut.AlcOpen = true;
            mDut.RFState = true;
            mDut.Amplitude_dBm = leftSweepPower;
            mDut.PowerSearchMode(true);
            mDut.PowerSearchMode(false);
            mDut.OperationComplete();

            IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
            IXYGraphProperties graphPropertiesPhase = GraphingService.GetGraphProperties();

            // One curve slot per band; curveProperties[indexIterator] receives that band's points
            // after its sweep.
            IXYCurveProperties[] curveProperties = new IXYCurveProperties[10];
            IXYCurveProperties[] curvePropertiesPhase = new IXYCurveProperties[10];

            CreateRfMagnitudeFlatnessGraph(graphProperties, curveProperties, "BB RF FINE FLATNESS MAGNITUDE vs Index", "BB RF FINE FLATNESS MAGNITUDE vs Index");
            CreateRfPhaseFlatnessGraph(graphPropertiesPhase, curvePropertiesPhase, "BB RF FLATNESS PHASE vs Index", "BB RF FLATNESS PHASE vs Index");

            //Now work your way thru the segmentArrays...
            for (indexIterator = 0; indexIterator < 10 && runOk && !AbortRequested; ++indexIterator)
            {

                // Reset per band so a band whose sweep never takes a reference is recognised after
                // the loop.
                collectData = false;

                msg = "Collecting Flatness data for segment " +
                                                        indexIterator.ToString(CultureInfo.InvariantCulture);
                LogSectionDelimeter(msg, msg);

                // Names of the segment, magnitude and phase arrays for this band; the latter two
                // include the attenuator step.
                arrayName = GenerateRfFlatnessIndexArrayName(indexIterator);
                arrayNameMag = GenerateRfFlatnessMagnitudeArrayName(indexIterator, attenuatorStep);
                arrayNamePhase = GenerateRfFlatnessPhaseArrayName(indexIterator, attenuatorStep);

                // Start with the first segment 
                segmentArray = GetCalArrayForRead(arrayName);
                MiscUtils.convertFreqArrayToHz(segmentArray, numSegments);

                // In User mode every magnitude entry starts at 1.0, unity linear gain, and
                // measured offsets become the whole correction. In Full mode the stored array
                // replaces it, and offsets are added to the stored values.
                correctionArray.Clear();
                phaseCorrectionArray.Clear();
                indexArray.Clear();

                mxg.MxgUtilities.initArray(correctionArray, NUM_RF_FLATNESS_COLS, 1.0);
                mxg.MxgUtilities.initArray(phaseCorrectionArray, NUM_RF_FLATNESS_COLS, 0.0);
                mxg.MxgUtilities.initArray(indexArray, NUM_RF_FLATNESS_COLS, 0.0);

                if (mControlMode == ControlModeType.Full)
                {
                    correctionArray = GetCalArrayForRead(arrayNameMag);
                }

                CWFreq = segmentArray[0] + MiscUtils.pround((segmentArray[1] - segmentArray[0]) / 2.0 / segmentArray[2], 0) * segmentArray[2];
                //Constrain and clip a segment frequency array to the intersection
                //of the system frequency operating range and the segment calibration
                //operating freq. Also, keep in mind that we want to avoid collecting data
                //at the lower and upper bounds of the Flatness Band
                if ((minCalFreq <= (freqBandRange[indexIterator] - 1000.0)) && (!badCorrectionData))
                {
                    // The band is processed only if minCalFreq is at least 1 kHz below its upper
                    // edge and no earlier band has already hit maxCalFreq; this check flags the
                    // last band that maxCalFreq reaches.
                    if (maxCalFreq <= freqBandRange[indexIterator] - 1000.0)
                    {
                        badCorrectionData = true;
                    }

                    // Lower sweep limit: band 0 starts 80 MHz above its segment start, later bands
                    // at the larger of segment start and the previous band's edge, never below
                    // minCalFreq. Example: band 0, start 10 MHz, minCalFreq 50 MHz gives max(90
                    // MHz, 50 MHz) = 90 MHz.
                    if (indexIterator == 0)
                    {
                        minFreqRange = segmentArray[0] + flatnessBandNyqFreq;

                    }
                    else
                    {
                        //pick the largest value.
                        minFreqRange = MiscUtils.maxValue(segmentArray[0], freqBandRange[indexIterator - 1]);
                    }
                    minFreqRange = MiscUtils.maxValue(minFreqRange, minCalFreq);

                    // Upper sweep limit: the last band may reach its band edge, earlier bands stop
                    // 1 kHz short of it, and none goes above maxCalFreq.
                    if (indexIterator == 9)
                    {
                        maxFreqRange = MiscUtils.minValue(segmentArray[1], freqBandRange[indexIterator]);
                    }
                    else
                    {
                        //return smallest value.
                        maxFreqRange = MiscUtils.minValue(segmentArray[1], freqBandRange[indexIterator] - 1000.0);
                    }
                    maxFreqRange = MiscUtils.minValue(maxFreqRange, maxCalFreq);

                    // Per-band sweep state is reset so shoulder flags, reference state and
                    // accumulated offset from the previous band do not carry over.
                    leftShoulderDetected = false;
                    rightShoulderDetected = false;
                    firstCorrectionPoint = true;
                    checkCrossover = false;
                    Offset = 0.0;
                    msrmntNum = 0;
                    lastIndex = 0;
                    leftShoulderReset = false;
                    rightShoulderReset = false;

                    // Steps through every segment point from start to stop; msrmntNum counts
                    // points and indexes the correction, phase and index lists.
                    for (double worker = segmentArray[0]; worker <= segmentArray[1] && !AbortRequested; worker += (1.0 * segmentArray[2]))
                    {
                        // Records each point's frequency in Hz as the x-values later used for
                        // phase approximation.
                        indexArray[msrmntNum] = worker;

                        // A point outside the usable range is measured from a carrier pinned at
                        // the nearer range edge, and it stays valid only while within 80 MHz of
                        // that edge.
                        if ((worker < minFreqRange) || (worker > maxFreqRange))
                        {
                            fineVernierFrequency = MiscUtils.clip(worker, minFreqRange, maxFreqRange);
                            // When the range has collapsed to one frequency equal to maxCalFreq or
                            // minCalFreq, both shoulders are flagged at once.
                            if ((fineVernierFrequency == minFreqRange) && (fineVernierFrequency == maxFreqRange) && (fineVernierFrequency == maxCalFreq))
                            {
                                VernierFreqOffsetHz = maxFreqRange;
                                leftShoulderDetected = true;
                                rightShoulderDetected = true;
                            }
                            else if ((fineVernierFrequency == minFreqRange) && (fineVernierFrequency == maxFreqRange) && (fineVernierFrequency == minCalFreq))
                            {
                                VernierFreqOffsetHz = 0.0;
                                leftShoulderDetected = true;
                                rightShoulderDetected = true;
                            }
                            else if (fineVernierFrequency == maxFreqRange)
                            {
                                VernierFreqOffsetHz = maxFreqRange;
                                rightShoulderDetected = true;
                            }
                            else if (fineVernierFrequency == minFreqRange)
                            {
                                VernierFreqOffsetHz = 0.0;
                                leftShoulderDetected = true;
                            }

                            // True only when the point lies within ±80 MHz of the carrier, that is
                            // when clipping the offset leaves it unchanged.
                            correctionPointsValid = !((worker - fineVernierFrequency) != (MiscUtils.clip((worker - fineVernierFrequency), -flatnessBandNyqFreq, flatnessBandNyqFreq)));

                            if (!correctionPointsValid)
                            {
                                // Keeps the latest invalid point so the left-shoulder backfill
                                // knows where valid data begins.
                                lastIndex = msrmntNum;
                            }

                            // The programmed offset; for an invalid point it is pinned at ±80 MHz,
                            // which the shoulder-reset checks below look for.
                            VernierFreqOffsetConstrainedHz = MiscUtils.clip((worker - fineVernierFrequency), -flatnessBandNyqFreq,
                                                                            flatnessBandNyqFreq);
                        }

                        else
                        {
                            leftShoulderDetected = false;
                            rightShoulderDetected = false;
                            // Hop when the point passes carrier plus 80 MHz. Example: carrier 1000
                            // MHz, step 10 MHz, point 1090 MHz: the carrier moves to 1160 MHz
                            // (clipped to the range), the loop stops at once because |1160 − 1080|
                            // = 80 is not above 80, and 1090 becomes a −70 MHz valid offset.
                            if (worker > (fineVernierFrequency + flatnessBandNyqFreq))
                            {
                                VernierFreqOffsetHz = fineVernierFrequency + flatnessBandNyqFreq;
                                fineVernierFrequency = MiscUtils.clip((fineVernierFrequency + 2.0 * flatnessBandNyqFreq), minFreqRange, maxFreqRange);

                                // Walks the carrier back one step at a time until the previous
                                // point is within 80 MHz, so that point can serve as the new
                                // carrier's reference.
                                while (Math.Abs(fineVernierFrequency - (worker - segmentArray[2])) > flatnessBandNyqFreq)
                                {
                                    fineVernierFrequency -= segmentArray[2];
                                }
                                msg = String.Format("Segment Fine Correction Min: {0,-7:f4}", minCorrectionPower);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
                                msg = String.Format("Segment Fine Correction Max: {0,-7:f4}", maxCorrectionPower);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
                            }
                            correctionPointsValid = !((worker - fineVernierFrequency) != (MiscUtils.clip((worker - fineVernierFrequency), -flatnessBandNyqFreq, flatnessBandNyqFreq)));
                            VernierFreqOffsetConstrainedHz = MiscUtils.clip((worker - fineVernierFrequency), -flatnessBandNyqFreq,
                                                                    flatnessBandNyqFreq);

                        }

                        // An invalid point pinned at −80 MHz on the left shoulder arms the
                        // backfill of earlier points.
                        if (leftShoulderDetected && !correctionPointsValid && (VernierFreqOffsetConstrainedHz == -flatnessBandNyqFreq))
                        {
                            leftShoulderReset = true;
                        }

                        // An invalid point pinned at +80 MHz on the right shoulder makes this
                        // point copy or extrapolate its neighbours.
                        if (rightShoulderDetected && !correctionPointsValid && (VernierFreqOffsetConstrainedHz == flatnessBandNyqFreq))
                        {
                            rightShoulderReset = true;
                        }


                        // The carrier changed: apply the power interpolated from rfChainIndex and
                        // midVernierPower at the new frequency, and force a new reference
                        // measurement.
                        if (fineVernierFrequency != AdjFreq)
                        {
                            leftSweepPower = mxg.MxgUtilities.interpolateArray(fineVernierFrequency, rfChainIndex, 
                                                                               midVernierPower, numRfChainElements);

                            mDut.Frequency_MHz = fineVernierFrequency / cal.MHzToHz;
                            mDut.Amplitude_dBm = leftSweepPower;

                            AdjFreq = fineVernierFrequency;

                            firstCorrectionPoint = true;
                            refFrequency = fineVernierFrequency / cal.MHzToHz;
                            msg = "\nSegment CW Frequency: " + refFrequency.ToString(CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
                        }

                        // Want to take measurement with VernierClockFrequency sitting at the left hand edge of Nyquist. 
                        // This measurement will provide the 0-dB reference for the remainder of the data in this segment.
                        if (firstCorrectionPoint)
                        {

                            // At the left shoulder the reference is carrier plus 80 MHz, clipped
                            // to the range, and the chained offset restarts at zero. Otherwise the
                            // reference is the previous point, and its offset from the old carrier
                            // becomes previousOffset.
                            if (leftShoulderDetected)
                            {
                                refOffsetFreqHz = MiscUtils.clip((fineVernierFrequency + flatnessBandNyqFreq), minFreqRange, maxFreqRange);

                                refFrequency = refOffsetFreqHz - fineVernierFrequency;

                                cmd = ":RAD:ARB:BAS:FREQ:OFFS:NLIM " + refFrequency.ToString(CultureInfo.InvariantCulture);

                                previousOffset = 0.0;
                            }
                            else
                            {
                                refOffsetFreqHz = MiscUtils.clip((worker - segmentArray[2]), minFreqRange, maxFreqRange);

                                refFrequency = refOffsetFreqHz - fineVernierFrequency;

                                cmd = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + refFrequency.ToString(CultureInfo.InvariantCulture));

                                previousOffset = Offset;

                                if (!rightShoulderDetected)
                                {
                                    checkCrossover = false;
                                }
                            }

                            // Programs the reference offset, waits for completion and 50 ms,
                            // levels power with a power search, then settles again before the
                            // reference reading.
                            mDut.WriteDevice(cmd);
                            mDut.OperationComplete();

                            mfg.MiscUtils.sleep(50);

                            runOk = PowerSearch(iqAlcModMinimizeOffsetIterationObj) && runOk;

                            mDut.OperationComplete();

                            mfg.MiscUtils.sleep(50);

                            // Sentinels chosen so the first offset after this reference sets both
                            // the minimum and the maximum.
                            minCorrectionPower = 100000.0;
                            maxCorrectionPower = -100000.0;

                            previousNormValue = MidVernierPower;
                            // Reference power in dBm, measured at the RF frequency
                            // refOffsetFreqHz.
                            MidVernierPower = MeasPowerDbm(refOffsetFreqHz);

                            refFrequency = refOffsetFreqHz / cal.MHzToHz;
                            msg = "Segment Reference Frequency: " + refFrequency.ToString(CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                            msg = String.Format("Segment Reference Power: {0,-7:f4}", MidVernierPower) + " dBm";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                            msg = "Index\t   Freq\\tMeas Power\t  Coarse  \t   Fine   \tCoarse +\tCrossover";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                            msg = "  #  \t   (MHz)\t  (dBm) \tCorrection\tCorrection\t  Fine  \tCorrection";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                            firstCorrectionPoint = false;

                            collectData = true;

                        }

                        // Now measure wrt. to Vernier Frequency
                        if (correctionPointsValid)
                        {
                            // Moves the tone to this point's offset and lets it settle before
                            // measuring.
                            cmd = String.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + VernierFreqOffsetConstrainedHz.ToString(CultureInfo.InvariantCulture));
                            mDut.WriteDevice(cmd);

                            mDut.OperationComplete();
                            // Allow settle time
                            mfg.MiscUtils.sleep(50);

                            adjConstrainedFreq = MiscUtils.clip(worker, minFreqRange, maxFreqRange);

                            // Power at the point; its difference from the reference, plus
                            // previousOffset, is the point's correction relative to the chain's
                            // first reference.
                            AdjVernierConstrainedPower = MeasPowerDbm(worker);

                            if (checkCrossover)
                            {
                                if (Math.Abs(Offset - (MidVernierPower - AdjVernierConstrainedPower + previousOffset)) > 0.4)
                                {
                                    msg = "Segment Crossover Correction magnitude violation.";
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
                                    runOk = false;
                                }

                                checkCrossover = false;
                            }

                            // Example: reference −10.0 dBm, measured −10.3 dBm, previousOffset 0.2
                            // dB gives Offset 0.5 dB, which User mode stores as dbToLinear(0.5).
                            Offset = MidVernierPower - AdjVernierConstrainedPower + previousOffset;
                            if (Offset < minCorrectionPower)
                                minCorrectionPower = Offset;
                            if (Offset > maxCorrectionPower)
                                maxCorrectionPower = Offset;

                            // Full mode adds the offset to the stored correction converted to dB;
                            // User mode adds it to zero, so the stored value is the offset alone.
                            if (mControlMode == ControlModeType.Full)
                            {
                                lastCorrection = MiscUtils.linearToDb(correctionArray[msrmntNum], false);
                            }
                            else
                                lastCorrection = 0.0;

                            // The point at VernierFreqOffsetHz keeps its existing correction
                            // value.
                            if (worker != VernierFreqOffsetHz)
                                correctionArray[msrmntNum] = MiscUtils.dbToLinear(lastCorrection + Offset, false);
                        }


                        // Right shoulder: User mode repeats the previous correction; Full mode
                        // extrapolates linearly from the two previous points, so 1.02 then 1.01
                        // gives 1.00.
                        if (rightShoulderReset)
                        {
                            if (mControlMode == ControlModeType.Full)
                            {
                                correctionArray[msrmntNum] = (correctionArray[msrmntNum - 1]) - (correctionArray[msrmntNum - 2] - correctionArray[msrmntNum - 1]);
                            }
                            else
                            {
                                correctionArray[msrmntNum] = correctionArray[msrmntNum - 1];
                            }
                            rightShoulderReset = false;
                        }


                        // Fires at the second valid point after the last invalid one. It fills
                        // every earlier index downward from the first valid correction: a copy in
                        // User mode, or linear extrapolation in Full mode, which needs the current
                        // point as x+2.
                        if (leftShoulderReset && correctionPointsValid && (lastIndex == (msrmntNum - 2)))
                        {
                            for (int x = msrmntNum - 2; x >= 0; x--)
                            {
                                if (mControlMode == ControlModeType.Full)
                                {
                                    correctionArray[x] = correctionArray[x + 1] - (correctionArray[x + 2] - correctionArray[x + 1]);
                                }
                                else
                                {
                                    correctionArray[x] = correctionArray[x + 1];
                                }
                            }
                            leftShoulderReset = false;
                        }

                        // Trace row per point: index, MHz, measured power, prior correction,
                        // offset, their sum and previousOffset. For invalid points the power and
                        // offset columns repeat the last valid measurement.
                        msg = String.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}\t,{4,-7:f4}\t,{5,-7:f4}\t,{6,-7:f4}",
                                             msrmntNum,(worker / cal.MHzToHz),AdjVernierConstrainedPower, lastCorrection, Offset,
                                             (lastCorrection + Offset),previousOffset);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Trace, msg);

                    msrmntNum++;

                    }

                    msg = String.Format("Segment Fine Correction Min: {0,-7:f4}", minCorrectionPower);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
                    msg = String.Format("Segment Fine Correction Max: {0,-7:f4}", maxCorrectionPower);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

 
                }

                // Instrument and power sensor errors are checked after every band, and a band that
                // reports errors has nothing written.
                runOk = (!mxg.MxgUtilities.checkInstErrors(mDut)) && runOk;
                runOk = !CheckPmErrors(mPowerSensor) && runOk;

                //Perform curve fitting and copy to FPGA class.
                if (runOk)
                {

                    // Normalisation precedes phase approximation, which works from the normalised
                    // magnitudes and the point frequencies; the phase is then shifted for
                    // graphing. A band without data takes its point count from the stored
                    // magnitude array instead.
                    if (collectData)
                    {
                        //First normalize to center!
                        NormalizeToCenter(correctionArray, msrmntNum);

                        //Then calculate Phase Approximations.
                        PhaseApproximation(indexArray, correctionArray, msrmntNum, phaseCorrectionArray);

                        //Next, offset the phase data so it is centered about zero for graphing purposes.
                        OffsetToCenter(phaseCorrectionArray, msrmntNum);

                        //Graph the results to view them.
                        double phaseIndex = 0.0;
                        for (int i = 0; i < msrmntNum; i++)
                        {
                            phaseIndex = i;
                            GraphingService.AddPointToCurve(graphProperties, curveProperties[indexIterator], phaseIndex, correctionArray[i]);
                            GraphingService.AddPointToCurve(graphPropertiesPhase, curvePropertiesPhase[indexIterator], phaseIndex, phaseCorrectionArray[i]);
                        }
                    }
                    else
                    {
                        //Calculate the number of msrmnts.
                        msrmntNum = mDut.GetCalArraySize(arrayNameMag);
                    }

                    //Copy Data to respective calArrays.
                    //Write the magnitude correction array
                    GetCalArrayForReadWriteLocal(arrayNameMag);
                    // Only the first msrmntNum entries are written, so the written length matches
                    // the points swept, or the stored size for a skipped band.
                    mxg.MxgUtilities.initList(calArray, msrmntNum, 0.0);
                    calArray = correctionArray.GetRange(0, msrmntNum);

                    mDut.WriteCalArray(arrayNameMag, calArray);

                    //Write the phase correction array...
                    GetCalArrayForReadWriteLocal(arrayNamePhase);
                    mxg.MxgUtilities.initList(calArray, msrmntNum, 0.0);
                    // Phase entries are written with the same length as the magnitude entries for
                    // this band.
                    calArray = phaseCorrectionArray.GetRange(0, msrmntNum);

                    mDut.WriteCalArray(arrayNamePhase, calArray);

                }
                else
                {
                    // On failure this band's arrays are not written, and the last carrier
                    // frequency is logged to locate the problem.
                    refFrequency = fineVernierFrequency / cal.MHzToHz;
                    msg = "Error During Fine RF Flatness Alignment Procedure at CW Freq: " + refFrequency.ToString(CultureInfo.InvariantCulture) + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, msg);
                }

                // Progress advances once per band whether it passed, failed or was skipped.
                IncrementProgress();

            }

            // After the band loop the instrument is reset and the waveform used for the
            // measurements is deleted.
            mDut.Reset();

            cmd = "MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'";
            mDut.WriteDevice(cmd);

            runOk = (!mxg.MxgUtilities.checkInstErrors(mDut)) && runOk;
            // An abort during the run also blocks the refresh, so partially measured arrays are
            // not committed.
            runOk = (runOk && !AbortRequested);
            if (runOk)
            {
                msg = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

                // Refresh happens once, after all bands, rather than per band.
                mDut.RefreshCals();
            }

            LogSectionStatus(subSection, runOk);
            LogSectionDelimeter(subSection, "End");

            // One final progress step follows the per-band steps.
            IncrementProgress();

            return runOk;
        }

        protected override string GenerateRfFlatnessMagnitudeArrayName(int band, string attenuatorStep)
        {
            // Builds names such as the magnitude array for band 3, combining the USER token, the
            // upper-cased attenuator step and the band number formatted with the invariant
            // culture.
            return string.Format("BB: RF FLATNESS USER " + attenuatorStep.ToUpper() + " MAGNITUDE " + band.ToString(CultureInfo.InvariantCulture));
        }

        protected override string GenerateRfFlatnessPhaseArrayName(int band, string attenuatorStep)
        {
            // Same pattern as the magnitude name with PHASE in place of MAGNITUDE, so both arrays
            // of a band share step and band number.
            return String.Format("BB: RF FLATNESS USER " + attenuatorStep.ToUpper() + " PHASE " + band.ToString(CultureInfo.InvariantCulture));
        }
    }
}
