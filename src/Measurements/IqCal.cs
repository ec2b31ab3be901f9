using System.ComponentModel;
using System.Linq;
using Agilent.CalTest.Common.XmlHelper;
using Agilent.MSG.CommandSet.MXG;
using Agilent.TMFramework.DataAccess;
using Agilent.TMFramework.DataAccess.DataObjects;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.Padb;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using System.Collections.Generic;
using Agilent.CalTest.Common.CalExceptionCode;
using Agilent.CalTest.Common;
using System.IO;
using Agilent.MSG.CommandSet.MXG.Simpletones;
using Agilent.Gondor.Base;
using Util = Agilent.CalTest.ModuleCommon.Util;


using AdjBit = Agilent.CalTest.Common.CommonTypes.AdjBit;
using Super = Agilent.CalTest.Modules.MxgCalibration.Measurements.MxgAdjustmentBase;
using AbusMeas = Agilent.CalTest.Common.CommonTypes.AbusMeas;
using DacSetting = Agilent.CalTest.Common.CommonTypes.DacSetting;
using Dac_Setting_Polarity = Agilent.CalTest.Common.CommonTypes.Dac_Setting_Polarity;
using mxgAlcDacSetting = Agilent.CalTest.Common.CommonTypes.mxgAlcDacSetting;
using ScpiSetting = Agilent.CalTest.Common.CommonTypes.ScpiSetting;
using CalTestEnum = Agilent.CalTest.Common.CommonTypes.CalTestEnum;

