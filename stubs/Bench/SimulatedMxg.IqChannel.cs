// Stand-in for the MXG's internal I/Q channel (baseband I and Q paths, I/Q modulator, RF chain in open loop), its
// channel corrections and the ALC log detector and loop integrator, part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The I/Q channel model. The internal ARB plays either the DC I/Q tone table (":RAD:ARB:GPL:TTAB": one tone at the
    /// carrier, shifted by the baseband frequency offset ":RAD:ARB:BAS:FREQ:OFFS:NLIM") or a single real baseband tone on
    /// I or Q ("RAD:ARB:GPL:TONE I|Q, f": two sidebands at carrier +- f). "RAD:ARB:STATE OFF" and *RST stop it.
    /// <para>
    /// With the ALC loop closed the ALC levels the output to the set amplitude. With the loop open (latch
    /// "RF: ALC_OPEN_LOOP_H" = 1 or "POW:ALC OFF") the level is the set amplitude plus the open-loop drive
    /// (0.01 dB per step of "RF: ALC_MOD_OFFSET_DAC" about 2048, less 1.2 dB), the RF chain's response at each tone
    /// (a slope with a ripple), the baseband channel's response at the tone's baseband frequency (I and Q roll off
    /// slightly differently) and, while the internal channel correction is on ("DM:INT:CHAN:CORR:STATE ON"), the
    /// correction arrays: "BB: I|Q FLATNESS MAGNITUDE" over "BB: IQ FLATNESS INDEX" (kHz: start, stop, step) at the
    /// baseband frequency, and the RF flatness magnitude of the carrier's band (the first of "BB: RF FLATNESS BANDS
    /// FREQ KHZ" above the carrier) over "BB: RF FLATNESS INDEX n" at the tone's RF frequency ("BB: RF FLATNESS
    /// MAGNITUDE n" before firmware 1.10, "BB: RF FLATNESS 5DB MAGNITUDE n" (0DB / BYPASS with the attenuator at
    /// 0 dB / bypassed) from 1.10 on). Magnitudes are voltage ratios (20 log10).
    /// </para>
    /// <para>
    /// ABUS "RF: ALC_LOG_DET" (V) reads the ALC detector: 1.6 V + 0.0095 V/dB (rising slightly with frequency) times
    /// the level in the loop, while the RF is on (output on, or latch "RF: ALC_RF_OFF_L" = 1). ABUS "RF: ALC_LOOP_INT"
    /// reads the loop integrator: 1 V per dB of open-loop level above the set amplitude, within +-10 V.
    /// </para>
    /// </summary>
    public partial class SimulatedMxg
    {
        private const string ChanCorrKey = "SIM:IQ:CHANCORR";
        private const string ArbTableKey = "SIM:IQ:TTAB";
        private const string ArbToneKey = "SIM:IQ:TONE";
        private const string ArbOffsetKey = "SIM:IQ:OFFSET";
        private const string AlcStateKey = "SIM:ALC:STATE";
        private const string AttenKey = "SIM:ATT";
        private const string AttenBypassKey = "SIM:ATT:BYP";

        /// <summary>The RF flatness bands: each band's upper edge (kHz); row n covers its band with 80 MHz either side.</summary>
        private static readonly double[] sRfBands_kHz = { 250000, 500000, 750000, 1000000, 1500000, 2000000, 2500000, 3000001, 4500000, 6000000 };
        private static readonly double[] sRfRowStep_kHz = { 20000, 20000, 20000, 20000, 20000, 20000, 20000, 20000, 40000, 40000 };

        private static double RowStart_kHz(int row) => row == 0 ? 0 : Math.Floor((sRfBands_kHz[row - 1] - 80000) / sRfRowStep_kHz[row]) * sRfRowStep_kHz[row];
        private static double RowStop_kHz(int row) => Math.Ceiling((sRfBands_kHz[row] + 80000) / sRfRowStep_kHz[row]) * sRfRowStep_kHz[row];
        private static int RowSize(int row) => (int)Math.Round((RowStop_kHz(row) - RowStart_kHz(row)) / sRfRowStep_kHz[row]) + 1;

        private static readonly double[] sChainIndex_kHz =
            { 100, 5000, 10000, 25000, 50000, 100000, 175000, 250000, 250000, 375000, 500000, 750000, 1000000, 1250000, 1500000,
              1750000, 2000000, 2250000, 2500000, 2750000, 3000000, 3000001, 3500000, 4000000, 4500000, 5000000, 5500000, 6000000 };
        private static readonly double[] sIqIndex_kHz =
            { 10000, 250000, 500000, 1000000, 1500000, 2000000, 2500000, 3000000, 3500000, 4000000, 5000000, 6000000 };

        private static bool DefineIqChannelArrays()
        {
            int nBb = 83;
            DefineArray("BB: IQ FLATNESS INDEX", 0, 82000, 1000);
            foreach (string ch in new[] { "I", "Q" })
            {
                DefineArray("BB: " + ch + " FLATNESS MAGNITUDE", nBb, 1.0);
                DefineArray("BB: " + ch + " FLATNESS PHASE", nBb, 0.0);
                DefineArray("BB: ASYMMETRIC " + ch + " FLATNESS MAGNITUDE", 2 * nBb - 1, 1.0);
                DefineArray("BB: ASYMMETRIC " + ch + " FLATNESS PHASE", 2 * nBb - 1, 0.0);
            }
            DefineArray("BB: ASYMMETRIC IQ FLATNESS INDEX", -82000, 82000, 1000);
            DefineArray("BB: RF FLATNESS BANDS FREQ KHZ", sRfBands_kHz);
            DefineArray("BB: RF FLATNESS CONFIG", 10000, 3000000, 0, 1);
            for (int row = 0; row < sRfBands_kHz.Length; row++)
            {
                string n = row.ToString(CultureInfo.InvariantCulture);
                DefineArray("BB: RF FLATNESS INDEX " + n, RowStart_kHz(row), RowStop_kHz(row), sRfRowStep_kHz[row]);
                foreach (string set in new[] { "", "5DB ", "0DB ", "BYPASS ", "USER 5DB ", "USER 0DB ", "USER BYPASS " })
                {
                    DefineArray("BB: RF FLATNESS " + set + "MAGNITUDE " + n, RowSize(row), 1.0);
                    DefineArray("BB: RF FLATNESS " + set + "PHASE " + n, RowSize(row), 0.0);
                }
            }

            // The RF chain's reference arrays (kHz index): mid-vernier power and its digital and attenuator corrections.
            DefineArray("RF: RF CHAIN INDEX", sChainIndex_kHz);
            DefineArray("RF: ALC REF DAC MIDV POWER", sChainIndex_kHz.Select(f => Math.Round(8.0 - 0.25 * f / 1e6, 3)).ToArray());
            DefineArray("RF: ALC DIGITAL MIDV DELTA", sChainIndex_kHz.Select(f => -2.0).ToArray());
            DefineArray("RF: ATTEN 5DB", sChainIndex_kHz.Select(f => Math.Round(5.1 + 0.04 * f / 1e6, 3)).ToArray());
            DefineArray("RF: ATTEN 0DB", sChainIndex_kHz.Select(f => Math.Round(0.3 + 0.05 * f / 1e6, 3)).ToArray());
            DefineArray("RF: ATTEN BYPASS", sChainIndex_kHz.Select(f => 0.0).ToArray());
            DefineArray("RF: ALC SPEEDUP MIN FREQ", 500000);

            // The I/Q modulator's settings by carrier frequency (kHz index).
            DefineArray("BB: RF FREQ INDEX", sIqIndex_kHz);
            DefineArray("BB: IQ QUAD", sIqIndex_kHz.Select(f => 2048.0).ToArray());
            DefineArray("BB: IQ GAIN IMB", sIqIndex_kHz.Select(f => 0.0).ToArray());
            DefineArray("BB: IQ I OFFSET", sIqIndex_kHz.Select(f => 32768.0).ToArray());
            DefineArray("BB: IQ Q OFFSET", sIqIndex_kHz.Select(f => 32768.0).ToArray());
            DefineArray("BB: IQ PRELEVEL REF", sIqIndex_kHz.Select(f => 2000.0).ToArray());
            DefineArray("BB: IQ VBLO", sIqIndex_kHz.Select(f => 1500.0).ToArray());
            return true;
        }

        private static readonly bool sIqChannel =
            DefineIqChannelArrays() &&
            DefineLatch("RF: ALC_MOD_OFFSET_DAC", 2048) &&
            DefineLatch("RF: ALC_OPEN_LOOP_H", 0) &&
            DefineLatch("RF: ALC_RF_OFF_L", 0) &&
            DefineLatch("BB: IQ_I_GAIN_DAC", 2048) &&
            DefineAbus("RF: ALC_LOG_DET", 1, m => m.AlcLogDetector_V()) &&
            DefineAbus("RF: ALC_LOOP_INT", 2, m => m.AlcLoopIntegrator_V()) &&
            AddPowerTerm(m => m.AlcOpenLoop ? m.OpenLoopTerm_dB() : 0) &&
            Extend(m =>
            {
                m.On("DM:INTernal:CHANnel:CORRection[:STATe]", a => m.Settings[ChanCorrKey] = Bool(a) ? "1" : "0", a => m.Setting(ChanCorrKey, "0"));
                m.On("[SOURce]:RADio:ARB:GPL:TTABle", a => { m.Settings[ArbTableKey] = "1"; m.Settings.Remove(ArbToneKey); }, null);
                m.On("[SOURce]:RADio:ARB:GPL:TONE", a => { m.Settings[ArbToneKey] = a; m.Settings.Remove(ArbTableKey); }, a => m.Setting(ArbToneKey, ""));
                m.On("[SOURce]:RADio:ARB:BASeband:FREQuency:OFFSet:NLIMit", a => m.Settings[ArbOffsetKey] = Fmt(Num(a)), a => m.Setting(ArbOffsetKey, "0"));
                m.On("[SOURce]:RADio:ARB[:STATe]", a => { if (!Bool(a)) { m.Settings.Remove(ArbTableKey); m.Settings.Remove(ArbToneKey); } }, a => m.ArbPlaying ? "1" : "0");
                m.On("MEMory:DELete[:NAME]", a => m.Settings.Remove(ArbTableKey), null);
                m.On("[SOURce]:POWer:ALC[:STATe]", a => m.Settings[AlcStateKey] = Bool(a) ? "1" : "0", a => m.Setting(AlcStateKey, "1"));
                m.On("[SOURce]:POWer:ATTenuation:BYPass", a => m.Settings[AttenBypassKey] = Bool(a) ? "1" : "0", a => m.Setting(AttenBypassKey, "0"));
                m.On("[SOURce]:POWer:ATTenuation", a => m.Settings[AttenKey] = Fmt(Num(a)), a => m.Setting(AttenKey, "5"));
            });

        private string Setting(string key, string missing) => Settings.TryGetValue(key, out string v) ? v : missing;

        /// <summary>True while the ALC loop is open: the open-loop latch is set or the ALC is off.</summary>
        public bool AlcOpenLoop => (Latches.TryGetValue("RF: ALC_OPEN_LOOP_H", out double h) && h != 0) || Setting(AlcStateKey, "1") == "0";

        public bool ChannelCorrectionOn => Setting(ChanCorrKey, "0") == "1";

        public double ArbOffset_Hz => Num(Setting(ArbOffsetKey, "0"));

        /// <summary>True while the ARB plays the DC tone table or a baseband tone.</summary>
        public bool ArbPlaying => Settings.ContainsKey(ArbTableKey) || Settings.ContainsKey(ArbToneKey);

        /// <summary>The RF chain's open-loop response (dB) at an RF frequency: a gentle slope with a ripple.</summary>
        public static double RfChainResponse_dB(double frequency_Hz)
        {
            double f = frequency_Hz / 1e9;
            return -0.4 * f + 0.25 * Math.Sin(2 * Math.PI * f / 0.9);
        }

        /// <summary>The baseband I or Q path's response (dB) at a baseband frequency: a roll-off, Q slightly steeper.</summary>
        public static double BasebandResponse_dB(char channel, double frequency_Hz)
        {
            double x = Math.Abs(frequency_Hz) / 100e6;
            return channel == 'Q' ? -1.05 * x * x + 0.03 * x : -0.9 * x * x;
        }

        /// <summary>The open-loop drive set by the ALC modulator offset DAC (dB).</summary>
        public double OpenLoopDrive_dB() => 0.01 * ((Latches.TryGetValue("RF: ALC_MOD_OFFSET_DAC", out double d) ? d : 2048) - 2048) - 1.2;

        /// <summary>The tones the I/Q channel puts out: (RF frequency, baseband frequency, channel 'I', 'Q' or 'B' for both, share of the power).</summary>
        private IEnumerable<Tuple<double, double, char, double>> IqTones()
        {
            double fc = Frequency_Hz, off = ArbOffset_Hz;
            if (Settings.TryGetValue(ArbToneKey, out string tone))
            {
                string[] v = Args(tone);
                char ch = v[0].Trim().ToUpperInvariant().StartsWith("Q") ? 'Q' : 'I';
                double f = Num(v[1]);
                yield return Tuple.Create(fc + off + f, f, ch, 0.5);
                yield return Tuple.Create(fc + off - f, f, ch, 0.5);
            }
            else if (Settings.ContainsKey(ArbTableKey))
                yield return Tuple.Create(fc + off, off, 'B', 1.0);
            else
                yield return Tuple.Create(fc, 0.0, 'B', 1.0);
        }

        /// <summary>The open-loop level above the set amplitude (dB): drive, RF chain, baseband path and channel corrections.</summary>
        public double OpenLoopTerm_dB()
        {
            double sum = 0;
            foreach (var t in IqTones())
            {
                double bb = t.Item3 == 'B' ? (BasebandResponse_dB('I', t.Item2) + BasebandResponse_dB('Q', t.Item2)) / 2 : BasebandResponse_dB(t.Item3, t.Item2);
                double dB = RfChainResponse_dB(t.Item1) + bb;
                if (ChannelCorrectionOn) dB += BasebandCorrection_dB(t.Item3, t.Item2) + RfCorrection_dB(t.Item1);
                sum += t.Item4 * Math.Pow(10, dB / 10);
            }
            return OpenLoopDrive_dB() + 10 * Math.Log10(sum);
        }

        private static double Interpolate(List<double> values, double start, double step, double x)
        {
            if (values.Count == 0 || step <= 0) return 1;
            double k = Math.Max(0, Math.Min(values.Count - 1, (x - start) / step));
            int i = Math.Min(values.Count - 2, (int)Math.Floor(k));
            if (i < 0) return values[0];
            return values[i] + (values[i + 1] - values[i]) * (k - i);
        }

        private static double RatioDb(double magnitude) => magnitude > 0 ? 20 * Math.Log10(magnitude) : -100;

        /// <summary>The baseband channel correction (dB) at a baseband frequency for the I, Q or both ('B') paths.</summary>
        public double BasebandCorrection_dB(char channel, double frequency_Hz)
        {
            if (channel == 'B') return (BasebandCorrection_dB('I', frequency_Hz) + BasebandCorrection_dB('Q', frequency_Hz)) / 2;
            List<double> index = GetArray("BB: IQ FLATNESS INDEX");
            if (index.Count < 3) return 0;
            return RatioDb(Interpolate(GetArray("BB: " + channel + " FLATNESS MAGNITUDE"), index[0] * 1e3, index[2] * 1e3, Math.Abs(frequency_Hz)));
        }

        /// <summary>The RF flatness row that serves a carrier frequency: the first band whose upper edge is above it.</summary>
        public int RfFlatnessRow(double carrier_Hz)
        {
            List<double> bands = GetArray("BB: RF FLATNESS BANDS FREQ KHZ");
            for (int row = 0; row < bands.Count; row++)
                if (carrier_Hz < bands[row] * 1e3) return row;
            return Math.Max(0, bands.Count - 1);
        }

        /// <summary>The RF flatness magnitude array in use: the firmware's generation and the attenuator state pick it.</summary>
        public string RfFlatnessMagnitudeArray(int row)
        {
            string n = row.ToString(CultureInfo.InvariantCulture);
            if (!FirmwareAtLeast(1, 10)) return "BB: RF FLATNESS MAGNITUDE " + n;
            string step = Setting(AttenBypassKey, "0") == "1" ? "BYPASS" : Num(Setting(AttenKey, "5")) == 0 ? "0DB" : "5DB";
            return "BB: RF FLATNESS " + step + " MAGNITUDE " + n;
        }

        /// <summary>The RF flatness correction (dB) at an RF frequency, from the row of the present carrier.</summary>
        public double RfCorrection_dB(double rf_Hz)
        {
            int row = RfFlatnessRow(Frequency_Hz);
            List<double> index = GetArray("BB: RF FLATNESS INDEX " + row.ToString(CultureInfo.InvariantCulture));
            if (index.Count < 3) return 0;
            return RatioDb(Interpolate(GetArray(RfFlatnessMagnitudeArray(row)), index[0] * 1e3, index[2] * 1e3, rf_Hz));
        }

        /// <summary>True when the firmware revision ("B.01.05") is at least major.minor.</summary>
        public bool FirmwareAtLeast(int major, int minor)
        {
            string[] p = (FirmwareRevision ?? "").Split('.');
            int a = p.Length > 1 && int.TryParse(p[1], out int x) ? x : 0;
            int b = p.Length > 2 && int.TryParse(p[2], out int y) ? y : 0;
            return a > major || (a == major && b >= minor);
        }

        /// <summary>The RF is on inside the ALC loop: the output is on, or the RF-off line is held released.</summary>
        public bool AlcRfOn => RFState || (Latches.TryGetValue("RF: ALC_RF_OFF_L", out double l) && l != 0);

        /// <summary>The level (dBm) at the ALC detector: the set amplitude, plus the open-loop term while the loop is open.</summary>
        public double AlcDetectorLevel_dBm() => Amplitude_dBm + (AlcOpenLoop ? OpenLoopTerm_dB() : 0);

        /// <summary>The ALC log detector's voltage (V); 0.2 V with the RF off.</summary>
        public double AlcLogDetector_V()
        {
            if (!AlcRfOn) return 0.2;
            double f = Frequency_Hz / 1e9;
            return 1.6 + 0.02 * f + (0.0095 + 0.00015 * f) * AlcDetectorLevel_dBm();
        }

        /// <summary>The ALC loop integrator's voltage (V): 1 V per dB of open-loop level above the set amplitude, +-10 V.</summary>
        public double AlcLoopIntegrator_V()
        {
            if (!AlcRfOn) return -10;
            return Math.Max(-10, Math.Min(10, OpenLoopTerm_dB()));
        }
    }
}
