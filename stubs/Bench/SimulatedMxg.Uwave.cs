// Stand-in for the microwave MXG (N5183, N5173): its frequency range, 20 GHz multiplier board and microwave leveling
// path, part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The microwave model. The microwave board has one ABUS ADC (its ground and 2.5 V reference nodes read through it,
    /// corrected by "MW: ADC OFFSET" / "MW: ADC GAIN"). The multiplier board's input detector (MW: MULT20_INP) follows its first attenuator DAC, its
    /// output detector (MW: MULT20_OUTP, a negative voltage) the second attenuator and the gain DAC, each with a small
    /// frequency ripple that the "MW: MULT20 ..." arrays calibrate out; a new frequency or amplitude, or a preset, gives
    /// these DACs back to the firmware. After the ALC loop, the microwave path has a frequency response error and a
    /// step attenuator (the RF path's attenuator latch table, its loss the step plus a small error), which the firmware
    /// compensates when it levels to an amplitude; in the op-amp band, with its scale DAC written, the RF section's op-amp
    /// drives the output through that attenuator alone. The ALC loop's integrator, detector and modulator current read on the
    /// microwave board's ABUS.
    /// </summary>
    public partial class SimulatedMxg
    {
        /// <summary>The microwave models: N5183 and N5173.</summary>
        public bool IsUwave => ModelNumber != null && (ModelNumber.Contains("N5183") || ModelNumber.Contains("N5173"));

        /// <summary>A fault for error-path runs: the microwave output amplifier's loss (dB); 0 on a healthy instrument.</summary>
        public double UwaveAmpLoss_dB;

        private static List<Action<SimulatedMxg>> sResetActions;
        private static List<Action<SimulatedMxg>> ResetActions => sResetActions ?? (sResetActions = new List<Action<SimulatedMxg>>());

        /// <summary>Adds a step to the instrument's preset (*RST, SYST:PRES): run after the core state is reset.</summary>
        protected static bool OnReset(Action<SimulatedMxg> action)
        {
            ResetActions.Add(action);
            return true;
        }

        private void RunResetActions()
        {
            foreach (Action<SimulatedMxg> a in ResetActions) a(this);
        }

        private static readonly string[] sMultLatches = { "MW: MULT20_ATTEN1", "MW: MULT20_ATTEN2", "MW: MULT20_GAIN_DAC", "MW: MULT20_SW", "MW: MULT20_SW3", "MW: MOD_OUT_OPEN_H" };

        /// <summary>The modulator / multiplier cal frequencies (kHz): 1 and 2 GHz, then every GHz from 4 to 40 GHz.</summary>
        private static double[] ModIndex_kHz() => new double[] { 1e6, 2e6 }.Concat(Enumerable.Range(4, 37).Select(g => g * 1e6)).ToArray();

        /// <summary>The leveling path cal frequencies (kHz): 10 MHz, 100 MHz, 500 MHz, 1, 2, 3.2 GHz, then every 2 GHz to 40 GHz.</summary>
        private static double[] ChainIndex_kHz() => new double[] { 10e3, 100e3, 500e3, 1e6, 2e6, 3.2e6 }.Concat(Enumerable.Range(2, 19).Select(g => g * 2e6)).ToArray();

        private static readonly bool sUwaveCore =
            DefineArray("MW: MOD INDEX", ModIndex_kHz()) &&
            DefineArray("MW: MULT20 ATTEN1", ModIndex_kHz().Length, 32) &&
            DefineArray("MW: MULT20 ATTEN2", ModIndex_kHz().Length, 32) &&
            DefineArray("MW: MULT20 GAIN", ModIndex_kHz().Length, 2048) &&
            DefineArray("MW: RF CHAIN INDEX", ChainIndex_kHz()) &&
            DefineArray("MW: ALC REF DAC MIDV POWER", ChainIndex_kHz().Length, 10) &&
            DefineArray("MW: ALC REF DAC MIDV ANALOG", ChainIndex_kHz().Length, 40000) &&
            DefineArray("MW: ALC REF DAC MIDV AM", ChainIndex_kHz().Length, 40000) &&
            DefineArray("MW: ALC AM MIDV DELTA", ChainIndex_kHz().Length, 0) &&
            DefineArray("MW: ATTEN 0DB", ChainIndex_kHz().Length, 0) &&
            DefineArray("MW: ATTEN 5DB", ChainIndex_kHz().Length, 0) &&
            DefineLatch("MW: ALC_BULK_R_DAC", 2048) &&
            DefineLatch("MW: DET_OFFSET_DAC", 2048) &&
            DefineLatch("MW: LOG_BREAKPT_DAC", 2048) &&
            DefineLatch("MW: POWER_LIMIT_DAC", 4095) &&
            DefineArray("MW: ADC OFFSET", 1, 0.0) &&
            DefineArray("MW: ADC GAIN", 1, 1.0) &&
            DefineAbus("MW: ACOM_56", 0, m => 0) &&
            DefineAbus("MW: +2.5V_REF_48", 0, m => 2.5) &&
            DefineAbus("MW: MULT20_INP", 0, m => m.MultInputDetector_V()) &&
            DefineAbus("MW: MULT20_OUTP", 0, m => m.MultOutputDetector_V()) &&
            OnNewSetting(m => { foreach (string l in sMultLatches) m.Latches.Remove(l); }) &&
            AddPowerTerm(m => m.UwavePathTerm_dB(true)) &&
            DefineAbus("MW: INT_OUT", 0, m => m.AlcOn && m.LatchOr("MW: ALC_OPEN_LOOP_H", 0) == 0 ? m.AlcDrive_V - m.ModDriverFeedForward_V : 0) &&
            DefineAbus("MW: DET_LVL", 0, m => -(m.AlcRefForPower(m.AlcLevel_dBm) - 28000) / 200000) &&
            DefineAbus("MW: MOD_CURRENT", 0, m => 2.5 + 0.5 * m.AlcDrive_V) &&
            Extend(m => m.DefineUwavePathArrays());

        /// <summary>The board's frequency ripple (ratio near 1) at the present frequency.</summary>
        private double MultRipple() => 1 + 0.05 * Math.Sin(2 * Math.PI * Frequency_Hz / 7.3e9);

        /// <summary>Input detector (V): 0.3 V plus 15 mV per ATTEN1 bit, times the ripple.</summary>
        public double MultInputDetector_V()
        {
            if (!IsUwave) return 0;
            return 0.3 + 0.015 * Latch("MW: MULT20_ATTEN1", 32) * MultRipple();
        }

        /// <summary>
        /// Output detector (V, negative): the board's output at mid-scale DACs falls with frequency (the doubled band
        /// above 20 GHz as its half frequency); ATTEN2 adds 18 mV per bit, the gain DAC 1.6 mV per bit about mid-scale.
        /// </summary>
        public double MultOutputDetector_V()
        {
            if (!IsUwave) return 0;
            double f = Frequency_Hz > 20e9 ? Frequency_Hz / 2 : Frequency_Hz;
            double mid = f <= 10e9 ? 3.0 : 1.5 + 1.3 * (f - 10e9) / 10e9;
            double a2 = 0.018 * (Latch("MW: MULT20_ATTEN2", 32) - 32) * MultRipple();
            double g = 0.0016 * (Latch("MW: MULT20_GAIN_DAC", 2048) - 2048);
            return -(mid + a2 + g);
        }

        /// <summary>The microwave ALC modulator's gain (dB): -15 dB falling 0.2 dB per GHz.</summary>
        private double UwaveModulatorGain_dB => -15 - 0.2 * Frequency_Hz / 1e9;

        /// <summary>
        /// The microwave detector's log breakpoint: "MW: LOG_BREAKPT_DAC" bends the detector law between -2 and 14 dBm below 2 GHz,
        /// between 6 and 14 dBm above (0.1 reference counts per dB and DAC count away from mid-scale).
        /// </summary>
        /// <summary>The microwave detector's bulk-R DAC works the other way round from the RF one's.</summary>
        private double UwaveBulkR => 4096 - LatchOr("MW: ALC_BULK_R_DAC", 2048);

        private double UwaveBreakpointCounts(double x) =>
            Board == "MW" ? 0.1 * (LatchOr("MW: LOG_BREAKPT_DAC", 2048) - 2048) * Math.Max(0, Math.Min(Frequency_Hz < 2e9 ? 16 : 8, x - (Frequency_Hz < 2e9 ? -2 : 6))) : 0;

        /// <summary>The microwave modulator driver feeds the ALC loop above 3.2 GHz; below, the RF section's driver does.</summary>
        private bool UwaveModDriverInUse => Board == "MW" && Frequency_Hz > 3.2e9;

        /// <summary>
        /// The microwave modulator driver's feed forward gain (in the RF driver's counts about its mid-scale): -700 at
        /// the gain DAC's mid-scale 128, 4 per step of "MW: ALC_MODGAIN".
        /// </summary>
        private double UwaveModDriverGain => -700 + (LatchOr("MW: ALC_MODGAIN", 128) - 128) * 4;

        /// <summary>The microwave leveling path's frequency response error (dB) at the present frequency.</summary>
        public double UwaveResponse_dB() => 0.6 * Math.Sin(Frequency_Hz / 2.7e9) - 0.04 * Frequency_Hz / 1e9;

        /// <summary>The step attenuator's error (dB) at a setting: 0.8 % of the attenuation plus a small ripple per 5 dB.</summary>
        public double UwaveAttenError_dB(double atten_dB) => 0.008 * atten_dB + 0.02 * Math.Sin(Frequency_Hz / 3.1e9) * atten_dB / 5;

        /// <summary>The microwave attenuator's loss (dB) at its step in use (the bypass and 0 dB: none).</summary>
        public double UwaveAttenLoss_dB()
        {
            double step = Math.Max(0, AttenuatorStep_dB);
            return step + UwaveAttenError_dB(step);
        }

        /// <summary>
        /// The microwave path after the ALC loop (dB): its response error less the attenuator's loss; with the amplifier
        /// fault and the power limiter (power limit DAC, as on the RF path) when the hardware is asked (the firmware, leveling
        /// to an amplitude, leaves them out). In the op-amp band, with the scale DAC written, the output is the RF section's
        /// op-amp less the attenuator's loss.
        /// </summary>
        private double UwavePathTerm_dB(bool hardware)
        {
            if (Board != "MW") return 0;
            double path = UwaveResponse_dB() - UwaveAttenLoss_dB();
            if (!hardware) return path;
            if (InOpAmpBand && OpAmpScaleOverride) return OpAmpPower_dBm - AlcLevel_dBm - UwaveAttenLoss_dB();
            double limit = PowerLimit_dBm(LatchOr("MW: POWER_LIMIT_DAC", 4095));
            return path - UwaveAmpLoss_dB + Math.Min(0, limit - AlcLevel_dBm);
        }

        /// <summary>The factory microwave path arrays over "MW: RF CHAIN INDEX" and "MW: MOD INDEX" the DUT holds.</summary>
        private void DefineUwavePathArrays()
        {
            if (Board != "MW") return;
            // the microwave models' RF section calibrates its open loop from 5 MHz (the second point of its chain)
            foreach (var a in new[] { CalArrays, StoredArrays })
                if (a.TryGetValue("RF: RF CHAIN INDEX", out List<double> chain) && chain.Count > 2 && chain[1] > 5e3) chain[1] = 5e3;
            int n = GetArray("MW: RF CHAIN INDEX").Count, mod = GetArray("MW: MOD INDEX").Count;
            var arrays = new Dictionary<string, double[]>
            {
                ["MW: POWER SELECTION INDICES"] = new[] { -110.0, -20.0 },
                ["MW: ALC SELECTION"] = Enumerable.Repeat(40000.0, 45 * n).ToArray(),
                ["MW: ATTEN SELECTION"] = Enumerable.Repeat(0.0, 135 * n).ToArray(),
                ["MW: ATTEN BYPASS"] = new double[n],
            };
            foreach (var a in new Dictionary<string, double> { ["MW: ALC REF UNLEVEL"] = 47900, ["MW: ALC REF UNLEVEL 1EA"] = 49500,
                ["MW: ALC POWER LIMIT"] = 3480, ["MW: ALC POWER LIMIT 1EA"] = 3950, ["MW: ALC DET OFFSET"] = 2048, ["MW: ALC BULK_R"] = 2048,
                ["MW: ALC LOG BREAKPT"] = 2048 })
                arrays[a.Key] = Enumerable.Repeat(a.Value, n).ToArray();
            foreach (var a in new Dictionary<string, double> { ["MW: ALC MOD GAIN"] = 128, ["MW: ALC MOD OFFSET ANALOG"] = 800, ["MW: ALC MOD LIN"] = 2300 })
                arrays[a.Key] = Enumerable.Repeat(a.Value, mod).ToArray();
            for (int step = 10; step <= 130; step += 5)
                arrays["MW: ATTEN " + step + "DB"] = new double[n];
            foreach (var a in arrays)
            {
                if (CalArrays.ContainsKey(a.Key)) continue;
                CalArrays[a.Key] = a.Value.ToList();
                StoredArrays[a.Key] = a.Value.ToList();
            }
        }
    }
}
