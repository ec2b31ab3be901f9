// Stand-in for the MXG's I/Q modulator section (baseband DC path, modulator DACs, external I/Q input and output paths,
// LO prelevel and VBLO drive) and its baseband ABUS nodes: part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The I/Q modulator model.
    /// <para>
    /// Baseband DC: with digital modulation on ("DM:STAT") and the I/Q adjustments on ("DM:IQAD:STAT"), the baseband
    /// holds the DC vector (I, Q) = ("DM:IQAD:IOFF", "DM:IQAD:QOFF") / 100 of full scale, unless the ARB path is disabled
    /// (latch "BB: IQ_ARB_MOD_DISABLE"). The baseband generator scales I by (1 + r) and Q by (1 - r), r the I/Q gain ratio
    /// ("DIAG:BBG:CAL:GAIN RATIO,r"). The modulator has, at the carrier frequency f, a gain imbalance g(f), a quadrature
    /// error phi(f) and DC offsets dI(f), dQ(f); the quadrature DAC adds 2 urad per count from mid-scale, the I and Q
    /// offset DACs ("BB: SPIT_I|Q_OFFSET_DAC") 1e-6 of full scale per count. The output vector is
    /// (1 + g/2)(I' + dI) + (1 - g/2)(Q' + dQ) e^(j(pi/2 + phi)).
    /// While the baseband DC path is on (and the ARB does not play), the ALC loop integrator ("RF: ALC_LOOP_INT") reads
    /// the modulator offset DAC's distance from its null plus 1 V per dB of the output vector's power against half
    /// full scale.
    /// </para>
    /// <para>
    /// Baseband ABUS nodes (all referred to the I/Q analog common, which sits at 2.5 V): "BB: ACOM_IQ" (2.5 V),
    /// "BB: +2V5R" (2.5 V above it), the internal I and Q channels "BB: ADC_INT_I|Q" (0.7 V per full scale through the
    /// I/Q gain DACs' gain (code + 384) / 1407 with a small non-linearity, plus the offset DAC at 5 uV per count, plus
    /// the external input path: the calibration DAC's 50 uV per count from mid-scale and the input offset through the
    /// step attenuator (1 dB per step), plus the fine DAC's 60 uV per count after it, halved), the external outputs
    /// "BB: ADC_EXT_I|Q" and their complements "_BAR" (1 V per full scale times the BBG channel gain, plus the
    /// common-mode DAC at 100 uV per count, 6.25 uV per count in fine mode, plus the polarity offset DAC at 200 uV
    /// per count; the complements also move by the same step per count of their own common-mode DACs from 8192,
    /// "BB: IQ_EXT_IN_IQ_CAL_DAC" for I bar and "BB: IQ_EXT_Q_BAR_CM_DAC" for Q bar), and the LO detectors
    /// "BB: ABUS_PRE_LEVEL_DET" (1.25 V falling 0.55 V per unit LO drive) and
    /// "BB: ABUS_LO_DET" (0.4 V per unit LO drive); the LO drive is the prelevel DAC / 32768 times the LO chain's gain,
    /// none while the synthesizer's multiplier filter is set to its null (latch value 41).
    /// </para>
    /// <para>
    /// At a preset the firmware sets the baseband routing latches back to their defaults and the gain ratio to 0.
    /// </para>
    /// <para>
    /// VBLO: each tone the ARB plays makes distortion products at 2 and 3 times its offset on either side of the carrier,
    /// -88 dBc for a full-scale tone at the frequency's optimum VBLO DAC, growing with the square of the distance from
    /// it (2500 counts doubling them) and with the cube of the tone's share of the signal. The VBLO DAC is the latch
    /// "BB: VBLO_DAC" when written, otherwise the "BB: IQ VBLO" array at the carrier.
    /// </para>
    /// </summary>
    public partial class SimulatedMxg
    {
        public bool DigitalModulationOn;
        public bool IqAdjustmentOn;
        public double IqAdjustmentI_pct, IqAdjustmentQ_pct;
        public string CalIqType = "FULL";
        /// <summary>The user I/Q calibration's frequency range (Hz); NaN: the instrument's full range.</summary>
        public double CalIqStart_Hz = double.NaN, CalIqStop_Hz = double.NaN;
        public string OptimizationPath = "RFO";
        public double BbgGainRatio, BbgGainI = 1, BbgGainQ = 1, BbgGainOverall = 1;
        public const double BbgRmsGain = 0.9;
        /// <summary>A fault for error-path runs: loss in the LO chain ahead of the modulator (dB); 0 on a healthy instrument.</summary>
        public double LoChainLoss_dB;
        /// <summary>Factory copies of the calibration arrays (the NVRAM the factory restore reads).</summary>
        public readonly Dictionary<string, List<double>> FactoryArrays = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);

        // ---- the modulator's hardware errors (a healthy instrument before its I/Q calibration) ----
        public static double QuadError_rad(double f) => 0.012 + 0.008 * f / 6e9;
        public static double GainImbalance(double f) => 0.015 - 0.004 * f / 6e9;
        public static double IOffsetError(double f) => 0.004 + 0.002 * Math.Sin(2 * Math.PI * f / 2.1e9);
        public static double QOffsetError(double f) => -0.003 + 0.0015 * Math.Cos(2 * Math.PI * f / 1.7e9);
        public static double VbloOptimum(double f) => 44000 + 1.5e-6 * f;
        public static double LoChainGain(double f) => 1.05 - 0.04e-9 * f;
        public const double InternalOffsetI_V = 0.011, InternalOffsetQ_V = -0.008;
        public const double ExtInOffsetI_V = 0.004, ExtInOffsetQ_V = -0.003;
        public const double ExtOutOffsetI_V = 0.012, ExtOutOffsetQ_V = -0.009, ExtOutQGainError = 1.018;

        private static double GainDacLinearity(double code, double phase) => 1 + 0.010 * Math.Sin(Math.PI * code / 1023 + phase);
        private static double GainDac(double code, double phase) => (code + 384) / 1407 * GainDacLinearity(code, phase);

        /// <summary>The baseband routing latches the firmware sets back to their defaults at a preset.</summary>
        private static readonly string[] sBasebandRouting =
        {
            "BB: IQ_ARB_MOD_DISABLE", "BB: IQ_EXT_IN_MOD_DISABLE", "BB: IQ_EXT_IN_ENABLE", "BB: IQ_EXT_IN_STEP_ATTEN_I",
            "BB: IQ_EXT_IN_STEP_ATTEN_Q", "BB: IQ_CM_DAC_FINE_ENABLE", "RF: SYNTH_MULT_FILTER"
        };

        private static readonly bool sIqModulator =
            DefineArray("BB: ADC OFFSET", 2, -2.5) &&
            DefineArray("BB: ADC GAIN", 2, 1.0) &&
            DefineArray("RF: RF BANDCROSS", 0, 0, 5000, 0, 0) &&
            DefineArray("BB: IQ I GAIN DAC LINEARITY", 1024, 1.0) &&
            DefineArray("BB: IQ Q GAIN DAC LINEARITY", 1024, 1.0) &&
            DefineArray("BB: IQ EXT IN I ATTEN GAIN", 9, 1.0) &&
            DefineArray("BB: IQ EXT IN Q ATTEN GAIN", 9, 1.0) &&
            DefineArray("BB: IQ EXT IN FINE DAC SENS", 2, 1500.0) &&
            DefineArray("BB: IQ EXT IN FINE DAC ZERO", 2, 8192.0) &&
            DefineArray("BB: IQ EXT IN ATTEN FS CORR", 0.167) &&
            DefineArray("BB: IQ EXT IN GAIN IMB", 0.0) &&
            DefineArray("BB: IQ I OFFSET EXT IN", 0.0) &&
            DefineArray("BB: IQ Q OFFSET EXT IN", 0.0) &&
            DefineArray("BB: IQ I OFFSET SUM", 0.0) &&
            DefineArray("BB: IQ Q OFFSET SUM", 0.0) &&
            DefineArray("BB: IQ GAIN IMB SUM", 0.0) &&
            DefineArray("BB: IQ I OFFSET EXT OUT CM", 32768, 32768, 8192) &&
            DefineArray("BB: IQ Q OFFSET EXT OUT CM", 32768, 32768, 8192) &&
            DefineArray("BB: IQ GAIN IMB EXT OUT", 0.0) &&
            DefineArray("BB: IQ IMPAIRMENT SCALING", 15, 1.0) &&
            DefineArray("BB: IQ EXT OUT FINE OFFSET GAIN", 2, 1.0) &&
            DefineArray("BB: IQ I SPITFIRE EXT OFST SENS", 0.0) &&
            DefineArray("BB: IQ Q SPITFIRE EXT OFST SENS", 0.0) &&
            DefineArray("BB: IQ SKEW CORRECTION", 0.0) &&
            DefineLatch("BB: QUAD_DAC", 32768) &&
            DefineLatch("BB: SPIT_I_OFFSET_DAC", 32768) &&
            DefineLatch("BB: SPIT_Q_OFFSET_DAC", 32768) &&
            DefineLatch("BB: IQ_Q_GAIN_DAC", 1023) &&
            DefineLatch("BB: ARB_I_DATA", 0) &&
            DefineLatch("BB: PRE_LEVEL_REF_DAC", 32767) &&
            DefineLatch("BB: IQ_ARB_MOD_DISABLE", 0) &&
            DefineLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0) &&
            DefineLatch("BB: IQ_EXT_IN_ENABLE", 1) &&
            DefineLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192) &&
            DefineLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", 8192) &&
            DefineLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", 8192) &&
            DefineLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0) &&
            DefineLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0) &&
            DefineLatch("BB: IQ_EXT_I_CM_DAC", 32768) &&
            DefineLatch("BB: IQ_EXT_Q_CM_DAC", 32768) &&
            DefineLatch("BB: IQ_I_OFFSET_DAC", 0) &&
            DefineLatch("BB: IQ_Q_OFFSET_DAC", 0) &&
            DefineLatch("BB: IQ_I_OFFSET_POLARITY", 0) &&
            DefineLatch("BB: IQ_Q_OFFSET_POLARITY", 0) &&
            DefineLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0) &&
            DefineLatchReader("RF: ALC_REF_DAC", m => m.Latches.TryGetValue("RF: ALC_REF_DAC", out double v) ? v : Math.Round(m.AlcRefForPower(m.Amplitude_dBm))) &&
            DefineLatch("RF: ALC_MOD_GAIN_DAC", 2048) &&
            DefineLatch("RF: SYNTH_MULT_FILTER", 3) &&
            DefineAbus("BB: ACOM_IQ", 0, m => 2.5) &&
            DefineAbus("BB: +2V5R", 0, m => 5.0) &&
            DefineAbus("BB: ADC_INT_I", 0, m => 2.5 + m.InternalChannel_V(true)) &&
            DefineAbus("BB: ADC_INT_Q", 1, m => 2.5 + m.InternalChannel_V(false)) &&
            DefineAbus("BB: ADC_EXT_I", 0, m => 2.5 + m.ExternalOutput_V(true, false)) &&
            DefineAbus("BB: ADC_EXT_Q", 1, m => 2.5 + m.ExternalOutput_V(false, false)) &&
            DefineAbus("BB: ADC_EXT_I_BAR", 0, m => 2.5 + m.ExternalOutput_V(true, true)) &&
            DefineAbus("BB: ADC_EXT_Q_BAR", 1, m => 2.5 + m.ExternalOutput_V(false, true)) &&
            DefineAbus("BB: ABUS_PRE_LEVEL_DET", 0, m => 2.5 + 1.25 - 0.55 * m.LoDrive()) &&
            DefineAbus("BB: ABUS_LO_DET", 1, m => 2.5 + 0.4 * m.LoDrive()) &&
            AddTones(m => m.VbloDistortionTones()) &&
            OnReset(m =>
            {
                m.DigitalModulationOn = false;
                m.IqAdjustmentOn = false;
                m.IqAdjustmentI_pct = m.IqAdjustmentQ_pct = 0;
                m.OptimizationPath = "RFO";
                m.BbgGainRatio = 0;
                m.Latches.Remove("BB: VBLO_DAC");
                foreach (string routing in sBasebandRouting) m.Latches[routing] = DefaultLatches[routing];
            }) &&
            Extend(m =>
            {
                foreach (var kv in m.CalArrays) m.FactoryArrays[kv.Key] = kv.Value.ToList();
                m.On("[SOURce]:DM[:STATe]", a => m.DigitalModulationOn = Bool(a), a => m.DigitalModulationOn ? "1" : "0");
                m.On("[SOURce]:DM:IQADjustment[:STATe]", a => m.IqAdjustmentOn = Bool(a), a => m.IqAdjustmentOn ? "1" : "0");
                m.On("[SOURce]:DM:IQADjustment:IOFFset", a => m.SetIqAdjustment(Num(a), m.IqAdjustmentQ_pct), a => Fmt(m.IqAdjustmentI_pct));
                m.On("[SOURce]:DM:IQADjustment:QOFFset", a => m.SetIqAdjustment(m.IqAdjustmentI_pct, Num(a)), a => Fmt(m.IqAdjustmentQ_pct));
                m.On("[SOURce]:DM:CORRection:OPTimization", a => m.OptimizationPath = a.Trim().ToUpperInvariant(), a => m.OptimizationPath);
                m.On("CALibration:IQ:TYPE", a => m.CalIqType = a.Trim().ToUpperInvariant(), a => m.CalIqType);
                m.On("CALibration:IQ:STARt", a => m.CalIqStart_Hz = Num(a), a => Fmt(double.IsNaN(m.CalIqStart_Hz) ? 10e6 : m.CalIqStart_Hz));
                m.On("CALibration:IQ:STOP", a => m.CalIqStop_Hz = Num(a), a => Fmt(double.IsNaN(m.CalIqStop_Hz) ? m.MaxFrequency_Hz : m.CalIqStop_Hz));
                m.On("DIAGnostic:BBG:CALibration:GAIN", a => m.SetBbgGain(Args(a)), a => Fmt(m.BbgGain(a.Trim().ToUpperInvariant())));
                m.On("SERVice:PRODuction:CALibration:DEFault", a => m.RestoreFactoryArray(Args(a)[0]), null);
            });

        private void SetIqAdjustment(double i_pct, double q_pct)
        {
            IqAdjustmentI_pct = Math.Max(-100, Math.Min(100, i_pct));
            IqAdjustmentQ_pct = Math.Max(-100, Math.Min(100, q_pct));
            Latches["BB: ARB_I_DATA"] = Math.Round(IqAdjustmentI_pct / 100 * 32767);
        }

        private void SetBbgGain(string[] v)
        {
            if (v.Length < 2)
            {
                AddError(-109, "Missing parameter;BBG gain");
                return;
            }
            double x = Num(v[1]);
            switch (v[0].ToUpperInvariant())
            {
                case "RATIO": BbgGainRatio = x; break;
                case "I": BbgGainI = x; break;
                case "Q": BbgGainQ = x; break;
                case "GAIN": BbgGainOverall = x; break;
                default: AddError(-224, "Illegal parameter value;BBG gain " + v[0]); break;
            }
        }

        private double BbgGain(string which)
        {
            switch (which)
            {
                case "RATIO": return BbgGainRatio;
                case "I": return BbgGainI;
                case "Q": return BbgGainQ;
                case "GAIN": return BbgGainOverall;
                case "RMSG": return BbgRmsGain;
                default:
                    AddError(-224, "Illegal parameter value;BBG gain " + which);
                    return 0;
            }
        }

        /// <summary>Overwrites a working and stored calibration array with its factory copy.</summary>
        private void RestoreFactoryArray(string name)
        {
            if (!FactoryArrays.TryGetValue(name, out List<double> factory) || !CalArrays.ContainsKey(name))
            {
                AddError(-224, "Illegal parameter value;no factory cal array " + name);
                return;
            }
            CalArrays[name] = factory.ToList();
            StoredArrays[name] = factory.ToList();
            if (!WrittenArrays.Contains(name)) WrittenArrays.Add(name);
        }

        // ---------- baseband DC path and the modulator ----------

        /// <summary>True while the baseband holds the I/Q adjustment DC vector and the ARB does not play.</summary>
        public bool IqDcActive => DigitalModulationOn && IqAdjustmentOn && !ArbOn;

        private bool ArbPathEnabled => Latch("BB: IQ_ARB_MOD_DISABLE", 0) == 0;
        private bool ExtInPathEnabled => Latch("BB: IQ_EXT_IN_MOD_DISABLE", 0) == 0;

        /// <summary>The baseband DC vector (full scale 1) ahead of the baseband generator's gain ratio.</summary>
        public double BasebandI => IqAdjustmentOn && ArbPathEnabled ? IqAdjustmentI_pct / 100 : 0;
        public double BasebandQ => IqAdjustmentOn && ArbPathEnabled ? IqAdjustmentQ_pct / 100 : 0;

        public double QuadDacPhase_rad => 2e-6 * (Latch("BB: QUAD_DAC", 32768) - 32768);

        /// <summary>The modulator output's power (full-scale vector = 1) for the present DC vector, DACs and frequency.</summary>
        public double ModulatorPower()
        {
            double f = Frequency_Hz;
            double g = GainImbalance(f);
            double phi = QuadError_rad(f) + QuadDacPhase_rad;
            double i = BasebandI * (1 + BbgGainRatio) + IOffsetError(f) + 1e-6 * (Latch("BB: SPIT_I_OFFSET_DAC", 32768) - 32768);
            double q = BasebandQ * (1 - BbgGainRatio) + QOffsetError(f) + 1e-6 * (Latch("BB: SPIT_Q_OFFSET_DAC", 32768) - 32768);
            double aI = 1 + g / 2, aQ = 1 - g / 2;
            // (aI i) + (aQ q) e^(j(pi/2 + phi)) = aI i - aQ q sin(phi) + j aQ q cos(phi)
            double re = aI * i - aQ * q * Math.Sin(phi), im = aQ * q * Math.Cos(phi);
            return re * re + im * im;
        }

        /// <summary>The ALC loop integrator while the baseband DC path is on (V).</summary>
        public double IqDcLoopIntegrator_V()
        {
            double v = AlcLoopIntegrator_V() + 10 * Math.Log10(Math.Max(ModulatorPower(), 1e-6) / 0.5);
            return Math.Max(-10, Math.Min(10, v));
        }

        // ---------- baseband ABUS nodes ----------

        private static double StepAttenuator(double step) => Math.Pow(10, -Math.Max(0, Math.Min(7, step)) / 20);

        /// <summary>The internal I or Q channel (V against the analog common).</summary>
        public double InternalChannel_V(bool iChannel)
        {
            string c = iChannel ? "I" : "Q";
            double code = Latch("BB: IQ_" + c + "_GAIN_DAC", 1023);
            double signal = iChannel ? BasebandI * (1 + BbgGainRatio) : BasebandQ * (1 - BbgGainRatio);
            double v = 0.7 * GainDac(code, iChannel ? 0 : 0.3) * signal;
            v += (iChannel ? InternalOffsetI_V : InternalOffsetQ_V) + 5e-6 * (Latch("BB: SPIT_" + c + "_OFFSET_DAC", 32768) - 32768);
            if (ExtInPathEnabled)
            {
                double input = 5e-5 * (Latch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192) - 8192) + (iChannel ? ExtInOffsetI_V : ExtInOffsetQ_V);
                double att = StepAttenuator(Latch("BB: IQ_EXT_IN_STEP_ATTEN_" + c, 0)) * (iChannel ? 1 : 0.995);
                v += 0.5 * (att * input + 6e-5 * (Latch("BB: IQ_EXT_IN_" + c + "_FINE_ADJ_DAC", 8192) - 8192));
            }
            return v;
        }

        /// <summary>An external output, or its complement (V against the analog common).</summary>
        public double ExternalOutput_V(bool iChannel, bool complement)
        {
            string c = iChannel ? "I" : "Q";
            double signal = iChannel ? BbgGainI * IqAdjustmentI_pct / 100 : BbgGainQ * ExtOutQGainError * IqAdjustmentQ_pct / 100;
            if (!IqAdjustmentOn) signal = 0;
            double perCount = Latch("BB: IQ_CM_DAC_FINE_ENABLE", 0) != 0 ? 6.25e-6 : 1e-4;
            double commonMode = perCount * (Latch("BB: IQ_EXT_" + c + "_CM_DAC", 32768) - 32768) + (iChannel ? ExtOutOffsetI_V : ExtOutOffsetQ_V);
            double offset = 2e-4 * Latch("BB: IQ_" + c + "_OFFSET_DAC", 0) * (Latch("BB: IQ_" + c + "_OFFSET_POLARITY", 0) != 0 ? -1 : 1);
            if (complement) commonMode += perCount * (Latch(iChannel ? "BB: IQ_EXT_IN_IQ_CAL_DAC" : "BB: IQ_EXT_Q_BAR_CM_DAC", 8192) - 8192);
            return complement ? commonMode - signal - offset : commonMode + signal + offset;
        }

        /// <summary>The LO drive into the modulator (1 = nominal full drive).</summary>
        public double LoDrive()
        {
            if (Latch("RF: SYNTH_MULT_FILTER", 3) == 41) return 0;
            return LoChainGain(Frequency_Hz) * Math.Pow(10, -LoChainLoss_dB / 20) * Latch("BB: PRE_LEVEL_REF_DAC", 32767) / 32768;
        }

        // ---------- VBLO ----------

        /// <summary>The VBLO DAC: the latch when written, otherwise the "BB: IQ VBLO" array at the carrier.</summary>
        public double VbloDac
        {
            get
            {
                if (Latches.TryGetValue("BB: VBLO_DAC", out double v)) return v;
                List<double> index = GetArrayOrEmpty("BB: RF FREQ INDEX").Select(k => k * 1e3).ToList();
                return Interpolate(index, GetArrayOrEmpty("BB: IQ VBLO"), Frequency_Hz);
            }
        }

        private IEnumerable<KeyValuePair<double, double>> VbloDistortionTones()
        {
            if (!ArbOn || !RFState || ArbTones.Count == 0) yield break;
            double level = OutputPower_dBm() - ArbCarrierTerm_dB();
            double norm = Math.Sqrt(ArbTones.Values.Sum(a => a.Magnitude * a.Magnitude));
            double x = (VbloDac - VbloOptimum(Frequency_Hz)) / 2500;
            double d = Math.Pow(10, -88.0 / 20) * (1 + x * x);
            foreach (var t in ArbTones.ToList())
            {
                double share = t.Value.Magnitude / norm;
                double product = 20 * Math.Log10(Math.Max(d * share * share * share, 1e-15));
                if (t.Key == 0) continue;
                foreach (double n in new[] { -3.0, -2.0, 2.0, 3.0 })
                    yield return new KeyValuePair<double, double>(Frequency_Hz + n * (t.Key + ArbFrequencyOffset_Hz), level + product);
            }
        }
    }
}
