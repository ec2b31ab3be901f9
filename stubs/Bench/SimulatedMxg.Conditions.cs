// Stand-in for the MXG firmware's status monitoring and cal element access, part of the simulated DUT: a condition
// (e.g. the reference loop out of lock) is reported as an error while it lasts, once per clearing of the error queue.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Agilent.Simulation
{
    public partial class SimulatedMxg
    {
        private class Condition
        {
            public int Number;
            public string Text;
            public Func<SimulatedMxg, bool> Present;
        }

        private static List<Condition> sConditions;
        private static List<Condition> Conditions => sConditions ?? (sConditions = new List<Condition>());
        private readonly HashSet<int> mReportedConditions = new HashSet<int>();

        /// <summary>Adds a monitored condition, reported as the given error while it is present.</summary>
        protected static bool DefineCondition(int number, string text, Func<SimulatedMxg, bool> present)
        {
            Conditions.Add(new Condition { Number = number, Text = text, Present = present });
            return true;
        }

        /// <summary>
        /// The firmware checks its conditions before it handles each command: a present condition not yet reported since
        /// the error queue was last cleared is reported; one that has gone away may be reported again when it returns.
        /// </summary>
        private void CheckConditions(string command)
        {
            if (command.Trim().StartsWith("*CLS", StringComparison.OrdinalIgnoreCase))
            {
                mReportedConditions.Clear();
                return;
            }
            foreach (Condition c in Conditions)
            {
                if (!c.Present(this)) mReportedConditions.Remove(c.Number);
                else if (mReportedConditions.Add(c.Number)) AddError(c.Number, c.Text);
            }
        }

        /// <summary>The reference VCO cannot follow the reference: its tune voltage would lie beyond the rails.</summary>
        public bool ReferenceUnlocked => Math.Abs((RefNF * 2.5e6 * ReferenceRatio - RefVcoFree_Hz) / RefVcoKv_HzPerV) > 10;

        private static readonly bool sConditionsCore =
            DefineCondition(512, "Reference unlocked", m => m.ReferenceUnlocked) &&
            Extend(m => m.On("DIAGnostic:CALibration:ARRay:ELEMent",
                a => { var v = Args(a); m.GetArray(v[0])[(int)Num(v[1])] = Num(v[2]); if (!m.WrittenArrays.Contains(v[0])) m.WrittenArrays.Add(v[0]); },
                a => { var v = Args(a); var arr = m.GetArray(v[0]); int i = (int)Num(v[1]); return Fmt(i >= 0 && i < arr.Count ? arr[i] : 0); }));
    }
}
