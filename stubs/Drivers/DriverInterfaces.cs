// Stand-in for the Agilent.Etms instrument and measurement driver interfaces (members the module calls).
using System.Collections.Generic;

namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>Raw message I/O with an instrument.</summary>
    public interface IDirectIO
    {
        void WriteDevice(string command);
        void ReadDevice(ref string response);
    }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public enum PwrMtrChannel { CHA, CHB }

    /// <summary>A signal source whose calibration data can be adjusted.</summary>
    public partial interface ISourceAdjustment
    {
        bool RFState { get; set; }
        void WriteCalArray(string calArrayName, List<double> array);
        List<double> GetCalArray(string calArrayName);
        int GetCalArraySize(string calArrayName);
        void RefreshCals();
        void FlushCal();
    }

    /// <summary>The MXG's adjustment driver.</summary>
    public partial interface IMxgAdjustment : ISourceAdjustment
    {
        void WriteDevice(string command);
        string ReadDevice();
        string QueryDevice(string command, out int error);
        int TimeOut_ms { get; set; }
        string ModelNumber { get; }
        string FWRev { get; }
        string GetOptionString();
        double ReadLatch(string latchName);
        void WriteLatch(string latchName, double value);
        void SetCalArraySize(string calArrayName, int size);
        void BackupCals();
        void Reset();
    }

    /// <summary>A power meter channel with its sensor.</summary>
    public partial interface IPowerSensor
    {
        bool ZeroMeter();
        bool CalMeter();
    }

    public partial interface IPowerMeter
    {
    }

    public partial interface ISpectrumAnalyzer
    {
    }
}
