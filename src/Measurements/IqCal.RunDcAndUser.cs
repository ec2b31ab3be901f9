/*
 * Runs the I/Q calibration step of an adjustment. UserRun asks the instrument which I/Q
 * calibration type is selected (DC, USER or FULL), checks options and instrument state, then
 * dispatches to IqCalDc, IqCalUser or IqCalFull. It maps the boolean result, or an abort, to
 * base.Status. IqCalDc saves the user's modulation, ALC, baseband latch and attenuator settings,
 * calibrates at the present frequency and writes the saved items back. IqCalUser sets up bias and
 * ALC, calibrates the RF output over the instrument's start/stop range and, for a true range, the
 * external I/Q inputs and outputs. UserCleanup resets and refreshes cals for non-DC types and
 * reports the final status to the instrument's diagnostic error log.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using System.Globalization;    
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;    
    using Agilent.CalTest.ModuleCommon;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.CalTest.Modules.MxgCalibration;

    /// <summary>
    /// acal class to perform I/Q Calibration algorithm
    /// </summary>
    public partial class IqCal : MxgAdjustmentBase
    {
        /// <summary>
        /// modified to include 
        /// base functionality plus check for correct instrument state, correct output path, mod status, diagnostics mode
        /// </summary>
        /// <param name="vars">user variables handed overby caltest</param>
        public override PrimaryOutcome UserRun(Object[] vars)
        {
            // aRv carries the outcome of whichever branch runs. DC cases that are skipped set it
            // true, so a skipped DC cal ends as Success.
            bool aRv;

            // DC correction is performed exclusively at this level an, therefore,
            // the cal power is grabbed here.  USER and FULL, which are performed
            // at the mod level, get the cal power after the cal type has been 
            // determined.
            double calPower = -30;  
            double tmpfreq;
            double maxFreq;
            CalIqTypeEnum iqCalType;
            // Becomes true when any of the options 653, 655, 656 or 657 is found, and is handed to
            // the cal routines as bbOptionPresent. IqCalUser uses it to decide whether to run the
            // external output cal.
            bool disableOptFound = false;
            bool optExternalFound = false;
            bool optEnhancedFound = false;
            bool digTrigOptFound = false;
            bool is36758Mod = false;
            string str;
            string strMessage = "";
            string strOptions = "";
            int totalSteps = 0;            
            
            // Failure is the default until a branch or the shared tail below sets another outcome.
            base.Status = PrimaryOutcome.Failure;  

            // There are only four modules with BB DAC's; each has its unique Agilent module id.  To make
            // this check independent of the id's, I chose to check for specific options: 653, 655, 656 & 657.  
            // These options will be present only in the modules using the correct BB board. The modules 
            //         36752B, 36754B --> for option  655
            //         36756B, 36758B --> for option  657
            //         36752A, 36753A, 36754A --> for option 656
            //         36753A, 36754A --> for option 653
            mDut.WriteDevice(":DM:CORR:OPT?");
            str = mDut.ReadDevice();
            mDut.WriteDevice("CAL:IQ:TYPE?");
            if (mDut.ReadDevice().Contains("DC") && !str.Contains("RFO"))
            {
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','Optimized RF Path MUST be set for RFO'");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "Optimized RF Path MUST be set for RFO for DC IQ cal to work.");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "DC IQ Cal --> Not Completed");
                aRv = false;
                base.Status = PrimaryOutcome.Incomplete;
              return base.Status;  
            }

            // Each test is a substring match, so an option counts as found wherever its digits
            // appear in the option string.
            strOptions = mDut.GetOptionString();
            optExternalFound = strOptions.Contains("657");
            optEnhancedFound = strOptions.Contains("656");
            digTrigOptFound = strOptions.Contains("655");
            is36758Mod = strOptions.Contains("653");
            if (!is36758Mod && !digTrigOptFound && !optEnhancedFound && !optExternalFound)
            {
              disableOptFound = false;
            }
            else
            {
              disableOptFound = true;
            }
            
            mDut.WriteDevice("CAL:IQ:TYPE?");
            // The branch is chosen by checking DC, then USER, then FULL. A reply matching none of
            // them ends in Error without any report to the instrument.
            str = mDut.ReadDevice();
            
            if (str.Contains("DC"))
            {
              iqCalType = CalIqTypeEnum.CALIQTYPE_DC;
              
              // DC cal runs only when modulation output, digital modulation and the RFO optimized
              // path are all on. Any unmet condition logs the reason and leaves aRv true.
              mDut.WriteDevice(":OUTPUT:MOD?");
              str = mDut.ReadDevice();
              if (str.Contains("1"))
              {
                mDut.WriteDevice(":DM:STATE?");
                str = mDut.ReadDevice();
                if (str.Contains("1"))
                {
                  mDut.WriteDevice(":DM:CORR:OPT?");
                  str = mDut.ReadDevice();
                  if (str.Contains("RFO"))
                  {
                    // DC calibrates at the user's current point, so frequency and power are read
                    // from the instrument rather than programmed.
                    tmpfreq = ((ISourceAdjustment)mDut).Frequency_MHz;
                    calPower = ((ISourceAdjustment)mDut).Amplitude_dBm;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "DC IQ Cal --> Start");
                    aRv = IqCalDc(disableOptFound);
                    // Only a failed DC cal sends the refresh command logged just before it. A
                    // passing cal leaves the arrays as IqCalDc wrote them.
                    if (aRv == false)
                    {
                      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "REFRESHing the calibration arrays from RAM to FW.");
                      mDut.WriteDevice("SERV:PROD:CAL:REFR");
                      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "DC IQ Cal --> FAILED");
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "DC IQ Cal --> PASSED");
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "DC IQ Cal --> End");
                  }
                  else
                  {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "Optimized Path not RF Output.");
                    aRv = true;
                  }
                }
                else
                {
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "\n--> IQ System not active.  No IQ Adjustments will be performed. <<--\n");
                  aRv = true;
                }
              }
              else
              {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "Modulation State is OFF.");
                    aRv = true;
              }
            }
            else if (str.Contains("USER"))
            {
              // rebootFlag chooses a full power-on preset over a plain reset. OperationComplete
              // and the 2 s sleep let the instrument settle, so errors left by the reset are
              // logged and cleared before calibration starts.
              iqCalType = CalIqTypeEnum.CALIQTYPE_USER;
              if (rebootFlag)
                mDut.PowerOnPreset();
              else
                ((IInstrument)mDut).Reset();
              ((IInstrument)mDut).OperationComplete();
              MiscUtils.sleep(2000);
              MxgUtilities.checkInstErrors(mDut);
              ((IInstrument)mDut).ClearErrorQueue();
              
              // set instrument state
              tmpfreq = .1;
              maxFreq = mDut.MaxFrequency_MHz;
              ((ISourceAdjustment)mDut).Frequency_MHz = 1000;
              ((ISourceAdjustment)mDut).Amplitude_dBm = calPower;
              ((ISourceAdjustment)mDut).RFState = true;
              // Common start state for USER and FULL: 1000 MHz, calPower (-30 dBm), RF on, digital
              // modulation on.
              mDut.DigModState = true;
              
              // The abort is checked after setup and before the long calibration, returning
              // Aborted at once.
              if (AbortRequested)
              {
                base.Status = PrimaryOutcome.Aborted;
                aRv = false;
                return base.Status;
              }
              aRv = IqCalUser(disableOptFound);
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "User IQ Cal");
            }
            else if (str.Contains("FULL"))
            {
              // Counts progress steps from the baseband frequency index. Entries are divided by
              // 1000 to compare with MaxFrequency_MHz. An entry counts when it is within range and
              // differs from the one before it; entry 0 never counts. Example: 1000000, 2000000,
              // 2000000 adds 1 (2000 MHz is new, the repeat is not).
              mCalArrayFreqIndex = GetCalArrayForRead("BB: RF FREQ INDEX");
              for (int index = 0; index < mCalArrayFreqIndex.Count; index++)
              {
                tmpfreq = mCalArrayFreqIndex[index] / 1000; 
                if (index > 0)
                {
                  if ((tmpfreq <= mDut.MaxFrequency_MHz) && (mCalArrayFreqIndex[index] != mCalArrayFreqIndex[index-1]))
                  {
                    mTestFreqs++;
                  }               
                }
              }
              // The count adds to the mTestFreqs field, which is not reset here. For example, 10
              // counted points give 29 progress steps.
              totalSteps = mTestFreqs + 19; 
              SetProgressBarTotalSteps(totalSteps);
              
              iqCalType = CalIqTypeEnum.CALIQTYPE_FULL;
              if (AbortRequested)
              {
                base.Status = PrimaryOutcome.Aborted;
                aRv = false;
                return base.Status;
              }
              // FULL repeats the USER reset, settle and setup sequence.
              if (rebootFlag)
                mDut.PowerOnPreset();
              else
                ((IInstrument)mDut).Reset();
              ((IInstrument)mDut).OperationComplete();
              MiscUtils.sleep(2000);
              MxgUtilities.checkInstErrors(mDut);
              ((IInstrument)mDut).ClearErrorQueue();
              
              // set instrument state
              tmpfreq = .1;
              maxFreq = mDut.MaxFrequency_MHz;
              ((ISourceAdjustment)mDut).Frequency_MHz = 1000;
              ((ISourceAdjustment)mDut).Amplitude_dBm = calPower;
              ((ISourceAdjustment)mDut).RFState = true;
              mDut.DigModState = true;
              
              // An abort here skips IqCalFull and falls through to the shared abort handling
              // below.
              if (AbortRequested)
              {
                base.Status = PrimaryOutcome.Aborted;
                aRv = false;
              }
              else
              {
                aRv = IqCalFull(disableOptFound);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "FULL IQ Cal");
              }
            }
            else
            {
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "IQ Calibration Type not found");
              base.Status = PrimaryOutcome.Error;
              return base.Status;
            }
            
            // Shared tail: an abort takes precedence over aRv, logs a warning, reports ' ABORT
            // Requested' and returns Aborted. Otherwise aRv becomes Success, or Failure plus an
            // Err_Cal_IQ_Failure report.
            if (AbortRequested)
            {
              base.Status = PrimaryOutcome.Aborted;
              strMessage = "An ABORT has been requested.  Do not modify any of the Calibration \n";
              strMessage += "Arrays not previously completed. ";
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, strMessage);
               
              mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure',' ABORT Requested'");
              return base.Status;
            }
            else
            {
              if (aRv)
              {
                base.Status = PrimaryOutcome.Success;
              }
              else
              {
                base.Status = PrimaryOutcome.Failure;
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
              }
              return base.Status;
            }
          }

        /// <summary>
        /// overloaded mehotd used to write out failsafe dataand perfrom cleanup measurement
        /// 
        /// presumably only called on AUTO cleanup of relays will be an issue
        /// </summary>
        protected override void UserCleanup()
        {
          // Cleanup depends on the cal type. DC leaves the instrument as IqCalDc restored it.
          // Other types run the base cleanup, then reset, write RF: RF BANDCROSS with 2 and 5000,
          // refresh cals and flush.
          String str = "";
          // return the instrument to the default state
          mDut.WriteDevice("CAL:IQ:TYPE?");
          str = mDut.ReadDevice();
          if (str.Contains("DC") == false)
          {
            base.UserCleanup();  // only do this on AUTO igplf settings
          }
          ((IInstrument)mDut).OperationComplete();
          // The type is queried again after base cleanup and OperationComplete, so the reset
          // decision uses the reply at that point.
          mDut.WriteDevice("CAL:IQ:TYPE?");
          str = mDut.ReadDevice();
          if (str.Contains("DC") == false)
          {
            ((IInstrument)mDut).Reset();
            ((ISourceAdjustment)mDut).WriteCal("RF: RF BANDCROSS", 2, 5000);
            ((ISourceAdjustment)mDut).RefreshCals();
            mDut.FlushCal();
          }
          // because this is a method used by MxgAdjustmentBase, the base.Status must be 
          // checked in a case statement
          // open the cal enable relay
          CalibrationEnd();
          // Marginal and Success report nothing and Aborted reports Err_Cal_Aborted. Any other
          // outcome reports an IQ failure, including Incomplete from the RFO guard and Error from
          // an unknown type. A Failure set in UserRun was already reported once there.
          switch (base.Status)
          {
            case PrimaryOutcome.Marginal:
            case PrimaryOutcome.Success:
              break;
            case PrimaryOutcome.Aborted:
              mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
              break;
            default:
              mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','IQ Calibration Failed'");
              break;
          }
        }

    /// <summary>
    /// Calibrates I/Q at the single present frequency while preserving the user's setup. It turns
    /// off pulse, AM, FM and PM, routes baseband so external I/Q is out of the path, and drops to
    /// -120 dBm with open-loop ALC and RF off. It then runs CalIqRfOutput and restores the saved
    /// settings. The CIS ratio and quad/spit DACs are read right after the cal and written back
    /// last, so the calibrated values are what remain.
    /// </summary>
    private bool IqCalDc(bool bbOptionPresent)
    {
      CalIqTypeEnum type = CalIqTypeEnum.CALIQTYPE_DC;
      bool arv = false;
      bool rfState = false;
      bool arbOptionFound = false;
      // variables to save the user states
      string pulmState = "UNU";
      string pulmState2 = "UNW";
      string pulmStr = "";
      string amStr = "";
      string fmStr = "";
      string pmStr = "";
      string digModSrc = "";
      string digModArb = "UNT";
      // The query replaces this default; any reply without "*NONE*" marks an ARB radio as active.
      string radioType = "*NONE*";
      string modAttenStr = "";
      string modAttenAutoStr = "";
      string freqOffsetStr = "";
      string msgStr = "";
      string readStr = "";
      String str = "";
      
      // Zero is the value written to IQ_EXT_IN_ENABLE to take the external input out of the path.
      int iExtInEnable = 0;
      int open_loop_h = 0;
      int radioMod = 0;
      int filter = 0;
      double origPower = 0;
      double ret;
      double calPower = -120;
      // The start and stop defaults are replaced by the :FREQ? reply below.
      double calStart = 100000;
      double calStop = 6000000000;
      double calCisRatio = 0;
      // Passed as the level argument of CalIqRfOutput, like attenuator 1 in IqCalUser.
      double calRfLvl = 1;
      double iGainDac;
      double qGainDac;
      double origQuad = 0;
      double origSpitI = 0;
      double origSpitQ = 0;
      
      // Specify Dc Type of Iq Cal
      type = CalIqTypeEnum.CALIQTYPE_DC;
      
      // Four steps: one after reading the frequency, one after the cal, two at the end.
      SetProgressBarTotalSteps(4);
      // Save user state
      if ((((ISourceAdjustment)mDut).OptionPresent(pulmState) == true) || (((ISourceAdjustment)mDut).OptionPresent(pulmState2) == true))
      {
        mDut.WriteDevice(":SOURCE:PULM:STATE?");
        pulmStr = mDut.ReadDevice();
        // Any reply other than exactly "0" turns the state off. The restore later checks for "1".
        if (pulmStr != "0")
          mDut.WriteDevice(":SOURCE:PULM:STATE 0");
      }
      
      if (((ISourceAdjustment)mDut).OptionPresent(digModArb) == true)
      {
        mDut.WriteDevice(":SOURCE:AM:STATE?");
        amStr = mDut.ReadDevice();
        if (amStr != "0")
          mDut.WriteDevice(":SOURCE:AM:STATE 0");
        mDut.WriteDevice(":SOURCE:FM:STATE?");
        fmStr = mDut.ReadDevice();
        if (fmStr != "0")
          mDut.WriteDevice(":SOURCE:FM:STATE 0");
        mDut.WriteDevice(":SOURCE:PM:STATE?");
        pmStr = mDut.ReadDevice();
        if (pmStr != "0")
          mDut.WriteDevice(":SOURCE:PM:STATE 0");
      }
      
      mDut.WriteDevice(":RAD:CURR:TYPE?");
      radioType = mDut.ReadDevice();
      
      if (radioType.Contains("*NONE*") == false)
      {
        arbOptionFound = true;
      }
      
      mDut.WriteDevice(":DM:SOURCE?");
      digModSrc = mDut.ReadDevice();
      // Saved before any branch changes it and written back unconditionally after the cal.
      int origExtInEnable = Convert.ToInt32(((ISourceAdjustment)mDut).ReadLatch("BB: IQ_EXT_IN_ENABLE"));
      
      // With ARB active, INT is left as is and SUM disables the external input. EXT is switched to
      // SUM and the input disabled, and the raw digModSrc reply is written back at the end.
      if (arbOptionFound == true)
      {
        if (digModSrc.Contains("INT"))
        {
          // ARB in place, nothing to do
        }
        else if (digModSrc.Contains("SUM"))
        {
          // Disable Ext.   In Path
          ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_ENABLE", iExtInEnable);
        }
        else if (digModSrc.Contains("EXT"))
        {
          // If Source is EXT Must Make ARB in Path External
          mDut.WriteDevice(":DM:SOURCE SUM");
          // Disable Ext.   In Path
          ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_ENABLE", iExtInEnable);
        }
      }
      else
      {
        // Without ARB, INT and SUM are only logged. EXT writes IQ_ARB_MOD_DISABLE 0 and disables
        // the external input, and the source itself is not restored in this case.
        if (digModSrc.Contains("INT"))
        {
          msgStr = "ARB System not active with Internal Modulation Source.";
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, msgStr);
        }   
        else if (digModSrc.Contains("SUM"))
        {
          msgStr = "ARB System not active with Sum Modulation Source.";
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, msgStr);
        } 
        else if (digModSrc.Contains("EXT"))
        {
          // Disable ARB from seeing modulation signals
          ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
          // Disable Ext.   In Path
          ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_ENABLE", iExtInEnable);
        }
      }
      // Set Power to -120
      ret = ((ISourceAdjustment)mDut).ReadLatch("RF: ALC_MOD_OFFSET_DAC");
      radioMod = Convert.ToInt32(ret);
      ret = ((ISourceAdjustment)mDut).ReadLatch("RF: ALC_OPEN_LOOP_H");
      // Open-loop ALC is saved, forced to 1 for the cal and restored afterwards; the filter select
      // is saved for the same restore.
      open_loop_h = Convert.ToInt32(ret);
      ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
      // Latch 1 means CIS is ENABLED
      ret = ((ISourceAdjustment)mDut).ReadLatch("BB: FILTER_SELECT");
      filter = Convert.ToInt32(ret);
      // RF state is saved, then RF is turned off for the cal and restored near the end.
      rfState = ((ISourceAdjustment)mDut).RFState;
      ((ISourceAdjustment)mDut).RFState = false;
      
      // Set RF Off to Low
      ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_RF_OFF_L", 1);
      // Set RF Pulse Mod Mux to High
      ((ISourceAdjustment)mDut).WriteLatch("RF: RF_PULSE_MOD_MUX", 1);
      
      // Saved before the -120 dBm setting and written back after the modulation attenuator is
      // restored.
      origPower = ((ISourceAdjustment)mDut).Amplitude_dBm;
      // Set ALC to -120
      ((ISourceAdjustment)mDut).Amplitude_dBm = calPower;
      
      // Get Amp and Modulation Attenuator setting
      if (arbOptionFound == true)
      {
        // Check the mod attenuator
        mDut.WriteDevice(":RADIO:CURR:IQ:MOD:ATTEN:AUTO?");
        // The attenuator auto flag and value are kept as raw reply strings and written back
        // verbatim.
        modAttenAutoStr = mDut.ReadDevice();
        mDut.WriteDevice(":RADIO:CURR:IQ:MOD:ATTEN?");
        modAttenStr = mDut.ReadDevice();
        mDut.WriteDevice(":DIAG:FMWR:TEST 3203,0,0");
        
        // get the current IQ freq offset
        mDut.WriteDevice(":RADIO:CURR:BAS:FREQ:OFFS?");
        freqOffsetStr = mDut.ReadDevice();
      }
      // Retrieve and save present I and Q gain DAC settings
      
      iGainDac = ((ISourceAdjustment)mDut).ReadLatch("BB: IQ_I_GAIN_DAC");
      // The gain DACs are written back right after CAL:IQ:BIAS ON and again at the end, so they
      // finish with their pre-cal values.
      qGainDac = ((ISourceAdjustment)mDut).ReadLatch("BB: IQ_Q_GAIN_DAC");
      
      //set bias flag to on (this suppresses the bias cal between frequency cal data acquisition
      mDut.WriteDevice("CAL:IQ:BIAS ON");
      
      //refresh Bias Current back to saved value - partial cal case
      ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_I_GAIN_DAC", iGainDac);
      ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_Q_GAIN_DAC", qGainDac);
      // Use the present frequency as start and stop
      mDut.WriteDevice(":FREQ?");
      // One :FREQ? reply sets both start and stop, so the cal covers only the present frequency.
      // InvariantCulture parses a '.' decimal on any host locale, e.g. "1.5E+09" gives 1.5e9 for
      // both.
      readStr = mDut.ReadDevice();
      calStart = Convert.ToDouble(readStr, CultureInfo.InvariantCulture);
      calStop = Convert.ToDouble(readStr, CultureInfo.InvariantCulture);
      IncrementProgress();
      // Cal Freq Point
      arv = CalIqRfOutput(type, calStart, calStop, calRfLvl);
      IncrementProgress();
      
      // Save the I and Q CIS Gain
      mDut.WriteDevice("DIAG:BBG:CAL:GAIN? RATIO");
      // The CIS ratio and the quad/spit DACs are captured right after the cal. Writing them back
      // after every other restore leaves the cal's values in place whatever those steps changed.
      readStr = mDut.ReadDevice();
      calCisRatio = Convert.ToDouble(readStr, CultureInfo.InvariantCulture);
      
      // Save the I and Q Quad, Spit I and Spit Q
      origQuad = ((ISourceAdjustment)mDut).ReadLatch("BB: QUAD_DAC");
      origSpitI = ((ISourceAdjustment)mDut).ReadLatch("BB: SPIT_I_OFFSET_DAC");
      origSpitQ = ((ISourceAdjustment)mDut).ReadLatch("BB: SPIT_Q_OFFSET_DAC");
      
      // Retore the User Modulation State
      if (pulmStr.Contains("1"))
      {
        str = ":SOURCE:PULM:STATE 1";
        mDut.WriteDevice(str);
      }
      if (amStr.Contains("1"))
      {
        str = ":SOURCE:AM:STATE 1";
        mDut.WriteDevice(str);
      }
      if (fmStr.Contains("1"))
      {
        str = ":SOURCE:FM:STATE 1";
        mDut.WriteDevice(str);
      }
      if (pmStr.Contains("1"))
      {
        str = ":SOURCE:PM:STATE 1";
        mDut.WriteDevice(str);
      }
      // Return open_loop_h to default
      ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_OPEN_LOOP_H", open_loop_h);
      ((ISourceAdjustment)mDut).WriteLatch("BB: FILTER_SELECT", filter);
      // Put the External Input Back In Path
      ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_EXT_IN_ENABLE", origExtInEnable);

      //turn off bias flag
      mDut.WriteDevice("CAL:IQ:BIAS OFF");
      
      // Restore the AMP and MOD ATTEN
      if (arbOptionFound == true)
      {
        // The value is written before the auto flag, so the saved auto setting is applied last.
        str = ":RADIO:CURR:IQ:MOD:ATTEN " + modAttenStr;
        mDut.WriteDevice(str);
        str = ":RADIO:CURR:IQ:MOD:ATTEN:AUTO " + modAttenAutoStr;
        mDut.WriteDevice(str);
        mDut.WriteDevice(":DIAG:FMWR:TEST 3203,1,0");
        // Restore the Modulation Source
        mDut.WriteDevice(":DM:SOURCE " + digModSrc);
      }
      // Return ALC To Original Settings
      ((ISourceAdjustment)mDut).Amplitude_dBm = origPower;
      // Return Original RF State
      ((ISourceAdjustment)mDut).RFState = rfState;

      // Set IGain DAC to BB: IQ_I_GAIN_DAC and QGain DAC to BB: IQ_Q_GAIN_DAC
      ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_I_GAIN_DAC", iGainDac);
      ((ISourceAdjustment)mDut).WriteLatch("BB: IQ_Q_GAIN_DAC", qGainDac);
      
      // Restore saved CIS settings
      readStr = Convert.ToString(calCisRatio, CultureInfo.InvariantCulture);
      str = "DIAG:BBG:CAL:GAIN RATIO, " + readStr;
      mDut.WriteDevice(str);
      
      // Restore original Quad, Spit_I and Spit Q
      ((ISourceAdjustment)mDut).WriteLatch("BB: QUAD_DAC", origQuad);
      ((ISourceAdjustment)mDut).WriteLatch("BB: SPIT_I_OFFSET_DAC", origSpitI);
      ((ISourceAdjustment)mDut).WriteLatch("BB: SPIT_Q_OFFSET_DAC", origSpitQ);
      IncrementProgress();
      IncrementProgress();
      
      // An abort overrides the cal result. Otherwise pending instrument errors force false even
      // after a passing cal.
      if (AbortRequested == true)
      {
        arv = false;
        return arv;
      }
      arv = (MxgUtilities.checkInstErrors(mDut)) ? false : arv;
      return arv;
    }
   
    /// <summary>
    /// Runs the USER cal over the instrument's CAL:IQ start/stop range. The RF output is calibrated
    /// first. For a true range, the external inputs follow, and the external outputs too when
    /// bbOptionPresent. Results land in the calRFOutputFlag, calExternIqInputFlag and
    /// calExternIqOutputFlag fields, and arv ends true only if every cal that applies passed.
    /// Open-loop ALC and DC bias setup are undone at the end.
    /// </summary>
    private bool IqCalUser(bool bbOptionPresent)
    {
      bool arv = true;
      bool rfState = false;
      // Passed as the level argument to CalIqRfOutput and the external input cal.
      double attenuator = 1;
      double pwr = -120;
      double maxFreq = 0;
      // minFreq 5e8 is a fixed argument for the external input cal. The Hz start/stop defaults are
      // replaced by the queries below.
      double minFreq = 5e+8;
      double maxFreqHz = 6e+9;
      double minFreqHz = 5e+6;
      // Scale percent handed to iqDcBiasSetup.
      double iqScalePercent = 99.99;
      int bbOption = 0;
      int rfOffsetOption = 0;
      String str = "";
      string strCmdResults = "";
      string strMessage = "";
      
      mDut.WriteDevice("CAL:IQ:STAR?");
      str = mDut.ReadDevice();
      // The start and stop replies are parsed as Hz with InvariantCulture.
      minFreqHz = Convert.ToDouble(str, CultureInfo.InvariantCulture);
      
      mDut.WriteDevice("CAL:IQ:STOP?");
      str = mDut.ReadDevice();
      maxFreqHz = Convert.ToDouble(str, CultureInfo.InvariantCulture);
      
      // Equal start and stop mark a single-point cal. rfOffsetOption 1 then skips the external
      // input and output cals.
      if (minFreqHz == maxFreqHz)
      {
        rfOffsetOption = 1;
      }
      
      mCalArrayFreqIndex = GetCalArrayForRead("BB: RF FREQ INDEX");
      for (int index = 0; index < mCalArrayFreqIndex.Count; index++)
      {
        // The index is multiplied by 1000 to compare in Hz, with inclusive bounds. With start 1e9
        // and stop 3e9, entries 1000000 and 3000000 both count.
        maxFreq = mCalArrayFreqIndex[index] * 1000;
        if ((maxFreq >= minFreqHz) && (maxFreq <= maxFreqHz))
        {
          mTestFreqs++;
        }
      }
      // Total steps are the counted points plus 7. bbOption is reused here for the step count and
      // later for the baseband hardware id.
      bbOption = mTestFreqs + 7; 
      SetProgressBarTotalSteps(bbOption);
      
      CalIqTypeEnum type = CalIqTypeEnum.CALIQTYPE_USER;
      
      // The ARB baseband frequency offset is zeroed before calibrating.
      mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS 0");

	  MxgUtilities.iqDcBiasSetup(mDut, true, iqScalePercent); // true: removes the PLL relook and optional ALC relook
      ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_RF_OFF_L", 1);
      ((ISourceAdjustment)mDut).WriteLatch("RF: RF_PULSE_MOD_MUX", 1);
      ((ISourceAdjustment)mDut).Amplitude_dBm = pwr;
      ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_OPEN_LOOP_H", 1);
	
      if (AbortRequested == true)
      {
        arv = false;
        return arv;
      }
      // check for Ext IQ and RF Output for RF only - ModFilter.High
      DateTime iqRfStart;
      DateTime iqRfStop;
      
      if (AbortRequested == false)
      {
        iqRfStart = System.DateTime.Now;
        // The result goes to the calRFOutputFlag field, not arv, which stays true until the flags
        // are combined below. Elapsed seconds are logged.
        calRFOutputFlag = CalIqRfOutput(type, minFreqHz, maxFreqHz, attenuator);
        
        iqRfStop = System.DateTime.Now;
        TimeSpan iqRfDuration = iqRfStop - iqRfStart;
        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, string.Format("calIqRfOutput(...) took {0} Sec\n\n", 
                                                                                 iqRfDuration.TotalSeconds));
      }
      
      if (minFreqHz != maxFreqHz)
      {
        if (AbortRequested == true)
        {
          arv = false;
          return arv;
        }
        // Only excute if START and STOP freq are not the same
        // Start Ext IQ input, which is archieved by external IQ generated IQ sigal into the analoglogue IQ input port. No bypass of IQ baseband
        // By-pass of IQ baseband is not used because it has been observed that test limit is different when IQ baseband is bypassed or not.
        if ((arv == true) && (rfOffsetOption == 0))
        {
          
          iqRfStart = System.DateTime.Now;
          str = mDut.ModuleHwid(MxgBoardNameEnum.BBG);
          // The baseband module hardware id is parsed as an integer. Id 1 selects the alternate
          // input routine; any other id uses the standard one.
          bbOption = Convert.ToInt32(str);
          
          
          if (bbOption != 1 )
          {
          calExternIqInputFlag = CalIqExternalInputs(minFreq, attenuator);
          }
          else
          {
          calExternIqInputFlag = CalIqExternalInputs_MinetiaMod(minFreq, attenuator);
          }

          iqRfStop = System.DateTime.Now;
          TimeSpan iqInputDuration = iqRfStop - iqRfStart;
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, string.Format("calExternalInputs(...) took {0} Sec\n\n", 
                                                                                      iqInputDuration.TotalSeconds));
        }
        if (AbortRequested == true)
        {
          arv = false;
          return arv;
        }
        // Script for ExtOut.  This is ignored if BBG option is not presented
        if ((arv == true) && (rfOffsetOption == 0) && (bbOptionPresent == true))
        {
          iqRfStart = System.DateTime.Now;
          str = mDut.ModuleHwid(MxgBoardNameEnum.BBG);
          bbOption = Convert.ToInt32(str);
     
          if (bbOption != 1)
          {
          calExternIqOutputFlag = CalIqExternalOutputs();
          }
          else
          {
          calExternIqOutputFlag = CalIqExternalOutputs_BroadcomMod();
          }
          
          iqRfStop = System.DateTime.Now;
          TimeSpan iqOutputDuration = iqRfStop - iqRfStart;
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, string.Format("calExternalOutputs() took {0} Sec\n\n", 
                                                                                       iqOutputDuration.TotalSeconds));
        }        
        // If OK Opt is not presented, Skip External IQ Output correction
        else
        {
            calExternIqOutputFlag = true;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "\n NO BBG Option -> " +
            "Skip IQ External Ouput Correction \n");
          
        }
          
          // arv stays true only when all three flags are true. The summary's output line is logged
          // only when the option is present.
          if (calRFOutputFlag == true && calExternIqInputFlag == true && calExternIqOutputFlag == true)
          {
            arv = arv;
          }
          else
          {
            arv = false;
          }
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "\n--------------------------------");
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "    User IQ Cal Summary Results");
          strMessage = string.Empty;
          if (calRFOutputFlag == true)
            strMessage = "PASS";
          else
            strMessage = "FAIL";
          strCmdResults = "IQ RF Output Cal:          " + strMessage;
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, strCmdResults);
          
          strMessage = string.Empty;
          if (calExternIqInputFlag == true)
            strMessage = "PASS";
          else
            strMessage = "FAIL";
          
          strCmdResults = "External IQ Input Cal:     " + strMessage;
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, strCmdResults);
          
          strMessage = string.Empty;
          if (calExternIqOutputFlag == true)
            strMessage = "PASS";
          else
            strMessage = "FAIL";
          if (bbOptionPresent == true)
          {
            strCmdResults = "External IQ Output Cal:    " + strMessage;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, strCmdResults);
          }
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "--------------------------------");
        }
        else
        {
          
          // For a single-point cal, only the RF output flag decides the result.
          if (calRFOutputFlag == true)
          {
            arv = arv;
          }
          else
          {
            arv = false;
          }
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "\n--------------------------------");
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, "    User IQ Cal Summary Results");
          strMessage = string.Empty;
          if (calRFOutputFlag == true)
            strMessage = "PASS";
          else
            strMessage = "FAIL";
          strCmdResults = "IQ RF Output Cal:          " + strMessage;
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, strCmdResults);
        }
        ((ISourceAdjustment)mDut).WriteLatch("RF: ALC_OPEN_LOOP_H", 0);
		MxgUtilities.iqDcBiasCleanup(mDut, true);

        return arv;
      }
    }
  }
