// Stand-in for the CalTest Common spectrum analyzer measurement helper: a marker reading after a sweep.
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>
    /// A spectrum analyzer reading: each <see cref="MakeMeas"/> waits the delay, takes a sweep (averaged when asked)
    /// and reads the marker in the analyzer's current marker type ("Normal": power, "FrequencyCount": frequency).
    /// The marker function and type given are set on the analyzer when the measurement is made.
    /// </summary>
    public partial class SpecAnalyzerMeas : IMeasurement
    {
        protected readonly ISpectrumAnalyzer mSa;

        public SpecAnalyzerMeas(ISpectrumAnalyzer sa, string measName, double measValue, int delay_ms, int numAverages,
            bool takeSweep, string markerFunction, string markerType)
        {
            mSa = sa;
            MeasName = measName;
            MeasValue = measValue;
            Delay_ms = delay_ms;
            NumAverages = numAverages;
            TakeSweep = takeSweep;
            MarkerFunction = markerFunction;
            MarkerType = markerType;
            if (sa != null)
            {
                sa.MarkerFunction = markerFunction;
                sa.MarkerType = markerType;
            }
        }

        public string MeasName { get; set; }
        public double MeasValue { get; set; }
        public int Delay_ms { get; set; }
        public int NumAverages { get; set; }
        public bool TakeSweep { get; set; }
        public string MarkerFunction { get; set; }
        public string MarkerType { get; set; }

        public virtual double MakeMeas()
        {
            MiscUtils.sleep(Delay_ms);
            if (TakeSweep) mSa.TakeSweep();
            MeasValue = mSa.MarkerRead();
            return MeasValue;
        }
    }
}
