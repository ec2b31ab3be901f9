using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>Implements I/Q VBLO calibration for SigGens.</summary>
	[CalTestAlgorithmAttribute(202, "I/Q VBLO Calibration", OperationTypeEnum.Cal, OperationRecoverTypeEnum.NotSupported)]
	[System.ComponentModel.DesignerCategory("Code")]
	public class IqVbloCal : MxgAdjustmentBase
	{
        private const int MAX_SETTING = 32768;        // Max number of soClip bits= SoClipMax(8)*2^MantissaBits(12)
        /// <summary>
        /// Initial capacity for the two cal lists below, not a limit.
        /// </summary>
        private const int MAX_NUM_CAL_ELEMENTS = 700;

		#region Private Members
		
		bool mAbortRequested = false;
		/// <summary>
		/// Set only in UserSetup. It gates UserRun, which returns Error when false, and it gates
		/// the BANDCROSS restore in UserCleanup.
		/// </summary>
		bool mConnectionSuccess = false;
		bool mExternalReference = false;
		
        /// <summary>
        /// The sweep in UserRun covers this range in 1000-bit steps, and the VBLO graphs use it as
        /// their Y-axis limits.
        /// </summary>
        const int MIN_VBLO_DAC_VALUE = 35000;                  // Define lower limit in the VBLO DAC
        const int MAX_VBLO_DAC_VALUE = 60000;                  // Define upper limit in the VBLO DAC
        /// <summary>
        /// A band passes only if its best total distortion is at or below -70; -80 (the max minus
        /// 10) is the acceptance level below 40000 DAC bits. The graph Y axis spans -90 to -70.
        /// </summary>
        const int MIN_DISTORTION_PWR = -90;                    // The lower value of the distortion range that defines a successful cal
        const int MAX_DISTORTION_PWR = -70;                    // The upper value of the distortion range that defines a successful cal

        private List<Double> mCalArrayFreqIndex = new List<Double>(MAX_NUM_CAL_ELEMENTS);   // Calibration array for frequency
        /// <summary>
        /// Replaced in UserSetup by the array from GetCalArrayForReadWrite, so this initial empty
        /// list is never written.
        /// </summary>
        private List<Double> mCalArrayVbloDac = new List<Double>(MAX_NUM_CAL_ELEMENTS);     // Calibration array for VBLO DAC

        /// <summary>
        /// Injected through the resource attribute, then fetched again in UserAssemble.
        /// </summary>
        [Resource(ResourceKind.Instrument, "SA")]
        private ISpectrumAnalyzer mSA = null;
        private SpecAnalyzerMeas mSAMeas;
        private Etms.MeasurementDrivers.SpecAnalyzerModelType mModelType;
        private double mSpeedupFreqMHz;
        private double mOpampBand;
        private List<Double> minSpeedupFreq;

        #endregion

        private string mRunName = "";

        #region Constructors

		/// <summary>Constructor for Designer support. DO NOT USE.</summary>
		public IqVbloCal(System.ComponentModel.IContainer container) : base(container) { }
		
		/// <summary>Default Constructor.</summary>
		public IqVbloCal() { }

		#endregion

        #region Properties

        /// This is the runName for our plots
        /// This string will parse into plots which will be 
        /// given a filename based on runName
        [Description("CalIqVblo")]
        [Browsable(true)]
        [Category("File Name")]
        public string RunName
        {
            get { return mRunName; }
            set { mRunName = value; }
        }

		#endregion

		#region AlgorithmCore Methods Overrides (Used also in User Control Mode)

		protected override void UserAssemble()
		{
			base.UserAssemble();
			
			// The explicit cast throws InvalidCastException if the submodule is not an
			// ISpectrumAnalyzer.
			mSA = (ISpectrumAnalyzer)base.SubmoduleService.GetSubmodule(this,"SA", typeof(ISpectrumAnalyzer));

		}
		protected override void UserSetup()
		{
			base.UserSetup();

            // Paired with CalibrationEnd in UserCleanup.
            CalibrationBegin();
			
			string resultStr = "";
			try{
				// Any exception while reading the model number is treated as "no analyzer".
				// UserRun then reports Error and the BANDCROSS value is never touched.
				resultStr = mSA.ModelNumber;

			}catch{
				mConnectionSuccess = false;
				return;
			}
			
			// Matching is by substring, so the last branch accepts any model string containing
			// "N9030". Unlisted models leave mConnectionSuccess false and stop setup here.
			if(resultStr.Contains("E4440A") || resultStr.Contains("E4443A") || 
				resultStr.Contains("E4445A") || resultStr.Contains("E4446A") || 
				resultStr.Contains("E4448A"))
			{
				mModelType = Etms.MeasurementDrivers.SpecAnalyzerModelType.PSA;
				mConnectionSuccess = true;
			}
			else if(resultStr.Contains("N9020A"))
			{
				mModelType = Etms.MeasurementDrivers.SpecAnalyzerModelType.MXA;
				mConnectionSuccess = true;
			}
			else if(resultStr.Contains("N9030"))
			{
				mModelType = Etms.MeasurementDrivers.SpecAnalyzerModelType.EXA;
				mConnectionSuccess = true;
			}
			else
			{
				mModelType = Etms.MeasurementDrivers.SpecAnalyzerModelType.NA;
				mConnectionSuccess = false;
				return;
			}
			mSA.InternalReferenceState = true;
			mSA.InternalReferenceOutState = true;
			MiscUtils.sleep(1000);
            mSAMeas = new SpecAnalyzerMeas(mSA,"IQ VBLO Cal",0.0,0,0,false,"Band","Normal");

			mSA.Reset();
			mSA.Preset();
			// Alignment is turned off for the whole cal and turned back on in UserCleanup.
			mSA.Align("OFF");
			mSA.OperationComplete();
			mSA.ClearErrorQueue();
			mDut.DigModState = false;
			mDut.RFState = false;
			mDut.OperationComplete();
			mDut.ClearErrorQueue();
            
            minSpeedupFreq = mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
            // Only the first element is used. Dividing by 1000 puts it in MHz so it compares with
            // the band frequency in MHz in UserRun; an empty cal array throws here.
            mSpeedupFreqMHz = minSpeedupFreq[0]/1000.0;

            // The original value is kept in mOpampBand before 99 is written, and UserCleanup
            // writes it back. This is why the restore there depends on setup reaching this point.
            mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
            mDut.WriteCal("RF: RF BANDCROSS", 2, 99) ;
            mDut.RefreshCals();
            
            mCalArrayVbloDac = GetCalArrayForReadWrite("BB: IQ VBLO");
		}

		public override PrimaryOutcome UserRun(object[] vars)
		{

			bool passedStatus = true;
            bool meas_done_bool = false;
            string command;
            string ErrStr;
            // Define calibration parameters
            int NumPowerMeas = 14;							// Number of power measurements to be taken (usually 14)
            int dacIncr = 1000;	                            // Size of increment, in DAC bits, between power measurements (should be 1000)

            int minDacValue = MIN_VBLO_DAC_VALUE;           // Define lower limit in the VBLO DAC
            int maxDacValue = MAX_VBLO_DAC_VALUE;           // Define upper limit in the VBLO DAC

            // Definition of a valid power region. These values are used to verify
            // that initially we start within a region known to be lower than the distortion
            // peak. In the case that this algorithm is used by other, then these values
            // should probably be defined as inputs or user preferences.

            int lowerDacSearchLimit = 40000;                 // Define lower limit for a valid signal power
            int upperDacSearchLimit = 55000;                 // Definition of the upper limit, for a valid signal power
            
            // (60000 - 35000) / 1000 = 25 passes, with DAC values 35000, 36000, … 59000.
            int numDacIterations = (maxDacValue - minDacValue) / dacIncr;    // Save time by evaluated a calculation
            // Seeds bestVblo for every band, so a band where no pass is accepted reports 0.
            int leakageValue = 0;							// Best DAC value found in the measurement (lower distortion or leakage value )
            uint tmpVar = 0;

            // AWG parameters
            double I_signalAmplitude = 2.0e6;	//eventually read from the user            
            uint samplePeriod_ps = 2;       // The sample period. One Sample takes the same amount of time, unless a
                                            // second sample is skept.  Therefore the unit is in Pico seconds.

            // SA measurement parameters
            double adjacentTone = 0;
            double freqDisplacement = 1e6;  // On SA, distance between the carrier and the adjacent tones
            double myFreq = 2.14e9;               // Input, but probably will be hardcoded, the frequency at which the optimal vblo must be found
            double SignalMaxPower = -9;       // The carrier power. It was -25, but the value clips the measurement
            double carrierPower = 0;
            // -9 - 20 = -29 dBm. A carrier below this at the analyzer fails the run before any
            // band is measured.
            double distortionPowerMinSignal = SignalMaxPower - 20; // Minimum carrier level expected at the SA

            /* Some Arbitrary parameters */
            double maxFreqGHz =  6e9;           // The maximum frequency for any SigGen
            int SA_atten = -1;
            int specSweepLength = 601;
            double SA_span = 0;                          // Zero span
            // -9 + 1 = -8 dBm, just above the expected carrier level.
            double SA_RefLevel = SignalMaxPower + 1;     // Define with respect to the SignalMaxPower 
            double UI_resolutionBandwidth = 5000;       // In and Out Parameter
            double SA_sweepTime = 0.05;
            // Create a list with the ISG eval frequencies that are used for the cal results.
            // Each frequencies represents a band. Later this list may be removed/hardcoded
            // into hardware bands.
            List<Double> gFreqBand = new List<Double>(){250e6,500e6, 750e6, 1e9, 
                                                    1.5e9, 2e9, 2.5e9, 3e9, 3.5e9,
                                                    4e9, 4.5e9, 5e9, 5.5e9, 6e9};

            List<Double> gCalVbloDac = new List<Double>(new double[NumPowerMeas]);
            // Distortion tones are read at f ± 2 MHz and f ± 3 MHz. The -1 MHz tone is not in this
            // list because it is read separately as the reference.
            List<int> gDistSignalMultiplier = new List<int>(){-3, -2, 2, 3};

            if (AbortRequested || mAbortRequested) {
                Status = PrimaryOutcome.Aborted;
                ErrStr = "\nIQ VBLO Cal Aborted by User. \n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                return Status;
            }

            if (!mConnectionSuccess) {
                Status = PrimaryOutcome.Error;
                ErrStr = "\nIQ VBLO Cal Failure. Spectrum Analyzer Not Detected\nOr The Detected Model Is Not Supported.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
                return Status;
            }
            // 14 × 2 + 5 = 33 steps: two per band plus the fixed steps around the loop.
            SetProgressBarTotalSteps(NumPowerMeas*2 + 5);

            // Fill up the cal arrays with zeros.
            int localNumFreqPts = 0;
            // The zeroing loop writes mCalArrayVbloDac at every index of this freshly read
            // frequency array, so the VBLO array must have at least as many entries.
            mCalArrayFreqIndex = mDut.GetCalArray("BB: RF FREQ INDEX");
            localNumFreqPts = mCalArrayFreqIndex.Count;
			for(int oneFreqPoint=0; oneFreqPoint < localNumFreqPts; oneFreqPoint++)
            {
                mCalArrayVbloDac[oneFreqPoint] = 0;
            }
            IncrementProgress();


            // After this the frequencies are compared and looked up in Hz, for example against
            // 250e6 below.
            MiscUtils.convertFreqArrayToHz(mCalArrayFreqIndex, localNumFreqPts);
            mDut.Frequency_MHz = myFreq/1.0e6;
            mDut.Amplitude_dBm = SignalMaxPower;
            mDut.RFState = true;
            mSA.Preset();
            IncrementProgress();
            

            mSA.Frequency_MHz = myFreq / 1e6;
            mSA.FrequencySpan_MHz = SA_span;
            mSA.ReferenceLevel_dBm = SA_RefLevel;
            mSA.ResolutionBandwidth_MHz = UI_resolutionBandwidth / 1e6;
            mSA.SweepTime_s = SA_sweepTime;
            mSA.SweepNumPoints = specSweepLength;
            mSA.MarkerType = "Normal";
            mSA.MarkerFunction = "Band";
            mSA.Attenuation_dB = SA_atten;
            mSA.OperationComplete();
            System.Threading.Thread.Sleep(100);
            mSA.TakeSweep();
            System.Threading.Thread.Sleep(100);
            mSA.OperationComplete();
            carrierPower = mSA.MarkerRead();

            if (carrierPower < distortionPowerMinSignal) {
                ErrStr = "Minimum RF Level not detected -> Check RF Connection from DUT to SA ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
                Status = PrimaryOutcome.Error;
                return Status;
            }


            // Adding 0.5 before the cast rounds the amplitude to the nearest integer. With 2.0e6
            // and 2 ps this gives 2,000,000 × 2 = 4,000,000.
            tmpVar = (uint)((uint)(I_signalAmplitude + 0.5) * samplePeriod_ps);
            // The result goes out as the first argument of the command below. In an unchecked
            // context the uint multiply wraps on overflow instead of throwing.
            tmpVar = ((tmpVar ^ 0xB9EF63FF) * 1257) ^ 0xDEADB38F;

            command = ":RAD:ARB:GPL:TTAB " + tmpVar +
                ","+ I_signalAmplitude + "," + samplePeriod_ps + ",0, 1, 0, 0";

            mDut.WriteDevice(command);
            IncrementProgress();
            /* One check after second */
            passedStatus = (MxgUtilities.checkInstErrors(mDut)) ? false : passedStatus;

            // MHz × 1e6 gives Hz, so the limit compares directly with the Hz values in gFreqBand.
            // The first band above it ends the loop, and later bands are never measured.
            maxFreqGHz = mDut.MaxFrequency_MHz * 1e6;

            double tmpFreqVal;

            // Create the plot that will be plot next to the generated results.
            Gondor.Base.IXYGraphProperties calIqVbloGraph = GraphingService.GetGraphProperties();
            Gondor.Base.IXYCurveProperties calIqVbloCurve = GraphingService.GetCurveProperties();
            CreateIqVbloGraph(calIqVbloGraph, calIqVbloCurve);

            // Create the plot were distortion values are plot
            Gondor.Base.IXYGraphProperties calIqVbloDistGraph = GraphingService.GetGraphProperties();
            Gondor.Base.IXYCurveProperties calIqVbloDistCurve = GraphingService.GetCurveProperties();
            CreateIqVbloDistortionPowerGraph(calIqVbloDistGraph, calIqVbloDistCurve);

            // The loop also stops at the first band that fails or on abort, so later bands keep 0
            // in gCalVbloDac.
            for (int k = 0; (k < gFreqBand.Count && passedStatus != false && !AbortRequested); k++) {
                tmpFreqVal = gFreqBand[k];
                // MHz - GHz
                if (tmpFreqVal > maxFreqGHz) break;
                ErrStr = "\nFrequency: " + (tmpFreqVal / 1e6) + " MHz";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);

                // Change the frequency on the SigGen
                mDut.Frequency_MHz = tmpFreqVal / 1e6;

                // The order matters. Amplitude is first set to 10 dBm with the hold released, then
                // the attenuator is held at 0 dB, and only then is the working amplitude written.
                mDut.AttenBypassState = true;
                mDut.AttenHoldState = false;
                mDut.Amplitude_dBm = 10;
                mDut.AttenHoldState = true;
                mDut.AttenBypassState = false;
                mDut.AttenLevel_dB = 0; // mDut means device-under-test or signal generator we are calibrating
                mDut.Amplitude_dBm = SignalMaxPower;	// Define a high enough value for the distortion

                // ALC speed-up is on only for bands strictly above the threshold read in
                // UserSetup.
                if (tmpFreqVal / 1e6 > mSpeedupFreqMHz)
                {
                    mDut.SetALCSpeedUp(true);
                }
                else
                {
                    mDut.SetALCSpeedUp(false);
                }


                mSA.OperationComplete(100);
                // Read the carrier's power
                IncrementProgress();
                passedStatus = (MxgUtilities.checkInstErrors(mDut)) ? false : passedStatus;
                // Measure the power at the current frequency and compare it with the previously recorded values
                double bestVblo = leakageValue;
                // If no pass is accepted (fewer than two passes, or an abort), this stays 9e9 and
                // fails the -70 test below.
                double bestDistortionPwr = 9e9;	// Very conservative value, but clever enough to initialize the value.

                // The reference is read at f - 1 MHz, not at the carrier itself. Every distortion
                // tone below is expressed relative to this reading.
                mSA.Frequency_MHz = (tmpFreqVal - freqDisplacement) / 1e6;
                System.Threading.Thread.Sleep(100);
                mSA.TakeSweep();
                System.Threading.Thread.Sleep(100);
                mSA.OperationComplete();
                meas_done_bool = false;
                // A marker reading of exactly 1 is treated as not ready, and the read repeats
                // every 100 ms until any other value comes back.
                while (meas_done_bool == false) {
                    adjacentTone = mSA.MarkerRead();
                    if (adjacentTone != 1) meas_done_bool = true;
                    System.Threading.Thread.Sleep(100);
                }
                carrierPower = adjacentTone;

                ErrStr = "\nCarrier Power: " + carrierPower.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);

                for (int x = 0; x < numDacIterations && passedStatus != false && !AbortRequested; x++) {
                    
                    // Pass x sets 35000 + 1000·x.
                    int newVbloDac = minDacValue + x * dacIncr;

                    mDut.WriteLatch("BB: VBLO_DAC", newVbloDac);
                    ErrStr = "\nVBLO DAC Value: " + newVbloDac.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr); 

                    double totalHarmonicsPower = 0;
                    // Start checking the signal pairs. It is assumed that somewhere along the way, the systematic distortion is the lowest
                    foreach (int multiplierSign in gDistSignalMultiplier) {
                        // multiplierSign × 1 MHz offsets the analyzer, for example -3 reads f - 3
                        // MHz.
                        mSA.Frequency_MHz = (tmpFreqVal + multiplierSign * freqDisplacement) / 1e6;
                        System.Threading.Thread.Sleep(100);
                        mSA.TakeSweep();
                        System.Threading.Thread.Sleep(100);
                        mSA.OperationComplete();
                        meas_done_bool = false;

                        while (meas_done_bool == false) {
                            adjacentTone = mSA.MarkerRead();
                            if (adjacentTone != 1) meas_done_bool = true;
                            System.Threading.Thread.Sleep(100);
                        }

                        // Subtract leakeage power 
                        adjacentTone = adjacentTone - carrierPower;
                        // The tone value is now relative to the f - 1 MHz reference, not absolute.
                        ErrStr = "Tone " +  multiplierSign.ToString() + "x Value: " + adjacentTone.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);

                        // Sum the value in linear  form
                        totalHarmonicsPower += Math.Pow(10.0, adjacentTone / 10.0);
                        
                        if (AbortRequested) break;
                    }
                    // Get The Final Value from Power*dB into dB
                    totalHarmonicsPower = 10 * Math.Log10(totalHarmonicsPower);
                    // The four relative tones are summed as linear power and converted back. For
                    // example, four tones at -80 each give 10·log10(4e-8) ≈ -74.
                    ErrStr = "Total Power: " + totalHarmonicsPower.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);

                    // Pass 0 (35000) is measured but never accepted. Later passes keep the lowest
                    // total, and below 40000 any total under -80 also replaces the best. The
                    // search stops once the DAC is 5000 bits past the current best; for example, a
                    // best of 45000 stops after 50000.
                    if (x > 0)   //only after second pass
                    {
                        /*-------------------------------------------- */
                        /* 7. Tweak the results to ignore anomalous leakage peaks or close to zero distortion results */
                        /* New distortion value or similar value. */
                        if (totalHarmonicsPower < bestDistortionPwr) {
                            /* Results are repeatable, so accept this as the best distortion power */
                            /* and update the index */
                            bestVblo = newVbloDac;
                            bestDistortionPwr = totalHarmonicsPower;
                            passedStatus = true;
                        }
                        /* 7c. Avoid spurious distortion peaks at low VBLO */
                        if (bestVblo < lowerDacSearchLimit)	{
                            /*if we are below the lower search limit in VBLO DAC, then check for distortion peaks lower than -80 */
                            if (totalHarmonicsPower < MAX_DISTORTION_PWR - 10) {
                                /* Results are repeatable, so accept this as the best distortion */
                                /* power and update the index */
                                bestVblo = newVbloDac;
                                bestDistortionPwr = totalHarmonicsPower;
                                passedStatus = true;
                            }
                        }

                        // Continue with the search until the point were the distortion value has been stable for N iterations, 
                        // or a max VBLO DAC value has been reached.

                        if ((newVbloDac >= (bestVblo + 5000)) ||
                             newVbloDac >= maxDacValue) break;
                    }
                }
                /* 8. Check to see that we could label a valid dacValue as the optimal */
                ErrStr = "\nResults for Frequency: " + (tmpFreqVal / 1e6) + " MHz";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);

                ErrStr = "Optimal VBLO DAC Value: " + bestVblo.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);

                ErrStr = "Optimal VBLO DAC Total Power: " + bestDistortionPwr.ToString("F2") + "dBm";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);

                /* 8. Test limits for the distortion value and VBLO */
                if (bestVblo > upperDacSearchLimit) {
                    /* whoops! Found the distortion peak but with the VBLO already high. */
                    /* Note that we still need to use this value. Clip it at the maximum desired value */
                    bestVblo = upperDacSearchLimit;
                    ErrStr = "Optimal VBLO DAC Value clipped to maximum desired value of: " + upperDacSearchLimit.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
                }

                // Fails the band when even the best total is above -70, including the untouched
                // 9e9 case.
                if (bestDistortionPwr > MAX_DISTORTION_PWR) {
                    /* The algorithm worked, but we didn't find a distortion peak within the signal */
                    ErrStr = "Optimal VBLO DAC Total Power out of range. ---->  FAILED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
                    passedStatus = false;
                }



                /* ------------------ */
                gCalVbloDac[k] = bestVblo;
                // The optimal VBLO DAC will be plot in one graph, the distortion power
                // will be plot in another.
                GraphingService.AddPointToCurve(calIqVbloGraph, calIqVbloCurve, (tmpFreqVal / 1000), bestVblo);
                GraphingService.AddPointToCurve(calIqVbloDistGraph, calIqVbloDistCurve, (tmpFreqVal / 1000), bestDistortionPwr);
                /* One check after second */
                passedStatus = (MxgUtilities.checkInstErrors(mDut)) ? false : passedStatus;
                IncrementProgress();
			}
            

			if(!AbortRequested)
			{
                /* ------------------ Map results to all the arrays and generate another graph   */

                Gondor.Base.IXYGraphProperties calCompleteIqVbloGraph = GraphingService.GetGraphProperties();
                Gondor.Base.IXYCurveProperties calCompleteIqVbloCurve = GraphingService.GetCurveProperties();
                CreateCompleteIqVbloGraph(calCompleteIqVbloGraph, calCompleteIqVbloCurve);
                ErrStr = "\n\n#\tIQ Cal Freq\t\tVBLO Cal Value";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full_status, ErrStr);
                
                localNumFreqPts = mCalArrayFreqIndex.Count;
                double tmpVbloVal;
                /* 14a.  Loop over each frequency to get the calibration value */
				for(int k = 0; k < localNumFreqPts; k++)
				{
                    // Check if we exceed the maximum frequency point array.
                    if (mCalArrayFreqIndex[k] < 250e6)
                    {
                        // Frequencies below the lowest measured band (250 MHz) are looked up 1 GHz
                        // higher, so 100 MHz takes the value for 1.1 GHz. Bands never measured
                        // hold 0 in gCalVbloDac.
                        tmpVbloVal = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[k] + 1e9, gCalVbloDac, gFreqBand, NumPowerMeas, true);
                        // Math.Round uses round-half-to-even, so 45000.5 becomes 45000.
                        mCalArrayVbloDac[k] = Math.Round(tmpVbloVal);

                    }
                    else
                    {
                        tmpVbloVal = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[k], gCalVbloDac, gFreqBand, NumPowerMeas, true);
                        mCalArrayVbloDac[k] = Math.Round(tmpVbloVal);
                    }

					ErrStr = String.Format("{0,-8:g4}, {1,-14:g7}, {2,-14:g7}", k, mCalArrayFreqIndex[k], mCalArrayVbloDac[k]);


                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full_status, ErrStr);
                    GraphingService.AddPointToCurve(calCompleteIqVbloGraph, calCompleteIqVbloCurve, mCalArrayFreqIndex[k] / 1000.0, mCalArrayVbloDac[k]);
                }
				
			}
            /* One check before Cleanup */
            passedStatus = (MxgUtilities.checkInstErrors(mDut)) ? false : passedStatus;
			/* 15. Cleanup and end Test */
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, "\n");
			// An abort sets Aborted whatever passedStatus holds.
			if(AbortRequested) 
			{
				
                ErrStr = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
				Status = PrimaryOutcome.Aborted;
			}
			else if (passedStatus)
			{
				Status = PrimaryOutcome.Passed;
                ErrStr = "IQ VBLO Cal --> PASSED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
			}
			else
			{
				Status = PrimaryOutcome.Failed;
                ErrStr= "IQ VBLO Cal --> FAILED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, ErrStr);
			}
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, "\n");

			// Runs on every path that reached the band loop. The early returns before it skip this
			// ARB shutdown and waveform delete.
			mDut.WriteDevice("RAD:ARB:STATE OFF");
			mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

            IncrementProgress();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.main_status, "calIqVblo -> End");
			return Status;
			
		}
		protected override void UserCleanup()
		{
			base.UserCleanup();
			
			mDut.OperationComplete();
			mDut.Reset();
			mDut.ClearErrorQueue();

            // Skipped when setup ended early: in that case BANDCROSS was neither read nor
            // overwritten, and mOpampBand holds no saved value.
            if (mConnectionSuccess)
            {
                mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);//Restore the value read in setup
                mDut.RefreshCals();
                mDut.FlushCal();
            }

			mSA.Preset();
            mSA.OperationComplete(3000);
			// Restores the alignment turned off in UserSetup.
			mSA.Align("ON");
			mSA.ClearErrorQueue();
			/* 18. Save results and Finish */
            CalibrationEnd();
			// Passed and Obsolete report nothing. Aborted and every other outcome write an error
			// report to the device.
			switch (Status)
            {
				case PrimaryOutcome.Passed:
				case PrimaryOutcome.Obsolete:
					break;
                case PrimaryOutcome.Aborted:
					mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
					break;
				default:
					mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','IQ VBLO Calibration Failed'");
					break;
			}
            
        }

        /// <summary>
        /// The axis limits index the first and last frequency entries, so this throws on an empty
        /// frequency array. The X values are divided by 1000.
        /// </summary>
        private void CreateIqVbloGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            curve.Color = Color.Green;  // Color is System.Drawing.Color
            curve.SymbolType = SymbolType.Diamond;  // SymbolType is Gondor.Base.SymbolType
            curve.Label = "VBLO DAC (Bits)";
            graph.Name = "Optimum VBLO DAC Graph";
            graph.Title = "VBLO DAC (Bits) vs. Frequency (MHz)";
            graph.YAxisLabel = "VBLO DAC Values";
            graph.XAxisLabel = "Frequency (GHz)";
            // Set the X and Y axis limits
            graph.XAxisMin = mCalArrayFreqIndex[0] / 1000;
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1] / 1000;
            graph.YAxisMin = MIN_VBLO_DAC_VALUE;
            graph.YAxisMax = MAX_VBLO_DAC_VALUE;

            // Deactivates auto change colors for the graph
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            // To plot the curve:
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
        /// <summary>
        /// A helper method for defining a curve with distortion/power pairs for plotting
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="curve"></param>
        private void CreateIqVbloDistortionPowerGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            // Same layout as the VBLO graph, but the Y axis spans the -90 to -70 distortion range.
            curve.Color = Color.Red;  // Color is System.Drawing.Color
            curve.SymbolType = SymbolType.Diamond;  // SymbolType is Gondor.Base.SymbolType
            curve.Label = "Distortion Power (dBm) as a function to VBLO DAC setting";
            graph.Name = "Distortion Graph";
            graph.Title = "Distortion Power (dBm) vs. Frequency (MHz)";
            graph.YAxisLabel = "Distortion power (dBm)";
            graph.XAxisLabel = "Frequency (GHz)";
            // Set the X and Y axis limits
            graph.XAxisMin = mCalArrayFreqIndex[0] / 1000;
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1] / 1000;
            graph.YAxisMin = MIN_DISTORTION_PWR;
            graph.YAxisMax = MAX_DISTORTION_PWR;

            // Deactivates auto change colors for the graph
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            // To plot the curve:
            GraphingService.PlotCurveOnGraph(graph, curve);
        }

        /// <summary>
        /// Plots the per-index values after the lookup, as opposed to the per-band optimum graph;
        /// it has the same empty-array precondition on the frequency array.
        /// </summary>
        private void CreateCompleteIqVbloGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            curve.Color = Color.Green;  // Color is System.Drawing.Color
            curve.SymbolType = SymbolType.Diamond;  // SymbolType is Gondor.Base.SymbolType
            curve.Label = "VBLO DAC (Bits)";
            graph.Name = "Complete VBLO DAC Graph";
            graph.Title = "VBLO DAC (Bits) vs. Frequency (MHz)";
            graph.YAxisLabel = "VBLO DAC Values";
            graph.XAxisLabel = "Frequency (GHz)";
            // Set the X and Y axis limits
            graph.XAxisMin = mCalArrayFreqIndex[0] / 1000;
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1] / 1000;
            graph.YAxisMin = MIN_VBLO_DAC_VALUE;
            graph.YAxisMax = MAX_VBLO_DAC_VALUE;

            // Deactivates auto change colors for the graph
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            // To plot the curve:
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
		#endregion
	}
}
