// Stand-in for the CalTest Common services: sub-module (driver) service, results service and adapters, status service,
// the CalTest service base and the measurement properties panel.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Common.Services
{
    /// <summary>
    /// Hands measurements their drivers ("sub-modules") by name. The base finds drivers already made; a derived
    /// service builds them from the equipment service's devices.
    /// </summary>
    public class SubModuleService : IDisposable
    {
        protected IEquipmentService mEquipmentService;
        protected Dictionary<string, object> mDriverDictionary = new Dictionary<string, object>();

        public SubModuleService(IEquipmentService eqService)
        {
            mEquipmentService = eqService;
        }

        public IConfigurationService ConfigurationService { get; set; }

        /// <summary>The driver already made under this name, if any.</summary>
        public virtual object GetSubmodule(object requestor, string moduleName, bool throwException)
        {
            if (mDriverDictionary.TryGetValue(moduleName, out object d)) return d;
            if (throwException) throw new Exception("SubModuleService has no sub-module named " + moduleName);
            return null;
        }

        public virtual object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            object d = GetSubmodule(requestor, moduleName, false);
            if ((d == null || !type.IsInstanceOfType(d)) && throwException)
                throw new Exception(string.Format("SubModuleService could not find a match for {0} of type {1}", moduleName, type.Name));
            return d;
        }

        /// <summary>The driver of the given type, required.</summary>
        public object GetSubmodule(object requestor, string moduleName, Type type) => GetSubmodule(requestor, moduleName, type, true);

        public virtual void Dispose()
        {
            mDriverDictionary.Clear();
        }
    }

    /// <summary>The station's status display.</summary>
    public interface IStatusService
    {
        void WriteStatus(string text);
    }

    /// <summary>Collects result records per measurement and publishes them to its adapters.</summary>
    public interface IResultsService
    {
        void Open(object measurement, string name, string type, object parent);
        void AddValue(object measurement, string name, object value);
        void Publish(object measurement);
    }

    /// <summary>One published result record.</summary>
    public class ResultRecord
    {
        public string Name;
        public string Type;
        public List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in Values) parts.Add(kv.Key + "=" + Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture));
            return string.Format("[{0}] {1}: {2}", Type, Name, string.Join(", ", parts));
        }
    }

    /// <summary>Receives the published records.</summary>
    public abstract class TmrResultsAdapter
    {
        protected readonly IStatusService mStatusService;
        public readonly List<ResultRecord> Records = new List<ResultRecord>();

        protected TmrResultsAdapter(IStatusService statusService)
        {
            mStatusService = statusService;
        }

        public abstract string AdapterName { get; }

        public virtual void Write(ResultRecord record)
        {
            Records.Add(record);
            mStatusService?.WriteStatus(AdapterName + " " + record);
        }
    }

    /// <summary>Keeps the records of the run (the station's record file).</summary>
    public class RecordResultsAdapter : TmrResultsAdapter
    {
        public RecordResultsAdapter(IStatusService statusService) : base(statusService) { }
        public override string AdapterName => "Record";
    }

    /// <summary>The results manager: open record per measurement, published to every adapter.</summary>
    public class ResultsManager : Component, IResultsService
    {
        private readonly Dictionary<object, Stack<ResultRecord>> mOpen = new Dictionary<object, Stack<ResultRecord>>();
        public List<TmrResultsAdapter> Adapters { get; } = new List<TmrResultsAdapter>();

        /// <summary>Opens a record for the measurement; records opened while another is open nest inside it.</summary>
        public void Open(object measurement, string name, string type, object parent)
        {
            if (!mOpen.TryGetValue(measurement, out Stack<ResultRecord> open)) mOpen[measurement] = open = new Stack<ResultRecord>();
            open.Push(new ResultRecord { Name = name, Type = type });
        }

        public void AddValue(object measurement, string name, object value)
        {
            if (!mOpen.TryGetValue(measurement, out Stack<ResultRecord> open) || open.Count == 0)
                throw new InvalidOperationException("No result record is open for " + name);
            open.Peek().Values.Add(new KeyValuePair<string, object>(name, value));
        }

        /// <summary>Publishes the innermost open record of the measurement to every adapter.</summary>
        public void Publish(object measurement)
        {
            if (!mOpen.TryGetValue(measurement, out Stack<ResultRecord> open) || open.Count == 0) return;
            ResultRecord r = open.Pop();
            foreach (TmrResultsAdapter a in Adapters) a.Write(r);
        }
    }
}

namespace Agilent.CalTest.Common
{
    /// <summary>The "Meas Properties" panel: shows the measurement properties of the module's operations.</summary>
    public class MeasurementPropertiesControl : UserControl
    {
        public Agilent.CalTest.ModuleCommon.CalTestModule ParentModule { get; set; }
    }
}

namespace Agilent.CalTest.Common.CommonCoreServices
{
    /// <summary>Base of the services a CalTest module offers through GetService.</summary>
    public class CalTestService : Component
    {
    }
}
