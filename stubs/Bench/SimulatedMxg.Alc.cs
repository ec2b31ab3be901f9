// Stand-in for the MXG's ALC loop (detector, reference DAC, integrator, modulator) and its ABUS nodes, part of the simulated DUT.
using System;
using System.Collections.Generic;

namespace Agilent.Simulation
{
    /// <summary>
    /// The ALC loop. The detector turns the leveled power P (dBm) into reference DAC counts
    /// ref(P) = 32000 + offset + k (800 P + 2 P^2) (about 800 counts per dB), where the bulk-R DAC sets the log slope
    /// k = 1 + (BULK_R - 2048) / 40960 and the detector offset DAC adds offset = 2 (DET_OFFSET - 2048) counts.
    /// The modulator puts out P = G(f) + 6 dB/V * Vmod, G(f) = -25 dB - 1.5 dB/GHz * f, with its drive Vmod between -10 V
    /// and +8 V. Closed (ALC on), the integrator drives the modulator so that the detector meets the reference; beyond the
    /// drive's rail the output stays at the rail's power. Open (ALC off), the reference DAC drives the modulator through
    /// the modulator gain and offset DACs: Vmod = (ref - 32768) / 3276.8 * GAIN / 2048 + (OFFSET - 2048) / 1024.
    /// The firmware levels to the set amplitude; a reference DAC written directly (DIAG:LATCH) holds the level until the
    /// next frequency or amplitude setting. ABUS nodes: loop integrator (= Vmod while closed, 0 while open), detector
    /// voltage -(ref(P) - 28000) / 200000, modulator current sense 2.5 V + 0.5 * Vmod, modulator drive Vmod.
    /// </summary>
    public partial class SimulatedMxg
    {
        public bool AlcOn = true;
        /// <summary>The reference DAC written directly, or NaN while the firmware levels to the set amplitude.</summary>
        public double AlcRefOverride = double.NaN;

        private string Board => ModelNumber.StartsWith("N5183") || ModelNumber.StartsWith("N5173") ? "MW" : "RF";
        private string AlcRefLatch => Board == "MW" ? "MW: ALC_LVL_DAC" : "RF: ALC_REF_DAC";

        private double LatchOr(string name, double missing) => Latches.TryGetValue(name, out double v) ? v : missing;

        private double DetectorSlope => 1 + (LatchOr(Board + ": ALC_BULK_R_DAC", 2048) - 2048) / 40960;
        private double DetectorOffset => 2 * (LatchOr(Board == "MW" ? "MW: DET_OFFSET_DAC" : "RF: ALC_DETECTOR_OFFSET_DAC", 2048) - 2048);

        /// <summary>The reference DAC counts at which the detector sees the given power (dBm).</summary>
        public double AlcRefForPower(double p) => 32000 + DetectorOffset + DetectorSlope * (800 * p + 2 * p * p);

        /// <summary>The power (dBm) the detector reads as the given reference DAC counts.</summary>
        public double AlcPowerForRef(double counts)
        {
            double a = 2 * DetectorSlope, b = 800 * DetectorSlope, c = 32000 + DetectorOffset - counts;
            return (-b + Math.Sqrt(Math.Max(0, b * b - 4 * a * c))) / (2 * a);
        }

        private double ModulatorGain_dB => Board == "MW" ? UwaveModulatorGain_dB : -25 - 1.5 * Frequency_Hz / 1e9;
        private const double ModulatorSlope_dBperV = 6, DriveMin_V = -10, DriveMax_V = 8;

        /// <summary>The modulator drive (V) as the loop sets it.</summary>
        public double AlcDrive_V
        {
            get
            {
                if (!AlcOn)
                {
                    double refDac = double.IsNaN(AlcRefOverride) ? AlcRefForPower(Amplitude_dBm) : AlcRefOverride;
                    double gain = LatchOr(Board == "MW" ? "MW: ALC_MODGAIN" : "RF: ALC_MOD_GAIN_DAC", Board == "MW" ? 128 : 2048) / (Board == "MW" ? 128 : 2048);
                    double offset = (LatchOr(Board + ": ALC_MOD_OFFSET_DAC", 2048) - 2048) / 1024;
                    return Math.Max(DriveMin_V, Math.Min(DriveMax_V, (refDac - 32768) / 3276.8 * gain + offset));
                }
                double target = double.IsNaN(AlcRefOverride) ? Amplitude_dBm : AlcPowerForRef(AlcRefOverride);
                return Math.Max(DriveMin_V, Math.Min(DriveMax_V, (target - ModulatorGain_dB) / ModulatorSlope_dBperV));
            }
        }

        /// <summary>The leveled power (dBm) ahead of the output path.</summary>
        public double AlcLevel_dBm
        {
            get
            {
                if (AlcOn && double.IsNaN(AlcRefOverride)) return Amplitude_dBm;
                return ModulatorGain_dB + ModulatorSlope_dBperV * AlcDrive_V;
            }
        }

        private static readonly bool sAlc =
            DefineArray("RF: RF CHAIN INDEX", 0, 250e3, 1e6, 2e6, 3.2e6, 4e6, 5e6) &&
            DefineArray("RF: ALC REF DAC MIDV DIGITAL", 32000, 32000, 32000, 32000, 32000, 32000, 32000) &&
            OnLatchWrite((m, name) => { if (name.Equals(m.AlcRefLatch, StringComparison.OrdinalIgnoreCase)) m.AlcRefOverride = m.Latches[name]; }) &&
            OnNewSetting(m => m.AlcRefOverride = double.NaN) &&
            AddPowerTerm(m => m.AlcLevel_dBm - m.Amplitude_dBm) &&
            Extend(m => m.On("[SOURce]:POWer:ALC[:STATe]", a => m.AlcOn = Bool(a), a => m.AlcOn ? "1" : "0")) &&
            OnReset(m => m.AlcOn = true) &&
            DefineAbus("RF: ALC_LOOP_INT", 0, m => m.ArbOn ? m.AlcLoopIntegrator_V() : m.IqDcActive ? m.IqDcLoopIntegrator_V() : m.AlcOn ? m.AlcDrive_V : 0) &&
            DefineAbus("RF: ALC_DET", 0, m => -(m.AlcRefForPower(m.AlcLevel_dBm) - 28000) / 200000) &&
            DefineAbus("RF: ALC_MOD_I", 0, m => 2.5 + 0.5 * m.AlcDrive_V) &&
            DefineAbus("RF: ALC_MOD_DRIVE", 0, m => m.AlcDrive_V);
    }
}
