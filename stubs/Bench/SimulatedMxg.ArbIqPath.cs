// Stand-in for the MXG's internal baseband generator (multitone ARB), its I/Q channels with their channel corrections, and
// the modulator's RF response across the I/Q bandwidth: part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace Agilent.Simulation
{
    /// <summary>
    /// The baseband generator plays a multitone (":RAD:ARB:GPL:TTAB key, spacing, count, then phase (deg) and on/off per
    /// tone", tones at (k - (count-1)/2) * spacing, the security key checked) shifted by ":RAD:ARB:BAS:FREQ:OFFS:NLIM"; its
    /// complex signal s = I + jQ is split into the real I and Q signals, each passes its channel (I: the baseband
    /// roll-off; Q: the same roll-off, a small gain imbalance and a timing skew against I) and the output at carrier +
    /// f is A_I(f) S_I(f) + j A_Q(f) S_Q(f). The total power stays at the set level for the ideal signal.
    /// With the internal channel corrections on ("DM:INT:CHAN:CORR:STATE"), the DUT applies the asymmetric I and Q
    /// flatness (magnitude, phase in rad, on the signed offset index "BB: ASYMMETRIC IQ FLATNESS INDEX" in kHz), the
    /// skew correction ("BB: ASYMMETRIC IQ SKEW CORRECTION"[0], ps) and the RF flatness correction of the band the
    /// carrier is in and the attenuator step the level uses ("BB: RF FLATNESS &lt;step&gt; MAGNITUDE &lt;band&gt;").
    /// The modulator's RF response across the I/Q bandwidth is a ripple relative to the carrier.
    /// While the ARB plays, the ALC loop integrator ("RF: ALC_LOOP_INT") reads the offset of "RF: ALC_MOD_OFFSET_DAC"
    /// from the null of the carrier frequency. A power search (":POW:ALC:SEAR ON|ONCE") with the ALC off holds the
    /// drive that gives the set amplitude.
    /// </summary>
    public partial class SimulatedMxg
    {
        public bool ArbOn;
        public double ArbFrequencyOffset_Hz;
        public bool ChannelCorrectionOn;
        /// <summary>The tones the ARB plays: offset from the carrier (Hz) and complex amplitude.</summary>
        public readonly Dictionary<double, Complex> ArbTones = new Dictionary<double, Complex>();

        /// <summary>The timing skew of the Q channel against the I channel (s), before correction.</summary>
        public double IqSkew_s = 17.4e-12;

        public static readonly string[] AttenuatorSteps = { "5DB", "0DB", "BYPASS" };
        private static readonly double[] sStepNominal_dB = { 5, 0, 0 };
        private static readonly double[] sRfBandsEdge_kHz = { 250e3, 500e3, 750e3, 1000e3, 1500e3, 2000e3, 3000e3, 4000e3, 5000e3, 6000e3 };
        private const double RfFlatnessStep_kHz = 10000;

        private static double[] RfFlatnessIndex_kHz(int band)
        {
            double start = band == 0 ? 10e3 : sRfBandsEdge_kHz[band - 1] - 70e3;
            return new[] { start, sRfBandsEdge_kHz[band] + 70e3, RfFlatnessStep_kHz };
        }

        private static int IndexCount(double[] index)
        {
            int n = 0;
            for (double f = index[0]; f <= index[1]; f += index[2]) n++;
            return n;
        }

        private static bool DefineRfFlatnessArrays()
        {
            DefineArray("BB: RF FLATNESS BANDS FREQ KHZ", sRfBandsEdge_kHz);
            for (int band = 0; band < sRfBandsEdge_kHz.Length; band++)
            {
                double[] index = RfFlatnessIndex_kHz(band);
                DefineArray("BB: RF FLATNESS INDEX " + band.ToString(CultureInfo.InvariantCulture), index);
                foreach (string step in AttenuatorSteps)
                {
                    DefineArray("BB: RF FLATNESS " + step + " MAGNITUDE " + band.ToString(CultureInfo.InvariantCulture), IndexCount(index), 1.0);
                    DefineArray("BB: RF FLATNESS " + step + " PHASE " + band.ToString(CultureInfo.InvariantCulture), IndexCount(index), 0.0);
                }
            }
            return true;
        }

        private static readonly bool sArbIqPath =
            // ALC speed-up frequency (kHz); the power system arrays are the RF path's (SimulatedMxg.RfPath.cs)
            DefineArray("RF: ALC SPEEDUP MIN FREQ", 1e6) &&
            // channel correction data: configuration (start kHz, stop kHz, date code, stage), asymmetric I/Q flatness, skew
            DefineArray("BB: RF FLATNESS CONFIG", 10e3, 6e6, 0, 1) &&
            DefineArray("BB: RF FLATNESS USER CONFIG", 0, 0, 0, 0) &&
            DefineArray("BB: ASYMMETRIC IQ FLATNESS INDEX", -82000, 82000, 1000) &&
            DefineArray("BB: ASYMMETRIC I FLATNESS MAGNITUDE", 165, 1.0) &&
            DefineArray("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", 165, 1.0) &&
            DefineArray("BB: ASYMMETRIC I FLATNESS PHASE", 165, 0.0) &&
            DefineArray("BB: ASYMMETRIC Q FLATNESS PHASE", 165, 0.0) &&
            DefineArray("BB: ASYMMETRIC IQ SKEW CORRECTION", 0.0, 0.0) &&
            DefineRfFlatnessArrays() &&
            DefineLatch("RF: ALC_MOD_OFFSET_DAC", 2048) &&
            AddPowerTerm(m => m.ArbCarrierTerm_dB()) &&
            AddPowerTerm(m => m.AlcOn ? 0 : m.PowerSearchHold_dB) &&
            AddTones(m => m.ArbSidebandTones()) &&
            OnReset(m =>
            {
                m.ArbOn = false;
                m.ArbTones.Clear();
                m.ArbFrequencyOffset_Hz = 0;
                m.ChannelCorrectionOn = false;
                m.PowerSearchHold_dB = 0;
            }) &&
            Extend(m =>
            {
                m.On("[SOURce]:RADio:ARB:GPL:TTAB", a => m.LoadToneTable(a), null);
                m.On("[SOURce]:RADio:ARB[:STATe]", a => m.ArbOn = Bool(a) && m.ArbTones.Count > 0, a => m.ArbOn ? "1" : "0");
                m.On("[SOURce]:RADio:ARB:BASeband:FREQuency:OFFSet:NLIMit", a => m.ArbFrequencyOffset_Hz = Num(a), a => Fmt(m.ArbFrequencyOffset_Hz));
                m.On("[SOURce]:DM:INTernal:CHANnel:CORRection[:STATe]", a => m.ChannelCorrectionOn = Bool(a), a => m.ChannelCorrectionOn ? "1" : "0");
                m.On("[SOURce]:POWer:ALC:SEARch", a => { string v = a.Trim().ToUpperInvariant(); if (v == "ON" || v == "1" || v == "ONCE") m.PowerSearch(); }, null);
            });

        /// <summary>The key the DUT accepts for a multitone of the given spacing and number of tones.</summary>
        public static uint MultitoneKey(double spacing_Hz, int tones) =>
            (uint)(((uint)(spacing_Hz + 0.5)) * tones ^ 0xb9ef63ff) * 1257 ^ 0xdeadb38f;

        private void LoadToneTable(string args)
        {
            string[] v = Args(args);
            int count = v.Length >= 3 ? (int)Num(v[2]) : 0;
            double spacing = v.Length >= 2 ? Num(v[1]) : 0;
            if (count < 1 || v.Length < 3 + 2 * count)
            {
                AddError(-109, "Missing parameter;tone table");
                return;
            }
            if ((uint)Num(v[0]) != MultitoneKey(spacing, count))
            {
                AddError(-221, "Settings conflict;multitone security key");
                return;
            }
            ArbTones.Clear();
            for (int k = 0; k < count; k++)
            {
                if (Num(v[4 + 2 * k]) == 0) continue;
                double phase = Num(v[3 + 2 * k]) * Math.PI / 180;
                ArbTones[(k - (count - 1) / 2.0) * spacing] = Complex.FromPolarCoordinates(1, phase);
            }
            ArbOn = ArbTones.Count > 0;
        }

        // ---------- I/Q channels ----------

        /// <summary>The baseband roll-off both channels share, at an offset (Hz).</summary>
        public static double BasebandRollOff(double f) => 1 - 0.03 * (f / 80e6) * (f / 80e6);

        /// <summary>The Q channel's gain against the I channel at an offset (Hz).</summary>
        public static double QGainImbalance(double f) => 1.004 * (1 + 0.006 * (f / 80e6) * (f / 80e6));

        private Complex AsymmetricCorrection(string channel, double f)
        {
            if (!ChannelCorrectionOn) return Complex.One;
            List<double> index = GetArrayOrEmpty("BB: ASYMMETRIC IQ FLATNESS INDEX");
            if (index.Count < 3) return Complex.One;
            double mag = InterpolateOnIndex(GetArrayOrEmpty("BB: ASYMMETRIC " + channel + " FLATNESS MAGNITUDE"), index[0] * 1e3, index[2] * 1e3, f, 1.0);
            double phase = InterpolateOnIndex(GetArrayOrEmpty("BB: ASYMMETRIC " + channel + " FLATNESS PHASE"), index[0] * 1e3, index[2] * 1e3, f, 0.0);
            return Complex.FromPolarCoordinates(mag, phase);
        }

        /// <summary>The Q channel's skew against I that remains after the skew correction (s).</summary>
        public double ResidualSkew_s => IqSkew_s - CalElement("BB: IQ SKEW CORRECTION", 0, 0) * 1e-12 - (ChannelCorrectionOn ? CalElement("BB: ASYMMETRIC IQ SKEW CORRECTION", 0, 0) * 1e-12 : 0);

        private Complex ChannelI(double f) => BasebandRollOff(f) * AsymmetricCorrection("I", f) * SymmetricCorrection("I", f);

        private Complex ChannelQ(double f) =>
            BasebandRollOff(f) * QGainImbalance(f) * Complex.FromPolarCoordinates(1, -2 * Math.PI * f * ResidualSkew_s) * AsymmetricCorrection("Q", f) *
            SymmetricCorrection("Q", f);

        /// <summary>The output's components: offset from the carrier (Hz) and amplitude relative to the set level.</summary>
        public List<KeyValuePair<double, Complex>> ArbComponents()
        {
            var result = new List<KeyValuePair<double, Complex>>();
            if (!ArbOn || ArbTones.Count == 0) return result;
            var s = ArbTones.ToDictionary(t => t.Key + ArbFrequencyOffset_Hz, t => t.Value);
            double norm = Math.Sqrt(s.Values.Sum(c => c.Magnitude * c.Magnitude));
            foreach (double f in s.Keys.Concat(s.Keys.Select(k => -k)).Distinct().OrderBy(k => k))
            {
                Complex sf = s.TryGetValue(f, out Complex a) ? a : Complex.Zero;
                Complex smf = s.TryGetValue(-f, out Complex b) ? b : Complex.Zero;
                Complex sI = (sf + Complex.Conjugate(smf)) / 2;
                Complex sQ = (sf - Complex.Conjugate(smf)) / (2 * Complex.ImaginaryOne);
                Complex output = ChannelI(f) * sI + Complex.ImaginaryOne * ChannelQ(f) * sQ;
                result.Add(new KeyValuePair<double, Complex>(f, output / norm));
            }
            return result;
        }

        // ---------- RF response across the I/Q bandwidth ----------

        /// <summary>The modulator's RF response at an RF frequency for an attenuator step (dB).</summary>
        public static double ModulatorResponse_dB(double frequency_Hz, int step)
        {
            double f = frequency_Hz / 1e6;
            return 0.25 * Math.Sin(2 * Math.PI * f / 410) + 0.15 * Math.Cos(2 * Math.PI * f / 970) + 0.05 * step * Math.Sin(2 * Math.PI * f / 1300);
        }

        /// <summary>The attenuator step the set level uses at the carrier: the one whose mid-vernier power is nearest.</summary>
        public int AttenuatorStep()
        {
            List<double> index = GetArrayOrEmpty("RF: RF CHAIN INDEX").Select(f => f * 1e3).ToList();
            double midV = Interpolate(index, GetArrayOrEmpty("RF: ALC REF DAC MIDV POWER"), Frequency_Hz) +
                          Interpolate(index, GetArrayOrEmpty("RF: ALC DIGITAL MIDV DELTA"), Frequency_Hz);
            int best = 0;
            double bestDistance = double.MaxValue;
            for (int i = 0; i < AttenuatorSteps.Length; i++)
            {
                double total = midV - Interpolate(index, GetArrayOrEmpty("RF: ATTEN " + AttenuatorSteps[i]), Frequency_Hz) - sStepNominal_dB[i];
                if (Math.Abs(total - Amplitude_dBm) < bestDistance)
                {
                    bestDistance = Math.Abs(total - Amplitude_dBm);
                    best = i;
                }
            }
            return best;
        }

        /// <summary>The RF flatness band the carrier is in.</summary>
        public int RfFlatnessBand()
        {
            List<double> edges = GetArrayOrEmpty("BB: RF FLATNESS BANDS FREQ KHZ");
            for (int band = 0; band < edges.Count; band++)
                if (Frequency_Hz < edges[band] * 1e3) return band;
            return Math.Max(0, edges.Count - 1);
        }

        private double RfFlatnessCorrection_dB(double frequency_Hz, int band, int step)
        {
            string b = band.ToString(CultureInfo.InvariantCulture);
            List<double> index = GetArrayOrEmpty("BB: RF FLATNESS INDEX " + b);
            if (index.Count < 3) return 0;
            double mag = InterpolateOnIndex(GetArrayOrEmpty(RfFlatnessMagnitudeArray(band, step)), index[0] * 1e3, index[2] * 1e3, frequency_Hz, 1.0);
            return 20 * Math.Log10(Math.Max(mag, 1e-6));
        }

        /// <summary>The RF response (dB) at carrier + offset relative to the carrier, with the RF flatness correction when on.</summary>
        public double RfResponse_dB(double offset_Hz)
        {
            int step = AttenuatorStep();
            double r = ModulatorResponse_dB(Frequency_Hz + offset_Hz, step) - ModulatorResponse_dB(Frequency_Hz, step);
            if (ChannelCorrectionOn)
            {
                int band = RfFlatnessBand();
                r += RfFlatnessCorrection_dB(Frequency_Hz + offset_Hz, band, step) - RfFlatnessCorrection_dB(Frequency_Hz, band, step);
            }
            return r;
        }

        /// <summary>While the ARB plays: the carrier line holds the signal's component at the carrier (feedthrough -80 dBc).</summary>
        private double ArbCarrierTerm_dB()
        {
            if (!ArbOn) return 0;
            Complex c = ArbComponents().Where(t => t.Key == 0).Select(t => t.Value).FirstOrDefault();
            return 10 * Math.Log10(Math.Max(c.Magnitude * c.Magnitude, 1e-8));
        }

        private IEnumerable<KeyValuePair<double, double>> ArbSidebandTones()
        {
            if (!ArbOn || !RFState) yield break;
            double level = OutputPower_dBm() - ArbCarrierTerm_dB();
            foreach (var t in ArbComponents())
            {
                if (t.Key == 0 || t.Value.Magnitude < 1e-6) continue;
                yield return new KeyValuePair<double, double>(Frequency_Hz + t.Key,
                    level + 20 * Math.Log10(t.Value.Magnitude) + RfResponse_dB(t.Key));
            }
        }

        // ---------- ALC loop ----------

        /// <summary>The drive correction (dB) the last power search left for the open loop (ALC off).</summary>
        public double PowerSearchHold_dB;

        /// <summary>A power search with the ALC off: the loop closes briefly and the drive that gives the set amplitude (the loop's target) is held.</summary>
        private void PowerSearch()
        {
            if (!AlcOn) PowerSearchHold_dB = AlcTarget_dBm - AlcLevel_dBm;
        }

        /// <summary>The ALC loop integrator (V): 4 mV per count of the modulator offset DAC away from the frequency's null.</summary>
        public double AlcLoopIntegrator_V()
        {
            double nullDac = 2048 + 100 * Math.Sin(2 * Math.PI * Frequency_Hz / 2.3e9);
            double dac = Latches.TryGetValue("RF: ALC_MOD_OFFSET_DAC", out double d) ? d : 2048;
            return Math.Max(-10, Math.Min(10, 0.004 * (dac - nullDac)));
        }

        // ---------- helpers ----------

        private List<double> GetArrayOrEmpty(string name) => CalArrays.TryGetValue(name, out List<double> a) ? a : new List<double>();

        private static double InterpolateOnIndex(List<double> values, double start, double step, double x, double missing)
        {
            if (values.Count == 0 || step == 0) return missing;
            double p = (x - start) / step;
            if (p <= 0) return values[0];
            if (p >= values.Count - 1) return values[values.Count - 1];
            int i = (int)Math.Floor(p);
            return values[i] + (p - i) * (values[i + 1] - values[i]);
        }

        private static double Interpolate(List<double> xs, List<double> ys, double x)
        {
            int n = Math.Min(xs.Count, ys.Count);
            if (n == 0) return 0;
            if (x <= xs[0]) return ys[0];
            for (int i = 1; i < n; i++)
                if (x <= xs[i]) return ys[i - 1] + (ys[i] - ys[i - 1]) * (x - xs[i - 1]) / (xs[i] - xs[i - 1]);
            return ys[n - 1];
        }
    }
}
