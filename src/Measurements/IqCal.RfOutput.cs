using System;
using System.Windows.Forms;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.CalTest.Common.Utility;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{   
    /// <summary>    
    /// This is the measurement class for I/Q Calibration.   
    /// </summary>    
    public partial class IqCal : MxgAdjustmentBase
    {
        #region Methods

        /// <summary>        
        /// I/Q RF Output Calibration        
        /// </summary>        
        /// <param name="calType">Specifies the CalType as either Dc or Swept</param>
        /// <param name="calStartFreq">The frequency to use for CalIqType Dc</param>
        /// <param name="calStopFreq">Not used for CalIqType Dc</param>
        /// <param name="scaleFactor">Scale factor for the I/Q delta measurements</param>
        /// <returns>True if calibration passes, else False.</returns>
        private bool CalIqRfOutput(CalIqTypeEnum calType,
             double calStartFreq, double calStopFreq, double scaleFactor)
        {
            #region Variables
            // Frequency of the current point: in Hz inside the sweep loop, and in MHz only where
            // it is formatted for a log line.
            double fv = 0.0;
            double freqMHz;
            double iv = 0.0;
            double iterationDelta = 0.0;
            // These four values are reused as scratch constructor arguments (midpoint, default,
            // adjustment, step) for each Setting built below. They are reset before each group, so
            // the order of the groups matters.
            double mxgAbusDacSettingMidv = 0.0;
            double mxgAbusDacSettingDefault = 0.0;
            // Despite its prefix this is a local. It first serves as a constructor argument, and
            // later holds the gain-balance ratio during the linearity correction.
            double m_gainBalanceAdjustment = 4095.0;
            double bv = 1.0;
            double calAlcMod = 0.0;
            double calQuad = 0.0;
            double calGain = 0.0;
            double calIiOff = 0.0;
            double calQiOff = 0.0;
            // Used only to turn the ARB I-data latch into the scale factor: 32767 * sqrt(2) is the
            // divisor.
            double sqrt2 = System.Math.Sqrt(2.0);
            // Lower and upper bounds that the scale factor is clipped to, after it is rescaled by
            // the ARB I-data latch.
            double pwrIqRef_nominal = 0.15;
            double pwrIqRef_maximum = 0.999;
            double abusRR_low = -12.0;
            double abusRR_high = 12.0;
            // Base tolerances for each iteration. Later they are multiplied by the ppm scale from
            // CalIqFreqOptimizations, and in DC mode also by 0.4.
            double toleranceAlcMod = 0.25;
            double toleranceQuad = 0.008;
            double toleranceGain = 0.008;
            double toleranceOffs = 0.006;
            double badCalBalVal = 1.0;
            double mxgAlcRefDacSetting;
            double curAlcRefDacSettingLowerLimit;
            double curAlcRefDacSettingUpperLimit;
            double deltaAlcRefDacSettingPpmScale;
            double optTimeScaleRatio;
            // Passed unchanged to every CalIqFreqOptimizations call.
            int zeroNumber = 0;
            double iqarb;
            double qgcp;
            double qgcn;
            double iqgc;


            // Per-measurement acquisition bandwidth factors. Each one also multiplies
            // optTimeScaleRatio to give that iteration's measurement delay.
            int acqBWFactorAlc = 1;
            int acqBWFactorQuad = 1;
            int acqBWFactorGain = 1;
            int acqBWFactorOffs = 1;
            int numCalPoints = 10;
            // Starting average count for every AbusMeas. Later this variable is reused as scratch,
            // first for the DC-mode averaging boost and then for logging iteration counts.
            int numMeasAverages = 32;
            int constNumMeasAve = 35;
            int iqMaxDac = 32767;
            int iq_index = 0;
            // Passed by ref into every CalIqRfOutputSingleFreq call, so they add up across all
            // frequencies and are logged after the sweep.
            int quadFailureCounter = 0;
            int gainFailureCounter = 0;
            int iOffFailureCounter = 0;
            int qOffFailureCounter = 0;
            bool zeroSpanSweep = false;

            // Check for Pass/Fail
            bool calIqRfOutputOk = true;
            bool writeArrayOk = false;
            // Holds the ref-DAC optimization result in DC mode, and is then overwritten by the
            // single-frequency calibration result.
            bool initialRefDacRough = true;
            // Swept-mode counterpart of initialRefDacRough. It is set from CalIqFreqOptimizations
            // at each point, and then from CalIqRfOutputSingleFreq.
            bool initialRefDacRefine = true;
            // True only for the first swept frequency. It selects seeding from the iteration
            // objects' current values rather than from the previous array entry.
            bool initialRefDacFeldspar = true;
            // Passed as is to CalIqRfOutputSingleFreq, together with the five check flags below.
            int checkforIntegratorError = 0;
            bool checkForAmplitudeError = true;
            bool checkForQuadError = true;
            bool checkForGainError = true;
            bool checkForIOffError = true;
            bool checkForQOffError = true;

            string displayString = "";

            #endregion // Variables

            #region Setup Log
            // Logs the fixed tolerances and the average count at MEDIUM verbosity before any
            // hardware access.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "***************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "*           IQ RF Output Calibration:  CalIqRfOutput() -> Begin           *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "***************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "ToleranceQuad: " + toleranceQuad.ToString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "ToleranceGain: " + toleranceGain.ToString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "ToleranceOffs: " + toleranceOffs.ToString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "MeasNumAverages: " + numMeasAverages.ToString());
            #endregion  // Setup Log

            #region DPOIqRfOutputCal
            // Cleared at the start and set true only when a swept calibration passes, so DC mode
            // always leaves it false.
            calRFOutputFlag = false;
            MeasTypeDeltaEnum measDelta = MeasTypeDeltaEnum.RELATIVE;
            ((IInstrument)mDut).ClearErrorQueue();

            // Pads both lists with MAX_NUM_CAL_ELEMENTS zeros before they are reassigned from the
            // stored cal arrays just below.
            for (int ui = 0; ui < MAX_NUM_CAL_ELEMENTS; ui++)
            {
                mCalArrayAlcIndex.Add(0);
                mCalArrayAlcMidv.Add(0);
            }

            // Stored RF chain index and ALC ref DAC midpoint arrays. The index array is converted
            // to Hz in place, so it can be compared with Hz frequencies in CalIqFreqOptimizations.
            mCalArrayAlcIndex = base.GetCalArrayForRead("RF: RF CHAIN INDEX");
            mCalArrayAlcMidv = base.GetCalArrayForRead("RF: ALC REF DAC MIDV DIGITAL");
            iq_index = mCalArrayAlcIndex.Count;
            MiscUtils.convertFreqArrayToHz(mCalArrayAlcIndex, iq_index);
            // Arguments for the two ALC mod DACs: midpoint 2048, default 0, adjustment 4095, step
            // 1.
            mxgAbusDacSettingMidv = 2048.0;
            mxgAbusDacSettingDefault = 0.0;
            m_gainBalanceAdjustment = 4095.0;

            // I/Q Mod Settings
            alcModOffsetDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "RF: ALC_MOD_OFFSET_DAC", mxgAbusDacSettingMidv, mxgAbusDacSettingDefault, m_gainBalanceAdjustment, bv);
            // The ALC mod gain DAC object is only read for logging in the sweep; no iteration
            // tunes it.
            alcModBiasDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "RF: ALC_MOD_GAIN_DAC", mxgAbusDacSettingMidv, mxgAbusDacSettingDefault, m_gainBalanceAdjustment, bv);

            // ALC Ref DAC Limits
            mxgAbusDacSettingMidv = 32768.0;
            // Arguments for the ALC ref DAC. The 32768 midpoint assigned just above is replaced at
            // once by the current latch value, so the DAC object centres on whatever the hardware
            // holds now.
            mxgAbusDacSettingDefault = 0.0;
            m_gainBalanceAdjustment = 65535.0;
            mxgAbusDacSettingMidv = ((ISourceAdjustment)mDut).ReadLatch("RF: ALC_REF_DAC"); //as long as eeprom write of alc_dr values succeed
            alcRefDacSettingObj = new mxgAlcDacSetting((ISourceAdjustment)mDut, "RF: ALC_REF_DAC", mxgAbusDacSettingMidv, mxgAbusDacSettingDefault, m_gainBalanceAdjustment, bv);

            // ALC Integrator ABUS measurement
            alcLoopIntAbusMeasObj = new AbusMeas((ISourceAdjustment)mDut, "RF: ALC_LOOP_INT", calAlcMod, acqBWFactorAlc, numCalPoints, numMeasAverages);
            // Takes one integrator reading before any tuning. This value is then passed into every
            // delta measurement and iteration built below, while the first AbusMeas itself was
            // built with 0.0.
            calAlcMod = ((Meas)alcLoopIntAbusMeasObj).MakeMeas();
            ((Meas)alcLoopIntAbusMeasObj).SetupMeas();
            ((Meas)alcLoopIntAbusMeasObj).MeasValue = 0.0;  // just reset

            // Create iqAlcModMinimizeOffsetIteration
            iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC", (Setting)alcModOffsetDacSettingObj, (Meas)alcLoopIntAbusMeasObj, mxgAbusDacSettingMidv, calAlcMod, iv, toleranceAlcMod, iterationDelta, constNumMeasAve);

            #region Tuned for 60mV Fixed Output Signal Area
            // Rescales the caller's factor by the ARB I-data level. With factor 1.0 and a latch of
            // 32767 it gives 1/sqrt(2), about 0.707, which is kept. A latch of 4000 gives about
            // 0.086, which is clipped up to 0.15.
            iqarb = ((ISourceAdjustment)mDut).ReadLatch("BB: ARB_I_DATA");  // Find and adjust IQ RF Output amplitude
            scaleFactor = scaleFactor * iqarb / (iqMaxDac * sqrt2);
            scaleFactor = MiscUtils.clip(scaleFactor, pwrIqRef_nominal, pwrIqRef_maximum);

            // Create iqQuadMinimizeOffsetIteration
            mxgAbusDacSettingMidv = 32768.0;
            // Quad DAC arguments: midpoint 32768, default 0, adjustment 65535, step 1.
            mxgAbusDacSettingDefault = 0.0;
            m_gainBalanceAdjustment = 65535.0;
            bv = 1.0;
            iqQuadDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "BB: QUAD_DAC", mxgAbusDacSettingMidv, mxgAbusDacSettingDefault, m_gainBalanceAdjustment, bv);
            measDelta = MeasTypeDeltaEnum.RELATIVERATIO;
            // Each parameter gets its own AbusMeas on the same integrator node, so its averaging
            // and delay can be changed without affecting the others.
            iqQuadAbusMeasObj = new AbusMeas((ISourceAdjustment)mDut, "RF: ALC_LOOP_INT", calAlcMod, acqBWFactorQuad, numCalPoints, numMeasAverages);
            iqQuadDeltaMeasObj = new IQDeltaMeas(mDut, "Quad Delta", (Meas)iqQuadAbusMeasObj, measDelta, calAlcMod, abusRR_low, abusRR_high, scaleFactor);
            iqQuadMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: QUAD_DAC", (Setting)iqQuadDacSettingObj, (Meas)iqQuadDeltaMeasObj, mxgAbusDacSettingMidv, calAlcMod, iv, toleranceQuad, iterationDelta, constNumMeasAve);

            // Create iqGainMinimizeOffsetIteration
            mxgAbusDacSettingMidv = 0.0;
            // The gain ratio is tuned through a SCPI command pair, not a DAC. It uses midpoint
            // 0.0, default -0.085, adjustment 0.085 and a step of 0.000025.
            mxgAbusDacSettingDefault = -0.085;
            m_gainBalanceAdjustment = 0.085;
            bv = 0.000025;
            iqGainFeldsparSettingObj = new ScpiSetting((ISourceAdjustment)mDut, "DIAG:BBG:CAL:GAIN RATIO,", "DIAG:BBG:CAL:GAIN? RATIO", mxgAbusDacSettingMidv, mxgAbusDacSettingDefault, m_gainBalanceAdjustment, bv, ScpiSetting.ScpiTerminatorTypeEnum.CR);
            measDelta = MeasTypeDeltaEnum.ABSOLUTERATIO;
            iqGainAbusMeasObj = new AbusMeas((ISourceAdjustment)mDut, "RF: ALC_LOOP_INT", calAlcMod, acqBWFactorGain, numCalPoints, numMeasAverages);
            iqGainDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", (Meas)iqGainAbusMeasObj, measDelta, calAlcMod, abusRR_low, abusRR_high, scaleFactor);
            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_GAIN_DAC", (Setting)iqGainFeldsparSettingObj, (Meas)iqGainDeltaMeasObj, mxgAbusDacSettingMidv, calAlcMod, iv, toleranceGain, iterationDelta, constNumMeasAve);

            // Create iqIOffMinimizeOffsetIteration and iqQOffMinimizeOffsetIteration
            mxgAbusDacSettingMidv = 32768.0;
            mxgAbusDacSettingDefault = 0.0;
            m_gainBalanceAdjustment = 65535.0;
            bv = 1.0;
            iqIOffDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "BB: SPIT_I_OFFSET_DAC", mxgAbusDacSettingMidv, mxgAbusDacSettingDefault, m_gainBalanceAdjustment, bv);
            iqQOffDacSettingObj = new DacSetting((ISourceAdjustment)mDut, "BB: SPIT_Q_OFFSET_DAC", mxgAbusDacSettingMidv, mxgAbusDacSettingDefault, m_gainBalanceAdjustment, bv);
            measDelta = MeasTypeDeltaEnum.RELATIVE;
            iqIOffAbusMeasObj = new AbusMeas((ISourceAdjustment)mDut, "RF: ALC_LOOP_INT", calAlcMod, acqBWFactorOffs, numCalPoints, numMeasAverages);
            iqIOffDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", (Meas)iqIOffAbusMeasObj, measDelta, calAlcMod, abusRR_low, abusRR_high, scaleFactor);
            measDelta = MeasTypeDeltaEnum.ABSOLUTE;
            iqQOffAbusMeasObj = new AbusMeas((ISourceAdjustment)mDut, "RF: ALC_LOOP_INT", calAlcMod, acqBWFactorOffs, numCalPoints, numMeasAverages);
            iqQOffDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", (Meas)iqQOffAbusMeasObj, measDelta, calAlcMod, abusRR_low, abusRR_high, scaleFactor);
            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC", (Setting)iqIOffDacSettingObj, (Meas)iqIOffDeltaMeasObj, mxgAbusDacSettingMidv, calAlcMod, iv, toleranceOffs, iterationDelta, constNumMeasAve);
            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", (Setting)iqQOffDacSettingObj, (Meas)iqQOffDeltaMeasObj, mxgAbusDacSettingMidv, calAlcMod, iv, toleranceOffs, iterationDelta, constNumMeasAve);

            ((IInstrument)mDut).OperationComplete();  // uses for loop to wait for mDut.ReadOpc() = +1.
            #endregion  // Tuned for 60mV Fixed Output Signal Area

            #region CalIqRfOutDcCal
            // DC mode tunes once at calStartFreq and ignores calStopFreq. It only sets the return
            // value: it writes no cal arrays, sets no Status and leaves calRFOutputFlag false.
            if (calType == CalIqTypeEnum.CALIQTYPE_DC)
            {
                // Converted to MHz for logging only.
                fv = calStartFreq / 1.0e6;
                displayString = "\n\n   Frequency: " + fv.ToString() + " MHz";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString);

                #region Initial ALC Ref DAC Setting Rough

                // Feeds the current ref DAC limits into the optimizer. It returns the setting to
                // apply, a ppm scale for the tolerances and a time ratio for the delays.
                curAlcRefDacSettingLowerLimit = alcRefDacSettingObj.SettingLowerLimit;
                curAlcRefDacSettingUpperLimit = alcRefDacSettingObj.SettingUpperLimit;
                initialRefDacRough = CalIqFreqOptimizations(calStartFreq, mCalArrayAlcMidv, mCalArrayAlcIndex, zeroNumber, curAlcRefDacSettingLowerLimit, curAlcRefDacSettingUpperLimit, out mxgAlcRefDacSetting, out deltaAlcRefDacSettingPpmScale, out optTimeScaleRatio);
                // In DC mode a failure here only clears the pass flag; the returned setting is
                // still applied and tuning goes on.
                if (!initialRefDacRough) calIqRfOutputOk = false;  // Check for Waveform Generator Error
                alcRefDacSettingObj.ApplySetting(mxgAlcRefDacSetting); // Apply and Calculate Initial ALC Ref DAC Setting for Rough Value    
                #endregion // Initial ALC Ref DAC Setting Rough

                #region Increase digital Quad averaging
                // Each of the four balance measurements gets 32 times its current averages in DC
                // mode; for example, 32 becomes 1024. The change stays on the objects after this
                // method returns.
                numMeasAverages = ((Iteration)iqQuadMinimizeOffsetIterationObj).MeasObj.MeasNumAverages;
                ((Iteration)iqQuadMinimizeOffsetIterationObj).MeasObj.MeasNumAverages = numMeasAverages * 32;
                #endregion // Increase digital Quad averaging

                #region Increase digital Gain averaging
                numMeasAverages = ((Iteration)iqGainMinimizeOffsetIterationObj).MeasObj.MeasNumAverages;
                ((Iteration)iqGainMinimizeOffsetIterationObj).MeasObj.MeasNumAverages = numMeasAverages * 32;
                #endregion // Increase digital Gain averaging 

                #region Increase digital IOff averaging
                numMeasAverages = ((Iteration)iqIOffMinimizeOffsetIterationObj).MeasObj.MeasNumAverages;
                ((Iteration)iqIOffMinimizeOffsetIterationObj).MeasObj.MeasNumAverages = numMeasAverages * 32;
                #endregion // Increase digital IOff averaging

                #region Increase digital QOff averaging
                numMeasAverages = ((Iteration)iqQOffMinimizeOffsetIterationObj).MeasObj.MeasNumAverages;
                ((Iteration)iqQOffMinimizeOffsetIterationObj).MeasObj.MeasNumAverages = numMeasAverages * 32;
                #endregion // Increase digital QOff averaging

                #region Optimize Tolerance and Time Scaling for Quad, Gain, I and Q Offsets
                ((Iteration)iqQuadMinimizeOffsetIterationObj).Tolerance = toleranceQuad * deltaAlcRefDacSettingPpmScale * 0.4; // The accuracy will be 40% better then a standard accuracy test ( 1% ) 
                ((Iteration)iqGainMinimizeOffsetIterationObj).Tolerance = toleranceGain * deltaAlcRefDacSettingPpmScale * 0.4; // The accuracy will be 40% better then a standard accuracy test ( 1% ) 
                ((Iteration)iqIOffMinimizeOffsetIterationObj).Tolerance = toleranceOffs * deltaAlcRefDacSettingPpmScale * 0.4; // The accuracy will be 40% better then a standard accuracy test ( 1% ) 
                ((Iteration)iqQOffMinimizeOffsetIterationObj).Tolerance = toleranceOffs * deltaAlcRefDacSettingPpmScale * 0.4; // The accuracy will be 40% better then a standard accuracy test ( 1% ) 

                ((Iteration)iqQuadMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorQuad * optTimeScaleRatio * 3.0);
                ((Iteration)iqGainMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorGain * optTimeScaleRatio * 3.0);
                ((Iteration)iqIOffMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorOffs * optTimeScaleRatio * 3.0);
                ((Iteration)iqQOffMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorOffs * optTimeScaleRatio * 3.0);
                #endregion // Optimize Tolerance and Time Scaling for Quad, Gain, I and Q Offsets

                #region Optimize Initial Settings
                // Reads each setting back from the hardware and stores it as the iteration's
                // SettingValue, so tuning starts from the device's present state.
                calAlcMod = ((Iteration)iqAlcModMinimizeOffsetIterationObj).ReadSetting();
                ((Iteration)iqAlcModMinimizeOffsetIterationObj).SettingValue = calAlcMod;

                calQuad = ((Iteration)iqQuadMinimizeOffsetIterationObj).ReadSetting();
                ((Iteration)iqQuadMinimizeOffsetIterationObj).SettingValue = calQuad;
                calGain = ((Iteration)iqGainMinimizeOffsetIterationObj).ReadSetting();
                ((Iteration)iqGainMinimizeOffsetIterationObj).SettingValue = calGain;
                calIiOff = ((Iteration)iqIOffMinimizeOffsetIterationObj).ReadSetting();
                ((Iteration)iqIOffMinimizeOffsetIterationObj).SettingValue = calIiOff;
                calQiOff = ((Iteration)iqQOffMinimizeOffsetIterationObj).ReadSetting();
                ((Iteration)iqQOffMinimizeOffsetIterationObj).SettingValue = calQiOff;

                // The fixed sleep is followed by an operation-complete wait, so the settings have
                // settled before the first measurement.
                MiscUtils.sleep(100);  // Even the mxg presets can hang on 60 and 100 ms, so 100 ms is a hopefully safe value.
                ((IInstrument)mDut).OperationComplete();
                #endregion // Optimize Initial Settings

                #region Cal IQ RF Output Freq -> Determine Best IQ RF Output Balance Settings  
                // The counters are passed by ref and so keep their totals. The result replaces
                // initialRefDacRough and decides the DC pass flag.
                if (!(initialRefDacRough = CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj, iqQuadMinimizeOffsetIterationObj, iqGainMinimizeOffsetIterationObj, iqIOffMinimizeOffsetIterationObj, iqQOffMinimizeOffsetIterationObj, checkforIntegratorError, ref quadFailureCounter, ref gainFailureCounter, ref iOffFailureCounter, ref qOffFailureCounter, checkForAmplitudeError, checkForQuadError, checkForGainError, checkForIOffError, checkForQOffError, scaleFactor)))
                    calIqRfOutputOk = false;  // Check for IQ RF Output Calibration Error
                #endregion // Cal IQ RF Output Freq -> Determine Best IQ RF Output Balance Settings

                // Repeats the frequency in MHz to close the log block for this run.
                fv = calStartFreq / 1.0e6;
                displayString = fv.ToString() + " MHz";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "Frequency: " + displayString);
            }
            #endregion // CalIqRfOutDcCal

            #region CalIqRfOutSweptSingleScanCal
            else
            {

                #region Setup Linear Cal Arrays
                mCalArrayIGainDacLinearity = base.GetCalArrayForRead("BB: IQ I GAIN DAC LINEARITY");
                mCalArrayQGainDacLinearity = base.GetCalArrayForRead("BB: IQ Q GAIN DAC LINEARITY");
                mCalArrayFreqIndex = base.GetCalArrayForRead("BB: RF FREQ INDEX");

                // lastCalArrayIndex is the entry count of the frequency index. It is the upper
                // clip for the stop index and the row count for the file dump.
                iq_index = mCalArrayFreqIndex.Count;
                MiscUtils.convertFreqArrayToHz(mCalArrayFreqIndex, iq_index);
                int lastCalArrayIndex = iq_index;
                // Start and stop indices are found in the Hz-converted index array.
                int freqStartIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, calStartFreq);
                int freqStopIndex = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, calStopFreq);
                // An exact 6.0e9 Hz stop frequency moves the stop index up by one.
                if (calStopFreq == 6.0e9)
                    freqStopIndex++;
                // A span that rounds to zero marks a zero-span sweep. In that case every pass uses
                // calStartFreq, and the loop ends after the first point.
                double deltaFreq = MiscUtils.pround(calStopFreq - calStartFreq, -3);
                if (deltaFreq == 0.0) // for the parsweep 0 hz case.
                    zeroSpanSweep = true;
                // Clips the start into [0, stop], then the stop into [start, lastCalArrayIndex].
                // For example, start 5 and stop 3 become start 3 and stop 3, which is one point.
                freqStartIndex = MiscUtils.clip(freqStartIndex, 0, freqStopIndex);
                freqStopIndex = MiscUtils.clip(freqStopIndex, freqStartIndex, lastCalArrayIndex);
                #endregion // Setup Linear Cal Arrays

                #region Create Swept IQ RF Output Graphs
                ((IInstrument)mDut).OperationComplete();  // uses for loop to wait for mDut.ReadOpc() = +1.
                Agilent.Gondor.Base.IXYGraphProperties iqRfOutParameterCalGraphProperties = base.GraphingService.GetGraphProperties();
                IXYCurveProperties[] iqRfOutParameterCalGraphCurveProperties = new IXYCurveProperties[3];

                CreateIqRfOutCalGraphs(iqRfOutParameterCalGraphProperties, iqRfOutParameterCalGraphCurveProperties); // See private routine
                #endregion // Create Swept IQ RF Output Graphs

                #region Create IQ Gain Ratio Graphs
                // Create IQ Gain Ratio Graph 
                IXYGraphProperties iqGainRatioCalGraphProperties = base.GraphingService.GetGraphProperties();
                // Gain results go on a separate graph with a single curve.
                IXYCurveProperties iqGainRatioCalGraphCurveProperties = base.GraphingService.GetCurveProperties();

                CreateIqGainRatioGraph(iqGainRatioCalGraphProperties, iqGainRatioCalGraphCurveProperties); // See private routine
                #endregion // Create IQ Gain Ratio Graphs

                #region Cal IQ RF Output Sweep -> Determine Best IQ RF Output Balance Settings
                // The loop runs one index at a time. Once calIqRfOutputOk turns false, through a
                // failed calibration or an out-of-range result, no later frequency is attempted.
                for (int index = freqStartIndex; (index <= freqStopIndex) && (calIqRfOutputOk != false) && !writeArrayOk; index++)
                {
                    ((IInstrument)mDut).OperationComplete();  // uses for loop to wait for mDut.ReadOpc() = +1.

                    if (zeroSpanSweep)
                    {
                        fv = calStartFreq;
                    }
                    else
                    {
                        // Each point uses the cal array's frequency in Hz; Frequency_MHz below is
                        // given the same value divided by 1e6.
                        fv = mCalArrayFreqIndex[index];
                    }

                    #region Get Alc Initial Conditions
                    ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0); // Open ALC integrator gate
                    ((ISourceAdjustment)mDut).WriteLatch("RF: RF_PULSE_MOD_MUX", 0); // Show RF on during frequency changes
                    ((ISourceAdjustment)mDut).Frequency_MHz = fv / 1.0e6;
                    ((ISourceAdjustment)mDut).WriteLatch("RF: RF_PULSE_MOD_MUX", 1); // Show RF on after frequency changes

                    // freqMHz is only used for the log line.
                    freqMHz = fv / 1.0e6;
                    displayString = "\n\n  Cal Index #: " + index.ToString() + "      Frequency: " + freqMHz.ToString() + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString);

                    // ALC Mod DAC Settings - Offset and Gain
                    displayString = "Initial Mod Offset DAC: ";
                    // calAlcMod holds these DAC readings for logging only. It is overwritten by
                    // the integrator measurement and again before tuning.
                    calAlcMod = ((Setting)alcModOffsetDacSettingObj).ReadSetting();
                    displayString += calAlcMod.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, displayString);
                    displayString = "Initial Mod Bias DAC: ";
                    calAlcMod = ((Setting)alcModBiasDacSettingObj).ReadSetting();
                    displayString += calAlcMod.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, displayString);

                    // ALC Integrator ABUS measurement
                    displayString = "Initial ALC Integrator ABUS measurement: ";
                    calAlcMod = ((Meas)alcLoopIntAbusMeasObj).MakeMeas();
                    displayString += calAlcMod.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, displayString);
                    #endregion // Get Alc Initial Conditions

                    #region Get IQ Output Initial Conditions
                    iqgc = ((ISourceAdjustment)mDut).ReadLatch("BB: IQ_I_GAIN_DAC");
                    ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_Q_GAIN_DAC", iqgc);

                    //   Prepare IQ Cal Initial Conditions for Next Frequency
                    curAlcRefDacSettingLowerLimit = alcRefDacSettingObj.SettingLowerLimit;
                    curAlcRefDacSettingUpperLimit = alcRefDacSettingObj.SettingUpperLimit;
                    // Runs again for every swept frequency, so the ref DAC, tolerances and delays
                    // follow the frequency. Unlike DC mode, a failure returns false at once. That
                    // path sets no Status, commits nothing and writes no file or closing log.
                    initialRefDacRefine = CalIqFreqOptimizations(fv, mCalArrayAlcMidv, mCalArrayAlcIndex, zeroNumber, curAlcRefDacSettingLowerLimit, curAlcRefDacSettingUpperLimit, out mxgAlcRefDacSetting, out deltaAlcRefDacSettingPpmScale, out optTimeScaleRatio);
                    if (!initialRefDacRefine)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "calIqRfOutput -> Optimal ALC Ref DAC setting not found");
                        return initialRefDacRefine;
                    }
                    alcRefDacSettingObj.ApplySetting(mxgAlcRefDacSetting); // Apply and Calculate Initial ALC Ref DAC Setting for Refined Value.   
                    ((Iteration)iqQuadMinimizeOffsetIterationObj).Tolerance = toleranceQuad * deltaAlcRefDacSettingPpmScale;
                    ((Iteration)iqGainMinimizeOffsetIterationObj).Tolerance = toleranceGain * deltaAlcRefDacSettingPpmScale;
                    ((Iteration)iqIOffMinimizeOffsetIterationObj).Tolerance = toleranceOffs * deltaAlcRefDacSettingPpmScale;
                    ((Iteration)iqQOffMinimizeOffsetIterationObj).Tolerance = toleranceOffs * deltaAlcRefDacSettingPpmScale;

                    ((Iteration)iqQuadMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorQuad * optTimeScaleRatio);
                    ((Iteration)iqGainMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorGain * optTimeScaleRatio);
                    ((Iteration)iqIOffMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorOffs * optTimeScaleRatio);
                    ((Iteration)iqQOffMinimizeOffsetIterationObj).MeasDelay_ms = Convert.ToInt32(acqBWFactorOffs * optTimeScaleRatio);
                    #endregion // Get IQ Output Initial Conditions

                    #region Cal IQ RF Output Optimization for each frequency
                    // Use initial conditions provided by earlier DC Calibration.
                    if (initialRefDacFeldspar)
                    {
                        // On the first frequency, the ALC mod value is read from the hardware. The
                        // four balance iterations re-apply whatever SettingValue they already
                        // hold.
                        calAlcMod = ((Iteration)iqAlcModMinimizeOffsetIterationObj).ReadSetting();
                        ((Iteration)iqAlcModMinimizeOffsetIterationObj).SettingValue = calAlcMod;

                        calQuad = ((Iteration)iqQuadMinimizeOffsetIterationObj).SettingValue;
                        ((Iteration)iqQuadMinimizeOffsetIterationObj).ApplySetting(calQuad);
                        calGain = ((Iteration)iqGainMinimizeOffsetIterationObj).SettingValue;
                        ((Iteration)iqGainMinimizeOffsetIterationObj).ApplySetting(calGain);
                        calIiOff = ((Iteration)iqIOffMinimizeOffsetIterationObj).SettingValue;
                        ((Iteration)iqIOffMinimizeOffsetIterationObj).ApplySetting(calIiOff);
                        calQiOff = ((Iteration)iqQOffMinimizeOffsetIterationObj).SettingValue;
                        ((Iteration)iqQOffMinimizeOffsetIterationObj).ApplySetting(calQiOff);

                        MiscUtils.sleep(100);  // Even the mxg presets can hang on 60 and 100 ms, so 100 ms is a hopefully safe value.
                        // Clearing this flag makes every later frequency take the seeding path
                        // below.
                        initialRefDacFeldspar = false;
                    }
                    else
                    {
                        // On later frequencies the ALC mod iteration re-applies its own last
                        // value. The four balance settings start from the previous index's array
                        // entries, which this sweep wrote on the pass before. The gain entry is
                        // the linearity-corrected value, not the raw setting.
                        calAlcMod = ((Iteration)iqAlcModMinimizeOffsetIterationObj).SettingValue;
                        ((Iteration)iqAlcModMinimizeOffsetIterationObj).ApplySetting(calAlcMod);

                        calQuad = mCalArrayQuad[index - 1];
                        ((Iteration)iqQuadMinimizeOffsetIterationObj).ApplySetting(calQuad);
                        calGain = mCalArrayGain[index - 1];
                        ((Iteration)iqGainMinimizeOffsetIterationObj).ApplySetting(calGain);
                        calIiOff = mCalArrayIOff[index - 1];
                        ((Iteration)iqIOffMinimizeOffsetIterationObj).ApplySetting(calIiOff);
                        calQiOff = mCalArrayQOff[index - 1];
                        ((Iteration)iqQOffMinimizeOffsetIterationObj).ApplySetting(calQiOff);
                    }
                    ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1); // Close ALC integrator gate

                    // The integrator gate stays open while the frequency and the starting values
                    // are applied, and is closed just before this call. A failure clears the pass
                    // flag and empties the error queue, so errors from this point do not reach the
                    // final error check.
                    if (!(initialRefDacRefine = CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj, iqQuadMinimizeOffsetIterationObj, iqGainMinimizeOffsetIterationObj, iqIOffMinimizeOffsetIterationObj, iqQOffMinimizeOffsetIterationObj, checkforIntegratorError, ref quadFailureCounter, ref gainFailureCounter, ref iOffFailureCounter, ref qOffFailureCounter, checkForAmplitudeError, checkForQuadError, checkForGainError, checkForIOffError, checkForQOffError, scaleFactor)))
                    {
                        calIqRfOutputOk = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "calIqRfOutput -> Error from calIqRfOutputSingleFreq");
                        ((IInstrument)mDut).ClearErrorQueue();  // Do not check for InstErrors here !!!!!!!
                    }

                    // Closes the log block for this frequency in MHz.
                    freqMHz = fv / 1.0e6;
                    displayString = freqMHz.ToString() + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "Frequency: " + displayString);
                    #endregion // Cal IQ RF Output Optimization for each frequency

                    #region Collect IQ Output Calibration Results
                    // Each result is stored only if it lies within its iteration's setting limits.
                    // Otherwise the pass flag is cleared and that array entry keeps its previous
                    // contents.
                    calQuad = ((Iteration)iqQuadMinimizeOffsetIterationObj).SettingValue;
                    curAlcRefDacSettingLowerLimit = ((Iteration)iqQuadMinimizeOffsetIterationObj).SettingLowerLimit;
                    curAlcRefDacSettingUpperLimit = ((Iteration)iqQuadMinimizeOffsetIterationObj).SettingUpperLimit;
                    if (MiscUtils.CheckLimits(calQuad, curAlcRefDacSettingLowerLimit, curAlcRefDacSettingUpperLimit))
                    {
                        mCalArrayQuad[index] = ((Iteration)iqQuadMinimizeOffsetIterationObj).SettingValue;
                    }
                    else { calIqRfOutputOk = false; displayString = "IQ Quad calibration data out of allowable range."; LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString); }

                    calGain = ((Iteration)iqGainMinimizeOffsetIterationObj).SettingValue;
                    curAlcRefDacSettingLowerLimit = ((Iteration)iqGainMinimizeOffsetIterationObj).SettingLowerLimit;
                    curAlcRefDacSettingUpperLimit = ((Iteration)iqGainMinimizeOffsetIterationObj).SettingUpperLimit;
                    if (MiscUtils.CheckLimits(calGain, curAlcRefDacSettingLowerLimit, curAlcRefDacSettingUpperLimit))
                    {
                        iqarb = ((ISourceAdjustment)mDut).ReadLatch("BB: IQ_I_GAIN_DAC");
                        iq_index = Convert.ToInt32(iqarb);
                        qgcp = mCalArrayIGainDacLinearity[iq_index];

                        iqarb = ((ISourceAdjustment)mDut).ReadLatch("BB: IQ_Q_GAIN_DAC");
                        iq_index = Convert.ToInt32(iqarb);
                        qgcn = mCalArrayQGainDacLinearity[iq_index];

                        badCalBalVal = qgcp / qgcn;

                        calGain = ((Iteration)iqGainMinimizeOffsetIterationObj).SettingValue;
                        // The tuned gain g is turned into a ratio (1+g)/(1-g), divided by the
                        // linearity ratio, and turned back. For example, g = 0.01 gives 1.020202.
                        // With badCalBalVal 1.02 this becomes 1.000198, and the stored value is
                        // about 0.000099.
                        m_gainBalanceAdjustment = (1.0 + calGain) / (1.0 - calGain);
                        m_gainBalanceAdjustment = m_gainBalanceAdjustment / badCalBalVal;
                        mCalArrayGain[index] = (m_gainBalanceAdjustment - 1) / (1 + m_gainBalanceAdjustment);
                    }
                    else { calIqRfOutputOk = false; displayString = "IQ Gain calibration data out of allowable range."; LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString); }

                    calIiOff = ((Iteration)iqIOffMinimizeOffsetIterationObj).SettingValue;
                    curAlcRefDacSettingLowerLimit = ((Iteration)iqIOffMinimizeOffsetIterationObj).SettingLowerLimit;
                    curAlcRefDacSettingUpperLimit = ((Iteration)iqIOffMinimizeOffsetIterationObj).SettingUpperLimit;
                    if (MiscUtils.CheckLimits(calIiOff, curAlcRefDacSettingLowerLimit, curAlcRefDacSettingUpperLimit))
                    {
                        mCalArrayIOff[index] = ((Iteration)iqIOffMinimizeOffsetIterationObj).SettingValue;
                    }
                    else { calIqRfOutputOk = false; displayString = "IQ I Offset calibration data out of allowable range."; LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString); }

                    // The Q offset goes through the same limit check as the quad result.
                    calQiOff = ((Iteration)iqQOffMinimizeOffsetIterationObj).SettingValue;
                    curAlcRefDacSettingLowerLimit = ((Iteration)iqQOffMinimizeOffsetIterationObj).SettingLowerLimit;
                    curAlcRefDacSettingUpperLimit = ((Iteration)iqQOffMinimizeOffsetIterationObj).SettingUpperLimit;
                    if (MiscUtils.CheckLimits(calQiOff, curAlcRefDacSettingLowerLimit, curAlcRefDacSettingUpperLimit))
                    {
                        mCalArrayQOff[index] = ((Iteration)iqQOffMinimizeOffsetIterationObj).SettingValue;
                    }
                    else { calIqRfOutputOk = false; displayString = "IQ Q Offset calibration data out of allowable range."; LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString); }

                    // Progress advances once per frequency. The instrument error result here does
                    // not change the pass flag, and the queue is then cleared.
                    base.IncrementProgress();
                    MxgUtilities.checkInstErrors(mDut);
                    ((IInstrument)mDut).ClearErrorQueue();

                    #endregion // Collect IQ Output Calibration Results

                    #region To Quickly Test the System Saving Time only
                    // In zero span, the one measured result is copied to the stop index and the
                    // loop ends. No graph point is added for this case.
                    if (deltaFreq == 0.0) // for the parsweep 0 hz case.
                    {
                        mCalArrayQuad[freqStopIndex] = mCalArrayQuad[freqStartIndex];
                        mCalArrayGain[freqStopIndex] = mCalArrayGain[freqStartIndex];
                        mCalArrayIOff[freqStopIndex] = mCalArrayIOff[freqStartIndex];
                        mCalArrayQOff[freqStopIndex] = mCalArrayQOff[freqStartIndex];
                        break;
                    }
                    #endregion // To Quickly Test the System

                    #region Create Swept IQ RF Output Graphs
                    // Update IQ RF Output Graph 
                    base.GraphingService.AddPointToCurve(iqRfOutParameterCalGraphProperties, iqRfOutParameterCalGraphCurveProperties[0], mCalArrayFreqIndex[index], mCalArrayQuad[index]);
                    base.GraphingService.AddPointToCurve(iqRfOutParameterCalGraphProperties, iqRfOutParameterCalGraphCurveProperties[1], mCalArrayFreqIndex[index], mCalArrayIOff[index]);
                    base.GraphingService.AddPointToCurve(iqRfOutParameterCalGraphProperties, iqRfOutParameterCalGraphCurveProperties[2], mCalArrayFreqIndex[index], mCalArrayQOff[index]);

                    // Update IQ Gain Ratio Graph
                    base.GraphingService.AddPointToCurve(iqGainRatioCalGraphProperties, iqGainRatioCalGraphCurveProperties, mCalArrayFreqIndex[index], mCalArrayGain[index]);
                    #endregion // Create Swept IQ RF Output Graphs

                    // An abort ends the sweep after the current point is fully stored and graphed.
                    if (AbortRequested)
                    {
                        calIqRfOutputOk = false;
                        break;
                    }


                } // end forloop for freqStartIndex to freqStopIndex
                #endregion

                // Calibration Finished - Check Final Instrument Errors
                calIqRfOutputOk = !MxgUtilities.checkInstErrors(mDut) && calIqRfOutputOk;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "\n");

                // The abort path returns before any commit or file dump, so the device arrays are
                // left as they were and Status becomes Aborted.
                if (AbortRequested)
                {
                    displayString = "An ABORT has been requested during CalRfOutput().\n";
                    displayString += "Do not modify any of the Calibration Arrays. ";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString);
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;
                    calIqRfOutputOk = false;
                    return calIqRfOutputOk;
                }

                // Only a full pass sets calRFOutputFlag and Status to Pass, and writes the four
                // I/Q arrays back to the device.
                if (calIqRfOutputOk)
                {
                    calRFOutputFlag = true;
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                    base.CommitModifiedArrayToDut(true, "BB: IQ QUAD");
                    base.CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB");
                    base.CommitModifiedArrayToDut(true, "BB: IQ I OFFSET");
                    base.CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET");

                    displayString = "\nIQ RF Output Calibration:CalIqRfOutput() -> PASSED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString);
                }
                else
                {
                    // On failure the arrays are not committed, but they are still dumped to the
                    // file below.
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail;
                    displayString = "\nIQ RF Output Calibration:CalIqRfOutput() -> FAILED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, displayString);
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "\n");

                // Dumps lastCalArrayIndex rows of the frequency index and the four result arrays,
                // for passing and failing sweeps alike.
                MxgUtilities.writeArrayToFile("      IQ Index", "       Quad", "       Gain",
                    "          IOff", "       QOff", mCalArrayFreqIndex, mCalArrayQuad,
                    mCalArrayGain, mCalArrayIOff, mCalArrayQOff, lastCalArrayIndex,
                    " IQ Calibration Array Contents");

                // Failure counters added up by CalIqRfOutputSingleFreq across all frequencies,
                // logged at HIGH verbosity.
                displayString = "quadFailureCounter: " + quadFailureCounter.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);
                displayString = "gainFailureCounter: " + gainFailureCounter.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);
                displayString = "iOffFailureCounter: " + iOffFailureCounter.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);
                displayString = "qOffFailureCounter: " + qOffFailureCounter.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);
                // numMeasAverages is reused here to hold each iteration object's iteration count
                // for logging.
                numMeasAverages = ((Iteration)iqQuadMinimizeOffsetIterationObj).NumIterations;
                displayString = "quadNumIterations: " + numMeasAverages.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);
                numMeasAverages = ((Iteration)iqGainMinimizeOffsetIterationObj).NumIterations;
                displayString = "gainNumIterations: " + numMeasAverages.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);
                numMeasAverages = ((Iteration)iqIOffMinimizeOffsetIterationObj).NumIterations;
                displayString = "iOffNumIterations: " + numMeasAverages.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);
                numMeasAverages = ((Iteration)iqQOffMinimizeOffsetIterationObj).NumIterations;
                displayString = "qOffNumIterations: " + numMeasAverages.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, displayString);

            }
            #endregion // CalIqRfOutSweptSingleScanCal

            #region Wrap Up
            // Closing banner, reached by both modes but not by the early returns.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "***************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "*           IQ RF Output Calibration:  CalIqRfOutput() -> Complete        *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "***************************************************************************");
            #endregion // Wrap Up
            #endregion // DPOIqRfOutputCal          

            // Returns the pass flag, set by the swept result or, in DC mode, by the ref DAC and
            // single-frequency results.
            return calIqRfOutputOk;
        }

        #endregion // Methods
    }
}
