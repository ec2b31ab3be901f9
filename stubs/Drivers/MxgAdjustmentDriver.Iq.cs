// Stand-in for the Agilent.Etms MXG adjustment driver: the I/Q (baseband, ARB, modulator) members the I/Q calibrations call.
using System.Globalization;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public enum MxgRfSrcArbState { Off, On }
    public enum MxgRfSrcSpitfireIQModBias { isDisabled, isEnabled }

    public partial interface IInstrument
    {
        void ClearErrorQueue();
        void OperationComplete();
    }

    public partial interface ISourceAdjustment
    {
        double Amplitude_dBm { get; set; }
        bool OptionPresent(string option);
    }

    public partial interface IMxgAdjustment
    {
        /// <summary>The next entry of the error queue ("+0,No error" when empty).</summary>
        string GetError();
        /// <summary>The hardware revision of a board ("1", "2", ...).</summary>
        string ModuleHwid(MxgBoardNameEnum board);
        int ReadOpc();
        bool AttenBypassState { get; set; }
        double ArbClockRateMHz { get; set; }
        double ArbRunTimeScalingPercent { get; set; }
        MxgRfSrcArbState DualArbState { get; set; }
        MxgRfSrcSpitfireIQModBias IQModBias { get; set; }
        bool IsWaveformInMemory(string waveform);
        void LoadArbWaveform(string waveform);
        void BaseBandFreqOffsetPhaseReset();
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public string GetError() => Query("SYST:ERR?");

        public string ModuleHwid(MxgBoardNameEnum board) => ModuleOfRev(board);

        public int ReadOpc() => (int)QueryNumber("*OPC?");

        public bool AttenBypassState
        {
            get => QueryNumber("DIAG:ATT:BYP?") != 0;
            set => WriteDevice("DIAG:ATT:BYP " + (value ? "ON" : "OFF"));
        }

        public double ArbClockRateMHz
        {
            get => QueryNumber("RAD:ARB:SCL:RATE?") / 1e6;
            set => WriteDevice("RAD:ARB:SCL:RATE " + Num(value * 1e6));
        }

        public double ArbRunTimeScalingPercent
        {
            get => QueryNumber("RAD:ARB:RSC?");
            set => WriteDevice("RAD:ARB:RSC " + Num(value));
        }

        public MxgRfSrcArbState DualArbState
        {
            get => QueryNumber("RAD:ARB:STAT?") != 0 ? MxgRfSrcArbState.On : MxgRfSrcArbState.Off;
            set => WriteDevice("RAD:ARB:STAT " + (value == MxgRfSrcArbState.On ? "ON" : "OFF"));
        }

        public MxgRfSrcSpitfireIQModBias IQModBias
        {
            get => QueryNumber("DIAG:IQ:BIAS?") != 0 ? MxgRfSrcSpitfireIQModBias.isEnabled : MxgRfSrcSpitfireIQModBias.isDisabled;
            set => WriteDevice("DIAG:IQ:BIAS " + (value == MxgRfSrcSpitfireIQModBias.isEnabled ? "ON" : "OFF"));
        }

        public bool IsWaveformInMemory(string waveform) => QueryNumber("MEM:EXIS? '" + waveform + "'") != 0;

        public void LoadArbWaveform(string waveform) => WriteDevice("RAD:ARB:WAV '" + waveform + "'");

        public void BaseBandFreqOffsetPhaseReset() => WriteDevice("RAD:ARB:BAS:FREQ:OFFS:PHAS:RES");
    }
}
