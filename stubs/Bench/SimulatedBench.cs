// Stand-in for the test station's equipment: the simulated bench (DUT, spectrum analyzer, power sensors) behind the
// CalTest equipment service.
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.Simulation
{
    /// <summary>The simulated bench: an MXG as "DUT", a spectrum analyzer "SA" and power meters "LF" and "MM" on its output.</summary>
    public class SimulatedBench : System.ComponentModel.Component, IEquipmentService
    {
        public readonly SimulatedMxg Dut;
        public readonly Dictionary<string, SimInstrument> Devices = new Dictionary<string, SimInstrument>(StringComparer.OrdinalIgnoreCase);

        public SimulatedBench(string model = "N5182B", string firmware = "B.01.10", string options = "503,UNT,1EA,656")
        {
            Dut = new SimulatedMxg(model, firmware, options);
            Devices["DUT"] = Dut;
            Devices["SA"] = new SimulatedSpectrumAnalyzer(Dut);
            Devices["LF"] = new SimulatedPowerMeter("LF", Dut);
            Devices["MM"] = new SimulatedPowerMeter("MM", Dut);
        }

        /// <summary>The instrument under the given name when it can serve the requested type; null when the bench lacks it.</summary>
        public object GetDevice(string deviceName, Type deviceType)
        {
            if (Devices.TryGetValue(deviceName, out SimInstrument d) && deviceType.IsInstanceOfType(d)) return d;
            return null;
        }
    }
}
