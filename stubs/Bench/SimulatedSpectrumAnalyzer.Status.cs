// Stand-in for the X-series spectrum analyzer ("SA"): extension point for model parts and its operation status register.
using System;
using System.Collections.Generic;

namespace Agilent.Simulation
{
    public partial class SimulatedSpectrumAnalyzer
    {
        private static List<Action<SimulatedSpectrumAnalyzer>> sExtensions;
        private static List<Action<SimulatedSpectrumAnalyzer>> Extensions => sExtensions ?? (sExtensions = new List<Action<SimulatedSpectrumAnalyzer>>());

        /// <summary>Adds a part of the model: run on each new simulated analyzer, e.g. to register its SCPI handlers.</summary>
        protected static bool Extend(Action<SimulatedSpectrumAnalyzer> setup)
        {
            Extensions.Add(setup);
            return true;
        }

        /// <summary>
        /// The operation status condition: sweeping and measuring (bits 3 and 4) while sweeping continuously, waiting for a
        /// trigger (bit 5) in single sweep.
        /// </summary>
        public int OperationCondition => Continuous ? 0x18 : 0x20;

        /// <summary>
        /// Fixed per sweep mode; the real bits follow the running sweep.
        /// </summary>
        private static readonly bool sStatus =
            Extend(sa => sa.On("STATus:OPERation:CONDition", null, a => sa.OperationCondition.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
}
