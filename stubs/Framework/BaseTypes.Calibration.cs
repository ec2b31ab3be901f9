// Stand-in for the CalTest Common measurement base: committing the working cal arrays, graphs, progress by percentage
// and an abortable wait.
using System.Collections.Generic;
using Agilent.CalTest.Common;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract partial class TmrMeasurementModule
    {
        private GraphingService mGraphingService;

        /// <summary>The graphs the operation draws.</summary>
        public GraphingService GraphingService => mGraphingService ?? (mGraphingService = new GraphingService());

        /// <summary>Writes a working calibration array to the DUT (when passed) and has the DUT apply it.</summary>
        protected void CommitModifiedArrayToDut(bool passed, string calArrayName)
        {
            if (!passed || !mArrayCache.TryGetValue(calArrayName, out List<double> a)) return;
            WriteCalArray(calArrayName, a);
            mModifiedArrays.Remove(calArrayName);
            ApplyCalArrays();
        }

        /// <summary>After a passing run, the working arrays the operation changed and did not commit itself go to the DUT.</summary>
        private void CommitModifiedArrays()
        {
            if (CalTestStatus.From(Status) != CalTestStatusEnum.Passed) return;
            foreach (string name in mModifiedArrays.ToArray())
                CommitModifiedArrayToDut(true, name);
        }

        /// <summary>Starts a progress section of the given number of steps that covers the given percentage of the bar.</summary>
        protected void SetProgressBarStepsForPercentage(int steps, int percent)
        {
            ProgressTotalSteps = steps;
            ProgressStep = 0;
            ProgressPercentOfSection = percent;
            ProgressChanged?.Invoke(this, System.EventArgs.Empty);
        }

        public int ProgressPercentOfSection { get; private set; } = 100;

        /// <summary>Waits (the simulated bench settles at once, so it returns at once) unless an abort is requested.</summary>
        protected void Sleep(int time_ms, out bool abort)
        {
            abort = AbortRequested;
        }
    }
}
