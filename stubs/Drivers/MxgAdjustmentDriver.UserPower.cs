// Stand-in for the Agilent.Etms MXG adjustment driver: frequency, amplitude and the user flatness correction table.
using System.Globalization;
using System.Linq;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface IMxgAdjustment
    {
        double Frequency_MHz { get; set; }
        double Amplitude_dBm { get; set; }
        /// <summary>The highest frequency of the instrument's frequency option (MHz).</summary>
        double MaxFrequency_MHz { get; }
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

        /// <summary>From the frequency option: 501 = 1 GHz, 503 = 3 GHz, 506 = 6 GHz, 520 = 20 GHz, 540 = 40 GHz.</summary>
        public double MaxFrequency_MHz
        {
            get
            {
                string[] options = GetOptionString().Split(',').Select(o => o.Trim()).ToArray();
                foreach (string opt in new[] { "540", "520", "506", "503", "501" })
                    if (options.Contains(opt)) return double.Parse(opt.Substring(1), CultureInfo.InvariantCulture) * 1000;
                return 3000;
            }
        }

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
