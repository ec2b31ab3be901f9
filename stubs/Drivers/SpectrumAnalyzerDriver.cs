// Stand-in for the Agilent.Etms X-series spectrum analyzer driver: speaks SCPI to the analyzer behind an IDirectIO.
using System;
using System.Globalization;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface ISpectrumAnalyzer
    {
        double Frequency_MHz { get; set; }
        double FrequencySpan_MHz { get; set; }
        double ResolutionBandwidth_MHz { get; set; }
        double ReferenceLevel_dBm { get; set; }
        double Attenuation_dB { get; set; }
        double SweepTime_s { get; set; }
        int SweepNumPoints { get; set; }
        int NumAverages { get; set; }
        bool InternalReferenceState { get; set; }
        bool InternalReferenceOutState { get; set; }
        bool ReferenceFrequencyLocked { get; }
        bool PreampOnState { get; set; }
        double PreampMinFreq_MHz { get; }
        double PreampMaxFreq_Mhz { get; }
        bool SweepContinuousState { get; set; }
        bool InputCouplingDCState { get; set; }
        bool AdcDitherState { get; set; }
        string SweepType { get; set; }
        string TraceDetector { get; set; }
        string MarkerType { get; set; }
        string MarkerFunction { get; set; }
        int TimeOut_ms { get; set; }
        string ModelNumber { get; }
        string FWRev { get; }
        string OperationalStatusByte { get; }
        void Preset();
        void InstrumentPreset();
        void Reset();
        void Align(string mode);
        void ClearErrorQueue();
        void OperationComplete();
        void OperationComplete(int timeout_ms);
        void TakeSweep();
        void MarkerSetBand(double left, double right);
        double MarkerRead();
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        protected readonly IDirectIO mIO;
        private string mMarkerType = "Normal";
        private string mMarkerFunction = "Off";

        public XsaSpectrumAnalyzer(IDirectIO io)
        {
            mIO = io ?? throw new ArgumentNullException(nameof(io), "The bench has no instrument for this driver");
        }

        protected void Write(string command) => mIO.WriteDevice(command);

        protected string Query(string command)
        {
            mIO.WriteDevice(command);
            string r = "";
            mIO.ReadDevice(ref r);
            return r;
        }

        protected double QueryNumber(string command) => double.Parse(Query(command), NumberStyles.Float, CultureInfo.InvariantCulture);

        private static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        private double Get(string header) => QueryNumber(header + "?");
        private void Set(string header, double v) => Write(header + " " + Num(v));
        private bool GetBool(string header) => Get(header) != 0;
        private void SetBool(string header, bool v) => Write(header + (v ? " ON" : " OFF"));

        public double Frequency_MHz { get => Get("FREQ:CENT") / 1e6; set => Set("FREQ:CENT", value * 1e6); }
        public double FrequencySpan_MHz { get => Get("FREQ:SPAN") / 1e6; set => Set("FREQ:SPAN", value * 1e6); }
        public double ResolutionBandwidth_MHz { get => Get("BAND") / 1e6; set => Set("BAND", value * 1e6); }
        public double ReferenceLevel_dBm { get => Get("DISP:WIND:TRAC:Y:RLEV"); set => Set("DISP:WIND:TRAC:Y:RLEV", value); }
        public double Attenuation_dB { get => Get("POW:ATT"); set => Set("POW:ATT", value); }
        public double SweepTime_s { get => Get("SWE:TIME"); set => Set("SWE:TIME", value); }
        public int SweepNumPoints { get => (int)Get("SWE:POIN"); set => Set("SWE:POIN", value); }
        public int NumAverages { get => (int)Get("AVER:COUN"); set => Set("AVER:COUN", value); }
        public bool InternalReferenceState
        {
            get => Query("ROSC:SOUR:TYPE?").StartsWith("INT");
            set => Write("ROSC:SOUR:TYPE " + (value ? "INT" : "EXT"));
        }
        public bool InternalReferenceOutState { get => GetBool("ROSC:OUTP"); set => SetBool("ROSC:OUTP", value); }
        public bool ReferenceFrequencyLocked => ((int)Get("STAT:QUES:FREQ:COND") & 2) == 0;
        public bool PreampOnState { get => GetBool("POW:GAIN"); set => SetBool("POW:GAIN", value); }
        public double PreampMinFreq_MHz => 0.009;
        public double PreampMaxFreq_Mhz => 3600;
        public bool SweepContinuousState { get => GetBool("INIT:CONT"); set => SetBool("INIT:CONT", value); }
        public bool InputCouplingDCState { get => Query("INP:COUP?") == "DC"; set => Write("INP:COUP " + (value ? "DC" : "AC")); }
        public bool AdcDitherState { get => GetBool("ADC:DITH"); set => SetBool("ADC:DITH", value); }
        public string SweepType { get => Query("SWE:TYPE?"); set => Write("SWE:TYPE " + value); }
        public string TraceDetector { get => Query("DET?"); set => Write("DET " + value); }

        /// <summary>"Normal" reads the marker's power; "FrequencyCount" reads the counted frequency in Hz.</summary>
        public string MarkerType
        {
            get => mMarkerType;
            set => mMarkerType = value;
        }

        /// <summary>"Band" reads the power in the marker's band; "Off" the power at the marker.</summary>
        public string MarkerFunction
        {
            get => mMarkerFunction;
            set
            {
                mMarkerFunction = value;
                Write("CALC:MARK:FUNC " + (value.ToUpperInvariant() == "BAND" ? "BPOW" : "OFF"));
            }
        }

        public int TimeOut_ms { get; set; } = 10000;
        public string ModelNumber => Query("*IDN?").Split(',')[1].Trim();
        public string FWRev => Query("*IDN?").Split(',')[3].Trim();
        public string OperationalStatusByte => Query("STAT:OPER:COND?");

        public void Preset() => Write("SYST:PRES");
        public void InstrumentPreset() => Write("SYST:PRES");
        public void Reset() => Write("*RST");
        public void Align(string mode) => Write("CAL:AUTO " + mode);
        public void ClearErrorQueue() => Write("*CLS");
        public void OperationComplete() => Query("*OPC?");
        public void OperationComplete(int timeout_ms) => Query("*OPC?");
        public void TakeSweep()
        {
            Write("INIT:IMM");
            Query("*OPC?");
        }

        public void MarkerSetBand(double left, double right)
        {
            Set("CALC:MARK:FUNC:BAND:LEFT", left);
            Set("CALC:MARK:FUNC:BAND:RIGH", right);
        }

        public double MarkerRead()
        {
            Write("CALC:MARK:MAX");
            if (mMarkerType.ToUpperInvariant() == "FREQUENCYCOUNT") return Get("CALC:MARK:FCO:X");
            return Get("CALC:MARK:Y");
        }
    }
}
