/*
 * Calibrates the ALC modulator driver DACs (offset, gain and linearity) of the unit under test at
 * each calibration frequency. At each point the code sets the DACs, steps the ALC reference DAC to
 * three levels and reads the loop integrator at each level, then repeats until the readings meet
 * fixed limits. UserSetup loads the cal arrays, builds the DAC and measurement handles, finds the
 * frequency range and overrides one band-cross cal value. UserRun then runs an analog pass, a
 * digital pass when the unit is digital, and a microwave pass when it is uWave, calling CalModLin,
 * CalModGain and CalModOffset in that order at every point. UserRun sets the fields mFreqIndex and
 * mfreq_Mhz before each group of calls, and the per-parameter methods read them. UserCleanup
 * restores the band-cross value and resets the unit.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Drawing;

    using Agilent.TMFramework;
    using Agilent.TMFramework.TestAutomationInterface;
    using Agilent.TMFramework.DependencyResolution;

    using Agilent.Gondor.Base;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
    using Agilent.Etms.Drivers.Interfaces;

    using Agilent.CalTest.Common.DutInterfaces;
    using Agilent.CalTest.Modules.MxgCalibration.Utilities;

    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Standalone;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.Etms.MeasurementDrivers.SS.Standalone;
    using Agilent.Apa.MfgTools.MfgUtils;
    using CommonTypes = Agilent.CalTest.Common.CommonTypes;
    


    /// <summary>
    /// Registers the algorithm with the test framework as a verification operation. The class holds
    /// per-frequency cal arrays that several methods share and edit in place, so results from one
    /// method become starting points for the next.
    /// </summary>
    [CalTestAlgorithm(124, "Open Loop Power Calibration", OperationTypeEnum.Verification)]
    [DesignerCategory("Code")]

    public class CalOpenLoop : MxgAdjustmentBase
    {

        private string mTestName = "Open Loop Power Calibration";
       
        /// <summary>
        /// Current calibration frequency in MHz, set by each UserRun loop. MeasureAbusValues and
        /// the Cal methods read it to choose the reference step, the settle delay and the failure
        /// rules.
        /// </summary>
        protected double mfreq_Mhz;
        /// <summary>
        /// First index of mCalArrayRfChainIndex to calibrate, as chosen by FindCalFreqs.
        /// </summary>
        protected int mCalStartIndex;
        /// <summary>
        /// Last index to calibrate, inclusive; UserRun loops use &lt;= against it.
        /// </summary>
        protected int mCalStopIndex;
        /// <summary>
        /// Progress-bar total computed by FindCalFreqs and passed to SetProgressBarTotalSteps in
        /// UserRun.
        /// </summary>
        private int mNumTotalTestSteps;
        protected List<double> mMinSpeedupFreq;
        /// <summary>
        /// Speedup threshold in MHz, taken from element 0 of mMinSpeedupFreq divided by 1000.
        /// Frequencies above it turn on ALC speedup and skip the settle delays in
        /// MeasureAbusValues.
        /// </summary>
        protected double mSpeedupFreqMHz;
        /// <summary>
        /// Band-cross cal value saved in UserSetup before it is overwritten, and written back in
        /// UserCleanup.
        /// </summary>
        private double mOpampBand;

        private bool m_isMw = false;

        /// <summary>
        /// Shared loop index. The Cal methods use it, and in several branches mFreqIndex - 1, to
        /// index the per-frequency arrays, so the caller must set it before each call. After a loop
        /// ends it points past the last calibrated entry, where the fill-forward loop starts.
        /// </summary>
        protected int mFreqIndex = 0;
        /// <summary>
        /// RF chain frequencies in MHz, stored scaled by 0.001 in retrieveCalArrays. The RF cal
        /// arrays below share this indexing.
        /// </summary>
        protected List<double> mCalArrayRfChainIndex = new List<double>();
        /// <summary>
        /// Per-frequency delta used only to shift the AM reference midpoint (midV + 800 × delta −
        /// 5600).
        /// </summary>
        protected List<double> mAMMidVDelta = new List<double>();
        protected List<double> mCalArrayMidVArray = new List<double>();
        /// <summary>
        /// Per-frequency DAC settings, one list per mode (analog, digital, AM, microwave) for each
        /// of gain, offset and lin. The lists start empty; retrieveCalArrays replaces those that
        /// its mode checks load, and the Cal methods overwrite the entry at mFreqIndex.
        /// </summary>
        protected List<double> mCalArrayAlcModGain = new List<double>();
        protected List<double> mCalArrayAlcModGainDigital = new List<double>();
        protected List<double> mCalArrayAlcModOffsetAnalog = new List<double>();
        protected List<double> mCalArrayAlcModOffsetDigital = new List<double>();
        protected List<double> mCalArrayAlcModGainAm = new List<double>();
        protected List<double> mCalArrayAlcModOffsetAm = new List<double>();
        protected List<double> mCalArrayAlcModLinAm = new List<double>();
        protected List<double> mCalArrayAlcRefDacMidvAnalog = new List<double>();
        protected List<double> mCalArrayAlcRefDacMidvDigital = new List<double>();
        protected List<double> mCalArrayAlcRefDacMidvPower = new List<double>();
        protected List<double> mCalArrayALCModLin = new List<double>();
        protected List<double> mCalArrayALCModLinDigital = new List<double>();
        protected List<double> mCalArrayALCModLinMW = new List<double>();
        protected List<double> mCalArrayAlcModGainMW = new List<double>();
        protected List<double> mCalArrayAlcModOffsetMW = new List<double>();
        protected List<double> mCalArrayMWModDriverIndex = new List<double>();
        protected List<double> mCalArrayMWRFChianIndex = new List<double>();
        /// <summary>
        /// Reads the ALC loop integrator node; on uWave units its measurement name is switched to
        /// the microwave node.
        /// </summary>
        protected CommonTypes.AbusMeas mIntAbus;
        /// <summary>
        /// ALC reference DAC that MeasureAbusValues steps to three levels around a midpoint.
        /// </summary>
        protected CommonTypes.DacSetting mRefDac;
        /// <summary>
        /// Gain, lin and offset DAC handles. The uWave pass renames them to the microwave DAC
        /// settings, so later calls drive those DACs instead.
        /// </summary>
        protected CommonTypes.DacSetting mModGainDac;
        protected CommonTypes.DacSetting mModLinDac;
        protected CommonTypes.DacSetting mModOffsetDac;
        
        /// <summary>
        /// One graph per pass, created in UserRun just before that pass starts.
        /// </summary>
        private IXYGraphProperties mAGraph;
        private IXYGraphProperties mMWGraph;
        private IXYGraphProperties mDGraph;
        private IXYGraphProperties mAMGraph;
       
        /// <summary>
        /// Curves are built in UserSetup and attached to their graph in UserRun; each point added
        /// is the frequency against the final DAC value.
        /// </summary>
        private IXYCurveProperties mAOffsetcurve;
        private IXYCurveProperties mAGaincurve;
        private IXYCurveProperties mALincurve;

        private IXYCurveProperties mMWOffsetcurve;
        private IXYCurveProperties mMWGaincurve;
        private IXYCurveProperties mMWLincurve;
        
        private IXYCurveProperties mAMOffsetcurve;
        private IXYCurveProperties mAMGaincurve;
        private IXYCurveProperties mAMLincurve;

        private IXYCurveProperties mDOffsetcurve;
        private IXYCurveProperties mDGaincurve;
        private IXYCurveProperties mDLincurve;

        public CalOpenLoop(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public CalOpenLoop()
        {
        }

        /// <summary>
        /// Order matters here. The mod DAC handles must exist before any Cal method runs,
        /// retrieveCalArrays must load the RF chain list before FindCalFreqs scans it, and Status
        /// starts at Pass so that later steps only ever lower it to Fail.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            this.CalibrationBegin();

            // Each mod DAC gets 4095 as its upper value, the same bound used when the loops clip
            // offset and gain. The RF setting names used here are replaced in the uWave pass.
            this.mModGainDac = new CommonTypes.DacSetting(mDut, "RF: ALC_MOD_GAIN_DAC", 0, 0, 4095, 1);
            this.mModLinDac = new CommonTypes.DacSetting(mDut, "RF: ALC_MOD_LIN_DAC", 0, 0, 4095, 1);
            this.mModOffsetDac = new CommonTypes.DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", 0, 0, 4095, 1);


            // Loads the per-frequency arrays and creates mRefDac and mIntAbus, which
            // MeasureAbusValues depends on.
            this.retrieveCalArrays();

            // Needs the RF chain list from retrieveCalArrays; it also sets mCalStartIndex and
            // mCalStopIndex.
            this.mNumTotalTestSteps = this.FindCalFreqs();

            this.Status = PrimaryOutcome.Pass;

            this.mAOffsetcurve = this.CreateCurve("Analog Mod Offset");
            this.mAGaincurve = this.CreateCurve("Analog Mod Gain");
            this.mALincurve = this.CreateCurve("Analog Mod Lin");

            this.mMWOffsetcurve = this.CreateCurve("MW Mod Offset");
            this.mMWGaincurve = this.CreateCurve("MW Mod Gain");
            this.mMWLincurve = this.CreateCurve("MW Mod Lin");

            this.mDOffsetcurve = this.CreateCurve("Digital Mod Offset");
            this.mDGaincurve = this.CreateCurve("Digital Mod Gain");
            this.mDLincurve = this.CreateCurve("Digital Mod Lin");

            this.mAMOffsetcurve = this.CreateCurve("AM Mod Offset");
            this.mAMGaincurve = this.CreateCurve("AM Mod Gain");
            this.mAMLincurve = this.CreateCurve("AM Mod Lin");

            // The speedup frequency is read as a cal array and only element 0 is used; an empty
            // array would throw on the next line.
            mMinSpeedupFreq = mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
            // The division by 1000 matches the 0.001 scaling of the frequency lists; for example,
            // a stored 2000000 gives 2000 MHz.
            mSpeedupFreqMHz = mMinSpeedupFreq[0] / 1000;

            // opamp band
            this.mOpampBand = this.mDut.ReadCal("RF: RF BANDCROSS", 2);
            // Writes 99 into element 2 of the band-cross cal and refreshes, so the unit runs with
            // that value during calibration. UserCleanup writes the saved mOpampBand back.
            this.mDut.WriteCal("RF: RF BANDCROSS", 2, 99);
            this.mDut.RefreshCals();

        }

        /// <summary>
        /// Undoes UserSetup in reverse. It waits for the unit, restores the band-cross value,
        /// flushes and refreshes cals, resets the unit, then ends the calibration before base
        /// cleanup runs.
        /// </summary>
        protected override void UserCleanup()
        {
            this.mDut.OperationComplete();
            this.mDut.WriteCal("RF: RF BANDCROSS", 2, this.mOpampBand);
            this.mDut.FlushCal();
            this.mDut.RefreshCals();
            this.mDut.Reset();
            this.CalibrationEnd();
            base.UserCleanup();
        }

        /// <summary>
        /// Picks the calibrated slice of the RF chain list and returns the progress total. Virtual,
        /// so a subclass can choose a different range.
        /// </summary>
        protected virtual int FindCalFreqs()
        {
            int numFreqs;
            // The scan keeps the last index that meets each test, so both tests assume an
            // ascending list. If no entry meets a test, that index keeps its prior value (0 for a
            // fresh object).
            for (int i = 0; i < this.mCalArrayRfChainIndex.Count; i++)
            {
                // Start index is the last frequency at or below 5 MHz on uWave units, or 3 MHz
                // otherwise. For example, with [1, 2, 3, 10, …] on a non-uWave unit the start is
                // index 2.
                if (this.mCalArrayRfChainIndex[i] <= (this.mDut.IsuWave ? 5 : 3))
                    this.mCalStartIndex = i;
                // Tracks the last frequency strictly below the unit's maximum.
                if (this.mCalArrayRfChainIndex[i] < this.mDut.MaxFrequency_MHz)
                    this.mCalStopIndex = i;
            }

            // Moves one entry past the last sub-maximum frequency. For example, with a 3000 MHz
            // maximum and entries …, 2500, 3000, 3200, the stop index lands on 3000, so the first
            // point at or above the maximum is calibrated too.
            this.mCalStopIndex = this.mCalStopIndex + 1;

            // Counts points inclusively; start 2 and stop 41 give 40 frequencies.
            numFreqs = (this.mCalStopIndex - this.mCalStartIndex) + 1;

            // One iteration is the analog pass. A digital unit adds one and the "UNT" option adds
            // another; for example, 40 points on a digital unit without UNT give 80 steps.
            short numIterations = 1;

            if (this.mDut.IsDigital) numIterations++;
            if (this.mDut.OptionPresent("UNT")) numIterations++;

            return (numIterations * numFreqs);
        }

        /// <summary>
        /// Runs the calibration passes in a fixed order: analog, then digital, then microwave. The
        /// Cal methods fail the run by setting Status, while MeasureAbusValues ends it by throwing
        /// on an unleveled reading.
        /// </summary>
        public override PrimaryOutcome UserRun(Object[] vars)
        {
            MxgCalUtils.writeLogfileHeader(this);

            MxgCalUtils.checkInstErrors(base.Dut);

            // Passed to iqDcBiasSetup before the digital pass.
            double optionDithering = 99.99;
            double prevFreq = 0;
            
            // Starts from a reset unit with RF on at −30 dBm and attenuator hold on; nothing later
            // in UserRun changes these settings.
            this.mDut.Reset();
            this.mDut.RFState = true;
            this.mDut.Amplitude_dBm = -30;
            mDut.AttenHoldState = true;

            // Uses the total from FindCalFreqs.
            base.SetProgressBarTotalSteps(this.mNumTotalTestSteps);

            this.CreateGraph("Analog Mod Driver Cal", out this.mAGraph);

            this.GraphingService.PlotCurveOnGraph(this.mAGraph, this.mAOffsetcurve);
            this.GraphingService.PlotCurveOnGraph(this.mAGraph, this.mAGaincurve);
            this.GraphingService.PlotCurveOnGraph(this.mAGraph, this.mALincurve);
            // The loop variable is the mFreqIndex field so that CalModLin, CalModGain and
            // CalModOffset see the current point.
            mFreqIndex = this.mCalStartIndex;
            for (; mFreqIndex <= this.mCalStopIndex; mFreqIndex++)
            {
                // On abort mFreqIndex stays at the unprocessed point. The fill-forward loop below
                // then copies values from there to the end, and the write-back is skipped only if
                // Status has become Aborted.
                if (AbortRequested)
                {
                    break;
                }

                // Frequencies come from the scaled RF chain list, so they are in MHz.
                mfreq_Mhz = this.mCalArrayRfChainIndex[this.mFreqIndex];
                this.mDut.Frequency_MHz = mfreq_Mhz;

                // The same threshold decides, in MeasureAbusValues, whether each reference step
                // waits before reading.
                if (mfreq_Mhz > mSpeedupFreqMHz) mDut.SetALCSpeedUp(true);
                else mDut.SetALCSpeedUp(false);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("Freq = {0} MHz", mfreq_Mhz));

                // Lin, gain and offset run in this order, and each starts from the current array
                // values, so values found by earlier calls seed later ones. Passing false for
                // secondTime lets gain and offset seed from the previous point when the frequency
                // step exceeds 0.1 above index 10.
                this.CalModLin(false, false, false);
                this.CalModGain(false, false, false, false);
                this.CalModOffset(false, false, false, false);

                // plot
                GraphingService.AddPointToCurve(this.mAGraph, this.mAOffsetcurve,
                                           this.mfreq_Mhz, this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex]);
                GraphingService.AddPointToCurve(this.mAGraph, this.mAGaincurve,
                                           this.mfreq_Mhz, this.mCalArrayAlcModGain[this.mFreqIndex]);
                GraphingService.AddPointToCurve(this.mAGraph, this.mALincurve,
                                           this.mfreq_Mhz, this.mCalArrayALCModLin[this.mFreqIndex]);

                // Reports the final DAC values for this frequency under the cal array names.
                this.UpdateFrequencyIndexedResult("RF: ALC MOD OFFSET ANALOG", this.mfreq_Mhz, this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex], "");
                this.UpdateFrequencyIndexedResult("RF: ALC MOD GAIN", this.mfreq_Mhz, this.mCalArrayAlcModGain[this.mFreqIndex], "");
                this.UpdateFrequencyIndexedResult("RF: ALC MOD LIN", this.mfreq_Mhz, this.mCalArrayALCModLin[this.mFreqIndex], "");
                // One progress step per analog point, matching the one iteration counted for the
                // analog pass.
                this.IncrementProgress();
            }

            // duplicate
            for (; mFreqIndex < this.mCalArrayRfChainIndex.Count; mFreqIndex++)
            {
                // Fills every uncalibrated tail entry from the entry before it, so all entries
                // past the last calibrated point get that point's value. For example, with 50
                // entries and stop index 40, indexes 41–49 all end up equal to index 40.
                this.mCalArrayAlcModGain[this.mFreqIndex] = this.mCalArrayAlcModGain[this.mFreqIndex - 1];
                this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex] = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex - 1];
                this.mCalArrayALCModLin[this.mFreqIndex] = this.mCalArrayALCModLin[this.mFreqIndex - 1];
            }

            // write cal arrays to the dut
            if ((Status != PrimaryOutcome.Fail) && (Status != PrimaryOutcome.Aborted))
            {
                // Reached only if no Cal method set Fail and the run was not aborted, so a failed
                // point leaves the unit's stored arrays as they were.
                this.WriteModifiedArrayToDut("RF: ALC MOD OFFSET ANALOG");
                this.WriteModifiedArrayToDut("RF: ALC MOD GAIN");
                this.WriteModifiedArrayToDut("RF: ALC MOD LIN");

                // The AM arrays receive the same analog offset, gain and lin values just
                // calibrated; no AM-specific pass runs in UserRun.
                this.mDut.WriteCalArray("RF: ALC MOD OFFSET AM",
                    this.mCalArrayAlcModOffsetAnalog);
                this.mDut.WriteCalArray("RF: ALC MOD GAIN AM", this.mCalArrayAlcModGain);
                this.mDut.WriteCalArray("RF: ALC MOD LIN AM",
                    this.mCalArrayALCModLin);
                // Commits the written arrays on the unit.
                this.mDut.FlushCal();
            }

            // check for digital option
            if (mDut.IsDigital)
            {
                // graph
                this.CreateGraph("Digital Mod Driver Cal", out this.mDGraph);
                // The digital pass gets its own graph with the three digital curves.
                this.GraphingService.PlotCurveOnGraph(this.mDGraph,
                                                      this.mDOffsetcurve);
                this.GraphingService.PlotCurveOnGraph(this.mDGraph, this.mDGaincurve);
                this.GraphingService.PlotCurveOnGraph(this.mDGraph, this.mDLincurve);

                // IQ DC bias is set up, with the dithering value, before any digital point is
                // calibrated.
                MxgUtilities.iqDcBiasSetup(mDut,
                                           true,
                                           optionDithering);
               
                prevFreq = 0;
                // The digital pass covers the same index range as the analog pass.
                mFreqIndex = this.mCalStartIndex;
                for (; mFreqIndex <= this.mCalStopIndex; mFreqIndex++)
                {
                    if (AbortRequested)
                    {
                        break;
                    }

                    // Same frequency setting and speedup rule as the analog pass.
                    this.mfreq_Mhz = this.mCalArrayRfChainIndex[this.mFreqIndex];
                    this.mDut.Frequency_MHz = this.mfreq_Mhz;

                    if (mfreq_Mhz > mSpeedupFreqMHz) mDut.SetALCSpeedUp(true);
                    else mDut.SetALCSpeedUp(false);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("-----Freq = {0} MHz-----\n", mfreq_Mhz));

                    // write some initial values
                    // these values should be very close to final settings which allows quick convergence
                    this.mModGainDac.ApplySetting(this.mCalArrayAlcModGainDigital[this.mFreqIndex]);
                    // Seeds the DACs from the digital arrays at this index. CalModLin then
                    // re-applies the same three values before its first measurement.
                    this.mModOffsetDac.ApplySetting(this.mCalArrayAlcModOffsetDigital[this.mFreqIndex]);
                    this.mModLinDac.ApplySetting(this.mCalArrayALCModLinDigital[this.mFreqIndex]);

                    // complete cal
                    this.CalModLin(true, false, false);
                    // With secondTime true, CalModGain and CalModOffset skip the branch that seeds
                    // from index − 1, so they refine the values CalModLin just left at this index.
                    this.CalModGain(true, false, false, true);
                    this.CalModOffset(true, false, false, true);

                    // plot
                    GraphingService.AddPointToCurve(this.mDGraph, this.mDOffsetcurve,
                                               this.mfreq_Mhz, this.mCalArrayAlcModOffsetDigital[this.mFreqIndex]);
                    GraphingService.AddPointToCurve(this.mDGraph, this.mDGaincurve,
                                               this.mfreq_Mhz, this.mCalArrayAlcModGainDigital[this.mFreqIndex]);
                    GraphingService.AddPointToCurve(this.mDGraph, this.mDLincurve,
                                               this.mfreq_Mhz, this.mCalArrayALCModLinDigital[this.mFreqIndex]);

                    // Reports the digital results under the digital cal array names.
                    this.UpdateFrequencyIndexedResult("RF: ALC MOD OFFSET DIGITAL", this.mfreq_Mhz, this.mCalArrayAlcModOffsetDigital[this.mFreqIndex], "");
                    this.UpdateFrequencyIndexedResult("RF: ALC MOD GAIN DIGITAL", this.mfreq_Mhz, this.mCalArrayAlcModGainDigital[this.mFreqIndex], "");
                    this.UpdateFrequencyIndexedResult("RF: ALC MOD LIN DIGITAL", this.mfreq_Mhz, this.mCalArrayALCModLinDigital[this.mFreqIndex], "");
                    this.IncrementProgress();
                }

                // duplicate
                for (; mFreqIndex < this.mCalArrayRfChainIndex.Count; mFreqIndex++)
                {
                    // Fills the digital tail entries forward, in the same way as the analog tail.
                    this.mCalArrayAlcModGainDigital[this.mFreqIndex] = this.mCalArrayAlcModGainDigital[this.mFreqIndex - 1];
                    this.mCalArrayAlcModOffsetDigital[this.mFreqIndex] = this.mCalArrayAlcModOffsetDigital[this.mFreqIndex - 1];
                    this.mCalArrayALCModLinDigital[this.mFreqIndex] = this.mCalArrayALCModLinDigital[this.mFreqIndex - 1];

                }
            }

            // check for uWave module
            if (mDut.IsuWave)
            {
                // Graph uwave Mod CAl first.
                this.CreateGraph("uWave Analog Mod Driver Cal", out this.mMWGraph);
                // The microwave pass gets its own graph.
                this.GraphingService.PlotCurveOnGraph(this.mMWGraph,
                                                      this.mMWOffsetcurve);
                this.GraphingService.PlotCurveOnGraph(this.mMWGraph,
                                                      this.mMWGaincurve);
                this.GraphingService.PlotCurveOnGraph(this.mMWGraph, this.mMWLincurve);


                // From here the same DacSetting objects drive the microwave DACs. This is the last
                // pass in UserRun, and the names are not set back afterwards.
                this.mModGainDac.SettingName = "MW: ALC_MODGAIN";
                this.mModLinDac.SettingName = "MW: ALC_MOD_LIN_DAC";
                this.mModOffsetDac.SettingName = "MW: ALC_MOD_OFFSET_DAC";
                prevFreq = 0;
                // Starts at index 2 of the microwave mod index list. The microwave branches of the
                // Cal methods read entry mFreqIndex − 1 without a guard, so the start must stay at
                // 1 or above.
                mFreqIndex = 2;
                for (; mFreqIndex < this.mCalArrayMWModDriverIndex.Count; mFreqIndex++)
                {
                    mfreq_Mhz = this.mCalArrayMWModDriverIndex[mFreqIndex];
                    // The pass ends at the first frequency equal to the previous one or above the
                    // unit maximum. prevFreq starts at 0, so on the first point only a 0 entry
                    // matches.
                    if ((mfreq_Mhz == prevFreq) || (mfreq_Mhz > mDut.MaxFrequency_MHz))
                    {
                        break;
                    }

                    // An abort also ends the pass; the tail entries are then filled forward from
                    // the point reached.
                    if (AbortRequested || (mfreq_Mhz == prevFreq))
                    {
                        break;
                    }

                    ((ISourceAdjustment)mDut).Frequency_MHz = mfreq_Mhz;

                    if (mfreq_Mhz > mSpeedupFreqMHz) mDut.SetALCSpeedUp(true);
                    else mDut.SetALCSpeedUp(false);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("Freq = {0} MHz", mfreq_Mhz));

                    // complete cal
                    this.CalModLin(false, false, true);
                    // Gain and offset run with secondTime true, while CalModLin seeds from index −
                    // 1 in microwave mode.
                    this.CalModGain(false, false, true, true);
                    this.CalModOffset(false, false, true, true);

                    // plot
                    GraphingService.AddPointToCurve(this.mMWGraph, this.mMWOffsetcurve,
                                               mfreq_Mhz, this.mCalArrayAlcModOffsetMW[mFreqIndex]);
                    GraphingService.AddPointToCurve(this.mMWGraph, this.mMWGaincurve,
                                               mfreq_Mhz, this.mCalArrayAlcModGainMW[mFreqIndex]);
                    GraphingService.AddPointToCurve(this.mMWGraph, this.mMWLincurve,
                                               mfreq_Mhz, this.mCalArrayALCModLinMW[mFreqIndex]);

                    // Update
                    this.UpdateFrequencyIndexedResult("MW: ALC MOD OFFSET ANALOG", mfreq_Mhz, this.mCalArrayAlcModOffsetMW[mFreqIndex], "");
                    // Reports microwave results under the MW cal array names.
                    this.UpdateFrequencyIndexedResult("MW: ALC MOD GAIN", mfreq_Mhz, this.mCalArrayAlcModGainMW[mFreqIndex], "");
                    this.UpdateFrequencyIndexedResult("MW: ALC MOD LIN", mfreq_Mhz, this.mCalArrayALCModLinMW[mFreqIndex], "");
                    this.IncrementProgress();

                    // Recorded so that a repeated frequency ends the pass at the check above.
                    prevFreq = mfreq_Mhz;
                }

                // duplicate
                for (; mFreqIndex < this.mCalArrayMWModDriverIndex.Count; mFreqIndex++)
                {
                    // Fills the microwave tail entries forward, up to the end of the mod index
                    // list.
                    this.mCalArrayAlcModGainMW[mFreqIndex] = this.mCalArrayAlcModGainMW[mFreqIndex - 1];
                    this.mCalArrayAlcModOffsetMW[mFreqIndex] = this.mCalArrayAlcModOffsetMW[mFreqIndex - 1];
                    this.mCalArrayALCModLinMW[mFreqIndex] = this.mCalArrayALCModLinMW[mFreqIndex - 1];

                  
                } 

            }

            // Returns Pass unless a Cal method set Fail; a thrown unleveled exception leaves
            // UserRun without reaching this line.
            return (base.Status);
        }

        /// <summary>
        /// Tunes offset, gain and, in analog mode, lin together in one loop. Each pass measures the
        /// three readings, estimates each DAC's sensitivity from the change since the last pass,
        /// and steps each DAC by error ÷ sensitivity. It stops when AlcInTolerance passes or after
        /// 25 passes, and stores the results at mFreqIndex.
        /// </summary>
        private void CalModulator(bool digRun)
        {
            List<double> abusMeas = new List<double>();
            List<double> lastMeas = new List<double>();
            // The reference DAC is stepped 8000 codes either side of the midpoint.
            const double refDacStep = 8000;
            // Upper clip for the lin sensitivity estimate.
            const double maxAdjust = 0.001;
            double offsetAdjust;

            double gainAdjust;
            double linAdjust;
            double measWindow;
            double gainError = 0d;
            double linError = 0d;

            double lastOffset = 0d;
            double lastGain = 0d;
            double lastLin = 0d;
            double lastMeasWindow = 0d;
            double lastOffsetMeasWindow = 0d;

            double lastLinError2 = 0d;

            // need to look at the previous point if this is a new band
            int freqIndex = ((this.mFreqIndex == 0) ? 0 : (this.mFreqIndex - 1));
            // On the first pass there is no earlier point, so the starting increments below are
            // used unchanged.
            bool firstTime = true;

            // Starting sensitivities (reading change per DAC code) for offset, gain and lin.
            double offsetIncrement = 0.003;
            double gainIncrement = 0.015;
            double linIncrement = 0.001;
            int calIdx = 0;

            // initialize cal values
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                "offset\tgain\tlin\tLowAbus\tMidAbus\tHighAbus\tgainError\tlinError");

            // check for digital modulation
            if (digRun)
            {
                 offsetAdjust = this.mCalArrayAlcModOffsetDigital[freqIndex];
                 gainAdjust = this.mCalArrayAlcModGainDigital[freqIndex];
                 linAdjust = this.mCalArrayALCModLin[this.mFreqIndex];


                this.SetAlCDacs(offsetAdjust, gainAdjust);

                this.MeasureAbusValues(this.mCalArrayAlcRefDacMidvDigital[this.mFreqIndex], refDacStep, abusMeas);
            }
            else
            {
                 offsetAdjust = this.mCalArrayAlcModOffsetAnalog[freqIndex];
                 gainAdjust = mCalArrayAlcModGain[freqIndex];
                 linAdjust = mCalArrayALCModLin[freqIndex];

                this.SetAlcDacs(offsetAdjust, gainAdjust, linAdjust);

                this.MeasureAbusValues(this.mCalArrayAlcRefDacMidvAnalog[this.mFreqIndex], refDacStep, abusMeas);
            }


            // calIdx is passed to AlcInTolerance, which widens the gain limit from pass 7 onward.
            while (!(AlcInTolerance(abusMeas, calIdx, digRun)) && (calIdx < 25))
            {
                calIdx++;
                measWindow = MiscUtils.pround(abusMeas[1], -5);
                gainError = MiscUtils.pround(abusMeas[2] - abusMeas[0], -5);
                // The second difference (high − mid) − (mid − low) is zero when the three readings
                // are evenly spaced. For example, 0.2, 0.5 and 0.9 give 0.4 − 0.3 = 0.1.
                linError = MiscUtils.pround(abusMeas[2] - abusMeas[1] - (abusMeas[1] - abusMeas[0]), -5);
               
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                        offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
                        "\t" + abusMeas[2] + "\t" + gainError + "\t" + linError);
                

                // No earlier point exists on the first pass, so the slope update is skipped.
                if (firstTime)
                {
                    firstTime = false;
                }
                else
                {
                    //still have a feel for how much to adjust
                    if (linAdjust != lastLin)
                    {
                            // The lin slope is the change in linError per lin code, clipped to
                            // −0.01…0.001. It is updated only if lin moved, which avoids a divide
                            // by zero.
                            linIncrement = MiscUtils.clip((linError - lastLinError2) / (linAdjust - lastLin), -0.01, maxAdjust);
                    }
                    if (gainAdjust != lastGain)
                    {
                        // lastOffsetMeasWindow holds the previous gainError, so this is the gain
                        // slope, clipped to 0.010…0.06.
                        gainIncrement = MiscUtils.clip((gainError - lastOffsetMeasWindow) / (gainAdjust - lastGain), 0.010, 0.06);
                    }

                    if (offsetAdjust != lastOffset)
                    {
                        // The offset slope uses the change in the mid reading per offset code,
                        // clipped to 0.002…0.004.
                        offsetIncrement = MiscUtils.clip((measWindow - lastMeasWindow) / (offsetAdjust - lastOffset), (0.002),  0.004);
                    }
                }

                // record last setup
                lastOffset = offsetAdjust;
                // Saves this pass's settings and errors for the next slope estimate.
                lastGain = gainAdjust;
                lastLin = linAdjust;
                lastMeasWindow = measWindow;
                lastOffsetMeasWindow = gainError;
                lastLinError2 = linError;
                lastMeas = new List<double>(abusMeas.ToArray());


                // Newton-style step, rounded and clipped to 0–4095. For example, offset 2000 with
                // a mid reading of 0.03 and slope 0.003 moves to 2000 − 10 = 1990.
                offsetAdjust = MiscUtils.clip(MiscUtils.pround(offsetAdjust - measWindow / offsetIncrement, 0), 0, 4095);
                gainAdjust = MiscUtils.clip(MiscUtils.pround(gainAdjust - gainError / gainIncrement, 0), 0, 4095);

                if (digRun)
                {
                    SetAlCDacs(offsetAdjust, gainAdjust);
                    MeasureAbusValues(mCalArrayAlcRefDacMidvDigital[mFreqIndex], refDacStep, abusMeas);
                }
                else
                {
                    // Lin is adjusted only in analog mode, and is clipped to 100–1300.
                    linAdjust = MiscUtils.clip(MiscUtils.pround(linAdjust - linError / linIncrement, 0), 100, 1300);
                    SetAlcDacs(offsetAdjust, gainAdjust, linAdjust);
                    MeasureAbusValues(mCalArrayAlcRefDacMidvAnalog[mFreqIndex], refDacStep, abusMeas);
                }               
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
              offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
              "\t" + abusMeas[2] + "\t" + gainError + "\t" + linError + "\n");

            // Status is set to Fail when the loop stopped on the pass limit rather than on
            // tolerance.
            if (calIdx >= 25)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Warning, "Unable to linearize the modulator after 15 tries ..... FAIL");
                base.Status = PrimaryOutcome.Fail;
            }

            if (digRun)
            {
                // The results are stored even when the point failed.
                this.mCalArrayAlcModGainDigital[this.mFreqIndex] = gainAdjust;
                this.mCalArrayAlcModOffsetDigital[this.mFreqIndex] = offsetAdjust;
            }
            else
            {
                this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex] = offsetAdjust;
                this.mCalArrayAlcModGain[this.mFreqIndex] = gainAdjust;
                this.mCalArrayALCModLin[this.mFreqIndex] = linAdjust;
            }


        }

        /// <summary>
        /// Tunes only the offset DAC so that the mid reading, abusMeas[1], falls within ±0.01. It
        /// uses at most 10 steps, each estimating the reading change per offset code from the
        /// previous step. Gain and lin are only seeded or re-applied, never stepped. The result
        /// goes into the array for the selected mode at mFreqIndex.
        /// </summary>
        private void CalModOffset(bool digRun, bool AMRun,
                                  bool uWaveRun, bool secondTime)
        {
            List<double> abusMeas = new List<double>();
            List<double> lastMeas = new List<double>();
            double refDacStep;
            //boost internal leveling window
            if (digRun)
            {
                // Reference step: 8000 for digital runs, and for analog at or above 40 ×
                // MiscUtils.MegaHz; 6000 below that.
                refDacStep = 8000;
            }
            else
            {
                if (this.mfreq_Mhz >= 40 * MiscUtils.MegaHz)
                {
                    refDacStep = 8000;
                }
                else
                {
                    refDacStep = 6000;
                }
            }
            // An AM run always uses 12000, overriding the choice above.
            if (AMRun) refDacStep = 12000;

            double offsetAdjust = 0;
            double gainAdjust;
            double linAdjust;
            double measOffset=0d;
            double lastOffset = 0d;
            double lastMeasOffset = 0d;
            double lastMeasWindow = 0d;
            double lastOffsetMeasWindow = 0d;
            double referenceDacMidV;

            // need to look at the previous point if this is a new band
            int freqIndex = ((this.mFreqIndex == 0) ? 0 : (this.mFreqIndex - 1));
            // With secondTime the previous-point index is replaced by the current one.
            if (secondTime) freqIndex = this.mFreqIndex;

            bool firstTime = true;
            // Starting offset slope, used until two measured points exist.
            double offsetIncrement = 0.003;

            int calIdx = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "*****MOD OFFSET ADJUST****");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                "offset\tgain\tlin\tLowAbus\tMidAbus\tHighAbus\tgainError\tlinError");

            // set initial value
            if (digRun)
            {
                 // Digital seeds come from the current index.
                 offsetAdjust = this.mCalArrayAlcModOffsetDigital[this.mFreqIndex];
                 gainAdjust = this.mCalArrayAlcModGainDigital[this.mFreqIndex];
                 linAdjust = this.mCalArrayALCModLinDigital[this.mFreqIndex];

                // Digital runs centre the reference steps on the digital midpoint array.
                referenceDacMidV = this.mCalArrayAlcRefDacMidvDigital[this.mFreqIndex];
                // changes in limitation for low band frequency
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex -1] > 0.1) && (!(secondTime)))
                {
                    // Band-jump case, which needs index above 10, a frequency step over 0.1 from
                    // the previous entry and secondTime false. Here gain, lin and offset are
                    // seeded from the previous index, and gain and lin are applied now because the
                    // loop below never touches them.
                    gainAdjust = this.mCalArrayAlcModGainDigital[this.mFreqIndex - 1];
                    linAdjust = this.mCalArrayALCModLinDigital[this.mFreqIndex - 1];
                    offsetAdjust = this.mCalArrayAlcModOffsetDigital[this.mFreqIndex - 1];

                    this.mModGainDac.ApplySetting(gainAdjust);
                    this.mModLinDac.ApplySetting(linAdjust);
                }
                // The offset DAC is applied in every branch before the first reading.
                this.mModOffsetDac.ApplySetting(offsetAdjust);

                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }
            else if (AMRun)
            {
                 offsetAdjust = this.mCalArrayAlcModOffsetAm[this.mFreqIndex];
                 gainAdjust = this.mCalArrayAlcModGainAm[this.mFreqIndex];
                 linAdjust = this.mCalArrayAlcModLinAm[this.mFreqIndex];

                // The AM midpoint is the analog midpoint shifted by 800 × mAMMidVDelta − 5600. For
                // example, midpoint 30000 with delta 2 gives 30000 + 1600 − 5600 = 26000.
                referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[this.mFreqIndex] + 800 * this.mAMMidVDelta[this.mFreqIndex] - 5600;
                // changes in limitation for low band frequency
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                {
                    gainAdjust = this.mCalArrayAlcModGainAm[this.mFreqIndex - 1];
                    linAdjust = this.mCalArrayAlcModLinAm[this.mFreqIndex - 1];
                    offsetAdjust = this.mCalArrayAlcModOffsetAm[this.mFreqIndex - 1];
                    this.mModGainDac.ApplySetting(gainAdjust);
                    this.mModLinDac.ApplySetting(linAdjust);
                }
                this.mModOffsetDac.ApplySetting(offsetAdjust);

                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }
            else if (uWaveRun)
            {
                // In microwave mode offset is always seeded from the previous index, while gain
                // and lin start from the current one.
                offsetAdjust = this.mCalArrayAlcModOffsetMW[this.mFreqIndex - 1];
                gainAdjust = this.mCalArrayAlcModGainMW[this.mFreqIndex];
                linAdjust = this.mCalArrayALCModLinMW[this.mFreqIndex];

                // The midpoint is taken from mCalArrayAlcRefDacMidvAnalog, which holds the MW
                // midpoint array on uWave units. It is indexed at the position findIndexLowerBound
                // returns for this mod-index frequency in the MW RF chain list.
                referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(this.mCalArrayMWRFChianIndex, this.mCalArrayMWModDriverIndex[this.mFreqIndex])];
                // Unlike the other modes, the microwave band-jump test has no index-above-10
                // condition.
                if ((this.mCalArrayMWModDriverIndex[this.mFreqIndex] - this.mCalArrayMWModDriverIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                {
                    gainAdjust = this.mCalArrayAlcModGainMW[this.mFreqIndex - 1];
                    linAdjust = this.mCalArrayALCModLinMW[this.mFreqIndex - 1];
                    offsetAdjust = this.mCalArrayAlcModOffsetMW[this.mFreqIndex - 1];
                    this.mModGainDac.ApplySetting(gainAdjust);
                    this.mModLinDac.ApplySetting(linAdjust);
                }
                this.mModOffsetDac.ApplySetting(offsetAdjust);

                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }
            else
            {

                // Analog offset starts at the current index; the band-jump test just below
                // replaces it with the previous index.
                offsetAdjust = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex];
                // changes in limitation for low band frequency
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                    offsetAdjust = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex - 1];

                // Gain and lin are not stepped here; they are applied only in the band-jump case.
                gainAdjust = this.mCalArrayAlcModGain[this.mFreqIndex];
                linAdjust = this.mCalArrayALCModLin[this.mFreqIndex];

                // On uWave units the midpoint array holds MW values, so the RF frequency is first
                // mapped to an MW chain index.
                if (mDut.IsuWave)
                    referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(
                        this.mCalArrayMWRFChianIndex, this.mCalArrayRfChainIndex[this.mFreqIndex])];
                else
                    referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[this.mFreqIndex];

                // changes in limitation for low band frequency
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                {
                    // In the band-jump case the current gain and lin are re-applied alongside the
                    // previous point's offset.
                    offsetAdjust = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex - 1];
                    this.mModGainDac.ApplySetting(gainAdjust);
                    this.mModLinDac.ApplySetting(linAdjust);
                }
                this.mModOffsetDac.ApplySetting(offsetAdjust);

                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }
            // The loop target is a mid reading within ±0.01.
            measOffset = abusMeas[1];
            // At most 10 adjustment steps.
            while ((Math.Abs(measOffset) > 0.01) && (calIdx < 10))
            {
                calIdx++;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                    offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
                    "\t" + abusMeas[2] + "\t" + lastMeasWindow + "\t" + lastOffsetMeasWindow);

                if (firstTime)
                {
                    firstTime = false;
                }
                else
                {
                    //this should determine how much to adjust the next time
                    if (offsetAdjust != lastOffset)
                    {
                        // The slope is the change in mid reading per offset code, clipped to
                        // 0.002…0.004. It is updated only when offset moved.
                        offsetIncrement = MiscUtils.clip((measOffset - lastMeasOffset) / (offsetAdjust - lastOffset), (0.002), (0.004));
                        
                    }
                }

                // record last setup
                lastOffset = offsetAdjust;
                lastMeasOffset = measOffset;
                lastMeas = new List<double>(abusMeas.ToArray());

                // adjust based on response
                offsetAdjust = MiscUtils.clip(MiscUtils.pround(offsetAdjust - measOffset / offsetIncrement, 0), 0, 4095);

                // Example step: offset 1500, mid reading −0.012 and slope 0.004 give 1500 + 3 =
                // 1503, clipped to 0–4095.
                this.mModOffsetDac.ApplySetting(offsetAdjust);
                MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
                measOffset = abusMeas[1];
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
               offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
               "\t" + abusMeas[2] + "\t" + lastMeasWindow + "\t" + lastOffsetMeasWindow);

            // Running out of steps counts as a failure only above 5 × MiscUtils.MegaHz; lower
            // points keep their last offset without failing.
            if ((calIdx >= 10) && mfreq_Mhz > 5*MiscUtils.MegaHz)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Warning, "Unable to find offset value after 10 tries ..... FAIL");
                base.Status = PrimaryOutcome.Fail;
            }

            // record results
            if (digRun)
                this.mCalArrayAlcModOffsetDigital[this.mFreqIndex] = offsetAdjust;
            else if (AMRun)
                this.mCalArrayAlcModOffsetAm[this.mFreqIndex] = offsetAdjust;
            else if (uWaveRun)
                this.mCalArrayAlcModOffsetMW[this.mFreqIndex] = offsetAdjust;
            else
                this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex] = offsetAdjust;
        }

        /// <summary>
        /// Tunes only the gain DAC so that the high − low reading difference falls within a
        /// tolerance. The tolerance is 0.015, or 0.025 at or above 20e3 MHz, and it doubles after
        /// 10 steps; there are at most 20 steps. Virtual, so a subclass may replace it.
        /// </summary>
        protected virtual void CalModGain(bool digRun, bool AMRun,
                                          bool uWaveRun, bool secondTime)
        {
            List<double> abusMeas = new List<double>();
            List<double> lastMeas = new List<double>();
            double refDacStep;
            //boost internal leveling window
            if (digRun)
            {
                // Reference step rules match CalModOffset: 8000 for digital, 8000 or 6000 for
                // analog by frequency, and 12000 for AM.
                refDacStep = 8000;
            }
            else
            {
                if (this.mfreq_Mhz >= 40 * MiscUtils.MegaHz)
                {
                    refDacStep = 8000;
                }
                else
                {
                    refDacStep = 6000;
                }
            }

            if (AMRun) refDacStep = 12000;

            double offsetAdjust;
            double gainAdjust;
            double linAdjust;
            double measOffset;
            double gainError = 0d;
            double linError = 0d;
            double lastOffset = 0d;
            double lastGain = 0d;
            double lastLin = 0d;
            double lastMeasWindow = 0d;
            double lastOffsetMeasWindow = 0d;
            double referenceDacMidV;

            // need to look at the previous point if this is a new band
            int freqIndex = 0;

            freqIndex = ((this.mFreqIndex == 0) ? 0 : (this.mFreqIndex - 1));

            if (!uWaveRun)
            {
                if (this.mFreqIndex > 1 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1))
                    freqIndex = this.mFreqIndex;
            }

            if (secondTime)
                freqIndex = this.mFreqIndex;

            bool firstTime = true;
            double offsetIncrement = 0.003;
            // Starting gain slope: 0.010 on uWave units, 0.005 otherwise.
            double gainIncrement = mDut.IsuWave ? 0.010 : 0.005;
            // Despite its name, this value is the tolerance on gainError that ends the loop.
            double linIncrement = 0.015;
            // increase the difference
            if (mfreq_Mhz >= 20e3)
                linIncrement = 0.025;

            // Looser tolerance, used from step 11 on; for example 0.015 becomes 0.03.
            double linIncrement2 = linIncrement*2;

            int calIdx = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "*****MOD GAIN ADJUST****");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                "offset\tgain\tlin\tLowAbus\tMidAbus\tHighAbus\tgainError\tlinError");


            // set initial value
            if (digRun)
            {
                 // Digital seeds come from the current index, centred on the digital midpoint.
                 offsetAdjust = this.mCalArrayAlcModOffsetDigital[this.mFreqIndex];
                 gainAdjust = this.mCalArrayAlcModGainDigital[this.mFreqIndex];
                 linAdjust = this.mCalArrayALCModLinDigital[this.mFreqIndex];

                referenceDacMidV = this.mCalArrayAlcRefDacMidvDigital[this.mFreqIndex];
                // changes in limitation for low band frequency
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                {
                    // In the band-jump case only lin is re-applied; offset stays wherever the DAC
                    // already sits.
                    this.mModLinDac.ApplySetting(linAdjust);
                }
                this.mModGainDac.ApplySetting(gainAdjust);
                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }
            else if (AMRun)
            {
                offsetAdjust = this.mCalArrayAlcModOffsetAm[this.mFreqIndex];
                gainAdjust = this.mCalArrayAlcModGainAm[this.mFreqIndex];
                linAdjust = this.mCalArrayAlcModLinAm[this.mFreqIndex];

                // Same AM midpoint formula as CalModOffset and CalModLin.
                referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[this.mFreqIndex] + 800 * this.mAMMidVDelta[this.mFreqIndex] - 5600;

                // changes in limitation for low band frequency
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                {
                    this.mModLinDac.ApplySetting(linAdjust);
                }
                this.mModGainDac.ApplySetting(gainAdjust);
                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }

            else if (uWaveRun)
            {

                 // Microwave offset and gain are seeded from the previous index, lin from the
                 // current one.
                 offsetAdjust = this.mCalArrayAlcModOffsetMW[this.mFreqIndex - 1];
                 gainAdjust = this.mCalArrayAlcModGainMW[this.mFreqIndex - 1];
                 linAdjust = this.mCalArrayALCModLinMW[this.mFreqIndex];

                // Maps the mod-index frequency to its MW chain entry, as in CalModOffset.
                referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(
                    this.mCalArrayMWRFChianIndex, this.mCalArrayMWModDriverIndex[this.mFreqIndex])];

                // changes in limitation for low band frequency
                if ((this.mCalArrayMWModDriverIndex[this.mFreqIndex] - this.mCalArrayMWModDriverIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                {
                    this.mModLinDac.ApplySetting(linAdjust);
                }
                this.mModGainDac.ApplySetting(gainAdjust);
                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }
            else
            {

                // Analog seeds come from the current index unless the band-jump test below
                // applies.
                offsetAdjust = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex];
                gainAdjust = mCalArrayAlcModGain[this.mFreqIndex];
                linAdjust = mCalArrayALCModLin[this.mFreqIndex];

                if (mDut.IsuWave)
                    referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(this.mCalArrayMWRFChianIndex, this.mCalArrayRfChainIndex[this.mFreqIndex])];
                else
                    referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[this.mFreqIndex];
                // changes in limitation for low band frequency
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1) && (!(secondTime)))
                {
                    // The band jump seeds offset and gain from the previous index and applies that
                    // offset now.
                    offsetAdjust = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex - 1];
                    gainAdjust = mCalArrayAlcModGain[this.mFreqIndex - 1];
                    this.mModOffsetDac.ApplySetting(offsetAdjust);
                }
                this.mModGainDac.ApplySetting(gainAdjust);
                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
            }

            // The loop is skipped entirely if the first measurement is already within tolerance.
            gainError = MiscUtils.pround((abusMeas[2] - abusMeas[0]), -5);

            // Stops when |gainError| falls within the current tolerance, or after 20 steps.
            while ((Math.Abs(gainError) > linIncrement) && (calIdx < 20))
            {
                calIdx++;
                // From step 11 the tolerance doubles.
                if (calIdx > 10)
                    linIncrement = linIncrement2;
                   

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                    offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
                    "\t" + abusMeas[2] + "\t" + gainError + "\t" + linError);

                if (firstTime)
                {
                    firstTime = false;
                }
                else
                {
                    //this should determine how much to adjust the next time
                    if (gainAdjust != lastGain)
                    {
                        // The slope is the change in gainError per gain code, clipped to 0.03…0.06
                        // for microwave and 0.001…0.06 otherwise, and updated only when gain
                        // moved.
                        if (uWaveRun)
                            gainIncrement = MiscUtils.clip((gainError - lastMeasWindow) / (gainAdjust - lastGain), (0.03), 0.06);
                        else
                            gainIncrement = MiscUtils.clip((gainError - lastMeasWindow) / (gainAdjust - lastGain), (0.001), 0.06);
                        
                    }
                }

                // record last setup

                lastOffset = offsetAdjust;
                lastGain = gainAdjust;
                lastLin = linAdjust;
                // lastMeasWindow holds the previous gainError, which the slope formula above
                // needs.
                lastMeasWindow = gainError;
                lastOffsetMeasWindow = linError;
                lastMeas = new List<double>(abusMeas.ToArray());

                // adjust based on response
                if (uWaveRun)
                    gainAdjust = MiscUtils.clip(MiscUtils.pround(gainAdjust - gainError / gainIncrement, 0), 10, 255);
                else
                    gainAdjust = MiscUtils.clip(MiscUtils.pround(gainAdjust - gainError / gainIncrement, 0), 100, 4095);

                // The step is clipped to 10–255 for the microwave gain DAC and 100–4095 otherwise.
                // For example, gain 2000 with error 0.05 and slope 0.005 gives 2000 − 10 = 1990.
                this.mModGainDac.ApplySetting(gainAdjust);

                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);
                
                measOffset = MiscUtils.pround(abusMeas[1], -5);
                gainError = MiscUtils.pround((abusMeas[2] - abusMeas[0]), -5);
                // linError is only logged here; gain tuning ignores it.
                linError = MiscUtils.pround((abusMeas[2] - abusMeas[1] - (abusMeas[1] - abusMeas[0])), -5);
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
                "\t" + abusMeas[2] + "\t" + gainError + "\t" + linError + "\n");

            // As with offset, running out of steps fails the run only above 5 × MiscUtils.MegaHz.
            if ((calIdx >= 20) && mfreq_Mhz > 5 * MiscUtils.MegaHz)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Warning, "Unable to align the mod Gain dac after 10 tries ..... FAIL");
                base.Status = PrimaryOutcome.Fail;
            }

            // record results
            if (digRun)
                this.mCalArrayAlcModGainDigital[this.mFreqIndex] = gainAdjust;
            else if (AMRun)
                this.mCalArrayAlcModGainAm[this.mFreqIndex] = gainAdjust;
            else if (uWaveRun)
                this.mCalArrayAlcModGainMW[this.mFreqIndex] = gainAdjust;
            else
                this.mCalArrayAlcModGain[this.mFreqIndex] = gainAdjust;

        }

        /// <summary>
        /// Tunes only the lin DAC so that the second difference of the three readings falls within
        /// ±0.005. It makes at most 20 steps, with the early exits below, and applies all three
        /// DACs before measuring. Virtual, so a subclass may replace it.
        /// </summary>
        protected virtual void CalModLin(bool digRun, bool AMRun,
                                         bool uWaveRun)
        {
            // no gen6 uWave modules above 20 GHz
            if (mfreq_Mhz > 20 * MiscUtils.GigaHz)
            {
                 // Whatever mode is requested, the early return stores 3000 in the microwave lin
                 // array at mFreqIndex and leaves the DACs and the other arrays as they are.
                 this.mCalArrayALCModLinMW[this.mFreqIndex] = 3000;
                 return;
            }

            // Reference step rules match the gain and offset methods.
            List<double> abusMeas = new List<double>();
            List<double> lastMeas = new List<double>();
            double refDacStep;
            //boost internal leveling window
            if (digRun)
            {
                refDacStep = 8000;
            }
            else
            {
                if (this.mfreq_Mhz >= 40 * MiscUtils.MegaHz)
                {
                    refDacStep = 8000;
                }
                else
                {
                    refDacStep = 6000;
                }
            }

            if (AMRun) refDacStep = 12000;

            double offsetAdjust;
            
            double gainAdjust;
            double linAdjust;
            double measWindow = 0d;
            double measOffset = 0d;
            double linError;
            double lastOffset = 0d;
            double lastGain = 0d;
            double lastLin = 0d;
            double lastMeas2Side = 0d;
            double lastMeasWindow = 0d;
            double lastlinError = 0d;
            double referenceDacMidV;

            // need to look at the previous point if this is a new band
            int freqIndex = ((this.mFreqIndex == 0) ? 0 : (this.mFreqIndex - 1));

            bool firstTime = true;
            // Starting lin slope, used until two measured points exist.
            double linIncrement = 0.001;

            int calIdx = 0;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "*****MOD LIN ADJUST****");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                "offset\tgain\tlin\tLowAbus\tMidAbus\tHighAbus\tgainError\tlinError");


            // set initial value
            if (digRun)
            {
                 // Digital seeds and midpoint come from the digital arrays at the current index.
                 offsetAdjust = this.mCalArrayAlcModOffsetDigital[this.mFreqIndex];
                referenceDacMidV = this.mCalArrayAlcRefDacMidvDigital[this.mFreqIndex];
                 gainAdjust = this.mCalArrayAlcModGainDigital[this.mFreqIndex];
                 linAdjust = this.mCalArrayALCModLinDigital[this.mFreqIndex];
            }
            else if (AMRun)
            {
                referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[this.mFreqIndex] + 800 * this.mAMMidVDelta[this.mFreqIndex] - 5600;
                offsetAdjust = this.mCalArrayAlcModOffsetAm[this.mFreqIndex];
                gainAdjust = this.mCalArrayAlcModGainAm[this.mFreqIndex];
                linAdjust = this.mCalArrayAlcModLinAm[this.mFreqIndex];
            }
            else if (uWaveRun)
            {
                // In microwave mode all three seeds come from the previous index.
                offsetAdjust = this.mCalArrayAlcModOffsetMW[this.mFreqIndex - 1];
                gainAdjust = this.mCalArrayAlcModGainMW[this.mFreqIndex - 1];
                linAdjust = this.mCalArrayALCModLinMW[this.mFreqIndex - 1];

                // Same MW chain lookup for the midpoint as the other methods.
                referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(this.mCalArrayMWRFChianIndex, this.mCalArrayMWModDriverIndex[this.mFreqIndex])];
            }
            else
            {
                offsetAdjust = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex];
                gainAdjust = this.mCalArrayAlcModGain[this.mFreqIndex];
                linAdjust = this.mCalArrayALCModLin[this.mFreqIndex];

                if (mDut.IsuWave)
                    referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[MiscUtils.findIndexLowerBound(this.mCalArrayMWRFChianIndex, this.mCalArrayRfChainIndex[this.mFreqIndex])];
                else
                    referenceDacMidV = this.mCalArrayAlcRefDacMidvAnalog[this.mFreqIndex];

                // The analog band jump here has no secondTime condition and seeds all three values
                // from the previous index.
                if (this.mFreqIndex > 10 && (this.mCalArrayRfChainIndex[this.mFreqIndex] - this.mCalArrayRfChainIndex[this.mFreqIndex - 1] > 0.1))
                {
                    offsetAdjust = this.mCalArrayAlcModOffsetAnalog[this.mFreqIndex - 1];
                    gainAdjust = this.mCalArrayAlcModGain[this.mFreqIndex - 1];
                    linAdjust = this.mCalArrayALCModLin[this.mFreqIndex - 1];
                }
            }
            // Offset, gain and lin are all applied before the first reading, so the state left by
            // the caller does not matter.
            this.mModOffsetDac.ApplySetting(offsetAdjust);
            this.mModGainDac.ApplySetting(gainAdjust);
            this.mModLinDac.ApplySetting(linAdjust);           
            
            this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);

            // Second difference of low, mid and high readings; zero means evenly spaced.
            linError = MiscUtils.pround((abusMeas[2] - abusMeas[1] - (abusMeas[1] - abusMeas[0])), -5);

            // Tolerance is ±0.005 with at most 20 steps; the early exits below can stop sooner.
            while ((Math.Abs(linError) > 0.005) && (calIdx < 20))
            {
                calIdx++;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                    offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
                    "\t" + abusMeas[2] + "\t" + measWindow + "\t" + linError);

                if (firstTime)
                {
                    firstTime = false;
                }
                else
                {
                    //this should determine how much to adjust the next time
                    if (uWaveRun)
                    {
                        // The microwave slope goes through MiscUtils.BoxOut with bounds ±0.0001,
                        // computed only when lin moved.
                        if (linAdjust != lastLin)
                            linIncrement = MiscUtils.BoxOut((linError - lastlinError) / (linAdjust - lastLin), -0.0001, 0.0001);
                    }
                    else
                    {
                        // In other modes the slope is clipped to 0.0003…0.001.
                        if (linAdjust != lastLin)
                            linIncrement = MiscUtils.clip((linError - lastlinError) / (linAdjust - lastLin), 0.0003, 0.001);
                    }
                }

                // record last setup

                lastOffset = offsetAdjust;
                lastGain = gainAdjust;
                lastLin = linAdjust;
                lastMeas2Side = measWindow;
                lastMeasWindow = measOffset;
                lastlinError = linError;
                lastMeas = new List<double>(abusMeas.ToArray());


                // adjust based on response
                linAdjust = MiscUtils.clip(MiscUtils.pround(linAdjust - linError / linIncrement, 0), 0, 4000);
    
                // Example step: lin 1500 with error 0.02 and slope 0.001 gives 1500 − 20 = 1480,
                // clipped to 0–4000.
                this.mModLinDac.ApplySetting(linAdjust);
                

                this.MeasureAbusValues(referenceDacMidV, refDacStep, abusMeas);

                linError = MiscUtils.pround((abusMeas[2] - abusMeas[1] - (abusMeas[1] - abusMeas[0])), -5); ;
                // measOffset and measWindow are logged only; they do not steer lin.
                measOffset = MiscUtils.pround(abusMeas[1], -5);
                measWindow = MiscUtils.pround((abusMeas[2] - abusMeas[0]), -5);
                // below the speedup frequency stop as soon as the error is small, above it run at least 10 tries
                if (mfreq_Mhz< mSpeedupFreqMHz)
                {   
                    // Below the speedup threshold an error under 0.01 is enough to stop.
                    if (Math.Abs(linError) < 0.01)
                    {
                        break ;
                    }
                }
                else
                {
                    // Above the threshold, step 5 with error 0.008 keeps going unless the loop
                    // condition's 0.005 is met. After step 10, 0.008 stops it.
                    if ((Math.Abs(linError) < 0.01) && (calIdx>10))
                    {
                        break ;
                    }   
                }
                
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
               offsetAdjust + "\t" + gainAdjust + "\t" + linAdjust + "\t" + abusMeas[0] + "\t" + abusMeas[1] +
               "\t" + abusMeas[2] + "\t" + measWindow + "\t" + linError + "\n");

            // A lin value pinned at 0 or 4000 is not marked as failed; failure also needs 20 steps
            // and a frequency above 5 × MiscUtils.MegaHz.
            if ((calIdx >= 20) && mfreq_Mhz > 5 * MiscUtils.MegaHz && ((linAdjust > 0) && (linAdjust < 4000)))
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Warning, "Unable to align the mod lin dac after 20 tries ..... FAIL");
                base.Status = PrimaryOutcome.Fail;
            }

            // record results
            if (digRun)
                this.mCalArrayALCModLinDigital[this.mFreqIndex] = linAdjust;
            else if (AMRun)
                this.mCalArrayAlcModLinAm[this.mFreqIndex] = linAdjust;
            else if (uWaveRun)
                this.mCalArrayALCModLinMW[this.mFreqIndex] = linAdjust;
            else
                this.mCalArrayALCModLin[this.mFreqIndex] = linAdjust;
        }

        /// <summary>
        /// Sets only offset and gain; CalModulator uses it for digital runs, where lin is left
        /// alone.
        /// </summary>
        private void SetAlCDacs(double offsetSetting, double gainSetting)
        {
            this.mModOffsetDac.ApplySetting(offsetSetting);
            this.mModGainDac.ApplySetting(gainSetting);
        }

        /// <summary>
        /// Sets all three mod DACs, offset first.
        /// </summary>
        private void SetAlcDacs(double offsetSetting, double gainSetting, double LinSetting)
        {
            this.mModOffsetDac.ApplySetting(offsetSetting);
            this.mModGainDac.ApplySetting(gainSetting);
            this.mModLinDac.ApplySetting(LinSetting);
        }

        /// <summary>
        /// Returns whether the three readings meet the offset, gain and (analog only) lin limits.
        /// count widens the gain limit, and digRun drops the lin check.
        /// </summary>
        private bool AlcInTolerance(List<double> abusMeas, int count, bool digRun)
        {
            // set a narrower band for digital
            double linError = abusMeas[2] - abusMeas[1] - (abusMeas[1] - abusMeas[0]);
            // Base limit: 0.01 for gain on early counts; the widened gain limit is three times
            // this.
            double absAbusError = 0.01;
            double gainAbusError = 3 * absAbusError;
            double linAbusError = 0.005;
            double offsetAbusError = 0.01;

            double measOffset = abusMeas[1];

            // Offset passes when the mid reading is within ±0.01.
            bool offsetInLimits = (Math.Abs(measOffset) < offsetAbusError);

            bool linInLimits = (Math.Abs(linError) < linAbusError);

            // For example, readings −0.02, 0.004 and 0.028 give a gain error of 0.048 and a lin
            // error of 0. Offset and lin pass but gain fails at either limit.
            double gainError = abusMeas[2] - abusMeas[0];

            bool gainInLimits;

            // give up requirements on first couple of tries
            if (count < 7)
                gainInLimits = (Math.Abs(gainError) < absAbusError);
            else
                gainInLimits = (Math.Abs(gainError) < gainAbusError);

            // Digital runs ignore linearity.
            if (digRun)
                return (offsetInLimits && gainInLimits);
            else
                return (offsetInLimits && gainInLimits && linInLimits);

        }

        /// <summary>
        /// Fills abusMeas with three integrator readings, in the order low, mid and high, taken at
        /// reference settings midVrefDac − step, midVrefDac and midVrefDac + step. For example,
        /// 30000 with step 8000 gives 22000, 30000 and 38000. Callers rely on that index order.
        /// </summary>
        protected void MeasureAbusValues(double midVrefDac, double refDacStep, List<double> abusMeas)
        {
            abusMeas.Clear();

            // The list was cleared above, so the three Add calls always give indexes 0, 1 and 2.
            this.mRefDac.ApplySetting(midVrefDac - refDacStep);
            // At or below the speedup frequency, each step waits through MiscUtils.sleep(300)
            // before reading.
            if (mfreq_Mhz <= mSpeedupFreqMHz)
                MiscUtils.sleep(300);
            abusMeas.Add(MiscUtils.pround(this.mIntAbus.MakeMeas(), -5));

            this.mRefDac.ApplySetting(midVrefDac);
            if (mfreq_Mhz <= mSpeedupFreqMHz)
                MiscUtils.sleep(300);
            abusMeas.Add(MiscUtils.pround(this.mIntAbus.MakeMeas(), -5));
            
            this.mRefDac.ApplySetting(midVrefDac + refDacStep);
            if (mfreq_Mhz <= mSpeedupFreqMHz)
                MiscUtils.sleep(300);
            abusMeas.Add(MiscUtils.pround(this.mIntAbus.MakeMeas(), -5));

            // Any reading with magnitude above 9.0 throws, which stops the whole run rather than
            // setting Status.
            if (Math.Abs(abusMeas[0]) > 9.0 || Math.Abs(abusMeas[1]) > 9.0 ||
                Math.Abs(abusMeas[2]) > 9.0)
            {
                throw new Exception("DUT went unleveled during Mod Driver cal");
            }


        }

        /// <summary>
        /// Loads the per-frequency arrays and builds mRefDac and mIntAbus. Each load is skipped
        /// once an abort is requested, which leaves that list empty. On uWave units the reference
        /// and measurement names are switched to MW nodes, so every pass, including the analog one,
        /// uses the MW nodes.
        /// </summary>
        private void retrieveCalArrays()
        {

            // Frequencies are scaled by 0.001; for example, 2500000 becomes 2500 MHz.
            this.mCalArrayRfChainIndex = this.GetCalArrayForRead("RF: RF CHAIN INDEX");
            MiscUtils.Scale(this.mCalArrayRfChainIndex, 0.001);

            // Arrays fetched read-write are the ones the Cal methods overwrite.
            if (!AbortRequested)
                this.mCalArrayAlcModGain = this.GetCalArrayForReadWrite("RF: ALC MOD GAIN");
            if (!AbortRequested)
                this.mCalArrayAlcModOffsetAnalog = this.GetCalArrayForReadWrite("RF: ALC MOD OFFSET ANALOG");
            // The RF midpoint array is loaded only on non-uWave units; uWave units fill the same
            // field from the MW midpoint array below.
            if (!AbortRequested && (!this.mDut.IsuWave))
                this.mCalArrayAlcRefDacMidvAnalog = this.GetCalArrayForRead("RF: ALC REF DAC MIDV ANALOG");
            if (!AbortRequested)
                this.mCalArrayAlcRefDacMidvPower = this.GetCalArrayForRead("RF: ALC REF DAC MIDV POWER");
            if (!AbortRequested)
                this.mCalArrayALCModLin = this.GetCalArrayForReadWrite("RF: ALC MOD LIN");

            // Reference DAC with 65535 as its upper value, wide enough for midpoint ± 12000.
            this.mRefDac = new CommonTypes.DacSetting(this.mDut, "RF: ALC_REF_DAC", 0, 0, 65535, 1);

            // Integrator measurement that MeasureAbusValues reads after each reference step.
            this.mIntAbus = new CommonTypes.AbusMeas(this.mDut, "RF: ALC_LOOP_INT", 0, 10, 0, 100);

            // check for digital mod option
            if (this.mDut.IsDigital)
            {
                // Digital arrays are loaded only when the unit is digital; otherwise they stay
                // empty and the digital pass does not run.
                if (!AbortRequested)
                    this.mCalArrayALCModLinDigital = this.GetCalArrayForReadWrite("RF: ALC MOD LIN DIGITAL");
                if (!AbortRequested)
                    this.mCalArrayAlcRefDacMidvDigital = this.GetCalArrayForRead("RF: ALC REF DAC MIDV DIGITAL");
                if (!AbortRequested)
                    this.mCalArrayAlcModOffsetDigital = this.GetCalArrayForReadWrite("RF: ALC MOD OFFSET DIGITAL");
                if (!AbortRequested)
                    this.mCalArrayAlcModGainDigital = this.GetCalArrayForReadWrite("RF: ALC MOD GAIN DIGITAL");
            }

            // Uwave parameters
            if (this.mDut.IsuWave)
            {
                if (!AbortRequested)
                    this.mCalArrayALCModLinMW = this.GetCalArrayForReadWrite("MW: ALC MOD LIN");
                // Replaces the analog midpoint field with the MW midpoint array, indexed by MW
                // chain position.
                if (!AbortRequested)
                    this.mCalArrayAlcRefDacMidvAnalog = this.GetCalArrayForRead("MW: ALC REF DAC MIDV ANALOG");
                if (!AbortRequested)
                    this.mCalArrayAlcModOffsetMW = this.GetCalArrayForReadWrite("MW: ALC MOD OFFSET ANALOG");
                if (!AbortRequested)
                    this.mCalArrayAlcModGainMW = this.GetCalArrayForReadWrite("MW: ALC MOD GAIN");
                if (!AbortRequested)
                    this.mCalArrayMWModDriverIndex = this.GetCalArrayForRead("MW: MOD INDEX");
                if (!AbortRequested)
                    this.mCalArrayMWRFChianIndex = this.GetCalArrayForRead("MW: RF CHAIN INDEX");
                // The MW frequency lists get the same 0.001 scaling as the RF chain list.
                MiscUtils.Scale(this.mCalArrayMWModDriverIndex, 0.001);
                MiscUtils.Scale(this.mCalArrayMWRFChianIndex, 0.001);

                // Renamed so that all reference steps and readings on uWave units use the MW
                // nodes.
                this.mRefDac.SettingName = "MW: ALC_LVL_DAC";
                this.mIntAbus.MeasName = "MW: INT_OUT";

                
            }
        }

        /// <summary>
        /// Builds a graph plotting DAC setting against frequency, with the x axis spanning the
        /// unit's frequency range and the y axis autoscaled.
        /// </summary>
        private void CreateGraph(string title, out IXYGraphProperties graph)
        {
            graph = this.GraphingService.GetGraphProperties();
            graph.Name = this.OperationName;
            graph.Title = title;

            graph.YAxisLabel = "Dac Setting";
            graph.XAxisLabel = "Frequency (MHz)";
            // The x limits come from the unit's minimum and maximum frequency in MHz.
            graph.XAxisMin = mDut.MinFrequency_MHz;
            graph.XAxisMax = mDut.MaxFrequency_MHz;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = true;
            graph.SymbolTypeAutoMode = true;
            graph.LedgendPosition = LedgendPosition.Bottom;
            graph.FirstAutoSymbol = SymbolType.Circle;

        }

        /// <summary>
        /// Builds a labelled curve with circle symbols, coloured red where data breaks a limit.
        /// </summary>
        private IXYCurveProperties CreateCurve(String curveName)
        {
            IXYCurveProperties curve = this.GraphingService.GetCurveProperties();
            curve.YDataLimitViolationColor = Color.Red;
            curve.Label = curveName;
            curve.SymbolType = SymbolType.Circle;

            return curve;
        }
    }
}
