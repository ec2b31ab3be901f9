// Stand-in for the MXG firmware's reaction to settings: extension points called when a latch is written directly and
// when a new frequency or amplitude is set (the firmware then rewrites its hardware settings), part of the simulated DUT.
using System;
using System.Collections.Generic;

namespace Agilent.Simulation
{
    public partial class SimulatedMxg
    {
        private static List<Action<SimulatedMxg, string>> sLatchHooks;
        private static List<Action<SimulatedMxg, string>> LatchHooks => sLatchHooks ?? (sLatchHooks = new List<Action<SimulatedMxg, string>>());
        private static List<Action<SimulatedMxg>> sSettingHooks;
        private static List<Action<SimulatedMxg>> SettingHooks => sSettingHooks ?? (sSettingHooks = new List<Action<SimulatedMxg>>());

        /// <summary>Adds a part of the model run after a latch (named) is written with DIAG:LATCH.</summary>
        protected static bool OnLatchWrite(Action<SimulatedMxg, string> hook)
        {
            LatchHooks.Add(hook);
            return true;
        }

        /// <summary>Adds a part of the model run after a new frequency or amplitude is set, or the instrument is reset.</summary>
        protected static bool OnNewSetting(Action<SimulatedMxg> hook)
        {
            SettingHooks.Add(hook);
            return true;
        }

        private void LatchWritten(string name)
        {
            foreach (var hook in LatchHooks) hook(this, name);
        }

        private void NewSetting()
        {
            foreach (var hook in SettingHooks) hook(this);
        }
    }
}
