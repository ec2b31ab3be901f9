// Stand-in for the CalTest Common measurement base: committing calibration arrays an operation has already written itself.
namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract partial class TmrMeasurementModule
    {
        /// <summary>
        /// For operations that write their arrays to the DUT themselves: when commit is true the DUT stores what was
        /// written; the working copies are then dropped, so that nothing stale is written again at the end of the run.
        /// </summary>
        protected void CommitPreviouslyWrittenArraysByClearingArrayCache(bool commit)
        {
            if (commit) PersistCalArrays();
            mArrayCache.Clear();
            mModifiedArrays.Clear();
        }
    }
}
