// Stand-in for the MXG's ALC loop (detector, reference DAC, integrator, modulator) and its ABUS nodes, part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The ALC loop. The detector sees the leveled power plus a small offset power set by the detector offset DAC,
    /// x = 10 log10(10^(P/10) + d) with d = -5e-5 mW * (DET_OFFSET - 2048) + DetectorOffsetPower(f), and turns it into
    /// reference DAC counts ref(P) = 32000 + offset + k (800 x + 2 x^2) - 0.02 (BULK_R - 2050) max(0, x - 10)^2
    /// (about 800 counts per dB), where the bulk-R DAC sets the log slope k = 1 + (BULK_R - 2048) / 40960 and the
    /// compression of its top, and the detector offset DAC adds offset = 2 (DET_OFFSET - 2048) counts.
    /// The modulator puts out P = G(f) + 6 dB/V * Vmod, G(f) = -25 dB - 1.5 dB/GHz * f, above the 3.2 GHz band cross
    /// (6 GHz models' high band) G(f) = -26 dB - 0.5 dB/GHz * (f - 3.2 GHz) (1.5 dB less through the I/Q modulator while
    /// digital modulation is on), with its drive Vmod between -10 V and +8 V. Closed (ALC on), the
    /// integrator drives the modulator so that the detector meets the reference; beyond the drive's rail the output stays
    /// at the rail's power. Open (ALC off), the reference DAC drives the modulator through the modulator gain and offset
    /// DACs: Vmod = (ref - 32768) / 3276.8 * GAIN / 2048 + (OFFSET - 2048) / 1024; with the open loop latch
    /// (ALC_OPEN_LOOP_H) set, the integrator is held at +6 V on top of that drive.
    /// The firmware levels to the set amplitude (the loop's target is the amplitude plus what the RF path after the
    /// loop takes away, AlcTarget_dBm); a reference DAC written directly (DIAG:LATCH) holds the level until the
    /// next frequency or amplitude setting. ABUS nodes: loop integrator (the drive less the modulator driver's feed
    /// forward while closed, 0 while open), detector voltage -(ref(P) - 28000) / 200000, modulator current sense
    /// 2.5 V + 0.5 * Vmod, modulator drive Vmod.
    /// </summary>
    public partial class SimulatedMxg
    {
        public bool AlcOn = true;
        /// <summary>The reference DAC written directly, or NaN while the firmware levels to the set amplitude.</summary>
        public double AlcRefOverride = double.NaN;

        private string Board => ModelNumber.StartsWith("N5183") || ModelNumber.StartsWith("N5173") ? "MW" : "RF";
        private string AlcRefLatch => Board == "MW" ? "MW: ALC_LVL_DAC" : "RF: ALC_REF_DAC";

        private double LatchOr(string name, double missing) => Latches.TryGetValue(name, out double v) ? v : missing;

        private double BulkR => Board == "MW" ? UwaveBulkR : LatchOr(Board + ": ALC_BULK_R_DAC", 2048);
        private double DetectorSlope => 1 + (BulkR - 2048) / 40960;
        private double DetectorOffset => 2 * (LatchOr(Board == "MW" ? "MW: DET_OFFSET_DAC" : "RF: ALC_DETECTOR_OFFSET_DAC", 2048) - 2048);

        /// <summary>The reference DAC counts at which the detector sees the given power (dBm).</summary>
        public double AlcRefForPower(double p)
        {
            double x = 10 * Math.Log10(Math.Max(1e-15, Math.Pow(10, p / 10) + DetectorOffsetPower_mW));
            return 32000 + DetectorOffset + DetectorSlope * (800 * x + 2 * x * x) - 0.02 * (BulkR - 2050) * Math.Pow(Math.Max(0, x - 10), 2) - UwaveBreakpointCounts(x);
        }

        /// <summary>The power (dBm) the detector reads as the given reference DAC counts.</summary>
        public double AlcPowerForRef(double counts)
        {
            double lo = -100, hi = 60;
            for (int i = 0; i < 60; i++)
            {
                double mid = (lo + hi) / 2;
                if (AlcRefForPower(mid) < counts) lo = mid; else hi = mid;
            }
            return (lo + hi) / 2;
        }

        private double ModulatorGain_dB => Board == "MW" ? UwaveModulatorGain_dB : (Frequency_Hz > 3.2e9 ? -26 - 0.5 * (Frequency_Hz / 1e9 - 3.2) : -25 - 1.5 * Frequency_Hz / 1e9) - (DigitalPathOn ? 1.5 : 0);
        private const double ModulatorSlope_dBperV = 6, DriveMin_V = -10, DriveMax_V = 8;

        /// <summary>The modulator drive (V) as the loop sets it.</summary>
        public double AlcDrive_V
        {
            get
            {
                if (!AlcOn || LatchOr(Board + ": ALC_OPEN_LOOP_H", 0) != 0)
                {
                    double refDac = double.IsNaN(AlcRefOverride) ? AlcRefForPower(AlcTarget_dBm) : AlcRefOverride;
                    double gain = LatchOr(Board == "MW" ? "MW: ALC_MODGAIN" : "RF: ALC_MOD_GAIN_DAC", Board == "MW" ? 128 : 2048) / (Board == "MW" ? 128 : 2048);
                    double offset = (LatchOr(Board + ": ALC_MOD_OFFSET_DAC", 2048) - 2048) / 1024;
                    double held = LatchOr(Board + ": ALC_OPEN_LOOP_H", 0) != 0 ? 6 : 0;
                    return Math.Max(DriveMin_V, Math.Min(DriveMax_V, held + (refDac - 32768) / 3276.8 * gain + offset));
                }
                double target = double.IsNaN(AlcRefOverride) ? AlcTarget_dBm : AlcPowerForRef(AlcRefOverride);
                return Math.Max(DriveMin_V, Math.Min(DriveMax_V, (target - ModulatorGain_dB) / ModulatorSlope_dBperV));
            }
        }

        /// <summary>The leveled power (dBm) ahead of the output path.</summary>
        public double AlcLevel_dBm
        {
            get
            {
                if (AlcOn && double.IsNaN(AlcRefOverride)) return AlcTarget_dBm;
                return ModulatorGain_dB + ModulatorSlope_dBperV * AlcDrive_V;
            }
        }

        private static readonly bool sAlc =
            // the chain index is padded with its last point to the firmware's 121 elements
            DefineArray("RF: RF CHAIN INDEX", new double[] { 100, 10e3, 250e3, 1e6, 2e6, 3e6, 3.2e6, 4e6, 5e6 }.Concat(Enumerable.Repeat(6e6, 112)).ToArray()) &&
            DefineArray("RF: ALC REF DAC MIDV DIGITAL", 121, 32000) &&
            OnLatchWrite((m, name) => { if (name.Equals(m.AlcRefLatch, StringComparison.OrdinalIgnoreCase)) m.AlcRefOverride = m.Latches[name]; }) &&
            OnNewSetting(m => m.AlcRefOverride = double.NaN) &&
            AddPowerTerm(m => m.AlcLevel_dBm - m.Amplitude_dBm) &&
            Extend(m => m.On("[SOURce]:POWer:ALC[:STATe]", a => m.AlcOn = Bool(a), a => m.AlcOn ? "1" : "0")) &&
            OnReset(m => m.AlcOn = true) &&
            DefineAbus("RF: ALC_LOOP_INT", 0, m => m.ArbOn ? m.AlcLoopIntegrator_V() : m.IqDcActive ? m.IqDcLoopIntegrator_V() : m.AlcOn && m.LatchOr("RF: ALC_OPEN_LOOP_H", 0) == 0 ? m.AlcDrive_V - m.ModDriverFeedForward_V : 0) &&
            DefineAbus("RF: ALC_DET", 0, m => -(m.AlcRefForPower(m.AlcLevel_dBm) - 28000) / 200000) &&
            DefineAbus("RF: ALC_MOD_I", 0, m => 2.5 + 0.5 * m.AlcDrive_V) &&
            DefineAbus("RF: ALC_MOD_DRIVE", 0, m => m.AlcDrive_V);
    }
}
