/*
 * Prepares the instrument for the IQ calibration by running base setup, starting the calibration,
 * clearing the instrument error queue, reading the ALC speedup minimum frequency and setting the
 * IQ cal type. If the type the instrument reports back does not contain "DC", it switches off
 * digital modulation and RF output and overrides one band-crossing cal value. It then reads a
 * fixed sequence of baseband cal arrays into fields for later read/write, and pads some of those
 * arrays to their expected sizes depending on hardware version and firmware revision. An abort
 * check follows almost every instrument step; on abort, Status becomes Abort and the method
 * returns at once, so fields not yet read keep the values they had before and mTestFreqs is not
 * reset.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    #region Using Directives

    #region Framework Usings

    using Agilent.CalTest.ModuleCommon;
    using Agilent.Apa.MfgTools.MxgUtils;
    using System;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;

    #endregion

    #endregion Usings

    public partial class IqCal : MxgAdjustmentBase
    {
        #region Overrides

        /// <summary>
        /// Runs once per calibration before any measurement. Every early return for an abort leaves
        /// the instrument in whatever state the completed steps produced, for example with RF off
        /// and the band-crossing value already overridden.
        /// </summary>
        protected override void UserSetup()
        {
            // Holds the IQ cal type as the instrument reports it back, not as requested, so the DC
            // test below also covers CALIQTYPE_AUTO.
            string calIqType;
            // Source board hardware version parsed from the module HWID string; only the value 1
            // triggers the array padding below.
            int hwver;
            // Reused for each array's current element count before that array is padded.
            int arraySize;
            // Set when any padded array was written back, so refresh and flush run once for the
            // whole group rather than once per array.
            bool arrayResized;
            // The firmware revision is read before base.UserSetup and used for both B.01.31
            // comparisons below, so both see the same string.
            string iFwRev = mDut.FWRev;
            base.UserSetup();

            this.CalibrationBegin();
            // Instrument errors are checked and then the queue is emptied, so errors raised by the
            // setup commands below are not mixed with earlier ones.
            MxgUtilities.checkInstErrors(mDut);
            mDut.ClearErrorQueue();

            // First abort point: nothing has been written to the instrument yet apart from what
            // base setup and CalibrationBegin did.
            if (base.AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                this.Status = PrimaryOutcome.Abort;
                return;
            }    

            // Only element 0 of this cal array is used; an empty array would make the index on the
            // next line throw.
            this.mMinSpeedupFreq = mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
            // The stored value is divided by 1e3, so a stored 250000 gives an mSpeedupFreqMHz of
            // 250.
            this.mSpeedupFreqMHz = this.mMinSpeedupFreq[0] / 1e3;

            // CAL:IQ:TYPE has to be set correctly before running runcals
            switch (IQCalType)
            {
                // FULL, USER and DC each write their matching type to the instrument.
                case CalIqTypeEnum.CALIQTYPE_FULL:
                    mDut.WriteDevice("CAL:IQ:TYPE FULL"); //Full calibration for CW,Mod,Custom,Specan,Noise,Swept modes
                    break;
                case CalIqTypeEnum.CALIQTYPE_USER:
                    mDut.WriteDevice("CAL:IQ:TYPE USER");
                    break;
                case CalIqTypeEnum.CALIQTYPE_DC:
                    mDut.WriteDevice("CAL:IQ:TYPE DC");
                    break;
                // AUTO sends no command, so the instrument keeps whatever IQ cal type it already
                // had, and the query below decides which path is taken.
                case CalIqTypeEnum.CALIQTYPE_AUTO:
                    break;
                default:
                    // Any enum value not listed stops setup with an exception before the
                    // instrument is queried.
                    throw new Exception("The IQ Cal Type is not supported: " + this.IQCalType);
            }


            // The type is queried back rather than taken from IQCalType, so the array handling
            // follows the instrument's real setting.
            mDut.WriteDevice("CAL:IQ:TYPE?");
            calIqType = mDut.ReadDevice();
            // A reply containing "DC" skips all modulation and RF changes and all array reads and
            // padding; only mTestFreqs is reset afterwards.
            if (!calIqType.Contains("DC"))
            {
                // Digital modulation and RF output are turned off before cal values are changed
                // and arrays are read.
                mDut.DigModState = false;
                mDut.RFState = false;

                // do not cal in region between lf and hf spurs (Band 0 or Band 1)
                this.mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
                mDut.WriteCal("RF: RF BANDCROSS", 2, 99);
                // RefreshCals follows the WriteCal so the instrument picks up the changed
                // band-crossing value before the arrays are read.
                mDut.RefreshCals();

                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }


                // From here each array is read in a fixed order into its own field, with an abort
                // check after each read.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Reading IQ Cal Arrays for modification --> Begin");


                // IQ IgainDacLinearity
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ I GAIN DAC LINEARITY");

                // GetCalArrayForReadWrite returns the list that is later changed and written back,
                // so these fields must stay the same objects until the writes below.
                this.mCalArrayIGainDacLinearity = this.GetCalArrayForReadWrite("BB: IQ I GAIN DAC LINEARITY");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }


                // IQ QgainDacLinearity
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ Q GAIN DAC LINEARITY");
                this.mCalArrayQGainDacLinearity = this.GetCalArrayForReadWrite("BB: IQ Q GAIN DAC LINEARITY");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                // IQ Quad
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ QUAD");
                this.mCalArrayQuad = this.GetCalArrayForReadWrite("BB: IQ QUAD");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                // IQ Gain
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ GAIN IMB");
                this.mCalArrayGain = this.GetCalArrayForReadWrite("BB: IQ GAIN IMB");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                // IQ IOffset
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ I OFFSET");
                this.mCalArrayIOff = this.GetCalArrayForReadWrite("BB: IQ I OFFSET");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                // IQ QOffset
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ Q OFFSET");
                this.mCalArrayQOff = this.GetCalArrayForReadWrite("BB: IQ Q OFFSET");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }


                //IQ EXT IN I ATTEN GAIN
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ EXT IN I ATTEN GAIN");
                this.mCalArrayExtInIAttenGain = this.GetCalArrayForReadWrite("BB: IQ EXT IN I ATTEN GAIN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ EXT IN Q ATTEN GAIN
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ EXT IN Q ATTEN GAIN");
                this.mCalArrayExtInQAttenGain = this.GetCalArrayForReadWrite("BB: IQ EXT IN Q ATTEN GAIN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ EXT IN FINE DAC SENS
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ EXT IN FINE DAC SENS");
                this.mCalArrayExtInFineDacSens = this.GetCalArrayForReadWrite("BB: IQ EXT IN FINE DAC SENS");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ EXT IN FINE DAC ZERO
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ EXT IN FINE DAC ZERO");
                this.mCalArrayExtInFineDacZero = this.GetCalArrayForReadWrite("BB: IQ EXT IN FINE DAC ZERO");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ EXT IN ATTEN FS CORR
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ EXT IN ATTEN FS CORR");
                this.mCalArrayExtInAttenFsCorr = this.GetCalArrayForReadWrite("BB: IQ EXT IN ATTEN FS CORR");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }


                //IQ EXT IN GAIN IMB
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ EXT IN GAIN IMB");
                this.mCalArrayExtInGainImb = this.GetCalArrayForReadWrite("BB: IQ EXT IN GAIN IMB");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ I OFFSET EXT IN
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ I OFFSET EXT IN");

                this.mCalArrayIOffExtIn = this.GetCalArrayForReadWrite("BB: IQ I OFFSET EXT IN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }


                //IQ Q OFFSET EXT IN
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ Q OFFSET EXT IN");
                this.mCalArrayQOffExtIn = this.GetCalArrayForReadWrite("BB: IQ Q OFFSET EXT IN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ I OFFSET SUM
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ I OFFSET SUM");
                // The SUM arrays are read separately from the plain offset and gain arrays above.
                this.mCalArrayIOffSum = this.GetCalArrayForReadWrite("BB: IQ I OFFSET SUM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ Q OFFSET SUM
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ Q OFFSET SUM");
                this.mCalArrayQOffSum = this.GetCalArrayForReadWrite("BB: IQ Q OFFSET SUM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ GAIN IMB SUM
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: BB: IQ GAIN IMB SUM");
                this.mCalArrayGainImbSum = this.GetCalArrayForReadWrite("BB: IQ GAIN IMB SUM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }


                //IQ I OFFSET EXT OUT CM
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ I OFFSET EXT OUT CM");
                // This array and its Q counterpart are the ones padded to 3 elements later for
                // hardware version 1.
                this.mCalArrayIOffExtOutCm = this.GetCalArrayForReadWrite("BB: IQ I OFFSET EXT OUT CM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ Q OFFSET EXT OUT CM
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ Q OFFSET EXT OUT CM");
                this.mCalArrayQOffExtOutCm = this.GetCalArrayForReadWrite("BB: IQ Q OFFSET EXT OUT CM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ GAIN IMB EXT OUT
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ GAIN IMB EXT OUT");
                this.mCalArrayGainImbExtOut = this.GetCalArrayForReadWrite("BB: IQ GAIN IMB EXT OUT");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                // The two OFFSET ZERO arrays are read only when the firmware is later than
                // B.01.31; on older firmware their fields keep their previous values.
                post1_31_fw = MiscUtils.FwRevAfter(iFwRev, "B.01.31");
                if (post1_31_fw)
                {
                    //IQ I OFFSET ZERO
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ I OFFSET ZERO");
                    // This field and mCalArrayQOffExtOutZero are padded later under the same
                    // firmware condition.
                    this.mCalArrayIOffExtOutZero = this.GetCalArrayForReadWrite("BB: IQ I OFFSET ZERO");
                    if (this.AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                        this.Status = PrimaryOutcome.Abort;
                        return;
                    }

                    //IQ Q OFFSET ZERO
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ Q OFFSET ZERO");
                    this.mCalArrayQOffExtOutZero = this.GetCalArrayForReadWrite("BB: IQ Q OFFSET ZERO");
                    if (this.AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                        this.Status = PrimaryOutcome.Abort;
                        return;
                    }

                }


                // IQ IMPAIRMENT SCALING
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ IMPAIRMENT SCALING");
                // This array is padded to 15 elements later for hardware version 1.
                this.mCalArrayImpairmentScaling = this.GetCalArrayForReadWrite("BB: IQ IMPAIRMENT SCALING");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }



                //IQ EXT OUT FINE OFFSET GAIN
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ EXT OUT FINE OFFSET GAIN");
                this.mCalArrayExtOutFineOffsetGain = this.GetCalArrayForReadWrite("BB: IQ EXT OUT FINE OFFSET GAIN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                //IQ I SPITFIRE EXT OFST SENS
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ I SPITFIRE EXT OFST SENS");
                // The two SPITFIRE offset sensitivity arrays are the last ones read before the
                // padding steps.
                this.mCalArrayISpitfireExtOfstSens = this.GetCalArrayForReadWrite("BB: IQ I SPITFIRE EXT OFST SENS");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }


                //IQ Q SPITFIRE EXT OFST SENS
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "Reading Cal Array -> BB: IQ Q SPITFIRE EXT OFST SENS");
                this.mCalArrayQSpitfireExtOfstSens = this.GetCalArrayForReadWrite("BB: IQ Q SPITFIRE EXT OFST SENS");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");
                    this.Status = PrimaryOutcome.Abort;
                    return;
                }

                // All arrays needed for the padding below have been read by this point unless an
                // abort returned earlier.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Reading IQ Cal Arrays for modification --> End");

                string strTempHardware = mDut.ModuleHwid(MxgBoardNameEnum.SourceBoard);
                // Convert.ToInt32 throws if the HWID string is not a plain integer, which ends
                // setup after all arrays have already been read.
                hwver = Convert.ToInt32(strTempHardware);


                //HW=1
                if (hwver == 1)
                {
                    // Padding is done only on hardware version 1; other versions skip straight to
                    // the firmware check.
                    arrayResized = false;
                    // Modify cals for arb seamless switching (FW>=02.00)
                    // BB: IQ I OFFSET EXT OUT CM array size 3 -> Add 8192
                    arraySize = mCalArrayIOffExtOutCm.Count;
                    // Each padding step uses the same order: add to the local list, set the
                    // instrument's array size, then write the whole list back. For example, a
                    // count of 2 becomes 3 after adding 8192, which matches the size of 3 that is
                    // set.
                    if (arraySize < 3)
                    {
                        mCalArrayIOffExtOutCm.Add(8192);
                        mDut.SetCalArraySize("BB: IQ I OFFSET EXT OUT CM", 3);
                        mDut.WriteCalArray("BB: IQ I OFFSET EXT OUT CM", mCalArrayIOffExtOutCm);
                        arrayResized = true;
                    }

                    // BB: IQ Q OFFSET EXT OUT CM array size 3 -> Add 8192
                    arraySize = mCalArrayQOffExtOutCm.Count;
                    if (arraySize < 3)
                    {
                        mCalArrayQOffExtOutCm.Add(8192);
                        mDut.SetCalArraySize("BB: IQ Q OFFSET EXT OUT CM", 3);
                        mDut.WriteCalArray("BB: IQ Q OFFSET EXT OUT CM", mCalArrayQOffExtOutCm);
                        arrayResized = true;
                    }

                    // BB: IQ IMPAIRMENT SCALING array size 15 -> ClWC0 and ClHC0
                    arraySize = mCalArrayImpairmentScaling.Count;
                    // Two values of 1500 are appended; for example, a 13-element array grows to
                    // 15, which matches the size that is set.
                    if (arraySize < 15)
                    {
                        mCalArrayImpairmentScaling.Add(1500);
                        mCalArrayImpairmentScaling.Add(1500);
                        mDut.SetCalArraySize("BB: IQ IMPAIRMENT SCALING", 15);
                        mDut.WriteCalArray("BB: IQ IMPAIRMENT SCALING", mCalArrayImpairmentScaling);
                        arrayResized = true;
                    }

                    // Refresh and flush run only if at least one of the three arrays was actually
                    // written.
                    if (arrayResized)
                    {
                        mDut.RefreshCals();
                        mDut.FlushCal();
                    }
                }
                // The same firmware comparison as before is repeated, so only the OFFSET ZERO
                // arrays read above are padded here.
                post1_31_fw = MiscUtils.FwRevAfter(iFwRev, "B.01.31");
                if (post1_31_fw)
                {
                    // arrayResized is reset here, so this group of writes is tracked apart from
                    // the hardware version 1 group.
                    arrayResized = false;
                    // BB: IQ I OFFSET ZERO array size 1 -> Add 0
                    arraySize = mCalArrayIOffExtOutZero.Count;
                    // An empty OFFSET ZERO array receives a single 0 and its instrument size is
                    // set to 1; an array that already has an element is not changed.
                    if (arraySize < 1)
                    {
                        mCalArrayIOffExtOutZero.Add(0);
                        mDut.SetCalArraySize("BB: IQ I OFFSET ZERO", 1);
                        mDut.WriteCalArray("BB: IQ I OFFSET ZERO", mCalArrayIOffExtOutZero);
                        arrayResized = true;
                    }

                    // BB: IQ Q OFFSET ZERO array size 1 -> Add 0
                    arraySize = mCalArrayQOffExtOutZero.Count;
                    // Same handling for the Q array: a 0 is added only when the list is empty.
                    if (arraySize < 1)
                    {
                        mCalArrayQOffExtOutZero.Add(0);
                        mDut.SetCalArraySize("BB: IQ Q OFFSET ZERO", 1);
                        mDut.WriteCalArray("BB: IQ Q OFFSET ZERO", mCalArrayQOffExtOutZero);
                        arrayResized = true;
                    }
                }
            }

            // Reached on both the DC and the non-DC paths, but not after any abort return.
            mTestFreqs = 0;
        }

        #endregion
    }
}
