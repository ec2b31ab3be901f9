// Stand-in for the MXG's analog bus (ABUS): its nodes and the ADCs that read them, part of the simulated DUT.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Simulation
{
    /// <summary>
    /// The ABUS model. Each node has a true voltage computed from the instrument's state and is read by one ADC
    /// (an index within the board's ADC set, the board being the node name's prefix: "RF", "MW", "BB").
    /// An ADC has a small offset and gain error; the board's cal arrays "&lt;board&gt;: ADC OFFSET" and
    /// "&lt;board&gt;: ADC GAIN" (one element per ADC) correct it: reading = (true * gainError + offsetError + offset) * gain,
    /// quantised to the ADC's 16-bit resolution over +-12 V.
    /// </summary>
    public partial class SimulatedMxg
    {
        private class AbusNode
        {
            public int Adc;
            public Func<SimulatedMxg, double> Volts;
        }

        private static Dictionary<string, AbusNode> sAbusNodes;
        private static Dictionary<string, AbusNode> AbusNodes => sAbusNodes ?? (sAbusNodes = new Dictionary<string, AbusNode>(StringComparer.OrdinalIgnoreCase));

        /// <summary>Adds an ABUS node, read by the given ADC of its board, with its true voltage computed from the state.</summary>
        protected static bool DefineAbus(string node, int adc, Func<SimulatedMxg, double> volts)
        {
            AbusNodes[node] = new AbusNode { Adc = adc, Volts = volts };
            return true;
        }

        /// <summary>The ADCs' offset errors (V), keyed "board:index", e.g. "RF:1".</summary>
        public readonly Dictionary<string, double> AdcOffsetError_V = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["RF:0"] = 0.012, ["RF:1"] = -0.009, ["RF:2"] = 0.015, ["MW:0"] = -0.011, ["BB:0"] = 0.006, ["BB:1"] = -0.005,
        };

        /// <summary>The ADCs' gain errors (ratio), keyed "board:index".</summary>
        public readonly Dictionary<string, double> AdcGainError = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["RF:0"] = 1.006, ["RF:1"] = 0.995, ["RF:2"] = 1.004, ["MW:0"] = 0.997, ["BB:0"] = 1.003, ["BB:1"] = 0.998,
        };

        private const double AbusLsb_V = 24.0 / 65536;

        private static readonly bool sAbusCore =
            DefineArray("RF: ADC OFFSET", 3, 0.0) &&
            DefineArray("RF: ADC GAIN", 3, 1.0) &&
            DefineAbus("RF: ATTEN_ACOM", 0, m => 0) &&
            DefineAbus("RF: POS_10VF", 0, m => 10.027165) &&
            DefineAbus("RF: SYNTH_GND", 1, m => 0) &&
            DefineAbus("RF: NEG_5VA_OFFSET_PD_REG", 1, m => -5.0031) &&
            DefineAbus("RF: REF_GND", 2, m => 0) &&
            DefineAbus("RF: POS_8V2_VREG", 2, m => 8.198572) &&
            Extend(m => m.On("DIAGnostic:ABUS", null, a => Fmt(m.ReadAbus(Args(a)[0]))));

        /// <summary>The true voltage on an ABUS node (V), or NaN when the node does not exist.</summary>

        /// <summary>An ABUS node as the DUT's ADC reads it, with the board's ADC cal arrays applied.</summary>
        public double ReadAbus(string node)
        {
            if (!AbusNodes.TryGetValue(node, out AbusNode n))
            {
                AddError(-224, "Illegal parameter value;abus node " + node);
                return 0;
            }
            string board = node.Split(':')[0].Trim();
            string key = board + ":" + n.Adc.ToString(CultureInfo.InvariantCulture);
            double raw = n.Volts(this) * (AdcGainError.TryGetValue(key, out double g) ? g : 1) + (AdcOffsetError_V.TryGetValue(key, out double o) ? o : 0);
            double offset = CalElement(board + ": ADC OFFSET", n.Adc, 0);
            double gain = CalElement(board + ": ADC GAIN", n.Adc, 1);
            double v = (raw + offset) * gain;
            return Math.Round(Math.Max(-12, Math.Min(12 - AbusLsb_V, v)) / AbusLsb_V) * AbusLsb_V;
        }

        /// <summary>An element of a working cal array, or the default when the array or element is missing.</summary>
        public double CalElement(string array, int index, double missing)
        {
            return CalArrays.TryGetValue(array, out List<double> a) && index >= 0 && index < a.Count ? a[index] : missing;
        }
    }
}