using CalTestOffsetGainCalIqParams = Agilent.CalTest.Modules.MxgCalibration.MxgModResource.CalTestOffsetGainCalIqParams;
using AlcDataParam = Agilent.CalTest.ModuleCommon.Mxg.AlcDataParam;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Standalone: Algo: Plugin: IQADR ADDED 
    /// </summary>
    [CalTestAlgorithm(203, "I/Q Calibration", OperationTypeEnum.Normal)]
    [DesignerCategory("Code")]
    public partial class IqCal : MxgAdjustmentBase
    {
        /// <summary>
        /// Designer constructor; the container is passed to the base class, and this class adds no
        /// setup of its own.
        /// </summary>
        public IqCal(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Parameterless constructor; all fields keep their declared defaults (CALIQTYPE_AUTO,
        /// empty run name, empty lists).
        /// </summary>
        public IqCal()
        {
        }

        // Algo: Specifies the IQ cal type; auto or manual; currently it supports only Auto
        public CalIqTypeEnum IQCalType
        {
            // Plain backing field with no validation: the setter stores any CalIqTypeEnum value,
            // and the default is CALIQTYPE_AUTO.
            get { return mIQCalType; }
            set { mIQCalType = value; }
        }

        // Generic Measurement name
        [Description("CalIq")]
        [Browsable(true)]
        [Category("File Name")]
        public string RunName
        {
            // The run name starts as an empty string, not null, so string operations on it work
            // before it is set.
            get { return mRunName; }
            set { mRunName = value; }
        }

        #region Definitions of local variables

        // Algo: Specifies the IQ cal type; auto or manual; currently it supports only Auto
        private CalIqTypeEnum mIQCalType = CalIqTypeEnum.CALIQTYPE_AUTO;

        /// <summary>
        /// Stays 0 until assigned, so any comparison against it before then behaves as if the
        /// threshold were 0 MHz.
        /// </summary>
        private double mSpeedupFreqMHz;                                             //Frequency is used for Frequency bit speed up
        /// <summary>
        /// Defaults to 0 until a value is read into it.
        /// </summary>
        private double mOpampBand = 0;                                              // Specifies the OP AMP Band
        /// <summary>
        /// Null until assigned; indexing it before then throws NullReferenceException.
        /// </summary>
        private List<double> mMinSpeedupFreq;
        /// <summary>
        /// This is an initial capacity for the per-frequency lists below, not an upper bound:
        /// List&lt;T&gt; grows past 700 when more items are added.
        /// </summary>
        private const int MAX_NUM_CAL_ELEMENTS = 700;                               //Size of the global array variables

        // Algorithm local declarations
        // *************ANALYZER ABUS META VARIABLES******************************//
        // Algo: attenuator setting state during OP I meas with random bit: cal done during calir-int-i
        // (Attenuator is mentioned as Atten)with Fsw
        AbusMeas iqIntIAbusMeasObj;
        // Algo: attenuator setting state during OP Q meas with random bit: cal done during calir-int-q
        // (Attenuator is mentioned as Atten)with Fsw
        AbusMeas iqIntQAbusMeasObj;
        // Algo: attenuator setting state during Alc loop correction measurement with random bit: cal done during calir-int-alc
        // (Attenuator is mentioned as Atten)with Fsw and FsD
        AbusMeas alcLoopIntAbusMeasObj;
        // Algo: attenuator setting state during ALC OP measurement: cal done during calir-int-alc
        // (Attenuator is mentioned as Atten)with Fsw and FsD
        AbusMeas iqQuadAbusMeasObj;
        // Algo: attenuator setting state during LogMag measurement: cal done during calir-int-agcpwr
        // (Attenuator is mentioned as Atten)with Fsw and FsD
        AbusMeas iqGainAbusMeasObj;
        // Algo: attenuator setting state during OP I meas: cal done during calir-int-agcpwr
        // (Attenuator is mentioned as Atten) with Fsw and FsD
        AbusMeas iqIOffAbusMeasObj;
        // Algo: attenuator setting state during OP Q meas: cal done during calir-int-agcpwr
        // (Attenuator is mentioned as Atten)with Fsw and FsD
        AbusMeas iqQOffAbusMeasObj;
        // Algo: attenuator setting state during IQ input offset meas 
        // (Attenuator is mentioned as Atten)with Fsw  and FsD
        AbusMeas iqIOffExtInAbusMeasObj;
        // Algo: attenuator setting state during IQ input offset meas 
        // (Attenuator is mentioned as Atten)with Fsw  and FsD
        AbusMeas iqQOffExtInAbusMeasObj;
        // Algo: attenuator setting state during IQ ouput gain measurement for "extI" and "extQ"
        // (Attenuator is mentioned as Atten)with Fsw and FsD
        AbusMeas iqExtIAbusMeasObj;
        /// <summary>
        /// Q counterpart of iqExtIAbusMeasObj; the comment above covers both.
        /// </summary>
        AbusMeas iqExtQAbusMeasObj;
        // Algo: attenuator setting state during IQ ouput gain measurement for "extIBar" and "extQBar"
        // (Attenuator is mentioned as Atten)with Fsw and FsD
        AbusMeas iqExtIBarAbusMeasObj;
        AbusMeas iqExtQBarAbusMeasObj;
        // Algo: attenuator setting state during ADC internal measurement for "intI" and "intQ"
        // (Attenuator is mentioned as Atten) with Fsw and FsD
        AbusMeas adcIntIAbusMeasObj;
        // Algo: attenuator setting state during ADC internal measurement for "intI" and "intQ"
        // (Attenuator is mentioned as Atten) with Fsw and FsD
        AbusMeas adcIntQAbusMeasObj;
        // *****************IQ DELTA GAIN AND IQ DELTA VARIABLES***************************//
        // Algo: IQ gain (mostly mentioned in V/V logscale, in power log db) measurement during "IGain" and "QGain"
        // by Analyzer, with Fsw and FsD 
        IQDeltaMeas iqIGainMeasObj;
        /// <summary>
        /// Q counterpart of iqIGainMeasObj; keep the pair in step when one changes.
        /// </summary>
        IQDeltaMeas iqQGainMeasObj;
        // Algo: IQ quad gain (mostly mentioned in V/V in logscale, in power log db) measurement during "IQuad"
        // by Analyzer, with Fsw and FsD
        IQDeltaMeas iqQuadDeltaMeasObj;
        // Algo: IQ quad gain (mostly mentioned in V/V in logscale, in power log db) measurement during "IQuad"
        // by Analyzer, with Fsw and FsD
        IQDeltaMeas iqGainDeltaMeasObj;
        // Algo: IQ output offset measurement during "IOffset" by Analyzer
        // , with Fsw and FsD
        IQDeltaMeas iqIOffDeltaMeasObj;
        // Algo: IQ output offset measurement during "IOffset" by Analyzer
        // , with Fsw and FsD
        IQDeltaMeas iqQOffDeltaMeasObj;
        // ****************FEK DATA STORAGE VARIABLES*************************//
        // Algo: DacSetting variables holds the Dacs physical settings and Speed up frequency to store as FEK data
        // during gain calibation (ALC, Gain and OP) -  interpolation using cal data
        DacSetting iqIGainDacSettingObj;
        /// <summary>
        /// Q counterpart of iqIGainDacSettingObj.
        /// </summary>
        DacSetting iqQGainDacSettingObj;
        DacSetting alcModOffsetDacSettingObj;
        DacSetting alcModBiasDacSettingObj;
        /// <summary>
        /// Unlike its neighbours, this one is an mxgAlcDacSetting rather than a DacSetting.
        /// </summary>
        mxgAlcDacSetting alcRefDacSettingObj;
        DacSetting iqQuadDacSettingObj;
        DacSetting iqIOffDacSettingObj;
        DacSetting iqQOffDacSettingObj;
        DacSetting iqIBarOffDacSettingObj;
        DacSetting iqQBarOffDacSettingObj;
        /// <summary>
        /// These Offset settings are separate fields from the IOff/QOff settings above; each pairs
        /// with the minimize iterator of the same name declared below.
        /// </summary>
        DacSetting iqIOffsetDacSettingObj;
        DacSetting iqQOffsetDacSettingObj;
        // Algo: DacSetting variables holds the Dacs physical settings and Speed up frequency to store as FEK data
        // during gain calibation (ALC, Gain and OP) -  interpolation using cal data
        DacSetting iqExtICmDacSettingObj;
        /// <summary>
        /// Each of these four pairs with the Cm minimize iterator of the same name below.
        /// </summary>
        DacSetting iqExtQCmDacSettingObj;
        DacSetting iqExtIBarCmDacSettingObj;
        DacSetting iqExtQBarCmDacSettingObj;
        /// <summary>
        /// Pairs with iqSpitIOffsetMinimizeOffsetIterationObj.
        /// </summary>
        DacSetting iqSpitIOffsetDacSettingObj;
        DacSetting iqSpitQOffsetDacSettingObj;
        // Algo: DAC varible to store the offset value using the minimize dac iterator during external "I" offset calibration
        // to further store this value as Fek data
        DacSetting extIFineAdjDacSettingObj;
        // Algo: DAC varible to store the offset value using the minimize dac iterator during external "I" offset calibration
        // to further store this value as Fek data
        DacSetting extQFineAdjDacSettingObj;
        /// <summary>
        /// A single setting with no I/Q pair, unlike the fine-adjust settings above.
        /// </summary>
        DacSetting extIQInputCalDacSettingObj;

        // Algo: FEK Data variables to store the scaling polrity value "Dac_Setting_Polarity" during Offset in I and Q dac line
        // to further store this value as Fek data
        Dac_Setting_Polarity iqIOffsetDacSettingPolarityObj;
        /// <summary>
        /// Q counterpart of iqIOffsetDacSettingPolarityObj.
        /// </summary>
        Dac_Setting_Polarity iqQOffsetDacSettingPolarityObj;
        // *************OPTIMIZATION VARIABLES**************************// 
        // Algo: optimization variable for external gain optimization during calibration
        MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj;
        // Algo: optimization variable for external gain optimization during calibration
        MinimizeOffsetIteration iqQuadMinimizeOffsetIterationObj;
        // Algo: optimization variable for external gain optimization during calibration
        MinimizeOffsetIteration iqGainMinimizeOffsetIterationObj;
        // Algo: optimization variable for external gain optimization during calibration
        MinimizeOffsetIteration iqIOffMinimizeOffsetIterationObj;
        // Algo: optimization variable for external gain optimization during calibration
        MinimizeOffsetIteration iqQOffMinimizeOffsetIterationObj;
        // Algo: optimization variable for external gain optimization during calibration
        MinimizeOffsetIteration iqIBarOffMinimizeOffsetIterationObj;
        // Algo: optimization variable for external gain optimization during calibration
        MinimizeOffsetIteration iqQBarOffMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during input offset calibration
        MinimizeOffsetIteration iqIOffExtInMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during input offset calibration
        MinimizeOffsetIteration iqQOffExtInMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during input Cm offset calibration
        MinimizeOffsetIteration iqExtICmMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during input Cm offset calibration
        MinimizeOffsetIteration iqExtQCmMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during input Cm offset calibration
        MinimizeOffsetIteration iqExtIBarCmMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during input Cm offset calibration
        MinimizeOffsetIteration iqExtQBarCmMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during OP Ioffset calibration.0V
        MinimizeOffsetIteration iqIOffsetMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during OP Qoffset calibration.0V
        MinimizeOffsetIteration iqQOffsetMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during OP Ioffset calibration.Cm
        MinimizeOffsetIteration iqSpitIOffsetMinimizeOffsetIterationObj;
        // Algo: optimization variable for offset optimization during OP Qoffset calibration.Cm
        MinimizeOffsetIteration iqSpitQOffsetMinimizeOffsetIterationObj;
        // Algo: optimization variable to optimize the measurement for external I path
        MinimizeOffsetIteration dacExtIFineAdjMinimizeOffsetIterationObj;
        // Algo: optimization variable to optimize the measurement for external Q path
        MinimizeOffsetIteration dacExtQFineAdjMinimizeOffsetIterationObj;
        // Algo: optimization variable to optimize the measurement for IQ offset dif path
        MinimizeOffsetIteration iqIIBarMinimizeDiffIterationObj;
        // Algo: optimization variable to optimize the measurement for IQ offset dif path
        MinimizeOffsetIteration iqQQBarMinimizeDiffIterationObj;
        // ************DISPLAYING VARIABLES**********************// 
        // holds the scpi command to get variables during output offset ==> "[SOURce]:RADio:ARB:CORrection:DAC" Output:DC:I  Output:DC:Q 
        // and the receiver port address to which the meas driver reads the parsed data from the device.
        ScpiSetting iqGainFeldsparSettingObj;
        /// <summary>
        /// Empty by default, so RunName returns "" rather than null until it is set.
        /// </summary>
        private string mRunName = "";                                       // Generic Measurement name

        // Arrays to hold the AlC OP Meas cal data during calir-intgainop
        private List<double> mCalArrayAlcIndex = new List<double>(MAX_NUM_CAL_ELEMENTS);
        // Arrays to hold the AlC OP Meas cal data during calir-intgainop
        private List<double> mCalArrayAlcMidv = new List<double>(MAX_NUM_CAL_ELEMENTS);
        // Arrays to hold the AlC OP Meas cal data during calir-intgainop
        private List<double> mCalArrayFreqIndex = new List<double>(MAX_NUM_CAL_ELEMENTS);
        // Arrays to hold the Iqgain from the cal bin "DAC LINEARITY"
        List<double> mCalArrayIGainDacLinearity = new List<double>(1024);
        // Arrays to hold the Qqgain from the cal bin "DAC LINEARITY"
        List<double> mCalArrayQGainDacLinearity = new List<double>(1024);
        // Arrays to hold the dac code to interpolate Iqgain and Qqgain
        List<double> mDacCode = new List<double>(1024);

        // Arrays to hold the AlC OP Quad data during calir-intgainop
        List<double> mCalArrayQuad = new List<double>(MAX_NUM_CAL_ELEMENTS);
        // Arrays to hold the AlC OP Gain data during calir-intgainop
        List<double> mCalArrayGain = new List<double>(MAX_NUM_CAL_ELEMENTS);
        // Arrays to hold the AlC OP IOff data during calir-intgainop
        List<double> mCalArrayIOff = new List<double>(MAX_NUM_CAL_ELEMENTS);
        // Arrays to hold the AlC OP QOff data during calir-intgainop
        List<double> mCalArrayQOff = new List<double>(MAX_NUM_CAL_ELEMENTS);
        // Arrays to hold the AlC OP IOffSum data during calir-intgainop
        List<double> mCalArrayIOffSum = new List<double>(1);
        // Arrays to hold the AlC OP QOffSum data during calir-intgainop
        List<double> mCalArrayQOffSum = new List<double>(1);
        // Arrays to hold the AlC OP GainImb data during calir-intgainop
        List<double> mCalArrayGainImbSum = new List<double>(1);

        // Arrays to hold the AlC Input Ioffset data during calir-intiqin
        // Since no sloping nature in the offset data, only one maximum, 
        // minimum atten pair variable is used
        List<double> mCalArrayIOffExtIn = new List<double>(1);
        // Arrays to hold the AlC Input Qoffset data during calir-intiqin
        List<double> mCalArrayQOffExtIn = new List<double>(1);
        // Arrays to hold the AlC Input AttenFsCorr data during calir-intiqin
        List<double> mCalArrayExtInAttenFsCorr = new List<double>(1);
        // Arrays to hold the AlC Input GainImb data during calir-intiqin
        List<double> mCalArrayExtInGainImb = new List<double>(1);
        //Arrays to hold the ExtInFineDacSens cal data 
        List<double> mCalArrayExtInFineDacSens = new List<double>(2);
        // Arrays to hold the ExtInFineDacZeroData cal data 
        List<double> mCalArrayExtInFineDacZero = new List<double>(2);      // Sens for i and Q
        // Arrays to hold the attenuator gain states scales with respect to the standard I/Q path at 0dB atten setting.
        List<double> mCalArrayExtInIAttenGain = new List<double>(8);
        // Arrays to hold the attenuator gain states scales with respect to the standard I/Q path at 0dB atten setting.
        List<double> mCalArrayExtInQAttenGain = new List<double>(8);

        // Arrays to hold the AlC Output Iofset data during calir-intiqouton
        List<double> mCalArrayIOffExtOutCm = new List<double>();
        // Arrays to hold the AlC Output Qoffset data during calir-intiqouton
        List<double> mCalArrayQOffExtOutCm = new List<double>();
        // Arrays to hold the AlC Output GainImb data during calir-intiqouton
        List<double> mCalArrayGainImbExtOut = new List<double>();
        // Arrays to hold the AlC Output IOffExtOutZero data during calir-intiqouton
        List<double> mCalArrayIOffExtOutZero = new List<double>(1);
        // Arrays to hold the AlC Output Q Offset data during calir-intiqouton
        List<double> mCalArrayQOffExtOutZero = new List<double>(1);
        // Arrays to hold the ExtOutFineOffset data during calir-intiqoutof
        List<double> mCalArrayExtOutFineOffsetGain = new List<double>(2);
        // Arrays to hold the AlC Spitfire iqoff data during calir-intiqsplo
        List<double> mCalArrayISpitfireExtOfstSens = new List<double>(1);
        // Arrays to hold the AlC Spitfire iqoff data during calir-intiqsplo
        List<double> mCalArrayQSpitfireExtOfstSens = new List<double>(1);
        // Arrays to hold the IqMod impairment scaling data during calir-intiqoutmod 
        List<double> mCalArrayImpairmentScaling = new List<double>(MAX_NUM_CAL_ELEMENTS);
        #endregion
    }
}
