/*
 * Sweeps an instrument's ALC loop across frequency and records how its readings respond to the
 * reference DAC, with one chosen DAC held at each of a range of values, and writes the results as
 * CSV files and graphs. UserSetup builds the DAC and analog-bus measurement objects and loads
 * calibration arrays. UserRun then picks the evaluated DAC and the open or closed ALC state
 * through FindEvalDac, and applies any fixed DAC values through SetupALCDacs. It then runs one of
 * three sweeps: a generic eval-by-ref-DAC sweep, a detector-voltage search (RunDetVPower) or a
 * modulator-current sweep (RunModI). The shared fields mPowerCsvTable and mSlopeCsvTable gather
 * columns during the sweep, and the store methods turn those columns into CSV rows in the working
 * directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Gondor.Base;
using Agilent.CalTest.ModuleCommon;
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Registers the class as a calibration-step algorithm; the class is an adjustment step whose
    /// settings are the browsable properties below, each of which can be saved to and loaded from a
    /// two-column key,value file.
    /// </summary>
    [CalTestAlgorithmAttribute(901, "ALC Eval using Abus", OperationTypeEnum.CalibrateStep , OperationRecoverTypeEnum.None )]
    [DesignerCategory("Code")]
    internal class ALCEval : MxgAdjustmentBase
    {

        #region Private and Protected Variables

        /// <summary>
        /// Frequency, in MHz, at or above which a microwave instrument uses the "MW:" variants of
        /// the linearity, modulator offset and modulator gain DACs instead of the "RF:" ones; both
        /// FindEvalDac and SetupALCDacs test against it.
        /// </summary>
        const double HIGHBANDMHZ = 3200;

        /// <summary>
        /// Cached by the ConfigurationService getter on first use.
        /// </summary>
        private IConfigurationService mConfigurationService;
        
        ///set once per run
        private string mRunName = "";
        private double mStartFreqMhz = 500;
        private double mStopFreqMhz = 6000;
        private double mFreqStepMhz = 500;

        private double mEvalDacStart = 1000;
        private double mEvalDacStop = 3000;
        private double mEvalDacStep = 100;

        private double mRefDacStart = 10000;
        private double mRefDacStop = 60000;
        private double mRefDacStep = 200;
        /// <summary>
        /// Set as a side effect of FindEvalDac and read by UserRun to decide whether to close the
        /// ALC loop or open it; the eval modes that drive the loop directly need it closed.
        /// </summary>
        private bool mAlcClosed = false;

        private DacSetting RefDac;
        private DacSetting BulkrDac;
        private EvalDACName mEvalDac = EvalDACName.BULKR;
        private DacSetting DetOffsetDac;
        /// <summary>
        /// Every "Value" field starts as NaN, meaning "leave this DAC alone"; SetupALCDacs and
        /// StoreProperties2File skip any field still at NaN.
        /// </summary>
        private double mBulkrValue = double.NaN;
        private double mDetOffsValue = double.NaN;
        private DacSetting PreDistDacLow1;
        private DacSetting PreDistDacLow2;
        private DacSetting PreDistDacHigh;
        private double mLogBkptValue = double.NaN;
        private DacSetting LogBkptDac;
        private DacSetting LinDac;
        private DacSetting ModOffsetDac;
        private DacSetting ModBiasDac;
        private DacSetting MWLinDac;
        private DacSetting MWModOffsetDac;
        private DacSetting MWModBiasDac;
        private double mModOffValue = double.NaN;
        private double mModBiasValue = double.NaN;
        private double mPredisHighValue = double.NaN;
        private double mPredisLow1Value = double.NaN;
        private double mPredisLow2Value = double.NaN;
        private double mLinDacValue = double.NaN;
        private DacSetting PowerLimitDac;
        private DacSetting BandSel;
        private DacSetting IntBwCtl;
        private DacSetting ModDrvCtl;
        private double mIntBwCtl = double.NaN;
        private double mModDrvCtl = double.NaN;

        private AbusMeas mALCIntAbus;
        private AbusMeas mDetVAbus;
        private AbusMeas mModIAbus;
        private AbusMeas mModDriveAbus;
        /// <summary>
        /// Calibration arrays from the instrument, read in UserSetup and indexed by the position
        /// that findIndexLowerBound returns from mRFChainIndex for a frequency in kHz.
        /// </summary>
        private List<double> mDigMidVRefDac;
        private List<double> mRFChainIndex;
        /// <summary>
        /// Loaded only when the eval mode is DETVOLTS, which is also the only mode that reads it.
        /// </summary>
        private List<double> m0dbAtten;
        /// <summary>
        /// Fixed path used by both StoreProperties2File and SetPropertiesFromFile, so a saved setup
        /// can be read back into another instance.
        /// </summary>
        private string mFilename = "C:\\alcEval.csv";

        /// <summary>
        /// Each inner list is one CSV column: index 0 holds the column header and the following
        /// indices hold one value per sweep point. storeTable transposes these columns into rows,
        /// so every inner list must be as long as the first one.
        /// </summary>
        private List<List<string>> mSlopeCsvTable = new List<List<string>>();
        private List<List<string>> mPowerCsvTable = new List<List<string>>();
        /// <summary>
        /// Selects what UserRun measures. Most names pick a DAC to step through
        /// EvalDacStart..EvalDacStop. ALC_LINEARITY and OPENLOOP_LINEARITY sweep the ref DAC alone,
        /// DETVOLTS reads the detector at three ref DAC points per frequency, and DETVPOWER and
        /// MODI run their own routines.
        /// </summary>
        public enum EvalDACName
        {
            /// <summary>
            /// SetPropertiesFromFile matches these names as text, so a new member must also be
            /// added to its DacName chain or it will load as OPENLOOP_LINEARITY.
            /// </summary>
            BULKR, DET_OFFSET, LOG_BKPT, MOD_OFFSET, MOD_BIAS, PREDIST_HIGH, PREDIST_LOW1, PREDIST_LOW2, MOD_LIN, ALC_LINEARITY, OPENLOOP_LINEARITY,DETVOLTS,DETVPOWER,MODI
        }
        #endregion

        #region Public functions
        public ALCEval(System.ComponentModel.IContainer container): base(container)
		{
			
		}
        public ALCEval()
		{
		}

        #endregion

        #region Private Methods

        #endregion

        #region Protected and Internal Methods


        /// <summary>
        /// Looks up the configuration service through the component's service provider only on the
        /// first call and reuses the result; the store methods need it for WorkingDirectory, so it
        /// must be resolvable by the time results are written.
        /// </summary>
        public IConfigurationService ConfigurationService
        {
            get
            {
                if (mConfigurationService == null)
                {
                    mConfigurationService = (IConfigurationService)this.GetService(typeof(IConfigurationService));
                }
                return mConfigurationService;
            }
        }
        #endregion

        #region User Persistent Variables
        /// <summary>
        /// Prefix joined onto every result file name in the working directory; runs that share a
        /// RunName and eval mode overwrite each other's files.
        /// </summary>
        [Browsable(true)]
        [Category("File Name")]
        [Description("Unique file name specifier i.e. MyFifthALCTweak")]
        public string RunName
        {
            get { return mRunName; }
            set { mRunName = value; }
        }

        /// <summary>
        /// The three frequency settings drive an inclusive floating-point loop, so a stop value
        /// that is an exact multiple of the step from the start is measured: 500 to 6000 by 500
        /// gives 12 frequencies. The step must be positive for the loop to end.
        /// </summary>
        [Browsable(true)]
        [Category("Frequency Settings")]
        public double StartFreqMhz
        {
            get { return mStartFreqMhz; }
            set { mStartFreqMhz = value; }
        }

        [Browsable(true)]
        [Category("Frequency Settings")]
        public double StopFreqMhz
        {
            get { return mStopFreqMhz; }
            set { mStopFreqMhz = value; }
        }

        [Browsable(true)]
        [Category("Frequency Settings")]
        public double FreqStepMhz
        {
            get { return mFreqStepMhz; }
            set { mFreqStepMhz = value; }
        }

        /// <summary>
        /// The eval DAC range is stepped inclusively for the generic sweep, so the defaults give 21
        /// curves: 1000, 1100 and so on up to 3000. In DETVPOWER mode the same three values are
        /// negated and used as detector targets.
        /// </summary>
        [Browsable(true)]
        [Category("EVAL DAC Settings")]
        public double EvalDacStart
        {
            get { return mEvalDacStart; }
            set { mEvalDacStart = value; }
        }

        [Browsable(true)]
        [Category("EVAL DAC Settings")]
        public double EvalDacStop
        {
            get { return mEvalDacStop; }
            set { mEvalDacStop = value; }
        }

        [Browsable(true)]
        [Category("EVAL DAC Settings")]
        public double EvalDacStep
        {
            get { return mEvalDacStep; }
            set { mEvalDacStep = value; }
        }

        /// <summary>
        /// Defines the x axis of every curve: each ref DAC setting from start to stop is applied in
        /// turn, 251 points with the defaults.
        /// </summary>
        [Browsable(true)]
        [Category("REF DAC Settings")]
        public double RefDacStart
        {
            get { return mRefDacStart; }
            set { mRefDacStart = value; }
        }

        [Browsable(true)]
        [Category("REF DAC Settings")]
        public double RefDacStop
        {
            get { return mRefDacStop; }
            set { mRefDacStop = value; }
        }

        [Browsable(true)]
        [Category("REF DAC Settings")]
        public double RefDacStep
        {
            get { return mRefDacStep; }
            set { mRefDacStep = value; }
        }


        [Description("Select which DAC to Evaluate")]
        [Browsable(true)]
        [Category("EVAL DAC Settings")]
        public EvalDACName EvalDac
        {
            get { return mEvalDac; }
            set { mEvalDac = value; }
        }

        /// <summary>
        /// The remaining "Other DAC" values are applied once per frequency by SetupALCDacs, except
        /// the one that matches the DAC currently being evaluated.
        /// </summary>
        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double BulkrValue
        {
            get { return mBulkrValue; }
            set { mBulkrValue = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double DetOffsValue
        {
            get { return mDetOffsValue; }
            set { mDetOffsValue = value; }
        }



        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double LogBkptValue
        {
            get { return mLogBkptValue; }
            set { mLogBkptValue = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double ModOffValue
        {
            get { return mModOffValue; }
            set { mModOffValue = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double ModBiasValue
        {
            get { return mModBiasValue; }
            set { mModBiasValue = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double PredisHighValue
        {
            get { return mPredisHighValue; }
            set { mPredisHighValue = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double PredisLow1Value
        {
            get { return mPredisLow1Value; }
            set { mPredisLow1Value = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double PredisLow2Value
        {
            get { return mPredisLow2Value; }
            set { mPredisLow2Value = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double LinDacValue
        {
            get { return mLinDacValue; }
            set { mLinDacValue = value; }
        }
        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double IntBWCtlLatchValue
        {
            get { return mIntBwCtl; }
            set { mIntBwCtl = value; }
        }

        [Description("Leave as NaN to Let FW set this Dac")]
        [Browsable(true)]
        [Category("Other DAC Settings")]
        public double ModDrvCtlLatchValue
        {
            get { return mModDrvCtl; }
            set { mModDrvCtl = value; }
        }
      



        #endregion

        /// <summary>
        /// Builds all hardware handles before UserRun. Microwave instruments get "MW:"-named bulk
        /// R, detector offset and ref DACs plus the MW linearity, offset and gain DACs; other
        /// instruments get "RF:" names and leave the MW-only handles null. That is sound only
        /// because every use of an MW handle is guarded by IsuWave.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            // create Dacs.
            if (mDut.IsuWave)
            {

                BulkrDac = new DacSetting(mDut, "MW: ALC_BULK_R_DAC", 0x800, 0, 4095, 1);
                DetOffsetDac = new DacSetting(mDut, "MW: DET_OFFSET_DAC", 0x800, 0, 4095, 1);
                MWLinDac = new DacSetting(mDut, "MW: ALC_MOD_LIN_DAC", 0x800, 0, 4095, 1);
                MWModBiasDac = new DacSetting(mDut, "MW: ALC_MODGAIN", 128, 0, 256, 1);
                MWModOffsetDac = new DacSetting(mDut, "MW: ALC_MOD_OFFSET_DAC", 0x800, 0, 4095, 1);
                RefDac = new DacSetting(mDut, "MW: ALC_LVL_DAC", 32000, 0, 65535, 1);
            }
            else
            {
                BulkrDac = new DacSetting(mDut, "RF: ALC_BULK_R_DAC", 0x800, 0, 4095, 1);
                DetOffsetDac = new DacSetting(mDut, "RF: ALC_DETECTOR_OFFSET_DAC", 0x800, 0, 4095, 1);
                RefDac = new DacSetting(mDut, "RF: ALC_REF_DAC", 32000, 0, 65535, 1);
            }

            LogBkptDac = new DacSetting(mDut, "MW: LOG_BREAKPT_DAC", 0x800, 0, 4095, 1);
            PreDistDacLow1 = new DacSetting(mDut, "RF: ALC_PREDISTORT_LOW1_DAC", 0x800, 0, 4095, 1);
            PreDistDacLow2 = new DacSetting(mDut, "RF: ALC_PREDISTORT_LOW2_DAC", 0x800, 0, 4095, 1);
            PreDistDacHigh = new DacSetting(mDut, "RF: ALC_PREDISTORT_HIGH_DAC", 0x800, 0, 4095, 1);
            LinDac = new DacSetting(mDut, "RF: ALC_MOD_LIN_DAC", 0x800, 0, 4095, 1);
            ModBiasDac = new DacSetting(mDut, "RF: ALC_MOD_GAIN_DAC", 0x800, 0, 4095, 1);
            ModOffsetDac = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", 0x800, 0, 4095, 1);
            // Created here, but SetupALCDacs writes the power limit latch directly by name rather
            // than through this handle.
            PowerLimitDac = new DacSetting(mDut, "RF: ALC_POWER_LIMIT_DAC", 4095, 0, 4095, 1);

            // Create Abus Measurements.
            mALCIntAbus = new AbusMeas(mDut, "RF: ALC_LOOP_INT", 0, 0, 1, 200);
            mDetVAbus = new AbusMeas(mDut, "RF: ALC_DET", 0, 0, 1, 1000);
            mModIAbus = new AbusMeas(mDut, "RF: ALC_MOD_I", 0, 0, 1, 200);
            mModDriveAbus = new AbusMeas(mDut, "RF: ALC_MOD_DRIVE", 0, 0, 1, 200);
            BandSel = new DacSetting(mDut, "RF: RF_BAND_SEL", 0, 0, 15, 1);
            IntBwCtl = new DacSetting(mDut, "RF: ALC_INT_BW_CTL", 0, 0, 0xFF, 1);
            ModDrvCtl = new DacSetting(mDut, "RF: ALC_MOD_DRV_CTL", 0, 0, 0xFF, 1);

            // The 0 dB attenuation table is fetched only when the mode is already DETVOLTS at
            // setup time, so changing EvalDac to DETVOLTS after setup leaves m0dbAtten null.
            if (mEvalDac == EvalDACName.DETVOLTS)
            {
                m0dbAtten = mDut.GetCalArray("RF: ATTEN 0DB");
            }
            mRFChainIndex = mDut.GetCalArray("RF: RF CHAIN INDEX");
            
            mDigMidVRefDac = mDut.GetCalArray("RF: ALC REF DAC MIDV DIGITAL");
            // Status starts as Pass and nothing in this class lowers it, so UserRun returns Pass
            // unless a derived class or the base changes it.
            Status = PrimaryOutcome.Pass;
            mDut.RFState = true;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Writes every sweep setting as a "key,value" line, truncating any earlier content first;
        /// the keys are exactly the ones SetPropertiesFromFile matches.
        /// </summary>
        public void StoreProperties2File()
        {
            FileStream fs = new FileStream(mFilename, FileMode.OpenOrCreate);
            fs.SetLength(0); // remove everything previously in file
            fs.Position = 0;  // replace at first position
            StreamWriter textWriter = new StreamWriter(fs);

            // write (or overwrite) a bunch of text
            textWriter.WriteLine("StepFreqMHz," + FreqStepMhz.ToString());
            textWriter.WriteLine("StartFreqMHz," + StartFreqMhz.ToString());
            textWriter.WriteLine("StopFreqMHz," + StopFreqMhz.ToString());
            textWriter.WriteLine("RefDacStart," + RefDacStart.ToString());
            textWriter.WriteLine("RefDacStop," + RefDacStop.ToString());
            textWriter.WriteLine("RefDacStep," + RefDacStep.ToString());
            textWriter.WriteLine("FileName," + RunName);
            textWriter.WriteLine("EvalStart," + EvalDacStart.ToString());
            textWriter.WriteLine("EvalStop," + EvalDacStop.ToString());
            textWriter.WriteLine("EvalStep," + EvalDacStep.ToString());
            textWriter.WriteLine("DacName," + EvalDac.ToString());
            // Double.CompareTo treats NaN as equal to NaN, so this test is true only for a set
            // value; NaN entries are left out, and reading the file back leaves those properties
            // at whatever they already hold.
            if (BulkrValue.CompareTo(double.NaN) != 0) textWriter.WriteLine("BULKR," + BulkrValue.ToString());
            if (DetOffsValue.CompareTo(double.NaN) != 0) textWriter.WriteLine("DetOffsValue," + DetOffsValue.ToString());
            if (LogBkptValue.CompareTo(double.NaN) != 0) textWriter.WriteLine("LogBkptValue," + LogBkptValue.ToString());
            if (ModOffValue.CompareTo(double.NaN) != 0) textWriter.WriteLine("ModOffValue," + ModOffValue.ToString());
            if (ModBiasValue.CompareTo(double.NaN) != 0) textWriter.WriteLine("ModBiasValue," + ModBiasValue.ToString());
            if (PredisHighValue.CompareTo(double.NaN) != 0) textWriter.WriteLine("PredisHighValue," + PredisHighValue.ToString());
            if (PredisLow1Value.CompareTo(double.NaN) != 0) textWriter.WriteLine("PredisLow1Value," + PredisLow1Value.ToString());
            if (PredisLow2Value.CompareTo(double.NaN) != 0) textWriter.WriteLine("PredisLow2Value," + PredisLow2Value.ToString());
            if (LinDacValue.CompareTo(double.NaN) != 0) textWriter.WriteLine("LinDacValue," + LinDacValue.ToString());
            textWriter.Flush();
            textWriter.Close();

        }

        /// <summary>
        /// Reads mFilename line by line and assigns each recognised key to its property; unknown
        /// keys are ignored. Each line is split on commas and only the first two fields are used,
        /// so a RunName containing a comma is cut at that comma.
        /// </summary>
        public void SetPropertiesFromFile()
        {
            StreamReader textReader = new StreamReader(mFilename);
            if (textReader != null)
            {
                // The body runs before EndOfStream is checked, so the first line is read even when
                // the loop then stops; every later line is read while the stream still has data.
                do
                {
                    // read line in file
                    String nextLine = textReader.ReadLine();
                    String[] args = nextLine.Split(',');

                    if (args[0] == "StepFreqMHz") FreqStepMhz = Convert.ToDouble(args[1]);
                    if (args[0] == "StartFreqMHz") StartFreqMhz = Convert.ToDouble(args[1]);
                    if (args[0] == "StopFreqMHz") StopFreqMhz = Convert.ToDouble(args[1]);
                    if (args[0] == "RefDacStart") RefDacStart = Convert.ToDouble(args[1]);
                    if (args[0] == "RefDacStop") RefDacStop = Convert.ToDouble(args[1]);
                    if (args[0] == "RefDacStep") RefDacStep = Convert.ToDouble(args[1]);
                    if (args[0] == "FileName") RunName = args[1];
                    if (args[0] == "EvalStart") EvalDacStart = Convert.ToDouble(args[1]);
                    if (args[0] == "EvalStop") EvalDacStop = Convert.ToDouble(args[1]);
                    if (args[0] == "EvalStep") EvalDacStep = Convert.ToDouble(args[1]);
                    if (args[0] == "BULKR") BulkrValue = Convert.ToDouble(args[1]);
                    if (args[0] == "DetOffsValue") DetOffsValue = Convert.ToDouble(args[1]);
                    if (args[0] == "LogBkptValue") LogBkptValue = Convert.ToDouble(args[1]);
                    if (args[0] == "ModOffValue") ModOffValue = Convert.ToDouble(args[1]);
                    if (args[0] == "ModBiasValue") ModBiasValue = Convert.ToDouble(args[1]);
                    if (args[0] == "PredisHighValue") PredisHighValue = Convert.ToDouble(args[1]);
                    if (args[0] == "PredisLow1Value") PredisLow1Value = Convert.ToDouble(args[1]);
                    if (args[0] == "PredisLow2Value") PredisLow2Value = Convert.ToDouble(args[1]);
                    if (args[0] == "LinDacValue") LinDacValue = Convert.ToDouble(args[1]);

                    // Matches the text that EvalDac.ToString() wrote. Anything unmatched,
                    // including "OPENLOOP_LINEARITY" itself, falls through to OPENLOOP_LINEARITY.
                    if (args[0] == "DacName")
                    {
                        if (args[1] == "BULKR") EvalDac = EvalDACName.BULKR;
                        else if (args[1] == "DET_OFFSET") EvalDac = EvalDACName.DET_OFFSET;
                        else if (args[1] == "LOG_BKPT") EvalDac = EvalDACName.LOG_BKPT;
                        else if (args[1] == "MOD_OFFSET") EvalDac = EvalDACName.MOD_OFFSET;
                        else if (args[1] == "MOD_BIAS") EvalDac = EvalDACName.MOD_BIAS;
                        else if (args[1] == "PREDIST_HIGH") EvalDac = EvalDACName.PREDIST_HIGH;
                        else if (args[1] == "PREDIST_LOW1") EvalDac = EvalDACName.PREDIST_LOW1;
                        else if (args[1] == "PREDIST_LOW2") EvalDac = EvalDACName.PREDIST_LOW2;
                        else if (args[1] == "MOD_LIN") EvalDac = EvalDACName.MOD_LIN;
                        else if (args[1] == "ALC_LINEARITY") EvalDac = EvalDACName.ALC_LINEARITY;
                        else if (args[1] == "DETVOLTS") EvalDac = EvalDACName.DETVOLTS;
                        else if (args[1] == "DETVPOWER") EvalDac = EvalDACName.DETVPOWER;
                        else if (args[1] == "MODI") EvalDac = EvalDACName.MODI;
                        else EvalDac = EvalDACName.OPENLOOP_LINEARITY;
                    }
                } while (!textReader.EndOfStream);
                textReader.Close();
            }
        }

        // Here is where the work is actually done
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Called before the ALC decision below because FindEvalDac is what sets mAlcClosed for
            // the selected mode; the DAC it returns is replaced at each frequency.
            DacSetting evalDac = FindEvalDac(StartFreqMhz);
            double meas, lastMeas, plotR;
            IXYGraphProperties graph;
            IXYCurveProperties curve;
            List<string> csvSlopeCurveTable;
            List<string> csvPowerCurveTable;

            List<string> upperVtable = new List<string>();
            List<string> lowerVtable = new List<string>();
            List<string> midVtable = new List<string>();
            List<string> freqs = new List<string>();

            int evalDacCounter = 0;
            int slopeCounter = 0;

            // set up the hardware for power by default by opening the ALC.
            // If the eval is directly a dac that controls the ALC, then it must be closed.
            if (mAlcClosed)
            {
                mDut.AlcOpen = false;
            }
            else
            {
                mDut.PowerSearchMode(false);
                mDut.AlcOpen = true; // must be done after any ALC Setting has been changed, particularly for RF Section.
            }

            // old ugly way
            if (mEvalDac == EvalDACName.DETVPOWER)
                RunDetVPower();
            else if (mEvalDac == EvalDACName.MODI)
                RunModI();
            else {
                // The generic branch writes a header first: linearity modes log frequency, ref DAC
                // and power; DETVOLTS seeds each of its four output columns with a header row; all
                // other modes also log the eval DAC value.
                if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY)
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, String.Format("Freq (MHz) , Ref Dac, Power", EvalDac.ToString()));
                else if (mEvalDac == EvalDACName.DETVOLTS)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, String.Format("Freq (MHz) , Low DetV, Mid DetV, Hi DetV", EvalDac.ToString()));
                    midVtable.Add("MidV RefDac,MidV DetV,MidV ModI");
                    freqs.Add("Freq (MHz)");
                    lowerVtable.Add("LowVRefDac,LowV DetV, LowV ModI");
                    upperVtable.Add("HiVRefDac,HiV DetV, HiV ModI");

                }
                else
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, String.Format("Freq (MHz) , {0} Dac , Ref Dac, Power", EvalDac.ToString()));


                // Each frequency starts from 10 dBm with ALC speed-up on. MeasFreq is a hook for
                // derived classes and runs before the DACs are set up. FindEvalDac runs again
                // because the MW and RF variant of the evaluated DAC depends on the frequency.
                for (double freq = StartFreqMhz; freq <= StopFreqMhz; freq += FreqStepMhz)
                {
                    mDut.Frequency_MHz = freq;
                    mDut.Amplitude_dBm = 10.0;
                    mDut.SetALCSpeedUp(true);
                    MeasFreq(freq);
                    evalDac = FindEvalDac(freq);
                    SetupALCDacs(freq);
                    CreateGraph(freq, out graph);

                    ///straight linearity plots
                    if (EvalDac != EvalDACName.ALC_LINEARITY && EvalDac != EvalDACName.OPENLOOP_LINEARITY)
                    {
                        mSlopeCsvTable.Clear();
                        mPowerCsvTable.Clear();
                    }
                    evalDacCounter = 0;
                    // DETVOLTS takes three readings per frequency instead of a sweep: ref DAC at
                    // the calibrated mid point, then mid plus and mid minus 400 times the 0 dB
                    // attenuation entry. If that entry were 2.5, the offset would be 800*2.5/2 =
                    // 1000 counts, giving midV, midV+1000 and midV-1000.
                    if (mEvalDac == EvalDACName.DETVOLTS)
                    {
                        // find the  mid V ref Dac point.
                        int rfChainIndex = MiscUtils.findIndexLowerBound(mRFChainIndex, freq * 1e3);
                        double midV = mDigMidVRefDac[rfChainIndex];
                        double attenEqualsDetV = 800 * m0dbAtten[rfChainIndex] / 2;
                        freqs.Add(freq.ToString());
                        RefDac.ApplySetting(midV);
                        // The 10 ms pause after each ref DAC change comes before the detector and
                        // modulator-current readings, which are scaled by 5 and 50 before being
                        // stored.
                        MiscUtils.sleep(10);
                        double middetV = mDetVAbus.MakeMeas() / 5;
                        double midmodI = mModIAbus.MakeMeas() / 50;
                        midVtable.Add(midV.ToString() + "," + middetV.ToString() + "," + midmodI.ToString());
                        RefDac.ApplySetting(midV + attenEqualsDetV);
                        MiscUtils.sleep(10);
                        double Hidetv = mDetVAbus.MakeMeas() / 5;
                        double Himodi = mModIAbus.MakeMeas() / 50;
                        upperVtable.Add((midV + attenEqualsDetV).ToString() + "," + Hidetv.ToString() + "," + Himodi.ToString());
                        RefDac.ApplySetting(midV - attenEqualsDetV);
                        MiscUtils.sleep(10);
                        double lowdetv = mDetVAbus.MakeMeas() / 5;
                        double lowmodi = mModIAbus.MakeMeas() / 50;
                        lowerVtable.Add((midV - attenEqualsDetV).ToString() + "," + lowdetv.ToString() + "," + lowmodi.ToString());
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, string.Format("{0}    {1}     {2}       {3}",freq,lowdetv,middetV,Hidetv));
                    }
                    else
                    {
                        // One curve per eval DAC value. Linearity modes never apply evalDac (it is
                        // null for them) and leave after one pass through the break below, so they
                        // produce exactly one curve per frequency.
                        for (double evalDacV = EvalDacStart; evalDacV <= EvalDacStop; evalDacV += EvalDacStep)
                        {
                            // graph's curve
                            curve = GraphingService.GetCurveProperties();
                            curve.Label = EvalDac.ToString();
                            csvSlopeCurveTable = new List<string>();
                            csvPowerCurveTable = new List<string>();
                            if (mEvalDac != EvalDACName.ALC_LINEARITY && mEvalDac != EvalDACName.OPENLOOP_LINEARITY)
                            {
                                evalDac.ApplySetting(evalDacV);
                                curve.Label = EvalDac.ToString() + "=" + evalDacV.ToString();
                                csvSlopeCurveTable.Add(EvalDac.ToString() + "=" + evalDacV.ToString());
                                csvPowerCurveTable.Add(EvalDac.ToString() + "=" + evalDacV.ToString());
                            }
                            else
                            {
                                csvSlopeCurveTable.Add(mEvalDac.ToString() + " @ " + freq.ToString() + " MHz");
                                csvPowerCurveTable.Add(mEvalDac.ToString() + " @ " + freq.ToString() + " MHz");
                            }

                            GraphingService.PlotCurveOnGraph(graph, curve);
                            // The curve is registered with the graph before any points exist;
                            // points are added to it through GraphingService as the ref DAC loop
                            // runs.
                            curve.SymbolType = SymbolType.None;

                            lastMeas = double.NaN;
                            slopeCounter = 0;
                            // Every ref DAC point goes into the power column, but the slope/plot
                            // column starts at the second point because GetPlotValue receives both
                            // this and the previous reading. With 251 ref points, the power column
                            // holds 1+251 entries and the slope column 1+250.
                            for (double refDacV = RefDacStart; refDacV <= RefDacStop; refDacV += RefDacStep)
                            {
                                RefDac.ApplySetting(refDacV);
                                meas = MakeTheMeasurement();
                                csvPowerCurveTable.Add(meas.ToString());

                                if (refDacV != RefDacStart)
                                {
                                    // The base GetPlotValue returns the raw reading, so the graph
                                    // shows the measurement itself; a derived class can override
                                    // it to return something computed from the current and
                                    // previous readings, such as a slope.
                                    plotR = GetPlotValue(meas, lastMeas);
                                    GraphingService.AddPointToCurve(graph, curve, refDacV, plotR);
                                    csvSlopeCurveTable.Add(plotR.ToString());
                                    if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY)
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, String.Format("{0} , {1} ,{2}", freq, refDacV, meas));
                                    else
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, String.Format("{0} , {1} , {2} ,{3}", freq, evalDacV, refDacV, meas));
                                    slopeCounter++;
                                }
                                // Kept even for the first point, so the second point has a
                                // previous reading to pass to GetPlotValue.
                                lastMeas = meas;
                            }
                            evalDacCounter++;
                            mSlopeCsvTable.Add(csvSlopeCurveTable);
                            mPowerCsvTable.Add(csvPowerCurveTable);
                            if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY)
                            {
                                break;
                            }
                        }
                    }

                    // Per-frequency files are written only for modes that evaluate a DAC; DETVOLTS
                    // and the linearity modes write once after the frequency loop.
                    if (mEvalDac != EvalDACName.DETVOLTS && mEvalDac != EvalDACName.ALC_LINEARITY && mEvalDac != EvalDACName.OPENLOOP_LINEARITY)
                        storeTable(freq);


                }
                // Because DETVOLTS cleared mPowerCsvTable at each frequency, after the loop it
                // holds only these four columns: frequencies, low, mid and high. Each column has a
                // header plus one entry per frequency, as storeDetVTable requires.
                if (mEvalDac == EvalDACName.DETVOLTS)
                {
                    mPowerCsvTable.Add(freqs);
                    mPowerCsvTable.Add(lowerVtable);
                    mPowerCsvTable.Add(midVtable);
                    mPowerCsvTable.Add(upperVtable);
                    storeDetVTable();
                }
                // Uses the default freq_mhz of 0, so the linearity files end in "0MHz.csv" even
                // though they hold every frequency.
                if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY) storeTable();

            }
            return Status;
        }

        /// <summary>
        /// Sweeps the ref DAC at each frequency and records output power, modulator current and
        /// modulator drive at each point. It then writes a Linearity CSV with one row per ref DAC
        /// and a Flatness CSV with one row per frequency. Columns are appended to the shared
        /// mPowerCsvTable: the ref DAC labels once, then three columns per frequency in the order
        /// power, ModI, drive.
        /// </summary>
        private void RunModI()
        {
            List<double> lastRefDacs = new List<double>();
            for (int i = 0; i < 100; i++) lastRefDacs.Add(0);
            List<string> ModIs = new List<string>();
            List<string> ModIdrv = new List<string>();
            List<string> freqs = new List<string>();
            List<string> evalDacs;
            List<List<string>> refDacs = new List<List<string>>();
            List<string> refDacStrings = new List<string>();
            double refDacV, ModI, plotR, targetV, modDrive;
            double lastDet = 0;
            double lastRefDac = 0;
            double testSlope = -10;
            int rfIndex = 0;

            mDut.Amplitude_dBm = 10.0;
            freqs.Add("Freq (MHz)");
            refDacStrings.Add("Ref Dac");
            int refDacCounter;
            int fCounter = 0;
            for (double freq = StartFreqMhz; freq <= StopFreqMhz; freq += FreqStepMhz)
            {

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, String.Format("** Freq= {0} MHz ***\n", freq));

                rfIndex = MiscUtils.findIndexLowerBound(mRFChainIndex, freq * 1e3);
                freqs.Add(freq.ToString());



                mDut.Frequency_MHz = freq;
                mDut.Amplitude_dBm = 10.0;
                MeasFreq(freq);
                evalDacs = new List<string>();
                ModIs = new List<string>();
                ModIdrv = new List<string>();
                evalDacs.Add(string.Format("Power at {0} MHz", freq));
                ModIs.Add(string.Format("Mod I at {0} MHz", freq));
                ModIdrv.Add(string.Format("Mod Drive at {0} MHz", freq));


                // varying ref Dac loop
                refDacCounter = 0;

                // rough
                for (refDacV = RefDacStart; refDacV <= RefDacStop; refDacV += RefDacStep)
                {

                    // The ref DAC labels are collected only on the first frequency, so the loop
                    // bounds must not change between frequencies; later lists are indexed against
                    // these labels.
                    if (freq == StartFreqMhz) refDacStrings.Add(refDacV.ToString());
                    RefDac.ApplySetting(refDacV);
                    // A 100 ms pause after each ref DAC change, before the three readings are
                    // taken; each reading is rounded with MiscUtils.pround, and ModI is divided by
                    // 50 first.
                    MiscUtils.sleep(100);
                    ModI = MiscUtils.pround(mModIAbus.MakeMeas() / 50, -5);
                    plotR = MiscUtils.pround(MakeTheMeasurement(),-3);
                    modDrive = MiscUtils.pround(mModDriveAbus.MakeMeas(), -4);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, string.Format(" Freq = {0}\t RefDac= {1}\tModIV = {2:f5}\tMod Drive = {3:f5}\t Power = {4}", freq, refDacV, ModI, modDrive, plotR));
                    evalDacs.Add(plotR.ToString());
                    ModIs.Add(ModI.ToString());
                    ModIdrv.Add(modDrive.ToString());
                }

                if (freq == StartFreqMhz) mPowerCsvTable.Add(refDacStrings);
                mPowerCsvTable.Add(evalDacs);
                mPowerCsvTable.Add(ModIs);
                mPowerCsvTable.Add(ModIdrv);
                fCounter++;
            }
            // Both file names carry RunName and the eval mode name; StreamWriter overwrites any
            // existing file of the same name.
            string fileName = ConfigurationService.WorkingDirectory + "//" + RunName + EvalDac.ToString() + "Flatness.csv";
            string linearityFileName = ConfigurationService.WorkingDirectory + "//" + RunName + EvalDac.ToString() + "Linearity.csv";
            StreamWriter linWriteFile = new StreamWriter(linearityFileName);
            StreamWriter flatWriteFile = new StreamWriter(fileName);
                String row = "";
                // Transposes every column into rows: row j has entry j from each list. Row 0 is
                // the headers, and rows 1.. pair each ref DAC setting with every frequency's three
                // readings.
                for (int j = 0; j < refDacStrings.Count; j++)
                {
                    row = "";
                    for (int item = 0; item < mPowerCsvTable.Count; item++)
                    {
                        row = row + mPowerCsvTable[item][j] + ",";
                    }
                    linWriteFile.WriteLine(row);
                }
                linWriteFile.Close();
                row = freqs[0];
                for (int j = 1; j < refDacStrings.Count; j++)
                {
                    row += string.Format(",RefDac= {0} Power, RefDac = {0} ModI, RefDac = {0} Mod Drive",refDacStrings[j]);
                }
                flatWriteFile.WriteLine(row);
                
                
                // Frequency item k, counted from 0, has its columns at table positions 3k+1, 3k+2
                // and 3k+3, after the ref DAC label column at position 0. For the second frequency
                // that is positions 4, 5 and 6; freqs[k+1] skips the header entry.
                for (int item = 0; item < freqs.Count-1; item++)
                {
                    row = freqs[item+1];
                    for (int j = 1; j < refDacStrings.Count; j++)
                    {
                        row = row + "," + mPowerCsvTable[3*item+1][j] ;
                        row = row + "," + mPowerCsvTable[3*item+2][j] ;
                        row = row + "," + mPowerCsvTable[3*item+3][j] ;
                    }
                    flatWriteFile.WriteLine(row);
                }
                flatWriteFile.Close();
                
            

        }

        /// <summary>
        /// For each frequency and each detector target, searches for the ref DAC setting that
        /// brings the scaled detector reading within a tolerance of the target, then measures power
        /// there. It writes one CSV row per frequency, alternating power and the ref DAC setting
        /// found for each target. A search starts from the calibrated mid point on the first
        /// frequency and from the previous frequency's result for the same target after that.
        /// </summary>
        private void RunDetVPower()
        {
            List<double> lastRefDacs = new List<double>();
            // Holds the final ref DAC for each target index so the next frequency can start its
            // search there; 100 entries are pre-filled, and any target beyond that count is
            // appended instead.
            for (int i = 0; i < 100; i++) lastRefDacs.Add(0);
            List<string> results = new List<string>();
            List<string> readings = new List<string>();
            List<string> freqs = new List<string>();
            List<string> refDacLabels = new List<string>();
            List<List<string>> refDacs = new List<List<string>>();
            List<string> refDacStrings;
            double refDacV, metric, targetV, delta;
            double deltaMax = 0.1;
            double deltaMin = 0.03;
            double lastDet = 0;
            double lastRefDac = 0;
            // The starting secant slope, in scaled detector units per ref DAC count. It is
            // declared outside all loops, so the slope learned for one target carries over into
            // the next target and the next frequency.
            double testSlope = -10;
            int rfIndex = 0;

            mDut.Amplitude_dBm = 10.0;
            freqs.Add("Freq(MHz)");
            int refDacCounter;
            int fCounter = 0;
            for (double freq = StartFreqMhz; freq <= StopFreqMhz; freq += FreqStepMhz)
            {

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, string.Format("** Freq= {0} MHz ***\n", freq));

                rfIndex = MiscUtils.findIndexLowerBound(mRFChainIndex, freq * 1e3);
                refDacStrings = new List<string>();
                mDut.Frequency_MHz = freq;
                MeasFreq(freq);
                mDut.Amplitude_dBm = 10.0;
                mDut.SetALCSpeedUp(true);
                freqs.Add(freq.ToString());
                

                // varying ref Dac loop
                refDacCounter = 0;

                // rough
                for (targetV = -EvalDacStart; targetV >= -EvalDacStop; targetV -= EvalDacStep)
                {
                    delta = targetV < -500 ? deltaMin : deltaMax;
                    // Labels for the power and ref DAC header columns are built only on the first
                    // frequency, which is also the only pass that starts from the calibration
                    // table.
                    if (fCounter == 0)
                    {
                        refDacV = mDigMidVRefDac[rfIndex];
                        results.Add(string.Format("Power at {0} Det uVolts", targetV));
                        refDacLabels.Add(string.Format("Ref Dac at {0} Det uVolts", targetV));
                    }
                    else
                    {
                        refDacV = lastRefDacs[refDacCounter];
                    }
                    int i = 0;
                    // Each pass applies the ref DAC, waits 10 ms and reads the scaled detector
                    // value, for at most 15 passes. When the target-to-reading ratio is outside
                    // 1±delta, the next setting is a secant step toward the target, clipped to
                    // 5000..60000 and rounded. Example: target -1000, reading -800, slope -10
                    // gives (-1000 - -800) / -10 = +20 counts.
                    do
                    {
                            RefDac.ApplySetting(refDacV);
                            MiscUtils.sleep(10);
                            metric = mDetVAbus.MakeMeas() * 200000; 
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None, string.Format(" Target = {0}\t RefDac= {1}\tMeasV = {2}\t Slope = {3}", targetV, refDacV, metric, testSlope));
                            if ((targetV / metric > 1 + delta || targetV / metric < 1 - delta))
                            {
                                // The slope is re-estimated only from the second pass on, and only
                                // if the ref DAC actually moved, which prevents a divide by zero.
                                // It is clipped to -5..-0.5 so a noisy reading cannot flip its
                                // sign or produce a huge step.
                                if (i > 0) { if (refDacV != lastRefDac) testSlope = MiscUtils.clip((metric - lastDet) / (refDacV - lastRefDac), -5, -0.5); }
                                lastRefDac = refDacV;
                                lastDet = metric;
                                refDacV = MiscUtils.pround(MiscUtils.clip(refDacV + (targetV - metric) / testSlope, 5000, 60000),0);
                            }
                            i++;
                    }while (i < 15 && (targetV / metric > 1 + delta || targetV / metric < 1 - delta));
                    if (refDacCounter < lastRefDacs.Count) lastRefDacs[refDacCounter] = refDacV;
                    else lastRefDacs.Add(refDacV);
                    // Power is measured after the search ends, whether it met the tolerance or
                    // used up its 15 passes.
                    double power = MakeTheMeasurement();
                    readings.Add(power.ToString());
                    refDacStrings.Add(refDacV.ToString());
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.None,string.Format("Final Power = {0} dBm, RefDac = {1}, measV = {2}",power,refDacV,metric));
                    refDacCounter++;
                }
                // Row 0 of both tables is the label list, then one readings row per frequency,
                // aligned by position with freqs; the readings list is replaced afterwards so the
                // next frequency does not append to the list just stored.
                if (fCounter == 0) { mPowerCsvTable.Add(results); refDacs.Add(refDacLabels); }
                mPowerCsvTable.Add(readings);
                refDacs.Add(refDacStrings);
                readings = new List<string>();
                fCounter++;
            }
            string rawDataFileName = ConfigurationService.WorkingDirectory + "//" + RunName + EvalDac.ToString() + "RawDataMHz.csv";
            StreamWriter writeFile = new StreamWriter(rawDataFileName);
            // Each output row starts with its frequency entry from freqs and then interleaves each
            // target's power with the ref DAC found for it, so mPowerCsvTable, refDacs and freqs
            // must have matching lengths row by row.
            for (int i = 0; i < mPowerCsvTable.Count; i++)
            {
                string row = freqs[i];
                for (int j = 0; j < mPowerCsvTable[i].Count; j++)
                {
                    row = row + "," + mPowerCsvTable[i][j];
                    row = row + "," + refDacs[i][j];
                }
                writeFile.WriteLine(row);
            }
            writeFile.Close();


        }

        /// <summary>
        /// Writes the DETVOLTS columns as rows: row i has entry i from each column, each entry
        /// preceded by a comma. The row count comes from the first column (frequencies), and the
        /// file name carries RunName but not the eval mode name.
        /// </summary>
        private void storeDetVTable()
        {
            double refDacV = RefDacStart;
            String row = "DetV";
            string rawDataFileName = ConfigurationService.WorkingDirectory + "//" + RunName + "RawDataMHz.csv";
            StreamWriter writeFile = new StreamWriter(rawDataFileName);
            for (int i = 0; i < mPowerCsvTable[0].Count; i++)
            {
                row = ""; 
                for (int j = 0; j < mPowerCsvTable.Count; j++)
                {
                    row = row + "," + mPowerCsvTable[j][i];
                }
                writeFile.WriteLine(row);
            }
            writeFile.Close();
        }

        
        /// <summary>
        /// Writes two files, a slope/plot table and a raw power table, with one column per curve
        /// and one row per ref DAC point. The first row holds the curve labels. freq_mhz only forms
        /// part of the file names.
        /// </summary>
        private void storeTable(double freq_mhz=0)
        {
            double refDacV = RefDacStart;
            String row = "";
            string slopeTableName = ConfigurationService.WorkingDirectory + "//" + RunName + "Slope" + EvalDac.ToString() + freq_mhz.ToString() + "MHz.csv";
            string rawDataFileName = ConfigurationService.WorkingDirectory + "//" + RunName + "RawData" + EvalDac.ToString() + freq_mhz.ToString() + "MHz.csv";
            StreamWriter slopeWriteFile = new StreamWriter(slopeTableName);
            StreamWriter powerWriteFile = new StreamWriter(rawDataFileName);
            // Slope row i is labelled RefDacStart + i*step because slope values start at the
            // second ref point: with start 10000 and step 200, row 1 is 10200, the setting at
            // which the first slope value was plotted.
            for (int i = 0; i < mSlopeCsvTable[0].Count; i++)
            {
                if (i == 0) row = "RefDac";
                else
                    row = Convert.ToString(RefDacStart + i * RefDacStep);
                for (int j = 0; j < mSlopeCsvTable.Count; j++)
                {
                    row = row + "," + mSlopeCsvTable[j][i];
                }
                slopeWriteFile.WriteLine(row);
            }
            slopeWriteFile.Close();
            // Power row i is labelled RefDacStart + (i-1)*step because the power columns hold
            // every ref point: row 1 is 10000. Labels are recomputed from the properties, so they
            // match the data only if the start and step did not change during the run.
            for (int i = 0; i < mPowerCsvTable[0].Count; i++)
            {
                if (i == 0) row = "RefDac";
                else
                    row = Convert.ToString(RefDacStart + (i - 1) * RefDacStep);
                for (int j = 0; j < mPowerCsvTable.Count; j++)
                {
                    row = row + "," + mPowerCsvTable[j][i];
                }
                powerWriteFile.WriteLine(row);
            }
            powerWriteFile.Close();


        }


        #region Overriden Functions
        /// <summary>
        /// Hook for what each curve plots against the ref DAC; receives the current and previous
        /// readings. The base returns the current reading unchanged.
        /// </summary>
        protected virtual double GetPlotValue(double measValue, double lastMeasValue)
        {
            return measValue;
        }
        /// <summary>
        /// Reads the detector bus in DETVOLTS mode and the ALC loop integrator bus in every other
        /// mode; RunModI and RunDetVPower both call it for their power column, so an override
        /// changes those outputs too.
        /// </summary>
        protected virtual double MakeTheMeasurement()
        {
            double meas;
            if (mEvalDac == EvalDACName.DETVOLTS)
                meas = mDetVAbus.MakeMeas();
            else
                meas = mALCIntAbus.MakeMeas();
            return meas;
        }
        /// <summary>
        /// Empty hook, called after the frequency is set and before DACs are configured at each
        /// step; a derived class can take a frequency-dependent reading here.
        /// </summary>
        protected virtual void MeasFreq(double f)
        {
        }
        #endregion



        #region Utility Functions
        /// <summary>
        /// Returns the DAC to step for the current mode and, as a side effect, sets mAlcClosed. On
        /// microwave instruments at or above HIGHBANDMHZ it returns the MW variant for linearity,
        /// offset and gain. Modes with no single eval DAC return null and must not call
        /// ApplySetting on the result.
        /// </summary>
        private DacSetting FindEvalDac(double Freq_Mhz)
        {
            switch (mEvalDac)
            {
                case EvalDACName.MOD_LIN:
                    mAlcClosed = false;
                    if (mDut.IsuWave && Freq_Mhz >= HIGHBANDMHZ) return MWLinDac;
                    else return LinDac;
                case EvalDACName.PREDIST_LOW2:
                    mAlcClosed = false;
                    return PreDistDacLow2;
                case EvalDACName.PREDIST_LOW1:
                    mAlcClosed = false;
                    return PreDistDacLow1;
                // PREDIST_HIGH leaves mAlcClosed at whatever it already holds, which is its
                // initial false unless an earlier call changed it.
                case EvalDACName.PREDIST_HIGH:
                    return PreDistDacHigh;
                case EvalDACName.MOD_OFFSET:
                    mAlcClosed = false;
                    if (mDut.IsuWave && Freq_Mhz >= HIGHBANDMHZ) return MWModOffsetDac;
                    else return ModOffsetDac;
                case EvalDACName.MOD_BIAS:
                    mAlcClosed = false;
                    if (mDut.IsuWave && Freq_Mhz >= HIGHBANDMHZ) return MWModBiasDac;
                    else return ModBiasDac;
                case EvalDACName.DET_OFFSET:
                    mAlcClosed = true;
                    return DetOffsetDac;
                case EvalDACName.LOG_BKPT:
                    mAlcClosed = true;
                    return LogBkptDac;
                case EvalDACName.BULKR:
                    mAlcClosed = true;
                    return BulkrDac;
                case EvalDACName.ALC_LINEARITY:
                    mAlcClosed = true;
                    return null;
                case EvalDACName.OPENLOOP_LINEARITY:
                    mAlcClosed = false;
                    return null;
                case EvalDACName.MODI:
                    mAlcClosed = false;
                    return null;
                // Reached by DETVOLTS and DETVPOWER, which both run with the ALC closed and use no
                // eval DAC.
                default:
                    mAlcClosed = true;
                    return null;
            }
        }

        /// <summary>
        /// Runs at each frequency before the eval sweep: writes the power limit latch and then
        /// applies each fixed value that is set (not NaN), skipping the DAC under evaluation so the
        /// sweep alone controls it. The two latch values have no eval mode and are always applied
        /// when set.
        /// </summary>
        private void SetupALCDacs(double freq_MHz)
        {
            // set up default settings
            mDut.WriteLatch("RF: ALC_POWER_LIMIT_DAC", 0xFFF);

            if (EvalDac != EvalDACName.BULKR && BulkrValue.CompareTo(double.NaN) != 0)
            {
                BulkrDac.ApplySetting(BulkrValue);
            }
            if (EvalDac != EvalDACName.DET_OFFSET && DetOffsValue.CompareTo(double.NaN) != 0)
            {
                DetOffsetDac.ApplySetting(DetOffsValue);
            }
            if (EvalDac != EvalDACName.LOG_BKPT && LogBkptValue.CompareTo(double.NaN) != 0)
            {
                LogBkptDac.ApplySetting(LogBkptValue);
            }
            if (EvalDac != EvalDACName.MOD_BIAS && ModBiasValue.CompareTo(double.NaN) != 0)
            {
                // Picks the MW or RF variant by the same band test as FindEvalDac, so a fixed
                // value lands on the DAC that is active at this frequency.
                if (mDut.IsuWave && freq_MHz >= HIGHBANDMHZ) MWModBiasDac.ApplySetting(ModBiasValue);
                else ModBiasDac.ApplySetting(ModBiasValue);
            }
            if (EvalDac != EvalDACName.MOD_OFFSET && ModOffValue.CompareTo(double.NaN) != 0)
            {
                if (mDut.IsuWave && freq_MHz >= HIGHBANDMHZ) MWModOffsetDac.ApplySetting(ModOffValue);
                else ModOffsetDac.ApplySetting(ModOffValue);
            }
            if (EvalDac != EvalDACName.PREDIST_HIGH && PredisHighValue.CompareTo(double.NaN) != 0)
            {
                PreDistDacHigh.ApplySetting(PredisHighValue);
            }
            if (EvalDac != EvalDACName.PREDIST_LOW1 && PredisLow1Value.CompareTo(double.NaN) != 0)
            {
                PreDistDacLow1.ApplySetting(PredisLow1Value);
            }
            if (EvalDac != EvalDACName.PREDIST_LOW2 && PredisLow2Value.CompareTo(double.NaN) != 0)
            {
                PreDistDacLow2.ApplySetting(PredisLow2Value);
            }
            if (EvalDac != EvalDACName.MOD_LIN && LinDacValue.CompareTo(double.NaN) != 0)
            {
                if (mDut.IsuWave && freq_MHz >= HIGHBANDMHZ) MWLinDac.ApplySetting(LinDacValue);
                else LinDac.ApplySetting(LinDacValue);
            }
            if (IntBWCtlLatchValue.CompareTo(double.NaN) != 0)
            {
                IntBwCtl.ApplySetting(IntBWCtlLatchValue);
            }
            if (ModDrvCtlLatchValue.CompareTo(double.NaN) != 0)
            {
                ModDrvCtl.ApplySetting(ModDrvCtlLatchValue);
            }
            
        }

        /// <summary>
        /// Builds the graph for one frequency, with its x axis spanning the ref DAC range and a
        /// fixed y range of 400..1400. The title doubles as the graph name, so it is unique per
        /// eval mode and frequency.
        /// </summary>
        private void CreateGraph(double Freq_Mhz, out IXYGraphProperties graph)
        {
            graph = GraphingService.GetGraphProperties();
            graph.CurveColorAutoMode = true;
            graph.Title = EvalDac.ToString() + "Eval at: " + Freq_Mhz + " MHz";
            graph.Name = graph.Title;
            graph.YAxisLabel = "power slope (dac counts / dB)";
            graph.XAxisLabel = "Ref Dac setting";
            graph.XAxisMin = RefDacStart;
            graph.XAxisMax = RefDacStop;
            graph.YAxisMin = 400;
            graph.YAxisMax = 1400;
        }
        #endregion

    }
}
