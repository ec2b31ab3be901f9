// Stand-in for the CalTest Common measurement base: the pause / abort check point and the measurement's wait.
using System;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Common.Services
{
    /// <summary>Thrown at a check point when the operator asked the running measurement to stop.</summary>
    public class MeasurementAbortedException : OperationCanceledException
    {
        public MeasurementAbortedException(string message) : base(message) { }
    }

    /// <summary>The sequencer's pause service: a measurement calls Check at its safe points.</summary>
    public class PauseService
    {
        /// <summary>Returns at once, unless the operator asked the measurement to stop: then the measurement ends here.</summary>
        public void Check(object measurement)
        {
            if (measurement is BaseTypes.TmrMeasurementModule m && m.AbortRequested)
                throw new MeasurementAbortedException(m.OperationName + " stopped by the operator");
        }
    }
}

namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract partial class TmrMeasurementModule
    {
        private static readonly Services.PauseService sPauseService = new Services.PauseService();

        /// <summary>The sequencer's pause service.</summary>
        protected Services.PauseService PauseService => sPauseService;

        /// <summary>Waits the given time; abort tells whether the operator asked the measurement to stop.</summary>
        protected void Sleep(int time_ms, out bool abort)
        {
            MiscUtils.sleep(time_ms);
            abort = AbortRequested;
        }
    }
}
