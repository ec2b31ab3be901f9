// Stand-in for the CalTest Common measurement helpers: settings (DAC latches) and measurement objects
// (spectrum analyzer power) that act on the instruments they are given.
using System;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A setting that can be applied to hardware and read back, kept inside its limits and resolution.</summary>
    public abstract class Setting
    {
        public string Name { get; protected set; }
        public string SettingName { get => Name; set => Name = value; }
        public double SettingInitialValue { get; set; }
        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }
        public double SettingResolution { get; set; }
        public double CurrentSetting { get; protected set; }

        /// <summary>The value clipped to the limits and rounded to the resolution.</summary>
        public double Legal(double value)
        {
            double v = MiscUtils.clip(value, SettingLowerLimit, SettingUpperLimit);
            if (SettingResolution > 0) v = Math.Round(v / SettingResolution) * SettingResolution;
            return MiscUtils.clip(v, SettingLowerLimit, SettingUpperLimit);
        }

        public void ApplySetting(double value)
        {
            CurrentSetting = Legal(value);
            Write(CurrentSetting);
        }

        public double ReadSetting()
        {
            CurrentSetting = Read();
            return CurrentSetting;
        }

        protected abstract void Write(double value);
        protected abstract double Read();
    }

    /// <summary>A DAC (or other latch) of the MXG: (DUT, latch name, initial value, lower limit, upper limit, increment).</summary>
    public class DacSetting : Setting
    {
        private readonly IMxgAdjustment mDut;

        public DacSetting(ISourceAdjustment dut, string latchName, double initialValue, double lowerLimit, double upperLimit, double increment)
        {
            mDut = (IMxgAdjustment)dut;
            Name = latchName;
            SettingInitialValue = initialValue;
            SettingLowerLimit = lowerLimit;
            SettingUpperLimit = upperLimit;
            SettingResolution = increment;
            CurrentSetting = initialValue;
        }

        protected override void Write(double value) => mDut.WriteLatch(Name, value);
        protected override double Read() => mDut.ReadLatch(Name);
    }

    /// <summary>A measurement that can be set up and made; MeasValue keeps the last result.</summary>
    public abstract class Meas
    {
        public string Name { get; protected set; }
        public string MeasName => Name;
        public double MeasValue { get; set; }

        public virtual void SetupMeas() { }

        public double MakeMeas()
        {
            MeasValue = Measure();
            return MeasValue;
        }

        protected abstract double Measure();
    }

    /// <summary>
    /// A spectrum analyzer power reading at its centre frequency: (analyzer, name, offset subtracted, verbosity,
    /// averages, preset first, marker function "Band"/"Off", marker type "Normal").
    /// </summary>
    public class SpecAnalyzerMeas : Meas
    {
        private readonly ISpectrumAnalyzer mSA;
        private readonly string mMarkerFunction;
        private readonly string mMarkerType;
        public double Offset { get; set; }

        public SpecAnalyzerMeas(ISpectrumAnalyzer sa, string name, double offset, int verbosity, int numAverages, bool preset, string markerFunction, string markerType)
        {
            mSA = sa;
            Name = name;
            Offset = offset;
            mMarkerFunction = markerFunction;
            mMarkerType = markerType;
            if (preset) sa.Preset();
        }

        public override void SetupMeas()
        {
            mSA.MarkerFunction = mMarkerFunction;
            mSA.MarkerType = mMarkerType;
        }

        protected override double Measure()
        {
            SetupMeas();
            mSA.TakeSweep();
            return mSA.MarkerRead() - Offset;
        }

        /// <summary>Measures until two readings in a row agree within the tolerance (at most 10 readings).</summary>
        public double MakeSettledMeas(double tolerance, double deltaTolerance, bool verbose)
        {
            double last = MakeMeas();
            for (int i = 0; i < 10; i++)
            {
                double now = MakeMeas();
                if (Math.Abs(now - last) <= tolerance) return now;
                last = now;
            }
            return last;
        }

        /// <summary>Measures until two readings in a row agree within the tolerance, at most maxReadings readings.</summary>
        public double MakeSettledMeas(double tolerance, int maxReadings)
        {
            double last = MakeMeas();
            for (int i = 1; i < maxReadings; i++)
            {
                double now = MakeMeas();
                if (Math.Abs(now - last) <= tolerance) return now;
                last = now;
            }
            return last;
        }
    }
}
