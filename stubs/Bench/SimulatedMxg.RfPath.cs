// Stand-in for the MXG's RF output path after the ALC loop (detector response, power limiter, step attenuator, op-amp
// band) and the calibration arrays that describe it, part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The RF path (RF models; the microwave path has its own model, the op-amp band below excepted). While the reference DAC (or the op-amp scale DAC) is written directly, the output is the ALC loop's
    /// level, limited by the power limit DAC (-8.1 dBm + DAC / 120), shifted by the detector's frequency response
    /// (0.3 - 0.9 dB/GHz f + 0.1 sin(2.3 f)) and reduced by the step attenuator: bypass 0 dB, a step of n dB
    /// n + 5.2 + 0.9 dB/GHz f + 0.04 n / 5 + 0.12 sin(0.9 n / 5 + 1.3 f) dB. Below the op-amp band cross
    /// ("RF: RF BANDCROSS"[2], kHz) the op-amp puts out 1.02 V - 0.012 V/MHz f peak at scale DAC 16384 (into 50 ohm),
    /// proportional to the scale DAC (on the microwave models, too: the RF section's op-amp, through the microwave attenuator). Leveling to a set amplitude, the firmware corrects the path (the output is the amplitude). The attenuator follows the
    /// amplitude until it is held (POW:ATT, POW:ATT:AUTO OFF, or its latch written); a preset releases it.
    /// The op-amp band offset (ABUS "RF: OPAMP_BAND") is 6.2 mV less 0.1 mV per count of the signed AM_CAL_OFFSET DAC.
    /// </summary>
    public partial class SimulatedMxg
    {
        /// <summary>The op-amp's gain against its design (1: healthy).</summary>
        public double OpAmpGain = 1;
        /// <summary>True while the op-amp scale DAC was written directly (until the next frequency or amplitude setting).</summary>
        public bool OpAmpScaleOverride;

        private const string AttenHoldKey = "SIM:ATT:HOLD";

        // ---------------- the hardware of the healthy DUT ----------------

        /// <summary>The detector's frequency response (dB): the output at a given detector level.</summary>
        public static double DetectorResponse_dB(double frequency_Hz)
        {
            double f = frequency_Hz / 1e9;
            return 0.3 - 0.9 * f + 0.1 * Math.Sin(2.3 * f);
        }

        /// <summary>The attenuator's loss (dB) at a step (dB; -1 the bypass) and frequency.</summary>
        public static double AttenuatorLoss_dB(double step_dB, double frequency_Hz)
        {
            if (step_dB < 0) return 0;
            double f = frequency_Hz / 1e9;
            return step_dB + 5.2 + 0.9 * f + 0.04 * step_dB / 5 + 0.12 * Math.Sin(0.9 * step_dB / 5 + 1.3 * f);
        }

        /// <summary>The op-amp's peak output voltage at scale DAC 16384.</summary>
        public static double OpAmpVolts16384(double frequency_Hz) => 1.02 - 0.012 * frequency_Hz / 1e6;

        public static double PowerLimit_dBm(double dac) => -8.1 + dac / 120;

        /// <summary>The detector offset (mW) the detector offset DAC leaves at a frequency.</summary>
        public static double DetectorOffsetPower(double detOffsetDac, double frequency_Hz) =>
            -5e-5 * (detOffsetDac - 2048) - 1.5e-4 - 3e-5 * frequency_Hz / 1e9;

        private double DetectorOffsetPower_mW =>
            DetectorOffsetPower(LatchOr(Board == "MW" ? "MW: DET_OFFSET_DAC" : "RF: ALC_DETECTOR_OFFSET_DAC", 2048), Frequency_Hz);

        private bool DigitalPathOn => DigitalModulationOn && ModulationState;

        /// <summary>
        /// The modulator driver's feed forward (V) that the loop integrator works against: its gain, offset and
        /// linearity DACs, x = (ref - 32768) / 3276.8: -(x (GAIN - 2048) / 1024 + (OFFSET - 2048) / 300 + 0.0003 (LIN - 2048) ((ref - 32768) / 8000)^2).
        /// </summary>
        public double ModDriverFeedForward_V
        {
            get
            {
                double refDac = double.IsNaN(AlcRefOverride) ? AlcRefForPower(AlcTarget_dBm) : AlcRefOverride;
                bool mw = UwaveModDriverInUse;
                double gain = mw ? UwaveModDriverGain : LatchOr("RF: ALC_MOD_GAIN_DAC", 2048) - 2048;
                double offset = LatchOr((mw ? "MW" : "RF") + ": ALC_MOD_OFFSET_DAC", 2048) - 2048;
                double lin = LatchOr((mw ? "MW" : "RF") + ": ALC_MOD_LIN_DAC", 2048) - 2048;
                double y = (refDac - 32768) / 8000;
                return -((refDac - 32768) / 3276.8 * gain / 1024 + offset / 300 + 0.0003 * lin * y * y);
            }
        }

        // ---------------- state ----------------

        private static readonly int[] sAttenSteps = { -1, 0, 5, 10, 15, 20, 25, 30, 35, 40, 45, 50, 55, 60, 65, 70, 75, 80, 85, 90, 95, 100, 105, 110, 115, 120, 125, 130 };
        private static readonly int[] sRfAttenLatch = { 254, 255, 253, 125, 249, 121, 185, 57, 233, 105, 169, 41, 217, 89, 153, 25, 201, 73, 137, 9, 209, 81, 145, 17, 193, 65, 129, 1 };
        private static readonly int[] sMwAttenLatch = { 0, 0, 1, 2, 3, 8, 9, 10, 11, 16, 17, 18, 19, 24, 25, 26, 27, 20, 21, 22, 23, 28, 29, 30, 31, 31, 31, 31 };

        private int[] AttenLatchTable => Board == "MW" ? sMwAttenLatch : sRfAttenLatch;
        private string AttenLatchName => Board + ": ATTEN";

        private double AttenLatchFor(double step_dB)
        {
            int i = Array.IndexOf(sAttenSteps, (int)Math.Max(-1, Math.Min(130, step_dB < 0 ? -1 : 5 * Math.Round(step_dB / 5))));
            return AttenLatchTable[Math.Max(0, i)];
        }

        /// <summary>The attenuator step the firmware picks for an amplitude: the bypass down to -10 dBm, then 5 dB steps.</summary>
        public static double AutoAttenuation_dB(double amplitude_dBm) =>
            amplitude_dBm >= -10 ? -1 : Math.Min(130, 5 * Math.Ceiling((-10 - amplitude_dBm) / 5));

        /// <summary>The attenuator step in use (dB; -1 the bypass).</summary>
        public double AttenuatorStep_dB
        {
            get
            {
                if (!Settings.ContainsKey(AttenHoldKey)) return AutoAttenuation_dB(Amplitude_dBm);
                int i = Array.IndexOf(AttenLatchTable, (int)LatchOr(AttenLatchName, AttenLatchTable[0]));
                return i < 0 ? 130 : sAttenSteps[i];
            }
        }

        private void HoldAttenuator(double step_dB)
        {
            Settings[AttenHoldKey] = "1";
            Latches[AttenLatchName] = AttenLatchFor(step_dB);
        }

        private bool InOpAmpBand => Frequency_Hz < CalElement("RF: RF BANDCROSS", 2, 5000) * 1e3;

        /// <summary>The op-amp band output (dBm) at the scale DAC written.</summary>
        public double OpAmpPower_dBm
        {
            get
            {
                double v = OpAmpGain * OpAmpVolts16384(Frequency_Hz) * LatchOr("RF: OAB_SCALE", 0) / 16384;
                return v <= 0 ? -200 : 10 * Math.Log10(v * v / 2 / 50 * 1000);
            }
        }

        /// <summary>The ALC loop can not reach its target (questionable power condition).</summary>
        public bool Unleveled
        {
            get
            {
                if (!RFState || !AlcOn || LatchOr(Board + ": ALC_OPEN_LOOP_H", 0) != 0 || (InOpAmpBand && OpAmpScaleOverride)) return false;
                double target = double.IsNaN(AlcRefOverride) ? AlcTarget_dBm : AlcPowerForRef(AlcRefOverride);
                double drive = (target - ModulatorGain_dB) / ModulatorSlope_dBperV;
                return drive > DriveMax_V || drive < DriveMin_V || target > PowerLimit_dBm(LatchOr(Board == "MW" ? "MW: POWER_LIMIT_DAC" : "RF: ALC_POWER_LIMIT_DAC", 4095));
            }
        }

        /// <summary>
        /// The level the ALC loop levels to for the set amplitude: the firmware adds what the RF path after the loop takes
        /// away (the attenuator's loss, less the detector's response).
        /// </summary>
        public double AlcTarget_dBm => Board == "RF"
            ? Amplitude_dBm + AttenuatorLoss_dB(AttenuatorStep_dB, Frequency_Hz) - DetectorResponse_dB(Frequency_Hz)
            : Amplitude_dBm - UwavePathTerm_dB(false);

        /// <summary>The RF path's part of the output power (dB, relative to the ALC loop's level).</summary>
        private double RfPathTerm_dB()
        {
            if (Board != "RF") return 0;
            double atten = AttenuatorLoss_dB(AttenuatorStep_dB, Frequency_Hz);
            if (InOpAmpBand && OpAmpScaleOverride) return OpAmpPower_dBm - AlcLevel_dBm - atten;
            double limit = PowerLimit_dBm(LatchOr(Board == "MW" ? "MW: POWER_LIMIT_DAC" : "RF: ALC_POWER_LIMIT_DAC", 4095));
            return Math.Min(0, limit - AlcLevel_dBm) + DetectorResponse_dB(Frequency_Hz) - atten;
        }

        /// <summary>The detector level (dBm) at a reference DAC, for given detector DACs and frequency (see AlcRefForPower).</summary>
        public static double LawPower(double refDac, double detOffsetDac, double bulkR, double frequency_Hz)
        {
            double k = 1 + (bulkR - 2048) / 40960, d = DetectorOffsetPower(detOffsetDac, frequency_Hz);
            double lo = -100, hi = 60;
            for (int n = 0; n < 60; n++)
            {
                double p = (lo + hi) / 2;
                double x = 10 * Math.Log10(Math.Max(1e-15, Math.Pow(10, p / 10) + d));
                double r = 32000 + 2 * (detOffsetDac - 2048) + k * (800 * x + 2 * x * x) - 0.02 * (bulkR - 2050) * Math.Pow(Math.Max(0, x - 10), 2);
                if (r < refDac) lo = p; else hi = p;
            }
            return (lo + hi) / 2;
        }

        private static double SignedDac(double raw) => raw >= 32768 ? raw - 65536 : raw;

        /// <summary>The length of one column of a two-dimensional cal array (its frequency index), else its whole length.</summary>
        private int ColumnLength(string name)
        {
            string index = name.StartsWith("RF: OPAMP", StringComparison.OrdinalIgnoreCase) ? "RF: OPAMP CHAIN INDEX" : Board + ": RF CHAIN INDEX";
            return name.EndsWith("SELECTION", StringComparison.OrdinalIgnoreCase) && CalArrays.ContainsKey(index) ? CalArrays[index].Count : GetArray(name).Count;
        }

        // ---------------- factory calibration data ----------------

        private static readonly double[] sOpAmpChain_kHz = { 100, 300, 600, 1000, 1500, 2000, 2500, 3000, 3500, 4000, 4500, 5000, 5000, 5000, 5000, 5000 };

        private static double[] OverChain(double[] chain_kHz, Func<double, double> value) => chain_kHz.Select(f => value(f * 1e3)).ToArray();

        private static double MidVernierDac(double frequency_Hz) => 32000 + Math.Round(100 * frequency_Hz / 1e9);

        private static bool DefineOpAmpAttenArrays()
        {
            for (int n = 0; n <= 130; n += 5)
            {
                int step = n;
                DefineArray("RF: OPAMP ATTEN " + n + "DB", OverChain(sOpAmpChain_kHz, f => Math.Round(AttenuatorLoss_dB(step, f) - step - AttenuatorLoss_dB(0, f), 1)));
            }
            return true;
        }

        /// <summary>
        /// The factory RF path arrays over the frequencies of "RF: RF CHAIN INDEX" (kHz) the DUT holds, for the arrays no
        /// other part of the model defines: mid vernier DACs and power, digital delta, attenuator steps' excess loss
        /// relative to the bypass, the ALC and attenuator selection tables, power limits and detector DAC arrays.
        /// </summary>
        private void DefineRfPathArrays()
        {
            if (!CalArrays.TryGetValue("RF: RF CHAIN INDEX", out List<double> chain)) return;
            double[] f = chain.Select(k => k * 1e3).ToArray();
            var arrays = new Dictionary<string, double[]>
            {
                ["RF: ALC REF DAC MIDV ANALOG"] = f.Select(MidVernierDac).ToArray(),
                ["RF: ALC REF DAC MIDV POWER"] = f.Select(x => Math.Round(LawPower(MidVernierDac(x), 2048, 2048, x) + DetectorResponse_dB(x), 3)).ToArray(),
                ["RF: ALC DIGITAL MIDV DELTA"] = f.Select(x => 1.5).ToArray(),
                ["RF: ATTEN BYPASS"] = f.Select(x => 0.0).ToArray(),
                ["RF: ATTEN TC DAC"] = f.Select(x => 2048.0).ToArray(),
                ["RF: ATTEN SELECTION"] = Enumerable.Repeat(255.0, 135 * f.Length).ToArray(),
                ["RF: ALC SELECTION"] = Enumerable.Repeat(32000.0, 45 * f.Length).ToArray(),
            };
            foreach (var a in new Dictionary<string, double> { ["RF: ALC REF UNLEVEL"] = 47900, ["RF: ALC REF UNLEVEL 1EA"] = 49500,
                ["RF: ALC POWER LIMIT"] = 3480, ["RF: ALC POWER LIMIT 1EA"] = 3950, ["RF: ALC DET OFFSET"] = 2048, ["RF: ALC BULK_R"] = 2048,
                ["RF: ALC VMAX"] = 0, ["RF: ALC VMIN"] = 0, ["RF: ALC MIN NOISE MIDV DELTA"] = 0,
                ["RF: ALC MOD GAIN"] = 1400, ["RF: ALC MOD OFFSET ANALOG"] = 800, ["RF: ALC MOD LIN"] = 2300,
                ["RF: ALC MOD GAIN AM"] = 1400, ["RF: ALC MOD OFFSET AM"] = 800, ["RF: ALC MOD LIN AM"] = 2300,
                ["RF: ALC MOD GAIN DIGITAL"] = 1400, ["RF: ALC MOD OFFSET DIGITAL"] = 750, ["RF: ALC MOD LIN DIGITAL"] = 2300 })
                arrays[a.Key] = Enumerable.Repeat(a.Value, f.Length).ToArray();
            for (int n = 0; n <= 130; n += 5)
            {
                int step = n;
                arrays["RF: ATTEN " + n + "DB"] = f.Select(x => Math.Round(AttenuatorLoss_dB(step, x) - step, 1)).ToArray();
            }
            foreach (var a in arrays)
            {
                if (CalArrays.ContainsKey(a.Key)) continue;
                CalArrays[a.Key] = a.Value.ToList();
                StoredArrays[a.Key] = a.Value.ToList();
            }
        }

        private static readonly bool sRfPath =
            DefineArray("RF: POWER SELECTION INDICES", -110.0, -20.0) &&
            DefineArray("RF: RF BANDCROSS", 250000, 3200000, 5000) &&
            DefineArray("RF: OPAMP CHAIN INDEX", sOpAmpChain_kHz) &&
            DefineOpAmpAttenArrays() &&
            DefineArray("RF: OPAMP 16384DAC VOLTS", OverChain(sOpAmpChain_kHz, f => Math.Round(0.99 * OpAmpVolts16384(f), 4))) &&
            DefineArray("RF: OPAMP ATTEN SELECTION", 135 * sOpAmpChain_kHz.Length, 255) &&
            DefineLatch("RF: ALC_BULK_R_DAC", 2048) &&
            DefineLatch("RF: ALC_DETECTOR_OFFSET_DAC", 2048) &&
            DefineLatch("RF: ALC_POWER_LIMIT_DAC", 4095) &&
            DefineLatch("RF: ALC_OPEN_LOOP_H", 0) &&
            DefineLatch("RF: ALC_INT_BW_CTL", 0) &&
            DefineLatch("RF: ALC_MOD_GAIN_DAC", 2048) &&
            DefineLatch("RF: ALC_MOD_OFFSET_DAC", 2048) &&
            DefineLatch("RF: ALC_MOD_LIN_DAC", 2048) &&
            DefineLatch("RF: ATTEN", 254) &&
            DefineLatch("RF: ATTEN_TC_DAC", 2048) &&
            DefineLatch("RF: AM_CAL_OFFSET", 0) &&
            DefineLatch("RF: AM_CAL_SCALE", 0) &&
            DefineLatch("RF: OAB_SCALE", 0) &&
            DefineAbus("RF: OPAMP_BAND", 2, m => 0.0062 - 1e-4 * SignedDac(m.LatchOr("RF: AM_CAL_OFFSET", 0))) &&
            AddPowerTerm(m => m.RfPathTerm_dB()) &&
            OnLatchWrite((m, name) =>
            {
                if (name.Equals(m.AttenLatchName, StringComparison.OrdinalIgnoreCase)) m.Settings[AttenHoldKey] = "1";
                if (name.Equals("RF: OAB_SCALE", StringComparison.OrdinalIgnoreCase)) m.OpAmpScaleOverride = true;
            }) &&
            OnNewSetting(m => m.OpAmpScaleOverride = false) &&
            Extend(m =>
            {
                m.DefineRfPathArrays();
                m.On("STATus:QUEStionable:POWer:CONDition", null, a => m.Unleveled ? "2" : "0");
                m.On("DIAGnostic:CALibration:ARRay:COLumn", null, a => m.ColumnLength(Args(a)[0]).ToString(CultureInfo.InvariantCulture));
                m.On("[SOURce]:POWer:ATTenuation[:LEVel]", a =>
                {
                    m.Settings["SIM:ATT:LEVEL"] = a;
                    m.HoldAttenuator(Num(a));
                }, a => Fmt(Math.Max(0, m.AttenuatorStep_dB)));
                m.On("[SOURce]:POWer:ATTenuation:AUTO", a =>
                {
                    if (Bool(a)) m.Settings.Remove(AttenHoldKey);
                    else m.HoldAttenuator(m.AttenuatorStep_dB);
                }, a => m.Settings.ContainsKey(AttenHoldKey) ? "0" : "1");
                m.On("[SOURce]:POWer:ATTenuation:BYPass", a =>
                    m.HoldAttenuator(Bool(a) ? -1 : (m.Settings.TryGetValue("SIM:ATT:LEVEL", out string l) ? Num(l) : 0)),
                    a => m.AttenuatorStep_dB < 0 ? "1" : "0");
            });
    }
}
