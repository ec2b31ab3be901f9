/*
 * Runs an absolute power calibration on the device under test (mDut): a power sensor measures its
 * output at each calibration frequency, and the results are written into the device's calibration
 * arrays. UserSetup resets both instruments, builds the power-meter measurement and the DAC/ABUS
 * helpers, and saves a band-crossing value that UserCleanup later restores. UserRun loads the
 * arrays for the RF or microwave path and forces every ALC selection column to the analog
 * mid-vernier reference DAC values. It then measures the power at that setting, the 0 dB (RF only)
 * and 5 dB attenuator corrections relative to that power, and, on digital models, the power at the
 * digital reference DAC. All passes share frequency-indexed lists held in fields, so the
 * mid-vernier pass must run before the attenuator passes that subtract from its results.
 */
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// The attribute registers this algorithm under id 121 as a calibration operation with no
    /// recovery type.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(121, @"Absolute Power Calibration", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.None)]
    public class CalAbsolutePower : MxgAdjustmentBase
    {
        const int REFATTEN = -1;//FOR RF PATH REFERENCE THE AMPLITUDE TO ACHIEVE +2 dBm at  REF ATTEN for dBm calibration
        const int MWREFATTEN = 0;//FOR MICROWAVE PATH REFERENCE THE AMPLITUDE TO ACHIEVE 0dBm at MECH ATTEN 
        const int MAX_NUM_CAL_ELEMENTS = 500;
        #region protected members

        /// <summary>
        /// Bound by the name "LF", which UserAssemble also uses to fetch the sensor; every power
        /// reading in this class comes from this sensor through mPMMeasObj.
        /// </summary>
        [ResourceAttribute(ResourceKind.InstrumentLF, "LF")]
        protected IPowerSensor mPowerSensor;
        /// <summary>
        /// Created in UserSetup with 450 readings and correction off; MakeMeas(freq) returns the
        /// power reading used by all three measurement passes.
        /// </summary>
        protected PowerMeterMeas mPMMeasObj;
        /// <summary>
        /// Applies reference DAC values to the device; built in IntDacAbus and used by each pass
        /// through ApplySetting.
        /// </summary>
        protected DacSetting mAlcRefDacSettingObj;
        protected AbusMeas mIntV;
        /// <summary>
        /// Detector voltage reader; only the digital pass samples it, once per measured frequency.
        /// </summary>
        protected AbusMeas mDetV;
        /// <summary>
        /// Chain index values, one per calibration element; dividing by 1000 gives the frequency in
        /// MHz used everywhere, and every other frequency-indexed list is addressed by the same
        /// index i.
        /// </summary>
        protected List<double> mRfChainIndexArray;
        /// <summary>
        /// Power measured at the analog mid-vernier reference DAC, per index; the attenuator passes
        /// and the digital delta are computed against these values, so this list must be filled
        /// first.
        /// </summary>
        protected List<double> mMeasuredMIDVPowerAnalog;
        /// <summary>
        /// Reference DAC value applied at each index for the analog mid-vernier;
        /// DefaultALCSelection also copies this list into every ALC selection column.
        /// </summary>
        protected List<double> mAlcRefDacMIDVAnalogArray;
        protected List<double> mAlcRefDacMIDVDigitalArray;
        /// <summary>
        /// Loaded only on the microwave path, together with mMeasuredMIDVPowerAm.
        /// </summary>
        protected List<double> mAlcRefDacMIDVAmArray;
        protected List<double> mMeasuredMIDVPowerAm;
        /// <summary>
        /// Element 2 of "RF: RF BANDCROSS" as read in UserSetup, written back in UserCleanup.
        /// </summary>
        double mOpampBand;
        /// <summary>
        /// Attenuator corrections filled by FillAttenFlatCorrArray; entry i is the mid-vernier
        /// power minus the measured power plus the attenuation.
        /// </summary>
        protected List<double> mAtten0db;
        protected List<double> mAtten5db;
        /// <summary>
        /// Digital-mode power per index; on the RF path GetCalArrays appends one zero per chain
        /// index so the list lines up with mRfChainIndexArray before the digital pass writes into
        /// it.
        /// </summary>
        protected List<double> mMeasuredMIDVPowerDigital = new List<double>();
        /// <summary>
        /// Filled with zeros in GetCalArrays and written to "RF: ATTEN BYPASS".
        /// </summary>
        protected List<double> mAttenBypass = new List<double>();
        /// <summary>
        /// Digital minus analog mid-vernier power per index; on digital RF models it is replaced by
        /// the device's array, and it is padded with zeros up to the index count.
        /// </summary>
        protected List<double> mDigitalDeltaArray = new List<double>();
        /// <summary>
        /// ALC selection table read before DefaultALCSelection overwrites it, so
        /// RestoreALCSelection can write it back.
        /// </summary>
        protected List<List<double>> mALCSelection;
        /// <summary>
        /// Highest device frequency; the Fill passes do not measure indexes above it.
        /// </summary>
        protected double mMaxFreq_MHz ;
        protected int mFreqIndexCount;
        /// <summary>
        /// Number of measurement passes per frequency, used only to size the progress bar: 3 on RF
        /// (mid-vernier, 0 dB, 5 dB) and 2 on microwave, with one more added in UserRun on digital
        /// models.
        /// </summary>
        protected int mNumAttenStepsToCal;
        /// <summary>
        /// Attenuation handed to the mid-vernier passes: REFATTEN on RF and MWREFATTEN on
        /// microwave.
        /// </summary>
        protected int mRefAtten;
        /// <summary>
        /// Entries of the form "frequency,detector voltage" collected in the digital pass and
        /// printed by UserCleanup on digital models.
        /// </summary>
        protected List<string> mDetVAtMidV = new List<string>();
        /// <summary>
        /// Shared overall result; the mid-vernier passes set it to false, and no code here sets it
        /// back to true, so the value each Fill method returns reflects every earlier pass as well.
        /// </summary>
        protected Boolean mPassStatus = true;
        #endregion

        #region constructors

        public CalAbsolutePower(System.ComponentModel.IContainer container)
            : base(container)
        {}

        public CalAbsolutePower()
            : base()
        { }

        #endregion

        #region Overrides

        /// <summary>
        /// Fetches the power sensor after base assembly; it must be in place before UserSetup
        /// resets and configures it.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            this.mPowerSensor = (IPowerSensor)this.SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }


        /// <summary>
        /// Puts both instruments into a known state before UserRun: both are reset, modulation and
        /// RF output are off, and digital modulation is off on digital models.
        /// </summary>
        protected override void UserSetup()
        {
            bool isDigital = false;
            base.UserSetup();

            CalibrationBegin();

            mDut.Reset();
            mPowerSensor.Reset();
            mDut.WriteDevice("OUTput:MODulation:STATe OFF");
            isDigital = mDut.IsDigital;
            // Status starts as Unknown; after this point the code in this class only ever changes
            // it to Fail.
            this.Status = PrimaryOutcome.Unknown;
            if (isDigital)
            {
                mDut.DigModState = false;
            }

            mDut.RFState = false;
            mDut.ClearErrorQueue();
            // The sensor is configured before PowerMeterMeas is built from it: auto averaging,
            // resolution 3, 5 readings per second and NumAverages -1 as given.
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1;
            int numOfreadings = 450;
            Boolean useCorrection = false;
            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99.0, useCorrection, numOfreadings);

            // Creates the DAC and ABUS helpers that the measurement passes use.
            IntDacAbus();
            // Saves element 2 of the band-crossing array, writes 99.0 in its place and refreshes
            // calibrations so the new value is active during the run; UserCleanup restores the
            // saved value.
            mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
            mDut.WriteCal("RF: RF BANDCROSS", 2, 99.0);
            mDut.RefreshCals();
       
        }

        /// <summary>
        /// Builds the reference DAC setter with the given limits, plus ABUS readers for the loop
        /// integrator and detector nodes; the method is virtual, so a derived class can replace
        /// these helpers.
        /// </summary>
        public virtual void IntDacAbus()
        {
            double maxVal = 32768;
            double minVal = 0;
            double maxDigitVal = 65535;
            double distToLimit = 1;

            mAlcRefDacSettingObj = new DacSetting(mDut, @"RF: ALC_REF_DAC", maxVal, minVal, maxDigitVal, distToLimit);
            mIntV = new AbusMeas(mDut, @"RF: ALC_LOOP_INT", 0.0, 1, 1, 100);
            mDetV = new AbusMeas(mDut, @"RF: ALC_DET", 0.0, 1, 1, 100);
        }

        /// <summary>
        /// Drives the whole calibration. The Fill methods' return values are stored, but the
        /// decision to stop uses AbortRequested and Status; an early return skips
        /// RestoreALCSelection.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            Boolean returnvalue = true;
            Boolean isDigital = false;
            string resultStr = "";
            double freqMHz = 0.0;
            int totalCalSteps = 0;
            // Start state: 10 dBm at 1000 MHz, RF off, ALC loop closed, and the attenuator set to
            // the path's reference value and held there.
            mDut.Amplitude_dBm = 10.0;
            mDut.RFState = false;
            mDut.Frequency_MHz =1000.0 ;
            mDut.AlcOpen = false;
            mDut.SetAtten(mDut.IsuWave ? MWREFATTEN: REFATTEN);
            mDut.AttenHoldState = true;

            isDigital = mDut.IsDigital;

            mMaxFreq_MHz = mDut.MaxFrequency_MHz;
            
            // The sensor is zeroed while the RF output is still off; RF is switched on only
            // afterwards.
            mPowerSensor.ZeroMeter();
            mDut.RFState = true;
            mDut.WriteDevice(":POW:STAT ON");

            // Must run before the step count and DefaultALCSelection, which read the lists it
            // loads.
            GetCalArrays();
            int numSteps = 0;
            // Counts distinct consecutive chain indexes at or below the maximum frequency,
            // skipping index 0. Example: indexes 100000, 100000, 500000, 900000 with a 6000 MHz
            // maximum give one step at i=2 and one at i=3, so numSteps is 2.
            for (int i = 0; i < mRfChainIndexArray.Count; i++)
            {
                freqMHz = mRfChainIndexArray[i] / 1000.0;
                if (i > 0 && freqMHz <= mMaxFreq_MHz && mRfChainIndexArray[i] != mRfChainIndexArray[i - 1])
                {
                    numSteps++;
                }
            }
            // The digital pass adds one pass per frequency. With numSteps 2, a digital RF model
            // gets 2 × 4 = 8 total steps; a plain RF model gets 6.
            if (isDigital)
                mNumAttenStepsToCal++;
            totalCalSteps = numSteps * mNumAttenStepsToCal;
           
            SetProgressBarTotalSteps(totalCalSteps);

            // The ALC selection is overwritten before any measurement, and the original comes back
            // only through RestoreALCSelection at the end.
            DefaultALCSelection();
            // The analog mid-vernier pass comes first because both attenuator passes subtract from
            // mMeasuredMIDVPowerAnalog.
            returnvalue = FillRefPathNomVPowerArray(mRefAtten);
            if (AbortRequested) return this.Status;
                else if (Status == PrimaryOutcome.Fail)
                {
                
                    resultStr = "FillRefPathNomVPowerArray  -> Failed";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                    return this.Status;
                }

                // The microwave path commits the analog reference DAC array, while RF commits the
                // measured mid-vernier powers; each is the array that GetCalArrays loaded for
                // read-write on that path.
                if (mDut.IsuWave)
                    CommitModifiedArrayToDut(true, "MW: ALC REF DAC MIDV ANALOG");
                else
                    CommitModifiedArrayToDut(true, "RF: ALC REF DAC MIDV POWER");

                IXYGraphProperties graphattenVal;

                // Both attenuator curves are plotted on this one graph.
                CreateGraph(@"Attenuator Correction", @"Correction Value (dB)", mDut.MinFrequency_MHz, mDut.MaxFrequency_MHz, out graphattenVal);
                IXYCurveProperties curveAtten0db = CreateCurve(@"RF: ATTEN 0DB");
                // The 0 dB attenuator pass runs only on the RF path; microwave models go straight
                // to the 5 dB pass.
                if (!mDut.IsuWave)
                {
                    GraphingService.PlotCurveOnGraph(graphattenVal, curveAtten0db);
                    returnvalue = FillAttenFlatCorrArray(mAtten0db, 0, @"RF: ATTEN 0DB", false, curveAtten0db, graphattenVal);
                    
                    if (AbortRequested) return this.Status;
                    if (Status == PrimaryOutcome.Fail)
                    {
                        resultStr = "FillAttenFlatCorrArray : 0 dB Attenuation -> Failed";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                        return this.Status;
                    }
                }

                IXYCurveProperties curveAtten5db = CreateCurve(@"RF: ATTEN 5DB");
                GraphingService.PlotCurveOnGraph(graphattenVal, curveAtten5db);
                returnvalue = FillAttenFlatCorrArray(mAtten5db, 5, @"RF: ATTEN 5DB", false, curveAtten5db, graphattenVal);

                if (AbortRequested) return this.Status;
                    else if (Status == PrimaryOutcome.Fail)
                    {
                        resultStr = "FillAttenFlatCorrArray : 5 dB Attenuation -> Failed";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                        return this.Status;
                    }

                    // On digital models the digital mid-vernier power is measured, then compared
                    // index by index with the analog power.
                    if (isDigital)
                    {
                        returnvalue = FillRefDacMIDVDigitalPowerArray(mRefAtten);
                        if (AbortRequested) return this.Status;
                            else if (Status == PrimaryOutcome.Fail)
                            {
                                resultStr = "FillRefDacMIDVDigitalPowerArray : MIDV Power Digital -> Failed";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                                return this.Status;
                            }
                            resultStr = "\nIdx\tFreq(MHz)\tAnalog Pwr(dBm)\tDig Pwr(dBm)\tDig Delta (dB)";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                          
                        // Example: analog 1.200 dBm and digital 0.950 dBm at an index give a delta
                        // of -0.250, which is recorded under "RF: ALC DIGITAL MIDV DELTA". This
                        // loop covers every index, including those the Fill passes skipped.
                        for (int i = 0; i < mFreqIndexCount; i++)
                        {
                            mDigitalDeltaArray[i] = mMeasuredMIDVPowerDigital[i] - mMeasuredMIDVPowerAnalog[i];
                            UpdateFrequencyIndexedResult(@"RF: ALC DIGITAL MIDV DELTA", mRfChainIndexArray[i], mDigitalDeltaArray[i], "DBM");
                            freqMHz = mRfChainIndexArray[i] / 1000.0;
                            resultStr = i.ToString() + "\t" + freqMHz.ToString("F2") + " MHz\t" + mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t\t"
                                + mMeasuredMIDVPowerDigital[i].ToString("F3") + " dBm\t\t" + mDigitalDeltaArray[i].ToString("F3") + "dB";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                        }
                    }
                    // Reached only when no pass aborted or failed, so the saved ALC selection is
                    // written back.
                    RestoreALCSelection();

                return this.Status;
        }
       
        /// <summary>
        /// Writes the table saved by GetCalArrays back to the path's ALC selection array, undoing
        /// DefaultALCSelection; no RefreshCals follows here.
        /// </summary>
        public virtual void RestoreALCSelection()
        {
            if (mDut.IsuWave)
                mDut.WriteCalArray("MW: ALC SELECTION", mALCSelection);
            else    mDut.WriteCalArray("RF: ALC SELECTION", mALCSelection);

            string resultStr = "Writing the calibration array to RAM: RF: ALC SELECTION";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
        }

        /// <summary>
        /// Loads the lists for the RF or microwave path and sets the per-path reference attenuation
        /// and pass count. Each read is skipped once an abort is requested, leaving those fields
        /// with their previous values.
        /// </summary>
        protected void GetCalArrays()
        {
            string resultStr = "";

            if (MxgUtilities.isRf(mDut))
            {
                if (!AbortRequested)
                    mALCSelection = mDut.GetTwoDimCalArray("RF: ALC SELECTION");
                if (!AbortRequested)
                    mRfChainIndexArray = GetCalArrayForRead(@"RF: RF CHAIN INDEX");
                if (!AbortRequested)
                    mMeasuredMIDVPowerAnalog = GetCalArrayForReadWrite(@"RF: ALC REF DAC MIDV POWER");
                if (!AbortRequested)
                    mAlcRefDacMIDVAnalogArray = GetCalArrayForRead(@"RF: ALC REF DAC MIDV ANALOG");
                if (!AbortRequested)
                    mAtten0db = GetCalArrayForReadWrite(@"RF: ATTEN 0DB");
                if (!AbortRequested)
                    mAtten5db = GetCalArrayForReadWrite(@"RF: ATTEN 5DB");
                // The digital reference DAC and delta arrays exist only on digital RF models.
                if (mDut.IsDigital)
                {
                    if (!AbortRequested)
                        mAlcRefDacMIDVDigitalArray = GetCalArrayForRead(@"RF: ALC REF DAC MIDV DIGITAL");
                    if (!AbortRequested)
                        mDigitalDeltaArray = GetCalArrayForReadWrite(@"RF: ALC DIGITAL MIDV DELTA");
                }

                mRefAtten = REFATTEN;
                mFreqIndexCount = mRfChainIndexArray.Count;

                // Example: with 3 chain indexes, three zeros are appended to the digital power and
                // bypass lists. A delta array read from the device with 3 entries is left as is,
                // while an empty one gets three zeros.
                for (int i =0;i< mFreqIndexCount ; ++i)
                {
                    mMeasuredMIDVPowerDigital.Add(0.0);
                    mAttenBypass.Add(0.0);
                    if (mDigitalDeltaArray.Count < mFreqIndexCount) mDigitalDeltaArray.Add(0.0);

                }
                mNumAttenStepsToCal = 3;

                // The zero-filled bypass array is written to the device before any measurement
                // runs.
                mDut.WriteCalArray("RF: ATTEN BYPASS", mAttenBypass);

                resultStr = "Writing the calibration array to RAM: RF: ATTEN BYPASS";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
            }
            else
            {
                // Microwave path: the analog reference DAC array is loaded read-write here, since
                // that is the array UserRun commits for microwave models.
                if (!AbortRequested)
                    mRfChainIndexArray = GetCalArrayForRead(@"MW: RF CHAIN INDEX");
                if (!AbortRequested)
                    mMeasuredMIDVPowerAnalog = GetCalArrayForRead(@"MW: ALC REF DAC MIDV POWER");
                if (!AbortRequested)
                    mAlcRefDacMIDVAnalogArray = GetCalArrayForReadWrite(@"MW: ALC REF DAC MIDV ANALOG");
                if (!AbortRequested)
                    mAtten0db = GetCalArrayForReadWrite(@"MW: ATTEN 0DB");
                if (!AbortRequested)
                    mAtten5db = GetCalArrayForReadWrite(@"MW: ATTEN 5DB");
                if (!AbortRequested)
                    mAlcRefDacMIDVAmArray = GetCalArrayForRead(@"MW: ALC REF DAC MIDV AM");
                if (!AbortRequested)
                    mMeasuredMIDVPowerAm = GetCalArrayForRead(@"MW: ALC AM MIDV DELTA");

                mRefAtten = MWREFATTEN;
                mNumAttenStepsToCal = 2;
                mFreqIndexCount = mRfChainIndexArray.Count ;
            }
        }

        /// <summary>
        /// Builds a table with one row per column of the saved ALC selection, each row being the
        /// same mAlcRefDacMIDVAnalogArray object with no copy made. It then writes the table to the
        /// path's ALC selection and refreshes calibrations so the device uses it.
        /// </summary>
        public virtual  void DefaultALCSelection()
        {
            List<List<double>> alcSelectionArr = new List<List<double>>();

            for (int col = 0; col < mALCSelection.Count; col++)
            {
                alcSelectionArr.Add(mAlcRefDacMIDVAnalogArray);
            }
            if (mDut.IsuWave)
            mDut.WriteCalArray("MW: ALC SELECTION", alcSelectionArr);
            else mDut.WriteCalArray("RF: ALC SELECTION", alcSelectionArr);
            mDut.RefreshCals();
        }

        /// <summary>
        /// Resets both instruments, then restores the band-crossing value and flushes calibrations.
        /// After a 2 s pause it prints the detector voltages collected in the digital pass before
        /// ending the calibration.
        /// </summary>
        protected override void UserCleanup()
        {
            mDut.OperationComplete();
            mDut.Reset();
            mPowerSensor.Reset();
            // The value saved in UserSetup is written back after the reset, and FlushCal follows
            // so the restore is kept.
            mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);
            mDut.FlushCal();
            MiscUtils.sleep(2000);
            if (mDut.IsDigital)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, "Detector Voltages at Digital MidV:");
                foreach (string detvOutput in mDetVAtMidV)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, detvOutput);
                }
            }
            CalibrationEnd();
            base.UserCleanup();
        }

        /// <summary>
        /// Measures the power at the analog mid-vernier reference DAC for each index and checks it
        /// against frequency-dependent limits. The results are graphed, reported and stored in
        /// mMeasuredMIDVPowerAnalog.
        /// </summary>
        public virtual bool FillRefPathNomVPowerArray(int attenValue)
        {
            double freqMHz = 0.0;
            double lastfreqMHz = 0.0;
            double indx = 0.0;
            double prevmidVpower_dB = 0.0;
            double UpperLimit = 15;
            double LowerLimit = -15;
            int val;

            string bypassmsg = "Bypass";
            string resultStr = "";
            Boolean tempPassStatus = true;

            mPowerSensor.TriggerMode = "FreeRun";

            // Example: with REFATTEN (-1) the amplitude is set to 3 dBm; with MWREFATTEN (0) it is
            // set to 2 dBm.
            mDut.Amplitude_dBm = 2 - attenValue;

            mDut.WriteDevice("POW:ATT:AUTO OFF");

            // The attenuator is bypassed on RF models, so this pass measures the path without the
            // step attenuator.
            if (!mDut.IsuWave)
                mDut.WriteDevice("POW:ATT:BYPASS ON");

            if (mDut.IsDigital)
                mDut.WriteDevice("SOUR:DM:STATE OFF");

            resultStr = "\nIdx\tFreq(MHz)\tRef Dac\tPower At Nom Vernier";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);

            IXYGraphProperties graph;
            CreateGraph(@"Absolute Amplitude of Mid Vernier", @"midVpower (dB)", mDut.MinFrequency_MHz, mDut.MaxFrequency_MHz, out graph);
            IXYCurveProperties curveAbsMidv = CreateCurve(@"RF: ALC REF DAC MIDV POWER");
            GraphingService.PlotCurveOnGraph(graph, curveAbsMidv);

            for (int i = 0; i < mFreqIndexCount; i++)
            {
                freqMHz = mRfChainIndexArray[i] / 1000.0;

                // When the frequency equals the last one measured, the previous entry is copied
                // instead of measuring again. For example, indexes 500000, 500000 both give 500
                // MHz, and the second takes the first's power.
                if (freqMHz == lastfreqMHz)
                {
                    mMeasuredMIDVPowerAnalog[i] = mMeasuredMIDVPowerAnalog[i - 1];
                }
                else if (freqMHz <= mMaxFreq_MHz && freqMHz >= MINRFCALFREQMHZ)
                {
                   try
                   {
                    mDut.Frequency_MHz = freqMHz;
                    mPowerSensor.Frequency_MHz = freqMHz;

                    if (freqMHz > 5.0)
                    {
                        mDut.SetALCSpeedUp(true);
                    }
                    
                    // The reference DAC is first latched directly with the array value, rounded to
                    // an integer. The TC DAC and attenuator are then set, and the same value is
                    // applied through the DAC setter.
                    prevmidVpower_dB = mAlcRefDacMIDVAnalogArray[i];
                    val = Convert.ToInt32(prevmidVpower_dB);
                    mDut.WriteLatch("RF: ALC_REF_DAC",val);

                    MxgUtilities.SetTCDac(mDut, i, attenValue);
                    MxgUtilities.attenControl(mDut, attenValue);

                    mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVAnalogArray[i]);

                    MiscUtils.sleep(10);
                    // An unleveled device throws into the catch below. That entry keeps its old
                    // value, and the loop moves to the next index without advancing lastfreqMHz or
                    // the progress bar.
                    if (mDut.unleveled)
                    {
                        Status = PrimaryOutcome.Fail;
                        throw new Exception("Dut unleveled at NomVernier .....FAIL");
                    }
                    prevmidVpower_dB = MiscUtils.pround(mPMMeasObj.MakeMeas(freqMHz), -3);

                    mMeasuredMIDVPowerAnalog[i] = prevmidVpower_dB;
                   
                    // Replaces the ±15 dBm starting limits with frequency-dependent ones before
                    // the check.
                    GetLimits(freqMHz, out LowerLimit, out UpperLimit);
                    // An out-of-range reading marks this pass and the whole run as failed, but
                    // measuring continues unless ReturnImmediatelyUponFailure is set.
                    if (mMeasuredMIDVPowerAnalog[i] < LowerLimit || mMeasuredMIDVPowerAnalog[i] > UpperLimit || mDut.unleveled)
                    {
                        Status = PrimaryOutcome.Fail;
                        mPassStatus = false;
                        tempPassStatus = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, bypassmsg + "Power at nom Vernier is " + mMeasuredMIDVPowerAnalog[i] + " dBm,  Ref Dac: " + mAlcRefDacMIDVAnalogArray[i] + "at " + freqMHz + " MHz is out of bounds --> FAIL\n");
                    }
                    else
                    {
                        prevmidVpower_dB = mRfChainIndexArray[i] / 1000.0;
                        resultStr = i.ToString() + "\t" + prevmidVpower_dB.ToString("F2") + " MHz\t" + mAlcRefDacMIDVAnalogArray[i].ToString() + "\t\t" + mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\tLL: " + LowerLimit.ToString("F3") + "\tUL: " + UpperLimit.ToString("F3");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                        tempPassStatus = true;
                    }

                    // A change of more than 3 dB from the previous index, when the index step is
                    // larger than 1, is logged and shown as a failing point. It does not change
                    // Status.
                    if (i > 0)
                    {
                        prevmidVpower_dB = mMeasuredMIDVPowerAnalog[i] - mMeasuredMIDVPowerAnalog[i - 1];
                        indx = mRfChainIndexArray[i] - mRfChainIndexArray[i - 1];
                        if (Math.Abs(prevmidVpower_dB) > 3.0 && indx > 1.0)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, string.Format(@"Power Delta from last ({0})freq > 3 dB", mMeasuredMIDVPowerAnalog[i] - mMeasuredMIDVPowerAnalog[i - 1]));
                            tempPassStatus = false;
                        }
                        prevmidVpower_dB = RefDacSanity(i);
                        indx = mMeasuredMIDVPowerAnalog[i];
                    }
                    
                    GraphingService.AddPointToCurve(graph, curveAbsMidv, freqMHz, mMeasuredMIDVPowerAnalog[i], tempPassStatus);
                    UpdateFrequencyIndexedResult(@"RF: ALC REF DAC MIDV POWER", mRfChainIndexArray[i], mMeasuredMIDVPowerAnalog[i], "DBM", UpperLimit, LowerLimit);
                    IncrementProgress();
                    lastfreqMHz = freqMHz;

                    // Stops the loop on the first failure when ReturnImmediatelyUponFailure is
                    // set; UserRun then returns because Status is Fail.
                    if (Status == PrimaryOutcome.Fail && ReturnImmediatelyUponFailure)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, "Return Immediately Upon Failure Flag is set.  Test will now abort!");
                        break;
                    }
                    if (AbortRequested)
                    {
                        break;
                    }
                   }
                   catch (Exception e)
                   {
                       // Any exception in one iteration fails the run and is logged, but the loop
                       // carries on with the next index.
                       Status = PrimaryOutcome.Fail;
                       mPassStatus = false;
                       LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, e.Message);
                   }
                }
            }
            return mPassStatus;
        }

        /// <summary>
        /// Example limits: at 6000 MHz, -1.17 × 6 - 3 = -10.02 to -7.02 + 3.5 = -3.52; at 1000 MHz,
        /// -2.0 to 2.0; below 5 MHz, -5 to 5.
        /// </summary>
        public virtual void GetLimits(double freq_MHz, out double minPassVal, out double maxPassVal)
        {
            if (freq_MHz > 3000.0)
            {
                minPassVal = -1.17 * (freq_MHz/1000.0) - 3.0;
                maxPassVal = -1.17 * (freq_MHz / 1000.0) + 3.5;
            }
            else if (freq_MHz >= 5.0)
            {
                minPassVal = -1.0 * (freq_MHz / 1000.0) - 1.0;
                maxPassVal = -1.0 * (freq_MHz / 1000.0) + 3.0;
            }
            else
            {
                minPassVal = -5.0;
                maxPassVal = 5.0;
            }
        }

        /// <summary>
        /// Digital counterpart of the analog mid-vernier pass. It applies the digital reference DAC
        /// per index, records the detector voltage and measures power against fixed ±15 dBm limits.
        /// </summary>
        private bool FillRefDacMIDVDigitalPowerArray(int attenValue)
        {
            //fill array with measured power level in dBm at the digital mid vernier
            double freqMHz = 0.0;
            double lastfreqMHz = 0.0;
            double power = 0.0;
            double freqDelta = 0.0;
            double UpperLimit = 99.99;
            double UpperLimitPow = 15.0;
            double LowerLimitPow = -15.0;
            double indx = 0.0;

            string bypassmsg = "Bypass";
            string resultStr = "";
            Boolean tempPassStatus = true;
            mPowerSensor.TriggerMode = "FreeRun";
            // Same amplitude rule as the analog pass, but attenuator bypass is switched on
            // unconditionally, since this pass runs only on digital RF models.
            mDut.Amplitude_dBm = 2 - attenValue;

            mDut.WriteDevice("POW:ATT:AUTO OFF");
            mDut.WriteDevice("POW:ATT:BYPASS ON");

            // IQ DC bias is set up before the loop and removed after it; the cleanup runs even
            // when the loop ends on an abort.
            MxgUtilities.iqDcBiasSetup(mDut, true, UpperLimit);

            resultStr = "\nRef DAC set to ALC REF DAC MIDV DIGITAL";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);

            resultStr = "Idx\tFreq(MHz)\tRef Dac\tPower At Nom Vernier";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);

            IXYGraphProperties graph;
            CreateGraph(@"Absolute Amplitude of Digital Mid Vernier", @"midVpower (dB)", mDut.MinFrequency_MHz, mDut.MaxFrequency_MHz, out graph);
            IXYCurveProperties curveAbsMidv = CreateCurve(@"Digital Mid V Power");
            GraphingService.PlotCurveOnGraph(graph, curveAbsMidv);

            for (int i = 0; i < mFreqIndexCount; i++)
            {
                freqMHz = mRfChainIndexArray[i] / 1000.0;

                // Same duplicate-frequency rule as the analog pass, copying the previous digital
                // power.
                if (freqMHz == lastfreqMHz)
                {
                    mMeasuredMIDVPowerDigital[i] = mMeasuredMIDVPowerDigital[i - 1];
                }
                else if (freqMHz <= mMaxFreq_MHz && freqMHz >= MINRFCALFREQMHZ)
                {
                   try
                   {
                    mDut.Frequency_MHz = freqMHz;
                    mPowerSensor.Frequency_MHz = freqMHz;

                    if (freqMHz > 5.0)
                    {
                        mDut.SetALCSpeedUp(true);
                    }

                    MxgUtilities.SetTCDac(mDut, i, attenValue);
                    MxgUtilities.attenControl(mDut, attenValue);

                    mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVDigitalArray[i]);

                    MiscUtils.sleep(10);

                    // The detector voltage is read before the unleveled check, so it is recorded
                    // even for an index that then fails.
                    mDetVAtMidV.Add(freqMHz.ToString() + "," + mDetV.MakeMeas().ToString());

                    if (mDut.unleveled)
                    {
                        Status = PrimaryOutcome.Fail;
                        throw new Exception("Dut unleveled in Digital Mode at NomVernier --> FAIL");
                    }
                    power = MiscUtils.pround(mPMMeasObj.MakeMeas(freqMHz), -3);

                    mMeasuredMIDVPowerDigital[i] = power;

                    // Fixed limits are used here, not GetLimits; a failure marks the run as failed
                    // but does not stop the loop.
                    if (mMeasuredMIDVPowerDigital[i] < LowerLimitPow || mMeasuredMIDVPowerDigital[i] > UpperLimitPow||mDut.unleveled)
                    {
                        Status = PrimaryOutcome.Fail;
                        mPassStatus = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, bypassmsg + "Power at nom Vernier in Digital Mode is " + mMeasuredMIDVPowerDigital[i] + " dBm,  Ref Dac: " + mAlcRefDacMIDVDigitalArray[i] + "at " + mRfChainIndexArray[i] + " MHz is out of bounds --> FAIL\n"); ;
                        tempPassStatus = false;
                    }
                    else
                    {
                        freqMHz = mRfChainIndexArray[i] / 1000.0;
                        resultStr = i.ToString() + "\t" + freqMHz.ToString("F2") + " MHz\t" + mAlcRefDacMIDVDigitalArray[i].ToString() + "\t\t" + mMeasuredMIDVPowerDigital[i].ToString("F3") + " dBm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                        tempPassStatus = true;
                    }

                    // In this pass a jump of more than 3 dB is only logged; it does not mark the
                    // point as failing.
                    if (i > 0)
                    {
                        freqDelta = mMeasuredMIDVPowerDigital[i] - mMeasuredMIDVPowerDigital[i - 1];
                        indx = mRfChainIndexArray[i] - mRfChainIndexArray[i - 1];
                        if (Math.Abs(freqDelta) > 3.0 && indx > 1)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, string.Format(@"Power Delta from last ({0})freq > 3 dB", mMeasuredMIDVPowerDigital[i] - mMeasuredMIDVPowerDigital[i - 1]));
                        }
                        freqDelta = RefDacSanity(i);
                        indx = mMeasuredMIDVPowerDigital[i];
                    }

                    GraphingService.AddPointToCurve(graph, curveAbsMidv, freqMHz, mMeasuredMIDVPowerDigital[i], tempPassStatus);

                    // The abort check comes before IncrementProgress, so an aborted index is not
                    // counted.
                    if (AbortRequested)
                    {
                        break;
                    }
                    IncrementProgress();
                    lastfreqMHz = freqMHz;
                   }
                   catch (Exception e)
                   {
                       Status = PrimaryOutcome.Fail;
                       mPassStatus = false;
                       LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, e.Message);
                   }
                }
            }
            MxgUtilities.iqDcBiasCleanup(mDut, true);
            return mPassStatus;
        }

        /// <summary>
        /// Predicts the power at index i from the previous index's analog power and the change in
        /// reference DAC. Example: a previous power of 1.0 dBm and a DAC rise of 400 give 1.0 +
        /// 400/800 = 1.5.
        /// </summary>
        private double RefDacSanity(int i)
        {
            double pwr;
            double deltaRefdac;
            deltaRefdac = mAlcRefDacMIDVAnalogArray[i] - mAlcRefDacMIDVAnalogArray[i - 1];
            if (deltaRefdac == 0)
                pwr = mMeasuredMIDVPowerAnalog[i - 1];
            else pwr = mMeasuredMIDVPowerAnalog[i - 1] + deltaRefdac/800;
            return pwr;
        }

        /// <summary>
        /// Measures one attenuator setting against the analog mid-vernier powers. For each index it
        /// stores the correction in attenuatorStep, checks it against path-specific limits, plots
        /// it and reports it under arrayName.
        /// </summary>
        public virtual bool FillAttenFlatCorrArray(List<double> attenuatorStep, int attenValue, string arrayName, Boolean enableDigitalMode, IXYCurveProperties curve, IXYGraphProperties graph)
        {
            double freqMHz;
            double lastfreqMHz = 0.0;
            string condition;
            // Correction limits are -3 to 3 dB on microwave models and 0 to 12 dB on RF models.
            double UpperLimit = mDut.IsuWave ? 3 : 12;
            double LowerLimit = mDut.IsuWave ? -3 : 0;
            double pwrAtFreq = 0.0;
            double ref_ = 0.0;
            string resultStr = "";
            Boolean tempPassStatus = true;

            mDut.Frequency_MHz = mRfChainIndexArray[0];

            mDut.SetAtten(attenValue);
            condition = attenValue + " dB";

            mPowerSensor.TriggerMode = "FreeRun";
            mDut.Amplitude_dBm = 2 - attenValue;

            mDut.WriteDevice("POW:ATT:AUTO OFF");
            // Unlike the mid-vernier passes, attenuator bypass is switched off here on RF models.
            if (!mDut.IsuWave)
                mDut.WriteDevice("POW:ATT:BYPASS OFF");
            mDut.WriteDevice("POW:ATT 0");

            if (mDut.IsDigital)
                mDut.WriteDevice("SOUR:DM:STATE OFF");

            resultStr = "\nIdx\tFreq(MHz)\tAtten(dB)\tMeas Pwr(dBm)\tRef (dBm)\tAtten Step(dB)\tRef DAC";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);

            for (int i = 0; i < mFreqIndexCount; ++i)
            {
                freqMHz = mRfChainIndexArray[i] / 1000.0;

                // Duplicate frequencies copy the previous correction instead of measuring again.
                if (freqMHz == lastfreqMHz)
                {
                    attenuatorStep[i] = attenuatorStep[i - 1];
                }
                else if (freqMHz <= mMaxFreq_MHz && freqMHz >= MINRFCALFREQMHZ)
                {
                    mDut.Frequency_MHz = freqMHz;
                        mPowerSensor.Frequency_MHz = freqMHz;
                        // The analog mid-vernier reference DAC is applied first and the attenuator
                        // set after it; OperationComplete is called before the level check.
                        mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVAnalogArray[i]);
                        MxgUtilities.SetTCDac(mDut, i, attenValue);
                        MxgUtilities.attenControl(mDut, attenValue);
                        mDut.OperationComplete();
                    

                            // Here an unleveled device only marks the point and the run as failed;
                            // the power is still measured and stored.
                            if (mDut.unleveled)
                            {
                                Status = PrimaryOutcome.Fail;
                                resultStr = "Ind #:" + i.ToString() + "Freq: " + freqMHz.ToString() + " MHz --> ALC Unleveled";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                                tempPassStatus = false;
                            }

                            // Waits 100 ms when the frequency rose by 1 MHz or less since the last
                            // measurement, which also covers a first frequency at or below 1 MHz.
                            if (freqMHz - lastfreqMHz <= 1.0)
                                MiscUtils.sleep(100);
                            pwrAtFreq = mPMMeasObj.MakeMeas(freqMHz);
                            // Example: a 5 dB pass reading -3.4 dBm gives a reference of 1.6, and
                            // with a mid-vernier power of 2.0 dBm the correction is 0.4 dB.
                            ref_ = pwrAtFreq + attenValue;
                            attenuatorStep[i] = MiscUtils.pround(mMeasuredMIDVPowerAnalog[i] - ref_, -3);
                            // Corrections at 3 MHz or below are stored but not checked against the
                            // limits.
                            if (freqMHz > 3.0 && (attenuatorStep[i] < LowerLimit || attenuatorStep[i] > UpperLimit))
                            {
                                Status = PrimaryOutcome.Fail;
                                resultStr = condition + " attenuator step correction " + attenuatorStep[i] + " dB at " + freqMHz + " MHz is out of bounds --> FAIL";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, resultStr);
                                tempPassStatus = false;
                            }
                            else
                            {
                                ref_ = mRfChainIndexArray[i] / 1000.0;
                                resultStr = i.ToString() + "\t" + ref_.ToString("F3") + " MHz\t" + attenValue.ToString() + " dB\t\t" + pwrAtFreq.ToString("F3") + " dBm\t" + mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t" + attenuatorStep[i].ToString("F3") + "dB\t\t" + mAlcRefDacMIDVAnalogArray[i].ToString();
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryWithComments, resultStr);
                                tempPassStatus = true;
                            }
                            GraphingService.AddPointToCurve(graph, curve, freqMHz, attenuatorStep[i], tempPassStatus);

                            UpdateFrequencyIndexedResult(arrayName, freqMHz, attenuatorStep[i], "DB");

                        // The abort check comes before IncrementProgress and lastfreqMHz, so an
                        // aborted index is neither counted nor treated as measured.
                        if (AbortRequested)
                        {
                            break;
                        }

                        IncrementProgress();
                        lastfreqMHz = freqMHz;
                        if (Status == PrimaryOutcome.Fail && ReturnImmediatelyUponFailure)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TestSummaryOnly, "Return Immediately Upon Failure Flag is set.  Test will now abort!");
                            break;
                        }
                }
            }
            // Failures found in this pass are recorded in Status and on the curve; the returned
            // value is the shared mPassStatus, which this method does not change.
            return mPassStatus;
        }
        /// <summary>
        /// Configures a new graph with frequency on the X axis over the given span, auto-scaled Y
        /// limits, and automatic colours and symbols; the graph is returned through the out
        /// parameter.
        /// </summary>
        protected void CreateGraph(string title, string label, double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph)
        {
            graph = GraphingService.GetGraphProperties();
            graph.Name = title;
            graph.Title = title;
            graph.YAxisLabel = label;
            graph.XAxisLabel = @"Frequency (MHz)";
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = true;
            graph.SymbolTypeAutoMode = true;
            graph.LedgendPosition = LedgendPosition.Auto;
            graph.FirstAutoSymbol = SymbolType.SquareHollow;
        }

        /// <summary>
        /// Creates a labelled curve that draws points in red when they are marked as failing
        /// limits.
        /// </summary>
        protected IXYCurveProperties CreateCurve(string curveName)
        {
            IXYCurveProperties tempIxycurveProp = GraphingService.GetCurveProperties();
            tempIxycurveProp.YDataLimitViolationColor = Color.Red;
            tempIxycurveProp.Label = curveName;
            tempIxycurveProp.SymbolType = SymbolType.SquareHollow;
            return tempIxycurveProp;
        }
        #endregion
    }
}
