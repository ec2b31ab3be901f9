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
    /// these DACs back to the firmware. While the ALC level DAC (MW: ALC_LVL_DAC) is driven directly, the output shows the
    /// microwave path's frequency response error and the step attenuator's error per step.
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

        /// <summary>The modulator / multiplier cal frequencies (kHz): 500 MHz, 1, 2 and 3.2 GHz, then every GHz from 4 to 40 GHz.</summary>
        private static double[] ModIndex_kHz() => new double[] { 500e3, 1e6, 2e6, 3.2e6 }.Concat(Enumerable.Range(4, 37).Select(g => g * 1e6)).ToArray();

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
            DefineArray("MW: ADC OFFSET", 1, 0.0) &&
            DefineArray("MW: ADC GAIN", 1, 1.0) &&
            DefineAbus("MW: ACOM_56", 0, m => 0) &&
            DefineAbus("MW: +2.5V_REF_48", 0, m => 2.5) &&
            DefineAbus("MW: MULT20_INP", 0, m => m.MultInputDetector_V()) &&
            DefineAbus("MW: MULT20_OUTP", 0, m => m.MultOutputDetector_V()) &&
            OnNewSetting(m => { foreach (string l in sMultLatches) m.Latches.Remove(l); }) &&
            AddPowerTerm(m => m.UwaveLevelTerm_dB());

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

        /// <summary>The microwave ALC modulator's gain (dB): -20 dB falling 0.3 dB per GHz.</summary>
        private double UwaveModulatorGain_dB => -20 - 0.3 * Frequency_Hz / 1e9;

        /// <summary>The microwave leveling path's frequency response error (dB) at the present frequency.</summary>
        public double UwaveResponse_dB() => 0.6 * Math.Sin(Frequency_Hz / 2.7e9) - 0.04 * Frequency_Hz / 1e9;

        /// <summary>The step attenuator's error (dB) at a setting: 2 % of the attenuation plus a small ripple per 5 dB.</summary>
        public double UwaveAttenError_dB(double atten_dB) => 0.02 * atten_dB + 0.05 * Math.Sin(Frequency_Hz / 3.1e9) * atten_dB / 5;

        /// <summary>The attenuator setting (dB) on the microwave path.</summary>
        public double UwaveAtten_dB()
        {
            string v;
            if (Settings.TryGetValue("POW:ATT:BYP", out v) && Bool(v)) return 0;
            return Settings.TryGetValue("POW:ATT", out v) ? Num(v) : 0;
        }

        /// <summary>
        /// While the ALC level DAC is driven directly (the ALC loop model's reference override): the microwave path's
        /// response error, an amplifier loss, the attenuator and its error, which the firmware otherwise compensates.
        /// </summary>
        private double UwaveLevelTerm_dB()
        {
            if (!IsUwave || double.IsNaN(AlcRefOverride)) return 0;
            double atten = UwaveAtten_dB();
            return UwaveResponse_dB() - UwaveAmpLoss_dB - atten - UwaveAttenError_dB(atten);
        }
    }
}
