// Stand-in for the CalTest ModuleCommon framework: the algorithm attribute, host services and the CalTest module base.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public enum OperationTypeEnum
    {
        None, NONE, Unknown, Standard, Normal, Other, MainOperation, SingleOperation, Adjustment, AdjustInstrument, Alignment,
        Cal, CALIBRATION, Calibration, Calibrate, CalibrateStep, CalibrationOperation, Calibrator, CalTestCal,
        AlgorithmBasedCalibration, Measurement, Verification, NonDestructiveTest, CppCpkTest, Manual, HW_OPEN
    }

    public enum OperationRecoverTypeEnum
    {
        None, NONE, Default, Normal, Standard, Adjustment, ABORT, ByAbortOperation, FailCompletely, LastItem,
        MustTouchDuringRecover, NoRecover, NoRecovery, NotSupported, Preset, RecoverNothing, RepeatableWhenFailed,
        Restart_From_Beginning_Of_Operation, UnknownAndResistiveShort, WARN
    }

    /// <summary>Marks a class as a CalTest operation with its number and name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int operationNumber, string operationName = "",
            OperationTypeEnum operationType = OperationTypeEnum.Standard,
            OperationRecoverTypeEnum recoverType = OperationRecoverTypeEnum.Standard)
        {
            OperationNumber = operationNumber;
            OperationName = operationName;
            OperationType = operationType;
            RecoverType = recoverType;
        }

        /// <summary>The form with named arguments: [CalTestAlgorithm(ID: n, Name: "...", Operation: ...)].</summary>
        public CalTestAlgorithmAttribute(int ID, string Name, OperationTypeEnum Operation)
            : this(ID, Name, Operation, OperationRecoverTypeEnum.Standard)
        {
        }

        public int OperationNumber { get; }
        public string OperationName { get; }
        public OperationTypeEnum OperationType { get; }
        public OperationRecoverTypeEnum RecoverType { get; }
    }

    /// <summary>The bench's instruments by name.</summary>
    public interface IEquipmentService
    {
        object GetDevice(string deviceName, Type deviceType);
    }

    /// <summary>The station's configuration: flags and the working directory.</summary>
    public interface IConfigurationService
    {
        string GetFlag(string flagName);
        string WorkingDirectory { get; }
    }

    /// <summary>The sequencer's operator interaction.</summary>
    public interface ISequenceService
    {
        /// <summary>Shows a message with up to five buttons and returns the 1-based number of the button chosen.</summary>
        int PopupDialogBox(string message, string button1, string button2, string button3, string button4, string button5);
    }

    /// <summary>
    /// The CalTest module base: finds the operations by their attribute, hands out services and runs an operation
    /// through its assemble / setup / run / cleanup lifecycle.
    /// </summary>
    public abstract partial class CalTestModule : IComponent
    {
        protected Dictionary<int, TmrMeasurementModule> mAlgorithms = new Dictionary<int, TmrMeasurementModule>();
        private readonly Dictionary<Type, object> mServices = new Dictionary<Type, object>();
        private readonly List<IComponent> mComponents = new List<IComponent>();

        public ISite Site { get; set; }
        public event EventHandler Disposed;

        /// <summary>Components held by the module (services it made itself).</summary>
        protected List<IComponent> ComponentList => mComponents;

        public void Add(IComponent component)
        {
            if (!mComponents.Contains(component)) mComponents.Add(component);
        }

        /// <summary>The host hands the module a service.</summary>
        public void AddService(Type serviceType, object service) => mServices[serviceType] = service;

        public virtual object GetService(Type serviceType)
        {
            if (mServices.TryGetValue(serviceType, out object s)) return s;
            foreach (object o in mServices.Values.Concat(mComponents))
                if (serviceType.IsInstanceOfType(o)) return o;
            return null;
        }

        protected IConfigurationService ConfigurationService => (IConfigurationService)GetService(typeof(IConfigurationService));

        private IEnumerable<(CalTestAlgorithmAttribute info, Type type)> Algorithms()
        {
            foreach (Type t in GetType().Assembly.GetTypes())
            {
                var info = t.GetCustomAttribute<CalTestAlgorithmAttribute>(false);
                if (info != null && !t.IsAbstract && typeof(TmrMeasurementModule).IsAssignableFrom(t))
                    yield return (info, t);
            }
        }

        /// <summary>Decides whether an operation is left out (true) for this station and DUT.</summary>
        protected virtual bool FilterOperations(CalTestAlgorithmAttribute info, Type t) => false;

        public virtual List<int> GetOperationsIDs()
        {
            return Algorithms().Where(a => !FilterOperations(a.info, a.type)).Select(a => a.info.OperationNumber).OrderBy(n => n).ToList();
        }

        public virtual string GetOperationGroupName(int operationID) => "";

        public string GetOperationName(int operationID)
        {
            return Algorithms().Where(a => a.info.OperationNumber == operationID).Select(a => a.info.OperationName).FirstOrDefault();
        }

        /// <summary>Makes the operation with the given number, unless it is unknown or filtered out.</summary>
        public virtual object GetCalTestAlgorithm(int operationID)
        {
            foreach (var a in Algorithms())
            {
                if (a.info.OperationNumber != operationID || FilterOperations(a.info, a.type)) continue;
                var m = (TmrMeasurementModule)Activator.CreateInstance(a.type, true);
                m.ParentModule = this;
                return m;
            }
            throw new ArgumentException("Operation " + operationID + " is not offered by this module");
        }

        public virtual void StartSequence() { }
        public virtual void EndSequence() { }
        public virtual void WriteLogfileHeader(TmrMeasurementModule measurement) { }
        public virtual void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome) { }

        internal abstract Agilent.CalTest.Common.Services.SubModuleService SubModuleServiceForMeasurements { get; }

        /// <summary>
        /// Runs one operation the way the CalTest executive does: assemble, log header, setup, run, cleanup, log footer.
        /// An exception ends the operation with an error outcome.
        /// </summary>
        public CalTestStatusEnum RunAlgorithm(TmrMeasurementModule measurement)
        {
            PrimaryOutcome outcome;
            bool headerWritten = false;
            try
            {
                measurement.Assemble();
                WriteLogfileHeader(measurement);
                headerWritten = true;
                measurement.Setup();
                try
                {
                    outcome = measurement.Run();
                }
                finally
                {
                    measurement.Cleanup();
                }
            }
            catch (Exception ex)
            {
                Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.logErrorMessage(measurement.OperationName, (ex.InnerException ?? ex).Message);
                outcome = ex is OperationCanceledException ? PrimaryOutcome.Aborted : PrimaryOutcome.Error;
            }
            if (measurement.AbortRequested && outcome != PrimaryOutcome.Error) outcome = PrimaryOutcome.Aborted;
            CalTestStatusEnum status = CalTestStatus.From(outcome);
            if (headerWritten) WriteLogfileFooter(measurement, status);
            return status;
        }

        public virtual void Dispose()
        {
            foreach (var m in mAlgorithms.Values) m.Dispose();
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Agilent.CalTest.Common
{
    public enum CalTestStatusEnum { NotRun, Passed, Failed, Aborted, Error }

    public static class CalTestStatus
    {
        public static CalTestStatusEnum From(PrimaryOutcome o)
        {
            switch (o)
            {
                case PrimaryOutcome.Pass: case PrimaryOutcome.Passed: case PrimaryOutcome.PASS: case PrimaryOutcome.PASSED:
                case PrimaryOutcome.Success: case PrimaryOutcome.Completed: case PrimaryOutcome.Done:
                case PrimaryOutcome.ExecutionComplete: case PrimaryOutcome.NoActionNeeded:
                    return CalTestStatusEnum.Passed;
                case PrimaryOutcome.Abort: case PrimaryOutcome.Aborted: case PrimaryOutcome.ABORTED: case PrimaryOutcome.Aborted_User:
                case PrimaryOutcome.UserAbort: case PrimaryOutcome.UserAborted: case PrimaryOutcome.Cancelled:
                    return CalTestStatusEnum.Aborted;
                case PrimaryOutcome.Error: case PrimaryOutcome.ERROR: case PrimaryOutcome.TestError: case PrimaryOutcome.ToolException:
                case PrimaryOutcome.ErrorAborted:
                    return CalTestStatusEnum.Error;
                case PrimaryOutcome.None: case PrimaryOutcome.Nil: case PrimaryOutcome.NotRun: case PrimaryOutcome.NotTested:
                case PrimaryOutcome.Skipped: case PrimaryOutcome.Idle:
                    return CalTestStatusEnum.NotRun;
                default:
                    return CalTestStatusEnum.Failed;
            }
        }
    }
}
