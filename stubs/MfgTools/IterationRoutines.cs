// Stand-in for the Agilent.Apa.MfgTools iteration library: iteration objects (a setting driven against a measurement)
// and the search routines that run them.
using System;
using System.Collections.Generic;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>A setting and a measurement joined for a search: applying a value and measuring keep both values.</summary>
    public abstract partial class Iteration
    {
        protected Iteration(string name, Setting setting, IMeasurement meas, double settingValue, double measValue)
        {
            IterationName = name;
            Setting = setting;
            Measurement = meas;
            SettingValue = settingValue;
            MeasValue = measValue;
            SettingLowerLimit = setting.SettingLowerLimit;
            SettingUpperLimit = setting.SettingUpperLimit;
        }

        public string IterationName { get; set; }
        public Setting Setting { get; }
        public IMeasurement Measurement { get; }
        public double SettingValue { get; set; }
        public double MeasValue { get; set; }
        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }
        public int MeasDelay_ms { get; set; }

        /// <summary>Applies a setting (clipped to this iteration's limits and the setting's resolution).</summary>
        public void ApplySetting(double value)
        {
            double v = Math.Max(SettingLowerLimit, Math.Min(SettingUpperLimit, value));
            Setting.ApplySetting(v);
            SettingValue = Setting.SettingValue;
        }

        public double MakeMeas()
        {
            MiscUtils.sleep(MeasDelay_ms);
            MeasValue = Measurement.MakeMeas();
            return MeasValue;
        }

        protected double MeasAt(double setting)
        {
            ApplySetting(setting);
            return MakeMeas();
        }

        protected void Log(string text) => LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, IterationName + ": " + text);
    }

    /// <summary>Drives the setting so that the measurement reaches a target within a tolerance.</summary>
    public partial class MinimizeOffsetIteration : Iteration
    {
        /// <param name="targetValue">the measurement wanted</param>
        /// <param name="tolerance">how close to the target the measurement must come</param>
        /// <param name="settingTolerance">the smallest setting step worth taking</param>
        public MinimizeOffsetIteration(string name, Setting setting, IMeasurement meas, double settingValue, double measValue,
            double targetValue, double tolerance, double settingTolerance, int maxIterations)
            : base(name, setting, meas, settingValue, measValue)
        {
            TargetValue = targetValue;
            Tolerance = tolerance;
            SettingTolerance = settingTolerance;
            MaxIterations = maxIterations;
        }

        public double TargetValue { get; set; }
        public double Tolerance { get; set; }
        public double SettingTolerance { get; set; }
        public int MaxIterations { get; set; }
    }

    /// <summary>Finds the setting where the measurement peaks, between the iteration's limits.</summary>
    public partial class FindMinMaxIteration : Iteration
    {
        public FindMinMaxIteration(string name, Setting setting, IMeasurement meas, double settingValue, double measValue,
            double tolerance, bool findMax, int maxIterations)
            : base(name, setting, meas, settingValue, measValue)
        {
            Tolerance = tolerance;
            FindMax = findMax;
            MaxIterations = maxIterations;
        }

        public double Tolerance { get; set; }
        public bool FindMax { get; set; }
        public int MaxIterations { get; set; }
    }

    public static partial class IterationRoutines
    {
        /// <summary>
        /// Secant search (kept inside a bracket when one is found) for the setting whose measurement equals the target.
        /// Returns true when the measurement comes within the tolerance; the iteration keeps the best setting and its
        /// measurement. iterations: the readings taken; bestIndex: the reading that was kept.
        /// </summary>
        public static bool minimizeOffset(MinimizeOffsetIteration it, out int iterations, out int bestIndex)
        {
            var points = new List<KeyValuePair<double, double>>();
            double s0 = it.Setting.Clip(Math.Max(it.SettingLowerLimit, Math.Min(it.SettingUpperLimit, it.SettingValue)));
            double e0 = it.MeasAtPublic(s0) - it.TargetValue;
            points.Add(new KeyValuePair<double, double>(s0, e0));
            double lo = it.SettingLowerLimit, hi = it.SettingUpperLimit;
            double s1 = s0 + Math.Max(it.SettingTolerance, (hi - lo) / 100) * (e0 > 0 ? -1 : 1);
            double e1 = it.MeasAtPublic(s1) - it.TargetValue;
            points.Add(new KeyValuePair<double, double>(it.SettingValue, e1));
            s1 = it.SettingValue;
            int n = 2;
            while (Math.Abs(e1) > it.Tolerance && n < it.MaxIterations)
            {
                double slope = (e1 - e0) / (s1 - s0);
                double next = slope == 0 || double.IsNaN(slope) ? s1 + (hi - lo) / 10 : s1 - e1 / slope;
                next = Math.Max(lo, Math.Min(hi, next));
                next = it.Setting.Clip(next);
                if (Math.Abs(next - s1) < Math.Max(it.SettingTolerance, it.Setting.SettingResolution) / 2 && n > 2) break;
                s0 = s1; e0 = e1;
                e1 = it.MeasAtPublic(next) - it.TargetValue;
                s1 = it.SettingValue;
                points.Add(new KeyValuePair<double, double>(s1, e1));
                n++;
            }
            bestIndex = 0;
            for (int i = 1; i < points.Count; i++)
                if (Math.Abs(points[i].Value) < Math.Abs(points[bestIndex].Value)) bestIndex = i;
            if (bestIndex != points.Count - 1) it.MeasAtPublic(points[bestIndex].Key);
            iterations = n;
            it.LogPublic(string.Format("setting {0}, measurement {1} after {2} readings", it.SettingValue, it.MeasValue, n));
            return Math.Abs(points[bestIndex].Value) <= it.Tolerance;
        }

        /// <summary>
        /// Golden-section search for the peak (or valley) of the measurement between the iteration's limits.
        /// The iteration keeps the best setting and its measurement; valleyIndex/peakIndex: the readings where they were taken.
        /// </summary>
        public static bool findMinMax(FindMinMaxIteration it, out int valleyIndex, out int peakIndex)
        {
            double sign = it.FindMax ? 1 : -1;
            double a = it.SettingLowerLimit, b = it.SettingUpperLimit;
            double g = (Math.Sqrt(5) - 1) / 2;
            var readings = new List<KeyValuePair<double, double>>();
            Func<double, double> f = s =>
            {
                double m = it.MeasAtPublic(s);
                readings.Add(new KeyValuePair<double, double>(it.SettingValue, m));
                return m;
            };
            double c = b - g * (b - a), d = a + g * (b - a);
            double fc = f(c), fd = f(d);
            int n = 0;
            double step = Math.Max(it.Setting.SettingResolution, 1e-12);
            while (b - a > 2 * step && n++ < it.MaxIterations)
            {
                if (sign * fc >= sign * fd) { b = d; d = c; fd = fc; c = b - g * (b - a); fc = f(c); }
                else { a = c; c = d; fc = fd; d = a + g * (b - a); fd = f(d); }
            }
            int best = 0, worst = 0;
            for (int i = 1; i < readings.Count; i++)
            {
                if (sign * readings[i].Value > sign * readings[best].Value) best = i;
                if (sign * readings[i].Value < sign * readings[worst].Value) worst = i;
            }
            it.MeasAtPublic(readings[best].Key);
            peakIndex = it.FindMax ? best : worst;
            valleyIndex = it.FindMax ? worst : best;
            it.LogPublic(string.Format("peak at setting {0}, measurement {1} after {2} readings", it.SettingValue, it.MeasValue, readings.Count));
            return true;
        }
    }

    public abstract partial class Iteration
    {
        internal double MeasAtPublic(double setting) => MeasAt(setting);
        internal void LogPublic(string text) => Log(text);
    }
}
