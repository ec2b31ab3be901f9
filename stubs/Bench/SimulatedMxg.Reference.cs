// Stand-in for the MXG's frequency reference board, part of the simulated DUT: the 100 MHz reference VCO (tank DAC,
// detector, MUAT tune voltage) phase-locked to the internal TCXO/OCXO or to the external 10 MHz, and the reference N.f.
using System;
using System.Globalization;

namespace Agilent.Simulation
{
    /// <summary>
    /// The reference model. The 100 MHz VCO oscillates while its tank DAC ("RF: REF_MUAT_TANK_DAC") is inside a window;
    /// its detector ("RF: 100MHZ_DET") peaks mid-window. The VCO is locked to N.f x 2.5 MHz of the reference in use
    /// (internal oscillator, tuned by "RF: REF_INT_REF_OSC_TUNE_DAC", or the external 10 MHz while present and the
    /// source is automatic); its tune voltage ("RF: MUAT_TUNE_VOLT") is the frequency it must pull divided by its Kv,
    /// up to the rails. Every output frequency is scaled by the reference in use.
    /// </summary>
    public partial class SimulatedMxg
    {
        /// <summary>Tank DAC window in which the reference VCO oscillates, and the detector voltage at its centre.</summary>
        public double RefTankLow = 760, RefTankHigh = 2120, RefDetPeak_V = 0.62;
        /// <summary>The reference VCO's free-running frequency (Hz) and tuning sensitivity (Hz/V).</summary>
        public double RefVcoFree_Hz = 100e6 + 120, RefVcoKv_HzPerV = 230;
        /// <summary>The internal oscillator's error (ppm) at mid-scale of its tune DAC, and its pull over the DAC's half range (ppm).</summary>
        public double IntRefError_ppm = 0.35, IntRefPull_ppm = 1.0;
        /// <summary>An external 10 MHz reference is connected to the Ext Ref In port.</summary>
        public bool ExternalReferencePresent = true;
        public bool ReferenceAuto = true;
        public double RefNF = 40;

        private static readonly bool sReference =
            DefineLatch("RF: INT_ENABLE", 0x1FFFFFF) &&
            DefineLatch("RF: INT_CONDITION", 0xFF) &&
            DefineLatch("RF: REF_MUAT_TANK_DAC", 2048) &&
            DefineLatch("RF: REF_INT_REF_OSC_TUNE_DAC", 32768) &&
            DefineLatch("RF: REF_DIVIDER", 3) &&
            DefineLatch("RF: REF_CTL", 0) &&
            DefineLatch("RF: REF_PLL_CONTROL", 43) &&
            DefineLatch("RF: REF_PLL_GAIN_BW", 155) &&
            DefineLatch("RF: DCM_RESET", 0) &&
            DefineLatch("RF: SYNTH_OFFSET_PT_INT_BYPASS_H", 0) &&
            DefineLatch("RF: SYNTH_PRESTO_DITH_RST_L", 1) &&
            DefineArray("RF: REF MISC", 1500, 32768, 250) &&
            DefineAbus("RF: 100MHZ_DET", 2, m => m.RefDetector_V()) &&
            DefineAbus("RF: MUAT_TUNE_VOLT", 2, m => m.MuatTune_V()) &&
            Extend(m =>
            {
                m.On("DIAGnostic:REFerence:NF", a => m.RefNF = Num(a), a => Fmt(m.RefNF));
                m.On("[SOURce]:ROSCillator:SOURce:AUTO", a => m.ReferenceAuto = Bool(a), a => m.ReferenceAuto ? "1" : "0");
                m.On("[SOURce]:ROSCillator:SOURce", null, a => m.UsingExternalReference ? "EXT" : "INT");
            });

        public bool UsingExternalReference => ReferenceAuto && ExternalReferencePresent;

        /// <summary>The internal oscillator's frequency relative to nominal.</summary>
        public double InternalReferenceRatio =>
            1 + 1e-6 * (IntRefError_ppm + IntRefPull_ppm * (Latch("RF: REF_INT_REF_OSC_TUNE_DAC", 32768) - 32768) / 32768);

        /// <summary>The reference in use relative to nominal (the external one is exact).</summary>
        public double ReferenceRatio => UsingExternalReference ? 1 : InternalReferenceRatio;

        private double Latch(string name, double missing) => Latches.TryGetValue(name, out double v) ? v : missing;

        public double RefDetector_V()
        {
            double tank = Latch("RF: REF_MUAT_TANK_DAC", 0);
            if (tank <= RefTankLow || tank >= RefTankHigh) return 0.004;
            double x = (tank - (RefTankLow + RefTankHigh) / 2) / ((RefTankHigh - RefTankLow) / 2);
            return 0.004 + RefDetPeak_V * (1 - x * x);
        }

        public double MuatTune_V()
        {
            double target = RefNF * 2.5e6 * ReferenceRatio;
            return Math.Max(-10, Math.Min(10, (target - RefVcoFree_Hz) / RefVcoKv_HzPerV));
        }

        /// <summary>The frequency at the RF output for a set frequency: scaled by the reference in use.</summary>
        public double OutputFrequency_Hz(double set_Hz) => set_Hz * ReferenceRatio;
    }
}
