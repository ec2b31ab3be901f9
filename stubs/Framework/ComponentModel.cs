// Stand-in for the TMFramework / TMDeveloper component model: outcomes, resource attributes, measurement components.
using System;
using System.ComponentModel;

namespace Agilent.TMFramework.ComponentModel
{
    public enum PrimaryOutcome
    {
        None, Nil, Idle, NotRun, NotTested, Running, Unknown, Unreached,
        Pass, Passed, PASS, PASSED, Success, Completed, Done, ExecutionComplete, NoActionNeeded,
        Fail, Failed, FAIL, FAILED, Failure, FactoryLimitFail, Marginal, Partial, Incomplete,
        Error, ERROR, TestError, ToolException,
        Abort, Aborted, ABORTED, Aborted_User, UserAbort, UserAborted, ErrorAborted, Cancelled, Skipped, Obsolete
    }

    public enum TmComponentState { Created, Assembled, SetUp, Running, Idle, Disposed }

    public enum ResourceKind { MTDevice, Instrument, InstrumentLF, Submodule, SubModule, SUBMODULE, SubModuleResource, Driver, Analyzer, PowerSensor, SA, LocalFactory }

    /// <summary>Marks a field that the framework fills with the named resource when the measurement is assembled.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ResourceAttribute : Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public ResourceKind Kind { get; }
        public string Name { get; }
    }

    /// <summary>A measurement component: the unit the results service records values for.</summary>
    public class MeasurementModule : IComponent
    {
        public MeasurementModule()
        {
        }

        public MeasurementModule(IContainer container)
        {
            container?.Add(this);
        }

        public ISite Site { get; set; }
        public event EventHandler Disposed;
        public TmComponentState State { get; protected set; } = TmComponentState.Created;

        public virtual void Dispose()
        {
            State = TmComponentState.Disposed;
            Disposed?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Agilent.TMDeveloper.ComponentModel.Common
{
    /// <summary>Interactive diagnostic flags of a measurement.</summary>
    [Flags]
    public enum DiagnosticFlagsEnum { None = 0 }
}
