/*
 * Calibrates the low band (3 to 50 MHz) absolute power of the device by closing a loop between an
 * ALC reference DAC and a power sensor reading, then measuring attenuator step corrections at the
 * converged DAC settings. The class overrides hooks of CalAbsolutePower and shares state through
 * arrays indexed by frequency point: mRfChainIndexArray gives each frequency (divided by 1000 to
 * get MHz), mMeasuredMIDVPowerAnalog holds the target power, and mAlcRefDacMIDVAnalogArray holds
 * the DAC value. FillRefPathNomVPowerArray writes converged DAC values back into that array, and
 * FillAttenFlatCorrArray applies them, so the step corrections reflect converged settings only
 * when it runs afterwards. Both fill methods drive the DAC through the DacSetting object built in
 * IntDacAbus.
 */
using System.ComponentModel;
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Agilent.TMFramework.MeasurementsCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.InstrumentProperties.IO;
using Agilent.TMFramework.Utilities.ParametricValue;
using Agilent.TMFramework.Utilities.ParametricValue.Twiddlers;
using Agilent.TMFramework.Utilities;
using Agilent.TMFramework.Utilities.Txt;
using Agilent.Etms.Drivers.Common;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.Gondor.Services;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Instruments;
using Agilent.Apa.MfgTools.MxgUtils;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements{
	[DesignerCategory("Code")]
	[CalTestAlgorithm(421, "uWave Low Band Absolute Power Calibration", OperationTypeEnum.CalTestCal, OperationRecoverTypeEnum.MustTouchDuringRecover)]
	public class UwaveLowBandAbsolutePower : CalAbsolutePower{
		/// <summary>
		/// Upper edge of the band in MHz. Both fill methods skip any point above this or below 3
		/// MHz, leaving its array entries untouched.
		/// </summary>
		public const double MAXLOWBANDCALFREQMHZ = 50.0;

		public UwaveLowBandAbsolutePower(IContainer container) : base(container){}
		public UwaveLowBandAbsolutePower() {}
        /// <summary>
        /// Creates the handles on the microwave path. mAlcRefDacSettingObj is the object whose
        /// ApplySetting and SettingUpperLimit the fill loops use to move and clip the reference
        /// DAC.
        /// </summary>
        public override void IntDacAbus() {
            mAlcRefDacSettingObj = new DacSetting(mDut, "MW: ALC_LVL_DAC", 32768, 0, 65535, 1.0);
            mIntV = new AbusMeas(mDut, "MW: INT_OUT", 0.0, 1, 1, 100);
            mDetV = new AbusMeas(mDut, "MW: DET_LVL", 0.0, 1, 1, 100);
        }
        /// <summary>
        /// For each in-band point, starts from the stored DAC value, measures power and nudges the
        /// DAC until the reading is within 0.01 dB of the target or 20 readings have been taken. It
        /// stores the final DAC value and checks it against GetLimits. It returns mPassStatus,
        /// which this method only ever sets to false.
        /// </summary>
        public override bool FillRefPathNomVPowerArray(int attenValue) {
            
            
            double refPower, lastFreq = 0.0, errDAC;
			double freq=0.0, powerMeas;
			double minPass=0, maxPass=55000;
            double llimit = 10000;
            // DAC counts per dB of power error used by the correction step. Example: DAC 30000,
            // target 0 dBm, reading 0.5 dBm gives 30000 - 0.5*900 = 29550.
            double slope = 900; 
            int count=0;
			string bullList;
            string bullet = "Bypass";  
            
            bool success = true;
            double tempScalar;
            double scalarValue;
            // Convergence tolerance in dB between the measured and target power.
            double SCALARVALUE_COMPARISON_THRESHOLD = 0.01;
            mPowerSensor.TriggerMode = "FreeRun";
            // Output level is 2 dB minus the attenuation. For example, attenValue 10 gives -8 dBm.
            mDut.Amplitude_dBm = 2.0 - attenValue;
            mDut.WriteDevice("POW:ATT:AUTO OFF");
            // Attenuator bypass is requested only on units that are not uWave.
            if (mDut.IsuWave == false) mDut.WriteDevice("POW:ATT:BYPASS ON");

			bullList = "\nIdx\tFreq(MHz)\tRef Dac\tPower At Nom Vernier";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, bullList);
			IXYGraphProperties graph;  
            // The graph spans the full DUT range, but points are added only for the 3 to 50 MHz
            // band.
            CreateGraph("Absolute Amplitude of Mid Vernier", "midVpower (dB)", mDut.MinFrequency_MHz, mDut.MaxFrequency_MHz, out graph);
            IXYCurveProperties curve = CreateCurve("RF: ALC REF DAC MIDV POWER");
            GraphingService.PlotCurveOnGraph(graph, curve);
            for (int i = 0; i < mFreqIndexCount; i++)
            {
                freq = (mRfChainIndexArray[i] / 1000.0);
                count = 0;
                // A repeated frequency copies the previous index's results instead of measuring
                // again. This relies on duplicate frequencies being adjacent in the array.
                if (freq == lastFreq)
                {
                    mMeasuredMIDVPowerAnalog[i] = mMeasuredMIDVPowerAnalog[i - 1];
                    mAlcRefDacMIDVAnalogArray[i] = mAlcRefDacMIDVAnalogArray[i - 1];
                }
                else
                {
                    // Out-of-band points get no measurement, no progress increment and no lastFreq
                    // update.
                    if (freq <= MAXLOWBANDCALFREQMHZ && freq >= 3)
                    { //added to skip error for cat letter 5500B with other freq ranges
                        try
                        {
                            mDut.Frequency_MHz = freq;
                            mPowerSensor.Frequency_MHz = freq;

                            // Below 5 MHz, ALC speed-up is turned off, and each loop reading also
                            // waits an extra 100 ms.
                            if (freq < 5)
                            {
                                mDut.SetALCSpeedUp(false);
                            }

                            /*********** Real time calculation of reference setting DAC***********/
                            tempScalar = mAlcRefDacMIDVAnalogArray[i];
                            // Convert.ToInt32 rounds the stored DAC value to a whole count before
                            // it is latched directly.
                            scalarValue = Convert.ToInt32(tempScalar);
                            mDut.WriteLatch("RF: ALC_REF_DAC", scalarValue);
                            MxgUtilities.attenControl(mDut, attenValue);
                            refPower = mAlcRefDacMIDVAnalogArray[i];
                            //Changing DAC setting
                            mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVAnalogArray[i]);
                            MiscUtils.sleep(10);
                            // An unleveled ALC at the starting setting throws. The catch below
                            // logs the message, clears mPassStatus and moves on to the next point.
                            if (mDut.unleveled)
                            {
                                this.Status = PrimaryOutcome.Fail;
                                throw new Exception("Dut unleveled at NomVernier .....FAIL");
                            }
                            // Each pass takes one reading. It exits early on convergence,
                            // otherwise it applies a corrected DAC value. After 20 passes without
                            // convergence, the last applied value is kept, even though it was
                            // never measured.
                            do
                            {
                                if (freq < 5)
                                {
                                    MiscUtils.sleep(100);
                                }
                                MiscUtils.sleep(10);
                                powerMeas = MiscUtils.pround(mPMMeasObj.MakeMeas(freq), -3);
                                if (Math.Abs(powerMeas - mMeasuredMIDVPowerAnalog[i]) < SCALARVALUE_COMPARISON_THRESHOLD)
                                {
                                    break;
                                }
                                else
                                {
                                    // The correction is clipped to 0 through the DAC's upper
                                    // limit. A reading above target lowers the DAC, and one below
                                    // target raises it.
                                    refPower = MiscUtils.clip((refPower - (powerMeas - mMeasuredMIDVPowerAnalog[i]) * slope), 0, mAlcRefDacSettingObj.SettingUpperLimit);
                                    //Changing DAC setting
                                    mAlcRefDacSettingObj.ApplySetting(refPower);
                                }
                                count++;
                            } while (count < 20);   // Iterations count adjusted to facilitate adjustment of ref dac for uwave low band and AC2 dac calibrations(from 5 earlier to 20 now).

                            // The converged DAC value replaces the starting value, so
                            // FillAttenFlatCorrArray later applies the converged setting.
                            mAlcRefDacMIDVAnalogArray[i] = refPower;
                            GetLimits(freq, out minPass, out maxPass);
                            //Display the results in bullet list
                            if (mAlcRefDacMIDVAnalogArray[i] < minPass || mAlcRefDacMIDVAnalogArray[i] > maxPass || mDut.unleveled)
                            {
                                this.Status = PrimaryOutcome.Fail;
                                mPassStatus = false;
                                success = false;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, bullet + "Power at nom Vernier is " + mMeasuredMIDVPowerAnalog[i] + " dBm,  Ref Dac: " + mAlcRefDacMIDVAnalogArray[i] + "at " + freq + " MHz is out of bounds --> FAIL" + "\n");
                            }
                            else
                            {
                                freq = (mRfChainIndexArray[i] / 1000.0);
                                bullList = i.ToString() + "\t" + freq.ToString("F2") + " MHz\t" + mAlcRefDacMIDVAnalogArray[i].ToString() + "\t\t" + mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm" +
                                        "\tLL: " + minPass.ToString("F3") + "\tUL: " + maxPass.ToString("F3");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, bullList);
                                success = true;
                            }

                            // The plotted value is the target power for the point. The success
                            // flag marks the point as passing or failing.
                            GraphingService.AddPointToCurve(graph, curve, freq, mMeasuredMIDVPowerAnalog[i], success);

                            // Records the DAC value, not the power, against the GetLimits window.
                            UpdateFrequencyIndexedResult("RF: ALC REF DAC MIDV POWER", freq, mAlcRefDacMIDVAnalogArray[i], "DAC Value", maxPass, minPass);
                            // Gives the run a chance to pause between points.
                            PauseService.Check(this);
                            IncrementProgress();
                            lastFreq = freq;
                        }
                        catch (Exception e)
                        {
                            // Any failure at one point is logged and clears mPassStatus, and the
                            // loop continues with the next index.
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, e.Message);
                            mPassStatus = false;
                        }
                    }
                }
            }
            return mPassStatus;
			
		}

        /// <summary>
        /// Returns the same DAC window (10000 to 46000) for every frequency. The freq_MHz argument
        /// is ignored.
        /// </summary>
        public override void GetLimits(double freq_MHz, out double minPassVal, out double maxPassVal)
        {
            minPassVal = 10000;
            maxPassVal = 46000;
        }
        /// <summary>
        /// Derived class to hold the methods for calculating the attenuator step correction
        /// The attenuation is split such that there is no power correction in the cavities
        /// and all attenuation steps beyond that are expected to use + and - steps.  There
        /// is a measurment correction for a -140 dBm step setting vs. the actual step added.
        /// </summary>
        public override bool FillAttenFlatCorrArray(List<double> attenuatorStep, int attenValue, string arrayName, bool enableDigitalMode, IXYCurveProperties curve, IXYGraphProperties graph)
        {
            double freq = 0.0, lastFreq = 0.0;
            double lowLimitUwaveDelta, highLimitUwaveDelta;
            double measPower = 0.0;
            double nominalPower = 0.0;
            string valueStr;
            String bullList = "";
            bool success = true;

            // lowLimitUwaveDelta is used as the upper bound of the accepted step and
            // highLimitUwaveDelta as the lower bound. uWave units accept -3 to 3 dB, others accept
            // 0 to 12 dB.
            lowLimitUwaveDelta = mDut.IsuWave ? 3 : 12;
            highLimitUwaveDelta = mDut.IsuWave ? -3 : 0;

            mDut.Frequency_MHz = mRfChainIndexArray[0];

            valueStr = attenValue.ToString() + " dB";
            //Changing to freerun mode
            mPowerSensor.TriggerMode = "FreeRun";
            // Hold is released so the amplitude change can move the attenuator, then engaged so
            // the explicit attenuator setting that follows stays fixed.
            mDut.AttenHoldState = false;
            mDut.Amplitude_dBm = -attenValue;
            mDut.AttenHoldState = true;
            mDut.WriteDevice("POW:ATT " + attenValue.ToString());
            bullList = "\nIdx\tFreq(MHz)\tAtten(dB)\tMeas Pwr(dBm)\tRef (dBm)\tAtten Step(dB)\tRef DAC";
 
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, bullList);
            for (int i = 0; i < mFreqIndexCount; i++)
            {
                freq = mRfChainIndexArray[i] / 1000.0;
                // Adjacent duplicate frequencies reuse the previous step correction without
                // measuring.
                if (freq == lastFreq)
                {
                    attenuatorStep[i] = attenuatorStep[i - 1];       
                }
                else
                {
                    // Skipped points do not update lastFreq, graph or progress.
                    if (freq > MAXLOWBANDCALFREQMHZ || freq < 3) continue;
                    
                    mDut.Frequency_MHz = freq;
                    mPowerSensor.Frequency_MHz = freq;
                    mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVAnalogArray[i]);
                    MxgUtilities.attenControl(mDut, attenValue);
                    //settling time for power sensor
                    mDut.OperationComplete();
      
                    // An unleveled point marks the run failed but is still measured. Its pass/fail
                    // flag is then set again by the limit check below.
                    if (mDut.unleveled)
                    {
                        this.Status = PrimaryOutcome.Fail;
                        bullList = "Ind #:" + i.ToString() + "Freq: " + freq.ToString() + " MHz --> ALC Unleveled";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, bullList);
                        success = false;
                    }
                    
                    // reduce the wait time since it is only 25 MHz above Uwave isole 
                    if (freq - lastFreq <= 1.0) // Revisit this to achieve a balance between
                        // faster cal time and no cal failures
                    {
                        MiscUtils.sleep(100);
                    }

                    nominalPower = mPMMeasObj.MakeMeas(freq);

                    // Example: target 0 dBm, attenValue 10, reading -10.4 dBm gives measPower -0.4
                    // and a step of 0.4 dB.
                    measPower = nominalPower + attenValue;
                    attenuatorStep[i] = MiscUtils.pround(mMeasuredMIDVPowerAnalog[i] - measPower, -3);

                    // The limit check applies only above 3 MHz, so a point at exactly 3 MHz never
                    // fails here.
                    if (((attenuatorStep[i] < (highLimitUwaveDelta)) || (attenuatorStep[i] > (lowLimitUwaveDelta))) && freq > 3.0)
                        //above or section high band... below means it fails
                    {
                        this.Status = PrimaryOutcome.Fail;
                        bullList = valueStr + " attenuator step correction " + attenuatorStep[i] + " dB at " + freq + " MHz is out of bounds --> FAIL";
                        mPassStatus = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, bullList);
                        success = false;
                    }
                    else
                    {
                        freq = mRfChainIndexArray[i] / 1000.0;
                        bullList = (i.ToString() + "\t" + freq.ToString("F3") + " MHz\t" + attenValue.ToString() +
                                    " dB\t\t" + nominalPower.ToString("F3") + " dBm\t" +
                                    mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t" +
                                    attenuatorStep[i].ToString("F3") + "dB\t\t" +
                                    mAlcRefDacMIDVAnalogArray[i].ToString()
                                    );

                        // Passing rows are logged at Deep verbosity, and failures at Low.
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Deep, bullList);
                        success = true;
                    }

                    // Update both the parametric and graphics services. 
                    GraphingService.AddPointToCurve(graph, curve, freq, attenuatorStep[i], success);
                    UpdateFrequencyIndexedResult(arrayName, freq, attenuatorStep[i], "DB");


                    // An abort exits after the current point is recorded but before its progress
                    // increment.
                    if (AbortRequested) break;
                    IncrementProgress();
                    lastFreq = freq;					
                    // With ReturnImmediatelyUponFailure set, any failure recorded so far in
                    // Status, including unleveled, ends the loop.
                    if (this.Status == PrimaryOutcome.Fail && this.ReturnImmediatelyUponFailure)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalTest_Cal_Low, "Return Immediately Upon Failure Flag is set.  Test will now abort!");
                        break;
                    }
                }
       }
       return mPassStatus;
    }

        /// <summary>
        /// Sets the ALC Speed Up based on the defaults for this instrument or algorithm
        /// </summary>
        public override void DefaultALCSelection()
        {
            // set defaults     

        }
       
        /// <summary>
        /// Both ALC selection overrides have empty bodies and do not call the base class, so no ALC
        /// speed-up change is made before or after the run.
        /// </summary>
        public override void RestoreALCSelection()
        {
            // restore back to original default 
        }

	}
}
