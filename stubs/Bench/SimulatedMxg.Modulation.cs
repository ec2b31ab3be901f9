// Stand-in for the MXG's modulation hardware (AM path through the ALC, FM out-of-band paths of the synthesizer loops,
// LF output, external modulation inputs) and its RF board identity, part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The modulation model.
    /// <para>AM: with AM on, the ALC reference is scaled by the AM path:
    /// pre = x * s + offset / 32768 + AmPreError, where x is the DDS signal (DC: cos of DDS0_PHASE, scaled by
    /// AM1_PATH_SCALE / 32768 plus AM1_PATH_OFFSET / 32768, selected by AM1_PATH_SEL 4 with DDS0_FREQ 0), s the signed
    /// AM_CAL_SCALE / 32768 and offset the signed AM_CAL_OFFSET; then g = ALC_AM_INPUT_GAIN_DAC / 4096. Linear AM scales
    /// the leveled amplitude by 1 + K g pre + AmPostError; exponential AM adds 20 log(1 + AmPostError) + Kexp g pre dB.
    /// The level DAC (ALC_REF_DAC, on microwave models MW: ALC_LVL_DAC) is the ALC loop's reference. Turning AM on or off, the firmware loads the level DAC
    /// (the ALC reference for the set amplitude plus, with AM on, the post offset), the pre offset and the gain DACs from
    /// the AM cal arrays.</para>
    /// <para>FM: each synthesizer loop (fractional-N, sum) has an out-of-band gain register (DIAG:FMWR:TEST 3106 / 3107, kept
    /// by the synthesizer's firmware test command);
    /// the gain the loop needs for a reference deviation W is FmFrnSens(f) W (FmSumSens(f) W), f the loop's VCO frequency,
    /// W taken from the sum accelerator (3105 = W / 2.4999808e7 / 2; the fractional-N's output share is W / 16 unless the
    /// wide-FM bit 0x2000 of SYNTH_LOOP_GAIN is set). A loop's ratio r = applied / needed gain, falling by FmRateRolloff per
    /// MHz of modulation rate. DC FM (FM_CAL_OFFSET / 32767 of W) moves each loop's tune voltage ABUS node by Kv W (1 - r);
    /// internal FM (FM:STAT, rate FM:INT:FUNC1:FREQ) gives the output the deviation D = W_out r_frn r_sum, the carrier
    /// line falls to |J0(D / rate)| and the sidebands n rate away carry |Jn|. A single-loop synthesizer (microwave, no UNX/UNY)
    /// has no fractional-N loop in the FM path: D = W r_sum, W as in wide FM. Band select 10 (RF), 11 or 14 (microwave low band) puts the synthesizer on the output.</para>
    /// <para>LF output: the ABUS node "RF: LFOUT" reads LfOutFullScale_V * LfOutGainError * code / 32768 + LfOutOffsetError_V
    /// for the signed LFOUT_CAL_OFFSET code.</para>
    /// <para>External inputs: EXTn_CAL_DATA reads the input's ADC (counts): round((Vin 16384 / 1.1 G[z] + Off[z]) scale + offset)
    /// for the path MOD_PATH_LATCH selects (low byte EXT1, high byte EXT2, inverted on all but prototype boards; bits 0-1:
    /// 2 = 50 ohm, 1 = 600 ohm, 0 = 1 Mohm; bit 5: the +1 V cal signal, else ground).</para>
    /// </summary>
    public partial class SimulatedMxg
    {
        private static int Signed16(double raw)
        {
            int v = (int)raw & 0xFFFF;
            return v >= 32768 ? v - 65536 : v;
        }

        // ---------- RF board ----------
        public string RfBoardSerial = "MY49120815";
        public int RfBoardRevision = 1;
        /// <summary>The first MOAB boards (serial digits 3-6 below 1131) drive the modulation path latch with the other polarity.</summary>
        public bool IsMoabProto => int.TryParse(RfBoardSerial.Substring(2, 4), out int sn) && sn < 1131;

        // ---------- AM ----------
        public bool AmOn;
        public string AmType = "LIN";
        public double AmDepth_pct = 0.1, AmExpDepth_dB = 0;
        /// <summary>Offset ahead of the AM gain DACs (fraction of full scale) and after them (fraction of the level).</summary>
        public double AmPreError = 0.0061, AmPostError = 0.0042;
        /// <summary>AM sensitivity at full gain: linear (fraction per unit), exponential (dB per unit).</summary>
        public double AmLinGain = 2.08, AmExpGain_dB = 41.2;

        private int AmIndex => 2 * ((Frequency_Hz > 3.2e9 ? 2 : 1) - 1) + ((AmType == "EXP" ? 2 : 1) - 1);

        private void ApplyAmCals()
        {
            int i = AmIndex;
            double level = Math.Round(AlcRefForPower(AlcTarget_dBm));
            AlcRefOverride = AmOn ? level + CalElement("RF: ALC AM MOD OFFSET POST ALC GAIN", i, 0) : double.NaN;
            Latches[AlcRefLatch] = AmOn ? AlcRefOverride : level;
            double pre = CalElement("RF: ALC AM MOD OFFSET PRE ALC GAIN", i, 0);
            Latches["RF: AM_CAL_OFFSET"] = pre < 0 ? pre + 65536 : pre;
            double gain = CalElement("RF: ALC AM MOD GAIN", i, 0.2);
            int alc = (int)Math.Ceiling(4096 * gain);
            Latches["RF: ALC_AM_INPUT_GAIN_DAC"] = alc;
            Latches["RF: AM_CAL_SCALE"] = 65536 - Math.Round(32768 * (1.0 - (alc / 4096.0 - gain)));
        }

        /// <summary>The AM term of the output level (dB); 0 with AM off.</summary>
        public double AmTerm_dB()
        {
            if (!AmOn || !ModulationState) return 0;
            double x = 0;
            if (Latch("RF: AM1_PATH_SEL", 0) == 4 && Latch("RF: DDS0_OUT_SEL", 0) == 1 && Latch("RF: DDS0_FREQ", 0) == 0)
                x = Math.Cos(2 * Math.PI * Latch("RF: DDS0_PHASE", 0) / 65536) * Latch("RF: AM1_PATH_SCALE", 32768) / 32768
                    + Signed16(Latch("RF: AM1_PATH_OFFSET", 0)) / 32768.0;
            double s = Signed16(Latch("RF: AM_CAL_SCALE", 0)) / 32768.0;
            double pre = x * s + Signed16(Latch("RF: AM_CAL_OFFSET", 0)) / 32768.0 + AmPreError;
            double g = Latch("RF: ALC_AM_INPUT_GAIN_DAC", 0) / 4096.0;
            if (AmType == "EXP")
                return 20 * Math.Log10(1 + AmPostError) + AmExpGain_dB * g * pre;
            return 20 * Math.Log10(Math.Max(1e-10, 1 + AmLinGain * g * pre + AmPostError));
        }

        // ---------- FM ----------
        public bool FmOn;
        public double FmRate_Hz = 400e3, FmDeviation_Hz = 1e3;
        public double FracnFreq_Hz = 1e9;
        /// <summary>Gain needed per Hz of reference deviation by the fractional-N loop at its VCO frequency.</summary>
        public Func<double, double> FmFrnSens = f => 5.0e-9 * (1 + 0.4 * (f - 1.0e9) / 0.875e9);
        /// <summary>Gain needed per Hz of reference deviation by the sum loop at its VCO frequency.</summary>
        public Func<double, double> FmSumSens = f => 4.0e-9 * (1 + 0.25 * (f - 3e9) / 2.2e9);
        /// <summary>Fall of the out-of-band paths' response per MHz of modulation rate.</summary>
        public double FmRateRolloff = 0.01;
        /// <summary>Tune voltage change (V) per Hz of deviation the loop must pull back.</summary>
        public double FrnKv = 1 / 40e6, SumKv = 1 / 100e6;

        /// <summary>A firmware test register (DIAG:FMWR:TEST code): 3105 sum accelerator, 3106 fractional-N, 3107 sum out-of-band gain.</summary>
        public double FmRegister(int code) =>
            Settings.TryGetValue("FMWR:" + code.ToString(CultureInfo.InvariantCulture), out string v) ? Num(v) : 0;

        private double FmReferenceDeviation => FmRegister(3105) * 2 * 2.4999808e7;
        /// <summary>A single-loop synthesizer (microwave model without UNX/UNY): no fractional-N loop, the sum loop carries all of W.</summary>
        private bool SingleLoop => IsUwave && !(Options ?? "").ToUpperInvariant().Split(',').Any(o => o == "UNX" || o == "UNY");
        private bool WideFm => SingleLoop || ((int)Latch("RF: SYNTH_LOOP_GAIN", 0) & 0x2000) != 0;

        private double FmRatio(double applied, double sens, double w, double rate)
        {
            double need = sens * w;
            return need > 0 ? applied / need * (1 - FmRateRolloff * rate / 1e6) : 0;
        }

        public double FrnRatio(double rate) => FmRatio(FmRegister(3106), FmFrnSens(FracnFreq_Hz), FmReferenceDeviation, rate);
        public double SumRatio(double rate) => FmRatio(FmRegister(3107), FmSumSens(SynthFreq_Hz), WideFm ? FmReferenceDeviation : FmReferenceDeviation / 16, rate);

        /// <summary>The deviation at the output (Hz) for internal FM.</summary>
        public double FmOutputDeviation_Hz()
        {
            double w = WideFm ? FmReferenceDeviation : FmReferenceDeviation / 16;
            return w * (SingleLoop ? 1 : FrnRatio(FmRate_Hz)) * SumRatio(FmRate_Hz);
        }

        private double DcFmFraction => Signed16(Latch("RF: FM_CAL_OFFSET", 0)) / 32767.0;

        /// <summary>The fractional-N tune voltage's move (V) under DC FM.</summary>
        public double FrnFmShift_V() => FrnKv * FmReferenceDeviation * (1 - FrnRatio(0)) * DcFmFraction;
        /// <summary>The sum loop integrator's move (V) under DC FM.</summary>
        public double SumFmShift_V() => SumKv * (WideFm ? FmReferenceDeviation : FmReferenceDeviation / 16) * (1 - SumRatio(0)) * DcFmFraction;

        private bool FmActive => FmOn && ModulationState && FmRegister(3105) > 0;

        /// <summary>Bessel function of the first kind, order n (series).</summary>
        public static double BesselJ(int n, double x)
        {
            double term = Math.Pow(x / 2, n), sum = 0;
            for (int k = 1; k <= n; k++) term /= k;
            for (int k = 0; k < 60; k++)
            {
                sum += term;
                term *= -(x / 2) * (x / 2) / ((k + 1) * (k + 1 + n));
            }
            return sum;
        }

        private static double Db(double ratio) => 20 * Math.Log10(Math.Max(1e-12, Math.Abs(ratio)));

        // ---------- LF output ----------
        public double LfOutFullScale_V = 11.0, LfOutGainError = 1.04, LfOutOffsetError_V = 0.06;

        public double LfOut_V() => LfOutFullScale_V * LfOutGainError * Signed16(Latch("RF: LFOUT_CAL_OFFSET", 0)) / 32768 + LfOutOffsetError_V;

        // ---------- external modulation inputs ----------
        /// <summary>Per input (EXT1, EXT2) and path (50 ohm, 600 ohm, 1 Mohm): the ADC offset (counts) and gain.</summary>
        public double[][] ExtOffsetError = { new double[] { 37, -52, 18 }, new double[] { -24, 61, -9 } };
        public double[][] ExtGainError = { new double[] { 1.012, 0.987, 1.021 }, new double[] { 0.991, 1.017, 1.006 } };
        /// <summary>The +1 V cal signal as it really is (V).</summary>
        public double ExtCalSignal_V = 0.990;

        public double ExtCalData(int input)
        {
            int path = (int)Latch("RF: MOD_PATH_LATCH", 0) & 0xFFFF;
            if (!IsMoabProto) path = ~path & 0xFFFF;
            int bits = input == 1 ? path & 0xFF : (path >> 8) & 0xFF;
            int z = (bits & 3) == 2 ? 0 : (bits & 3) == 1 ? 1 : 2;
            double vin = (bits & 0x20) != 0 ? ExtCalSignal_V : 0;
            double counts = vin * 16384 / 1.1 * ExtGainError[input - 1][z] + ExtOffsetError[input - 1][z];
            string n = "RF: EXT" + input.ToString(CultureInfo.InvariantCulture);
            double data = Math.Round(counts * Latch(n + "_CAL_SCALE", 32768) / 32768 + Signed16(Latch(n + "_CAL_OFFSET", 0)));
            data = Math.Max(-32768, Math.Min(32767, data));
            return data < 0 ? data + 65536 : data;
        }

        // ---------- registration ----------
        private static readonly bool sModulation =
            // AM
            DefineArray("RF: ALC AM MOD GAIN", 0.2, 0.07, 0.2, 0.07, 1.0) &&
            DefineArray("RF: ALC AM MOD OFFSET POST ALC GAIN", 4, 0.0) &&
            DefineArray("RF: ALC AM MOD OFFSET PRE ALC GAIN", 5, 0.0) &&
            DefineLatch("RF: AM1_PATH_SCALE", 32768) &&
            OnReset(m => { m.AmOn = false; m.AmType = "LIN"; m.Latches.Remove(m.AlcRefLatch); }) &&
            AddPowerTerm(m => m.AmTerm_dB()) &&
            // FM
            // one element per "RF: SYNTH SUM FREQ" (12) and "RF: SYNTH FRN FREQ" (8) point
            DefineArray("RF: SYNTH SUM FM OB GAIN", 12, 4.5e-9) &&
            DefineArray("RF: SYNTH FRN FM OB GAIN", 8, 6.0e-9) &&
            DefineArray("RF: SYNTH MISC", 16, 1.0) &&
            DefineLatch("RF: SYNTH_LOOP_GAIN", 0x0005) &&
            DefineLatch("RF: INT_CONDITION", 0xF8) &&
            OnReset(m => m.FmOn = false) &&
            OnLatchWrite((m, name) => { if (name.Equals("RF: RF_BAND_SEL", StringComparison.OrdinalIgnoreCase) && new[] { 10.0, 11.0, 14.0 }.Contains(m.Latches[name])) m.Frequency_Hz = m.SynthFreq_Hz; }) &&
            AddPowerTerm(m => m.FmActive ? Db(BesselJ(0, m.FmOutputDeviation_Hz() / m.FmRate_Hz)) : 0) &&
            AddTones(m =>
            {
                var tones = new List<KeyValuePair<double, double>>();
                if (!m.FmActive || !m.RFState) return tones;
                double beta = m.FmOutputDeviation_Hz() / m.FmRate_Hz, p = m.Amplitude_dBm;
                for (int n = 1; n <= 8; n++)
                {
                    double level = p + Db(BesselJ(n, beta));
                    tones.Add(new KeyValuePair<double, double>(m.Frequency_Hz + n * m.FmRate_Hz, level));
                    tones.Add(new KeyValuePair<double, double>(m.Frequency_Hz - n * m.FmRate_Hz, level));
                }
                return tones;
            }) &&
            // LF output and external inputs
            DefineArray("RF: LFOUT GAIN", 1.0) &&
            DefineArray("RF: LFOUT OFFSET", 0.0) &&
            DefineArray("RF: LFOUT MAX AMPL", 5.0) &&
            DefineAbus("RF: LFOUT", 1, m => m.LfOut_V()) &&
            DefineArray("RF: EXT1 OFFSET", 3, 0.0) &&
            DefineArray("RF: EXT2 OFFSET", 3, 0.0) &&
            DefineArray("RF: EXT1 GAIN", 3, 16384) &&
            DefineArray("RF: EXT2 GAIN", 3, 16384) &&
            DefineLatch("RF: SYNTH_PRESTO_00", 0x001B) &&
            DefineAbus("RF: EXT_POS_1VP", 0, m => m.ExtCalSignal_V) &&
            DefineLatchReader("RF: EXT1_CAL_DATA", m => m.ExtCalData(1)) &&
            DefineLatchReader("RF: EXT2_CAL_DATA", m => m.ExtCalData(2)) &&
            Extend(m =>
            {
                // the AM mid-vernier delta (dB) over the frequencies of "RF: RF CHAIN INDEX" (kHz), whatever its length
                List<double> index = m.CalArrays.TryGetValue("RF: RF CHAIN INDEX", out List<double> chain) ? chain : new List<double>();
                m.CalArrays["RF: ALC AM MIDV DELTA"] = index.Select(f => -2.0 - 0.1 * f / 1e6).ToList();
                m.StoredArrays["RF: ALC AM MIDV DELTA"] = index.Select(f => -2.0 - 0.1 * f / 1e6).ToList();
                // the microwave attenuator's 0 dB step error (dB) over "MW: RF CHAIN INDEX"
                List<double> mwIndex = m.CalArrays.TryGetValue("MW: RF CHAIN INDEX", out List<double> mwChain) ? mwChain : new List<double>();
                m.CalArrays["MW: ATTEN 0DB"] = mwIndex.Select(f => 0.3 + 0.02 * f / 1e6).ToList();
                m.StoredArrays["MW: ATTEN 0DB"] = mwIndex.Select(f => 0.3 + 0.02 * f / 1e6).ToList();
                m.On("DIAGnostic:INFOrmation:BOARD:SERial", null, a => "\"" + m.RfBoardSerial + "\"");
                m.On("DIAGnostic:INFOrmation:BOARD:REVision", null, a => m.RfBoardRevision.ToString(CultureInfo.InvariantCulture));
                m.On("[SOURce]:AM[:STATe]", a => { m.AmOn = Bool(a); m.ApplyAmCals(); }, a => m.AmOn ? "1" : "0");
                m.On("[SOURce]:AM:TYPE", a => { m.AmType = a.Trim().ToUpperInvariant().StartsWith("EXP") ? "EXP" : "LIN"; m.ApplyAmCals(); }, a => m.AmType);
                m.On("[SOURce]:AM[:DEPTh][:LINear]", a => m.AmDepth_pct = Num(a), a => Fmt(m.AmDepth_pct));
                m.On("[SOURce]:AM[:DEPTh]:EXPonential", a => m.AmExpDepth_dB = Num(a.Split(' ')[0]), a => Fmt(m.AmExpDepth_dB));
                m.On("[SOURce]:FM[:STATe]", a => m.FmOn = Bool(a), a => m.FmOn ? "1" : "0");
                m.On("[SOURce]:FM[:DEViation]", a => m.FmDeviation_Hz = Num(a), a => Fmt(m.FmDeviation_Hz));
                m.On("[SOURce]:FM:INTernal:FUNCtion:FREQuency", a => m.FmRate_Hz = Num(a), a => Fmt(m.FmRate_Hz));
                m.On("DIAGnostic:FRACN:FREQuency", a => m.FracnFreq_Hz = Num(a), a => Fmt(m.FracnFreq_Hz));
            });
    }
}
