// Stand-in for the Agilent.Etms MXG adjustment driver: speaks SCPI to the instrument behind an IDirectIO.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver : IMxgAdjustment
    {
        protected readonly IDirectIO mIO;
        private string[] mIdn;

        public MxgAdjustmentDriver(IDirectIO io)
        {
            mIO = io ?? throw new ArgumentNullException(nameof(io), "The bench has no instrument for this driver");
        }

        public void WriteDevice(string command) => mIO.WriteDevice(command);

        public string ReadDevice()
        {
            string r = "";
            mIO.ReadDevice(ref r);
            return r;
        }

        protected string Query(string command)
        {
            WriteDevice(command);
            return ReadDevice();
        }

        protected double QueryNumber(string command) => double.Parse(Query(command), NumberStyles.Float, CultureInfo.InvariantCulture);

        protected static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

        public string QueryDevice(string command, out int error)
        {
            string r = Query(command);
            error = (int)double.Parse(Query("SYST:ERR:COUN?"), CultureInfo.InvariantCulture);
            return r;
        }

        public int TimeOut_ms { get; set; } = 10000;

        private string[] Idn => mIdn ?? (mIdn = Query("*IDN?").Split(','));

        public string ModelNumber => Idn.Length > 1 ? Idn[1].Trim() : "";

        public string FWRev => Idn.Length > 3 ? Idn[3].Trim() : "";

        public string GetOptionString() => Query("DIAG:INFO:OPT?");

        public double ReadLatch(string latchName) => QueryNumber("DIAG:LATCH? '" + latchName + "'");

        public void WriteLatch(string latchName, double value) => WriteDevice("DIAG:LATCH '" + latchName + "'," + Num(value));

        public void WriteCalArray(string calArrayName, List<double> array) =>
            WriteDevice("DIAG:CAL:ARRAY '" + calArrayName + "'" + string.Concat(array.Select(v => "," + Num(v))));

        public List<double> GetCalArray(string calArrayName)
        {
            string r = Query("DIAG:CAL:ARRAY? '" + calArrayName + "'");
            return r.Length == 0 ? new List<double>() : r.Split(',').Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToList();
        }

        public int GetCalArraySize(string calArrayName) => (int)QueryNumber("DIAG:CAL:ARRAY:SIZE? '" + calArrayName + "'");

        public void SetCalArraySize(string calArrayName, int size) => WriteDevice("DIAG:CAL:ARRAY:SIZE '" + calArrayName + "'," + size);

        public void RefreshCals() => WriteDevice("DIAG:CAL:REFRESH");

        public void FlushCal() => WriteDevice("DIAG:CAL:STORE");

        public void BackupCals() => WriteDevice("DIAG:CAL:BACKUP");

        public void Reset()
        {
            WriteDevice("*RST");
            Query("*OPC?");
        }

        public bool RFState
        {
            get => QueryNumber("OUTP?") != 0;
            set => WriteDevice("OUTP " + (value ? "ON" : "OFF"));
        }
    }
}
