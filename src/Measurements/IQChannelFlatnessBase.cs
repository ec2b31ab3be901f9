using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Globalization;
using Agilent.Apa.MfgTools.DigitalModulationControlUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone.Measurement.Instrument;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.Measurements.Configuration;
using MeasurementDriverInterfaceEnums;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// This is the base for several calibration measurements that are used in the IQ calibration routines
    /// </summary>
    public class IQChannelFlatnessBase : MxgAdjustmentBase
    {
        protected const int NUM_RF_FLATNESS_ROWS = 10;
        protected const int NUM_RF_FLATNESS_COLS = 350;
        protected const int NUM_BB_FLATNESS_COLS = 200;

        protected List<double> mRfChainIndex;
        protected List<double> mMidVernierPower;
        protected List<double> mMidVernierDigitalDelta;
        protected List<double> mMidVernierBypass;
        protected List<double> mMidVernier0db;
        protected List<double> mMidVernier5db;
        protected List<double> mMinSpeedupFreq;
        protected string mFwErrorMessage = "";
        protected int mNumRfChainElements = 0;
        protected double mSpeedupFreq_MHz = 0.0;
        protected double mMinRfFreq_MHz = 0.009;
        protected double mMaxRfFreq_MHz = 6000.0;
        protected double mMinIqFreq_MHz = 10.0;
        protected double mMaxIqFreq_MHz = 6000.0;
        /// <summary>
        /// Both caches are keyed by device array name and are never cleared in this class.
        /// </summary>
        protected Dictionary<string, List<double>> mReadCalArrayDictionary = new Dictionary<string, List<double>>();
        protected Dictionary<string, List<double>> mReadWriteCalArrayDictionary = new Dictionary<string, List<double>>();
        protected List<double> mMidVernierPowerTotal = new List<double>();
        protected List<string> mAttenuatorSteps = new List<string>() { "5DB", "0DB", "BYPASS" };
        protected string mRunName = "CalIqChannelFlatnessBase";

        public IQChannelFlatnessBase(System.ComponentModel.IContainer container)
            : base(container)
        { }

        public IQChannelFlatnessBase()
            : base()
        {}

        /// <summary>
        /// The name used for the source csv file
        /// </summary>
        [Browsable(true)]
        [Category("File Name")]
        [Description("CalIqChannelFlatnessBase")]
        public virtual string RunName
        {
            get { return this.mRunName; }
            set { this.mRunName = value; }
        }

        /// <summary>
        /// This function is here only to avoid an assertion in the parent class.
        /// This measurement is not itself intended to be part of the production program and thus this function is not meant to do anything.
        /// </summary>
        /// <param name="vars">The user variables that we want to pass into the UserRunMethod</param>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORS, mRunName + "Base class not intended for execution.");

            return PrimaryOutcome.Failed;
        }

        protected virtual List<double> GetCalArrayForReadWriteLocal(string calArrayName)
        {

            // A list is cached per array name on first request, and that same list is returned
            // afterwards. In-place edits by one caller are therefore seen by every later caller,
            // and the device is not read again. This cache is separate from the read cache, so one
            // name can be cached in both with different contents.
            if (!this.mReadWriteCalArrayDictionary.ContainsKey(calArrayName))
            {
                this.mReadWriteCalArrayDictionary.Add(calArrayName, GetCalArrayForReadWrite(calArrayName));
            }

            return this.mReadWriteCalArrayDictionary[calArrayName];
        }

        protected virtual List<double> GetCalArrayForReadLocal(string calArrayName)
        {

            if (!this.mReadCalArrayDictionary.ContainsKey(calArrayName))
            {
                this.mReadCalArrayDictionary.Add(calArrayName, GetCalArrayForRead(calArrayName));
            }

            return this.mReadCalArrayDictionary[calArrayName];
        }

        /// <summary>
        /// Reads the current date and time and packs year, month, day, hour and minute into a bit-field date code.
        /// </summary>
        protected virtual int GetDateCode()
        {
            int year = 0;
            int month = 0;
            int day = 0;
            int hours = 0;
            int minutes = 0;
            int dateCode = 0;
            DateTime date = new DateTime();
            date = DateTime.Now;

            // Bit layout of the code: minutes in bits 0-5, hours in 6-10, day in 11-15, month in
            // 16-19, and the year from bit 20 up. A four-digit year below 2048 keeps the sign bit
            // clear. DateTime.Now is local time, so the code depends on the machine's time zone.
            year = date.Year;
            month = date.Month;
            day = date.Day;
            hours = date.Hour;
            minutes = date.Minute;

            // form date code
            dateCode = ((year << 20) | (month & 0XF) << 16 | (day & 0X1F) << 11 | (hours & 0X1F) << 6 | (minutes & 0X3F));
            return dateCode;
        }

        protected virtual void GetPowerSystemArraysForRead()
        {
            // The element count comes from the device, not from the list length.
            // GetMidVernierPowerTotal indexes the power arrays up to this count, so each of them
            // must be at least that long.
            this.mNumRfChainElements = this.mDut.GetCalArraySize("RF: RF CHAIN INDEX");
            this.mRfChainIndex = this.GetCalArrayForRead("RF: RF CHAIN INDEX");
            this.mMidVernierPower = this.GetCalArrayForRead("RF: ALC REF DAC MIDV POWER");
            this.mMidVernierDigitalDelta = this.GetCalArrayForRead("RF: ALC DIGITAL MIDV DELTA");
            this.mMidVernierBypass = this.GetCalArrayForRead("RF: ATTEN BYPASS");
            this.mMidVernier0db = this.GetCalArrayForRead("RF: ATTEN 0DB");
            this.mMidVernier5db = this.GetCalArrayForRead("RF: ATTEN 5DB");
            // The result is not assigned, so any conversion applies to the list itself.
            MiscUtils.convertFreqArrayToHz(this.mRfChainIndex, this.mNumRfChainElements);
            this.mMinSpeedupFreq = this.GetCalArrayForRead("RF: ALC SPEEDUP MIN FREQ");
            // Only the first element is used. Dividing by 1000 gives the MHz threshold used by
            // PowerSearch; for example, 3200000 becomes 3200.
            this.mSpeedupFreq_MHz = this.mMinSpeedupFreq[0] / 1000.0;
        }

        protected virtual bool GetMidVernierPowerTotal(string attenuatorStep)
        {
            bool success = true;

            // The total is resized only when the chain size changes, so an unsupported step
            // returns false and leaves the previous totals in place.
            if (this.mMidVernierPowerTotal.Count != this.mNumRfChainElements)
            {
                this.mMidVernierPowerTotal.Clear();
                MxgUtilities.initArray(this.mMidVernierPowerTotal, this.mNumRfChainElements, 0.0);
            }

            // compute the midvernier power
            switch (attenuatorStep.ToUpper())
            {
                // Upper-casing makes the match case-insensitive, so "5db" also selects this
                // branch.
                case "5DB":
                    for (int j = 0; j < this.mNumRfChainElements; ++j)
                    {
                        // Total = power + digital delta - attenuator correction - nominal step.
                        // For 5DB, 10.0 + 0.5 - 4.8 - 5.0 = 0.7. The 0DB and BYPASS cases subtract
                        // 0.
                        this.mMidVernierPowerTotal[j] = this.mMidVernierPower[j] + this.mMidVernierDigitalDelta[j] - this.mMidVernier5db[j] - 5.0;
                    }
                    break;
                case "0DB":
                    for (int j = 0; j < this.mNumRfChainElements; ++j)
                    {
                        this.mMidVernierPowerTotal[j] = this.mMidVernierPower[j] + this.mMidVernierDigitalDelta[j] - this.mMidVernier0db[j] - 0.0;
                    }
                    break;
                case "BYPASS":
                    for (int j = 0; j < this.mNumRfChainElements; ++j)
                    {
                        this.mMidVernierPowerTotal[j] = this.mMidVernierPower[j] + this.mMidVernierDigitalDelta[j] - this.mMidVernierBypass[j] - 0.0;
                    }
                    break;
                default:
                    Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERRORS, "Attenuator Step Not Supported " + attenuatorStep + ".");
                    success = false;
                    break;
            }

            return success;
        }

        /// <summary>
        /// This is a wrapper function for initializing iq skew arrays.
        /// </summary>
        protected virtual void InitializeIqSkewArray()
        {
            int iqSkewElements = 0;
            List<double> iqSkewArray = null;

            // get the dimenstion
            iqSkewArray = this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC IQ SKEW CORRECTION");
            // The size comes from the device, not from the cached list. The cached list is cleared
            // and refilled in place, so afterwards the read-write cache holds the zeros.
            iqSkewElements = this.mDut.GetCalArraySize("BB: ASYMMETRIC IQ SKEW CORRECTION");

            // initialize the array
            iqSkewArray.Clear();
            MxgUtilities.initArray(iqSkewArray, iqSkewElements, 0.0);

            // write the array to RAM
            this.WriteCalibrationArray("BB: ASYMMETRIC IQ SKEW CORRECTION", iqSkewArray, "initialized");

            // do an operation complete
            this.mDut.OperationComplete();
        }

        protected virtual void WriteCalibrationArray(string calArrayName, List<double> calArray)
        {
            this.WriteCalibrationArray(calArrayName, calArray, "");
        }

        protected virtual void WriteCalibrationArray(string calArrayName, List<double> calArray, string additionalText)
        {
            string logMessage = "";
            logMessage = "Writing " + additionalText + calArrayName + " cal array to RAM.";
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, logMessage);
            this.mDut.WriteCalArray(calArrayName, calArray);
        }

        /// <summary>
        /// This is a wrapper function for initializing rf flatness arrays and the associated RF flatness index arrays
        /// </summary>
        protected virtual void InitializeRfFlatnessArrays(bool onlyIfRedimensioned)
        {
            string arrayName = "";
            string magnitudeArrayName = "";
            string phaseArrayName = "";
            int numRfIndexElements = 0;
            List<double> magnitudeArray = new List<double>();
            List<double> phaseArray = new List<double>();
            List<double> rfFlatnessIndexArray = new List<double>();

            // NUM_RF_FLATNESS_ROWS is the band count. Each band has a magnitude and a phase array
            // for each of the three attenuator steps, up to 60 arrays in all.
            for (int band = 0; band < NUM_RF_FLATNESS_ROWS; ++band)
            {
                arrayName = GenerateRfFlatnessIndexArrayName(band);
                rfFlatnessIndexArray = this.GetCalArrayForRead(arrayName);
                numRfIndexElements = 0;

                // Each index array holds start, stop and step. The count includes both ends, so 0
                // to 82000 in steps of 1000 gives 83 points. A start above the stop gives zero
                // points, and the step must be positive or this loop never ends.
                for (double currentFreq = rfFlatnessIndexArray[0]; currentFreq <= rfFlatnessIndexArray[1]; currentFreq = currentFreq + rfFlatnessIndexArray[2])
                {
                    numRfIndexElements++;
                }

                magnitudeArray.Clear();
                phaseArray.Clear();
                // The defaults are unity magnitude and zero phase. The same two lists serve every
                // attenuator step of a band, and they are rebuilt per band because band lengths
                // can differ.
                MxgUtilities.initArray(magnitudeArray, numRfIndexElements, 1.0);
                MxgUtilities.initArray(phaseArray, numRfIndexElements, 0.0);

                foreach (String currentAttenuatorStep in mAttenuatorSteps)
                {
                    magnitudeArrayName = GenerateRfFlatnessMagnitudeArrayName(band, currentAttenuatorStep);
                    phaseArrayName = GenerateRfFlatnessPhaseArrayName(band, currentAttenuatorStep);

                    // With onlyIfRedimensioned false, every array is rewritten. With true, only
                    // arrays whose device size differs from the count derived from the band index
                    // are rewritten. Magnitude and phase are checked separately, so either can be
                    // reset on its own.
                    if (this.mDut.GetCalArraySize(magnitudeArrayName) != numRfIndexElements || !onlyIfRedimensioned)
                    {
                        //We want to make sure the array is cached so that we know its size later.
                        this.GetCalArrayForReadWriteLocal(magnitudeArrayName);
                        this.mDut.SetCalArraySize(magnitudeArrayName, numRfIndexElements);
                        this.WriteCalibrationArray(magnitudeArrayName, magnitudeArray, "initialized");
                    }

                    if (this.mDut.GetCalArraySize(phaseArrayName) != numRfIndexElements || !onlyIfRedimensioned)
                    {
                        //We want to make sure the array is cached so that we know its size later.
                        this.GetCalArrayForReadWriteLocal(phaseArrayName);
                        this.mDut.SetCalArraySize(phaseArrayName, numRfIndexElements);

                        WriteCalibrationArray(phaseArrayName, phaseArray, "initialized");
                    }
                }

                //Just here for safety/sanity.
                MiscUtils.sleep(1000);
                this.mDut.OperationComplete();
            }
        }

        protected virtual string GenerateRfFlatnessIndexArrayName(int band)
        {
            return string.Format("BB: RF FLATNESS INDEX " + band.ToString());
        }

        protected virtual string GenerateRfFlatnessMagnitudeArrayName(int band, string attenuatorStep)
        {
            // Upper-casing makes the step name case-insensitive: band 3 with "5db" gives "BB: RF
            // FLATNESS 5DB MAGNITUDE 3". The text is used as a format string with no arguments, so
            // a brace in the step name would throw FormatException.
            return string.Format("BB: RF FLATNESS " + attenuatorStep.ToUpper() + " MAGNITUDE " + band.ToString());
        }

        protected virtual string GenerateRfFlatnessPhaseArrayName(int band, string attenuatorStep)
        {
            return string.Format("BB: RF FLATNESS " + attenuatorStep.ToUpper() + " PHASE " + band.ToString());
        }

        protected virtual void InitalizeAsymmetricFlatnessArrays()
        {
            int numAsymmetricRfFlatnessIndexElements = 3;
            int numElements = 0;
            List<double> asymmetricRfFlatnessIndexArray;
            List<double> magnitudeArray = new List<double>();
            List<double> phaseArray = new List<double>();

            // get the values for the index array
            asymmetricRfFlatnessIndexArray = this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC IQ FLATNESS INDEX");

            // After a resize, the list is fetched through the read cache, which is separate from
            // the read-write cache. So the list below reflects the resized array unless that name
            // was already in the read cache.
            if (this.mDut.GetCalArraySize("BB: ASYMMETRIC IQ FLATNESS INDEX") != numAsymmetricRfFlatnessIndexElements)
            {
               this.mDut.SetCalArraySize("BB: ASYMMETRIC IQ FLATNESS INDEX", numAsymmetricRfFlatnessIndexElements);
               asymmetricRfFlatnessIndexArray = this.GetCalArrayForReadLocal("BB: ASYMMETRIC IQ FLATNESS INDEX");
            }

            // The index is forced to -82000..82000 in steps of 1000, which the count loop turns
            // into 165 elements.
            if (asymmetricRfFlatnessIndexArray[0] != -82000 || asymmetricRfFlatnessIndexArray[1] != 82000 || asymmetricRfFlatnessIndexArray[2] != 1000)
            {
                asymmetricRfFlatnessIndexArray[0] = -82000;
                asymmetricRfFlatnessIndexArray[1] = 82000;
                asymmetricRfFlatnessIndexArray[2] = 1000;
                this.WriteCalibrationArray("BB: ASYMMETRIC IQ FLATNESS INDEX", asymmetricRfFlatnessIndexArray, "initialized");
            }

            // get the number of elements in each, magnitude and phase
            for (double currentFreq = asymmetricRfFlatnessIndexArray[0]; currentFreq <= asymmetricRfFlatnessIndexArray[1]; currentFreq = currentFreq + asymmetricRfFlatnessIndexArray[2])
            {
                numElements++;
            }

            MxgUtilities.initArray(magnitudeArray, numElements, 1.0);
            MxgUtilities.initArray(phaseArray, numElements, 0.0);

            // Asymmetric I Flatness Magnitude
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS MAGNITUDE");
            if (this.mDut.GetCalArraySize("BB: ASYMMETRIC I FLATNESS MAGNITUDE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: ASYMMETRIC I FLATNESS MAGNITUDE", numElements);
            }

            this.WriteCalibrationArray("BB: ASYMMETRIC I FLATNESS MAGNITUDE", magnitudeArray, "initialized");

            // Asymmetric Q Flatness Magnitude
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS MAGNITUDE");
            if (this.mDut.GetCalArraySize("BB: ASYMMETRIC Q FLATNESS MAGNITUDE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", numElements);
            }

            this.WriteCalibrationArray("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", magnitudeArray, "initialized");

            // Asymmetric I Flatness Phase
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS PHASE");
            if (this.mDut.GetCalArraySize("BB: ASYMMETRIC I FLATNESS PHASE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: ASYMMETRIC I FLATNESS PHASE", numElements);
            }

            this.WriteCalibrationArray("BB: ASYMMETRIC I FLATNESS PHASE", phaseArray, "initialized");

            // Asymmetric Q Flatness Phase
            this.GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS PHASE");
            if (this.mDut.GetCalArraySize("BB: ASYMMETRIC Q FLATNESS PHASE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: ASYMMETRIC Q FLATNESS PHASE", numElements);
            }

            this.WriteCalibrationArray("BB: ASYMMETRIC Q FLATNESS PHASE", phaseArray, "initialized");

            this.mDut.OperationComplete();
        }

        protected virtual void InitalizeSymmetricFlatnessArrays()
        {
            int numSymmetricRfFlatnessIndexElements = 3;
            int numElements = 0;
            List<double> magnitudeArray = new List<double>();
            List<double> phaseArray = new List<double>();
            List<double> symmetricRfFlatnessIndexArray;

            //Get the indexes
            symmetricRfFlatnessIndexArray = this.GetCalArrayForReadWriteLocal("BB: IQ FLATNESS INDEX");

            if (this.mDut.GetCalArraySize("BB: IQ FLATNESS INDEX") != numSymmetricRfFlatnessIndexElements)
            {
                this.mDut.SetCalArraySize("BB: IQ FLATNESS INDEX", numSymmetricRfFlatnessIndexElements);
                symmetricRfFlatnessIndexArray = this.GetCalArrayForReadLocal("BB: IQ FLATNESS INDEX");
            }

            // Same rule as the asymmetric index but starting at 0, which gives 83 elements. The
            // arrays below are likewise always reset to defaults.
            if (symmetricRfFlatnessIndexArray[0] != 0 || symmetricRfFlatnessIndexArray[1] != 82000 || symmetricRfFlatnessIndexArray[2] != 1000)
            {
                symmetricRfFlatnessIndexArray[0] = 0;
                symmetricRfFlatnessIndexArray[1] = 82000;
                symmetricRfFlatnessIndexArray[2] = 1000;
                this.WriteCalibrationArray("BB: IQ FLATNESS INDEX", symmetricRfFlatnessIndexArray, "initialized");
            }

            // get the number of elements in each, magnitude and phase
            for (double currentFreq = symmetricRfFlatnessIndexArray[0]; currentFreq <= symmetricRfFlatnessIndexArray[1]; currentFreq = currentFreq + symmetricRfFlatnessIndexArray[2])
            {
                numElements++;
            }

            MxgUtilities.initArray(magnitudeArray, numElements, 1.0);
            MxgUtilities.initArray(phaseArray, numElements, 0.0);

            // I Flatness Magnitude
            this.GetCalArrayForReadWriteLocal("BB: I FLATNESS MAGNITUDE");
            if (this.mDut.GetCalArraySize("BB: I FLATNESS MAGNITUDE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: I FLATNESS MAGNITUDE", numElements);
            }

            this.WriteCalibrationArray("BB: I FLATNESS MAGNITUDE", magnitudeArray, "initialized");

            // Q Flatness Magnitude
            this.GetCalArrayForReadWriteLocal("BB: Q FLATNESS MAGNITUDE");
            if (this.mDut.GetCalArraySize("BB: Q FLATNESS MAGNITUDE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: Q FLATNESS MAGNITUDE", numElements);
            }

            this.WriteCalibrationArray("BB: Q FLATNESS MAGNITUDE", magnitudeArray, "initialized");

            //I flatness Phase
            this.GetCalArrayForReadWriteLocal("BB: I FLATNESS PHASE");
            if (this.mDut.GetCalArraySize("BB: I FLATNESS PHASE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: I FLATNESS PHASE", numElements);
            }

            this.WriteCalibrationArray("BB: I FLATNESS PHASE", phaseArray, "initialized");

            // Q Flatness Phase
            this.GetCalArrayForReadWriteLocal("BB: Q FLATNESS PHASE");
            if (this.mDut.GetCalArraySize("BB: Q FLATNESS PHASE") != numElements)
            {
                this.mDut.SetCalArraySize("BB: Q FLATNESS PHASE", numElements);
            }

            this.WriteCalibrationArray("BB: Q FLATNESS PHASE", phaseArray, "initialized");

            this.mDut.OperationComplete();
        }

        protected virtual void InitializeWorkingArrays()
        {
            // This relies on mNumRfChainElements from GetPowerSystemArraysForRead. Before that
            // runs the count is 0 and the list ends up empty.
            this.mMidVernierPowerTotal.Clear();
            MxgUtilities.initArray(this.mMidVernierPowerTotal, this.mNumRfChainElements, 0.0);
        }
        /// <summary>
        /// Creates an iqv arb file on the mxg
        /// </summary>
        /// <returns>Returns a bool value indicating whether the function passed or failed</returns>
        protected virtual bool CreateDcIqArbFile()
        {
            bool passed = false;
            string commandString = "";
            string logvString = "";
            uint securityKey = 0;
            int numTones = 3;
            double toneFreqSpacingHz = 5e6;
            double powerLevel_dBm = 45.0;

            // The key is derived from the same spacing and tone count that go into the command, so
            // changing either value also changes the key.
            securityKey = GetMultitoneSecurityKey(toneFreqSpacingHz, numTones);

            // The command string consists of the security key, the tone spacing, the number of tones and a power level and setting for each of the tones
            commandString = ":RAD:ARB:GPL:TTAB " + securityKey.ToString(CultureInfo.InvariantCulture) + "," + toneFreqSpacingHz.ToString(CultureInfo.InvariantCulture) + "," + numTones.ToString(CultureInfo.InvariantCulture) + "," + powerLevel_dBm.ToString(CultureInfo.InvariantCulture) + ",0," + powerLevel_dBm.ToString(CultureInfo.InvariantCulture) + ",1," + powerLevel_dBm.ToString(CultureInfo.InvariantCulture) + ",0";
            this.mDut.WriteDevice(commandString);

            passed = (!MxgUtilities.checkInstErrors(this.mDut));
            if (!passed)
            {
                logvString = "ARB file creation failed and generated an error message.";
                Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, logvString);
            }

            return passed;
        }

        protected uint GetMultitoneSecurityKey(double toneFreqSpacingHz, int numberOfTones)
        {
            // Operator precedence matters here. The spacing is rounded to whole hertz, multiplied
            // by the tone count and XORed with the first constant. That result is cast to uint,
            // multiplied by 1257 and XORed with the second constant. For 5e6 Hz and 3 tones the
            // first product is 15,000,000. The multiply by 1257 wraps modulo 2^32 in the default
            // unchecked context.
            return (uint)(((uint)(toneFreqSpacingHz + 0.5)) * numberOfTones ^ 0xb9ef63ff) * 1257 ^ 0xdeadb38f;
        }

        protected virtual bool PowerSearch(MinimizeOffsetIteration alcModMinimizeOffsetIterationObj)
        {
            bool passed = false;
            int loopCount = 0;
            int exitCode = 0;
            double measuredValue = 0.0;
            // The tolerance works out to 0.35. The coarse sweep below keeps going while the
            // reading is above six times that, 2.1.
            double pwrLimit = (0.5 - 0.15) / 1;
            double oldSetting = 0.0;
            double newSetting = 0.0;
            double dacOffsetDac = 50;
            double loopIntAbus = 0.0;
            double currentFreq = 0.0;
            string logvString = "";

            measuredValue = Math.Abs(alcModMinimizeOffsetIterationObj.MakeMeas());
            // A reading already inside the tolerance returns true without touching the setting or
            // the speedup state.
            if (measuredValue > pwrLimit)
            {
                currentFreq = this.mDut.Frequency_MHz;
                // determine if we need to use alc speedup
                if (currentFreq > this.mSpeedupFreq_MHz)
                {
                    this.mDut.SetALCSpeedUp(true);
                }
                else
                {
                    this.mDut.SetALCSpeedUp(false);
                }

                oldSetting = alcModMinimizeOffsetIterationObj.SettingValue;
                newSetting = alcModMinimizeOffsetIterationObj.ReadSetting();

                // avoids the problem of zero dac bug
                if (Math.Round(oldSetting) != 0)
                {
                    alcModMinimizeOffsetIterationObj.ApplySetting(oldSetting);
                }
                else
                {
                    alcModMinimizeOffsetIterationObj.ApplySetting(newSetting);
                }

                alcModMinimizeOffsetIterationObj.MeasValue = 0.0;
                passed = Apa.MfgTools.MfgUtils.IterationRoutines.minimizeOffset(alcModMinimizeOffsetIterationObj, out loopCount, out exitCode);
                measuredValue = Math.Abs(alcModMinimizeOffsetIterationObj.MeasValue);

                // The second attempt restarts the iteration from the setting read back from the
                // instrument rather than the cached one.
                if (!passed || measuredValue > pwrLimit)
                {
                    alcModMinimizeOffsetIterationObj.SettingValue = newSetting;
                    alcModMinimizeOffsetIterationObj.MeasValue = 0.0;
                    passed = Apa.MfgTools.MfgUtils.IterationRoutines.minimizeOffset(alcModMinimizeOffsetIterationObj, out loopCount, out exitCode);
                    measuredValue = Math.Abs(alcModMinimizeOffsetIterationObj.MeasValue);

                    if (!passed || measuredValue > pwrLimit)
                    {
                        logvString = "alcModDacOffsetDac: " + dacOffsetDac.ToString(CultureInfo.InvariantCulture) + "    alcLoopIntAbus: " + loopIntAbus.ToString(CultureInfo.InvariantCulture);
                        Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, logvString);

                        // Coarse sweep of the offset DAC in steps of 50, starting at 50. The value
                        // is incremented after each apply, so on exit it is one step past the last
                        // value applied. The highest value applied is 4050.
                        do
                        {
                            alcModMinimizeOffsetIterationObj.ApplySetting(dacOffsetDac);
                            MiscUtils.sleep(50);
                            loopIntAbus = alcModMinimizeOffsetIterationObj.MakeMeas();

                            logvString = "alcModDacOffsetDac: " + dacOffsetDac.ToString(CultureInfo.InvariantCulture) + "    alcLoopIntAbus: " + loopIntAbus.ToString(CultureInfo.InvariantCulture);
                            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, logvString);

                            dacOffsetDac = dacOffsetDac + 50.0;
                            measuredValue = Math.Abs(alcModMinimizeOffsetIterationObj.MeasValue);
                        }
                        while ((dacOffsetDac < 4095.0) && measuredValue > 6 * pwrLimit);

                        // Refinement runs only when the sweep stopped on the threshold with room
                        // left. The slope is reset so the iteration estimates it again from the
                        // new starting point.
                        if (dacOffsetDac < 4095.0)
                        {
                            alcModMinimizeOffsetIterationObj.Slope = 0.0;
                            alcModMinimizeOffsetIterationObj.MeasValue = 0.0;
                            passed = Apa.MfgTools.MfgUtils.IterationRoutines.minimizeOffset(alcModMinimizeOffsetIterationObj, out loopCount, out exitCode);
                        }

                        measuredValue = Math.Abs(alcModMinimizeOffsetIterationObj.MeasValue);

                        // && binds tighter than ||. Whenever 4050 has been applied the DAC value
                        // ends at 4100 and this reports failure. Otherwise failure needs both a
                        // failed iteration and a reading over the tolerance. The value moves in
                        // steps of 50 and never equals 4095.
                        if ((!passed) && measuredValue > pwrLimit || dacOffsetDac > 4095.0)
                        {
                            logvString = "The ALC Adjustment failed at the current RF frequency.\nThis is usually caused by low RF power in digital mode\nwith the ALC off. Frequency: " + this.mDut.Frequency_MHz.ToString(CultureInfo.InvariantCulture);
                            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, logvString);
                            passed = false;
                        }
                    }
                }

                // Speedup is switched off on every path through the adjustment, whatever the
                // outcome.
                this.mDut.SetALCSpeedUp(false);
            }
            else
            {
                passed = true;
            }

            return passed;
        }

        /// <summary>
        /// Computes the discrete hilbert transform of a row vector x.  This is used to help compute the phase response given the magnitude response.
        /// Lin, S.-S. Design of one-dimensional recursive Hilbert transformers.
        /// IEEE Trans. Circuits Syst., January 1995, vol. 42, no. 1, pp. 20-28.
        /// </summary>
        /// <param name="x">A double array of the data to be transformed</param>
        /// <param name="numElements">The dimension of the double array passed in x</param>
        /// <param name="y">A transformed double array of x</param>
        protected virtual void LinHilbert(double[] x, int numElements, double[] y)
        {
            MxgUtilities.initArray(y, numElements, 0.0);

            // Indices run from 1 and arrays are read at i-1 and k-1. The cost grows with the
            // square of numElements, and y must hold at least numElements values.
            for (int i = 1; i <= numElements; i++)
            {
                for (int k = 1; k <= numElements; k++)
                {
                    // C# % keeps the sign of the dividend, so negative odd differences give -1.
                    // Testing != 0 catches odd offsets on both sides of i. For x = [1, 0, 0] the
                    // result is y = [0, -2/π ≈ -0.637, 0], since only i=2, k=1 has an odd
                    // difference.
                    if ((i - k) % (2) != 0)
                    {
                        y[i - 1] = (y[i - 1] - x[k - 1] * 2.0 / (Math.PI * (i - k)));
                    }
                }
            }
        }

        /// <summary>
        /// This function is used to calculate the phase response given a magnitude response.
        /// The method gives optimal approximation of the phase response given the magnitude response.
        /// Marvasti, F. A Uniﬁed Approach to Discrete and Continuous Time Signals
        /// Norwell: Kluwer Academic Publishers, 2001 Section 6.57a
        /// A Piecewise Linear Approximation for the Desired Phase Response by the Avaraged Constant Values for the Flats
        /// </summary>
        /// <param name="freqIndex">An array containing the frequencies that the user wants to calculate a phase response for</param>
        /// <param name="magnitudeFlatness">An array containing the magnitudes at the frequencies specified in the freq index array</param>
        /// <param name="numElements">An integer containing the number of elements in the freq index and magnitude arrays</param>
        /// <param name="phaseFlatness"> An array containing the calculated phase response</param>
        protected virtual void PwlaPhaseApproximation(double[] freqIndex, double[] magnitudeFlatness, int numElements, double[] phaseFlatness)
        {
            // initialize our variables
            double absSlope = 0.0;
            double eij_ = 0.0;
            double sij = 0.0;
            int j = 0;

            double[] f = new double[numElements];
            double[] slope = new double[numElements];
            double[] m = new double[numElements];

            MxgUtilities.initArray(f, numElements, 0.0);
            MxgUtilities.initArray(slope, numElements, 0.0);
            MxgUtilities.initArray(m, numElements, 0.0);
            MxgUtilities.initArray(phaseFlatness, numElements, 0.0);

            // numElements must be at least 1. The last point has no right neighbour, so its slope
            // stays 0.
            slope[numElements - 1] = 0.0;
            for (int i = 0; i < numElements - 1; i++)
            {
                // Repeated frequencies give a zero slope instead of a division by zero.
                if (freqIndex[i + 1] != (freqIndex[i]))
                {
                    slope[i] = (magnitudeFlatness[i + 1] - magnitudeFlatness[i]) / (freqIndex[i + 1] - freqIndex[i]);
                }
                else
                {
                    slope[i] = 0.0;
                }

                if (Math.Abs(slope[i]) > absSlope)
                {
                    absSlope = slope[i];
                }
            }

            // =============== center region =============
            m[0] = slope[0];
            // m holds the change in slope at each breakpoint (previous slope minus next), with
            // m[0] set to the first slope itself. These values weight each breakpoint's
            // contribution below.
            for (int i = 1; i < numElements; i++)
            {
                m[i] = slope[i - 1] - slope[i];
            }

            // A point at exactly zero frequency is fixed at zero phase. It is also skipped both as
            // a target and as a breakpoint.
            if (freqIndex[0] == 0)
            {
                j = 1;
                f[0] = 0.0;
                phaseFlatness[0] = 0.0;
            }

            for (int i = j; i < numElements; i++)
            {
                for (int k = j; k < numElements; k++)
                {
                    // Breakpoints at negative frequencies add nothing.
                    if (freqIndex[k] < 0.0)
                    {
                        continue;
                    }

                    if (freqIndex[k] != 0.0)
                    {
                        eij_ = (freqIndex[i] / (freqIndex[k]));
                    }
                    else
                    {
                        sij = 0.0;
                    }

                    // At a ratio of 0 the kernel is 0. At exactly 1 the (e-1)ln|e-1| and e·ln|e|
                    // terms are dropped, because they tend to 0 and ln 0 is undefined. That leaves
                    // 2 ln 2 ≈ 1.386.
                    if (eij_ == 0)
                    {
                        sij = 0.0;
                    }
                    else if (eij_ == 1)
                    {
                        sij = ((eij_ + 1.0) * Math.Log(Math.Abs(eij_ + 1.0)));
                    }
                    else
                    {
                        sij = ((eij_ + 1.0) * Math.Log(Math.Abs(eij_ + 1.0)) + (eij_ - 1.0) * Math.Log(Math.Abs(eij_ - 1.0)) - 2.0 * eij_ * Math.Log(Math.Abs(eij_)));
                    }

                    f[i] = f[i] + (m[k] * freqIndex[k] * sij);
                }

                phaseFlatness[i] = f[i] / Math.PI;
            }
        }

        /// <summary>
        /// This function calculates the phase response.  It is the wrapper function that calls the methods depending on if the user wants
        /// a linear hilbert transform approximation or a piece-wise linear approximation.
        /// </summary>
        /// <param name="freqIndex">An array containing the frequencies that the user wants to calculate a phase response for</param>
        /// <param name="magnitudeFlatness">An array containing the magnitudes at the frequencies specified in the freq index array</param>
        /// <param name="numElements">An integer containing the number of elements in the freq index and magnitude arrays</param>
        /// <param name="phaseFlatness"> An array containing the calculated phase response</param>
        protected virtual void PhaseApproximation(List<double> freqIndex, List<double> magnitudeFlatness, int numElements, List<double> phaseFlatness)
        {
            bool iq = true;
            //if true then we's assuming we might be doing IQ, if false then its not IQ and thus there is only one channel
            bool fitHighFreq = true;
            //if true then we will fit a line to the high frequency area to approximate group delay
            bool usePwla = true;
            //if false, then the approximation is the Hilbert linear transform
            int numXaxis = 1;
            int numPointsToTheLeft = 5;
            int numPointsForLinearApproximation = numPointsToTheLeft;

            double frequencyOffset = 0.0;
            int numEdgePoints = 0;
            string logvString = "";

            int order = 2;
            int i = 0;
            double maxRangeValue = 0.0;
            double high = 0.0;
            double df = 0.0;

            double[] param = new double[order + 1];
            // The work arrays are three times the input length: the left extension, then the input
            // in the middle third, then the right extension. Only the middle third is returned.
            double[] x = new double[numXaxis * 3 * numElements];
            double[] y = new double[numXaxis * 3 * numElements];
            double[] z = new double[numXaxis * 3 * numElements];
            double[] freqTemp = new double[numElements];
            double[] freqTemp2 = new double[numElements];
            double[] yMagTemp = new double[numElements];

            logvString = "\n******* Phase Flatness *******";
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, logvString);

            // initialize the arrays
            // will contain the new phase response
            MxgUtilities.initArray(z, numXaxis * 3 * numElements, 0.0);
            // will contain the magnitude response
            MxgUtilities.initArray(y, numXaxis * 3 * numElements, 0.0);
            // will contain the new frequencies
            MxgUtilities.initArray(x, numXaxis * 3 * numElements, 0.0);
            // contains the current values for the curve fitting
            MxgUtilities.initArray(param, 2, 0.0);

            // copy input arrays
            for (i = 0; i < numElements; i++)
            {
                y[numElements + i] = magnitudeFlatness[i];
                if (iq)
                {
                    x[numElements + i] = freqIndex[i];
                }
            }

            // calculate some values used for our calculations
            int numFreqPoints = 3 * numElements;
            int numPointsInFlatRegion = (int)(numElements / numPointsForLinearApproximation);

            // the center region...2outer regions will mirror this center region
            if (iq)
            {
                if (!fitHighFreq)
                {
                    for (i = 0; i < numFreqPoints; i++)
                    {
                        x[i] = i;
                    }
                }

                // numElements must be at least 5. The quadratic is fitted to the last five input
                // points, and freqTemp and yMagTemp only hold numElements values.
                for (i = 0; i < numPointsToTheLeft; i++)
                {
                    freqTemp[i] = x[2 * numElements - numPointsToTheLeft + i];
                    yMagTemp[i] = y[2 * numElements - numPointsToTheLeft + i];
                }

                Apa.MfgTools.MfgUtils.MiscUtils.polynomialCurvefit(freqTemp, yMagTemp, numPointsToTheLeft, order, out param);
                maxRangeValue = Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(param, x[2 * numElements - 1], order) / Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(param, x[2 * numElements - 2], order);
            }
            else
            {
                maxRangeValue = magnitudeFlatness[numElements - 1] / magnitudeFlatness[numElements - 2];
            }

            // df comes from the first two input frequencies, so the input is assumed to be evenly
            // spaced.
            df = freqIndex[1] - freqIndex[0];
            for (i = 0; i < numElements; i++)
            {
                if (iq)
                {
                    x[2 * numElements + i] = x[2 * numElements + i - 1] + df;
                }

                // The first numElements/5 extension points follow the fitted quadratic. After
                // that, each point is the previous one times 1 + (r-1)/(n+1), where r is the last
                // ratio and n counts up from 0, so the taper flattens toward a ratio of 1. With r
                // = 0.9 the factors are 0.9, 0.95 and 0.967.
                if (i < numPointsInFlatRegion)
                {
                    y[2 * numElements + i] = Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(param, x[2 * numElements + i], order);
                    maxRangeValue = y[2 * numElements + i] / y[2 * numElements + i - 1];
                }
                else
                {
                    y[2 * numElements + i] = y[2 * numElements + i - 1] * (1 + (maxRangeValue - 1) / (i - numPointsInFlatRegion + 1));
                }
            }

            // the left or negative frequency outer region
            // duplicates center region
            if (iq)
            {
                // param is overwritten here by a fit to the first five input points, so the right
                // extension must be built before this step.
                for (i = 0; i < numPointsToTheLeft; i++)
                {
                    freqTemp[i] = x[numElements + i];
                    yMagTemp[i] = y[numElements + i];
                }

                Apa.MfgTools.MfgUtils.MiscUtils.polynomialCurvefit(freqTemp, yMagTemp, numPointsToTheLeft, order, out param);
                maxRangeValue = Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(param, x[numElements], order) / Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(param, x[numElements + 1], order);
            }
            else
            {
                maxRangeValue = magnitudeFlatness[0] / magnitudeFlatness[1];
            }

            // assumes symmetric magnitude
            for (i = 0; i < numElements; i++)
            {
                if (iq)
                {
                    // The left extension steps down by df from the first input frequency and
                    // tapers the same way as the right one.
                    x[numElements - i - 1] = x[numElements - i] - df;
                }

                if (i < numPointsInFlatRegion)
                {
                    y[numElements - i - 1] = Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(param, x[numElements - i - 1], order);
                    maxRangeValue = y[numElements - i - 1] / y[numElements - i];
                }
                else
                {
                    y[numElements - i - 1] = y[numElements - i] * (1 + (maxRangeValue - 1) / (i - numPointsInFlatRegion + 1));
                }
            }

            // zero clipping
            for (i = 0; i < numFreqPoints; i++)
            {
                // Magnitudes are clamped to [0.0001, 10000] so the log below stays finite.
                // Frequencies that the left extension pushed below zero are clamped to 0.
                if (y[i] < 0.0001)
                {
                    y[i] = 0.0001;
                }
                if (y[i] > 10000)
                {
                    y[i] = 10000;
                }

                if (x[i] < 0.0)
                {
                    x[i] = 0.0;
                }
            }

            // makes each value exist on the interval 0-1
            high = Apa.MfgTools.MfgUtils.MiscUtils.maxValue(y);
            for (i = 0; i < numFreqPoints; i++)
            {
                // After dividing by the peak, every magnitude is at most 1, so its log is at most
                // 0.
                y[i] = y[i] / high;
            }

            // calculate the log
            for (i = 0; i < numFreqPoints; i++)
            {
                y[i] = Math.Log(y[i]);
                // Frequencies are turned into angular frequencies, 2π times the value.
                x[i] = 2.0 * Math.PI * x[i];
            }

            // choose which method to use
            if (usePwla)
            {
                PwlaPhaseApproximation(x, y, numFreqPoints, z);
            }
            else
            {
                LinHilbert(y, numFreqPoints, z);
            }

            // move the center region to the start of the arrays
            for (i = 0; i < numElements; i++)
            {
                // Only the middle third of the result is kept. It is moved to the front and the
                // rest is zeroed, so phaseFlatness lines up one-to-one with the input points.
                z[i] = z[numElements + i];
                x[i] = x[numElements + i] - frequencyOffset;
            }

            for (i = 0; i < 2 * numElements; i++)
            {
                z[numElements + i] = 0.0;
                x[numElements + i] = 0.0;
            }

            // fit a line to the phase to remove the high freq phase slope
            if (fitHighFreq)
            {
                // With numEdgePoints at 0 the line is fitted over every point. Subtracting it
                // later removes the linear phase term and leaves only the deviation from it.
                for (i = numEdgePoints; i < numElements - numEdgePoints; i++)
                {
                    freqTemp2[i - numEdgePoints] = x[i];
                    yMagTemp[i - numEdgePoints] = z[i];
                }

                order = 1;
                numPointsToTheLeft = numElements - 2 * numEdgePoints;
                Apa.MfgTools.MfgUtils.MiscUtils.polynomialCurvefit(freqTemp2, yMagTemp, numPointsToTheLeft, order, out param);
            }

            logvString = string.Format("\nPhase Approximation final values");
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, logvString);

            logvString = string.Format("Index\tMagnitude\tPhase (rad)\tMagnitude (dB)\tPhase (deg)");
            Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, logvString);

            for (i = 0; i < numElements; i++)
            {
                if (fitHighFreq)
                {
                    // phaseFlatness is written by index, so the caller must pass a list with at
                    // least numElements entries.
                    phaseFlatness[i] = (z[i] - Apa.MfgTools.MfgUtils.MiscUtils.evaluatePolynomial(param, x[i], 1));
                }
                else
                {
                    phaseFlatness[i] = z[i];
                }

                // 57.2957... is 180/π, which turns radians into degrees. The magnitude is shown in
                // dB as 20·log10.
                logvString = string.Format("{0:d}\t, {1,-6:f4}\t, {2,-6:f4}\t, {3,-6:f4}\t, {4,-6:f4}", i, magnitudeFlatness[i], phaseFlatness[i], 20 * Math.Log10(magnitudeFlatness[i]), 57.29577951308232 * phaseFlatness[i]);
                Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, logvString);
            }
        }

        /// <summary>
        /// This function shifts an inputted array and symmetrically mirrors it.  It also removes the -0 frequency which we do not want,
        /// so we can later insert our asymmetric values in behind the first value
        /// </summary>
        /// <param name="arrayPassed">The array we want to shift and symmetrically mirror</param>
        /// <param name="numElements">The number of elements in the inputted array</param> 
        protected virtual void ShiftAndSymmetricMirror(List<double> arrayPassed, int numElements)
        {
            //Symmetric Mirror
            for (int i = 0; i < numElements; ++i)
            {
                // The list must already hold at least 2*numElements-1 entries. Copies run from the
                // top down so each source is read before it is overwritten. With numElements 3 and
                // [a, b, c, _, _], the mirror gives [a, b, a, b, c].
                arrayPassed[2 * (numElements - 1) - i] = arrayPassed[numElements - 1 - i];
            }

            //Shift
            for (int i = 1; i < numElements; ++i)
            {
                // Continuing the example, the shift gives [c, b, a, b, c], with the first input
                // element at the centre.
                arrayPassed[numElements - 1 - i] = arrayPassed[numElements - 1 + i];
            }
        }

        /// <summary>
        /// This function converts an inputted array from dBm to volts RMS
        /// </summary>
        /// <param name="arrayPassed">The array we want to convert from dBm to volts RMS</param>
        /// <param name="numElements">The number of elements in the inputted array</param>  
        protected virtual void ConvertDBmToVrms(List<double> arrayPassed, int numElements)
        {
            for (int i = 0; i < numElements; ++i)
            {
                // 0.2236 V is the RMS voltage of 0 dBm into 50 ohms. 20 dBm gives 2.236 V and -20
                // dBm gives 0.02236 V.
                arrayPassed[i] = 0.2236 * (Math.Pow(10, (arrayPassed[i] / 20.0)));
            }
        }

        /// <summary>
        /// This function normalizes to the center of the passed array, creating 
        /// magnitudes between 0 and 1 with the center being 1.
        /// </summary>
        /// <param name="arrayPassed">The array we want to normalize</param>
        /// <param name="numElements">The number of elements in the inputted array</param> 
        protected virtual void NormalizeToCenter(List<double> arrayPassed, int numElements)
        {
            double arrCenterValue = 0.0;

            //Grab the center element.
            arrCenterValue = GetArrayCenterValue(arrayPassed, numElements);

            //Normalize by dividing each element by this center element.
            for (int i = 0; i < numElements; ++i)
            {
                // A zero centre value gives infinities or NaN. For [0.5, 2, 1] the centre is 2 and
                // the result is [0.25, 1, 0.5].
                arrayPassed[i] = arrayPassed[i] / arrCenterValue;
            }
        }

        /// <summary>
        /// Sets the value at the center of an inputted array to zero by subtracting each element by the center value
        /// </summary>
        /// <param name="arrayPassed">The array we want to offset</param>
        /// <param name="numElements">The number of elements in the inputted array</param> 
        protected void OffsetToCenter(List<double> arrayPassed, int numElements)
        {
            double arrCenterValue = 0.0;

            //Grab the center element.
            arrCenterValue = GetArrayCenterValue(arrayPassed, numElements);

            //Offset by subtracting this center element from each element.
            for (int i = 0; i < numElements; ++i)
            {
                // For [3, 5, 4] the result is [-2, 0, -1].
                arrayPassed[i] = arrayPassed[i] - arrCenterValue;
            }
        }

        /// <summary>
        /// Private function to find the value in the center of an inputted array.
        /// </summary>
        /// <param name="arrayPassed">The array we want to find the center of</param>
        /// <param name="numElements">The number of elements in the inputted array</param> 
        private static double GetArrayCenterValue(List<double> arrayPassed, int numElements)
        {
            double arrCenterValue = 0.0;

            //It is theoretically impossible to have an even number of elements here.  Check it anyway.
            //If the array is even do the average of two values left and right of absolute center.
            if (numElements > 0 && Apa.MfgTools.MfgUtils.MiscUtils.isEven(numElements))
            {
                // With 4 elements this averages entries 1 and 2.
                arrCenterValue = (arrayPassed[(numElements / 2) - 1] + arrayPassed[numElements / 2]) / 2;
            }
            else
            {
                // With 5 elements this is entry 2. A count of 0 reads entry 0, which throws on an
                // empty list.
                arrCenterValue = arrayPassed[numElements / 2];
            }

            return arrCenterValue;
        }

        /// <summary>
        /// This function shifts an inputted array and asymmetrically mirrors it.  The end result is that it starts and ends with the same value
        /// for one second.  There is no need for the -0 frequency because we will be midfitting and will throw the frequencies we do not care about away.
        /// </summary>
        /// <param name="arrayPassed">The array we want to shift and asymmetrically mirror</param>
        /// <param name="numElements">The number of elements in the inputted array</param> 
        protected virtual void ShiftAndAsymmetricMirror(List<double> arrayPassed, int numElements)
        {
            //Shift
            for (int i = 1; i < numElements; ++i)
            {
                // This appends numElements-1 entries, so the list must hold exactly numElements
                // entries on entry for the centre to land at numElements-1. [a, b, c] becomes [-c,
                // -b, a, b, c]: odd symmetry about the centre, which keeps a.
                arrayPassed.Add(arrayPassed[i]);
            }

            arrayPassed[numElements - 1] = arrayPassed[0];

            //Asymmetric Mirror
            for (int i = 1; i < numElements; ++i)
            {
                arrayPassed[numElements - 1 - i] = -arrayPassed[numElements - 1 + i];
            }
        }

        protected virtual void LogSectionDelimeter(string sectionName, string subSectionTag)
        {
            Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n******* " + sectionName + " --> " + subSectionTag + " *******\n");
        }

        protected virtual void LogSectionStatus(string sectionName, bool passStatus)
        {
            if (passStatus)
            {
                Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n******* " + sectionName + " --> Passed *******\n");
            }
            else
            {
                Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n******* " + sectionName + " --> Failed *******\n");
            }
        }
    }
}
