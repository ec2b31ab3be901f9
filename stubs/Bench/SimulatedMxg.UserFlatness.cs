// Stand-in for the MXG's output path flatness and its user flatness correction, part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The output path between the ALC loop and the RF connector has a small frequency response (a ripple on a gentle
    /// slope). The user flatness correction adds, while it is on, the correction interpolated from its table of
    /// (frequency, dB) pairs. The table lives in the arrays "USER FLATNESS FREQ" (Hz) and "USER FLATNESS CORR" (dB),
    /// sorted by frequency; a pair at a frequency already in the table replaces it. The step array (start, stop,
    /// points) gives the frequencies a user flatness calibration measures.
    /// </summary>
    public partial class SimulatedMxg
    {
        public const string UserFlatnessFreqArray = "USER FLATNESS FREQ";
        public const string UserFlatnessCorrArray = "USER FLATNESS CORR";

        public bool UserFlatnessOn;
        public double FlatnessStepStart_Hz = 100e6;
        public double FlatnessStepStop_Hz = double.NaN;
        public int FlatnessStepPoints = 30;

        /// <summary>The lowest settable frequency: 100 kHz on the microwave models, 9 kHz on the others.</summary>
        public double MinFrequency_Hz => ModelNumber.StartsWith("N5183") || ModelNumber.StartsWith("N5173") ? 100e3 : 9e3;

        /// <summary>The output path's response at a frequency (dB): within +-0.35 dB up to 40 GHz.</summary>
        public static double PathFlatness_dB(double frequency_Hz)
        {
            double f = frequency_Hz / 1e9;
            return 0.15 * Math.Sin(2 * Math.PI * f / 1.7) - 0.005 * f;
        }

        private static readonly bool sUserFlatness =
            DefineArray(UserFlatnessFreqArray) &&
            DefineArray(UserFlatnessCorrArray) &&
            AddPowerTerm(m => PathFlatness_dB(m.Frequency_Hz)) &&
            AddPowerTerm(m => m.UserFlatnessOn ? m.UserFlatnessCorrection_dB(m.Frequency_Hz) : 0) &&
            Extend(m =>
            {
                m.On("[SOURce]:CORRection[:STATe]", a => m.UserFlatnessOn = Bool(a), a => m.UserFlatnessOn ? "1" : "0");
                m.On("[SOURce]:CORRection:FLATness:STEP:STARt", a => m.FlatnessStepStart_Hz = Num(a), a => Fmt(m.FlatnessStepStart_Hz));
                m.On("[SOURce]:CORRection:FLATness:STEP:STOP", a => m.FlatnessStepStop_Hz = Num(a),
                    a => Fmt(double.IsNaN(m.FlatnessStepStop_Hz) ? m.MaxFrequency_Hz : m.FlatnessStepStop_Hz));
                m.On("[SOURce]:CORRection:FLATness:STEP:POINts", a => m.FlatnessStepPoints = (int)Num(a), a => Fmt(m.FlatnessStepPoints));
                m.On("[SOURce]:CORRection:FLATness:PAIR", a => { var v = Args(a); m.FlatnessPair(Num(v[0]), Num(v[1])); }, null);
                m.On("[SOURce]:CORRection:FLATness:POINts", null, a => Fmt(m.CalArrays[UserFlatnessFreqArray].Count));
                m.On("[SOURce]:CORRection:FLATness:PRESet", a => { m.CalArrays[UserFlatnessFreqArray].Clear(); m.CalArrays[UserFlatnessCorrArray].Clear(); }, null);
            });

        private void FlatnessPair(double frequency_Hz, double correction_dB)
        {
            List<double> freqs = CalArrays[UserFlatnessFreqArray], corrs = CalArrays[UserFlatnessCorrArray];
            int i = freqs.FindIndex(f => f >= frequency_Hz);
            if (i >= 0 && freqs[i] == frequency_Hz) corrs[i] = correction_dB;
            else
            {
                if (i < 0) i = freqs.Count;
                freqs.Insert(i, frequency_Hz);
                corrs.Insert(i, correction_dB);
            }
            foreach (string name in new[] { UserFlatnessFreqArray, UserFlatnessCorrArray })
                if (!WrittenArrays.Contains(name)) WrittenArrays.Add(name);
        }

        /// <summary>The user flatness correction at a frequency (dB): linear between the table's points, flat beyond its ends.</summary>
        public double UserFlatnessCorrection_dB(double frequency_Hz)
        {
            List<double> freqs = CalArrays[UserFlatnessFreqArray], corrs = CalArrays[UserFlatnessCorrArray];
            if (freqs.Count == 0) return 0;
            if (frequency_Hz <= freqs[0]) return corrs[0];
            if (frequency_Hz >= freqs.Last()) return corrs.Last();
            int i = freqs.FindIndex(f => f >= frequency_Hz);
            double t = (frequency_Hz - freqs[i - 1]) / (freqs[i] - freqs[i - 1]);
            return corrs[i - 1] + t * (corrs[i] - corrs[i - 1]);
        }
    }
}
