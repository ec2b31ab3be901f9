namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Windows.Forms;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.Drivers.Interfaces;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Etms.MeasurementDrivers.Standalone;
    using Agilent.Gondor.Base;
    using Agilent.TMDeveloper.ComponentModel.Services;

    public partial class IqCal : MxgAdjustmentBase
    {
        #region Calibration Functions
        /// <summary>
        /// Function to perform Iq frequency optimizations
        /// </summary>
        /// <param name="frequency"></param>
        /// <param name="mCalArrayAlcMidv"></param>
        /// <param name="mCalArrayAlcIndex"></param>
        /// <param name="alcNumberOfElements"></param>
        /// <param name="alcRefDacMin"></param>
        /// <param name="alcRefDacMax"></param>
        /// <param name="alcRefDacSetting"></param>
        /// <param name="toleranceMultiplier"></param>
        /// <param name="delayMultiplier"></param>
        /// <returns></returns>
        private bool CalIqFreqOptimizations(double frequency, List<double> mCalArrayAlcMidv, List<double> mCalArrayAlcIndex,
          int alcNumberOfElements, double alcRefDacMin, double alcRefDacMax, out double alcRefDacSetting,
          out double toleranceMultiplier, out double delayMultiplier)
        {
            // Looks up the ALC mid voltage for the frequency from the cal arrays, adds a
            // band-dependent DAC offset and clips the sum to [alcRefDacMin, alcRefDacMax].
            // Example: a frequency of 5e9 with a mid voltage of 1000 gives 1000 + 200 = 1200
            // before clipping. In every accepted band the tolerance and delay multipliers come out
            // as 1.0.
            bool status = true;
            // These zero defaults stay in place for a frequency above 6e9. That case therefore
            // yields the unoffset mid voltage (still clipped) and multipliers of 0, along with a
            // false return.
            double alcMidVoltage = 0;
            double alcDacOffset = 0;
            double absoluteToleranceMultiplier = 0;
            double delayMultp = 0;

            // Fetch AlC MidVoltage and DAC for a given frequency
            alcMidVoltage = MiscUtils.getCalArrayElementUsingIndex(frequency, mCalArrayAlcMidv, mCalArrayAlcIndex, alcNumberOfElements, true);

            // Frequency mask for DAC offsets and other multipliers to aid convergence
            if (frequency < 350e6)
            {
                // The band below 350e6 and the band from 350e6 up to 2.2e9 share the same -250
                // offset, so a frequency of exactly 350e6 lands in the second band with identical
                // results.
                alcDacOffset = -250;
                absoluteToleranceMultiplier = 1.0;
                delayMultp = 1.0;
            }
            else if (frequency < 2.2e9)
            {
                alcDacOffset = -250;
                absoluteToleranceMultiplier = 1.0;
                delayMultp = 1.0;
            }
            else if (frequency <= 3e9)
            {
                // Upper edges are inclusive at 3e9 and 6e9 but exclusive at 350e6, 2.2e9 and
                // 4.5e9. So exactly 3e9 gets no offset, while anything above 4.5e9 up to and
                // including 6e9 gets +200.
                alcDacOffset = 0.0;
                absoluteToleranceMultiplier = 1.0;
                delayMultp = 1.0;
            }
            else if (frequency < 4.5e9)
            {
                alcDacOffset = 0.0;
                absoluteToleranceMultiplier = 1.0;
                delayMultp = 1.0;
            }
            else if (frequency <= 6e9)
            {
                alcDacOffset = 200.0;
                absoluteToleranceMultiplier = 1;
                delayMultp = 1.0;
            }
            else
            {
                // This branch still produces an output setting below, so callers must check the
                // false return to tell an out-of-range frequency from a valid one.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, "calIqFreqOptimizations -> Invalid Frequency");
                status = false;
            }

            //Actual
            alcRefDacSetting = alcMidVoltage + alcDacOffset;

            // Constrict the DacSettings
            alcRefDacSetting = MiscUtils.clip(alcRefDacSetting, alcRefDacMin, alcRefDacMax);
            // Both out values are written on every path, as C# requires for out parameters; the
            // invalid band leaves them at 0.
            delayMultiplier = delayMultp;
            toleranceMultiplier = absoluteToleranceMultiplier;
            return status;
        }

        /// <summary>
        /// Function to perform an I/Q Cal at a single ref frequency and output power
        /// </summary>
        /// <param name="iqAlcModMinimizeOffsetIterationObj"></param>
        /// <param name="iqQuadMinimizeOffsetIterationObj"></param>
        /// <param name="iqGainMinimizeOffsetIterationObj"></param>
        /// <param name="iqIOffMinimizeOffsetIterationObj"></param>
        /// <param name="iqQOffMinimizeOffsetIterationObj"></param>
        /// <param name="alcFailureCounter"></param>
        /// <param name="quadFailureCounter"></param>
        /// <param name="gainFailureCounter"></param>
        /// <param name="iOffFailureCounter"></param>
        /// <param name="qOffFailureCounter"></param>
        /// <param name="adjustAlc"></param>
        /// <param name="adjustQuad"></param>
        /// <param name="adjustGain"></param>
        /// <param name="adjustIOff"></param>
        /// <param name="adjustQOff"></param>
        /// <param name="scaleFactor"></param>
        /// <returns></returns>
        private bool CalIqRfOutputSingleFreq(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj,
          MinimizeOffsetIteration iqQuadMinimizeOffsetIterationObj,
          MinimizeOffsetIteration iqGainMinimizeOffsetIterationObj,
          MinimizeOffsetIteration iqIOffMinimizeOffsetIterationObj,
          MinimizeOffsetIteration iqQOffMinimizeOffsetIterationObj,
          int alcFailureCounter, ref int quadFailureCounter, ref int gainFailureCounter,
          ref int iOffFailureCounter, ref int qOffFailureCounter,
          bool adjustAlc, bool adjustQuad, bool adjustGain,
          bool adjustIOff, bool adjustQOff, double scaleFactor)
        {
            // Returns true only when no lower-level iteration failed and all four I/Q errors met
            // the tolerance on the same pass. Each failure counter passed by reference is
            // increased by the number of passes on which that adjustment missed its tolerance.
            bool status = false;
            bool successful = false;

            double wholePart = 0.0;
            // toleranceMultp sets the four-pass period for doubling the measurement averages, and
            // speedUpMultp sets the twelve-pass period for doubling the tolerance scale.
            double toleranceMultp = 4.0;
            double speedUpMultp = 12.0;
            // This is the starting tolerance scale. It is doubled at passes 12 and 24, to 3 and
            // then 6, within the 35-pass limit.
            double absToleranceMultp = 1.5;
            // thisRefFreq and remainder are reused below as scratch values for loop arithmetic,
            // measurements and log text, not only for their named meaning.
            double thisRefFreq = 0.0;
            double remainder = 0.0;
            double toleranceLimit = 0.0;
            // An absolute ALC measurement above this value during the loop triggers a fresh ALC
            // setup and forces another pass.
            double alcLoopVoltageLimit = 7.0;

            int measDelay_ms_ali = 1;
            int avgMultp = 0;
            int loop1 = 0;
            // Hard cap on the number of passes of the adjustment loop.
            int maxIqLoops = 35;
            int numIterations = 0;
            int iterationCounter = 0;
            int avgQuadMultp = 0;
            int avgGainMultp = 0;
            int avgIOffMultp = 0;
            int avgQOffMultp = 0;
            int quadFailures = 0;
            int gainFailures = 0;
            int iOffFailures = 0;
            int qOffFailures = 0;

            // Frequency_MHz is compared directly against mSpeedupFreqMHz, so both are taken in
            // MHz. Speed-up is turned on only strictly above the threshold.
            thisRefFreq = mDut.Frequency_MHz;

            if (thisRefFreq > mSpeedupFreqMHz)
            {
                mDut.SetALCSpeedUp(true);
            }
            else
            {
                mDut.SetALCSpeedUp(false);
            }

            // The ALC iteration's measurement delay is used when selecting circle point 1, before
            // any measurement is made.
            measDelay_ms_ali = iqAlcModMinimizeOffsetIterationObj.MeasDelay_ms;
            // Prepare for measurements
            MxgUtilities.IqCirclePoint(mDut, 1, measDelay_ms_ali, scaleFactor);
            // Cal ALC
            status = CalIqAlcSetup(iqAlcModMinimizeOffsetIterationObj, alcFailureCounter, adjustAlc);

            // Clearing adjustAlc means later CalIqAlcSetup calls inside the loop search again only
            // when the ALC error exceeds its threshold of 2. The caller's flag is not affected,
            // since it is passed by value.
            adjustAlc = false;

            // Save measNumAverages value
            avgQuadMultp = iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            // The original average counts of all four measurements are kept here because the loop
            // doubles them in place on the shared measurement objects. They are written back just
            // before the method returns.
            avgGainMultp = iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            avgIOffMultp = iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            avgQOffMultp = iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;

            string message;
            // If the initial ALC setup failed, the adjustment loop is skipped entirely; successful
            // stays false, and only the circle-point report and the error message follow.
            if (status)
            {
                bool condition;
                do
                {
                    // loop1 counts passes from 1, so the period checks below first fire on pass 4
                    // and on pass 12.
                    ++loop1;

                    message = "Loop Number: " + loop1.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);

                    // Speed the loop by averaging
                    thisRefFreq = Convert.ToDouble(loop1, CultureInfo.InvariantCulture);
                    // Floor and subtraction give the fractional part of loop1 / 4, which is
                    // exactly zero for multiples of 4 because these small quotients are exact in
                    // double. Example: pass 8 gives 2 - 2 = 0, while pass 9 gives 2.25 - 2 = 0.25.
                    wholePart = Convert.ToInt32(Math.Floor(thisRefFreq / toleranceMultp));
                    remainder = thisRefFreq / toleranceMultp - wholePart;

                    if (remainder == 0)
                    {
                        // Each doubling compounds on the last. By pass 32 every average count is
                        // 256 times its saved value, after eight doublings at passes 4, 8, ... 32.
                        avgMultp = iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2;
                        iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgMultp;
                        avgMultp = iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2;
                        iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgMultp;
                        avgMultp = iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2;
                        iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgMultp;
                        avgMultp = iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2;
                        iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgMultp;
                        message = iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of Quad Avgs: " + message);
                        message = iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of Gain Avgs: " + message);
                        message = iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of IOff Avgs: " + message);
                        message = iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of QOff Avgs: " + message);
                    }

                    // Increase the tolerance after a few loops
                    thisRefFreq = Convert.ToDouble(loop1, CultureInfo.InvariantCulture);
                    // Same fractional test with a period of 12; within the cap of 35, only passes
                    // 12 and 24 qualify.
                    wholePart = Convert.ToInt32(Math.Floor(thisRefFreq / speedUpMultp));
                    remainder = thisRefFreq / speedUpMultp - wholePart;

                    if (remainder == 0)
                    {
                        absToleranceMultp *= 2.0;
                        message = absToleranceMultp.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Tolerance Mult: " + message);
                    }

                    // Run the adjustments
                    if (adjustQuad)
                    {
                        iqQuadMinimizeOffsetIterationObj.MeasValue = 0;
                        status = IterationRoutines.minimizeOffset(iqQuadMinimizeOffsetIterationObj, out numIterations, out iterationCounter) && status;
                    }

                    if (adjustGain)
                    {
                        iqGainMinimizeOffsetIterationObj.MeasValue = 0;
                        status = IterationRoutines.minimizeOffset(iqGainMinimizeOffsetIterationObj, out numIterations, out iterationCounter) && status;
                    }

                    if (adjustIOff)
                    {
                        iqIOffMinimizeOffsetIterationObj.MeasValue = 0;
                        status = IterationRoutines.minimizeOffset(iqIOffMinimizeOffsetIterationObj, out numIterations, out iterationCounter) && status;
                    }

                    if (adjustQOff)
                    {
                        iqQOffMinimizeOffsetIterationObj.MeasValue = 0;
                        status = IterationRoutines.minimizeOffset(iqQOffMinimizeOffsetIterationObj, out numIterations, out iterationCounter) && status;
                    }

                    // Exit criteria
                    thisRefFreq = Math.Abs(iqQuadMinimizeOffsetIterationObj.MakeMeas());
                    // Each of the four checks makes a fresh measurement and compares its magnitude
                    // with that iteration's Tolerance times absToleranceMultp. A pass turns that
                    // adjustment off for the next loop; a miss turns it back on and bumps its
                    // failure count.
                    remainder = iqQuadMinimizeOffsetIterationObj.Tolerance;
                    remainder *= absToleranceMultp;
                    if (thisRefFreq < remainder)
                    {
                        // Only the quad check can set successful to true, and any later failing
                        // check resets it. Success therefore means all four passed on this same
                        // pass.
                        successful = true;
                        adjustQuad = false;
                    }
                    else
                    {
                        // Failure counts are per pass. For example, a quad error that misses on 5
                        // passes adds 5 to the caller's quadFailureCounter.
                        quadFailures++;
                        successful = false;
                        adjustQuad = true;
                    }

                    thisRefFreq = Math.Abs(iqGainMinimizeOffsetIterationObj.MakeMeas());
                    remainder = iqGainMinimizeOffsetIterationObj.Tolerance;
                    remainder *= absToleranceMultp;
                    if (thisRefFreq < remainder)
                    {
                        adjustGain = false;
                    }
                    else
                    {
                        gainFailures++;
                        successful = false;
                        adjustGain = true;
                    }

                    thisRefFreq = Math.Abs(iqIOffMinimizeOffsetIterationObj.MakeMeas());
                    remainder = iqIOffMinimizeOffsetIterationObj.Tolerance;
                    remainder *= absToleranceMultp;
                    if (thisRefFreq < remainder)
                    {
                        adjustIOff = false;
                    }
                    else
                    {
                        iOffFailures++;
                        successful = false;
                        adjustIOff = true;
                    }

                    thisRefFreq = Math.Abs(iqQOffMinimizeOffsetIterationObj.MakeMeas());
                    remainder = iqQOffMinimizeOffsetIterationObj.Tolerance;
                    remainder *= absToleranceMultp;
                    if (thisRefFreq < remainder)
                    {
                        adjustQOff = false;
                    }
                    else
                    {
                        qOffFailures++;
                        successful = false;
                        adjustQOff = true;
                    }

                    // Healthy console messages
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, "\nLoop Number: " + loop1.ToString());

                    // The report reads MeasValue rather than measuring again and applies the same
                    // tolerance rule. Its Passed/Failed labels reflect the value each iteration
                    // object holds after the checks above.
                    thisRefFreq = iqQuadMinimizeOffsetIterationObj.MeasValue;
                    message = "Quad Delta:        " + thisRefFreq.ToString("F7");
                    remainder = Math.Abs(iqQuadMinimizeOffsetIterationObj.MeasValue);
                    toleranceLimit = iqQuadMinimizeOffsetIterationObj.Tolerance * absToleranceMultp;
                    if (remainder < toleranceLimit)
                    {
                        message += "    -> Passed";
                    }
                    else
                    {
                        message += "    -> Failed";
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, message);

                    thisRefFreq = iqGainMinimizeOffsetIterationObj.MeasValue;
                    message = "Gain Delta:        " + thisRefFreq.ToString("F7");
                    remainder = Math.Abs(iqGainMinimizeOffsetIterationObj.MeasValue);
                    toleranceLimit = iqGainMinimizeOffsetIterationObj.Tolerance * absToleranceMultp;
                    if (remainder < toleranceLimit)
                    {
                        message += "    -> Passed";
                    }
                    else
                    {
                        message += "    -> Failed";
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, message);

                    thisRefFreq = iqIOffMinimizeOffsetIterationObj.MeasValue;
                    message = "I Offset Delta:    " + thisRefFreq.ToString("F7");
                    remainder = Math.Abs(iqIOffMinimizeOffsetIterationObj.MeasValue);
                    toleranceLimit = iqIOffMinimizeOffsetIterationObj.Tolerance * absToleranceMultp;
                    if (remainder < toleranceLimit)
                    {
                        message += "    -> Passed";
                    }
                    else
                    {
                        message += "    -> Failed";
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, message);

                    thisRefFreq = iqQOffMinimizeOffsetIterationObj.MeasValue;
                    message = "Q Offset Delta:    " + thisRefFreq.ToString("F7");
                    remainder = Math.Abs(iqQOffMinimizeOffsetIterationObj.MeasValue);
                    toleranceLimit = iqQOffMinimizeOffsetIterationObj.Tolerance * absToleranceMultp;
                    if (remainder < toleranceLimit)
                    {
                        message += "    -> Passed";
                    }
                    else
                    {
                        message += "    -> Failed";
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, message);

                    // Current settings
                    thisRefFreq = iqQuadMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "Quad Setting:      " + thisRefFreq.ToString());
                    thisRefFreq = iqGainMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "Gain Setting:      " + thisRefFreq.ToString());
                    thisRefFreq = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "I Gain Setting:    " + thisRefFreq.ToString());
                    thisRefFreq = mDut.ReadLatch("BB: IQ_Q_GAIN_DAC");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "Q Gain Setting:    " + thisRefFreq.ToString());
                    thisRefFreq = iqIOffMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "I Offset Setting:  " + thisRefFreq.ToString());
                    thisRefFreq = iqQOffMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "Q Offset Setting:  " + thisRefFreq.ToString());

                    // Exit conditions
                    if (successful)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "Exit Criterion ->  Passed\n");
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, "Exit Criterion ->  Failed\n");
                    }

                    // current alc status
                    thisRefFreq = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MakeMeas());

                    // An ALC error above 7 forces another ALC setup and marks the pass
                    // unsuccessful so the loop runs again. status is reassigned here, so the ALC
                    // setup result replaces the adjustment status from earlier in this pass.
                    if (thisRefFreq > alcLoopVoltageLimit)
                    {
                        status = CalIqAlcSetup(iqAlcModMinimizeOffsetIterationObj, alcFailureCounter, adjustAlc);
                        successful = false;
                    }

                    // The loop ends when 35 passes are done, when a pass had all four errors in
                    // tolerance and the ALC within limit, or as soon as status is false.
                    condition = loop1 < maxIqLoops && !successful && status;

                } while (condition);
            }

            // Measurement Debug
            message = "\nIQ Circle Point Measured Results";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, message);
            // Steps through circle points 0 to 7 with no extra delay and logs the ALC measurement
            // at each. The last point applied is 7.
            for (int loop_here = 0; loop_here <= 7; loop_here++)
            {
                MxgUtilities.IqCirclePoint(mDut, loop_here, 0, scaleFactor);
                thisRefFreq = iqAlcModMinimizeOffsetIterationObj.MakeMeas();
                message = "IQ Circle Point " + loop_here.ToString() + ": " + thisRefFreq.ToString("F7");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, message);
            }

            // A lower-level failure is reported in preference to a tolerance failure, because both
            // can be true at once.
            if (status == false)
            {
                message = "CAL ERROR -> The IQ Adjustment failed at the current RF frequency. \n" +
                                     "A lower level iteration operation failed.\n" +
                                     "Frequency: " + mDut.Frequency_MHz.ToString() + " MHz\n";
                LoggingUtils.logErrorMessage("calIqRfOutputSingleFreq()", message);
            }
            else if (successful == false)
            {
                message = "CAL ERROR ->  The IQ Adjustment failed at the current RF frequency.\n" +
                                     "All operations completed successfully, but the iteration \n" +
                                     "tolerance criterion was not satisfied.\n" +
                                     "Frequency: " + mDut.Frequency_MHz.ToString() + " MHz\n";
                LoggingUtils.logErrorMessage("calIqRfOutputSingleFreq()", message);
            }

            // Cleanup runs regardless of outcome: ALC speed-up is turned off, the saved averages
            // are restored, and the per-pass failure counts are added to the caller's totals.
            mDut.SetALCSpeedUp(false);
            iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgQuadMultp;
            iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgGainMultp;
            iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgIOffMultp;
            iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = avgQOffMultp;

            quadFailureCounter = quadFailureCounter + quadFailures;
            gainFailureCounter = gainFailureCounter + gainFailures;
            iOffFailureCounter = iOffFailureCounter + iOffFailures;
            qOffFailureCounter = qOffFailureCounter + qOffFailures;

            return status && successful;
        }

        /// <summary>
        /// IQ AlcSetup
        /// </summary>
        /// <param name="iqAlcModMinimizeOffsetIterationObj"></param>
        /// <param name="alcFailureCounter"></param>
        /// <param name="adjustAlc"></param>
        /// <returns></returns>
        private bool CalIqAlcSetup(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj, int alcFailureCounter, bool adjustAlc)
        {
            // Brings the absolute ALC error within ALC_Bit_dec (2). If it is already within 2 and
            // adjustAlc is false, nothing is changed. Otherwise it runs minimizeOffset, and if
            // that fails or ends above 2, it sweeps the setting from 50 upward in steps of 50 and
            // runs minimizeOffset again. The result is the last minimizeOffset status, forced
            // false by an exhausted sweep or by a failed run with error above 2.
            bool status = false;
            double pwrErr = 0;
            double ALC_Bit_dec = 2;
            double currentSetting = 0;
            double settingValue = 0;
            double alcModDacOffsetDac = 50;
            double alcLoopIntAbus = 0;
            int numIterations = 0;
            int iterationCounter1 = 0;

            // Check with it has converged already
            pwrErr = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MakeMeas());

            // With adjustAlc false, this branch is entered only when the absolute error is above
            // 2.
            if ((pwrErr > ALC_Bit_dec) || adjustAlc)
            {
                // The object's SettingValue is re-applied to the device so that minimizeOffset
                // starts from that value.
                settingValue = iqAlcModMinimizeOffsetIterationObj.SettingValue;
                currentSetting = iqAlcModMinimizeOffsetIterationObj.ReadSetting();
                iqAlcModMinimizeOffsetIterationObj.ApplySetting(settingValue);

                // Execute Routine
                iqAlcModMinimizeOffsetIterationObj.MeasValue = 0;
                // MeasValue is cleared first, matching how every minimizeOffset call in this class
                // is prepared.
                status = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out numIterations, out iterationCounter1);

                pwrErr = iqAlcModMinimizeOffsetIterationObj.MeasValue;
                // Maybe this is far away -jump to the center
                if ((status == false) || (Math.Abs(pwrErr) > ALC_Bit_dec))
                {
                    // Something is wrong start the search with jump
                    string message = "alcModDacOffsetDac: " + alcModDacOffsetDac.ToString() + "    alcLoopIntAbus: " + alcLoopIntAbus.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);
                    do
                    {
                        // Each sweep step applies the DAC value, waits, measures, then advances by
                        // 50. On exit, alcModDacOffsetDac is therefore 50 past the last value
                        // applied.
                        iqAlcModMinimizeOffsetIterationObj.ApplySetting(alcModDacOffsetDac);
                        MiscUtils.sleep(50);
                        alcLoopIntAbus = iqAlcModMinimizeOffsetIterationObj.MakeMeas();
                        message = iqAlcModMinimizeOffsetIterationObj.MeasValue.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);

                        alcModDacOffsetDac += 50;

                        // error
                        pwrErr = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);
                    }
                    // The sweep stops once the absolute error is at most 8 (4 × ALC_Bit_dec), or
                    // once the advanced value reaches 4095. Applied values run 50, 100, ... 4050;
                    // if none is close enough, the counter ends at 4100.
                    while ((alcModDacOffsetDac < 4095) &&
                            (pwrErr > 4 * ALC_Bit_dec));

                    // A value below 4095 means the sweep stopped on a close-enough point, so the
                    // fine search is rerun from there with Slope reset to 0. After an exhausted
                    // sweep it is not rerun, and status keeps the first run's result.
                    if (alcModDacOffsetDac < 4095)
                    {
                        iqAlcModMinimizeOffsetIterationObj.Slope = 0;
                        iqAlcModMinimizeOffsetIterationObj.MeasValue = 0;
                        status = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out numIterations, out iterationCounter1);
                    }

                    pwrErr = Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);
                    //if fail stop
                    if (((status == false) && (pwrErr > ALC_Bit_dec)) || (alcModDacOffsetDac > 4095))
                    {
                        string messageString = "CAL ERROR -> the ALC Adjustment failed at the current RF frequency.\n" +
                                             "This is usually caused by low RF power in digital modewith the ALC off.\n" +
                                             "    Frequency: " + mDut.Frequency_MHz.ToString() + " MHz";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, messageString);
                        status = false;
                        alcFailureCounter++;
                    }
                }
            }
            else
            {
                // The error is already within 2 and no adjustment was forced, so no setting is
                // applied to the device.
                status = true;
            }

            return status;
        }

        //Will be used only when Iq Bar minimum diiference adjustment is required between the Dc offsets
        private bool MinimizeDiffOffset(MinimizeOffsetIteration iterationObj, string abusNode1, string abusNode2, int measNumAverages, out int numIterations, out double iqDiffDac)
        {
            // Each pass reads both abus nodes, sets the iteration target to their average, runs
            // minimizeOffset, then reads both again and stops once they differ by at most 0.001.
            // Example: readings of 1.200 and 1.210 give a target of 1.205. After 11 missed passes
            // it returns false with numIterations 11 and iqDiffDac -99.
            bool outerLoopSuccess1 = false;
            bool innerLoopSuccess = false;
            bool done = false;
            double toleranceDB = 0.001;  // dB
            double valAbus1 = 0;
            double valAbus2 = 0;
            double difference = 0;
            int numToConverge = 0;
            int innerIterations = 0;
            double desiredMeasurementDac = 0;
            numIterations = 0;
            iqDiffDac = 0;

            // Run Iteration
            while (!done)
            {
                // The midpoint of the two readings becomes this pass's target, so the target moves
                // as the setting changes from pass to pass.
                valAbus1 = mDut.ReadAbus(abusNode1, measNumAverages, 0, 0.1);
                valAbus2 = mDut.ReadAbus(abusNode2, measNumAverages, 0, 0.1);

                desiredMeasurementDac = (valAbus1 + valAbus2) / 2;
                iterationObj.DesiredMeas = desiredMeasurementDac;

                // Adjust
                iqQQBarMinimizeDiffIterationObj.MeasValue = 0;
                // Success of the whole routine is decided by the re-measured difference below, not
                // by this inner call's return.
                innerLoopSuccess = IterationRoutines.minimizeOffset(iterationObj, out innerIterations,
                  out numToConverge);
                iqDiffDac = iterationObj.SettingValue;

                // Outer loop check
                valAbus1 = mDut.ReadAbus(abusNode1, measNumAverages, 0, 0.1);
                valAbus2 = mDut.ReadAbus(abusNode2, measNumAverages, 0, 0.1);

                difference = Math.Abs(valAbus1 - valAbus2);
                if (difference <= toleranceDB)
                {
                    done = true;
                    iqDiffDac = iterationObj.SettingValue;
                    outerLoopSuccess1 = true;
                }
                else
                {
                    // -99 marks a missed pass. It is replaced by SettingValue if a later pass
                    // meets the tolerance.
                    iqDiffDac = -99;
                    numIterations += 1;
                }

                // Check for exiting
                if (numIterations > 10)
                {
                    // numIterations grows only on missed passes, so the eleventh miss ends the
                    // loop. A successful pass exits with numIterations at 10 or less, which equals
                    // the number of earlier misses.
                    done = true;
                    outerLoopSuccess1 = false;
                }
            }

            return outerLoopSuccess1;
        }
        #endregion

        #region Plotting Functions

        private void CreateGainCorrectionGraph(IXYGraphProperties graph, IXYCurveProperties[] curves)
        {
            Color[] lineColors =
              {
                Color.Green,
                Color.Blue,
                Color.Red,
                Color.Purple,
                Color.Orange,
                Color.Gray,
                Color.GreenYellow,
                Color.LightBlue,
                Color.Pink,
                Color.Magenta
              };

            // Create the first curve with the calibration data
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = lineColors[0];
            curves[0].SymbolType = SymbolType.Triangle;
            curves[0].Label = "I Gain DAC Correction";

            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = lineColors[2];
            curves[1].SymbolType = SymbolType.Triangle;
            curves[1].Label = "Q Gain DAC Correction";

            // Initialize graph properties and plot curve
            graph.Name = "Gain DAC Correction";
            graph.Title = "Gain DAC Correction vs DAC Value";
            graph.YAxisLabel = "Gain DAC Correction";
            graph.XAxisLabel = "Gain DAC Value";
            // The X range is fixed from the DAC code list, while the Y axis limits are left to
            // auto-scaling in both directions.
            graph.XAxisMin = mDacCode[0];
            graph.XAxisMax = mDacCode[mDacCode.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            // Both curves are plotted using only the properties set above; this method assigns no
            // data points to them.
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
        }
    }

    #endregion Plotting Functions
}
