// Stand-in for the CalTest Common power meter measurement helper: its settling settings.
namespace Agilent.CalTest.Common.CommonTypes
{
    public partial class PowerMeterMeas
    {
        /// <summary>Two readings in a row that agree within this (dB) make a settled reading.</summary>
        public double SettlingTolerance_dB { get; set; } = 0.05;
        /// <summary>The wait (ms) before each reading.</summary>
        public int SettlingDelay_mS { get; set; }
    }
}
