// Stand-in for the Agilent.Etms MXG adjustment driver: RF path members (frequency, level, ALC, attenuator, cal elements).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface ISourceAdjustment
    {
        double Frequency_MHz { get; set; }
        double ReadCal(string calArrayName, int index);
        void WriteCal(string calArrayName, int index, double value);
    }

    public partial interface IMxgAdjustment
    {
        bool IsuWave { get; }
        bool IsSingleLoop { get; }
        bool OptionPresent(string option);
        double MinFrequency_MHz { get; }
        double MaxFrequency_MHz { get; }
        bool AlcOpen { get; set; }
        bool AttenHoldState { get; set; }
        double AttenLevel_dB { get; set; }
        void SetAtten(double atten_dB);
        void SetALCSpeedUp(bool on);
        void PowerSearchMode(bool on);
        bool unleveled { get; }
        void ClearErrorQueue();
        void OperationComplete();
        List<List<double>> GetTwoDimCalArray(string calArrayName);
        void WriteCalArray(string calArrayName, List<List<double>> array);
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        /// <summary>The microwave models: N5183, N5173.</summary>
        public bool IsuWave => ModelNumber.StartsWith("N5183") || ModelNumber.StartsWith("N5173");

        /// <summary>A single-loop synthesizer: the microwave models without the low phase noise option (UNX/UNY).</summary>
        public bool IsSingleLoop => IsuWave && !OptionPresent("UNX") && !OptionPresent("UNY");

        public bool OptionPresent(string option) =>
            GetOptionString().Split(',').Any(o => string.Equals(o.Trim(), option, StringComparison.OrdinalIgnoreCase));

        public double MinFrequency_MHz => QueryNumber("FREQ? MIN") / 1e6;
        public double MaxFrequency_MHz => QueryNumber("FREQ? MAX") / 1e6;

        public double Frequency_MHz
        {
            get => QueryNumber("FREQ?") / 1e6;
            set => WriteDevice("FREQ " + Num(value * 1e6));
        }

        public double Amplitude_dBm
        {
            get => QueryNumber("POW?");
            set => WriteDevice("POW " + Num(value));
        }

        /// <summary>True: the ALC loop is open (ALC off).</summary>
        public bool AlcOpen
        {
            get => QueryNumber("POW:ALC?") == 0;
            set => WriteDevice("POW:ALC " + (value ? "OFF" : "ON"));
        }

        /// <summary>True: the attenuator holds its setting (attenuator auto mode off).</summary>
        public bool AttenHoldState
        {
            get => QueryNumber("POW:ATT:AUTO?") == 0;
            set => WriteDevice("POW:ATT:AUTO " + (value ? "OFF" : "ON"));
        }

        /// <summary>The attenuator setting in dB; -1 is the bypass.</summary>
        public double AttenLevel_dB
        {
            get => QueryNumber("POW:ATT:BYP?") != 0 ? -1 : QueryNumber("POW:ATT?");
            set => SetAtten(value);
        }

        public void SetAtten(double atten_dB)
        {
            WriteDevice("POW:ATT:AUTO OFF");
            if (atten_dB < 0)
                WriteDevice("POW:ATT:BYP ON");
            else
            {
                WriteDevice("POW:ATT:BYP OFF");
                WriteDevice("POW:ATT " + Num(atten_dB));
            }
        }

        public void SetALCSpeedUp(bool on) => WriteDevice("DIAG:ALC:SPE " + (on ? "ON" : "OFF"));

        public void PowerSearchMode(bool on) => WriteDevice("POW:ALC:SEAR " + (on ? "ON" : "OFF"));

        /// <summary>The ALC cannot hold the level (questionable power condition, bit 1).</summary>
        public bool unleveled => ((int)QueryNumber("STAT:QUES:POW:COND?") & 2) != 0;

        public void ClearErrorQueue() => WriteDevice("*CLS");

        public void OperationComplete() => Query("*OPC?");

        public double ReadCal(string calArrayName, int index) =>
            QueryNumber("DIAG:CAL:ARRAY:ELEM? '" + calArrayName + "'," + index.ToString(CultureInfo.InvariantCulture));

        public void WriteCal(string calArrayName, int index, double value) =>
            WriteDevice("DIAG:CAL:ARRAY:ELEM '" + calArrayName + "'," + index.ToString(CultureInfo.InvariantCulture) + "," + Num(value));

        /// <summary>A two-dimensional cal array: its columns, each as long as the instrument says (DIAG:CAL:ARRAY:COL?).</summary>
        public List<List<double>> GetTwoDimCalArray(string calArrayName)
        {
            List<double> flat = GetCalArray(calArrayName);
            int length = (int)QueryNumber("DIAG:CAL:ARRAY:COL? '" + calArrayName + "'");
            var columns = new List<List<double>>();
            if (length <= 0) length = Math.Max(1, flat.Count);
            for (int i = 0; i < flat.Count; i += length)
                columns.Add(flat.Skip(i).Take(length).ToList());
            return columns;
        }

        public void WriteCalArray(string calArrayName, List<List<double>> array) =>
            WriteCalArray(calArrayName, array.SelectMany(c => c).ToList());
    }
}
