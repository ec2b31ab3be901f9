// Stand-in for the CalTest Common measurement helpers: settings (DAC latches) and measurement objects
// (spectrum analyzer power) that act on the instruments they are given.
using System;
using System.Collections.Generic;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>A setting that can be applied to hardware and read back, kept inside its limits and resolution.</summary>
    public abstract class Setting
    {
        protected Setting()
        {
        }

        /// <summary>A setting with its name, initial value, limits and resolution.</summary>
        protected Setting(string name, double setting, double lowerLimit, double upperLimit, double resolution)
        {
            Name = name;
            SettingInitialValue = setting;
            CurrentSetting = setting;
            SettingLowerLimit = lowerLimit;
            SettingUpperLimit = upperLimit;
            SettingResolution = resolution;
        }

        public string Name { get; protected set; }
        public string SettingName { get => Name; set => Name = value; }
        public double SettingInitialValue { get; set; }
        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }
        public double SettingResolution { get; set; }
        public double CurrentSetting { get; protected set; }
        public double SettingValue { get => CurrentSetting; protected set => CurrentSetting = value; }

        /// <summary>The value clipped to the limits and rounded to the resolution.</summary>
        public double Legal(double value)
        {
            double v = MiscUtils.clip(value, SettingLowerLimit, SettingUpperLimit);
            if (SettingResolution > 0) v = Math.Round(v / SettingResolution) * SettingResolution;
            return MiscUtils.clip(v, SettingLowerLimit, SettingUpperLimit);
        }

        public virtual void ApplySetting(double value)
        {
            CurrentSetting = Legal(value);
            Write(CurrentSetting);
        }

        public virtual double ReadSetting()
        {
            CurrentSetting = Read();
            return CurrentSetting;
        }

        protected virtual void Write(double value) { }
        protected virtual double Read() => CurrentSetting;
    }

    /// <summary>A measurement that can be set up and made; MeasValue keeps the last result.</summary>
    public abstract class Meas
    {
        public string MeasName { get; set; }
        public double MeasValue { get; set; }

        public virtual void SetupMeas() { }

        public abstract double MakeMeas();

        /// <summary>Readings averaged per measurement.</summary>
        public virtual int MeasNumAverages { get; set; } = 1;
    }

    /// <summary>
    /// A search for the setting at which a measurement reaches DesiredMeas: (name, setting, measurement, start setting,
    /// last measured value, desired measurement, tolerance on the measurement, reserved, maximum iterations). The first
    /// step is Step, or 1/64 of the setting's range while Step is 0.
    /// </summary>
    public partial class MinimizeOffsetIteration
    {
        public string Name;
        public Setting Setting;
        public Meas Meas;
        public double Step;
        public double LastMeas;
        public double Start;
        public double Tolerance { get; set; }
        public double End;
        public int MaxIterations;

        public MinimizeOffsetIteration(string name, Setting setting, Meas meas, double settingValue, double lastMeas, double desiredMeas, double tolerance, double end, int maxIterations)
        {
            Name = name;
            Setting = setting;
            Meas = meas;
            Start = settingValue;
            LastMeas = lastMeas;
            DesiredMeas = desiredMeas;
            Tolerance = tolerance;
            End = end;
            MaxIterations = maxIterations;
        }
    }

    public static partial class IterationRoutines
    {
        /// <summary>
        /// Secant search for the setting that makes the measurement equal DesiredMeas (zero unless set). Converges when the measurement is within the
        /// tolerance or when the next setting is one already tried (the setting's resolution is reached); the best setting
        /// found is applied. Returns false when it does not converge within the maximum iterations.
        /// </summary>
        public static bool minimizeOffset(MinimizeOffsetIteration it, out int numErrors, out int numToConverge)
        {
            numErrors = 0;
            Setting s = it.Setting;
            double step = it.Step != 0 ? it.Step : Math.Max(s.SettingResolution, (s.SettingUpperLimit - s.SettingLowerLimit) / 64);
            var tried = new Dictionary<double, double>();
            double x0 = s.Legal(it.Start);
            s.ApplySetting(x0);
            double m0 = it.Meas.MakeMeas() - it.DesiredMeas;
            tried[s.CurrentSetting] = m0;
            double x1 = s.Legal(x0 + step);
            for (numToConverge = 1; numToConverge <= Math.Max(1, it.MaxIterations); numToConverge++)
            {
                if (Math.Abs(m0) <= it.Tolerance) break;
                if (tried.ContainsKey(x1))
                {
                    ApplyBest(s, tried);
                    it.LastMeas = tried[s.CurrentSetting] + it.DesiredMeas;
                    it.Start = s.CurrentSetting;
                    it.NumIterations = numToConverge;
                    return true;
                }
                s.ApplySetting(x1);
                double m1 = it.Meas.MakeMeas() - it.DesiredMeas;
                tried[s.CurrentSetting] = m1;
                double next = m1 == m0 ? x1 + (x1 - x0) : x1 - m1 * (x1 - x0) / (m1 - m0);
                x0 = x1; m0 = m1;
                x1 = s.Legal(next);
            }
            if (Math.Abs(m0) <= it.Tolerance)
            {
                it.LastMeas = m0 + it.DesiredMeas;
                it.Start = s.CurrentSetting;
                it.NumIterations = numToConverge;
                return true;
            }
            ApplyBest(s, tried);
            it.LastMeas = tried[s.CurrentSetting] + it.DesiredMeas;
            it.Start = s.CurrentSetting;
            it.NumIterations = numToConverge;
            return false;
        }

        private static void ApplyBest(Setting s, Dictionary<double, double> tried)
        {
            double best = double.NaN, bestAbs = double.PositiveInfinity;
            foreach (var kv in tried)
                if (Math.Abs(kv.Value) < bestAbs) { bestAbs = Math.Abs(kv.Value); best = kv.Key; }
            s.ApplySetting(best);
        }
    }
}

