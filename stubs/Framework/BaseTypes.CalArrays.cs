// Stand-in for the CalTest Common measurement base: committing working calibration arrays to the DUT, the short
// result forms and the return-upon-failure property.
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract partial class TmrMeasurementModule
    {
        /// <summary>True: a failing operation stops at its first failure.</summary>
        public bool ReturnImmediatelyUponFailure { get; set; }

        /// <summary>Starts a section of the progress bar: the given steps fill the given percentage of it.</summary>
        protected void SetProgressBarStepsForPercentage(int steps, int percentage) => SetProgressBarTotalSteps(steps);

        /// <summary>Writes the working copy of a calibration array to the DUT's working memory.</summary>
        protected void WriteModifiedArrayToDut(string calArrayName)
        {
            if (mArrayCache.TryGetValue(calArrayName, out List<double> a)) WriteCalArray(calArrayName, new List<double>(a));
        }

        /// <summary>When commit is true, writes the working copy of the array to the DUT and applies it.</summary>
        protected void CommitModifiedArrayToDut(bool commit, string calArrayName)
        {
            if (!commit) return;
            WriteModifiedArrayToDut(calArrayName);
            ApplyCalArrays();
        }

        private int mFailedResults;

        /// <summary>
        /// After the run: an outcome the operation left unknown is judged by its results (a result outside its limits
        /// fails it); after a passing run every array taken for writing goes to the DUT, is applied and stored.
        /// </summary>
        private void FinishRun()
        {
            if (Status == PrimaryOutcome.Unknown) Status = mFailedResults > 0 ? PrimaryOutcome.Fail : PrimaryOutcome.Pass;
            if (AbortRequested || CalTestStatus.From(Status) != CalTestStatusEnum.Passed || mModifiedArrays.Count == 0) return;
            foreach (string name in mModifiedArrays) WriteModifiedArrayToDut(name);
            ApplyCalArrays();
            PersistCalArrays();
        }

        protected void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits) =>
            UpdateFrequencyIndexedResult(arrayName, frequency_MHz, value, valueUnits, double.PositiveInfinity, double.NegativeInfinity);

        protected void UpdateIndexedResult(string arrayName, int calArrayIndex, double value, string valueUnits) =>
            UpdateIndexedResult(arrayName, calArrayIndex, value, valueUnits, double.PositiveInfinity, double.NegativeInfinity);
    }
}
