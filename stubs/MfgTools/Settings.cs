// Stand-in for the CalTest Common setting helpers: a DUT setting (DAC latch) with limits and resolution, and the
// measurement contract the iteration routines drive.
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>A measurement an iteration can repeat: it makes a reading and keeps the last value.</summary>
    public interface IMeasurement
    {
        string MeasName { get; }
        double MeasValue { get; set; }
        double MakeMeas();
    }

    public partial class AbusMeas : IMeasurement
    {
    }

    /// <summary>A setting of the DUT with lower/upper limits and a resolution; applying it clips and rounds the value.</summary>
    public abstract partial class Setting
    {
        protected Setting(string name, double value, double lowerLimit, double upperLimit, double resolution)
        {
            SettingName = name;
            SettingValue = value;
            SettingLowerLimit = lowerLimit;
            SettingUpperLimit = upperLimit;
            SettingResolution = resolution;
        }

        public string SettingName { get; set; }
        public double SettingValue { get; set; }
        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }
        public double SettingResolution { get; set; }

        /// <summary>The value clipped to the limits and rounded to the resolution.</summary>
        public double Clip(double value)
        {
            double v = Math.Max(SettingLowerLimit, Math.Min(SettingUpperLimit, value));
            if (SettingResolution > 0) v = Math.Round(v / SettingResolution) * SettingResolution;
            return Math.Max(SettingLowerLimit, Math.Min(SettingUpperLimit, v));
        }

        /// <summary>Applies the value (clipped and rounded) to the DUT and keeps it.</summary>
        public void ApplySetting(double value)
        {
            SettingValue = Clip(value);
            Write(SettingValue);
        }

        /// <summary>Reads the setting back from the DUT and keeps it.</summary>
        public double ReadSetting()
        {
            SettingValue = Read();
            return SettingValue;
        }

        protected abstract void Write(double value);
        protected abstract double Read();
    }

    /// <summary>A DAC of the DUT, set through its latch.</summary>
    public partial class DacSetting : Setting
    {
        protected readonly ISourceAdjustment mDut;

        public DacSetting(ISourceAdjustment dut, string latchName, double value, double lowerLimit, double upperLimit, double resolution)
            : base(latchName, value, lowerLimit, upperLimit, resolution)
        {
            mDut = dut;
        }

        protected override void Write(double value) => mDut.WriteLatch(SettingName, value);
        protected override double Read() => mDut.ReadLatch(SettingName);
    }
}