namespace Agilent.CalTest.Common.CommonTypes
{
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

    /// <summary>A signed DAC: the latch holds the value in two's complement of the given number of bits.</summary>
    public class SignedDacSetting : Setting
    {
        private readonly IMxgAdjustment mDut;
        private readonly double mModulus;

        public SignedDacSetting(ISourceAdjustment dut, string latchName, double initialValue, double lowerLimit, double upperLimit, double increment, int bits)
        {
            mDut = (IMxgAdjustment)dut;
            Name = latchName;
            SettingInitialValue = initialValue;
            SettingLowerLimit = lowerLimit;
            SettingUpperLimit = Math.Min(upperLimit, Math.Pow(2, bits - 1) - 1);
            SettingLowerLimit = Math.Max(lowerLimit, -Math.Pow(2, bits - 1));
            SettingResolution = increment;
            CurrentSetting = initialValue;
            mModulus = Math.Pow(2, bits);
        }

        protected override void Write(double value) => mDut.WriteLatch(Name, value < 0 ? value + mModulus : value);

        protected override double Read()
        {
            double raw = mDut.ReadLatch(Name);
            return raw >= mModulus / 2 ? raw - mModulus : raw;
        }
    }

    /// <summary>
    /// A spectrum analyzer power reading at its centre frequency: (analyzer, name, offset subtracted, verbosity,
    /// averages, single sweep (each reading triggers its own sweep), marker function "Band"/"Off", marker type "Normal").
    /// </summary>
    public class SpecAnalyzerMeas : Meas
    {
        private readonly ISpectrumAnalyzer mSA;
        private readonly string mMarkerFunction;
        private readonly string mMarkerType;
        public double Offset { get; set; }

        public SpecAnalyzerMeas(ISpectrumAnalyzer sa, string name, double offset, int verbosity, int numAverages, bool singleSweep, string markerFunction, string markerType)
        {
            mSA = sa;
            MeasName = name;
            Offset = offset;
            mMarkerFunction = markerFunction;
            mMarkerType = markerType;
        }

        public override void SetupMeas()
        {
            mSA.MarkerFunction = mMarkerFunction;
            mSA.MarkerType = mMarkerType;
        }

        public override double MakeMeas()
        {
            SetupMeas();
            mSA.TakeSweep();
            MeasValue = mSA.MarkerRead() - Offset;
            return MeasValue;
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
