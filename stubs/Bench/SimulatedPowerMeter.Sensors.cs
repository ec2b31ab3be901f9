// Stand-in for the power meter's sensors: their model numbers and the extension point for further parts of the meter model.
using System;
using System.Collections.Generic;

namespace Agilent.Simulation
{
    public partial class SimulatedPowerMeter
    {
        private static List<Action<SimulatedPowerMeter>> sExtensions;
        private static List<Action<SimulatedPowerMeter>> Extensions => sExtensions ?? (sExtensions = new List<Action<SimulatedPowerMeter>>());

        /// <summary>Adds a part of the meter model: run on each new simulated power meter, e.g. to register its SCPI handlers.</summary>
        protected static bool Extend(Action<SimulatedPowerMeter> setup)
        {
            Extensions.Add(setup);
            return true;
        }

        /// <summary>The model of the sensor on each channel (E-series: dual range; U-series: USB sensor, one channel).</summary>
        public readonly string[] SensorModel = { "E9304A", "E9304A" };

        private static readonly bool sSensorType =
            Extend(m => m.On("SERVice:SENSor:TYPE", null, a => "\"" + m.SensorModel[Channel(m.CurrentHeader)] + "\""));
    }
}
