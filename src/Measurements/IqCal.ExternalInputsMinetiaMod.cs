/*
 * Calibrates the external I/Q input path of the instrument under test at one frequency and stores
 * the resulting correction arrays in the instrument. It first builds setting objects (DacSetting,
 * ScpiSetting), readback objects (AbusMeas, IQDeltaMeas) and MinimizeOffsetIteration objects that
 * pair one setting with one readback. It then runs IterationRoutines.minimizeOffset on them in a
 * fixed order: external-input offset zeroing, fine-DAC zero and sensitivity per channel, an
 * attenuator-step gain sweep, an RF-path cal followed by per-step offset searches in external
 * mode, and the same searches in sum mode. Results pass through the shared mCalArray* members and
 * are committed with CommitModifiedArrayToDut only while the running status is still true. Between
 * stages an abort check returns false with Status set to Aborted.
 */
using System;

using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.CalTest.ModuleCommon;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;

using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        #region Minetia_DataSheet_Specific_IQ_Calibration
        /// <summary>
        /// Returns true only if every offset search, the RF-path cal and both closing instrument
        /// error checks succeed and no abort was seen. ibbGainDacCalStatus starts true and is only
        /// ever cleared, so one failure anywhere carries through to the return value. calFreq is in
        /// Hz. scaleFactor goes to every IQDeltaMeas and to CalIqRfOutputSingleFreq. The search
        /// objects built here are class members rather than locals, so they stay assigned after the
        /// method returns.
        /// </summary>
        private bool CalIqExternalInputs_MinetiaMod(double calFreq, double scaleFactor)
        {
            // Local definitions
            bool ibbGainDacCalStatus = true;
            bool instErrorsFound = false;
            // These five flags are passed unchanged to CalIqRfOutputSingleFreq; nothing in this
            // method changes them.
            bool iqCal = true;
            bool iQuadCal = true;                               // modulator quad DAC calibration delta ratio - added by mfg
            bool iQuadRatCal = true;                            // quad DAC calibration delta ratio - added by mfg
            bool alcIntLoopGainCal = true;
            bool alcIntLoopRefCal = true;
            // The ALC mod offset DAC bounds are filled in just before its DacSetting is built.
            double alcModOffsetDefault;
            double alcModOffsetMin;
            double alcModOffsetMax;
            double alcModOffsetGain;

            // These three zeros are passed into every AbusMeas and MinimizeOffsetIteration built
            // below.
            double retentionCalFreq = 0;
            double modLoopHwGain = 0;
            double aqSwEqOn = 0;
            // Loop DAC gains handed to the searches, one per search type. They run from 0.15 for
            // the ALC offset DAC down to 3.0e-7 for the external-input offset searches.
            double modLoopDacGainRaw = 0.15;
            double modQuadLoopDacGain = 0.008;
            double iqGainLoopGain = 0.008;
            double iqOffsetLoopDacGain = 0.008;
            double extIqFineAdjLoopDacGain = 3.0e-6;  // External I/Q input DAC fine adjustment
            double extIqInLoopDacGain = 3.0e-7;       // External I/Q input offset adjustment

            // The same ±12 slope bounds are also given to the gain and both offset delta
            // measurements, not only to the quad one.
            double modQuadSlopeLbound = -12.0;   // Lower bounds on the limit check of modulator quad dac slope
            double modQuadSlopeUbound = +12.0;   // Upper bounds on the limit check of modulator quad dac slope

            int iLoop;

            string rowFormat;

            // Last BB: ADC_INT_I/Q readings. They are logged during the attenuator sweep and later
            // reused as targets for the external offset searches.
            double adcIntIMeasVdc = 0.0;
            double adcIntQMeasVdc = 0.0;
            double iqOffsetIRef = 0.0;
            double iqOffsetQRef = 0.0;
            double iqOffsetISum = 0.0;
            double iqOffsetQSum = 0.0;
            // setting1, setting2, gain and corInit are reused as lower bound, upper bound, gain
            // and start value for each group of setting objects. Each constructor receives the
            // values current at its call.
            double setting1 = 0.0;
            double setting2 = 0.0;
            double gain = 1;
            double outOfRangeBoundary = 0.0;
            // Cycle counters passed by ref to CalIqRfOutputSingleFreq; this method does not read
            // them afterwards.
            int calCycleAlcMod = 0;
            int calCycleIqQuad = 0;
            int calCycleIqGain = 0;
            int calCycleIqOffsetI = 0;
            double corInit = 0.0;

            const int extIqCalOutEnableReset = 0;        // native state = disable
            // The initial 1 is overwritten by the latch read before it is used, and the read value
            // is written back once all calibration passes have run.
            int extOutEnableState = 1;                   // native state = enable

            // The zero pause goes to the RF cal. The settle times of 1 and the maximum measurement
            // times of 16 go to the AbusMeas objects.
            int freqChangePause = 0;
            int iqAlcSettleTime = 1;
            int iqXcpSettleTime = 1;
            int iqGainSettleTime = 1;
            int maxAlcMeasTime = 16;
            int maxIqMeasTime = 16;
            int numCalIterations = 35;                   // iteration cap of binary search
            int numSamples = 1;                          // 1 is our preferred val - no sampling needed
            // Out values of minimizeOffset. They are overwritten on every call and not read here.
            int numErrors = 0;
            int totalIterations = 0;
            
            string tmpStr = "";
            // Reassigned before each IQDeltaMeas is constructed, so each delta measurement
            // receives the type set just before its constructor.
            MeasTypeDeltaEnum externIqMeasType = MeasTypeDeltaEnum.IOffsetDelta;

            //*********************************
            // Header for Ext I/Q Input Cal
            //*********************************
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "*    IQ External Input Calibration: CalIqExternalInputs() -> Begin    *");
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "***********************************************************************");

            // Cleared on entry and set true only where result arrays are committed. A failure
            // before the first commit therefore leaves it false.
            calExternIqInputFlag = false;
            instErrorsFound = MxgUtilities.checkInstErrors(mDut);
            // calFreq is converted from Hz to MHz; for example, 1.0e9 Hz is written as 1000.
            mDut.Frequency_MHz = calFreq / 1.0e6;

            //******************************************
            // Initialize I/Q Modulator Cal Parameters
            //******************************************
            alcModOffsetDefault = ((ISourceAdjustment)mDut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            // The ALC mod offset DAC starts from its current latch value and is bounded to
            // 0..4095, a 12-bit range, with unit gain.
            alcModOffsetMin = 0;
            alcModOffsetMax = 4095;
            alcModOffsetGain = 1;

            // This search adjusts the ALC mod offset DAC against the RF: ALC_LOOP_INT readback. It
            // and the four RF-path searches built next are later handed together to
            // CalIqRfOutputSingleFreq.
            alcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", alcModOffsetDefault, alcModOffsetMin, alcModOffsetMax, alcModOffsetGain);
            alcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", aqSwEqOn, numSamples, iqAlcSettleTime, maxAlcMeasTime);
            iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
                                                                                           alcModOffsetDacSettingObj, alcLoopIntAbusMeasObj,
                                                                                           alcModOffsetDefault, aqSwEqOn, retentionCalFreq,
                                                                                           modLoopDacGainRaw, 
                                                                                           modLoopHwGain, numCalIterations);
            //*****************************
            // Initialize I/Q Cal Parameters
            //*****************************
            corInit = 0x8000; // mid-scale 16bit
            // The quad DAC spans the full 16-bit range 0..65535 and starts at mid-scale 32768,
            // which gives the search equal room on both sides.
            setting1 = 0;
            setting2 = 0xFFFF;
            gain = 1;
            iqQuadDacSettingObj = new DacSetting(mDut, "BB: QUAD_DAC", corInit, setting1, setting2, gain);
            // QuadDelta selects which delta the IQDeltaMeas reports. Quad, gain and the RF offsets
            // all read RF: ALC_LOOP_INT, each through its own AbusMeas instance.
            externIqMeasType = MeasTypeDeltaEnum.QuadDelta;
            iqQuadAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", aqSwEqOn, numSamples, iqXcpSettleTime, maxIqMeasTime);
            iqQuadDeltaMeasObj = new IQDeltaMeas(mDut, "Quad Delta", iqQuadAbusMeasObj, externIqMeasType, aqSwEqOn, modQuadSlopeLbound,
                                                        modQuadSlopeUbound, scaleFactor);
            iqQuadMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: QUAD_DAC",
                                                                                         iqQuadDacSettingObj, iqQuadDeltaMeasObj,
                                                                                         corInit, aqSwEqOn, retentionCalFreq,
                                                                                         modQuadLoopDacGain,
                                                                                         modLoopHwGain, numCalIterations);

            corInit = 0;
            // The gain ratio is set through the DIAG:BBG:CAL:GAIN SCPI command rather than a
            // latch. It starts at 0, is limited to ±0.085, and is sent with no terminator.
            setting1 = -0.085;
            setting2 = 0.085;
            outOfRangeBoundary = 2.5e-5;
            
            iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN RATIO,", "DIAG:BBG:CAL:GAIN? RATIO", corInit, setting1, setting2, outOfRangeBoundary, ScpiSetting.ScpiTerminatorTypeEnum.None);
            externIqMeasType = MeasTypeDeltaEnum.GainDelta;
            iqGainAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", aqSwEqOn, numSamples, iqGainSettleTime, maxIqMeasTime);
            iqGainDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", iqGainAbusMeasObj, externIqMeasType, aqSwEqOn, modQuadSlopeLbound, modQuadSlopeUbound, scaleFactor);
            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_GAIN_DAC",
                                                                                         iqGainFeldsparSettingObj, iqGainDeltaMeasObj,
                                                                                         corInit, aqSwEqOn, retentionCalFreq,
                                                                                         iqGainLoopGain,
                                                                                         modLoopHwGain, numCalIterations);

            corInit = 0x8000; // mid-scale 16bit
            setting1 = 0;
            setting2 = 0xFFFF;
            gain = 1;
            iqIOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", corInit, setting1, setting2, gain);
            iqQOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", corInit, setting1, setting2, gain);
            externIqMeasType = MeasTypeDeltaEnum.IOffsetDelta;
            iqIOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", aqSwEqOn, numSamples, iqXcpSettleTime, maxIqMeasTime);
            iqIOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqIOffAbusMeasObj, externIqMeasType, aqSwEqOn, modQuadSlopeLbound, modQuadSlopeUbound, scaleFactor);
            externIqMeasType = MeasTypeDeltaEnum.QOffsetDelta;
            iqQOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", aqSwEqOn, numSamples, iqXcpSettleTime, maxIqMeasTime);
            iqQOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqQOffAbusMeasObj, externIqMeasType, aqSwEqOn, modQuadSlopeLbound, modQuadSlopeUbound, scaleFactor);

            // The RF-path offset searches use loop gain 0.008 against the ALC loop integrator
            // delta.
            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC",
                                                                          iqIOffDacSettingObj, iqIOffDeltaMeasObj,
                                                                          corInit, aqSwEqOn, retentionCalFreq,
                                                                          iqOffsetLoopDacGain,
                                                                          modLoopHwGain, numCalIterations);
            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC",
                                                                          iqQOffDacSettingObj, iqQOffDeltaMeasObj,
                                                                          corInit, aqSwEqOn, retentionCalFreq,
                                                                          iqOffsetLoopDacGain,
                                                                          modLoopHwGain, numCalIterations);

            externIqMeasType = MeasTypeDeltaEnum.IOffsetExtInDelta;
            iqIOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", aqSwEqOn, numSamples, iqXcpSettleTime, maxIqMeasTime);
            externIqMeasType = MeasTypeDeltaEnum.QOffsetExtInDelta;
            iqQOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", aqSwEqOn, numSamples, iqXcpSettleTime, maxIqMeasTime);

            // The external-input offset searches read BB: ADC_INT_I/Q directly through plain
            // AbusMeas objects and use the much smaller loop gain 3.0e-7.
            iqIOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC",
                                                                               iqIOffDacSettingObj, iqIOffExtInAbusMeasObj,
                                                                               corInit, aqSwEqOn, retentionCalFreq,
                                                                               extIqInLoopDacGain,
                                                                               modLoopHwGain, numCalIterations);
            iqQOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC",
                                                                               iqQOffDacSettingObj, iqQOffExtInAbusMeasObj,
                                                                               corInit, aqSwEqOn, retentionCalFreq,
                                                                               extIqInLoopDacGain,
                                                                               modLoopHwGain, numCalIterations);

            setting1 = 0;
            // The fine-adjust and cal DACs are 14-bit. Their range is 0..16383 (2^14 − 1) and they
            // start at mid-scale 8192. gain still holds 1 from above.
            setting2 = (Math.Pow(2, 14) - 1);
            corInit = 8192;

            extIFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_I_FINE_ADJ_DAC", corInit, setting1, setting2, gain);
            extQFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", corInit, setting1, setting2, gain);
            extIQInputCalDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_IQ_CAL_DAC", corInit, setting1, setting2, gain);

            // These two readbacks serve as the measurement inside the fine-adjust searches. They
            // are also read directly in the attenuator sweep and for the IQ circle targets.
            adcIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", aqSwEqOn, numSamples, iqXcpSettleTime, maxIqMeasTime);
            adcIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", aqSwEqOn, numSamples, iqXcpSettleTime, maxIqMeasTime);

            // MeasValue is cleared before the readback is attached to its fine-adjust search.
            adcIntIAbusMeasObj.MeasValue = 0;
            dacExtIFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_I_FINE_ADJ_DAC",
                                                                                  extIFineAdjDacSettingObj, adcIntIAbusMeasObj,
                                                                                  corInit, aqSwEqOn, retentionCalFreq,
                                                                                  extIqFineAdjLoopDacGain,
                                                                                  modLoopHwGain, numCalIterations);
            adcIntQAbusMeasObj.MeasValue = 0;
            dacExtQFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_Q_FINE_ADJ_DAC",
                                                                                  extQFineAdjDacSettingObj, adcIntQAbusMeasObj,
                                                                                  corInit, aqSwEqOn, retentionCalFreq,
                                                                                  extIqFineAdjLoopDacGain,
                                                                                  modLoopHwGain, numCalIterations);

            //*****************************
            // Read and store IQ SPITs
            //*****************************
            iqAlcModMinimizeOffsetIterationObj.ReadSetting();
            // ReadSetting runs for every search object before any latch below is changed, so each
            // read reflects the instrument's state on entry.
            iqQuadMinimizeOffsetIterationObj.ReadSetting();
            iqGainMinimizeOffsetIterationObj.ReadSetting();
            iqIOffMinimizeOffsetIterationObj.ReadSetting();
            iqQOffMinimizeOffsetIterationObj.ReadSetting();
            iqIOffExtInMinimizeOffsetIterationObj.ReadSetting();
            iqQOffExtInMinimizeOffsetIterationObj.ReadSetting();

            mDut.OperationComplete();

            //********************************
            //  Save State
            //********************************
            extOutEnableState = Convert.ToInt32(((ISourceAdjustment)mDut).ReadLatch("BB: IQ_EXT_OUT_ENABLE"));

            //**********************************
            // Disable External IQ Output
            //**********************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_OUT_ENABLE", extIqCalOutEnableReset);

            //************************************************************
            // Configure DM source external mode and external IQ inputs
            //************************************************************
            mDut.WriteDevice(":SOUR:DM:SOUR EXT");

            //********************************************************
            // Remove all external IQ input off ground clamps
            //********************************************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_I_EXT_ON", extIqCalOutEnableReset);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_Q_EXT_ON", extIqCalOutEnableReset);

            //**********************************************
            // Set external IQ input mode to RMS detectors
            //**********************************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 1);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 1);

            // The first external-input offset pass runs with both the external-input modulation
            // and ARB modulation disable latches set to 1.
            tmpStr = "\n\n************** IQ External Input Offset Calibration ****************";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

            //**********************************
            // Disable internal and ARB modes
            //**********************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);

            // MeasValue is cleared before every minimizeOffset call in this method. The ternary
            // can only turn the status false, so a later success never masks an earlier failure.
            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;

            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;

            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);

            //******************************************************
            // Fine I and Q cal at ext I/Q input coarse cal eq 1
            //******************************************************
            tmpStr = "\n\n*************** IQ External Input Offset Calibration ****************";
            // For the second offset pass, external-input modulation is re-enabled (0) while ARB
            // stays disabled. Both offset DACs restart at 32768 instead of continuing from the
            // first pass's result.
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

            //**********************************
            // Enable external IQ input and disable ARB mode
            //**********************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);

            //************************************************************
            // Set DACs to a midscale to center binary search
            //************************************************************
            iqIOffExtInMinimizeOffsetIterationObj.ApplySetting(32768);
            iqQOffExtInMinimizeOffsetIterationObj.ApplySetting(32768);

            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;

            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;

            //***************************************************************
            // Unlock external DAC - we also should wiggle DAC inputs #3
            // #4 and have the clamp off so we can do a deta measurement
            //***************************************************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 6354);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);

            //**************************************************************
            // I channel fine adjust cal
            //**************************************************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", (Math.Pow(2, 12)));
            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = -dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas();
            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting((Math.Pow(2, 12)) + (Math.Pow(2, 12) / 2));
            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;
            // The zero is the rounded midpoint between 4096 and the found setting. For example, a
            // found setting of 4200 gives round(8296 / 2) = 4148.
            mCalArrayExtInFineDacZero[0] = Math.Round((dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue + Math.Pow(2, 12)) / 2);
            tmpStr = "IQ External I In Fine DAC Zero: " + mCalArrayExtInFineDacZero[0].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);

            // Sensitivity: at the zero setting with attenuator step 7, the reading divided by 7
            // becomes the target, and the search then runs at step 0 to reach it.
            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[0]);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 7);
            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = ((dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas() * 1) / 7);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);
            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;
            // The distance from zero is scaled back up by 7. For example, a setting of 4300 with a
            // zero of 4148 gives (4300 − 4148) × 7 = 1064 DAC counts/Fs.
            mCalArrayExtInFineDacSens[0] = (dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[0]) * 7;
            tmpStr = "IQ External I In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[0].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);

            //*************************************************************
            // Q channel fine adjust cal
            //*************************************************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", (Math.Pow(2, 12)));
            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = -dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas();
            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting((Math.Pow(2, 12)) + (Math.Pow(2, 12) / 2));
            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;
            mCalArrayExtInFineDacZero[1] = Math.Round((dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue + Math.Pow(2, 12)) / 2);
            tmpStr = "IQ External Q In Fine DAC Zero: " + mCalArrayExtInFineDacZero[1].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);

            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[1]);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 7);
            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = ((dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas() * 1) / 7);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);
            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;
            mCalArrayExtInFineDacSens[1] = (dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[1]) * 7;
            tmpStr = "IQ External Q In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[1].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);

            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);

            //***************************************************************
            // I and Q read back of external ADC normalized by nominal ADC
            // counts vs Input Attenuator Settings, where ADC I & Q
            // readings should be the same for external (Tioga-BB=sense only
            // and sense+lb) and INTERNAL-BB MODULATOR (all modes) yet
            // should configure hw to INTERNAL-BB mode for debug sanity
            //***************************************************************
            tmpStr = "\n\nADC INT I and Q voltages vs External IQ Input Attenuator Settings";
            // The table below logs the raw ADC voltages for each attenuator step before they are
            // normalized.
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);
            tmpStr = "#\tExt Input\tBB: ADC_INT_I\tBB: ADC_INT_Q";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);
            tmpStr = " \t Atten   \t    (VDC)    \t     (VDC)";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

            // Sweeps both attenuators together over steps 0..7 and stores the raw ADC readings at
            // indices 0..7 of the gain arrays. Index 8 is filled after the loop.
            for (iLoop = 0; iLoop <= 7; iLoop++)
            {
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", (double)iLoop);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", (double)iLoop);

                // Pause after each attenuator change, before the ADCs are read.
                MiscUtils.sleep(100);

                adcIntIMeasVdc = adcIntIAbusMeasObj.MakeMeas();
                adcIntQMeasVdc = adcIntQAbusMeasObj.MakeMeas();

                mCalArrayExtInIAttenGain[iLoop] = adcIntIMeasVdc;
                mCalArrayExtInQAttenGain[iLoop] = adcIntQMeasVdc;

                // Columns are left-aligned in widths 8, 9, 14 and 14. The step number is printed
                // twice, as the row index and as the attenuator setting.
                rowFormat = "{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}";
                tmpStr = string.Format(rowFormat, iLoop, iLoop, mCalArrayExtInIAttenGain[iLoop], mCalArrayExtInQAttenGain[iLoop]);
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

                // An abort leaves the loop early. The check right after it returns false with
                // Status Aborted, before any array is normalized or committed.
                if (AbortRequested) break;
            }
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                ibbGainDacCalStatus = false;
                return ibbGainDacCalStatus;
            }

            //*********************************
            // Calculate I and Q gain cal arrays
            //*********************************
            mCalArrayExtInIAttenGain[0] = 0;
            // Together with the line above, the step-0 entries are forced to 0 and index 8 copies
            // step 7. After normalization the table therefore runs from 0 at step 0 to 1 at steps
            // 7 and 8.
            mCalArrayExtInQAttenGain[0] = 0;
            mCalArrayExtInIAttenGain[8] = mCalArrayExtInIAttenGain[7];
            mCalArrayExtInQAttenGain[8] = mCalArrayExtInQAttenGain[7];
            // Gain imbalance uses the step-7 readings: (1 − I/Q) / (1 + I/Q). For example, I =
            // 0.98 V and Q = 1.00 V give 0.02 / 1.98 ≈ 0.0101, and equal readings give 0.
            mCalArrayExtInGainImb[0] = (1 - (mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7])) / (1 + (mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7]));
            tmpStr = "\nIQ External In Gain Imbalance: " + mCalArrayExtInGainImb[0].ToString() + " Unitless\n";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);

            tmpStr = "\n\nComputed Ext I and Q Gain Cal Terms vs External IQ Input Attenuator Settings";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);
            tmpStr = "#\tExt Input\tExt I Gain\t   Ext Q Gain";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);
            tmpStr = "\t  Atten   \t Cal Term\t    Cal Term";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);

            // Each entry is divided by index 8, which holds the step-7 reading. Index 8 is
            // processed last, so every earlier entry is divided by the raw value; for example, 0.5
            // V at step 3 with 0.8 V at step 7 becomes 0.625.
            for (iLoop = 0; iLoop <= 8; iLoop++)
            {
                mCalArrayExtInIAttenGain[iLoop] = mCalArrayExtInIAttenGain[iLoop] / mCalArrayExtInIAttenGain[8];
                mCalArrayExtInQAttenGain[iLoop] = mCalArrayExtInQAttenGain[iLoop] / mCalArrayExtInQAttenGain[8];

                rowFormat = "{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}";
                tmpStr = string.Format(rowFormat, iLoop, iLoop, mCalArrayExtInIAttenGain[iLoop], mCalArrayExtInQAttenGain[iLoop]);
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, tmpStr);
            }

            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail, "\n");
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                ibbGainDacCalStatus = false;
                return ibbGainDacCalStatus;
            }

            // The gain and fine-DAC arrays are committed only if every search so far succeeded. On
            // failure nothing is stored, but the method still continues to the offset stages with
            // the status already false.
            if (ibbGainDacCalStatus == true)
            {
                calExternIqInputFlag = true;
                mCalArrayExtInAttenFsCorr[0] = 0.167; // 0.167 is a correction factor to Input attenuators to maintain same Fs despite attentuator
                // Commit results to PADB
                // ibb gain cal I and Q
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN I ATTEN GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN Q ATTEN GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC SENS");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC ZERO");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN ATTEN FS CORR");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN GAIN IMB");
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "\n I/Q External Input Attenuator calibration Arrays Stored\n");
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "\n I/Q External Input Attenuator calibration --> PASSED\n");
            }
            else
            {
                calExternIqInputFlag = false;
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "\n I/Q External Input Attenuator calibration Arrays NOT Stored\n");
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "\n I/Q External Input Attenuator calibration --> FAILED\n");
            }

            // The error queue is cleared after the gain-array commits, before the offset stages
            // begin.
            mDut.ClearErrorQueue();
            IncrementProgress();

            // Kill cal algorithm if abort flag is set
            if (AbortRequested)
            {
                ibbGainDacCalStatus = false;
                Status = PrimaryOutcome.Aborted;
                return ibbGainDacCalStatus;
            }

            //*********************************
            // Calculate external IQ offset cal, and disable /FEC corrections
            //*********************************
            tmpStr = "\n\n************** IQ External Input Offset Calibration ****************";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

            // Before the RF-path cal, the fine DACs are restored to their calibrated zeros, the
            // cal DAC goes to mid-scale 8192, and both attenuators go to step 0.
            if (AbortRequested == false)
            {
                //*************************************
                // Set DACs to a midscale to center binary search
                //**************************************
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);

                //**********************************
                // Enable DDS modes and disable ext IQ mod DAC clamps
                //**********************************
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);

                //**********************************
                // Disable modulator paths
                //**********************************
                ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0);
                ((ISourceAdjustment)mDut).WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
                ((ISourceAdjustment)mDut).WriteLatch("RF: RF_PULSE_MOD_MUX", 1);
                ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1);

                // Runs the RF-path calibration with the five internal-path search objects. The
                // call comes first in the && expression, so it runs even when the status is
                // already false, and its result is then combined with the status.
                ibbGainDacCalStatus = CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj, iqQuadMinimizeOffsetIterationObj,
                                                                      iqGainMinimizeOffsetIterationObj,
                                                                      iqIOffMinimizeOffsetIterationObj, iqQOffMinimizeOffsetIterationObj,
                                                                      freqChangePause, ref calCycleAlcMod, ref calCycleIqQuad,
                                                                      ref calCycleIqGain, ref calCycleIqOffsetI, iqCal, iQuadCal,
                                                                      iQuadRatCal, alcIntLoopGainCal, alcIntLoopRefCal, scaleFactor) && ibbGainDacCalStatus;

                //*********************************
                // Measure the IQ circle
                //*********************************
                MxgUtilities.IqCirclePoint(mDut, 8, 1, 1.0);

                //**********************************
                // IQ circle should be centered (0,0) prior to external IQ testing
                //**********************************
                adcIntIMeasVdc = adcIntIAbusMeasObj.MakeMeas();
                adcIntQMeasVdc = adcIntQAbusMeasObj.MakeMeas();

                // The ADC readings taken in this ARB state become the targets of the external
                // offset searches. Each later search therefore drives its offset DAC until the
                // external path reads the same as it did here.
                iqIOffExtInMinimizeOffsetIterationObj.DesiredMeas = adcIntIMeasVdc;
                iqQOffExtInMinimizeOffsetIterationObj.DesiredMeas = adcIntQMeasVdc;

                iqOffsetIRef = iqIOffMinimizeOffsetIterationObj.SettingValue;
                iqOffsetQRef = iqQOffMinimizeOffsetIterationObj.SettingValue;
            }

            //**********************************
            // Enable DDS modes and disable IQ mod clamps
            //**********************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);

            for (iLoop = 0; iLoop <= 7; iLoop++)
            {
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", (double)iLoop);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", (double)iLoop);

                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;

                iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out numErrors, out totalIterations) == false) ? false : ibbGainDacCalStatus;

                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                iqOffsetISum += iqIOffMinimizeOffsetIterationObj.SettingValue;
                iqOffsetQSum += iqQOffMinimizeOffsetIterationObj.SettingValue;

                // At step 6 the sums hold seven settings (steps 0..6), and their rounded mean
                // minus the reference is stored. For example, a sum of 229390 gives 229390 / 7 =
                // 32770, and 32770 minus a reference of 32768 is 2.
                if (iLoop == 6)
                {
                    mCalArrayIOffExtIn[0] = (Math.Round(iqOffsetISum / ((double)iLoop + 1))) - iqOffsetIRef;
                    mCalArrayQOffExtIn[0] = (Math.Round(iqOffsetQSum / ((double)iLoop + 1))) - iqOffsetQRef;
                }

                tmpStr = "IQ_EXT_IN_STEP_ATTEN: " + iLoop.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

                tmpStr = "IqIOffExtIn: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

                tmpStr = "IqQOffExtIn: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);
                if (AbortRequested) break;
            }
            // An abort during the sweep returns here, before the external offset arrays are
            // committed.
            if (AbortRequested)
            {
                ibbGainDacCalStatus = false;
                Status = PrimaryOutcome.Aborted;
                return ibbGainDacCalStatus;
            }

            //************************************
            // COMMIT  iOffExtInErr and qOffExtInErr to PADB
            //************************************
            if (ibbGainDacCalStatus == true && AbortRequested == false)
            {
                calExternIqInputFlag = true;
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET EXT IN");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET EXT IN");
            }

            IncrementProgress();

            // Kill cal algorithm if abort flag is set
            if (AbortRequested)
            {
                ibbGainDacCalStatus = false;
                Status = PrimaryOutcome.Aborted;
                return ibbGainDacCalStatus;
            }
            //******************************************************
            // Finally calibrate external IQ Input path in "sum mode"
            //******************************************************
            tmpStr = "\n***** IQ Offset/Gain in Internal/External SUM mode Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

            //***************************************************
            // I/Q offset cal for 'sum mode' - internal IQ LB circuit enabled
            //***************************************************
            if (ibbGainDacCalStatus == true && AbortRequested == false)
            {
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
                iqOffsetISum = 0;
                iqOffsetQSum = 0;
                // This loop repeats the external-mode sweep and writes the step-6 averages to the
                // sum-mode arrays. It has no abort break; the abort check after the block handles
                // that case.
                for (iLoop = 0; iLoop <= 7; iLoop++)
                {
                    ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", (double)iLoop);
                    ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", (double)iLoop);

                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                    ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out numErrors,
                       out totalIterations) == false) ? false : ibbGainDacCalStatus;

                    iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                    ibbGainDacCalStatus = (IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out numErrors,
                       out totalIterations) == false) ? false : ibbGainDacCalStatus;

                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                    iqOffsetISum += iqIOffMinimizeOffsetIterationObj.SettingValue;
                    iqOffsetQSum += iqQOffMinimizeOffsetIterationObj.SettingValue;
                    if (iLoop == 6)
                    {
                        mCalArrayIOffSum[0] = (Math.Round(iqOffsetISum / ((double)iLoop + 1))) - iqOffsetIRef;
                        mCalArrayQOffSum[0] = (Math.Round(iqOffsetQSum / ((double)iLoop + 1))) - iqOffsetQRef;
                    }

                    tmpStr = "IQ_EXT_IN_STEP_ATTEN: " + iLoop.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

                    tmpStr = "IqIOffSum: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);

                    tmpStr = "IqQOffSum: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic1, tmpStr);
                }

                //**********************************
                // Set DUT back to default state
                //*********************************
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_ENABLE", 1);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 0);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 0);
                ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
            }

            IncrementProgress();

            // Kill cal algorithm if abort flag is set
            if (AbortRequested)
            {
                ibbGainDacCalStatus = false;
                Status = PrimaryOutcome.Aborted;
                return ibbGainDacCalStatus;
            }
            //****************************
            // Recover from DPT effects
            //****************************
            ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_OUT_ENABLE", extOutEnableState);

            // The first error check runs before the sum-mode commit, so an instrument error blocks
            // that commit.
            ibbGainDacCalStatus = (MxgUtilities.checkInstErrors(mDut) == true) ? false : ibbGainDacCalStatus;

            if (ibbGainDacCalStatus == true && AbortRequested == false)
            {
                // The sum-mode arrays are committed only if the status survived the error check
                // and no abort was requested.
                calExternIqInputFlag = true;
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET SUM");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET SUM");
                CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB SUM");
            }

            // The second error check runs after the commits, so errors raised by those writes
            // still fail the result.
            ibbGainDacCalStatus = (MxgUtilities.checkInstErrors(mDut) == true) ? false : ibbGainDacCalStatus;

            // Gracefully exit cal with arrays commited to PADB memory
            if (ibbGainDacCalStatus == true && AbortRequested == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "External Input Calibration: CalIqExternalInputs() -> PASSED");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "External Input Calibration: CalIqExternalInputs() -> FAILED");
            }

            IncrementProgress();
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "*   IQ External Input Calibration: CalIqExternalInputs() -> Complete  *");
            LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal, "***********************************************************************");

            // Returns the accumulated status: false if any search, the RF cal or either error
            // check failed.
            return ibbGainDacCalStatus;
        }
        #endregion

    }
}
