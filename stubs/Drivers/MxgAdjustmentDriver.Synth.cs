// Stand-in for the Agilent.Etms MXG adjustment driver: latches through the source interface, reference, loop type.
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
        /// <summary>True while the instrument runs from its internal frequency reference.</summary>
        bool InternalFrequencyReference { get; set; }
    }

    public partial interface IMxgAdjustment : IInstrument
    {
        /// <summary>A synthesizer with offset and sum loops.</summary>
        bool IsTripleLoop { get; }
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public bool InternalFrequencyReference
        {
            get => Query("ROSC:SOUR?").Trim().ToUpperInvariant().StartsWith("INT");
            set => WriteDevice("ROSC:SOUR:AUTO " + (value ? "OFF" : "ON"));
        }

        /// <summary>The RF models with the offset and sum loops: every synthesizer that is not single-loop.</summary>
        public bool IsTripleLoop => !IsSingleLoop;
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS.Standalone
{
    /// <summary>The stand-alone spectrum analyzer core driver (named by the module, not called).</summary>
    public partial class Driver_SSSACore
    {
    }
}
