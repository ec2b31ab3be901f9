// This file contains implementations for module-level functions related to IQ calibrations for the MXG.

using System;
using System.Windows.Forms;

using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.ModuleCommon;

using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel.Services;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;

using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;

using Agilent.CalTest.Common;

using mxgUtil = Agilent.Apa.MfgTools.MxgUtils.MxgUtilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    // --------------------------------------------------------------------------------------------
    // IqCal
    // --------------------------------------------------------------------------------------------
    public partial class IqCal : MxgAdjustmentBase
    {
        // ***************************************************************************
        // CalIqExternalInputs
        // ***************************************************************************
        private bool CalIqExternalInputs(double calFreq, double scaleFactor)
        {
            // ---------------------------
            // Local Instance Var's
            // ---------------------------
            bool measFlag = true;
            bool instFlag = false;
            bool calFlag = true;

            bool patchLoad = true;
            bool offsetCalFlag = true;
            bool iCalFlag = true;
            bool qCalFlag = true;

            // MinimizeOffsetIteration Var's
            double iqStartPnt = 2048;
            double iqLowerBound = 0;
            double iqUpperBound = 4095;
            double iqResol = 1;

            double fdbkWeight = 0.0;
            double iqTarget = 0.0;
            double iqAbusMeas = 0.0;
            double fdbkTarget = 0.15;
            double iqTolerance = 0.008;
            double iqQuadTol = 0.008;
            double iqGainTol = 0.008;
            double iqFineAdjTol = 3.000e-06;
            double iqExtInOffTol = 3.000e-07;

            double iqLowAtt = -12;
            double iqHiAtt = +12;

            // Offset and AbusMeas Var's
            double iSpitIOffsetStartValue = 0.0;
            double qSpitIOffsetStartValue = 0.0;
            double adcIntBaseI = 0.0;
            double adcIntBaseQ = 0.0;
            double iqOffMinMeasI = 0.0;
            double iqOffMinMeasQ = 0.0;

            int iqLoopCount = 1;
            double extInIOffsetTmp = 0.0;
            double extInQOffsetTmp = 0.0;

            int iqNumReadings = 1;
            int instId = 1;
            int posNumDigits = 16;
            int timeoutValue = 35;

            // Misc Int's
            int tempValue = 0;
            int iSpitIOffsetValue = 0;
            int qSpitIOffsetValue = 0;
            int iSpitIQInputGainValue = 0;
            int qSpitIQInputGainValue = 0;
            int specNdx = 0;
            int loopNdx = 0;
            int count = 0;
            string logLine = "";

            MeasTypeDeltaEnum measType = MeasTypeDeltaEnum.Offset;

            // ---------------------------
            // Begin executing code
            // ---------------------------
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "***********************************************************************");
            // The opening banner is written at Low verbosity, so it appears at every logging
            // level, as do the closing banner and the PASSED/FAILED lines.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "*    IQ External Input Calibration: CalIqExternalInputs() -> Begin    *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "***********************************************************************");

            // Cleared on entry; on the normal path it becomes true only inside a block that
            // commits calibration arrays. A failed attenuator stage sets it back to false.
            calExternIqInputFlag = false;

            // Check for DUT Errors
            instFlag = mxgUtil.checkInstErrors(mDut);

            // ---------------------------
            // Set up 2-D MinimizeOffsetIteration objects
            // ---------------------------
            // Set DUT to correct Frequency
            mDut.Frequency_MHz = calFreq / 1.0e+06;

            // ------------------------------------------------------------------
            iqStartPnt = mDut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            // iqStartPnt was just read from the ALC_MOD_OFFSET_DAC latch, so this iteration starts
            // from the instrument's current value. The other DACs below start from fixed mid-range
            // points, for example 32768 in 0..65535 and 8192 in 0..16383.
            iqLowerBound = 0;
            iqUpperBound = 4095;
            // Each constructor gets the values of iqStartPnt, iqLowerBound, iqUpperBound and
            // iqResol at the moment of the call, because they are doubles passed by value.
            // Reassigning them for the next DAC does not change objects already built.
            alcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", iqStartPnt, iqLowerBound, iqUpperBound, iqResol);

            // This is the only AbusMeas given iqLoopCount. The others get instId in the same
            // position; both values are 1.
            alcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", iqAbusMeas, iqLoopCount, iqNumReadings, posNumDigits);

            // fdbkTarget (0.15) sits in the argument position where the other iterations pass a
            // tolerance such as iqQuadTol or iqExtInOffTol.
            iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC", alcModOffsetDacSettingObj,
                                                                                alcLoopIntAbusMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, fdbkTarget, iqTarget, timeoutValue);
            // ------------------------------------------------------------------
            iqStartPnt = 32768;
            iqLowerBound = 0;
            iqUpperBound = 65535;
            iqResol = 1;
            // The quadrature DAC is searched over its full 16-bit range with resolution 1,
            // starting at mid-scale 32768.
            iqQuadDacSettingObj = new DacSetting(mDut, "BB: QUAD_DAC", iqStartPnt, iqLowerBound, iqUpperBound, iqResol);

            // ------------------------------------------------------------------
            measType = MeasTypeDeltaEnum.Quad;
            // Each delta measurement wraps its own AbusMeas on RF: ALC_LOOP_INT instead of sharing
            // one, so the Quad, Gain, I-offset and Q-offset measurements do not share a
            // measurement object.
            iqQuadAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", iqAbusMeas, instId, iqNumReadings, posNumDigits);
            // measType is an enum value copied at this call. Setting it to Quad here and to Amptd,
            // Offset or Phase before the later IQDeltaMeas constructors gives each object its own
            // type.
            iqQuadDeltaMeasObj = new IQDeltaMeas(mDut, "Quad Delta", iqQuadAbusMeasObj, measType, iqAbusMeas, iqLowAtt, iqHiAtt, scaleFactor);

            iqQuadMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: QUAD_DAC", iqQuadDacSettingObj,
                                                                                iqQuadDeltaMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqQuadTol, iqTarget, timeoutValue);

            // ------------------------------------------------------------------
            iqStartPnt = 0;
            iqLowerBound = -0.085;
            iqUpperBound = +0.085;
            iqResol = 0.000025;
            // The gain ratio is set through a SCPI write/query pair instead of a latch. The search
            // covers -0.085 to +0.085 in steps of 0.000025, which is 0.17 / 0.000025 = 6800 steps,
            // starting from 0.
            iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN RATIO,", "DIAG:BBG:CAL:GAIN? RATIO", iqStartPnt, iqLowerBound, iqUpperBound, iqResol, ScpiSetting.ScpiTerminatorTypeEnum.NONE);

            // ------------------------------------------------------------------
            measType = MeasTypeDeltaEnum.Amptd;
            iqGainAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", iqAbusMeas, instId, iqNumReadings, posNumDigits);
            iqGainDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", iqGainAbusMeasObj, measType, iqAbusMeas, iqLowAtt, iqHiAtt, scaleFactor);

            // The iteration's label names BB: IQ_I_GAIN_DAC, but it drives the SCPI gain-ratio
            // setting built just above.
            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_GAIN_DAC", iqGainFeldsparSettingObj,
                                                                                iqGainDeltaMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqGainTol, iqTarget, timeoutValue);

            // ------------------------------------------------------------------
            iqStartPnt = 32768;
            iqLowerBound = 0;
            iqUpperBound = 65535;
            iqResol = 1;
            iqIOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", iqStartPnt, iqLowerBound, iqUpperBound, iqResol);
            iqQOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", iqStartPnt, iqLowerBound, iqUpperBound, iqResol);

            // ------------------------------------------------------------------
            measType = MeasTypeDeltaEnum.Offset;
            iqIOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", iqAbusMeas, instId, iqNumReadings, posNumDigits);
            // The I-offset delta uses MeasTypeDeltaEnum.Offset, while the Q-offset delta built
            // next uses Phase.
            iqIOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqIOffAbusMeasObj, measType, iqAbusMeas, iqLowAtt, iqHiAtt, scaleFactor);

            measType = MeasTypeDeltaEnum.Phase;
            iqQOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", iqAbusMeas, instId, iqNumReadings, posNumDigits);
            iqQOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqQOffAbusMeasObj, measType, iqAbusMeas, iqLowAtt, iqHiAtt, scaleFactor);

            // The RF-output offset iterations use the coarser iqTolerance (0.008). The
            // external-input iterations below reuse the same DAC setting objects with the much
            // tighter iqExtInOffTol (3e-7).
            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC", iqIOffDacSettingObj,
                                                                                iqIOffDeltaMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqTolerance, iqTarget, timeoutValue);
            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", iqQOffDacSettingObj,
                                                                                iqQOffDeltaMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqTolerance, iqTarget, timeoutValue);

            // ------------------------------------------------------------------
            measType = MeasTypeDeltaEnum.I1;
            // The external-input offset iterations measure the baseband ADC integrators (BB:
            // ADC_INT_I / ADC_INT_Q) instead of the RF ALC loop. Their targets come from
            // DesiredMeas set later in the method.
            iqIOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", iqAbusMeas, instId, iqNumReadings, posNumDigits);

            measType = MeasTypeDeltaEnum.Q1;
            iqQOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", iqAbusMeas, instId, iqNumReadings, posNumDigits);

            // ------------------------------------------------------------------
            iqIOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC", iqIOffDacSettingObj,
                                                                                    iqIOffExtInAbusMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqExtInOffTol, iqTarget, timeoutValue);
            // Both external-input offset iterations start from iqStartPnt, which is still 32768
            // from the offset DAC block.
            iqQOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", iqQOffDacSettingObj,
                                                                                    iqQOffExtInAbusMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqExtInOffTol, iqTarget, timeoutValue);

            // ------------------------------------------------------------------
            iqStartPnt = 8192;
            iqLowerBound = 0;
            iqUpperBound = 16383;
            // The two fine-adjust DACs and the IQ cal DAC share the range 0..16383 and start at
            // 8192. iqResol is still 1 from the offset block.
            extIFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_I_FINE_ADJ_DAC", iqStartPnt, iqLowerBound, iqUpperBound, iqResol);
            extQFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", iqStartPnt, iqLowerBound, iqUpperBound, iqResol);
            extIQInputCalDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_IQ_CAL_DAC", iqStartPnt, iqLowerBound, iqUpperBound, iqResol);

            // ------------------------------------------------------------------
            adcIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", iqAbusMeas, instId, iqNumReadings, posNumDigits);
            // These ADC measurement objects serve both as feedback for the fine-adjust iterations
            // and as direct readers in the attenuator sweep and baseline steps.
            adcIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", iqAbusMeas, instId, iqNumReadings, posNumDigits);

            // ------------------------------------------------------------------
            adcIntIAbusMeasObj.MeasValue = 0.0;
            dacExtIFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_I_FINE_ADJ_DAC", extIFineAdjDacSettingObj,
                                                                                        adcIntIAbusMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqFineAdjTol, iqTarget, timeoutValue);

            adcIntQAbusMeasObj.MeasValue = 0.0;
            dacExtQFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", extQFineAdjDacSettingObj,
                                                                                        adcIntQAbusMeasObj, iqStartPnt, iqAbusMeas, fdbkWeight, iqFineAdjTol, iqTarget, timeoutValue);

            // ---------------------------
            // Read Back any existing cal DATA and Check for instrument Errors
            // ---------------------------
            iqAlcModMinimizeOffsetIterationObj.ReadSetting();
            iqQuadMinimizeOffsetIterationObj.ReadSetting();
            iqGainMinimizeOffsetIterationObj.ReadSetting();
            iqIOffMinimizeOffsetIterationObj.ReadSetting();
            iqQOffMinimizeOffsetIterationObj.ReadSetting();
            iqIOffExtInMinimizeOffsetIterationObj.ReadSetting();
            iqQOffExtInMinimizeOffsetIterationObj.ReadSetting();
            // OperationComplete follows the batch of reads, so the reads finish before the board
            // setup writes begin.
            mDut.OperationComplete();

            // ***********************************************************
            // Start the I/Q External Input Attenuator calibration
            // ***********************************************************
            logLine = "\n\n***** I/Q External Input Attenuator calibration *****\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

            // --------------------------------------
            // Setup Test Board
            // --------------------------------------
            mDut.WriteDevice(":SOUR:DM:SOUR EXT");      // without this, in ACT (scpi mode) the code consistently fails.
            // The external input switches are turned off and the RMS paths on for the attenuator
            // and fine-DAC stages. RMS is switched off again only at the end of the SUM block.
            mDut.WriteLatch("BB: IQ_EXT_IN_I_EXT_ON", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_EXT_ON", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 1.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 1.0);

            // ***********************************************************
            // IQ External Input Offset Calibration - Find Offsets
            // ***********************************************************
            logLine = "\n\n***** IQ External Input Offset Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

            // The first offset search runs with both the external-input and ARB modulation paths
            // disabled.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1.0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1.0);

            // reset iteration values
            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            // Each minimizeOffset call is evaluated before the && with measFlag, so every search
            // still runs after an earlier failure. measFlag only ever moves from true to false in
            // this method, so every later commit requires every earlier step to have passed.
            measFlag = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

            // reset iteration values
            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            measFlag = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

            // These set the state for the next pass: cal DAC at mid-scale 8192 and both step
            // attenuators at 0.
            mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0.0);

            // ***********************************************************
            // IQ External Input Offset Calibration **** 1st pass ****
            // ***********************************************************
            logLine = "\n\n***** IQ External Input Offset Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0.0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1.0);					// disable cw mod

            // reset iteration values
            iqIOffExtInMinimizeOffsetIterationObj.ApplySetting(32768);
            iqIOffExtInMinimizeOffsetIterationObj.ApplySetting(32768);
            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            measFlag = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

            // reset iteration values
            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            measFlag = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

            // ------------------------------------------------------
            // I Channel
            // ------------------------------------------------------
            mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 6354.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", 4096);
            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = -dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas();
            // The search then starts from 12288, on the other side of mid-scale 8192 from 4096,
            // and drives the reading toward -r.
            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting(12288);

            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            measFlag = (IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;
            // If the ADC response is linear in the fine DAC, a setting giving -r and setting 4096
            // giving r lie equally either side of the zero-reading point, so their midpoint
            // estimates it. Example: converged 4200 gives round((4200 + 4096) / 2) = 4148.
            // Math.Round's default rounds exact halves to even.
            mCalArrayExtInFineDacZero[0] = Math.Round((dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue + 4096) / 2);

            logLine = "IQ External I In Fine DAC Zero: " + mCalArrayExtInFineDacZero[0].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);

            // The fine DAC is parked at the zero just found. The reading taken with attenuator
            // step 7, divided by 7, becomes the new target for the search at attenuator 0.
            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[0]);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 7);
            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = (dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas() * 1) / 7;
            // The attenuator must go back to 0 before the search, because the target was defined
            // against the step-7 reading.
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);

            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            measFlag = (IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

            // Sensitivity is the distance of the converged setting from the zero, times 7, undoing
            // the division by 7 in the target. Example: zero 4148 and converged 4160 give (4160 -
            // 4148) * 7 = 84 counts.
            mCalArrayExtInFineDacSens[0] = (dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[0]) * 7;

            logLine = "IQ External I In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[0].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);

            // --------------------------------------
            // Q Channel
            // --------------------------------------
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", 4096);
            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = -dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas();
            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting(12288);

            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            measFlag = (IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;
            // Same midpoint rule as for I. Index 1 holds Q, index 0 holds I.
            mCalArrayExtInFineDacZero[1] = Math.Round((dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue + 4096) / 2);

            logLine = "IQ External Q In Fine DAC Zero: " + mCalArrayExtInFineDacZero[1].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);

            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[1]);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 7);
            // The Q target is one seventh of the reading taken with the Q attenuator at step 7 and
            // the fine DAC at its zero.
            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = (dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas() * 1) / 7;
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);

            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            measFlag = (IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

            // The Q sensitivity uses the same (setting - zero) * 7 rule as I.
            mCalArrayExtInFineDacSens[1] = (dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[1]) * 7;
            logLine = "IQ External Q In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[1].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);

            // ---------------------------
            // I and Q Channels
            // ---------------------------
            mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
            // Both fine DACs are set to their computed zeros so that the attenuator sweep reads
            // the attenuator response with offsets centred.
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);

            logLine = "\n\nADC INT I and Q voltages vs External IQ Input Attenuator Settings";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);
            logLine = "#\tExt Input\tBB: ADC_INT_I\tBB: ADC_INT_Q";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);
            logLine = " \t Atten   \t    (VDC)    \t     (VDC)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

            for (count = 0; count <= 7; count++)
            {
                // Vary Atten; measure Ch volts
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", (double)count);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", (double)count);
                MiscUtils.sleep(100);

                // Meas ADC INT volts
                iqOffMinMeasI = adcIntIAbusMeasObj.MakeMeas();
                iqOffMinMeasQ = adcIntQAbusMeasObj.MakeMeas();

                // Store & Report
                mCalArrayExtInIAttenGain[count] = iqOffMinMeasI;
                // Raw ADC voltages are stored per step in slots 0..7. They are normalized in place
                // after the loop.
                mCalArrayExtInQAttenGain[count] = iqOffMinMeasQ;
                logLine = String.Format("{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}", count, count, mCalArrayExtInIAttenGain[count], mCalArrayExtInQAttenGain[count]);
                // The same value, count, fills both the index and attenuator columns of the log
                // row.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

                //***** Abort waiting for current test step to complete
                if (base.AbortRequested)
                {
                    // An abort leaves the loop early with the gain arrays only partly filled. The
                    // check below then returns before they are normalized or committed.
                    break;
                }
            }

            // ***** Check if Test step aborted
            if (base.AbortRequested)
            {
                base.Status = PrimaryOutcome.Aborted;
                measFlag = false;
                // The method returns false with status Aborted. Nothing from the attenuator stage
                // has been committed at this point.
                return measFlag;
            }

            // ---------------------------
            // ***** Calc Ext I/Q GAIN Cals and Gen Report line *****
            // ---------------------------
            mCalArrayExtInIAttenGain[0] = 0.0;
            // Slot 0 is forced to 0.0, replacing the step-0 reading. Slot 8 repeats step 7 and
            // serves as the normalizing reference, so these arrays need at least nine elements.
            mCalArrayExtInQAttenGain[0] = 0.0;
            mCalArrayExtInIAttenGain[8] = mCalArrayExtInIAttenGain[7];
            mCalArrayExtInQAttenGain[8] = mCalArrayExtInQAttenGain[7];

            // Gain imbalance is (1 - I7/Q7) / (1 + I7/Q7), using the raw step-7 readings before
            // normalization. Example: I7 = 0.98 and Q7 = 1.02 give a ratio of 0.9608 and (0.0392 /
            // 1.9608) ≈ 0.020. Equal readings give 0.
            mCalArrayExtInGainImb[0] = (1 - mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7]) / (1 + mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7]);
            logLine = "\nIQ External In Gain Imbalance: " + mCalArrayExtInGainImb[0].ToString() + " Unitless\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);

            // ***********************************************************
            // Show Ext I and Q Gain Cal Terms
            // ***********************************************************
            logLine = "\n\nComputed Ext I and Q Gain Cal Terms vs External IQ Input Attenuator Settings";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);
            logLine = "#\tExt Input\tExt I Gain\t   Ext Q Gain";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);
            logLine = "\t  Atten   \t Cal Term\t    Cal Term";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);

            // Each slot is divided by slot 8. Slot 8 is itself divided last, at count 8, so every
            // earlier slot uses the raw reference. Slots 7 and 8 end as 1.0 and slot 0 stays 0. A
            // zero step-7 reading yields Infinity or NaN here.
            for (count = 0; count <= 8; count++)
            {
                // Gains must use same DAC base setup
                mCalArrayExtInIAttenGain[count] = mCalArrayExtInIAttenGain[count] / mCalArrayExtInIAttenGain[8];
                mCalArrayExtInQAttenGain[count] = mCalArrayExtInQAttenGain[count] / mCalArrayExtInQAttenGain[8];
                logLine = String.Format("{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}", count, count, mCalArrayExtInIAttenGain[count], mCalArrayExtInQAttenGain[count]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logLine);
            }
            // A blank line closes the gain-term table.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "\n");

            // ***** Check if Test step aborted
            if (base.AbortRequested)
            {
                base.Status = PrimaryOutcome.Aborted;
                measFlag = false;
                // This abort check comes after normalization but before any commit.
                return measFlag;
            }

            // Store Results of External Input Attenuator Cal
            if (measFlag)
            {
                calExternIqInputFlag = true;
                // Only element 0 of the full-scale correction array is set, to the fixed 0.167,
                // before commit.
                mCalArrayExtInAttenFsCorr[0] = 0.167;

                // The six attenuator-stage arrays are committed together, and only when every step
                // so far has passed.
                base.CommitModifiedArrayToDut(true, "BB: IQ EXT IN I ATTEN GAIN");
                base.CommitModifiedArrayToDut(true, "BB: IQ EXT IN Q ATTEN GAIN");
                base.CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC SENS");
                base.CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC ZERO");
                base.CommitModifiedArrayToDut(true, "BB: IQ EXT IN ATTEN FS CORR");
                base.CommitModifiedArrayToDut(true, "BB: IQ EXT IN GAIN IMB");

                logLine = "\n I/Q External Input Attenuator calibration Arrays Stored\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logLine);

                logLine = "\n I/Q External Input Attenuator calibration --> PASSED\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logLine);
            }
            else
            {
                // On failure the flag is cleared and nothing is committed. Execution still
                // continues into the offset stages, but with measFlag false none of their results
                // are committed.
                calExternIqInputFlag = false;

                logLine = "\n I/Q External Input Attenuator calibration Arrays NOT Stored\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logLine);

                logLine = "\n I/Q External Input Attenuator calibration --> FAILED\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logLine);
            }

            // Clear DUT Errors
            mDut.ClearErrorQueue();

            // Update Reports
            base.IncrementProgress();

            // ***********************************************************
            // Add clean tear down
            // ***********************************************************
            if (base.AbortRequested)
            {
                measFlag = false;
                base.Status = PrimaryOutcome.Aborted;
                // The abort check happens after the progress step, so an abort here still counts
                // the attenuator stage as done.
                return measFlag;
            }

            // ***********************************************************
            // IQ External Input Offset Calibration
            // ***********************************************************
            logLine = "\n\n***** IQ External Input Offset Calibration *****";
            // The offset-stage banner is logged before the guarded block, whether or not it runs.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

            // The settings below reuse the fine-DAC zeros computed above, so this stage depends on
            // the attenuator stage having run first in the same call.
            if (!base.AbortRequested)
            {
                // ***********************************************************
                // Use I and Q Fine Adajust values from above
                // ***********************************************************
                mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192.0);			// mid of 13-bit DAC
                // The fine DACs are restored to their zeros, and the cal DAC and both attenuators
                // go back to the reference state.
                mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
                mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0.0);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0.0);

                // For the baseline, the external-input path is disabled and ARB modulation
                // enabled.
                mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1.0);
                mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0.0);

                // ---------------------------
                // Gain Dance it - External and Internal
                // ---------------------------
                mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0.0);
                // RF_PULSE_MOD_MUX and ALC_INT_GATE_HOLD_L are written 0 and then 1, in opposite
                // order for the two latches, before the RF output calibration runs.
                mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0.0);

                mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1.0);
                mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1.0);

                // The RF output calibration runs on the iteration objects built above and is
                // always called, even if measFlag is already false. It returns offset and gain
                // values through the ref arguments. The flags passed are the constant true locals
                // declared at the top.
                measFlag = CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj, iqQuadMinimizeOffsetIterationObj, iqGainMinimizeOffsetIterationObj,
                    iqIOffMinimizeOffsetIterationObj, iqQOffMinimizeOffsetIterationObj, tempValue, ref iSpitIOffsetValue, ref qSpitIOffsetValue,
                    ref iSpitIQInputGainValue, ref qSpitIQInputGainValue, calFlag, iCalFlag, qCalFlag, offsetCalFlag, patchLoad, scaleFactor) && measFlag;

                //Write Cal I/Q Circle Points -  Incase the circle extends past the +8 dBm attenuation, we need to compensate.
                mxgUtil.IqCirclePoint(mDut, 8, 1, 1.0);

                // ---------------------------
                // Meas Baseline Val's
                // ---------------------------
                adcIntBaseI = adcIntIAbusMeasObj.MakeMeas();
                // These baseline ADC readings, taken with the internal path only, become the
                // targets of the external-input offset searches. Those searches then null the
                // external path's offset relative to the internal one.
                adcIntBaseQ = adcIntQAbusMeasObj.MakeMeas();

                iqIOffExtInMinimizeOffsetIterationObj.DesiredMeas = adcIntBaseI;
                iqQOffExtInMinimizeOffsetIterationObj.DesiredMeas = adcIntBaseQ;

                iSpitIOffsetStartValue = iqIOffMinimizeOffsetIterationObj.SettingValue;
                // If this block were skipped, these start values would stay 0.0 and the stored
                // offsets would be absolute settings instead of deltas.
                qSpitIOffsetStartValue = iqQOffMinimizeOffsetIterationObj.SettingValue;
            }

            // The paths are swapped for the offset sweep: external input on, ARB modulation off.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0.0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1.0);

            // ***********************************************************
            // Find Ext Offset for each Attenuation and make Fs error corr
            // Store output of IQ I/Q Input Offset cal
            // ***********************************************************
            for (count = 0; count <= 7; count++)
            {
                // ---------------------------
                // DC Offsets i2c task
                // ---------------------------
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", (double)count);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", (double)count);

                // reset iteration values
                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                measFlag = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

                // reset iteration values
                iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                measFlag = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;

                // *** Save offset values ***
                extInIOffsetTmp = extInIOffsetTmp + iqIOffMinimizeOffsetIterationObj.SettingValue;
                // The running sums start at 0 from their declarations and accumulate one value per
                // attenuator step.
                extInQOffsetTmp = extInQOffsetTmp + iqQOffMinimizeOffsetIterationObj.SettingValue;

                // *** Save averaged offset values as base offset ***
                if (count == 6)
                {
                    // At count 6 the sum covers steps 0 through 6, seven values, so dividing by 7
                    // gives their mean. Example: sum 229600 gives round(32800) - 32768 = 32 counts
                    // relative to the RF-cal offset. The step-7 value is logged but not averaged.
                    mCalArrayIOffExtIn[0] = Math.Round(extInIOffsetTmp / 7) - iSpitIOffsetStartValue;
                    mCalArrayQOffExtIn[0] = Math.Round(extInQOffsetTmp / 7) - qSpitIOffsetStartValue;
                }

                logLine = "IQ_EXT_IN_STEP_ATTEN: " + count.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);
                logLine = "IqIOffExtIn: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);
                logLine = "IqQOffExtIn: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

                //***** Abort waiting for current test step to complete
                if (base.AbortRequested)
                {
                    // An abort breaks out of the sweep; the return below then skips the commit.
                    break;
                }
            }

            // ***** Check if Test step aborted
            if (base.AbortRequested)
            {
                measFlag = false;
                base.Status = PrimaryOutcome.Aborted;
                return measFlag;
            }

            // Store Results of SPIT I Offset Cal
            if (measFlag && !base.AbortRequested)
            {
                // The external-input offset arrays are committed only when all prior steps passed
                // and no abort is pending.
                calExternIqInputFlag = true;
                base.CommitModifiedArrayToDut(true, "BB: IQ I OFFSET EXT IN");
                base.CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET EXT IN");
            }

            // ***** Update Reports and Gen Data *****
            base.IncrementProgress();

            // ***********************************************************
            // Add clean tear down
            // ***********************************************************
            if (base.AbortRequested)
            {
                measFlag = false;
                base.Status = PrimaryOutcome.Aborted;
                // This abort return comes after the progress step for the offset stage.
                return measFlag;
            }

            // ***********************************************************
            // IQ Gain/Offset in Internal/External SUM Cal
            // ***********************************************************
            // Calibrate offset in Internal/External SUM mode
            logLine = "\n***** IQ Offset/Gain in Internal/External SUM mode Calibration *****";
            // The SUM banner is logged whether or not the SUM block runs.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);

            // The SUM stage runs only if everything so far passed. If it is skipped, the progress
            // step and the final checks still run.
            if (measFlag && !base.AbortRequested)
            {
                // ***********************************************************
                // Setup Test Board for SUM measurements
                // ***********************************************************
                mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0.0);
                // Both paths are enabled together, so the same offset searches now measure the
                // summed internal and external signal.
                mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0.0);

                // ***********************************************************
                // IQ Offset Calibration of the 13 bit Offset DACs
                // ***********************************************************
                extInIOffsetTmp = 0;
                // The sums must be reset here because they still hold the totals from the
                // external-input sweep.
                extInQOffsetTmp = 0;
                // The SUM sweep repeats the 0..7 attenuator loop of the previous stage. It has no
                // abort check inside, so an abort is only seen after the whole loop.
                for (count = 0; count <= 7; count++)
                {
                    mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", count);
                    mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", count);

                    // reset iteration values
                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                    // The SUM-mode searches use the same baseline targets set from the
                    // internal-only ADC readings.
                    measFlag = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

                    // reset iteration values
                    iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                    // A failed search in any of the eight steps clears measFlag, which blocks the
                    // SUM commit below.
                    measFlag = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out specNdx, out loopNdx) == true ? true : false) && measFlag;

                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;

                    // Sum values
                    extInIOffsetTmp = extInIOffsetTmp + iqIOffMinimizeOffsetIterationObj.SettingValue;
                    // One setting per step is added, but only the first seven are used in the
                    // average.
                    extInQOffsetTmp = extInQOffsetTmp + iqQOffMinimizeOffsetIterationObj.SettingValue;

                    // Save averaged offset values as base offset
                    if (count == 6)
                    {
                        // Same averaging rule as the external-input offsets: the mean of steps
                        // 0..6 minus the RF-cal start value.
                        mCalArrayIOffSum[0] = Math.Round(extInIOffsetTmp / 7) - iSpitIOffsetStartValue;
                        // The Q SUM offset is also stored as a delta from qSpitIOffsetStartValue.
                        mCalArrayQOffSum[0] = Math.Round(extInQOffsetTmp / 7) - qSpitIOffsetStartValue;
                    }
                    // The log lines per step mirror those of the previous sweep.
                    logLine = "IQ_EXT_IN_STEP_ATTEN: " + count.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);
                    logLine = "IqIOffSum: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);
                    logLine = "IqQOffSum: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VeryHigh, logLine);
                }

                // This leaves the DUT with the external-input path enabled, RMS detection off and
                // ARB modulation on. The change happens only when the SUM block ran; otherwise the
                // RMS paths stay on.
                mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1.0);

                // BB: IQ_EXT_IN_ENABLE is set to 1 in this block, after the SUM sweep.
                mDut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1.0);
                mDut.WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 0.0);
                // The RMS paths turned on at the start of the method are turned off here.
                mDut.WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 0.0);

                // ARB modulation is re-enabled after the external-input path has been disabled.
                mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0.0);
            }

            // ***** Update Reports and Gen Data *****//
            base.IncrementProgress();

            // ***********************************************************
            // Add clean tear down
            // ***********************************************************
            if (base.AbortRequested)
            {
                measFlag = false;
                base.Status = PrimaryOutcome.Aborted;
                // This abort return comes after the SUM stage's progress step but before any SUM
                // commit.
                return measFlag;
            }

            // Check for Instrument Errors
            measFlag = mxgUtil.checkInstErrors(mDut) ? false : measFlag;

            // Store Results
            if (measFlag && !base.AbortRequested)
            {
                // IQ GAIN IMB SUM is committed alongside the two SUM offset arrays, although this
                // method computes no values for it.
                calExternIqInputFlag = true;
                base.CommitModifiedArrayToDut(true, "BB: IQ I OFFSET SUM");
                base.CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET SUM");
                // The SUM commit requires both a passing measFlag and a true-free result from the
                // instrument error check just before it.
                base.CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB SUM");
            }

            // Check for Instrument Errors
            measFlag = mxgUtil.checkInstErrors(mDut) ? false : measFlag;
            // The error check runs a second time after the commits, and a true result then turns
            // the final outcome to FAILED.
            if (measFlag && !base.AbortRequested)
            {
                // PASSED is logged only when all stages passed and both error checks returned
                // false.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "IQ External Input Calibration: CalIqExternalInputs() -> PASSED");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "IQ External Input Calibration: CalIqExternalInputs() -> FAILED");
            }
            // On a full run the progress count advances four times: after the attenuator stage,
            // after the offset stage, after the SUM stage and here. Early abort returns skip the
            // remaining steps.
            base.IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "*   IQ External Input Calibration: CalIqExternalInputs() -> Complete  *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "***********************************************************************");

            // The return value is the cumulative measFlag. It is false on any failed search, a
            // failed RF output calibration, a true error check or an abort.
            return (measFlag);
        }
    }
}
