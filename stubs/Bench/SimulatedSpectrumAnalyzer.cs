// Stand-in for the X-series spectrum analyzer ("SA"): simulated, measuring the simulated DUT's output spectrum.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// A simulated spectrum analyzer on the DUT's RF output. It reads the tones of the DUT's spectrum
    /// (<see cref="SimulatedMxg.Spectrum"/>) through its resolution bandwidth over a noise floor, with a marker that
    /// reads a frequency, the power in a band, a peak, or counts the frequency of the tone under it.
    /// </summary>
    public partial class SimulatedSpectrumAnalyzer : SimInstrument
    {
        public readonly SimulatedMxg Source;
        public double Center_Hz = 1.5e9, Span_Hz = 3e9, Rbw_Hz = 1e6, RefLevel_dBm = 0, Atten_dB = 10, SweepTime_s = 0.01;
        public int Averages, SweepPoints = 1001;
        public bool InternalReference = true, ReferenceOut = true, Continuous = true, Preamp;
        public string MarkerMode = "POS", Detector = "NORM";
        public double MarkerX;
        public double BandLeft, BandRight;
        /// <summary>Noise floor density, dBm/Hz (preamp off).</summary>
        public double NoiseDensity_dBmHz = -150;
        public bool ExternalReferencePresent = true;

        public SimulatedSpectrumAnalyzer(SimulatedMxg source)
        {
            Name = "SA";
            Source = source;
            Identity = "Agilent Technologies,N9020A,MY00009876,A.10.10";
            On("[SENSe]:FREQuency:CENTer", a => Center_Hz = Num(a), a => Fmt(Center_Hz));
            On("[SENSe]:FREQuency:SPAN", a => Span_Hz = Num(a), a => Fmt(Span_Hz));
            On("[SENSe]:BANDwidth[:RESolution]", a => Rbw_Hz = Num(a), a => Fmt(Rbw_Hz));
            On("DISPlay:WINDow:TRACe:Y[:SCALe]:RLEVel", a => RefLevel_dBm = Num(a), a => Fmt(RefLevel_dBm));
            On("[SENSe]:POWer[:RF]:ATTenuation", a => Atten_dB = Num(a), a => Fmt(Atten_dB));
            On("[SENSe]:POWer[:RF]:GAIN[:STATe]", a => Preamp = Bool(a), a => Preamp ? "1" : "0");
            On("[SENSe]:SWEep:TIME", a => SweepTime_s = Num(a), a => Fmt(SweepTime_s));
            On("[SENSe]:SWEep:POINts", a => SweepPoints = (int)Num(a), a => SweepPoints.ToString(CultureInfo.InvariantCulture));
            On("[SENSe]:AVERage:COUNt", a => Averages = (int)Num(a), a => Averages.ToString(CultureInfo.InvariantCulture));
            On("[SENSe]:ROSCillator:SOURce:TYPE", a => InternalReference = a.ToUpperInvariant().StartsWith("INT"), a => InternalReference ? "INT" : "EXT");
            On("[SENSe]:ROSCillator:OUTPut[:STATe]", a => ReferenceOut = Bool(a), a => ReferenceOut ? "1" : "0");
            On("STATus:QUEStionable:FREQuency:CONDition", null, a => ReferenceLocked ? "0" : "2");
            On("INITiate:CONTinuous", a => Continuous = Bool(a), a => Continuous ? "1" : "0");
            // Does nothing here; the real analyzer starts a new sweep.
            On("INITiate[:IMMediate]", a => { }, null);
            On("[SENSe]:DETector[:FUNCtion]", a => Detector = a.ToUpperInvariant(), a => Detector);
            On("CALCulate:MARKer:MODE", a => MarkerMode = a.ToUpperInvariant(), a => MarkerMode);
            On("CALCulate:MARKer:X", a => MarkerX = Num(a), a => Fmt(MarkerX));
            On("CALCulate:MARKer:FUNCtion:BAND:LEFT", a => BandLeft = Num(a), a => Fmt(BandLeft));
            On("CALCulate:MARKer:FUNCtion:BAND:RIGHt", a => BandRight = Num(a), a => Fmt(BandRight));
            On("CALCulate:MARKer:MAXimum", a => MarkerX = PeakFrequency(), null);
            On("CALCulate:MARKer:Y", null, a => Fmt(MarkerY()));
            On("CALCulate:MARKer:FCOunt:X", null, a => Fmt(CountedFrequency()));
            foreach (Action<SimulatedSpectrumAnalyzer> extend in Extensions) extend(this);
        }

        protected override void ResetState()
        {
            base.ResetState();
            Center_Hz = 1.5e9; Span_Hz = 3e9; Rbw_Hz = 1e6; RefLevel_dBm = 0; Atten_dB = 10; SweepTime_s = 0.01;
            Averages = 0; Preamp = false; MarkerMode = "POS"; Detector = "NORM"; MarkerX = Center_Hz;
        }

        /// <summary>Locked to its internal reference, or to the external one while it is present.</summary>
        public bool ReferenceLocked => InternalReference || ExternalReferencePresent;

        private double NoiseFloor_dBm => NoiseDensity_dBmHz - (Preamp ? 15 : 0) + Atten_dB - 10 + 10 * Math.Log10(Math.Max(Rbw_Hz, 1));

        /// <summary>The power read through the resolution filter centred on a frequency, noise floor included.</summary>
        public double PowerAt(double frequency_Hz)
        {
            // Detector, averaging, sweep points and sweep time are stored but change no reading
            // here, unlike the real analyzer.
            double w = Math.Pow(10, NoiseFloor_dBm / 10);
            foreach (var tone in Source.Spectrum())
            {
                double d = (tone.Key - frequency_Hz) / Math.Max(Rbw_Hz, 1);
                w += Math.Pow(10, tone.Value / 10) * Math.Exp(-2.77 * d * d); // gaussian filter, -3 dB at +-RBW/2
            }
            return 10 * Math.Log10(w);
        }

        private IEnumerable<KeyValuePair<double, double>> TonesInSpan() =>
            Source.Spectrum().Where(t => Math.Abs(t.Key - Center_Hz) <= Span_Hz / 2 + Rbw_Hz);

        private double PeakFrequency()
        {
            var tones = TonesInSpan().ToList();
            return tones.Count == 0 ? Center_Hz : tones.OrderByDescending(t => t.Value).First().Key;
        }

        /// <summary>The marker reading: in zero span the power at the centre; in a span the power at the marker.</summary>
        public double MarkerY()
        {
            // The band edges never enter this reading: the marker always reads one frequency,
            // where the real analyzer's band power function sums over the band.
            double f = Span_Hz == 0 ? Center_Hz : MarkerX;
            return PowerAt(f);
        }

        private double CountedFrequency()
        {
            double f = Span_Hz == 0 ? Center_Hz : MarkerX;
            var near = Source.Spectrum().Where(t => Math.Abs(t.Key - f) <= Math.Max(Rbw_Hz, Span_Hz / 2)).OrderByDescending(t => t.Value).ToList();
            return near.Count > 0 ? near[0].Key : f;
        }
    }
}
