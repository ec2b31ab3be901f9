// Stand-in for the CalTest Common measurement base: an abortable wait.

namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract partial class TmrMeasurementModule
    {
        /// <summary>Waits (the simulated bench settles at once, so it returns at once) unless an abort is requested.</summary>
        protected void Sleep(int time_ms, out bool abort)
        {
            abort = AbortRequested;
        }
    }
}
