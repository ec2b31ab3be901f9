// Stand-in for the Agilent.Etms MXG adjustment driver: the user flatness correction table.
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface IMxgAdjustment
    {
        /// <summary>The number of points of the user flatness step array.</summary>
        int numUserFlatnessPoints { get; }
        /// <summary>The frequency (Hz) of a user flatness step array point, 1-based.</summary>
        double getFlatnessCalFreq(int point);
        /// <summary>Enters a (frequency Hz, correction dB) pair into the user flatness table.</summary>
        void FlatnessCalPair(double freq_Hz, double correction_dB);
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public int numUserFlatnessPoints => (int)QueryNumber("CORR:FLAT:STEP:POIN?");

        /// <summary>The step array spreads its points evenly from its start to its stop frequency.</summary>
        public double getFlatnessCalFreq(int point)
        {
            double start = QueryNumber("CORR:FLAT:STEP:STAR?");
            double stop = QueryNumber("CORR:FLAT:STEP:STOP?");
            int n = numUserFlatnessPoints;
            return n < 2 ? start : start + (point - 1) * (stop - start) / (n - 1);
        }

        public void FlatnessCalPair(double freq_Hz, double correction_dB) =>
            WriteDevice("CORR:FLAT:PAIR " + Num(freq_Hz) + "," + Num(correction_dB));
    }
}
