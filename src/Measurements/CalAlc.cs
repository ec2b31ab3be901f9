/*
 * Calibrates, for each distinct frequency in the RF chain index array, the reference DAC setting
 * that yields each integer output power from mAlcBase to mAlcMax, using a zero-span spectrum
 * analyzer reading as the power meter. UserSetup configures the DUT and analyzer, loads cal arrays
 * and DAC/ABUS handles through getArraysDacsAbus, and temporarily overrides one band-cross cal
 * value that UserCleanup restores. For each new frequency, UserRun calls FillLevelArray to build
 * the DAC sweep points, then MeasurePowerAtDacSettings. That method first runs findMaxPower and
 * findUnleveledDac to set the power-limit arrays and mMaxUnleveledPower, then fills mPowerLevels
 * index by index alongside mAlcLevels, and InterpolateArray reads both lists per power level.
 * Results build up in mAlcSelection and are written to the DUT only in UserCleanup, and only when
 * the status is Passed.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{

  using System;
  using Agilent.TMFramework.ComponentModel;
  using Agilent.TMDeveloper.ComponentModel;
  using Agilent.Apa.MfgTools.MfgUtils;
  using Agilent.Apa.MfgTools.MxgUtils;
  using Agilent.CalTest.Common.CommonTypes;
  using Agilent.CalTest.ModuleCommon;
  using Agilent.Etms.MeasurementDrivers.Interfaces;
  using Agilent.Gondor.Base;
  using Agilent.Apa.MfgTools.MxgUtils.RfMeas;
  using System.Collections.Generic;


  // Class used to measure the ALC bandwith states
  [System.ComponentModel.DesignerCategory("Code")]
  [CalTestAlgorithm(122, "ALC Calibration", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
  public class CalAlc : MxgAdjustmentBase
  {

        /// <summary>
        /// Reference DAC settings swept at the current frequency; FillLevelArray rebuilds it and
        /// MeasurePowerAtDacSettings may trim and extend it, keeping it index-aligned with
        /// mPowerLevels.
        /// </summary>
        protected List<double> mAlcLevels = new List<double>();
        /// <summary>
        /// Power measured at each mAlcLevels entry, minus mXCal; entries can be replaced or
        /// followed by the marker values 888, 999 or -999, which InterpolateArray checks for.
        /// </summary>
        protected List<double> mPowerLevels = new List<double>();
        /// <summary>
        /// First power level of the selection table, taken from element 1 of the power selection
        /// indices cal array; mAlcMax is derived from it in getArraysDacsAbus.
        /// </summary>
        protected double mAlcBase;
        protected double mAlcMax;
        /// <summary>
        /// Frequencies in MHz after scaling by 1/1000; consecutive equal entries are measured once,
        /// and the repeated column is copied from the previous one.
        /// </summary>
        protected List<double> mRFChainIndexArray;
        /// <summary>
        /// Per-frequency midpoint power and its matching reference DAC; the measured power at that
        /// DAC, minus this array's value, becomes mXCal.
        /// </summary>
        protected List<double> mMidVPowerArray;
        protected List<double> mMidVRefDac;
        /// <summary>
        /// One row per power level (mAlcBase upward) and one column per frequency index;
        /// UpdateIndexedResult uses the flattened index row * frequency count + column.
        /// </summary>
        protected List<List<double>> mAlcSelection;
        protected List<double> mSelectionIndices;
        /// <summary>
        /// The four limit arrays are read/write cal arrays overwritten at mFreqIndex for each
        /// measured frequency; findUnleveledDac seeds its searches from the previous index.
        /// </summary>
        protected List<double> mRefDacPowerLimit;
        protected List<double> mRefDacPowerLimit1ea;
        protected List<double> mHWPowerLimit;
        protected List<double> mHWPowerLimit1ea;
        protected double mFreq_MHz;
        protected double mPowerLevel;
        protected double mSpeedupFreqMHz;
        /// <summary>
        /// Highest open-loop power found by findMaxPower (or FindPeak); the soft clamps,
        /// end-of-sweep test and power-limit targets are all derived from it.
        /// </summary>
        protected double mMaxUnleveledPower;
        /// <summary>
        /// Offset subtracted from every analyzer reading so measured powers line up with the
        /// midpoint power cal array.
        /// </summary>
        protected double mXCal;
        bool mGainReversal = false;
        /// <summary>
        /// Current open-loop reference DAC; findMaxPower and FindPeak move it and leave it at the
        /// point they found, and it is not reset between frequencies, so each search starts where
        /// the previous frequency left it.
        /// </summary>
        private double mUnleveledDacOpenLoop = 40000;
        private double mMinUnlevelDacValue = 20000; //below this value, the ref dac simply doesn't work to turn off power
        double mOpampBand;
        /// <summary>
        /// Number of curves per graph; also the modulus for picking curve colors in CreateGraphs.
        /// </summary>
        int mCurvesPerGraph;
        /// <summary>
        /// Count of frequency changes within the DUT range, used only as the progress bar total.
        /// </summary>
        int mTestfreqs;
        /// <summary>
        /// Column index shared by every measurement method; UserRun advances it, and the other
        /// methods read and write the per-frequency arrays at this index.
        /// </summary>
        protected int mFreqIndex;
        string mAlcSelectionArrayName;
        protected DacSetting mRefDac;
        protected DacSetting mPowerLimitDac;
        protected DacSetting mSpeedupLatch;
        protected AbusMeas mALCInt;
        protected AbusMeas mALCDet;
        protected AbusMeas mModI;

        #region MODULE COMPONENTS

        /// <summary>
        /// Filled by the framework from the "SA" sub-module resource and then re-fetched explicitly
        /// in UserAssemble.
        /// </summary>
        [Resource(ResourceKind.SubModule, "SA")]
        private ISpectrumAnalyzer mSA = null;
        #endregion

        /// <summary>
        /// Measurement wrapper around mSA, created in UserSetup after the analyzer preset; every
        /// power reading in this class goes through it.
        /// </summary>
        private SpecAnalyzerMeas mSAMeas;

        public CalAlc(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalAlc()
            : base()
        {
        }

        /// <summary>
        /// Resolves the analyzer sub-module after the base assembly so mSA is available before
        /// UserSetup presets it.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();

            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));

        }

        protected override void UserSetup()
        {
          base.UserSetup();

          // Starts calibration mode before the reset; UserCleanup ends it with CalibrationEnd
          // after its own reset and cal flush.
          CalibrationBegin();
          mDut.Reset();

          // TURN OFF all outputs and modulation stuff
          mDut.WriteDevice("OUTput:MODulation:STATe OFF");

          // Digital modulation is only switched off on units that report digital capability.
          bool isDigital = mDut.IsDigital;
          if (isDigital)
            {
            mDut.DigModState = false;
            }

          mDut.RFState = false;

          // Must be created before getArraysDacsAbus, which appends one row per power level to it.
          mAlcSelection = new List<List<double>>();

          // Setup Analyzer for measurement
          mSA.Preset();
          // Waits after the preset before changing analyzer settings.
          MiscUtils.sleep(500);
          // Zero span keeps the analyzer at one frequency, so each sweep reads power over time
          // rather than a spectrum.
          mSA.FrequencySpan_MHz = 0;
          mSA.SweepTime_s = .02;
          // Created before the remaining analyzer settings; it keeps a reference to mSA, so those
          // settings still apply to its readings.
          mSAMeas = new SpecAnalyzerMeas(mSA, "ALC Cal", 0d, 0, 0, false, "Band", "Normal");

          mSA.InternalReferenceOutState = true;
          mSA.Attenuation_dB = 40;
          mSA.FrequencySpan_MHz = 0;
          // Single, non-continuous sweeps with no averaging, so each MakeMeas call reads one fresh
          // sweep.
          mSA.SweepNumPoints = 8192;
          mSA.SweepContinuousState = false;
          mSA.NumAverages = 0;
          mSA.ResolutionBandwidth_MHz = 0.001;
          mSA.InputCouplingDCState = true;
          mSA.AdcDitherState = true;
          mSA.TraceDetector = "AVER";
          mSA.ReferenceLevel_dBm = 30;
          // Automatic alignment is turned off so it does not interrupt the sweeps.
          mSA.Align("OFF");
          mSA.MarkerSetBand(.001, .019);

          mSA.InternalReferenceState = true; 

            // get arrays and dacs for measurement off
            getArraysDacsAbus();

            // Counts frequency changes, not frequencies; for chain indices [0.1, 0.1, 1, 2] with
            // all within range, the count is 2 because index 0 is never counted and index 1
            // repeats.
            mTestfreqs = 0;
            for (int i = 0; i < mRFChainIndexArray.Count; i++)
                {
                if (i > 0 && mRFChainIndexArray[i] <= mDut.MaxFrequency_MHz && mRFChainIndexArray[i] != mRFChainIndexArray[i - 1]) mTestfreqs++;
                }

            // With 15 curves per graph, a table of 30 power levels needs 3 graphs, as sized in
            // UserRun.
            mCurvesPerGraph = 15;

            //Save opamp Band cross value and replace
            mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
            // Saves element 2 of the band-cross cal and writes 99 in its place; RefreshCals makes
            // the DUT use the new value, and UserCleanup writes the saved value back.
            mDut.WriteCal("RF: RF BANDCROSS", 2, 99);
            mDut.RefreshCals();
            }

        /// <summary>
        /// Picks the microwave or RF set of cal arrays, DAC handles and ABUS measurements, then
        /// sizes mAlcSelection from the selection cal array and sets mAlcMax.
        /// </summary>
        private void getArraysDacsAbus()
            {
            if (mDut.IsuWave)
                {
                mRFChainIndexArray = GetCalArrayForRead("MW: RF CHAIN INDEX");
                // Chain index entries are scaled by 1/1000 to MHz, the unit the rest of the class
                // compares against.
                MiscUtils.Scale(mRFChainIndexArray, 1.0 / 1000);
                mMidVPowerArray = GetCalArrayForRead("MW: ALC REF DAC MIDV POWER");
                mMidVRefDac = GetCalArrayForRead("MW: ALC REF DAC MIDV ANALOG");
                mSelectionIndices = GetCalArrayForRead("MW: POWER SELECTION INDICES");
                // mAlcBase comes from element 1, so the selection indices array needs at least two
                // entries.
                mAlcBase = mSelectionIndices[1];
                mRefDacPowerLimit = GetCalArrayForReadWrite("MW: ALC REF UNLEVEL");
                mRefDacPowerLimit1ea = GetCalArrayForReadWrite("MW: ALC REF UNLEVEL 1EA");
                mHWPowerLimit = GetCalArrayForReadWrite("MW: ALC POWER LIMIT");
                mHWPowerLimit1ea = GetCalArrayForReadWrite("MW: ALC POWER LIMIT 1EA");
                // Create a reference Dac objects for setting analog leveling dac
                mRefDac = new DacSetting(mDut, "MW: ALC_LVL_DAC", 32000, 0, 65535, 1);
                // Create a reference Dac object for setting power limit dac
                mPowerLimitDac = new DacSetting(mDut, "MW: POWER_LIMIT_DAC", 4095, 0, 4095, 1);
                // Create a reference to SpeedupLatch High
                mSpeedupLatch = new DacSetting(mDut, "MW: ALC_SPEEDUP_L", 0, 0, 1, 1);
                // Create objects for ALC_INT and ALC_DET voltages
                mALCInt = new AbusMeas(mDut, "MW: INT_OUT", 0, 1, 0, 100);
                mALCDet = new AbusMeas(mDut, "MW: DET_LVL", 0, 1, 0, 100);
                mModI = new AbusMeas(mDut, "MW: MOD_CURRENT", 0, 1, 0, 100);
                // The microwave speedup threshold is fixed at 1 MHz; the RF branch reads it from a
                // cal array and scales the first entry by 1/1000 to MHz.
                mSpeedupFreqMHz = 1;
                mAlcSelectionArrayName = "MW: ALC SELECTION";
                }
            else
                {
                mRFChainIndexArray = GetCalArrayForRead("RF: RF CHAIN INDEX");
                MiscUtils.Scale(mRFChainIndexArray, 1.0 / 1000);
                mMidVPowerArray = GetCalArrayForRead("RF: ALC REF DAC MIDV POWER");
                mMidVRefDac = GetCalArrayForRead("RF: ALC REF DAC MIDV ANALOG");
                mSelectionIndices = GetCalArrayForRead("RF: POWER SELECTION INDICES");
                mAlcBase = mSelectionIndices[1];
                mRefDacPowerLimit = GetCalArrayForReadWrite("RF: ALC REF UNLEVEL");
                mRefDacPowerLimit1ea = GetCalArrayForReadWrite("RF: ALC REF UNLEVEL 1EA");
                mHWPowerLimit = GetCalArrayForReadWrite("RF: ALC POWER LIMIT");
                mHWPowerLimit1ea = GetCalArrayForReadWrite("RF: ALC POWER LIMIT 1EA");
                // Create a reference Dac objects for setting analog leveling dac
                mRefDac = new DacSetting(mDut, "RF: ALC_REF_DAC", 32000, 0, 65535, 1);
                // Create a reference Dac object for setting power limit dac
                mPowerLimitDac = new DacSetting(mDut, "RF: ALC_POWER_LIMIT_DAC", 4095, 0, 4095, 1);
                // Create a reference to SpeedupLatch High
                mSpeedupLatch = new DacSetting(mDut, "RF: ALC_INT_BW_CTL", 0, 0, 1, 1);
                // Create objects for ALC_INT and ALC_DET voltages
                mALCInt = new AbusMeas(mDut, "RF: ALC_LOOP_INT", 0, 1, 0, 100);
                mALCDet = new AbusMeas(mDut, "RF: ALC_DET", 0, 1, 0, 100);
                mModI = new AbusMeas(mDut, "RF: ALC_MOD_I", 0, 1, 0, 100);
                List<double> temp = mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
                // Only element 0 of the speedup cal array is used.
                mSpeedupFreqMHz = temp[0] / 1000;
                mAlcSelectionArrayName = "RF: ALC SELECTION";
                }

            int alcArraySize;
            // The selection cal array is stored flat, one block of frequency-count entries per
            // power level.
            alcArraySize = mDut.GetCalArraySize(mAlcSelectionArrayName);

            List<double> arraytemp = new List<double>();
            // A zero-filled template row, one entry per frequency index.
            for (int i = 0; i < mRFChainIndexArray.Count; i++) arraytemp.Add(0);
            // Row count is the flat size divided by the frequency count, using integer division;
            // for a size of 1200 and 40 frequencies this adds 30 rows, each an independent copy of
            // the template.
            for (int i = 0; i < alcArraySize / mRFChainIndexArray.Count; i++) mAlcSelection.Add(new List<double>(arraytemp.ToArray()));

            // Last power level covered by the table; 30 rows with mAlcBase = -20 gives mAlcMax =
            // 9.
            mAlcMax = mAlcSelection.Count + mAlcBase - 1;
            }

        /// <summary>
        /// Walks the frequency columns, measuring new in-range frequencies and copying repeats,
        /// interpolates one DAC value per power level, records and plots it, then sets Passed
        /// unless a failure or partial outcome was already recorded.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
            {
            double lastFreq = -1;
            double refDacPower;
            int ALCIndex = 0;

            // RF on at 10 dBm with attenuator hold and power search off, so the later reference
            // DAC moves act on a fixed attenuator path.
            mDut.RFState = true;
            mDut.Amplitude_dBm = 10;
            mDut.AttenHoldState = true;
            mDut.PowerSearchMode(false);
            SetProgressBarTotalSteps(mTestfreqs);

            // Graph count is rows / mCurvesPerGraph + 1 using integer division, which matches the
            // loop bound in CreateGraphs; curves get one entry per power level.
            IXYGraphProperties[] graphs = new IXYGraphProperties[Convert.ToInt32(mAlcMax - mAlcBase + 1) / mCurvesPerGraph + 1];
            IXYCurveProperties[] curves = new IXYCurveProperties[Convert.ToInt32(mAlcMax - mAlcBase + 1)];

            CreateGraphs(graphs, curves);

            mFreqIndex = 0;
            // Skips the leading frequencies below the minimum cal frequency; their columns keep
            // the zeros they were given in getArraysDacsAbus.
            while (mRFChainIndexArray[mFreqIndex] < MINRFCALFREQMHZ)
                {
                mFreqIndex++;
                }

             
            // mFreqIndex continues from the first frequency at or above the minimum.
            for (; mFreqIndex < mRFChainIndexArray.Count; mFreqIndex++)
                {
                mFreq_MHz = mRFChainIndexArray[mFreqIndex];

                // Measures only when the frequency differs from the previous column and is within
                // the DUT range; otherwise the column is copied from mFreqIndex - 1.
                if (mFreq_MHz != lastFreq && mFreq_MHz <= mDut.MaxFrequency_MHz)
                    {
                    mDut.Frequency_MHz = mFreq_MHz;
                    mSA.Frequency_MHz = mFreq_MHz;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Freq: {0} MHz", mFreq_MHz));

                    // FillLevelArray must run first because MeasurePowerAtDacSettings steps
                    // through mAlcLevels and reads mFreqIndex.
                    FillLevelArray();
                    MeasurePowerAtDacSettings();

                    // If an operator wants to abort the test...let it be
                    if (AbortRequested)
                        break;

                    // for each alc index perform an interpolation 
                    double primer = 0;
                    // primer is passed by value and never updated here, so each InterpolateArray
                    // call searches mPowerLevels from index 0.
                    ALCIndex = 0;
                    // Failures recorded by the measurement methods without throwing stop the run
                    // here when immediate return is requested.
                    if (Status == PrimaryOutcome.Failed && ReturnImmediatelyUponFailure)
                        throw new Exception("Return Immediately Upon Failure Flag is set.  Test will now abort!");

                    // mPowerLevel is the field that InterpolateArray reads, so this loop variable
                    // is also that method's target power.
                    for (mPowerLevel = mAlcBase; mPowerLevel <= mAlcMax; mPowerLevel++)
                        {
                        refDacPower = InterpolateArray(primer);
                        mAlcSelection[ALCIndex][mFreqIndex] = refDacPower;
                        // Flattened index of row ALCIndex and column mFreqIndex in the selection
                        // cal array.
                        UpdateIndexedResult(mAlcSelectionArrayName, (ALCIndex * mRFChainIndexArray.Count) + mFreqIndex, refDacPower, "");

                        // Curve ALCIndex lives on graph ALCIndex / mCurvesPerGraph, matching how
                        // CreateGraphs placed it.
                        GraphingService.AddPointToCurve(graphs[ALCIndex / mCurvesPerGraph], curves[ALCIndex], mFreq_MHz, refDacPower);
                        ALCIndex++;
                        }

                    }
                else
                    {
                    ALCIndex = 0;
                    for (mPowerLevel = mAlcBase; mPowerLevel <= mAlcMax; mPowerLevel++)
                        {
                        // Repeated or out-of-range frequencies take the previous column's value
                        // for every power level.
                        mAlcSelection[ALCIndex][mFreqIndex] = mAlcSelection[ALCIndex][mFreqIndex - 1];
                        ALCIndex++;
                        }
                    }

                // lastFreq is updated for skipped frequencies as well, so a run of equal entries
                // is measured only once.
                lastFreq = mFreq_MHz;
                IncrementProgress();
                }

            // If we haven't already failed and gotten here, set a pass flag, not failed
            if ((Status != PrimaryOutcome.Failed) && (Status != PrimaryOutcome.Partial))
                Status = PrimaryOutcome.Passed;

            return Status;
            } // end of UserRun

        /// <summary>
        /// Resets the DUT and analyzer, restores the saved band-cross value and flushes cals, ends
        /// calibration mode, then writes the selection table only on a Passed status before the
        /// base cleanup.
        /// </summary>
        protected override void UserCleanup()
            {
            mDut.OperationComplete();
            mDut.Reset();
            mSA.Preset();
            mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);
            mDut.FlushCal();
            CalibrationEnd();

            // Save ALC select array
            if (Status == PrimaryOutcome.Passed)
                {
                // The whole table is written, including copied and skipped columns.
                mDut.WriteCalArray(mAlcSelectionArrayName, mAlcSelection);
                }

            base.UserCleanup();
            }

        /// <summary>
        /// Finds the first index i where mPowerLevels[i] exceeds mPowerLevel, then rounds a DAC
        /// value from the matching mAlcLevels entries; at least two points must be present for the
        /// index arithmetic below.
        /// </summary>
        private double InterpolateArray(double primer)
            {
            double dac;
            // The search starts at primer; a break records i - 1 into the local primer, but that
            // value is not passed back to the caller.
            int i = (int)primer;
            // Walk down on power levels and find out what ref dacs to use
            for (; i < mPowerLevels.Count; i++)
                {
                // The 888 and 999 markers are larger than any power level, so the search stops at
                // them; -999 entries are always passed over.
                if (mPowerLevels[i] > mPowerLevel)
                    {
                    primer = Math.Max(i - 1, 0);
                    break;
                    }
                }
            // walked up the array, interpolate to the best point 
            if (i > 0)
                {
                // No entry exceeded the target: extrapolate from the last two points, capped at
                // the DAC upper limit. For powers [-5, -4, -3] at DACs [10000, 10800, 11600] and a
                // target of 0, this gives 11600 + 800 * 3 = 14000.
                if (i == mPowerLevels.Count)
                    {
                    dac = MiscUtils.pround(mAlcLevels[i - 1] + ((mAlcLevels[i - 1] - mAlcLevels[i - 2]) / (mPowerLevels[i - 1] - mPowerLevels[i - 2]) * (mPowerLevel - mPowerLevels[i - 1])), 0);
                    dac = Math.Min(dac, mRefDac.SettingUpperLimit);
                    }
                else
                    {
                    // Marker neighbours rule out plain interpolation: a -999 before i is replaced
                    // by extrapolating from points i and i+1, and an 888 or 999 at i by
                    // extrapolating from points i-2 and i-1.
                    if ((mPowerLevels[i - 1] == -999) || (mPowerLevels[i] == 999) || (mPowerLevels[i] == 888))
                        {
                        if (mPowerLevels[i] >= 888)
                            {
                            dac = MiscUtils.pround(mAlcLevels[i - 1] + ((mAlcLevels[i - 1] - mAlcLevels[i - 2]) / (mPowerLevels[i - 1] - mPowerLevels[i - 2]) * (mPowerLevel - mPowerLevels[i - 1])), 0);
                            dac = Math.Min(dac, mRefDac.SettingUpperLimit);
                            }
                        else
                            {
                            dac = MiscUtils.pround(mAlcLevels[i] + ((mAlcLevels[i + 1] - mAlcLevels[i]) / (mPowerLevels[i + 1] - mPowerLevels[i]) * (mPowerLevel - mPowerLevels[i])), 0);
                            }
                        }
                    else
                        {
                        // Normal case: linear interpolation between the bracketing points, rounded
                        // to a whole DAC count; with the example above, -4.5 gives 10400.
                        dac = MiscUtils.pround(MiscUtils.linearInterpolate(mPowerLevel, mPowerLevels[i - 1], mAlcLevels[i - 1], mPowerLevels[i], mAlcLevels[i]), 0);
                        }
                    }
                }

            // Fell through to the start of the arrays, extrapolate using the 0th and 1st index
            else
                {
                // The target is below the first point: extrapolate downward from points 0 and 1,
                // floored at the DAC lower limit; a target of -6 in the example gives 9200.
                dac = MiscUtils.pround(mAlcLevels[i] + ((mAlcLevels[i + 1] - mAlcLevels[i]) / (mPowerLevels[i + 1] - mPowerLevels[i]) * (mPowerLevel - mPowerLevels[i])), 0);
                dac = Math.Max(dac, mRefDac.SettingLowerLimit);
                }

            return dac;
            }

        // This function Measures the Power at Different DAC Settings
        private void MeasurePowerAtDacSettings()
            {
            // Measures mXCal at the midpoint DAC, runs findMaxPower and findUnleveledDac (with
            // settled readings if either fails), confirms mXCal again, then sweeps mAlcLevels
            // until a foldover, the damage level, the 1EA clamp or a point near mMaxUnleveledPower
            // ends it, refines with 200-count steps if needed, and stores the two reference DAC
            // limits.
            double lastXCal;
            double curPower, meas;

            // Fixed 28 dBm; crossing it ends the sweep.
            double damageLevel = getDamageLevel();
            // Value stored as the 1EA limit if no stopping condition below sets it.
            double _1EAUnleveledPower = 2000;
            bool endMarker = false;
            bool found;
            bool unleveled = false;
            bool foldover = false;
            bool _1eaSoftClampReached = false;
            int iter = 0;
            // Step size used when extending the sweep in fine steps after the end marker.
            double NosettleDelta = 200;
            double NosettleSlope = mFreq_MHz < 5 ? 2 : 1;
            // DAC back-off from the last good point; dividing it by 800 converts it to dB,
            // matching FillLevelArray's 800 counts per dB. It is 800 for microwave below the band
            // cross, 400 above it, and 200 for RF.
            double NosettleUnleveledBack;
            if (mDut.IsuWave)
                {
                NosettleUnleveledBack = 100 * 8;
                if (mFreq_MHz >= MWLOWHIGHBANDCROSSMHZ) NosettleUnleveledBack /= 2;
                }
            else
                NosettleUnleveledBack = 25 * 8;

            // Start Off at the Center Dac and take an SA power reading
            mPowerLevels.Clear();
            // Speedup is enabled only strictly above the threshold here, while the later sweep
            // enables it at or above the threshold.
            if (mFreq_MHz > mSpeedupFreqMHz)
                mDut.SetALCSpeedUp(true);
            else
                mDut.SetALCSpeedUp(false);

            // Set Analog Leveling Dac
            mRefDac.ApplySetting(mMidVRefDac[mFreqIndex]);
            MiscUtils.sleep(10);
            // Waits for the DUT to finish applying the DAC before reading power.
            mDut.OperationComplete();

            // settle before taking power measurement if low freq
            if (mFreq_MHz < mSpeedupFreqMHz)
                MiscUtils.sleep(100);

            // take SA measurement first
            meas = MiscUtils.pround(mSAMeas.MakeMeas(), -3);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("First SA Power Reading: {0} dBm", meas));
            // A reading below -30 dBm at the midpoint DAC fails the run at once.
            if (meas < -30)
                {
                Status = PrimaryOutcome.Failed;
                throw new Exception("The MidV power read from the SA is insufficient... FAIL");
                }
            // A settled reading replaces the first one as the basis for mXCal.
            meas = MiscUtils.pround(mSAMeas.MakeSettledMeas(0.01, 100, false), -3);

            // Dac power is the power read before the increasing of its losses
            mXCal = meas - mMidVPowerArray[mFreqIndex];
            // For example, a settled reading of 5.2 dBm against a midpoint power of 4.0 gives
            // mXCal = 1.2, which is subtracted from every later reading.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("MidV Dac: {0}   Abs(Power): {1}   SA Meas: {2}   XCal: {3}", mMidVRefDac[mFreqIndex], mMidVPowerArray[mFreqIndex], meas, mXCal));

            // Determine gain reversal, sets mMaxUnleveledPower
            found = findMaxPower(false);
            // After the sweep, find the power limit unleveled dac
            if (mFreq_MHz >= 5)
                found = findUnleveledDac(false) && found;

            // Retry both with settled measurements
            if (!found)
                {
                // The retry repeats both searches with settled readings; a failure flagged during
                // the first pass stays in Status.
                found = findMaxPower(true);
                if (mFreq_MHz >= 5)
                    found = findUnleveledDac(true) && found;
                }

            // Unlatch the ALC_OPEN_LOOP dac
            if (mDut.IsuWave)
                {
                // Returns the loop to closed-loop operation after the open-loop searches.
                mDut.WriteLatch("MW: ALC_OPEN_LOOP_H", 0);
                }
            else
                {
                mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
                }

            if (mFreq_MHz < 5)
                { 
                // Below 5 MHz the unleveled search is skipped, and the maximum unleveled power is
                // capped at 17 dBm.
                mMaxUnleveledPower = Math.Min(mMaxUnleveledPower, 17);
                }

            // set speedup latches for ALC sweep
            if (mFreq_MHz >= mSpeedupFreqMHz)
                mDut.SetALCSpeedUp(true);
            else
                mDut.SetALCSpeedUp(false);

            //then create the cal_add
            MiscUtils.sleep(50);
      
            // Re-assert the analog leveling Dac
            int loopCount = 0;
            // Re-measures mXCal at the midpoint DAC until two consecutive values agree within 0.07
            // dB. The first comparison is against the value from before the open-loop searches,
            // and after five disagreeing tries the run fails.
            do
                {
                lastXCal = mXCal;
                mRefDac.ApplySetting(mMidVRefDac[mFreqIndex]);
                MiscUtils.sleep(mFreq_MHz < mSpeedupFreqMHz ? 100 : 1);
                // Retries wait an extra 100 ms before measuring.
                if (loopCount > 0) MiscUtils.sleep(100);
                meas = MiscUtils.pround(mSAMeas.MakeSettledMeas(0.01, 100, false), -3);
                mXCal = meas - mMidVPowerArray[mFreqIndex];
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format("{0} XCal Meas:   MidVPower = {1}   new XCal = {2}", loopCount + 2, meas, mXCal));
                if (Math.Abs(lastXCal - mXCal) > .07)
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "XCals do not match,  PSA is drifting ....retrying");
                else
                    {
                    if (loopCount > 0) LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format("XCal finally settled after {0} tries ... Continuing", loopCount + 1));
                    break;
                    }
                }
            while (++loopCount < 5);
            // A break leaves loopCount below 5, so only exhausting every try reaches this failure.
            if (!(loopCount < 5))
                {
                Status = PrimaryOutcome.Failed;
                throw new Exception("could not get PSA to settle during XCal ....FAIL");
                }


            MiscUtils.sleep(10);
            // iter tracks the index of the newest mPowerLevels entry, which is also the index of
            // rdacLevel in mAlcLevels.
            foreach (double rdacLevel in mAlcLevels)
                {
                // Apply ALC Ref Dac Setting
                mRefDac.ApplySetting(rdacLevel);
                MiscUtils.sleep(1);
                mDut.OperationComplete();
                // Extra settling at low frequency or for DAC values above 40000.
                if (mFreq_MHz < mSpeedupFreqMHz || rdacLevel > 40000)
                    MiscUtils.sleep(100);

                // Measure power
                curPower = MiscUtils.pround(mSAMeas.MakeMeas() - mXCal, -3);

                // curPower is already corrected by mXCal.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("REF DAC: {0}     Power: {1}", rdacLevel, curPower));

                // add point to list            
                mPowerLevels.Add(curPower);

                // if arrays needs to reduce..check for this condition right if the first if statement
                if (!mDut.unleveled)
                    {
                    {
                    // More than -60 dBm is required once the DAC is above 10000.
                    if (curPower < -60 && rdacLevel > 10000)
                        {
                        Status = PrimaryOutcome.Failed;
                        throw new Exception(string.Format("Low RF Power!  PSA Measured {0} dBm with Ref Dac at {1}", curPower, rdacLevel));
                        }
                    if (mPowerLevels.Count > 1)
                        {

                        // Power dropped from the previous point: the current entry becomes 888,
                        // and the 1EA limit is the previous DAC minus the back-off.
                        if (curPower < mPowerLevels[iter - 1])
                            {
                            //Folding curve, end sweep and end algorithim
                            foldover = true;
                            _1EAUnleveledPower = mAlcLevels[mPowerLevels.Count - 2] - NosettleUnleveledBack;
                            mPowerLevels[iter] = 888;
                            break;
                            }
                        }
                    // Above the damage level: the 1EA limit is interpolated at damageLevel minus
                    // back-off/800 dB (27.75 dBm for the RF back-off of 200), and 888 is appended
                    // after the current reading.
                    if (curPower > damageLevel)
                        {
                        unleveled = true;
                        _1EAUnleveledPower = MiscUtils.linearInterpolate(damageLevel - (NosettleUnleveledBack / 800), mPowerLevels[mPowerLevels.Count - 2], mAlcLevels[mPowerLevels.Count - 2], curPower, rdacLevel);
                        mPowerLevels.Add(888);
                        break;
                        }
                    // Crossing the 1EA soft clamp: the limit is interpolated at the clamp, and 999
                    // is appended.
                    if (curPower > _1EASoftClamp())
                        {
                        _1EAUnleveledPower = MiscUtils.linearInterpolate(_1EASoftClamp(), mPowerLevels[mPowerLevels.Count - 2], mAlcLevels[mPowerLevels.Count - 2], curPower, rdacLevel);
                        mPowerLevels.Add(999);
                        break;
                        }
                    // The first crossing of the frequency-dependent clamp sets the standard limit
                    // by interpolation; the flag stops the end of the method from overwriting it.
                    if (mPowerLevels.Count > 0 && curPower > Non1EASoftClamp() && mPowerLevels[mPowerLevels.Count - 2] < Non1EASoftClamp())
                        {
                        double clampLevel = MiscUtils.linearInterpolate(Non1EASoftClamp(), mPowerLevels[mPowerLevels.Count - 2], mAlcLevels[mPowerLevels.Count - 2], curPower, rdacLevel);
                        mRefDacPowerLimit[mFreqIndex] = clampLevel;
                        _1eaSoftClampReached = true;
                        }
                    // Within 3 dB of the maximum unleveled power, the coarse sweep stops and the
                    // fine extension below takes over.
                    if ((curPower > (mMaxUnleveledPower - 3)))
                        {
                        endMarker = true;
                        break;
                        }
                    }
                    }
                else
                    {
                    // Test for damage level, dac in unleveled mode
                    if (rdacLevel > mRefDac.SettingUpperLimit / 2.0)
                        {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Unit went unleveled at {0} dBm", curPower));
                        _1EAUnleveledPower = mAlcLevels[mPowerLevels.Count - 1] - NosettleUnleveledBack * NosettleSlope;
                        mPowerLevels[iter] = 999;
                        break;
                        }
                    mPowerLevels[iter] = -999;
                    }
                iter++;
                if (AbortRequested)
                    break;
                } // foreach loop

            // The end marker was set at index iter, so the untested DAC points after it are
            // removed.
            if (endMarker)
                {
                // 999 was the last power level
                mAlcLevels.RemoveRange(iter + 1, mAlcLevels.Count - 1 - iter);
                // Appends DAC + 200 and measures it, repeating while power stays below the 1EA
                // clamp and the damage level, the DUT stays leveled, and power keeps rising.
                do
                    {
                    // Add points until we hit the damage level
                    mAlcLevels.Add(mAlcLevels[mAlcLevels.Count - 1] + NosettleDelta);
                    iter++;
                    mRefDac.ApplySetting(mAlcLevels[iter]);
                    if (mFreq_MHz < mSpeedupFreqMHz)
                        MiscUtils.sleep(100);
                    curPower = MiscUtils.pround(mSAMeas.MakeMeas() - mXCal, -3);
                    mPowerLevels.Add(curPower);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("REF DAC: {0}     Power: {1}", mAlcLevels[iter], curPower));

                    // Same first-crossing rule for the standard clamp as in the coarse sweep.
                    if (mPowerLevels.Count > 0 && curPower > Non1EASoftClamp() && mPowerLevels[mPowerLevels.Count - 2] < Non1EASoftClamp())
                        {
                        double clampLevel = MiscUtils.linearInterpolate(Non1EASoftClamp(), mPowerLevels[mPowerLevels.Count - 2], mAlcLevels[mPowerLevels.Count - 2], curPower, mAlcLevels[mPowerLevels.Count - 1]);
                        mRefDacPowerLimit[mFreqIndex] = clampLevel;
                        _1eaSoftClampReached = true;
                        }

                    if (AbortRequested)
                        break;
                    // exit this loop if unit went unleveled (we'll lose an alc step but that's OK)
                    // exit this loop if we touch 1EA clamp
                    // exit this loop if we reach a foldover(and let the next step handle the foldover)
                    } while (curPower < _1EASoftClamp() && !mDut.unleveled && curPower < damageLevel && curPower > mPowerLevels[iter - 1]);

                // Unleveled exit: the entry two back becomes 999, and the limit backs off from
                // that entry's DAC.
                if (mDut.unleveled)
                    {
                    mPowerLevels[iter - 2] = 999;
                    _1EAUnleveledPower = mAlcLevels[iter - 2] - NosettleUnleveledBack * NosettleSlope;
                    }
                else
                // exit this loop if unit folded over
                    {
                    // Foldover exit: the previous entry becomes 888, and the limit backs off from
                    // its DAC.
                    if (mPowerLevels[iter] < mPowerLevels[iter - 1])
                        {
                        mPowerLevels[iter - 1] = 888;
                        _1EAUnleveledPower = mAlcLevels[iter - 1] - NosettleUnleveledBack * NosettleSlope;
                        }
                    else
                        {
                        // The 1EA clamp was crossed on the last step: interpolate the limit at the
                        // clamp and mark the last entry 999; otherwise the previous DAC is used.
                        if (curPower > _1EASoftClamp() && _1EASoftClamp() > mPowerLevels[iter - 1])
                            {
                            _1EAUnleveledPower = MiscUtils.linearInterpolate(_1EASoftClamp(), mPowerLevels[mPowerLevels.Count - 2], mAlcLevels[mPowerLevels.Count - 2], curPower, mAlcLevels[mPowerLevels.Count - 1]);
                            mPowerLevels[iter] = 999;
                            }
                        else
                            {
                            _1EAUnleveledPower = mAlcLevels[mPowerLevels.Count - 2];
                            }
                        }
                    }
                }

            // Set mRefDacPowerLimit1ea[mFreqIndex] to the unleveled 1EA value found and return
            mRefDacPowerLimit1ea[mFreqIndex] = _1EAUnleveledPower;
            // Without a crossing of the standard clamp, the standard limit takes the same value as
            // the 1EA limit.
            if (!_1eaSoftClampReached) mRefDacPowerLimit[mFreqIndex] = _1EAUnleveledPower;

            return;
            }

        /// <summary>
        /// Returns mMaxUnleveledPower lowered by back-off * slope / 800 dB; for RF at or above 5
        /// MHz that is 200 / 800 = 0.25 dB, and below 5 MHz it is 0.5 dB.
        /// </summary>
        private double _1EASoftClamp()
            {
            double FastClamp;
            double NosettleSlope = mFreq_MHz < 5 ? 2 : 1;
            double NosettleUnleveledBack;
            if (mDut.IsuWave)
                {
                NosettleUnleveledBack = 100 * 8;
                if (mFreq_MHz >= MWLOWHIGHBANDCROSSMHZ) NosettleUnleveledBack /= 2;
                }
            else
                NosettleUnleveledBack = 25 * 8;
            FastClamp = mMaxUnleveledPower - NosettleUnleveledBack * NosettleSlope / 800;
            // When either option code is present and the maximum exceeds 20.65 dBm, the clamp is
            // raised to at least 20.5 dBm.
            if (mDut.OptionPresent("513") || mDut.OptionPresent("520"))
                {
                if(mMaxUnleveledPower > 20.65)
                    {
                    FastClamp = Math.Max(FastClamp, 20.5);
                    }
                }

            return FastClamp;

            }

        // returns different powers depending on frequency
        private double Non1EASoftClamp()
            {
            // Microwave units choose the level by their maximum frequency and the current
            // frequency; RF units always use 19 dBm.
            if (mDut.IsuWave)
                {
                if (mDut.MaxFrequency_MHz > 20001)
                    {
                    if (mFreq_MHz <= 17e3) return 15.5;
                    else if (mFreq_MHz <= 31e3) return 14.5;
                    else return 12.5;
                    }
                else
                    {
                    if (mFreq_MHz <= 13e3) return 19.0;
                    else return 16.5;
                    }
                }
            else return 19.0;
            }

        /// <summary>
        /// With the reference DAC open loop, searches the power-limit DAC first for the 1EA target
        /// and then for the standard target, seeded from the previous frequency's results. It
        /// stores both results, resets the limit DAC and loop latch, and returns false if Status is
        /// Failed at the end, including failures recorded earlier in the run.
        /// </summary>
        private bool findUnleveledDac(bool settling)
            {
            double dacDeltaFineTarget = 0.1;
            double slopeCurrent = 120;
            double refDacTarget, refDacTargetCal, refDacMeas;
            double hwPowerLimit;
            string debug = "";
            bool ddsPowerTestMode = false;
            int i;
            bool isWideBw = false;
            double deltaTolerance = .05, settleTol = .05;

            refDacMeas = -99;

            // Setup to start at the idle dac
            refDacTarget = mUnleveledDacOpenLoop;
            // Starts at the open-loop DAC that findMaxPower left in mUnleveledDacOpenLoop.
            mRefDac.ApplySetting(refDacTarget);
            mDut.WriteLatch(mDut.IsuWave ? "MW: ALC_OPEN_LOOP_H" : "RF: ALC_OPEN_LOOP_H", 1);

            // The 0.75 dB margin makes the damage target less strict than the 28 dBm used
            // elsewhere.
            double damageLevel = getDamageLevel() + .75; // adding 0.75 based on worst SA accuracy Error

            double clampLevel = GetSTDPowerClamp();
            double unleveledRefDac;


            // Widebands use alc ref duty cycle modulation of the analog leveling signal which makes it very difficult to zero
            if (mDut.IsuWave)
                {
                // Microwave at or above the band cross skips the 1EA search: the 1EA value is the
                // limit DAC's upper limit, and the reference DAC is set to 63000.
                if (mFreq_MHz >= MWLOWHIGHBANDCROSSMHZ) isWideBw = true;
                }
            // Seeds from the previous column when there is one, otherwise from the stored value at
            // this index.
            if (mFreqIndex > 0)
                {
                unleveledRefDac = mHWPowerLimit1ea[mFreqIndex - 1];
                hwPowerLimit = mHWPowerLimit[mFreqIndex - 1];
                }
            else
                {
                unleveledRefDac = mHWPowerLimit1ea[mFreqIndex];
                hwPowerLimit = mHWPowerLimit[mFreqIndex];
                }

            // Opens the limit DAC fully before applying the seed value.
            mPowerLimitDac.ApplySetting(mPowerLimitDac.SettingUpperLimit);

            if (isWideBw)
                {
                unleveledRefDac = mPowerLimitDac.SettingUpperLimit;
                mRefDac.ApplySetting(63000);
                }
            else
                {
                // calculated
                refDacTargetCal = Math.Min(damageLevel, mMaxUnleveledPower - (mDut.IsuWave ? .5 : .15));
                i = 0;

                mPowerLimitDac.ApplySetting(unleveledRefDac);
                MiscUtils.sleep(10);
                refDacMeas = MiscUtils.pround(settling ? mSAMeas.MakeSettledMeas(settleTol, deltaTolerance, false) : mSAMeas.MakeMeas(), -3) - mXCal;
                // If the seed already gives power within 0.1 dB of the target, or above it, steps
                // the DAC down by 100 counts (50 at or below 600) until power is at least 0.1 dB
                // below the target or the DAC is at or below 50.
                if (refDacTargetCal - refDacMeas < dacDeltaFineTarget)
                    {
                    do
                        {
                        // decrement dac until contingency is reached to zero
                        mPowerLimitDac.ApplySetting(unleveledRefDac -= ((unleveledRefDac > 600) ? 100 : 50));
                        MiscUtils.sleep(10);
                        refDacMeas = MiscUtils.pround(mSAMeas.MakeMeas(), -3) - mXCal;
                        debug += string.Format("Target: {0}\tPower Limit Dac: {1}\tDut Power: {2}\n", refDacTargetCal, unleveledRefDac, refDacMeas);
                        }
                    while (refDacTargetCal - refDacMeas < dacDeltaFineTarget && unleveledRefDac > 50);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("1eaPowerLimitDAC: {0}\tDut Power: {1}", unleveledRefDac, refDacMeas));

                    // Reaching the floor fails the run at 5 MHz and above; below 5 MHz it switches
                    // to using the floor value directly.
                    if (unleveledRefDac <= 50)
                        {
                        if (mFreq_MHz >= 5)
                            {
                            Status = PrimaryOutcome.Failed;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BareMinimum, string.Format("Power still up at {0} dBm with the Power Limit Dac set to {1}.\nDac is not properly limiting power ... FAIL", refDacMeas, unleveledRefDac));
                            }
                        else
                            ddsPowerTestMode = true;
                        }
                    }

                // Last point known to be below the target, used if the secant search overshoots.
                double lastUnleveledValue = unleveledRefDac, lastUnleveledMeas = refDacMeas;
                i = 0;
                if (!ddsPowerTestMode)
                    {
                    // Secant search: each step adds error * slope counts, clipped to 0..4095. For
                    // example, a 20 dBm target, a 19.5 dBm reading and slope 120 give +60 counts.
                    // An overshoot interpolates back between the saved below-target point and the
                    // current one and stops.
                    do
                        {
                        i++;
                        double oldUnleveledRefDac = unleveledRefDac;
                        unleveledRefDac += (refDacTargetCal - refDacMeas) * slopeCurrent;
                        // if the setting is off the chain..temper it
                        unleveledRefDac = MiscUtils.clip(unleveledRefDac, 0, 4095);
                        // next apply it
                        mPowerLimitDac.ApplySetting(unleveledRefDac);
                        MiscUtils.sleep(10);

                        // next measure
                        double oldRefDacMeas = refDacMeas;

                        refDacMeas = MiscUtils.pround(settling ? mSAMeas.MakeSettledMeas(settleTol, deltaTolerance, false) : mSAMeas.MakeMeas(), -3) - mXCal;
                        if (refDacMeas > refDacTargetCal)
                            {
                            unleveledRefDac = MiscUtils.linearInterpolate(refDacTargetCal, lastUnleveledMeas, lastUnleveledValue, refDacMeas, unleveledRefDac);
                            break;
                            }

                        // if this value is 0 or tiny..keep the old slope
                        if (Math.Abs(refDacMeas - oldRefDacMeas) > .02)
                            slopeCurrent = MiscUtils.clip((unleveledRefDac - oldUnleveledRefDac) / (refDacMeas - oldRefDacMeas), 100, 300);
                        debug += string.Format("Target: {0}\tPower Limit Dac: {1}\tDut Power: {2}\tSlope: {3}", refDacTargetCal, unleveledRefDac, refDacMeas, slopeCurrent);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("Target: {0}\tPower Limit Dac: {1}\tDut Power: {2}\tSlope: {3}", refDacTargetCal, unleveledRefDac, refDacMeas, slopeCurrent));

                        }
                    while (Math.Abs(refDacTargetCal - refDacMeas) > dacDeltaFineTarget && i < 20);
                    // Twenty iterations without converging records a failure but keeps the last
                    // DAC value.
                    if (i == 20)
                        {
                        Status = PrimaryOutcome.Failed;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BareMinimum, "**** Error: Unable to converge on 1EA power limit after 20 tries ... FAIL");
                        }
                    }
                }

            if (ddsPowerTestMode)
                // ddsPower level target reached, use this value
                hwPowerLimit = unleveledRefDac;
            else
                {
                i = 0;
                // this value is the maximum value for normal unleveled state
                refDacTargetCal = Math.Min(clampLevel, mMaxUnleveledPower - 1);
                hwPowerLimit = Math.Min(hwPowerLimit, unleveledRefDac);
                mPowerLimitDac.ApplySetting(hwPowerLimit);
                MiscUtils.sleep(10);
                refDacMeas = MiscUtils.pround(settling ? mSAMeas.MakeSettledMeas(settleTol, deltaTolerance, false) : mSAMeas.MakeMeas(), -3) - mXCal;
                if (Math.Abs(refDacTargetCal - refDacMeas) > dacDeltaFineTarget)
                    {

                    do
                        {
                        i++;
                        double oldHWPowerLimit = hwPowerLimit;
                        // Same secant step, but the DAC is clipped to 50..4095, the slope to
                        // 20..100, and there is no overshoot exit.
                        hwPowerLimit += (refDacTargetCal - refDacMeas) * slopeCurrent;
                        // if the setting is off the chain..temper it
                        hwPowerLimit = MiscUtils.clip(hwPowerLimit, 50, 4095);
                        // next apply it
                        mPowerLimitDac.ApplySetting(hwPowerLimit);
                        MiscUtils.sleep(10);
                        // next measure
                        double oldRefDacMeas = refDacMeas;

                        refDacMeas = MiscUtils.pround(settling ? mSAMeas.MakeSettledMeas(settleTol, deltaTolerance, false) : mSAMeas.MakeMeas(), -3) - mXCal;
                        // if this value is 0 or tiny..keep the old slope
                        if (Math.Abs(refDacMeas - oldRefDacMeas) > .02)
                            slopeCurrent = MiscUtils.clip((hwPowerLimit - oldHWPowerLimit) / (refDacMeas - oldRefDacMeas), 20, 100);
                        debug += string.Format("Target: {0}\tPower Limit Dac: {1}\tDut Power: {2}\tSlope: {3}\n", refDacTargetCal, hwPowerLimit, refDacMeas, slopeCurrent);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("Target: {0}\tPower Limit Dac: {1}\tDut Power: {2}\tSlope: {3}\n", refDacTargetCal, hwPowerLimit, refDacMeas, slopeCurrent));
                        }
                    while (Math.Abs(refDacTargetCal - refDacMeas) > dacDeltaFineTarget && i < 20);
                    if (i == 20)
                        {
                        Status = PrimaryOutcome.Failed;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BareMinimum, "**** Error: Unable to converge on STD power limit after 20 tries ... FAIL");
                        }
                    }
                }


            // The 1EA value is stored 50 counts below the search result.
            mHWPowerLimit[mFreqIndex] = hwPowerLimit;
            mHWPowerLimit1ea[mFreqIndex] = unleveledRefDac - 50;
            // Leaves the limit DAC fully open and the loop closed for the ALC sweep that follows.
            mPowerLimitDac.ApplySetting(4095);
            // Unlatch the ALC_OPEN_LOOP dac
            if (mDut.IsuWave)
                {
                mDut.WriteLatch("MW: ALC_OPEN_LOOP_H", 0);
                }
            else
                {
                mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
                }

            if (Status == PrimaryOutcome.Failed)
                return false;

            return true;
            }

        /// <summary>
        /// Microwave units use 10 dBm when either option code is present and 14 dBm otherwise; RF
        /// units use the frequency-dependent clamp.
        /// </summary>
        private double GetSTDPowerClamp()
            {
            if (mDut.IsuWave)
                {
                if (mDut.OptionPresent("540") || mDut.OptionPresent("532")) return 10.0;
                else return 14;
                }
            else return Non1EASoftClamp();
            }

        /// <summary>
        /// Steps the reference DAC up from 47000 + 200 in 200-count steps until power is within 0.1
        /// dB of the target, the rise per step is 0.1 dB or less, or 100 steps are taken. The
        /// parameters are value copies that are overwritten, so the caller gets only the bool,
        /// which is false only after 100 steps.
        /// </summary>
        private bool MaxPowerNoGainRev(double refDac1ea, double targetRefDacPower, double dutPower)
            {
            int i = 0;
            bool returnVal = true;

            double refDacStart = 47000;
            double refDacStep = 200;
            double dutPowerTemp;

            refDac1ea = refDacStart;
            dutPower = 0;

            do
                {
                mRefDac.ApplySetting(refDac1ea += refDacStep);
                MiscUtils.sleep(10);
                dutPowerTemp = dutPower;
                dutPower = MiscUtils.pround(mSAMeas.MakeMeas(), -3) - mXCal;
                i++;
                }
            while (dutPower < targetRefDacPower - .1 && dutPower - dutPowerTemp > .1 && i < 100);

            if (i == 100)
                {
                returnVal = false;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BareMinimum, "Unable to find Ref Dac value after 100 tries in CalALC.MaxPowerNoGainRev()");
                }
            return returnVal;
            }

        /// <summary>
        /// Opens the loop, walks the reference DAC down until power falls off, then walks back up
        /// to the highest open-loop power. It stores that power in mMaxUnleveledPower, calling
        /// FindPeak when the last step lost power, and leaves mUnleveledDacOpenLoop at the found
        /// point; it returns false when the maximum is below 0 dBm.
        /// </summary>
        private bool findMaxPower(bool settling)
        {
            double deltaTol = .001;
            double refDacStep = 400;
            double peakDrop = 0.05;
            double settleTol = 0.05;
            double trapDeltaTol = .05;

            double currentPower, lastPower, highestDetV, currentDetV, currentModI;
            string traceData = "";
            bool ddsMaxPowerTestMode = false;

            // Open loop the modulator and apply 4095 to the limiter dac, this should create condtions for the ALC
            // to keep power on it's way up.
            if (mDut.IsuWave)
                {
                // Microwave at or above the band cross keeps the loop closed and uses 100-count
                // steps instead of 400.
                if (mFreq_MHz < MWLOWHIGHBANDCROSSMHZ)
                    mDut.WriteLatch("MW: ALC_OPEN_LOOP_H", 1);
                else
                    {
                    mDut.WriteLatch("MW: ALC_OPEN_LOOP_H", 0);
                    ddsMaxPowerTestMode = true;
                    refDacStep = 100;
                    }
                }
            else
                mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);

            // Limit DAC fully open so only the reference DAC sets power during the search.
            mPowerLimitDac.ApplySetting(4095);
            mRefDac.ApplySetting(mUnleveledDacOpenLoop);
            MiscUtils.sleep(50);

            // take a starting point
            currentPower = settling ? mSAMeas.MakeSettledMeas(settleTol, trapDeltaTol, false) : mSAMeas.MakeMeas();

            // move down by refDacStep * 3 until we reach power that is around where the leveling loop turns off
            do
                {
                // Descends 3 steps at a time (1200 counts with the default step) until power drops
                // more than 0.05 dB below the previous reading or the DAC reaches the 20000 floor.
                mRefDac.ApplySetting(mUnleveledDacOpenLoop -= refDacStep * 3);
                MiscUtils.sleep(50);
                lastPower = currentPower;
                currentPower = (settling ? mSAMeas.MakeSettledMeas(settleTol, trapDeltaTol, false) : mSAMeas.MakeMeas()) - mXCal;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("RefDac: {0}   Power1: {1}    Power2: {2}", mUnleveledDacOpenLoop, lastPower, currentPower));
                traceData += string.Format("RefDac: {0}   Power1: {1}    Power2: {2}\n", mUnleveledDacOpenLoop, lastPower, currentPower);

                }
            while (currentPower > lastPower - peakDrop && mUnleveledDacOpenLoop > mMinUnlevelDacValue);

            // if dac is at its limit...maybe it's in a clump mode?
            if (mUnleveledDacOpenLoop <= mMinUnlevelDacValue)
                {
                // At the floor, waits 1 s and re-measures; if power has not dropped by more than
                // 0.05 dB, the run fails with the trace logged.
                MiscUtils.sleep(1000);
                lastPower = (settling ? mSAMeas.MakeSettledMeas(settleTol, trapDeltaTol, false) : mSAMeas.MakeMeas()) - mXCal;
                if (lastPower >= currentPower - peakDrop)
                    {
                    Status = PrimaryOutcome.Failed;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BareMinimum, traceData);
                    throw new Exception(string.Format("Unit is still unleveled below {0} on the ref Dac  ...FAIL", mMinUnlevelDacValue));
                    }
                }


            // Start the next sweep at the critical point we found above, and go up from there
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, "REF DAC \tPOWER \tPower Increase \tALC DET \tMODI");
            currentDetV = 0;
            highestDetV = 0;
            double currentDetV2;
            // Climbs one step at a time while each step gains more than 0.05 dB and power stays
            // below the damage level.
            do
                {
                lastPower = currentPower;
                currentDetV2 = currentDetV;
                mRefDac.ApplySetting(mUnleveledDacOpenLoop += refDacStep);
                MiscUtils.sleep(50);
                currentPower = (settling ? mSAMeas.MakeSettledMeas(settleTol, trapDeltaTol, false) : mSAMeas.MakeMeas()) - mXCal;
                currentDetV = MiscUtils.pround((mALCDet.MakeMeas()), -4);
                currentModI = MiscUtils.pround(mModI.MakeMeas(), -4) / 50;
                highestDetV = Math.Max(Math.Abs(currentDetV), highestDetV);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format("{0}\t{1}\t{2}\t{3}\t{4}", mUnleveledDacOpenLoop, currentPower, currentPower - lastPower, currentDetV, currentModI));
                // if we are drooping the last point..end the loop
                }
            while (currentPower > lastPower + peakDrop && currentPower < getDamageLevel());
            // Backs off one step so mUnleveledDacOpenLoop matches the DAC where lastPower was
            // read.
            mUnleveledDacOpenLoop -= refDacStep;

            mMaxUnleveledPower = lastPower;
            // Power lower than the previous step after the climb is treated as gain reversal, and
            // the peak is then searched in finer steps.
            mGainReversal = (currentPower < lastPower);
            if (mGainReversal)
                {
                // calculate new max unleveled power
                mMaxUnleveledPower = FindPeak(refDacStep);
                }

            // Logs a warning when the final detector voltage exceeds the highest absolute reading
            // by more than 0.001.
            if ((currentDetV - highestDetV) > deltaTol)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, "******************* POTENTIAL SNAPPING DETECTED *******************************");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Highest OL Power: {0}\tHighest DetV: {1}", mMaxUnleveledPower, currentDetV2));
            if (mMaxUnleveledPower < 0)
                {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("Highest Open Loop Power: {0} is too Low!  This cal will FAIL", mMaxUnleveledPower));
                return false;
                }
            return true;
            }

        /// <summary>
        /// Drops the reference DAC 40 steps below the found point, then returns to one step below
        /// it and climbs in fifth-steps (80 counts for a 400 step) for up to 10 steps while power
        /// keeps rising. It returns the last reading before power stopped rising and leaves
        /// mUnleveledDacOpenLoop two fine steps below the final point.
        /// </summary>
        private double FindPeak(double dacStep)
            {
            double currentpower, lastpower, currentDetV, currentModI;

            double dacPointStep = dacStep / 5;
            int loopCounter = 0;

            mRefDac.ApplySetting(mUnleveledDacOpenLoop - dacStep * 40);
            MiscUtils.sleep(100);
            mRefDac.ApplySetting(mUnleveledDacOpenLoop -= dacStep);
            MiscUtils.sleep(100);
            currentpower = mSAMeas.MakeMeas() - mXCal;

            // step up in small increments until the power stops rising
            do
                {
                lastpower = currentpower;
                mRefDac.ApplySetting(mUnleveledDacOpenLoop += dacPointStep);
                MiscUtils.sleep(10);
                currentpower = mSAMeas.MakeMeas() - mXCal;
                currentDetV = MiscUtils.pround(mALCDet.MakeMeas(), -4);
                currentModI = MiscUtils.pround(mModI.MakeMeas(), -4) / 50;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, string.Format("{0}\t{1}\t{2}\t{3}\t{4}", mUnleveledDacOpenLoop, currentpower, currentpower - lastpower, currentDetV, currentModI));
                loopCounter++;
                // if we are drooping the last point..end the loop
                }
            while (currentpower > lastpower && loopCounter < 10);

            // Repeats the 40-step drop before the final setting.
            mRefDac.ApplySetting(mUnleveledDacOpenLoop - dacStep * 40);
            MiscUtils.sleep(100);
            mRefDac.ApplySetting(mUnleveledDacOpenLoop -= dacPointStep * 2);
            return lastpower;
            }

        /// <summary>
        /// Fixed at 28 dBm; findUnleveledDac adds its own 0.75 dB margin.
        /// </summary>
        private double getDamageLevel()
        {
          double damageLevel;

          damageLevel = 28;

          return damageLevel;

          }

        /// <summary>
        /// Builds mAlcLevels at 800 counts per dB, aligned so one point lands at the midpoint
        /// power's integer dB. Spacing is 3200 counts below the midpoint region, 800 counts near
        /// it, and 1600 counts up to 64500. Being virtual, a subclass can replace this point set.
        /// </summary>
        protected virtual void FillLevelArray()
            {
            int max;
            double sa_power, dBfloor = 0, dbfloat = 0;
            int rdac, base_rdac = 11000;

            double sarefdac_height;

            // Determine the size of the FOR loop and also the x period
            max = 64500;

            // Determine the x sa power level (must ignore xcal first)     
            sa_power = mMidVPowerArray[mFreqIndex];
            // For example, a midpoint power of 4.3 dBm gives a floor of 4 and a fraction of about
            // 0.3.
            dBfloor = Math.Floor(sa_power);

            // Above 2000 MHz the lowest start point is 15000 instead of 11000.
            if (mFreq_MHz > 2000) base_rdac = 15000;

            // Determine the y analog level
            dbfloat = sa_power - dBfloor;
            // With a midpoint DAC of 30000 and a fraction of 0.3, the height is about 29760, the
            // DAC at exactly 4 dBm.
            sarefdac_height = mMidVRefDac[mFreqIndex] - (dbfloat * 800);

            // Fill LevelArray with values
            int sarefdac_start = (int)sarefdac_height;
            // Steps down by whole dB until at or below the base; 29760 reaches 10560 after 24
            // steps.
            while (sarefdac_start > base_rdac)
                {
                sarefdac_start -= 800;
                }

            mAlcLevels.Clear();
            // Coarse 4 dB steps up to the height minus the band-cross constant; the later loops
            // continue from the same rdac value.
            for (rdac = sarefdac_start; rdac < Convert.ToInt32(sarefdac_height - MWLOWHIGHBANDCROSSMHZ); rdac += 800 * 4)
                {
                mAlcLevels.Add(rdac);
                }
            // 1 dB steps from there to the height plus 800 plus the same constant.
            for (; rdac < Convert.ToInt32(sarefdac_height + 800 + MWLOWHIGHBANDCROSSMHZ); rdac += 800)
                {
                mAlcLevels.Add(rdac);
                }
            // 2 dB steps until the 64500 limit.
            for (; rdac < max; rdac += 800 * 2)
                {
                mAlcLevels.Add(rdac);
                }
            }
            



        /// <summary>
        /// Creates one curve per power level, labelled with its level in dB and colored by its
        /// position within its graph, then creates rows / mCurvesPerGraph + 1 graphs. Curve i is
        /// plotted on graph i / mCurvesPerGraph, matching the indexing UserRun uses to add points.
        /// </summary>
        private void CreateGraphs(IXYGraphProperties[] graphs, IXYCurveProperties[] curves)
            {
            System.Drawing.Color[] colorList = { System.Drawing.Color.Green, System.Drawing.Color.Blue, System.Drawing.Color.Red, System.Drawing.Color.Purple, System.Drawing.Color.Orange, System.Drawing.Color.Gray, System.Drawing.Color.GreenYellow, System.Drawing.Color.LightBlue, System.Drawing.Color.Pink, System.Drawing.Color.Magenta, System.Drawing.Color.Indigo, System.Drawing.Color.Honeydew, System.Drawing.Color.Lavender, System.Drawing.Color.LawnGreen, System.Drawing.Color.LemonChiffon, System.Drawing.Color.LightGray };
            for (int i = 0; i < curves.Length; i++)
                {
                curves[i] = GraphingService.GetCurveProperties();
                curves[i].Color = colorList[i % mCurvesPerGraph];
                curves[i].SymbolType = SymbolType.Circle;
                // Label is the curve index plus mAlcBase truncated to an integer, so curve 0 with
                // mAlcBase = -20 is labelled "-20 dB".
                curves[i].Label = (i + (int)mAlcBase).ToString() + " dB";
                }

            for (int i = 0; i <= curves.Length / mCurvesPerGraph; i++)
                {
                graphs[i] = GraphingService.GetGraphProperties();
                graphs[i].Name = OperationName + " " + (i + 1).ToString();
                graphs[i].Title = "ALC Selection " + (i + 1).ToString();
                graphs[i].YAxisLabel = "Ref Dac Setting";
                graphs[i].XAxisLabel = "Frequency (MHz)";
                graphs[i].XAxisMin = 0;
                // The frequency axis spans from 0 to the DUT maximum frequency.
                graphs[i].XAxisMax = mDut.MaxFrequency_MHz;
                graphs[i].YAxisMaxAutoScale = true;
                graphs[i].YAxisMinAutoScale = true;
                // Automatic color and symbol modes are turned off so the colors and symbols set on
                // each curve are kept.
                graphs[i].CurveColorAutoMode = false;
                graphs[i].SymbolTypeAutoMode = false;
                }

            for (int i = 0; i < curves.Length; i++)
                GraphingService.PlotCurveOnGraph(graphs[i / mCurvesPerGraph], curves[i]);

            }
        }

}
