// Stand-in for the MXG's internal I/Q channel as the channel flatness calibrations see it: single baseband tones on I or Q,
// the symmetric baseband flatness correction, the RF chain's level with the ALC loop open, and the ALC log detector;
// part of the simulated DUT (the multitone generator, I/Q channels and RF response are in SimulatedMxg.ArbIqPath.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace Agilent.Simulation
{
    /// <summary>
    /// The I/Q channel as the channel flatness calibrations see it.
    /// <para>
    /// "RAD:ARB:GPL:TONE I|Q, f" makes the ARB play one real baseband tone of frequency f on the I or the Q channel
    /// (components at carrier +- f, half the power each); deleting the waveform ("MEM:DEL") stops the ARB.
    /// While the internal channel correction is on, each channel also applies the symmetric flatness correction:
    /// "BB: I|Q FLATNESS MAGNITUDE" (voltage ratio) and "PHASE" (rad) over "BB: IQ FLATNESS INDEX" (kHz: start, stop,
    /// step) at the baseband frequency's magnitude. Before firmware 1.10 the RF flatness correction is
    /// "BB: RF FLATNESS MAGNITUDE &lt;band&gt;" (one set for every attenuator step).
    /// </para>
    /// <para>
    /// With the ALC loop open (latch "RF: ALC_OPEN_LOOP_H" = 1 or "POW:ALC OFF") nothing levels the output: every
    /// component moves by the modulator's RF response at the carrier and the RF flatness correction at the carrier (while
    /// the channel correction is on), so that each component stands at its absolute RF response; with the latch the
    /// drive adds 0.625 dB per volt on the ALC loop integrator (with the ALC off the ALC loop model, SimulatedMxg.Alc.cs,
    /// and its power search set the drive). With the loop closed the ALC holds the level.
    /// </para>
    /// <para>
    /// ABUS "RF: ALC_LOG_DET" (V) reads the ALC detector: 1.6 V + 0.02 V/GHz plus 0.0095 V/dB (the slope, rising 0.15 mV/dB
    /// per GHz) times the total power in the loop: the set amplitude while the loop is closed, the sum of the components
    /// while it is open; 0.2 V while the RF is off (output off and latch "RF: ALC_RF_OFF_L" = 0).
    /// </para>
    /// </summary>
    public partial class SimulatedMxg
    {
        private static readonly double[] sIqIndex_kHz =
            { 10000, 250000, 500000, 1000000, 1500000, 2000000, 2500000, 3000000, 3500000, 4000000, 5000000, 6000000 };

        private static bool DefineIqChannelArrays()
        {
            DefineArray("BB: IQ FLATNESS INDEX", 0, 82000, 1000);
            foreach (string ch in new[] { "I", "Q" })
            {
                DefineArray("BB: " + ch + " FLATNESS MAGNITUDE", 83, 1.0);
                DefineArray("BB: " + ch + " FLATNESS PHASE", 83, 0.0);
            }
            for (int band = 0; band < sRfBandsEdge_kHz.Length; band++)
            {
                string n = band.ToString(CultureInfo.InvariantCulture);
                int size = IndexCount(RfFlatnessIndex_kHz(band));
                foreach (string set in new[] { "", "USER 5DB ", "USER 0DB ", "USER BYPASS " })
                {
                    DefineArray("BB: RF FLATNESS " + set + "MAGNITUDE " + n, size, 1.0);
                    DefineArray("BB: RF FLATNESS " + set + "PHASE " + n, size, 0.0);
                }
            }

            // The I/Q modulator's settings by carrier frequency (kHz index).
            DefineArray("BB: RF FREQ INDEX", sIqIndex_kHz);
            DefineArray("BB: IQ QUAD", sIqIndex_kHz.Length, 32768.0);
            DefineArray("BB: IQ GAIN IMB", sIqIndex_kHz.Length, 0.0);
            DefineArray("BB: IQ I OFFSET", sIqIndex_kHz.Length, 32768.0);
            DefineArray("BB: IQ Q OFFSET", sIqIndex_kHz.Length, 32768.0);
            DefineArray("BB: IQ PRELEVEL REF", sIqIndex_kHz.Length, 32767.0);
            DefineArray("BB: IQ VBLO", sIqIndex_kHz.Length, 42000.0);
            return true;
        }

        private static readonly bool sIqChannel =
            DefineIqChannelArrays() &&
            DefineLatch("RF: ALC_OPEN_LOOP_H", 0) &&
            DefineLatch("RF: ALC_RF_OFF_L", 0) &&
            DefineLatch("BB: IQ_I_GAIN_DAC", 1023) &&
            DefineAbus("RF: ALC_LOG_DET", 2, m => m.AlcLogDetector_V()) &&
            AddPowerTerm(m => m.AlcOpenLoop ? m.OpenLoopTerm_dB() : 0) &&
            Extend(m =>
            {
                m.On("[SOURce]:RADio:ARB:GPL:TONE", a => m.PlayBasebandTone(a), null);
                m.On("MEMory:DELete[:NAME]", a => { m.ArbTones.Clear(); m.ArbOn = false; }, null);
                m.On("CALibration:BBG:CHANnel:STARt", a => m.UserChannelCalStart_Hz = Num(a), a => Fmt(m.UserChannelCalStart_Hz));
                m.On("CALibration:BBG:CHANnel:STOP", a => m.UserChannelCalStop_Hz = Num(a), a => Fmt(double.IsNaN(m.UserChannelCalStop_Hz) ? m.MaxFrequency_Hz : m.UserChannelCalStop_Hz));
            });

        /// <summary>The carrier range a user channel correction calibration covers (stop NaN: the maximum frequency).</summary>
        public double UserChannelCalStart_Hz = 10e6;
        public double UserChannelCalStop_Hz = double.NaN;

        /// <summary>"I|Q, f": one real tone of frequency f on the I (cos) or Q (j cos) channel.</summary>
        private void PlayBasebandTone(string args)
        {
            string[] v = Args(args);
            if (v.Length < 2)
            {
                AddError(-109, "Missing parameter;tone");
                return;
            }
            double f = Math.Abs(Num(v[1]));
            Complex a = v[0].Trim().ToUpperInvariant().StartsWith("Q") ? new Complex(0, 0.5) : new Complex(0.5, 0);
            ArbTones.Clear();
            ArbTones[f] = a;
            ArbTones[-f] = f == 0 ? 2 * a : a;
            ArbOn = true;
        }

        /// <summary>True while the ALC loop is open: the open-loop latch is set or the ALC is off.</summary>
        public bool AlcOpenLoop => !AlcOn || (Latches.TryGetValue("RF: ALC_OPEN_LOOP_H", out double h) && h != 0);

        /// <summary>The symmetric baseband flatness correction of a channel ("I", "Q") at a baseband frequency, while on.</summary>
        private Complex SymmetricCorrection(string channel, double f)
        {
            if (!ChannelCorrectionOn) return Complex.One;
            List<double> index = GetArrayOrEmpty("BB: IQ FLATNESS INDEX");
            if (index.Count < 3) return Complex.One;
            double mag = InterpolateOnIndex(GetArrayOrEmpty("BB: " + channel + " FLATNESS MAGNITUDE"), index[0] * 1e3, index[2] * 1e3, Math.Abs(f), 1.0);
            double phase = InterpolateOnIndex(GetArrayOrEmpty("BB: " + channel + " FLATNESS PHASE"), index[0] * 1e3, index[2] * 1e3, Math.Abs(f), 0.0);
            return Complex.FromPolarCoordinates(mag, phase);
        }

        /// <summary>The RF flatness magnitude array the firmware applies for a band and attenuator step.</summary>
        private string RfFlatnessMagnitudeArray(int band, int step)
        {
            string b = band.ToString(CultureInfo.InvariantCulture);
            return FirmwareAtLeast(1, 10) ? "BB: RF FLATNESS " + AttenuatorSteps[step] + " MAGNITUDE " + b : "BB: RF FLATNESS MAGNITUDE " + b;
        }

        /// <summary>True when the firmware revision ("B.01.05") is at least major.minor.</summary>
        public bool FirmwareAtLeast(int major, int minor)
        {
            string[] p = (FirmwareRevision ?? "").Split('.');
            int a = p.Length > 1 && int.TryParse(p[1], out int x) ? x : 0;
            int b = p.Length > 2 && int.TryParse(p[2], out int y) ? y : 0;
            return a > major || (a == major && b >= minor);
        }

        /// <summary>The open-loop drive (dB): 0.625 dB per volt on the ALC loop integrator.</summary>
        public double OpenLoopDrive_dB() => 0.625 * AlcLoopIntegrator_V();

        /// <summary>
        /// With the loop open: the modulator's response and the RF flatness correction at the carrier (dB), and with the
        /// loop opened by the latch (the ALC itself on) the drive; with the ALC off the ALC loop model sets the drive.
        /// </summary>
        public double OpenLoopTerm_dB()
        {
            int step = AttenuatorStep();
            double term = (AlcOn ? OpenLoopDrive_dB() : 0) + ModulatorResponse_dB(Frequency_Hz, step);
            if (ChannelCorrectionOn) term += RfFlatnessCorrection_dB(Frequency_Hz, RfFlatnessBand(), step);
            return term;
        }

        /// <summary>The RF is on inside the ALC loop: the output is on, or the RF-off line is held released.</summary>
        public bool AlcRfOn => RFState || (Latches.TryGetValue("RF: ALC_RF_OFF_L", out double l) && l != 0);

        /// <summary>The total power (dBm) in the ALC loop: the set amplitude with the loop closed, the components' sum open.</summary>
        public double AlcLoopLevel_dBm()
        {
            if (!AlcOpenLoop) return Amplitude_dBm;
            double carrier = Amplitude_dBm + PowerTerms.Sum(t => t(this));
            if (!ArbOn) return carrier;
            double sum = 0;
            foreach (var c in ArbComponents())
                sum += c.Value.Magnitude * c.Value.Magnitude * Math.Pow(10, (c.Key == 0 ? 0 : RfResponse_dB(c.Key)) / 10);
            return carrier - ArbCarrierTerm_dB() + 10 * Math.Log10(Math.Max(sum, 1e-20));
        }

        /// <summary>The ALC log detector's slope at low frequencies (V/dB).</summary>
        public double AlcDetectorSlope_VperdB = 0.0095;

        /// <summary>The ALC log detector's voltage (V); 0.2 V with the RF off.</summary>
        public double AlcLogDetector_V()
        {
            if (!AlcRfOn) return 0.2;
            double f = Frequency_Hz / 1e9;
            return 1.6 + 0.02 * f + (AlcDetectorSlope_VperdB + 0.00015 * f) * AlcLoopLevel_dBm();
        }
    }
}
