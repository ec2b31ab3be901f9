/*
 * Calibrates the step attenuator of an RF source under test. For each calibration frequency it
 * sets the source to a reference attenuation and reads its output on a spectrum analyzer. It then
 * switches through a list of attenuation steps and stores each step's deviation from nominal in
 * the source's per-step cal arrays. UserSetup loads the frequency index array and seeds
 * mAttenCorrections, a per-step, per-frequency table shared by all later steps. UserRun measures
 * through calCriticalAttenuations, then derives the unmeasured high steps and the selection,
 * VMAX/VMIN and low-noise tables from that table. It flushes the cal arrays to non-volatile memory
 * only when the run passes, and UserCleanup restores the band crossing value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    // Alg21: Attenuator Calibration
    [DesignerCategory("Code")]
    [CalTestAlgorithm(123, "Attenuator Calibration", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.None)]
    public class AttenCal : MxgAdjustmentBase
    {
        // MAX_NUM_CAL_ELEMENTS is the largest Cal Array length implemented at the time
        private const int MAX_NUM_CAL_ELEMENTS = 500;

        private const int NUM_CRITICAL_ATTEN_COMBOS = 22;//number of critical atten states for which attenuation corrections will be measured
        private const int NUM_CRITICAL_ATTEN_COMBOS_UNDER_5_5GHZ = 18;//number of critical atten states for which attenuation corrections will be measured below 5.5 GHz
        private const int NUM_ATTEN_COMBOS = 28;//Output atten states from -1...110 in 5 dB steps
        /// <summary>
        /// Also sets the row count of mAttenCorrections to 27 (steps 0 to 26, that is 0 to 130 dB
        /// in 5 dB steps), serves as the clamp in the RF selection search, and is the last row the
        /// RF derivation writes.
        /// </summary>
        private const int ATTEN_STEP_MAX = 26;//Highest attenuation state that will be measured!
        private const int ATTEN_SELECTION_POINTS = 180;//this is the calculated amount of atten selection points
        /// <summary>
        /// Also used as the dB-per-step divisor in the adjacent-frequency check (55 / 5 gives step
        /// 11) and as the headroom added to the analyzer reference level for readings at 55 dB and
        /// above.
        /// </summary>
        private const int CROSSCAL_ATTEN_STEP = 5;//the attenuator step at which SA and Xcal are compared


        // For MW based DUTs
        private const int NUM_MW_CRITCAL_ATTEN_COMBOS = 6;
        private const int NUM_MW_ATTEN_COMBOS = 13;
        /// <summary>
        /// Highest MW step index: the MW selection search clamps to it and the MW derivation writes
        /// its last correction there.
        /// </summary>
        private const int MW_ATTEN_STEP_MAX = 23;
        private const int MW_CROSSCAL_ATTEN_STEP = 5;
    
        /// <summary>
        /// UserAssemble also fetches the submodule named SA and assigns it here, before any setup
        /// code uses the analyzer.
        /// </summary>
        [Resource(ResourceKind.Instrument,"SA")]
        private ISpectrumAnalyzer mSA;
        /// <summary>
        /// Built in UserSetup; the calibration loop takes its readings through a separate
        /// measurement object created in UserRun.
        /// </summary>
        private SpecAnalyzerMeas mSAMeas;
        /// <summary>
        /// The graph and its curves are rebuilt on each UserRun; mCurves holds one curve per
        /// measured step in the same order as the step array, so the measurement loop can index it
        /// with cnt_Atten_step.
        /// </summary>
        private IXYGraphProperties mGraph;
        private List<IXYCurveProperties> mCurves;

        // Opamp band crossing number read from the DUT before it is set high enough
        // that the attenuators are not switched due to changes in the opamp voltage
        private double mOpampBand = 0;

        // Set once the calibration arrays of a passing run have been flushed to NVRAM
        private bool mCalFlushed = false;

        #region Declarations

        /* Cal arrays that will be used to read data */

        // Frequency index array
        private List<double> mFreqIndexArray = new List<double>(MAX_NUM_CAL_ELEMENTS);

        // Low Crosscal values array
        private List<double> mLowXcalData = new List<double>();
        // Array to store the attenuator corrections per atten step and frequency
        private List<List<double>> mAttenCorrections = new List<List<double>>();
        // Calculation for progress bar
        private int mTestFreqs = 0;

        #endregion

        #region Constructors

        public AttenCal( IContainer container ) : base( container ) { }
        public AttenCal() : base() { }

        #endregion

        /// <summary>
        /// The analyzer reference must be resolved here because UserSetup resets the analyzer at
        /// once.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        /// <summary>
        /// Puts both instruments in a known state, disables the DUT output and modulation, and
        /// raises the band crossing value. It then loads the frequency index array that drives the
        /// rest of the run and counts the in-range frequencies for the progress bar. Finally it
        /// builds mAttenCorrections, which calCriticalAttenuations fills and the derivation,
        /// VMAX/VMIN and PADB steps read.
        /// </summary>
        protected override void UserSetup()
        {
            bool isDigital;
            double dFreq;

            base.UserSetup();
            // Paired with CalibrationEnd in UserCleanup.
            CalibrationBegin();

            var zeroArray = new List<double>();

            //
            // Test measurement
            //
            int verbosity = 10;
            int numAverages = 0;
            mSAMeas = new SpecAnalyzerMeas(mSA, "Attenuator Calibration", 0, verbosity, numAverages, false, "Band", "Normal");

            //
            // Reset SA
            // (wait for completion)
            //
            mSA.Reset();
            // Automatic alignment is turned off, and OperationComplete blocks until the reset and
            // this command have finished before the next setting is sent.
            mSA.Align("OFF");
            mSA.OperationComplete();
            mSA.InternalReferenceOutState = true;

            //
            // Reset source
            //
            mDut.Reset();

            //
            // Disable modulation
            //
            if (mDut.IsDigital)
                mDut.WriteDevice("OUTput:MODulation:STATe OFF");

            //
            // "Disable" digital mod flags
            //
            isDigital = mDut.IsDigital;
            if (isDigital)
            {
                mDut.DigModState = false;
            }

            //
            // Disable output
            //
            mDut.RFState = false;

            //
            // Load cal arrays
            // Set 99 on band cross
            // Refresh arrays
            //
            mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
            // Element 2 is the value kept in mOpampBand; RefreshCals afterwards makes the firmware
            // use 99 for all measurements that follow.
            mDut.WriteCal("RF: RF BANDCROSS", 2, 99.0);
            mDut.RefreshCals();

            //
            // Load cal arrays
            //
            if (mDut.IsuWave)
                mFreqIndexArray = base.GetCalArrayForRead("MW: RF CHAIN INDEX");
            else
                mFreqIndexArray = base.GetCalArrayForRead("RF: RF CHAIN INDEX");

            // Converts the array to Hz in place; every later comparison (the 3 MHz start, the 7
            // GHz split, the DUT maximum) and every divide by 1e6 to get MHz assumes Hz.
            MiscUtils.convertFreqArrayToHz(mFreqIndexArray, mFreqIndexArray.Count);

            // calculate how many measurement there will be and use that when the ProgressBar is created (below).
            for (int i = 0; i < mFreqIndexArray.Count; i++)
            {
                dFreq = (mFreqIndexArray[i] / 1e6);
                // Example: for a DUT covering up to 6000 MHz, an entry of 2.5e9 Hz becomes 2500
                // MHz and is counted, while entries above 6000 MHz are not.
                if ((dFreq >= mDut.MinFrequency_MHz) && (dFreq <= mDut.MaxFrequency_MHz))
                {
                    mTestFreqs++;
                }
            }

            // 5 more for the rest of the test
            mTestFreqs += 5;

            // Build a zero filled array with one element per frequency
            for (int i = 0; i < mFreqIndexArray.Count; i++)
            {
                // One zero per frequency position, so every row of mAttenCorrections can be
                // indexed by the same cc used for the frequency array.
                zeroArray.Add(0);
            }

            // Fill in the rest...
            for (int i = 0; i <= ATTEN_STEP_MAX; i++)
            {
                // Each row is a fresh copy of the zeros, so writing one step's correction never
                // changes another row. Rows 2 to 26 stay zero until they are measured or derived.
                mAttenCorrections.Add(new List<double>(zeroArray.ToArray()));
            }
            // Rows 0 and 1 come from the DUT's stored arrays because measurement starts at 10 dB
            // (step 2) on RF lists and 15 dB (step 3) on MW lists. Row 1 is also the 5 dB
            // reference step that calCriticalAttenuations compares against.
            mAttenCorrections[0] = GetCalArrayForRead("RF: ATTEN 0DB");
            mAttenCorrections[1] = GetCalArrayForRead("RF: ATTEN 5DB");
        }
        /// <summary>
        /// Configures the analyzer, measures every critical step at each frequency and, unless
        /// aborted or failed, derives the remaining cal tables and dumps results. Status is the
        /// single outcome channel: the measurement and check code lower it to FAIL, and only a PASS
        /// at the end flushes the DUT cal RAM to NVRAM.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            double MaxFrequency_hz = 0;

            int freqIndexArrayCount = 0;
         

            bool returnStatus = true;
            string sMessage = "";
            List<double> xcalDataPMCorr = new List<double>();

            /****************** Pre-Measurement Setup **********************************************/

            mCalFlushed = false;
            // Status starts at PASS and is only lowered afterwards; both the derivation branch and
            // the final flush test it.
            Status = PrimaryOutcome.PASS;
            // Converts MHz to Hz so it can be compared with the Hz entries of the frequency array,
            // for example 6000 MHz becomes 6e9.
            MaxFrequency_hz = mDut.MaxFrequency_MHz * 1e6;
            // The total is the in-range frequency count plus 5 from UserSetup; the measurement
            // loop increments once per pass, repeated frequencies included.
            this.SetProgressBarTotalSteps(mTestFreqs);

            freqIndexArrayCount = mFreqIndexArray.Count;
            // calCriticalAttenuations writes lowXcalData[cc] by index, so the list must already
            // hold one element per frequency position.
            for (int i=0; i<freqIndexArrayCount;i++)
            {
                mLowXcalData.Add(0);
            }

            // Setup the Spec an
            int verbosity = 10;
            int numAverages = 0;
            // This object, not mSAMeas, takes every reading in the run.
            SpecAnalyzerMeas SpecAnalyzerMeasObj = new SpecAnalyzerMeas (mSA, "ATTENUATOR CAL", 0, verbosity, numAverages, false, "Off",
                "Normal");

            returnStatus = setupSaForAdjustment (SpecAnalyzerMeasObj);

            // A false setup result ends the run with FAIL before the DUT output is enabled, so no
            // attenuator correction has been written.
            if (returnStatus == false)
            {
                sMessage = "Connection to Spectrum Analyzer failed";
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.ERROR, sMessage);
                Status = PrimaryOutcome.FAIL;
                return (Status);
            }

            // Applied after setupSaForAdjustment and kept for the whole run;
            // calCriticalAttenuations does not change these three settings.
            mSA.InputCouplingDCState = true;
            mSA.AdcDitherState = true;
            mSA.TraceDetector = "AVER";

            // Sized for the 22-value RF list; the MW list fills only the first 7 entries and
            // leaves the rest 0, so numAttenSteps, not the array length, bounds the graph and
            // measurement loops.
            int [] attenSteps = new int[NUM_CRITICAL_ATTEN_COMBOS];
            int numAttenSteps = fillAttenArray (attenSteps);

            #region Real Time Graph

            mCurves = new List<IXYCurveProperties>();
            this.CreateGraph("Atten Correction Values", out this.mGraph);
            IXYCurveProperties curve;
            // One curve per measured step, labelled by its nominal dB value, for example Atten
            // 55dB.
            for (int curveNum = 0; curveNum < numAttenSteps; curveNum++)
            {
                curve = this.CreateCurve("Atten " + attenSteps[curveNum] + "dB");
                this.mCurves.Add(curve);
                this.GraphingService.PlotCurveOnGraph(this.mGraph, curve);
            }
            #endregion

            // Calibrate the Xcal values. . The Atten corrections will also be
            // calculated here.
            returnStatus = calCriticalAttenuations (attenSteps, numAttenSteps,
                mFreqIndexArray, mLowXcalData,
                mFreqIndexArray.Count, MaxFrequency_hz,
                SpecAnalyzerMeasObj);

            // Written whether the measurement passed, failed or was aborted; positions the loop
            // never reached stay 0.
            MxgUtilities.writeArrayToFile("RF: RF CHAIN INDEX", "LOW XCAL DATA", mFreqIndexArray, mLowXcalData, true); 
            IncrementProgress();

            // Fill RF: ATTEN nDB static arrays
            if (!base.AbortRequested && Status != PrimaryOutcome.FAIL)
            {
                // RF models get derived high steps, a selection table, VMAX/VMIN and a low-noise
                // array; MW models get derived steps, a selection table and VMAX/VMIN only.
                if (MxgUtilities.isRf(mDut))
                {
                    // Must follow calCriticalAttenuations: it reads rows 11 to 19 of
                    // mAttenCorrections filled there and writes rows 20 to 26, most of which
                    // Dump2PADB reports later.
                    calculateAndStoreAttenCalValues(mFreqIndexArray, xcalDataPMCorr, 
                            attenSteps, 
                            freqIndexArrayCount, MaxFrequency_hz);

                    // Reads only rows 0 to 19 of mAttenCorrections, so it sees the measured values
                    // and the DUT-seeded rows 0 and 1 but none of the derived rows.
                    fillVmaxVminArrays();
                    // Runs after fillVmaxVminArrays, which has just written the RF: ALC VMAX array
                    // that this step reads by name.
                    fillLowNoiseArrays();
                }
                else
                {
                    // Reads the MW step arrays back from the DUT through getAtten, so it depends
                    // on the values writeAtten stored during measurement rather than on
                    // mAttenCorrections.
                    calculateAndStoreMWAttenCalValues(mFreqIndexArray, xcalDataPMCorr,
                        attenSteps,
                        freqIndexArrayCount, MaxFrequency_hz);

                    // Reads the step arrays from the DUT after the derived MW steps were written,
                    // so transitions involving steps 15 to 23 use the derived values.
                    fillMWVmaxVminArrays();
                }
                IncrementProgress();
                // Reached only without abort or failure, so PADB results are not written for a
                // failed run.
                Dump2PADB();
            }
            IncrementProgress();

            /************************* Clean-up **************************************************/

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, "\n");

            // An abort takes precedence over PASS or FAIL and skips the flush, so nothing from
            // this run is flushed to NVRAM.
            if ( base.AbortRequested )
            {
                sMessage = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, sMessage);
                Status = PrimaryOutcome.ERROR;
            }
            else if(Status == PrimaryOutcome.PASS)
            {
                sMessage = "FLUSHing the calibration array from RAM to NVRAM.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, sMessage);
                mDut.FlushCal();
                // mCalFlushed tells UserCleanup to flush again after it rewrites the band crossing
                // value, so that value is persisted only after a passing run.
                mCalFlushed = true;

                sMessage = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, sMessage);
                mDut.RefreshCals();
               
                Status = PrimaryOutcome.PASS;
                sMessage = "ATTENUATOR CAL --> PASSED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, sMessage);
            }
            else
            {
                // Any FAIL from the measurement or check code ends here; the per-step values
                // written during measurement are left unflushed.
                Status = PrimaryOutcome.FAIL;
                sMessage = "ATTENUATOR CAL --> FAILED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, sMessage);
            }


            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFO, "\n");

            this.IncrementProgress();
            return Status;


        }

        /// <summary>
        /// Runs after UserRun whatever its outcome. The DUT is reset and the analyzer preset before
        /// the band crossing is rewritten, and CalibrationEnd closes the pairing begun in UserSetup
        /// before the base cleanup runs.
        /// </summary>
        protected override void UserCleanup()
        {
            // Just to make sure that we are not SRQ-ing a test_com_error
            mDut.OperationComplete();
            mDut.Reset();
            mSA.Preset();

            // NOTE: Set the Opamp band crossing to its default value
            mDut.WriteCal("RF: RF BANDCROSS", 2, 5000.0);
            if (mCalFlushed)
                mDut.FlushCal();

            CalibrationEnd ();

            base.UserCleanup();

        }

 
        /// <summary>
        /// Presets the analyzer and configures a 1 GHz, 10 MHz-span measurement so that SetupMeas
        /// can apply the measurement object's settings, then switches to a single zero-span sweep
        /// with a band marker. The parameter shadows the mSAMeas field, so SetupMeas runs on the
        /// object the caller passes. The returned flag starts true and gates the whole
        /// configuration block.
        /// </summary>
        private bool setupSaForAdjustment ( SpecAnalyzerMeas mSAMeas )
        {
            bool isSaSetupSuccessful = true;
            bool bSAPreampOnState = false;
            bool bSAInternalRefState = true;
            bool bSAInternalRefOutState = true;

            string sIdn = "";

            double dSAFrequency_MHz = 1000;
            double dSAFrequencySpan_MHz = 10;
            double dSAReferenceLevel_dBm = 0.0;
            double dSAResolutionBandwidth_MHz = 0.1;
            double dSASweepTime_s = 0.01;
            int iSAAttenuation_dB = 20;

            int iSANumAverages = 0;
            int iSASweepNumPoints = 8192;

            sIdn = mSA.FWRev;

            if (isSaSetupSuccessful)
            {
                mSA.InstrumentPreset ();
                mSA.Align ("OFF");
                mSA.OperationComplete ();

                mSA.Frequency_MHz = dSAFrequency_MHz;
                mSA.FrequencySpan_MHz = dSAFrequencySpan_MHz;
                mSA.ReferenceLevel_dBm = dSAReferenceLevel_dBm;
                mSA.ResolutionBandwidth_MHz = dSAResolutionBandwidth_MHz;
                mSA.Attenuation_dB = iSAAttenuation_dB;
                mSA.SweepTime_s = dSASweepTime_s;
                mSA.SweepNumPoints = iSASweepNumPoints;
                mSA.NumAverages = iSANumAverages;

                mSA.PreampOnState = bSAPreampOnState;
                mSA.InternalReferenceState = bSAInternalRefState;
                mSA.InternalReferenceOutState = bSAInternalRefOutState;
                mSAMeas.SetupMeas ();

                mSA.FrequencySpan_MHz = 0;
                mSA.SweepContinuousState = false;
                mSA.MarkerFunction = "Band";
                // In zero span the marker band is in time: 0.01 s / 20 = 0.5 ms to 0.01 s × 0.95 =
                // 9.5 ms, which leaves out the first and last 5 % of each sweep.
                mSA.MarkerSetBand (dSASweepTime_s/20, dSASweepTime_s*0.95);
            }

            return isSaSetupSuccessful;
        }

        /// <summary>
        /// Fills the caller's array with the nominal dB values to measure and returns how many are
        /// valid. RF lists hold 22 values from 10 to 115 dB in 5 dB steps (step indices 2 to 23);
        /// MW lists hold 15, 25, 35, 45, 55, 65 and 85 dB. The list must be ascending with 55 ahead
        /// of every higher value, because the 55 dB reading sets the crosscal used by the steps
        /// above it.
        /// </summary>
        private int fillAttenArray ( int[] attenuationValue )
        {
            int attenStep = 0;
            int numAttenSteps = 0;

            if (MxgUtilities.isRf(mDut))
            {
                // set up a list of atten combo settings to be calibrated
                for (; attenStep < NUM_CRITICAL_ATTEN_COMBOS; attenStep++)
                {
                    attenuationValue[attenStep] = 10 + attenStep * 5;
                    numAttenSteps++;
                }
                attenuationValue[attenStep - 1] = 115; // last attenStep is 115 dB
            }
            else
            {
                // set up a list of atten combo settings to be calibrated
                attenuationValue [attenStep++] = 15;
                attenuationValue [attenStep++] = 25;
                attenuationValue [attenStep++] = 35;
                attenuationValue [attenStep++] = 45;
                attenuationValue [attenStep++] = 55;
                attenuationValue [attenStep++] = 65;
                attenuationValue [attenStep++] = 85;
                numAttenSteps = attenStep;
            }

            return numAttenSteps;
        }

        /// <summary>
        /// Measures each critical step's correction at each calibration frequency from 3 MHz up to
        /// the DUT maximum. Each frequency starts with a reading at the 5 dB reference step, turned
        /// into an estimated 0 dB level; a step's correction is that level minus its nominal dB
        /// minus its reading. From 55 dB up the readings are taken with the ALC DAC shifted down,
        /// and the measured level drop (the low crosscal) is added back. Results go to the DUT
        /// through writeAtten and into mAttenCorrections; faults set Status.
        /// </summary>
        private bool calCriticalAttenuations ( int[] attenuationValue, 
            int numAttenSteps,
            List<double> freqIndexArray, 
            List<double> lowXcalData,
            int numberOfArrayElements ,
            double dutMaxFrequencyHz, 
            SpecAnalyzerMeas SpecAnalyzer_MeasObj )
        {

            double freqIndex = 0;
            double lastIndex = 0;
            double tcMaxV = 0;
            double SA_power_array = 0;
            double lastSA_power_array = 0;
            double highMeasurement = 999;
            double SA_power;
            double SA_powerDelta;
            double highXcalValue = 0;
              double lowXcalValueScalar = 0;
            double freq_MHz = 0;

            double attenError = 0;


            double refDacPercent = 0;
            double tcDac = 0;

            // Both constants are 5, so the reference is step 5 dB: staticAttenuation is 5 and
            // ptrStaticAttenArray is 5 / 5 = 1, the same row UserSetup seeded from the DUT's 5 dB
            // array.
            int static_Atten_step = MxgUtilities.isRf(mDut) ? CROSSCAL_ATTEN_STEP : MW_CROSSCAL_ATTEN_STEP;
            int staticAttenuation = static_Atten_step >= 0 ? static_Atten_step : 0;
            int ptrStaticAttenArray = static_Atten_step >= 0 ? static_Atten_step / 5 : static_Atten_step;

            int cnt_Atten_step = 0;
            int failFlag = 0;
            int failFlagCounter = 0;
            string sMessage = "";
            List<double> refDAC_midV_power = new List<double>();
            List<double> refDAC_midV_analog = new List<double>();
            List<double> refVidV_atRfBand = new List<double>();
            List<double> refAtten_dBCorrection = new List<double>();
            bool returnStatus = true;

            // Allowed correction range: -2 to 2 dB on MW models, 5 to 25 dB on all others; a value
            // outside it sets FAIL.
            double pmcom_high = MxgUtilities.isMw(mDut) ? 2 : 25;
            double pmcom_low = MxgUtilities.isMw(mDut) ? (-2) : 5;

            // The preamp is used only for readings at 55 dB and above whose frequency lies in this
            // range; preampOn then lowers the averaging count.
            double preampMinFreq_MHz = mSA.PreampMinFreq_MHz;
            double preampMaxFreq_MHz = mSA.PreampMaxFreq_Mhz;
            bool preampOn = false;

            #region prepare SA:
            // Starting values: lastSA_power_array is still 0 here, so the reference level is 2 dBm
            // and the DUT is set to 0 dBm at 1 GHz before its output is enabled.
            mSA.PreampOnState = false;
            mSA.Frequency_MHz = 1000;
            mSA.ResolutionBandwidth_MHz = .001;
            mSA.ReferenceLevel_dBm = lastSA_power_array + 2;
            mSA.Attenuation_dB = 10;
            mSA.FrequencySpan_MHz = 0;
            mSA.NumAverages = 0;
            #endregion
            mDut.Frequency_MHz = 1000;
            mDut.Amplitude_dBm = lastSA_power_array;
            mDut.RFState = true;

            #region initial read of Ref DAC setting arrays:
            // RF models read the unlevel array that sets the shifted DAC value; MW models read no
            // such array and take that value from the analog midV array. Both read the reference
            // correction array at step ptrStaticAttenArray.
            if (MxgUtilities.isRf(mDut))
            {
                //turn off digital modulation during testing to ensure Ref DAC setting is used
                mDut.DigModState = false;

                refDAC_midV_power = base.GetCalArrayForRead("RF: ALC REF DAC MIDV POWER");
                refDAC_midV_analog = base.GetCalArrayForRead("RF: ALC REF DAC MIDV ANALOG");

                refVidV_atRfBand = base.GetCalArrayForRead("RF: ALC REF UNLEVEL");
                refAtten_dBCorrection = base.GetCalArrayForRead(MxgUtilities.getAttenArrayName(mDut, ptrStaticAttenArray));
            }
            else
            {
                refDAC_midV_power = base.GetCalArrayForRead("MW: ALC REF DAC MIDV POWER");
                refDAC_midV_analog = base.GetCalArrayForRead("MW: ALC REF DAC MIDV ANALOG");
                refAtten_dBCorrection = base.GetCalArrayForRead(MxgUtilities.getAttenArrayName(mDut, ptrStaticAttenArray));
            }
            #endregion

            MiscUtils.sleep(500);

            // only go above lf premix.
            int cc = 0;
            // Frequencies below 3 MHz are skipped. cc is the shared index into the frequency, DAC,
            // correction and crosscal arrays, and it only advances at the end of a pass.
            while(freqIndexArray[cc] < 3e6)
                cc++;

            // For each of the calibration frequencies perform the following
            do
            {
                // An abort leaves before any setting changes for the next frequency; the loop
                // condition checks it as well.
                if (base.AbortRequested)
                    break;

                // The 55 dB branch of the previous frequency turned on the preamp, set 0 dB
                // attenuation and narrowed RBW, so the reference reading needs these restored.
                mSA.PreampOnState = false;
                mSA.Attenuation_dB = 10;
                mSA.ResolutionBandwidth_MHz = 0.001;
                mSA.NumAverages = 0;

                //make sure Attenuator is set to ref, specific reference dac setting is loaded
                freqIndex = freqIndexArray[cc];

                //Select value of ALC Ref Dac for the low xcal measurement
                if (MxgUtilities.isRf(mDut))
                    refDacPercent = refVidV_atRfBand[cc] - 4000;
                else
                    refDacPercent = refDAC_midV_analog[cc] + 9000;

                // Source and analyzer are tuned together. The expected reference reading is the
                // midV power minus the 5 dB reference: for example, a midV power of 12 dBm gives 7
                // dBm and a reference level of 9 dBm.
                mDut.Frequency_MHz = freqIndex / 1.0e6;
                mSA.Frequency_MHz = freqIndex / 1.0e6;
                lastSA_power_array = refDAC_midV_power[cc] - staticAttenuation;

                // Selects the 5 dB reference step; on RF models the same step value also sets the
                // TC DAC below.
                MxgUtilities.attenControl(mDut, static_Atten_step);

                if (MxgUtilities.isRf (mDut))
                {
                    tcDac = MxgUtilities.SetTCDac (mDut, cc, static_Atten_step);
                    // The ALC reference DAC is forced to the midV analog value so the output
                    // matches the recorded midV power; the 55 dB branch overwrites it for the rest
                    // of this frequency.
                    mDut.WriteLatch("RF: ALC_REF_DAC", (int) refDAC_midV_analog[cc]);
                }
                else
                    mDut.WriteLatch ("MW: ALC_LVL_DAC", (int) refDAC_midV_analog[cc]);

                // Sending *OPC? and reading the reply blocks until the DUT has applied the latch
                // writes, before the analyzer measures.
                MiscUtils.sleep(1);
                mDut.WriteDevice("*OPC?");
                string retString1 = mDut.ReadDevice();

                // Extra settling time for the lowest frequencies
                if (freqIndex < 5.0e6)
                    MiscUtils.sleep(500);

                // Make the reference measurement
                mSA.ReferenceLevel_dBm = lastSA_power_array + 2;

                mSA.OperationComplete();

                SA_power = SpecAnalyzer_MeasObj.MakeMeas ();

                // Second measurement for the 3.6-4 GHz range
                if ( (freqIndex > 3.6e9) && (freqIndex < 4.0e9) )
                {
                    // Only the reading taken after the 10 s wait is kept.
                    MiscUtils.sleep (10000);
                    SA_power = SpecAnalyzer_MeasObj.MakeMeas ();
                }

                // Refers the reading to 0 dB. For example, a reading of -5.3 dBm with the 5 dB
                // reference and a stored correction of 0.2 dB gives -5.3 + 5 + 0.2 = -0.1 dBm, the
                // level every step below is compared against.
                SA_power_array = SA_power + staticAttenuation + refAtten_dBCorrection[cc];

                freq_MHz = freqIndex / 1e6;
                string displayString = "\nIndex: " + cc;
                displayString += string.Format ("\tFreq: {0:f3} MHz\tRef Dac: {1:d}\t    PM meas: {2:f3}",
                    freq_MHz, (int) refDAC_midV_analog[cc], refDAC_midV_power[cc] - staticAttenuation - refAtten_dBCorrection[cc]);
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, displayString);

                displayString = string.Format ("Measured Sa Power: {0:f3}\tRef Atten: {1:d}\tReference correction: {2:f3}",
                    SA_power, staticAttenuation, refAtten_dBCorrection[cc]);
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, displayString);

                // A small delay so that the Log table is not corrupted
                MiscUtils.sleep (100);

                displayString = string.Format ("\nnumAttenSteps: {0:d}", numAttenSteps);
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.EXTRA_VERBOSE, displayString);

                displayString = string.Format ("Atten Step #\tAtten\tSA Power\tError\t  TC DAC");
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, displayString);

                // Calibrate the attenuators one index at a time
                for (cnt_Atten_step = 0; cnt_Atten_step < numAttenSteps; cnt_Atten_step++)
                {
                    if (base.AbortRequested)
                        break;

                    if ( Math.Abs(freqIndex - 1000e6) < 1e-5)
                        MiscUtils.sleep (100);//1GHz gets wrong value w/out sleep.

                    // Below 7 GHz only the first 18 atten steps are measured
                    if (freqIndex < 7.0e9 && cnt_Atten_step > 17)
                        break;

                    // With the break above, RF lists measure only steps 2 to 19 (10 to 95 dB)
                    // below 7 GHz, and calculateAndStoreAttenCalValues derives steps 20 to 23
                    // there. MW lists have only 7 entries, so the cut never applies to them.
                    tcMaxV = attenuationValue[cnt_Atten_step];

                    // attenSetting is both the cal array index and the mAttenCorrections row, for
                    // example 55 dB gives 11 and 85 dB gives 17. getAttenLatch returns the RF
                    // latch or the MW index for it.
                    int attenSetting = (int) (tcMaxV / 5);
                    int attenLatch = getAttenLatch (attenSetting);
                    if (MxgUtilities.isRf (mDut))
                    {
                        // On RF models the TC DAC is set for the nominal dB value before the
                        // attenuator latch is written.
                        tcDac = MxgUtilities.SetTCDac (mDut, cc, attenuationValue[cnt_Atten_step]);
                        mDut.WriteLatch ("RF: ATTEN", attenLatch);
                    }
                    else
                        mDut.WriteLatch ("MW: ATTEN", attenLatch);
                    

                    #region Delay for Atten switch to open/close
                    //delay for OPC response.  This is needed to deal with 1-step atten switch issue in rev B 
                    //artesyn. when 0.2 ms delay is used in steadystate gen, the attenuator doesn't switch until
                    //the opc delay has passed.
                    mDut.WriteDevice("*OPC?");
                    string returnStr = mDut.ReadDevice();
                    #endregion

                    // Set up the attenuator
                    if (tcMaxV < 55)
                    {
                        // Analyzer settings are restored on every step because the 55 dB path
                        // changes attenuation, RBW, sweep time and averaging. The reference level
                        // tracks the expected reading, midV power minus nominal dB, plus 2 dB.
                        mSA.Attenuation_dB = 10;

                        // Read the Ref DAC value
                        lastSA_power_array = refDAC_midV_power[cc] - tcMaxV;

                        // Set the reference level and attenuation
                        mSA.ReferenceLevel_dBm = lastSA_power_array + 2;
                        mSA.ResolutionBandwidth_MHz = 0.001;
                        mSA.NumAverages = 0;

                        mSA.SweepTime_s = 0.01;
                        mSA.OperationComplete ();
                        // Measure the SA
                        SA_power = SpecAnalyzer_MeasObj.MakeMeas ();

                        // The DUT stays at its reference DAC level below 55 dB. Example: a 0 dB
                        // level of -0.1 dBm, a 20 dB step and a reading of -30.1 dBm give -0.1 -
                        // 20 + 30.1 = 10.0 dB.
                        attenError = SA_power_array - tcMaxV - SA_power;
                    }
                    else
                    {
                        // For the 55 dB attenuator setting we get interference from the source's AM
                        // Measure the high level, then shift down and measure again

                        if (tcMaxV == 55)  // This is the xcross value measurement path
                        {
                            // Only the 55 dB step measures the crosscal. It reads first at the
                            // reference DAC level with normal RBW and no preamp, then at the
                            // shifted level after the DAC write below and a narrower RBW (the
                            // wider value on single-loop uWave models).
                            mSA.ResolutionBandwidth_MHz = 0.001;
                            mSA.PreampOnState = false;

                            mSA.OperationComplete ();
                            highXcalValue = SpecAnalyzer_MeasObj.MakeSettledMeas (.020, 50);
                            mSA.ResolutionBandwidth_MHz = (mDut.IsSingleLoop == true & mDut.IsuWave == true ? 0.00003d : 0.00001d);

                            // The preamp is enabled only when the frequency in MHz lies inside the
                            // analyzer's preamp range. preampOn keeps that choice for the higher
                            // steps of this frequency.
                            if ((freqIndex / 1e6 <= preampMaxFreq_MHz) &&
                                (freqIndex / 1e6 >= preampMinFreq_MHz))
                            {
                                mSA.PreampOnState = true;
                                MiscUtils.sleep (100);
                                preampOn = true;
                            }
                            else
                                preampOn = false;

                            // The DAC shift stays in effect for every later step at this
                            // frequency, so readings from 60 dB up are taken at the shifted level.
                            if ( MxgUtilities.isRf(mDut) )
                                mDut.WriteLatch ("RF: ALC_REF_DAC", (int) refDacPercent);
                            else
                                mDut.WriteLatch ("MW: ALC_LVL_DAC", (int) refDacPercent);

                            
                            // Longer sweep and no input attenuation for the shifted, lower-level
                            // readings. The 10 dB attenuation and 10 ms sweep come back at the
                            // next step below 55 dB.
                            mSA.SweepTime_s = 0.05;
                            mSA.Attenuation_dB = 0;
                            mSA.OperationComplete ();

                            // More settling time when the previous low xcal did not settle
                            if (failFlag != 0)
                                MiscUtils.sleep (500);

                            // The crosscal is the drop caused by the DAC shift. For example, a
                            // high reading of -48.2 dBm and a low reading of -60.5 dBm give 12.3
                            // dB.
                            lowXcalValueScalar = SpecAnalyzer_MeasObj.MakeSettledMeas (0.020, 50);
                            SA_power = lowXcalValueScalar;
                            lowXcalData [cc] = highXcalValue - lowXcalValueScalar;
                            displayString = string.Format (
                                "HighMeas: {0:f4}\tLowMeas: {1:f4}\tLowXcal: {2:f4}\tLow Ref Dac: {3:d}", 
                                highXcalValue, lowXcalValueScalar, lowXcalData [cc], 
                                    Convert.ToInt32 (refDacPercent));
                            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, displayString);
                        }

                        // Expected reading at the shifted level is midV power minus nominal dB
                        // minus crosscal, for example 12 - 70 - 12.3 = -70.3 dBm, with the
                        // reference level set 5 dB above it.
                        lastSA_power_array = refDAC_midV_power[cc] - tcMaxV - lowXcalData[cc];
                        mSA.ReferenceLevel_dBm = lastSA_power_array + CROSSCAL_ATTEN_STEP;
                        mSA.ResolutionBandwidth_MHz = (mDut.IsSingleLoop && mDut.IsuWave ? 0.00003D : 0.00001D);

                        // Averaging follows the expected level: none above -85 dBm, 2 with the
                        // preamp, and without it 10 below -100 dBm or above 20 GHz, otherwise 5.
                        if (lastSA_power_array > -85)
                        {
                            mSA.NumAverages = 0;
                        }
                        else
                        {
                            if (!preampOn)
                            {
                                // Low levels without preamp need more averages
                                if ( (lastSA_power_array < -100) || (freqIndex > 20e9) )
                                    mSA.NumAverages = 10;
                                else
                                    mSA.NumAverages = 5;
                                
                            }
                            else
                            {
                                mSA.NumAverages = 2;
                            }
                        }

                        mSA.OperationComplete ();
                        SA_power = SpecAnalyzer_MeasObj.MakeMeas ();

                        // Adding the crosscal back puts the result on the same scale as below 55
                        // dB. With a 0 dB level of -0.1 dBm, a 70 dB step, a reading of -92.4 dBm
                        // and a crosscal of 12.3 dB, the correction is -0.1 - 70 - (-92.4 + 12.3)
                        // = 10.0 dB.
                        attenError = SA_power_array - tcMaxV - (SA_power + lowXcalData [cc]);
                    }

                    // Write to the calibration array
                    writeAtten ( attenSetting, (float) attenError, cc);
                    // The derivation, VMAX/VMIN and PADB steps read this copy instead of the DUT.
                    // The writeAtten call above passes the value narrowed to float, while this
                    // copy keeps the double.
                    mAttenCorrections[attenSetting][cc] = attenError;
                    //ATTEN CAL2 GRAPH
                    GraphingService.AddPointToCurve(mGraph, mCurves[cnt_Atten_step], freqIndex/1.0e6, attenError);
                    // Print results to the log...
                    displayString = "   {0:d}\t\t{1:d}\t{2,8:0.000}  {3,8:0.000}\t  {4:d}";

                    object[] parameters = new object[5];
                    parameters[0] = cnt_Atten_step;
                    parameters[1] = attenuationValue[cnt_Atten_step];
                    parameters[2] = SA_power;
                    parameters[3] = attenError;
                    parameters[4] = (int)tcDac;

                    displayString = string.Format (displayString, parameters);
                    LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, displayString);

                    // store in the new SA measurement for the next comparison
                    SA_powerDelta = Math.Abs (SA_power - highMeasurement);

                    if (SA_powerDelta < 0.15)
                    {
                        // Take a second measurement
                        highMeasurement = SpecAnalyzer_MeasObj.MakeMeas ();
                    }

                    highMeasurement = SA_power;

                    // Marks the run FAIL but keeps measuring unless ReturnImmediatelyUponFailure
                    // is set.
                    if (attenError > pmcom_high || attenError < pmcom_low)
                    {
                        displayString = "Freq: {0:f}  Atten: {1:d}\tSA Power: {2,8:0.000}\terror: {3,8:0.000}\tTC Dac: {4:d}";

                        parameters = new object[5];
                        parameters[0] = freqIndex;
                        parameters[1] = attenuationValue[cnt_Atten_step];
                        parameters[2] = SA_power;
                        parameters[3] = attenError;
                        parameters[4] = (int)tcDac;

                        displayString = string.Format (displayString, parameters);
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, displayString);

                        sMessage = string.Format ("{0}\n{1}\n",
                            "********** FAIL: The attenuator correction was outside the limits.  This DUT will FAIL",
                            "This Atten has too much or too little loss, something is wrong with it!");
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, sMessage);
                        Status = PrimaryOutcome.FAIL;
                    }

                    // failFlag is only valid at atten step 55
                    if (tcMaxV == 55)
                    {
                        // At 55 dB, SA_power is the second reading taken in the same shifted state
                        // as lowXcalValueScalar. A gap over 0.1 dB means the level had not
                        // settled, and the frequency is repeated.
                        if (Math.Abs(lowXcalValueScalar - SA_power) > 0.1)
                        {
                            sMessage = string.Format ("{0}\n{1}\n",
                                "Error: The 55 dB atten step and the low xcal differ by more than .1 dB. ",
                                "This indicates that the power is not settling as it should after the Xcal");
                            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, sMessage);

                            failFlag = 1;
                        }
                        else
                        {
                            failFlag = 0;
                            failFlagCounter = 0;
                        }
                    }
                } // End of cnt_Atten_step = 0 to numAttenSteps calibrations

                // A settled frequency advances cc. An unsettled one is retried once: the first
                // failure sets failFlagCounter to 1 and keeps cc; a second sets it to 2, marks
                // FAIL and advances. Only a settled 55 dB reading clears the counter, so after a
                // double failure the next unsettled frequency fails at once.
                if (failFlag != 0)
                {
                    failFlagCounter++;
                }
                else
                {
                    cc++;
                }

                if (failFlagCounter > 1)
                {
                    sMessage = "The Low XCal failed twice! This Test will FAIL\n";
                    LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, sMessage);
                    Status = PrimaryOutcome.FAIL;
                    cc++;
                }

                this.IncrementProgress();

                #region pass/fail checks each cal frequency:

                // Once cc exceeds 13, each of the first 18 step values is compared between the two
                // most recently advanced frequencies (cc-1 and cc-2), using what the DUT stored. A
                // change over 2 dB fails the run; for example, 3.1 then 5.4 dB at step 11 differ
                // by 2.3 and fail.
                if (cc > 13)
                {
                    // Check that the adjusted corrections do not vary too much:
                    for (int i = 0; i < NUM_CRITICAL_ATTEN_COMBOS_UNDER_5_5GHZ; i++)
                    {
                        double refAttenDelta = getAtten (attenuationValue[i] / CROSSCAL_ATTEN_STEP, cc - 1);
                        double refAtten = getAtten (attenuationValue[i] / CROSSCAL_ATTEN_STEP, cc - 2);

                        attenError = Math.Abs (refAttenDelta - refAtten);

                        // Check the error and return value.
                        if (attenError > 2)
                        {
                            Status = PrimaryOutcome.FAIL;

                            sMessage = string.Format ("{0}{1}{2}\n{3}", "For atten step= ",
                                attenuationValue[i], "dB,  Last Freq's correction differs by > 2 dB This test will now FAIL",
                                "Adjacent cal freq's atten correction should not vary this much, something is wrong with this atten!");

                            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, sMessage);

                            sMessage = "Atten Step: " + attenuationValue[i].ToString () + "Delta correction: " + attenError.ToString ();
                            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, sMessage);
                        }
                    }
                }
                #endregion

                #region Single Measurement vs. Return Immediately
                // With ReturnImmediatelyUponFailure set, any FAIL ends the loop after this
                // frequency; UserRun then skips the derivation and reports FAIL.
                if (Status == PrimaryOutcome.FAIL)
                {
                    if (this.ReturnImmediatelyUponFailure == true)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.INFO, "Attenuator Cal --> FAILED:  Return Immediately Upon Failure Flag is set.  Test will now abort!");
                        break;
                    }
                }
                #endregion

                // Updated only after a settled frequency, so a repeat of the same frequency still
                // differs from lastIndex and passes the loop test below.
                if (failFlag == 0)
                    lastIndex = freqIndex;

                // Get the next frequency in the array
                freqIndex = cc < numberOfArrayElements ? freqIndexArray[cc] : freqIndex;

            } while (Math.Abs(freqIndex - lastIndex) > 1.0e-3 && cc < numberOfArrayElements 
                 && freqIndex <= dutMaxFrequencyHz && !base.AbortRequested);

            // The loop also ends when the next entry equals the last settled frequency within 1
            // mHz, which stops it at repeated trailing entries. The returned flag is never cleared
            // in this method; the outcome is carried by Status.
            return returnStatus;
        }


        /// <summary>
        /// Write a calibration value to a specified array index
        /// </summary>
        /// <param name="arrayNum">array number to write to</param>
        /// <param name="value">value to write</param>
        /// <param name="index">array index to write to</param>
        private void writeAtten(int arrayNum, double value, int index)
        {
            // Writes one element of the per-step cal array that getAttenArrayName names; arrayNum
            // is the 5 dB step index (11 for 55 dB) and index is the frequency position.
            mDut.WriteCal(MxgUtilities.getAttenArrayName(mDut,arrayNum), index, value);
        }

        /// <summary>
        /// Read a calibration value from a specified array index
        /// </summary>
        /// <param name="arrayNum">array number to read from</param>
        /// <param name="index">array index to read from</param>
        /// <returns>calibration value</returns>
        private double getAtten(int arrayNum, int index)
        {
            double readValue=0;

            // Reads the value back from the DUT rather than from mAttenCorrections; the
            // adjacent-frequency check and the MW derivation both rely on this.
            readValue = mDut.ReadCal(MxgUtilities.getAttenArrayName(mDut, arrayNum), index);

            return readValue;

        }


        /// <summary>
        /// Maps a step index (-1 to 26) to the value written to the attenuator: the latch code on
        /// RF models, the index on MW models. Unlisted steps fall back to the step-0 values, and
        /// steps 23 to 26 share one MW index.
        /// </summary>
        private int getAttenLatch(int attenStep)
        {
            // Compute decimal latch value for this attenStep
            int latch, index;  
            switch(attenStep)
            {
                case -1: latch = 254; index=0; 
                    break;
                case 0 : latch = 255; index=0; 
                    break;
                case 1 : latch = 253; index=1; 
                    break;
                case 2 : latch = 125; index=2; 
                    break;
                case 3 : latch = 249; index=3; 
                    break;
                case 4 : latch = 121; index=8; 
                    break;
                case 5 : latch = 185; index=9; 
                    break;
                case 6 : latch = 57;  index = 10;
                    break;
                case 7 : latch = 233; index = 11; 
                    break;
                case 8 : latch = 105; index=16; 
                    break;
                case 9 : latch = 169; index=17; 
                    break;
                case 10: latch = 41;  index=18; 
                    break;
                case 11: latch = 217; index=19; 
                    break;
                case 12: latch = 89;  index=24; 
                    break;
                case 13: latch = 153; index=25; 
                    break;
                case 14: latch = 25;  index=26; 
                    break;
                case 15: latch = 201; index=27; 
                    break;
                case 16: latch = 73;  index=20; 
                    break;
                case 17: latch = 137; index=21; 
                    break;
                case 18: latch = 9;   index=22; 
                    break;
                case 19: latch = 209; index=23; 
                    break;
                case 20: latch = 81;  index=28; 
                    break;
                case 21: latch = 145; index=29; 
                    break;
                case 22: latch = 17;  index=30; 
                    break;
                case 23: latch = 193; index=31; 
                    break;
                case 24: latch = 65;  index=31; 
                    break;
                case 25: latch = 129; index=31; 
                    break;
                case 26: latch = 1;   index=31; 
                    break;
                default: latch = 255; index=0; 
                    break;
            }
            return MxgUtilities.isRf(mDut) ? latch : index;
        }

        /// <summary>
        /// Derives the corrections of the 100 dB to 130 dB atten steps from the 95 dB step
        /// plus the measured increments above the 55 dB step, then fills the
        /// RF: ATTEN SELECTION array with the latch of the atten step that best matches
        /// each power selection index at each calibration frequency.
        /// </summary>
        private void calculateAndStoreAttenCalValues(List<double> freqIndexArray, List<double> xcalDataPMCorr, 
            int[] attenuationValue, int numberOfArrayElements, 
            double dutMaxFrequencyHz)
        {
            int freq_index = 0;
            int startIndex;
            int cnt_atten1 = 0;
            int cnt_atten2 = 0;
            int desiredAttenStep = 0;
            int lowerAttenStep1 = 0;
            int lowerAttenStep2 = 0;
            int upperAttenStep = 0;
            int attenStepMax = 0;
            int latch = 0;
         
            double freq = 0;
            double previousFreq = 0;
            double i_2ndep = 0;
            double tc_max_power = 0;
            double diff_v = 0;
            double bypassDiff = 0;
            double attenCorrection = 0;
            double attenError = 0;
            double attenErrorCurrent = 0;
            double attenErrorLower1 = 0;
            double attenErrorLower2 = 0;
            double attenErrorUpper = 0;
            double atten_55dB_Power = 0;
            double atten_60dB_Power = 0;
            double atten_65dB_Power = 0;
            double atten_70dB_Power = 0;
            double atten_75dB_Power = 0;
            double atten_80dB_Power = 0;
            double atten_85dB_Power = 0;
            double atten_90dB_Power = 0;
            double atten_95dB_Power = 0;
            double delta_5dB = 0;
            double delta_10dB = 0;
            double delta_15dB = 0;
            double delta_20dB = 0;
            double delta_25dB = 0;
            double delta_30dB = 0;
            double delta_35dB = 0;
            string displayMessage = "";

            List<double> refAttenBypass = new List<double>();
            List<double> refAtten_dBCorrection = new List<double>();
            List<double> attenSelections = new List<double>();
            List<double> refDAC_midV_power = new List<double>();

            // The 0 dB array is the baseline subtracted when estimating each frequency's maximum
            // power; the bypass array is used only when the requested power lies above that
            // maximum.
            refAttenBypass = base.GetCalArrayForRead("RF: ATTEN BYPASS");
            refAtten_dBCorrection = base.GetCalArrayForRead("RF: ATTEN 0DB");

            // Find the starting Freq to begin the calculations
            while (freqIndexArray[freq_index] < 3e6)
                freq_index++;

            // startIndex is the first frequency at or above 3 MHz, the same start as the
            // measurement loop, and it bounds the selection loop below.
            freq = freqIndexArray[freq_index];
            startIndex = freq_index;

            // Goto each frequency and set the Attenuator Corrections.
            // Stop at maximum frequency of the DUT
            // Stop at the end of the freq array (the last non-zero frequency).
            do
            {
                // Rows 11 to 19 hold the 55 to 95 dB corrections; each delta is a higher step's
                // correction minus the 55 dB correction.
                atten_55dB_Power = mAttenCorrections[11][freq_index];
                atten_60dB_Power = mAttenCorrections[12][freq_index];
                atten_65dB_Power = mAttenCorrections[13][freq_index];
                atten_70dB_Power = mAttenCorrections[14][freq_index];
                atten_75dB_Power = mAttenCorrections[15][freq_index];
                atten_80dB_Power = mAttenCorrections[16][freq_index];
                atten_85dB_Power = mAttenCorrections[17][freq_index];
                atten_90dB_Power = mAttenCorrections[18][freq_index];
                atten_95dB_Power = mAttenCorrections[19][freq_index];

                delta_5dB = atten_60dB_Power - atten_55dB_Power;
                delta_10dB = atten_65dB_Power - atten_55dB_Power;
                delta_15dB = atten_70dB_Power - atten_55dB_Power;
                delta_20dB = atten_75dB_Power - atten_55dB_Power;
                delta_25dB = atten_80dB_Power - atten_55dB_Power;
                delta_30dB = atten_85dB_Power - atten_55dB_Power;
                delta_35dB = atten_90dB_Power - atten_55dB_Power;

                // The 100 dB to 115 dB steps are only derived below 7 GHz
                if (freq < 7e9)
                {
                    // Example: a 95 dB correction of 3.0, a 55 dB correction of 1.0 and a 60 dB
                    // correction of 1.4 give delta_5dB 0.4, so step 20 (100 dB) becomes 3.4. From
                    // 7 GHz up, steps 20 to 23 keep their measured values.
                    writeAtten(20, atten_95dB_Power + delta_5dB, freq_index);
                    writeAtten(21, atten_95dB_Power + delta_10dB, freq_index);
                    writeAtten(22, atten_95dB_Power + delta_15dB, freq_index);
                    writeAtten(23, atten_95dB_Power + delta_20dB, freq_index);
                    mAttenCorrections[20][freq_index] = atten_95dB_Power + delta_5dB;
                    mAttenCorrections[21][freq_index] = atten_95dB_Power + delta_10dB;
                    mAttenCorrections[22][freq_index] = atten_95dB_Power + delta_15dB;
                    mAttenCorrections[23][freq_index] = atten_95dB_Power + delta_20dB;
                }
                // Steps 24 to 26 are never measured, so they are derived at every frequency.
                writeAtten(24, atten_95dB_Power + delta_25dB, freq_index);
                writeAtten(25, atten_95dB_Power + delta_30dB, freq_index);
                writeAtten(ATTEN_STEP_MAX, atten_95dB_Power + delta_35dB, freq_index);
                mAttenCorrections[24][freq_index] = atten_95dB_Power + delta_25dB;
                mAttenCorrections[25][freq_index] = atten_95dB_Power + delta_30dB;
                mAttenCorrections[ATTEN_STEP_MAX][freq_index] = atten_95dB_Power + delta_35dB;

                // When the loop ends, freq_index is one past the last processed frequency, and the
                // selection loop uses it as its upper bound.
                freq_index = freq_index + 1;
                previousFreq = freq;
                freq = freqIndexArray[freq_index];
            } while (Math.Abs(freq - previousFreq) > 1.0e-9 && freq_index < numberOfArrayElements 
                 && freq <= dutMaxFrequencyHz);


            mDut.WriteDevice("SERV:CAL:REFRESH");

            // Iterate thru Power selection indexes and ALC Ref values
            // and save corresponding attenuation selection values in the
            // RF: ATTEN SELECTION[ATTEN_SELECTION_INDEXES * RF: RF CHAIN INDEX] cal array
            int workable_array_size = mDut.GetCalArraySize("RF: RF CHAIN INDEX");
            // The selection table holds one block per power selection index, each with one entry
            // per chain index position. The block count is the size ratio, for example 36000 / 200
            // = 180 blocks.
            int attendSelectArraySize = mDut.GetCalArraySize("RF: ATTEN SELECTION");
            refDAC_midV_power = base.GetCalArrayForRead("RF: ALC REF DAC MIDV POWER");
            attenSelections = base.GetCalArrayForRead("RF: POWER SELECTION INDICES");
            // Only the first stored index is read; the loop below steps the power index by 1 from
            // it.
            double ii = attenSelections[0];

            int atten_selection_repeat;

            // A chain index array of 100 or fewer entries is treated as a failed read. The method
            // logs and returns with the selection table unchanged, though the derived step
            // corrections are already written.
            if (workable_array_size > 100)
                atten_selection_repeat = attendSelectArraySize / workable_array_size;
            else
            {
                displayMessage = "Error Unable to get the RF: RF CHAIN INDEX array from the unit";
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.EXTRA_VERBOSE, displayMessage);
                return;
            }

            // For example, a first index of -20 and 180 blocks give power indices -20 to 159.
            double max_ii = ii + atten_selection_repeat - 1;
            cnt_atten2 = 0;

            for (i_2ndep = ii; i_2ndep <= max_ii; i_2ndep++)
            {
                // Covers only the frequencies processed above; entries outside startIndex to
                // freq_index - 1 keep their previous contents.
                for (cnt_atten1 = startIndex; cnt_atten1 < freq_index; cnt_atten1++)
                {
                    // determine the max power for current power selection index
                    tc_max_power = refDAC_midV_power[cnt_atten1] - refAtten_dBCorrection[cnt_atten1];
                    // diff_v is the attenuation needed to reach the power index. For example, midV
                    // power 14, 0 dB correction 2 and index -8 give (14 - 2) - (-8) = 20 dB.
                    diff_v = tc_max_power - i_2ndep;

                    if (diff_v < 0) // choose between the ref atten and the bypass path
                    {
                        // Above the maximum, step 0 is kept when its shortfall is no larger than
                        // the bypass path's; otherwise step -1 is chosen. For example, a shortfall
                        // of -1.0 against a bypass value of 0.5 picks -1.
                        bypassDiff = refDAC_midV_power[cnt_atten1] - refAttenBypass[cnt_atten1] - i_2ndep;
                        if (Math.Abs(diff_v) <= Math.Abs(bypassDiff))
                            attenStepMax = 0;
                        else
                            attenStepMax = -1;
                    }
                    else
                    {
                        // local optimization around the desired atten step
                        desiredAttenStep = (int) (diff_v / 5);
                        // The quotient is truncated and capped, for example 142 dB gives 28, which
                        // is capped to 26.
                        if (desiredAttenStep > ATTEN_STEP_MAX)
                            desiredAttenStep = ATTEN_STEP_MAX;

                        // A candidate's error is how far its achieved attenuation (5 dB × step
                        // plus its correction relative to the 0 dB correction) misses. For step 4
                        // with correction 2.5, 0 dB correction 2.0 and the numbers above: |12 -
                        // (20 + 0.5 - 8)| = 0.5.
                        attenCorrection = mAttenCorrections[desiredAttenStep][cnt_atten1];
                        attenErrorCurrent = Math.Abs(tc_max_power - (desiredAttenStep * 5 +
                            (attenCorrection - refAtten_dBCorrection[cnt_atten1]) + i_2ndep));

                        // Next lower atten step
                        if (desiredAttenStep > 1)
                        {
                            // A candidate that does not exist gets an error of 999 so it cannot
                            // win; the lower candidates never go below step 1, so step 0 can only
                            // be chosen as the desired step itself.
                            lowerAttenStep1 = desiredAttenStep - 1;
                            attenCorrection = mAttenCorrections[lowerAttenStep1][cnt_atten1];
                            attenErrorLower1 = Math.Abs(tc_max_power - (lowerAttenStep1 * 5 +
                                (attenCorrection - refAtten_dBCorrection[cnt_atten1]) + i_2ndep));
                        }
                        else
                        {
                            attenErrorLower1 = 999;
                        }

                        // Second lower atten step
                        if (desiredAttenStep > 2)
                        {
                            lowerAttenStep2 = desiredAttenStep - 2;
                            attenCorrection = mAttenCorrections[lowerAttenStep2][cnt_atten1];
                            attenErrorLower2 = Math.Abs(tc_max_power - (lowerAttenStep2 * 5 +
                                (attenCorrection - refAtten_dBCorrection[cnt_atten1]) + i_2ndep));
                        }
                        else
                        {
                            attenErrorLower2 = 999;
                        }

                        // Next upper atten step
                        if (desiredAttenStep < ATTEN_STEP_MAX)
                        {
                            upperAttenStep = desiredAttenStep + 1;
                            attenCorrection = mAttenCorrections[upperAttenStep][cnt_atten1];
                            attenErrorUpper = Math.Abs(tc_max_power - (upperAttenStep * 5 +
                                (attenCorrection - refAtten_dBCorrection[cnt_atten1]) + i_2ndep));
                        }
                        else
                        {
                            attenErrorUpper = 999;
                        }

                        // Get the best step of the candidates
                        if (attenErrorLower1 < attenErrorLower2)
                        {
                            // Ties between the two lower candidates go to desired - 2. The desired
                            // step must be strictly better to replace the lower pick, and the
                            // upper step strictly better than the running best.
                            attenError = attenErrorLower1;
                            attenStepMax = lowerAttenStep1;
                        }
                        else
                        {
                            attenError = attenErrorLower2;
                            attenStepMax = lowerAttenStep2;
                        }

                        if (attenErrorCurrent < attenError)
                        {
                            attenError = attenErrorCurrent;
                            attenStepMax = desiredAttenStep;
                        }

                        if (attenErrorUpper < attenError)
                            attenStepMax = upperAttenStep;
                    }

                    // Get the matching Latch value
                    latch = getAttenLatch (attenStepMax);


                    // Write the Attenuation Selection Table...
                    ((ISourceAdjustment) mDut).WriteCal ("RF: ATTEN SELECTION", cnt_atten2 * workable_array_size + cnt_atten1, latch);

                }
                // Each selection entry sits at block × chain size + frequency position, for
                // example block 3, position 10, size 200 gives 610; the value written is the latch
                // from getAttenLatch.
                cnt_atten2++;
            }

         
        }

        /// <summary>
        /// Derives the MW atten step corrections from the measured steps and fills the
        /// MW: ATTEN SELECTION array with the latch of the atten step that best matches
        /// each power selection index at each calibration frequency.
        /// </summary>
        private void calculateAndStoreMWAttenCalValues(List<double> freqIndexArray, List<double> xcalDataPMCorr,
            int[] attenuationValue, int numberOfArrayElements,
            double dutMaxFrequencyHz)
        {
            int cnt_atten1 = 0;
            int cnt_atten2 = 0;
            int desiredAttenStep = 0;
            int attenStepMax = 0;
            int latch = 0;

            double freq = 0;
            double i_2ndep = 0;
            double tc_max_power = 0;
            double attenDelta = 0;
            double attenDelta_option1 = 0;
            double attenDelta_option2 = 0;
            double atten_REF_Power = 0;
            double atten_30dB_Power = 0;
            double atten_45dB_Power = 0;
            double atten_65dB_Power = 0;
            double diff_v = 0;

            List<double> refDAC_midV_power = new List<double>();
            List<double> attenSelections = new List<double>();
            List<double> refAtten_dBCorrection = new List<double>();
            int reference = 0;

            // Unlike the RF derivation, this one starts at frequency index 0 without skipping
            // below 3 MHz, and it takes the measured steps from the DUT.
            refAtten_dBCorrection = base.GetCalArrayForRead("MW: ATTEN 0DB");
            string displayMessage = "";

            freq = freqIndexArray[reference];

            int freq_index = reference;

            // Goto each frequency and set the Attenuator Corrections.
            // Stop at maximum frequency of the DUT
            // Stop at the end of the freq array (the last non-zero frequency).
            do
            {
                // Reads steps 9, 11, 13 and 17 (45, 55, 65 and 85 dB by the 5 dB-per-step rule) as
                // writeAtten stored them during measurement.
                atten_REF_Power = getAtten (9, freq_index);
                atten_30dB_Power = getAtten (11, freq_index);
                atten_45dB_Power = getAtten (13, freq_index);
                atten_65dB_Power = getAtten (17, freq_index);

                attenDelta = atten_30dB_Power - atten_REF_Power;
                attenDelta_option1 = atten_45dB_Power - atten_REF_Power;
                attenDelta_option2 = atten_65dB_Power - atten_REF_Power;

                // Step 15 becomes array 11 + array 13 - array 9, and step 17 is rewritten with its
                // own value. Steps 19, 21 and 23 add the 11 and 13 increments over 9 to step 17.
                // Example: 9 = 1.0, 11 = 1.5, 13 = 2.0 and 17 = 3.0 give 15 = 2.5, 19 = 3.5, 21 =
                // 4.0 and 23 = 4.5.
                writeAtten(15, atten_REF_Power + attenDelta + attenDelta_option1, freq_index);
                writeAtten(17, atten_65dB_Power, freq_index);
                writeAtten(19, atten_65dB_Power + attenDelta, freq_index);
                writeAtten(21, atten_65dB_Power + attenDelta_option1, freq_index);
                writeAtten(MW_ATTEN_STEP_MAX, atten_65dB_Power + attenDelta_option1 + attenDelta, freq_index);
                
                // i_2ndep briefly holds the previous frequency for the loop test and is reused as
                // the power index below.
                freq_index = freq_index + 1;
                i_2ndep = freq;
                freq = freqIndexArray[freq_index];
            } while (Math.Abs(freq - i_2ndep) > 1.0e-9 && freq_index < numberOfArrayElements
                 && freq <= dutMaxFrequencyHz);


            mDut.WriteDevice("SERV:CAL:REFRESH");

            // Iterate thru Power selection indexes and ALC Ref values
            // and save corresponding attenuation selection values in the
            // MW: ATTEN SELECTION[ATTEN_SELECTION_INDEXES * MW: RF CHAIN INDEX] cal array
            int workable_array_size = mDut.GetCalArraySize("MW: RF CHAIN INDEX");
            int attendSelectArraySize = mDut.GetCalArraySize("MW: ATTEN SELECTION");
            refDAC_midV_power = base.GetCalArrayForRead("MW: ALC REF DAC MIDV POWER");
            attenSelections = base.GetCalArrayForRead("MW: POWER SELECTION INDICES");
            double ii = attenSelections[0];

            int atten_selection_repeat;

            if (workable_array_size > 100)
                atten_selection_repeat = attendSelectArraySize / workable_array_size;
            else
            {
                displayMessage = "Error Unable to get the RF: RF CHAIN INDEX array from the unit";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, displayMessage);
                return;
            }

            double max_ii = ii + atten_selection_repeat - 1;
            cnt_atten2 = 0;

            for (i_2ndep = ii; i_2ndep <= max_ii; i_2ndep++)
            {
                // Unlike the RF version, this covers every chain index position, not only the
                // processed frequencies.
                for (cnt_atten1 = 0; cnt_atten1 < workable_array_size; cnt_atten1++)
                {
                    // determine the max power for current power selection index
                    tc_max_power = refDAC_midV_power[cnt_atten1] - refAtten_dBCorrection[cnt_atten1];
                    diff_v = tc_max_power - i_2ndep;

                    if (diff_v < 0) // This means that the ref atten is best
                    {
                        attenStepMax = 0;
                    }
                    else
                    {
                        // Example: a diff of 42 dB gives 8, which is even and becomes 9; 0 stays
                        // 0, and results over 23 are capped.
                        desiredAttenStep = (int)(diff_v / 5);

                        // The MW attenuator only provides odd steps above 0
                        if (desiredAttenStep != 0 && MiscUtils.isEven(desiredAttenStep))
                            desiredAttenStep++;

                        if (desiredAttenStep > MW_ATTEN_STEP_MAX)
                            desiredAttenStep = MW_ATTEN_STEP_MAX;

                        attenStepMax = desiredAttenStep;
                    }

                    // Get the matching Latch value
                    latch = getAttenLatch(attenStepMax);


                    // Write the Attenuation Selection Table...
                    ((ISourceAdjustment)mDut).WriteCal("MW: ATTEN SELECTION", cnt_atten2 * workable_array_size + cnt_atten1, latch);

                }
                // Each entry lands at block × chain size + position, the same layout as the RF
                // table.
                cnt_atten2++;
            }


        }

        /// <summary>
        /// Fills the RF: ALC MIN NOISE MIDV DELTA array, called by UserRun()
        /// </summary>
        private void fillLowNoiseArrays()
        {
            bool _1ea = true;
            double freq;
            int cnt;

            string sMsg = "";

            List<double> rfChainIndex = new List<double>();
            List<double> refDACMidVAnalog = new List<double>();
            List<double> refDACMidVPower = new List<double>();
            List<double> vMax = new List<double>();
            List<double> minNoise = new List<double>();

            // Reads the chain index array again and converts it to Hz, so the band limits in
            // calculateLowNoiseDelta apply in Hz. The midV power and VMAX arrays must have at
            // least as many entries.
            rfChainIndex = base.GetCalArrayForRead("RF: RF CHAIN INDEX");
            MiscUtils.convertFreqArrayToHz(rfChainIndex, rfChainIndex.Count);

            refDACMidVAnalog = base.GetCalArrayForRead("RF: ALC REF DAC MIDV ANALOG");
            refDACMidVPower = base.GetCalArrayForRead("RF: ALC REF DAC MIDV POWER");
            vMax = base.GetCalArrayForRead("RF: ALC VMAX");
            minNoise = base.GetCalArrayForRead("RF: ALC MIN NOISE MIDV DELTA");

            // Every entry is recomputed, and the whole array is written back in a single call.
            for (cnt = 0; cnt < rfChainIndex.Count; cnt++)
            {
                freq = rfChainIndex[cnt];
                _1ea = true;
                minNoise[cnt] = calculateLowNoiseDelta(freq, refDACMidVPower[cnt], vMax[cnt], _1ea);
            }

            mDut.WriteCalArray("RF: ALC MIN NOISE MIDV DELTA", minNoise);

            sMsg = "\n\nRF: ALC MIN NOISE MIDV DELTA Cal Array Content";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, sMsg);
            sMsg = "Index #   Freq(MHz)    ACL Min Noise VidV Delta";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, sMsg);

            for (cnt = 0; cnt < rfChainIndex.Count; cnt++)
            {
                sMsg = string.Format("  {0,3},  {1,8:0.000},     {2,8:0.000}",
                    cnt, rfChainIndex[cnt] / 1e6, minNoise[cnt]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, sMsg);
            }
            sMsg = "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, sMsg);

        }

        /// <summary>
        /// Returns a band constant minus vMax minus the midV power: 15 up to 50 MHz, 23 up to 3 GHz
        /// and 17 above. Both constants are equal in every band, so _1ea does not change the
        /// result. Example: at 1 GHz, vMax 0.5 and midV power 10 give 23 - 0.5 - 10 = 12.5.
        /// </summary>
        private double calculateLowNoiseDelta(double freq_hz, double midVpower, double vMax, bool _1ea)
        {
            double vMin;
            double deltaRefVidVanalogFreq9;
            double deltaRefVidVanalogFreq6;

            if (freq_hz <= 50e6)
            {
                deltaRefVidVanalogFreq9 = 15;
                deltaRefVidVanalogFreq6 = 15;
            }
            else if (freq_hz <= 3e9)
            {
                deltaRefVidVanalogFreq9 = 23;
                deltaRefVidVanalogFreq6 = 23;
            }
            else if (freq_hz <= 4.0e9)
            {
                deltaRefVidVanalogFreq9 = 17;
                deltaRefVidVanalogFreq6 = 17;
            }
            else
            {
                deltaRefVidVanalogFreq9 = 17;
                deltaRefVidVanalogFreq6 = 17;
            }

            if (_1ea == true)
                vMin = deltaRefVidVanalogFreq6 - vMax - midVpower;
            else
                vMin = deltaRefVidVanalogFreq9 - vMax - midVpower;

            return vMin;
        }


        /// <summary>
        /// Fills the RF: ALC VMAX and RF: ALC VMIN arrays, called by UserRun()
        /// </summary>
        /// <returns></returns>
        private bool fillVmaxVminArrays()
        {
            // Sets VMAX/VMIN at each frequency to plus and minus half the largest step-to-step
            // correction transition over rows 0 to 19 of mAttenCorrections. Each evaluated
            // transition is floored at the 0 dB correction. Both arrays are written back, and the
            // returned flag is always true.
            bool testResult = false;
            bool _1ea = true;

            string msg;

            List<double> attenCorrectionCurrent = new List<double>(MAX_NUM_CAL_ELEMENTS);
            List<double> attenCorrectionPrevious = new List<double>(MAX_NUM_CAL_ELEMENTS);
            List<double> vMax = new List<double>(MAX_NUM_CAL_ELEMENTS);
            List<double> vMin = new List<double>(MAX_NUM_CAL_ELEMENTS);
            List<double> masterFreqList = new List<double>(MAX_NUM_CAL_ELEMENTS);
            List<double> attenCorrection0dB = new List<double>(MAX_NUM_CAL_ELEMENTS);

            double attenIncrement = 0;
            double attenDelta = 0;
            double previousAttenDelta = 0;
            double freq = 0;
            double inc = 0;
            double worstCaseVmaxVminMagnitude = 0;
            double vMax_vMin = 0;
            int stepsToTest = 19;
            int fillCount = 0;
            int worstCaseLowerAttenIndex = 0;
            int worstCaseUpperAttenIndex = 0;

            #region read/prepare vMax/vMin arrays
            // Cal Arrays for all RF models...
            vMax = base.GetCalArrayForRead("RF: ALC VMAX");
            vMin = base.GetCalArrayForRead("RF: ALC VMIN");
            masterFreqList = base.GetCalArrayForRead("RF: RF CHAIN INDEX");
            attenCorrection0dB = base.GetCalArrayForRead("RF: ATTEN 0DB");

            // Both arrays start at 0 (inc is still 0 here), so any non-negative transition raises
            // them.
            fillCount = vMax.Count;
            for (int cnt = 0; cnt < fillCount; cnt++)
            {
                vMin[cnt] = inc;
                vMax[cnt] = inc;
            }

            msg = "\nFilling RF: ALC VMAX and VMIN arrays....";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);
            #endregion read/prepare vMax/vMin arrays

            #region calculate vMax/vMin values using previous and current RF: ATTEN nDB arrays

            // stepsToTest is 19, so rows 0 to 19 (up to 95 dB) are used and the derived rows from
            // 20 up are not.
            for (int attenCc = 0; attenCc <= stepsToTest; attenCc++)
            {
                attenCorrectionCurrent = mAttenCorrections[attenCc];
                // Row 0 is compared with itself; its transition of 0 is then replaced by the 0 dB
                // correction floor.
                attenCorrectionPrevious = mAttenCorrections[attenCc > 0 ? (attenCc - 1) : 0];

                testResult = false;
                // A row's scan stops at the first position where both rows are equal and the
                // previous one is within 1e-5 of zero, as at positions the measurement never
                // reached.
                for (int tI = 0; tI < fillCount && !testResult; tI++)
                {
                    if ((attenCorrectionCurrent[tI] != attenCorrectionPrevious[tI]) || Math.Abs(attenCorrectionPrevious[tI]) > 0.00001)
                    {
                        attenDelta = 5 * attenCc;
                        if (attenCc == 0)
                            previousAttenDelta = attenDelta;
                        else
                            previousAttenDelta = (attenCc - 1) * 5;

                        // freq and inc hold dB values here: the actual attenuation of the current
                        // and previous step. For row 5, corrections 1.2 and 0.8 give (25 - 1.2) -
                        // (20 - 0.8) = 4.6, so VMAX becomes 2.3 and VMIN -2.3 if VMAX was lower.
                        freq = attenDelta - attenCorrectionCurrent[tI];
                        inc = previousAttenDelta - attenCorrectionPrevious[tI];

                        vMax_vMin = freq - inc;
                        vMax_vMin = Math.Max(vMax_vMin, attenCorrection0dB[tI]);
                        if (vMax[tI] <= vMax_vMin / 2)
                        {
                            vMax[tI] = vMax_vMin / 2;
                            vMin[tI] = -vMax_vMin / 2;

                            // The worst case is tracked only for the log message below.
                            if (vMax[tI] > worstCaseVmaxVminMagnitude)
                            {
                                worstCaseVmaxVminMagnitude = vMax[tI];
                                worstCaseUpperAttenIndex = attenCc;
                                worstCaseLowerAttenIndex = tI;
                            }
                        }
                    }
                    else
                    {
                        testResult = true;
                    }
                }
            }
            // Write the Cal Arrays
            mDut.WriteCalArray("RF: ALC VMAX", vMax);
            mDut.WriteCalArray("RF: ALC VMIN", vMin);
            #endregion
            
            // write out the msgs
            msg = string.Format("Worst case VMAX/VMIN ({0,2:g2}) occurs at transition between atten index {1} --> {2}, at RF CHAIN INDEX {3}",
                worstCaseVmaxVminMagnitude, worstCaseUpperAttenIndex, (worstCaseUpperAttenIndex - 1), worstCaseLowerAttenIndex);
            // Prints the row and the row below it as the transition, and the frequency position as
            // the chain index.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, msg);

            msg = "\n\nRF: ALC VMIN and RF: ALC VMAX Cal Array Content";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);
            msg = "Index #   Freq(MHz)     Vmin      Vmax";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);

            for (int fillCnt = 0; fillCnt < vMax.Count; fillCnt++)
            {
                msg = string.Format("  {0,3},   {1,8:0.000},     {2,8:0.000}, {3,8:0.000}",
                    fillCnt, masterFreqList[fillCnt] / 1000.0, vMin[fillCnt], vMax[fillCnt]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);
            }
            msg = "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);

            return _1ea;
        }

        /// <summary>
        /// The MW counterpart starts VMAX/VMIN at +5/-5 and compares consecutive entries of the MW
        /// step list, read from the DUT. A transition therefore raises the limits only when half of
        /// it is at least 5. Positions whose entry divided by 1000 exceeds the DUT maximum in MHz
        /// are skipped.
        /// </summary>
        private bool fillMWVmaxVminArrays()
        {
            bool testResult = false;
            bool _1ea = true;

            string msg;

            List<double> attenCorrectionCurrent = new List<double>();
            List<double> attenCorrectionPrevious = new List<double>();
            List<double> vMax = new List<double>();
            List<double> vMin = new List<double>();
            List<double> masterFreqList = new List<double>();

            double attenIncrement = 0;
            double attenDelta = 0;
            double previousAttenDelta = 0;
            double freq = 0;
            double inc = 0;
            double worstCaseVmaxVminMagnitude = 0;
            double vMax_vMin = 0;
            int fillCount = 0;
            int worstCaseUpperAttenIndex = 0;
            int worstCaseLowerAttenIndex = 0;

            // The MW branch of fillCompleteAttenArray fills 13 of these 26 entries.
            int [] attenValue = new int[ATTEN_STEP_MAX];
            
            #region read/prepare vMax/vMin arrays
            // Cal Arrays for all MW models...
            vMax = base.GetCalArrayForRead("MW: ALC VMAX");
            vMin = base.GetCalArrayForRead("MW: ALC VMIN");
            masterFreqList = base.GetCalArrayForRead("MW: RF CHAIN INDEX");


            fillCount = vMax.Count;
            for (int cnt = 0; cnt < fillCount; cnt++)
            {
                vMax[cnt] = 5;
                vMin[cnt] = -5;
            }

            msg = "Filling MW: ALC VMAX and VMIN arrays....";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);
            #endregion read/prepare vMax/vMin arrays

            #region calculate vMax/vMin values using previous and current MW: ATTEN nDB arrays

            // maxSteps is 13 on MW models, which gives transitions 1 to 12.
            int maxSteps = fillCompleteAttenArray (attenValue);

            
            for (int attenCc = 1; attenCc < maxSteps; attenCc++)
            {
                // Step indices are the dB values divided by 5, for example 15 and 5 give arrays 3
                // and 1.
                string arrayName = MxgUtilities.getAttenArrayName(mDut, attenValue [attenCc] / 5);
                attenCorrectionCurrent = base.GetCalArrayForRead(arrayName);
                arrayName = MxgUtilities.getAttenArrayName(mDut, attenValue [attenCc - 1] / 5);
                attenCorrectionPrevious = base.GetCalArrayForRead(arrayName);


                testResult = false;

                for (int tI = 0; tI < fillCount; tI++)
                {
                    if (masterFreqList[tI] / 1000 <= mDut.MaxFrequency_MHz)
                    {
                        attenDelta = attenValue [attenCc];
                        previousAttenDelta = attenValue [attenCc - 1];
                    
                        // Example: 15 dB with correction 2.0 after 5 dB with correction 0.5 gives
                        // (15 - 2.0) - (5 - 0.5) = 8.5. Half of that is 4.25, below the initial 5,
                        // so nothing changes. A 10.4 dB transition would set VMAX to 5.2 and VMIN
                        // to -5.2.
                        freq = attenDelta - attenCorrectionCurrent[tI];
                        inc = previousAttenDelta - attenCorrectionPrevious[tI];

                        vMax_vMin = freq - inc;
                        if (vMax[tI] <= vMax_vMin / 2)
                        {
                            vMax[tI] = vMax_vMin / 2;
                            vMin[tI] = -vMax_vMin / 2;

                            if (vMax[tI] > worstCaseVmaxVminMagnitude)
                            {
                                worstCaseVmaxVminMagnitude = vMax[tI];
                                worstCaseUpperAttenIndex = attenCc;
                                worstCaseLowerAttenIndex = tI;
                            }
                        }
                    }
                    else
                    {
                        testResult = true;
                    }
                }
            }
            // Write the Cal Arrays
            mDut.WriteCalArray("MW: ALC VMAX", vMax);
            mDut.WriteCalArray("MW: ALC VMIN", vMin); 
            #endregion

            // write out the msgs
            msg = string.Format("Worst case VMAX/VMIN ({0,2:g2}) occurs at transition between atten index {1} --> {2}, at RF CHAIN INDEX {3}",
                worstCaseVmaxVminMagnitude, worstCaseUpperAttenIndex, (worstCaseUpperAttenIndex - 1), worstCaseLowerAttenIndex);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, msg);

            msg = "\n\nMW: ALC VMIN and MW: ALC VMAX Cal Array Content";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);
            msg = "Index #   Freq(MHz)     Vmin        Vmax";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);

            for (int fillCnt = 0; fillCnt < vMax.Count; fillCnt++)
            {

                msg = string.Format("  {0,3},   {1,8:0.000},     {2,8:0.000}, {3,8:0.000}",
                   fillCnt, masterFreqList[fillCnt] / 1000.0, vMin[fillCnt], vMax[fillCnt]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);
            }
            msg = "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.EXTRA_VERBOSE, msg);

            return _1ea;
        }

        /// <summary>
        /// MW Attenuator setup
        /// </summary>
        private int fillCompleteAttenArray(int[] attenuationValue)
        {
            // fill attenuationValue array from 0dB to 115dB in 5dB steps, 
            // skipping steps not usable by the hwDrivers.

            int numAttenSteps = 0;

            if (MxgUtilities.isRf(mDut))
            {
                attenuationValue[0] = -1;
                int attenStep = 0;
                for (; attenStep < ATTEN_STEP_MAX; attenStep++)
                {
                    attenuationValue[attenStep + 1] = attenStep * 5;
                    numAttenSteps++;
                }
                attenuationValue[attenStep-1] = 95;
            }
            else
            {
                // The MW list is 0, then 5, then the odd multiples of 5 from 15 to 115, 13 entries
                // in all. Their step indices are 0 and the odd values 1 to 23 used by the MW
                // selection table.
                attenuationValue[numAttenSteps++] = 0;  // Powered Off
                attenuationValue[numAttenSteps++] = 5;
                attenuationValue[numAttenSteps++] = 15;
                attenuationValue[numAttenSteps++] = 25;
                attenuationValue[numAttenSteps++] = 35;
                attenuationValue[numAttenSteps++] = 45;
                attenuationValue[numAttenSteps++] = 55;
                attenuationValue[numAttenSteps++] = 65;
                attenuationValue[numAttenSteps++] = 75;
                attenuationValue[numAttenSteps++] = 85;
                attenuationValue[numAttenSteps++] = 95;
                attenuationValue[numAttenSteps++] = 105;
                attenuationValue[numAttenSteps++] = 115;
            }

            return numAttenSteps;
        }

        #region Graphing

        /// <summary>
        /// Create a new IXYGraphProperties object that is initialized
        /// with standard values.
        /// </summary>
        private void CreateGraph(string title, out IXYGraphProperties graph)
        {
            // The axis range comes from the DUT frequency limits in MHz, matching the MHz x values
            // that calCriticalAttenuations plots.
            graph = base.GraphingService.GetGraphProperties();
            graph.Name = base.OperationName;
            graph.Title = title;
            graph.YAxisLabel = "Atten Correction (dB)";
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = mDut.MinFrequency_MHz;
            graph.XAxisMax = mDut.MaxFrequency_MHz;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = true;
            graph.SymbolTypeAutoMode = true;
            graph.LedgendPosition = LedgendPosition.bottom_right;
            graph.FirstAutoSymbol = SymbolType.star;
        }

        /// <summary>
        /// Create a new IXYCurveProperties initialized with standard values.
        /// </summary>
        private IXYCurveProperties CreateCurve(string curveName)
        {
            // Points outside any Y data limits set on the curve are drawn in red.
            IXYCurveProperties curve = base.GraphingService.GetCurveProperties();
            curve.YDataLimitViolationColor = System.Drawing.Color.Red;
            curve.Label = curveName;
            curve.SymbolType = SymbolType.star;
            return curve;
        }
        #endregion

        #region Dump 2 PADB
        /// <summary>
        /// Dump all the critical cal value collections in the PADB for
        /// graphing purposes.
        /// </summary>
        private void Dump2PADB()
        {
            double val;

            // Reports rows 2 to 25; rows 0 and 1 hold the DUT's stored arrays, and row 26 is not
            // included. Every frequency position is sent, including unmeasured ones still at 0.
            for (int i = 2; i < ATTEN_STEP_MAX; i++)
            {
                for (int j = 0; j < mFreqIndexArray.Count; j++)
                {
                    val = mAttenCorrections[i][j];
                    // The result is named after the step's cal array, with the frequency in MHz as
                    // its x value.
                    base.UpdateFrequencyIndexedResult(MxgUtilities.getAttenArrayName(mDut, i),
                        mFreqIndexArray[j] / 1e6, val, "DB");
                }
            }

        }
        #endregion
    }
}
