// Stand-in for the Agilent.Etms MXG adjustment driver: frequency, amplitude, reference and cal element members.
using System.Globalization;
using System.Linq;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    /// <summary>An instrument that can be reset.</summary>
    public partial interface IInstrument
    {
        void Reset();
    }

    public partial interface ISourceAdjustment
    {
        double ReadLatch(string latchName);
        void WriteLatch(string latchName, double value);
        /// <summary>Writes one element of a calibration array.</summary>
        void WriteCal(string calArrayName, int index, double value);
        /// <summary>True while the instrument runs from its internal frequency reference.</summary>
        bool InternalFrequencyReference { get; set; }
        double Frequency_MHz { get; set; }
        double Amplitude_dBm { get; set; }
        void OperationComplete();
    }

    public partial interface IMxgAdjustment : IInstrument
    {
        /// <summary>A single-loop synthesizer (N517xB models).</summary>
        bool IsSingleLoop { get; }
        /// <summary>A triple-loop synthesizer (N518xB models).</summary>
        bool IsTripleLoop { get; }
        /// <summary>A microwave model (N5183B and up).</summary>
        bool IsuWave { get; }
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public void WriteCal(string calArrayName, int index, double value) =>
            WriteDevice("DIAG:CAL:ARRAY:ELEM '" + calArrayName + "'," + index.ToString(CultureInfo.InvariantCulture) + "," + Num(value));

        public bool InternalFrequencyReference
        {
            get => Query("ROSC:SOUR?").Trim().ToUpperInvariant().StartsWith("INT");
            set => WriteDevice("ROSC:SOUR:AUTO " + (value ? "OFF" : "ON"));
        }

        public double Frequency_MHz
        {
            get => QueryNumber("FREQ?") / 1e6;
            set => WriteDevice("FREQ " + Num(value * 1e6));
        }

        public double Amplitude_dBm
        {
            get => QueryNumber("POW?");
            set => WriteDevice("POW " + Num(value));
        }

        public void OperationComplete() => Query("*OPC?");

        private string ModelFamily => ModelNumber.Length >= 5 ? ModelNumber.Substring(0, 5) : ModelNumber;

        public bool IsSingleLoop => ModelFamily == "N5171" || ModelFamily == "N5172";
        public bool IsTripleLoop => ModelFamily == "N5181" || ModelFamily == "N5182";
        public bool IsuWave => new[] { "N5183", "N5173", "N5193" }.Contains(ModelFamily);
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS.Standalone
{
    /// <summary>The stand-alone spectrum analyzer core driver (named by the module, not called).</summary>
    public partial class Driver_SSSACore
    {
    }
}
