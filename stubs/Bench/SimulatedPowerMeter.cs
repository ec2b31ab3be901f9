// Stand-in for the dual-channel power meter and its sensors ("LF", "MM"): simulated, reading the simulated DUT's output.
using System;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// A simulated power meter with two channels, each with a sensor on the DUT's RF output. A sensor reads the DUT's
    /// output power plus the zero offset left since its last zero; zeroing with power present fails.
    /// </summary>
    public partial class SimulatedPowerMeter : SimInstrument
    {
        public readonly SimulatedMxg Source;
        public readonly double[] ZeroOffset_W = { 2e-9, 3e-9 };
        public readonly bool[] Calibrated = { false, false };
        public readonly double[] SensorFrequency_Hz = { 50e6, 50e6 };
        public int ZeroCount;

        public SimulatedPowerMeter(string name, SimulatedMxg source)
        {
            Name = name;
            Source = source;
            Identity = "Agilent Technologies,N1914A,MY00005678,A1.01.07";
            On("CALibration:ZERO:AUTO", a => Zero(Suffix(CurrentHeader)), null);
            On("CALibration:AUTO", a => Calibrated[Channel(CurrentHeader)] = true, null);
            On("[SENSe]:FREQuency", a => SensorFrequency_Hz[Channel(CurrentHeader)] = Num(a), a => Fmt(SensorFrequency_Hz[Channel(CurrentHeader)]));
            On("FETCh", null, a => Fmt(Reading_dBm(Channel(CurrentHeader))));
            On("READ", null, a => Fmt(Reading_dBm(Channel(CurrentHeader))));
            On("MEASure", null, a => Fmt(Reading_dBm(Channel(CurrentHeader))));
            foreach (Action<SimulatedPowerMeter> extend in Extensions) extend(this);
        }

        private static int Channel(string header) => Math.Max(0, Math.Min(1, Suffix(header) - 1));

        private void Zero(int channel)
        {
            int c = Math.Max(0, Math.Min(1, channel - 1));
            double present_W = Math.Pow(10, (Source.OutputPower_dBm() - 30) / 10);
            if (present_W > 1e-9)
            {
                AddError(-231, "Data questionable;ZERO ERROR");
                return;
            }
            ZeroOffset_W[c] = present_W;
            ZeroCount++;
        }

        /// <summary>The power read on a channel: the total power of the DUT's output spectrum plus the zero offset, in dBm.</summary>
        public double Reading_dBm(int channel)
        {
            // Ignores the sensor frequency and the calibration state; a real sensor applies its
            // cal factor at the set frequency.
            double w = Source.Spectrum().Sum(t => Math.Pow(10, (t.Value - 30) / 10)) + ZeroOffset_W[channel];
            return 10 * Math.Log10(w) + 30;
        }
    }
}
