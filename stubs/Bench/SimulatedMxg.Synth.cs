// Stand-in for the MXG's RF synthesizer (offset, sum and fractional-N loops and the subharmonic bandcross), part of
// the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The synthesizer model. Each loop's VCO has a frequency that is a quadratic function of its tune voltage.
    /// Offset loop: pretune DAC "RF: SYNTH_OFFSET_DAC" (14 bits over OfsPretuneFullScale_V); "DIAG:FMWR:TEST 3181,0,f"
    /// opens it for pretuning towards f, "3183" closes it; closed, it locks when the pretuned VCO is within the capture
    /// range, and its fine tune voltage "RF: OFFSET_VCO_TUNE" is the remaining error over the fine Kv.
    /// Sum loop: pretune DAC "RF: SYNTH_SUM_PRETUNE_DAC" (12 bits over 24.9 V); open ("RF: SYNTH_SUM_OPEN_LOOP_L" 0) its
    /// tune voltage is the pretune voltage, closed it is the voltage that puts the VCO on the synthesizer frequency;
    /// "RF: INT_SUM2" reads half of it. FracN loop: its VCO runs at 16 x (synthesizer frequency - divider), tune voltage "RF: FRACN_VCO_TUNE".
    /// The lock indicators ("RF: SYNTH_*_UNLOCK_IND") read 1 while the VCO is below its target, 2 above, 3 locked.
    /// ":DIAG:SYNT:FREQ f" tunes the loops to f with the pretunes the working cal arrays give (nearest cal point).
    /// "3184,0,dB" sets the sum loop's LO attenuator that the detector "RF: DET_LO_MIXER_SUM_LOOP" follows. Below the
    /// subharmonic bandcross (element 12 of "RF: SYNTH BANDCROSS FREQ", kHz) the output carries a 0.75 subharmonic.
    /// </summary>
    public partial class SimulatedMxg
    {
        public double SynthFreq_Hz = 3e9;
        // offset loop
        public double OfsVcoF0_Hz = 3.5e9, OfsVcoK1 = 160e6, OfsVcoK2 = -2e6, OfsPretuneFullScale_V = 22.025;
        public double OfsFineKv_HzPerV = 20e6, OfsCapture_Hz = 60e6, OfsTarget_Hz = 4e9;
        public bool OfsPretuneMode;
        // sum loop
        public double SumVcoF0_Hz = 2.75e9, SumVcoK1 = 125e6, SumVcoK2 = -0.8e6, SumInvalidBelow_Hz = 2.9e9, SumCapture_V = 1.5;
        public double SumAtten_dB = 10, SumLoDrive_V = 1.45;
        // fracN loop
        public double FrnVcoF0_Hz = 0.85e9, FrnVcoK1 = 110e6, FrnVcoK2 = -1e6, FrnDivider_Hz = 2.9375e9;
        public double VcoTempSens_V = 0.25;
        // 0.75 subharmonic below the bandcross: level (dBc) at 3600 MHz and its rise per MHz
        public double SubharmonicAt3600_dBc = -100, SubharmonicSlope_dBPerMHz = 0.15;

        private static double[] Steps(double first, double step, int n) => Enumerable.Range(0, n).Select(i => first + i * step).ToArray();

        private static readonly double[] sOfsFreq_kHz = Steps(4.0e6, 0.1e6, 12);
        private static readonly double[] sSumFreq_kHz = Steps(3.0e6, 0.2e6, 12);
        private static readonly double[] sFrnFreq_kHz = Steps(1.0e6, 0.125e6, 8);

        /// <summary>The factory pretune of a quadratic VCO design: the DAC code for a frequency.</summary>
        private static double DesignDac(double f_Hz, double f0, double k1, double k2, double fullScale_V, double codes)
        {
            double v = Inverse(f_Hz, f0, k1, k2);
            return Math.Round(v / fullScale_V * codes);
        }

        private static double Inverse(double f_Hz, double f0, double k1, double k2)
        {
            double c = f0 - f_Hz;
            if (k2 == 0) return -c / k1;
            double disc = k1 * k1 - 4 * k2 * c;
            return disc < 0 ? double.NaN : (-k1 + Math.Sqrt(disc)) / (2 * k2);
        }

        private static readonly bool sSynth =
            DefineArray("RF: SYNTH OFS FREQ", sOfsFreq_kHz) &&
            DefineArray("RF: SYNTH SUM FREQ", sSumFreq_kHz) &&
            DefineArray("RF: SYNTH FRN FREQ", sFrnFreq_kHz) &&
            DefineArray("RF: SYNTH OFS PRETUNE", sOfsFreq_kHz.Select(f => DesignDac(f * 1e3, 3.51e9, 161e6, -2e6, 22.025, 16384)).ToArray()) &&
            DefineArray("RF: SYNTH SUM PRETUNE", sSumFreq_kHz.Select(f => DesignDac(f * 1e3, 2.76e9, 126e6, -0.8e6, 24.9, 4096)).ToArray()) &&
            DefineArray("RF: SYNTH OFS GAIN", 12, 0.0) &&
            DefineArray("RF: SYNTH OFS ATTEN", 12, 3.0) &&
            DefineArray("RF: SYNTH SUM ATTEN", 12, 40.0) &&
            DefineArray("RF: SYNTH SUM GAIN", 12, 0.0) &&
            DefineArray("RF: SYNTH FRN LOOP GAIN", 8, 0.0) &&
            DefineArray("RF: SYNTH BANDCROSS FREQ", 62.5e3, 125e3, 187.5e3, 250e3, 375e3, 500e3, 750e3, 1000e3, 1500e3, 2000e3, 2250e3, 2500e3, 3700e3) &&
            DefineLatch("RF: SYNTH_OFFSET_DAC", 2500) &&
            DefineLatch("RF: SYNTH_OFFSET_CTL", 0) &&
            DefineLatch("RF: SYNTH_OFFSET_PT_WIDE_BW_H", 0) &&
            DefineLatch("RF: SYNTH_SUM_PRETUNE_DAC", 500) &&
            DefineLatch("RF: SYNTH_SUM_OPEN_LOOP_L", 1) &&
            DefineLatchReader("RF: SYNTH_OFFSET_UNLOCK_IND", m => m.OffsetIndicator()) &&
            DefineLatchReader("RF: SYNTH_SUM_UNLOCK_IND", m => m.SumIndicator()) &&
            DefineLatchReader("RF: SYNTH_FRACN_UNLOCK_IND", m => double.IsNaN(m.FracnTune_V()) ? 0 : 1) &&
            DefineAbus("RF: OFFSET_VCO_TUNE", 1, m => m.OffsetTune_V()) &&
            DefineAbus("RF: INT_SUM2", 1, m => m.SumTune_V() / 2 + m.SumFmShift_V()) &&
            DefineAbus("RF: FRACN_VCO_TUNE", 1, m => double.IsNaN(m.FracnTune_V()) ? 10 : m.FracnTune_V() + m.FrnFmShift_V()) &&
            DefineAbus("RF: VCO_TEMPSENS", 1, m => m.VcoTempSens_V) &&
            DefineAbus("RF: DET_LO_MIXER_SUM_LOOP", 1, m => m.SumLoDetector_V()) &&
            AddTones(m => m.Subharmonics()) &&
            Extend(m =>
            {
                m.On("DIAGnostic:SYNThesizer:FREQuency", a => m.TuneSynth(Num(a)), a => Fmt(m.SynthFreq_Hz));
                m.On("DIAGnostic:FMWR:TEST", a => m.FirmwareTest(Args(a)), a => m.FirmwareQuery(Args(a)));
                m.On("DIAGnostic:CALibration:ARRay:ELEMent", a =>
                {
                    var v = Args(a);
                    List<double> arr = m.GetArray(v[0]);
                    int i = (int)Num(v[1]);
                    if (i >= 0 && i < arr.Count) arr[i] = Num(v[2]);
                    else m.AddError(-222, "Data out of range;cal array element " + v[0]);
                }, a =>
                {
                    var v = Args(a);
                    return Fmt(m.CalElement(v[0], (int)Num(v[1]), 0));
                });
            });

        private static Dictionary<string, Func<SimulatedMxg, double>> sLatchReaders;
        private static Dictionary<string, Func<SimulatedMxg, double>> LatchReaders =>
            sLatchReaders ?? (sLatchReaders = new Dictionary<string, Func<SimulatedMxg, double>>(StringComparer.OrdinalIgnoreCase));

        /// <summary>A latch whose value the hardware computes from its state (a status or indicator register).</summary>
        protected static bool DefineLatchReader(string name, Func<SimulatedMxg, double> read)
        {
            LatchReaders[name] = read;
            return true;
        }

        private double L(string name) => Latches.TryGetValue(name, out double v) ? v : 0;

        private static double Quad(double v, double f0, double k1, double k2) => f0 + k1 * v + k2 * v * v;

        public double OffsetVco_Hz() => Quad(OfsPretuneFullScale_V * L("RF: SYNTH_OFFSET_DAC") / 16384, OfsVcoF0_Hz, OfsVcoK1, OfsVcoK2);
        private double SumPretune_V() => 24.9 * L("RF: SYNTH_SUM_PRETUNE_DAC") / 4096;
        private bool SumClosed => L("RF: SYNTH_SUM_OPEN_LOOP_L") != 0;

        /// <summary>The sum VCO tune voltage that puts it on the synthesizer frequency (NaN when out of its range).</summary>
        public double SumLock_V()
        {
            double v = Inverse(SynthFreq_Hz, SumVcoF0_Hz, SumVcoK1, SumVcoK2);
            return v >= 0 && v <= 24.9 ? v : double.NaN;
        }

        private bool SumLocked => SumClosed && !double.IsNaN(SumLock_V()) && Math.Abs(SumLock_V() - SumPretune_V()) <= SumCapture_V;

        private double OffsetIndicator()
        {
            double error = OfsTarget_Hz - OffsetVco_Hz();
            if (!OfsPretuneMode && Math.Abs(error) <= OfsCapture_Hz) return 3;
            return error > 0 ? 1 : 2;
        }

        private double OffsetTune_V()
        {
            double error = OfsTarget_Hz - OffsetVco_Hz();
            if (OfsPretuneMode || Math.Abs(error) > OfsCapture_Hz) return error > 0 ? 10 : -10;
            return Math.Max(-10, Math.Min(10, error / OfsFineKv_HzPerV));
        }

        private double SumIndicator()
        {
            double f = Quad(SumPretune_V(), SumVcoF0_Hz, SumVcoK1, SumVcoK2);
            if (SumLocked) return 3;
            if (!SumClosed && f < SumInvalidBelow_Hz) return 2;
            return f < SynthFreq_Hz ? 1 : 2;
        }

        private double SumTune_V()
        {
            if (!SumClosed) return SumPretune_V();
            if (SumLocked) return SumLock_V();
            return SynthFreq_Hz > Quad(SumPretune_V(), SumVcoF0_Hz, SumVcoK1, SumVcoK2) ? 24.9 : 0;
        }

        /// <summary>The fracN VCO tune voltage for the current synthesizer frequency (NaN when it cannot lock).</summary>
        public double FracnTune_V()
        {
            double v = Inverse(16 * (SynthFreq_Hz - FrnDivider_Hz), FrnVcoF0_Hz, FrnVcoK1, FrnVcoK2);
            return v >= 0.5 && v <= 12 ? v : double.NaN;
        }

        private double SumLoDetector_V()
        {
            double drive = SumLoDrive_V * (1 + 0.12 * Math.Cos(2 * Math.PI * (SynthFreq_Hz - 3e9) / 2e9));
            return drive * Math.Pow(10, -SumAtten_dB / 20);
        }

        private static int Nearest(List<double> freqs_kHz, double f_Hz)
        {
            int best = 0;
            for (int i = 1; i < freqs_kHz.Count; i++)
                if (Math.Abs(freqs_kHz[i] * 1e3 - f_Hz) < Math.Abs(freqs_kHz[best] * 1e3 - f_Hz)) best = i;
            return best;
        }

        /// <summary>Tunes the synthesizer: offset target and both pretunes from the working cal arrays (nearest point).</summary>
        private void TuneSynth(double f_Hz)
        {
            SynthFreq_Hz = f_Hz;
            OfsPretuneMode = false;
            if (CalArrays.TryGetValue("RF: SYNTH SUM FREQ", out List<double> sum) && sum.Count > 0)
            {
                int i = Nearest(sum, f_Hz);
                OfsTarget_Hz = CalElement("RF: SYNTH OFS FREQ", i, OfsTarget_Hz / 1e3) * 1e3;
                Latches["RF: SYNTH_OFFSET_DAC"] = CalElement("RF: SYNTH OFS PRETUNE", i, L("RF: SYNTH_OFFSET_DAC"));
                double pretune = Inverse(f_Hz, SumVcoF0_Hz, SumVcoK1, SumVcoK2);
                double calPretune = CalElement("RF: SYNTH SUM PRETUNE", i, 0);
                // between cal points the firmware moves the pretune along the nominal slope
                double slope = 4096 / 24.9 / SumVcoK1;
                Latches["RF: SYNTH_SUM_PRETUNE_DAC"] = Math.Round(calPretune + (f_Hz - sum[i] * 1e3) * slope);
            }
        }

        private void FirmwareTest(string[] a)
        {
            int code = (int)Num(a[0]);
            double value = a.Length > 2 ? Num(a[2]) : 0;
            switch (code)
            {
                case 3181: OfsTarget_Hz = value; OfsPretuneMode = true; break;   // pretune the offset loop towards a frequency
                case 3183: OfsPretuneMode = false; break;                         // close the offset loop with a gain
                case 3184: SumAtten_dB = value; break;                            // sum loop LO attenuator
                default: Settings["FMWR:" + code.ToString(CultureInfo.InvariantCulture)] = value.ToString("R", CultureInfo.InvariantCulture); break;
            }
        }

        private string FirmwareQuery(string[] a)
        {
            int code = (int)Num(a[0]);
            switch (code)
            {
                case 3153: return Fmt(FrnDivider_Hz / 1e3);                   // fracN divider frequency, kHz
                case 3101: return Fmt(double.IsNaN(FracnTune_V()) ? 24 : FracnTune_V()); // fracN tune voltage the firmware expects
                default: return "0";
            }
        }

        private IEnumerable<KeyValuePair<double, double>> Subharmonics()
        {
            double f = Frequency_Hz;
            double bandcross_Hz = CalElement("RF: SYNTH BANDCROSS FREQ", 12, 0) * 1e3;
            if (!RFState || f < 3.2e9 || f >= bandcross_Hz) yield break;
            double dBc = SubharmonicAt3600_dBc + SubharmonicSlope_dBPerMHz * (f / 1e6 - 3600);
            yield return new KeyValuePair<double, double>(OutputFrequency_Hz(0.75 * f), OutputPower_dBm() + dBc);
        }
    }
}
