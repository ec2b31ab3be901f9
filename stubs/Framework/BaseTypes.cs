// Stand-in for the CalTest Common base types: the measurement (operation) base and the CalTest module base with its services.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Common.BaseTypes
{
    /// <summary>The base of every operation: lifecycle, services, progress, abort, results and calibration-array cache.</summary>
    public abstract partial class TmrMeasurementModule : MeasurementModule
    {
        private readonly Dictionary<string, List<double>> mArrayCache = new Dictionary<string, List<double>>();
        private readonly List<string> mModifiedArrays = new List<string>();
        private volatile bool mAbortRequested;

        protected TmrMeasurementModule()
        {
        }

        protected TmrMeasurementModule(IContainer container) : base(container)
        {
        }

        internal CalTestModule ParentModule { get; set; }

        private CalTestAlgorithmAttribute Info => GetType().GetCustomAttribute<CalTestAlgorithmAttribute>(false)
            ?? GetType().GetCustomAttributes<CalTestAlgorithmAttribute>(true).FirstOrDefault();

        public virtual int OperationNumber => Info.OperationNumber;
        public string OperationName => Info?.OperationName ?? GetType().Name;

        public PrimaryOutcome Status { get; set; }
        public bool AbortRequested => mAbortRequested;
        /// <summary>The operator (or host) asks the running operation to stop.</summary>
        public void RequestAbort() => mAbortRequested = true;

        public bool IsHouseStdConnectedToSA { get; set; }

        public virtual object GetService(Type serviceType) => ParentModule?.GetService(serviceType);

        protected SubModuleService SubmoduleService => ParentModule.SubModuleServiceForMeasurements;

        private IResultsService Results => (ParentModule as TmrCalTestModule)?.ResultsServiceForMeasurements;

        // ---------- lifecycle ----------
        protected virtual void UserAssemble() { }
        protected virtual void UserSetup() { }
        public abstract PrimaryOutcome UserRun(object[] vars);
        protected virtual void UserCleanup() { }

        /// <summary>Assembles the operation: its own UserAssemble, then the [Resource] fields it left empty.</summary>
        public void Assemble()
        {
            mAbortRequested = false;
            UserAssemble();
            for (Type t = GetType(); t != null && t != typeof(TmrMeasurementModule); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var r = f.GetCustomAttribute<ResourceAttribute>();
                    if (r != null && f.GetValue(this) == null)
                        f.SetValue(this, SubmoduleService.GetSubmodule(this, r.Name, f.FieldType, false));
                }
            }
            State = TmComponentState.Assembled;
        }

        public void Setup()
        {
            mArrayCache.Clear();
            mModifiedArrays.Clear();
            mFailedResults = 0;
            ProgressTotalSteps = 0;
            ProgressStep = 0;
            UserSetup();
            State = TmComponentState.SetUp;
        }

        public PrimaryOutcome Run(params object[] vars)
        {
            State = TmComponentState.Running;
            Status = UserRun(vars ?? new object[0]);
            FinishRun();
            return Status;
        }

        public void Cleanup()
        {
            UserCleanup();
            State = TmComponentState.Idle;
        }

        // ---------- progress ----------
        public int ProgressTotalSteps { get; private set; }
        public int ProgressStep { get; private set; }
        public event EventHandler ProgressChanged;

        protected void SetProgressBarTotalSteps(int steps)
        {
            ProgressTotalSteps = steps;
            ProgressStep = 0;
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void IncrementProgress()
        {
            ProgressStep++;
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        // ---------- calibration arrays: the DUT-specific access is supplied by the derived class ----------
        protected virtual void WriteCalArray(string calArrayName, List<double> array) => throw new NotSupportedException();
        protected virtual List<double> GetCalArray(string calArrayName) => throw new NotSupportedException();
        protected virtual void SetCalArraySize(string calArrayName, int size) => throw new NotSupportedException();
        protected virtual int GetCalArraySize(string calArrayName) => throw new NotSupportedException();
        protected virtual void PersistCalArrays() { }
        protected virtual void ApplyCalArrays() { }

        private List<double> Cached(string calArrayName)
        {
            if (!mArrayCache.TryGetValue(calArrayName, out List<double> a))
                mArrayCache[calArrayName] = a = GetCalArray(calArrayName);
            return a;
        }

        /// <summary>A copy of a calibration array, for reading.</summary>
        protected List<double> GetCalArrayForRead(string calArrayName) => new List<double>(Cached(calArrayName));

        /// <summary>The working copy of a calibration array; changes are written to the DUT when committed.</summary>
        protected List<double> GetCalArrayForReadWrite(string calArrayName)
        {
            if (!mModifiedArrays.Contains(calArrayName)) mModifiedArrays.Add(calArrayName);
            return Cached(calArrayName);
        }

        // ---------- results ----------
        /// <summary>Publishes one result; when the name is a working calibration array, the element is set too.</summary>
        protected virtual void UpdateIndexedResult(string arrayName, int calArrayIndex, double value, string valueUnits, double uL, double lL)
        {
            if (mArrayCache.TryGetValue(arrayName, out List<double> a) && calArrayIndex >= 0 && calArrayIndex < a.Count)
                a[calArrayIndex] = value;
            PublishResult(arrayName, "Index", calArrayIndex, value, valueUnits, uL, lL);
        }

        protected virtual void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits, double uL, double lL)
        {
            PublishResult(arrayName, "Frequency_MHz", frequency_MHz, value, valueUnits, uL, lL);
        }

        private void PublishResult(string name, string indexName, double index, double value, string units, double uL, double lL)
        {
            if (!(value <= uL && value >= lL)) mFailedResults++;
            IResultsService results = Results;
            if (results == null) return;
            results.Open(this, name, "Result", null);
            results.AddValue(this, indexName, index);
            results.AddValue(this, "Value", value);
            results.AddValue(this, "Units", units);
            results.AddValue(this, "UpperLimit", uL);
            results.AddValue(this, "LowerLimit", lL);
            results.AddValue(this, "Status", value <= uL && value >= lL ? "Pass" : "Fail");
            results.Publish(this);
        }
    }

    /// <summary>The run information the sequencer keeps: where in the results tree the sequence is.</summary>
    public class RunInfoService
    {
        public string RootFieldPath { get; } = "/";
        public string CurrentFieldPath { get; set; } = "/";
    }

    /// <summary>The CalTest module base with results adapters, panels, flags and the sub-module service.</summary>
    public abstract partial class TmrCalTestModule : CalTestModule
    {
        public RunInfoService RunInfoService { get; } = new RunInfoService();

        protected virtual List<TmrResultsAdapter> ResultsAdapters => new List<TmrResultsAdapter>();
        protected virtual IResultsService ResultsService => null;
        public virtual Dictionary<string, Control> Panels => new Dictionary<string, Control>();
        public virtual Dictionary<string, List<string>> ExpectedFlagsAndValues => new Dictionary<string, List<string>>();
        protected virtual SubModuleService SubModuleService => null;

        internal IResultsService ResultsServiceForMeasurements => ResultsService;

        internal override SubModuleService SubModuleServiceForMeasurements
        {
            get
            {
                SubModuleService s = SubModuleService;
                if (s != null && s.ConfigurationService == null) s.ConfigurationService = ConfigurationService;
                return s;
            }
        }

        /// <summary>Puts the module's own results service into its container, as the sequencer does at the start.</summary>
        protected void AddTmrServicesToContainer()
        {
            if (ResultsService is IComponent c) Add(c);
        }
    }
}
