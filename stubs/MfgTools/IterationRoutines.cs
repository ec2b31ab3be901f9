// Stand-in for the Agilent.Apa.MfgTools iteration library: the peak search (a setting driven against a measurement)
// and the iteration properties the operations read and set.
using System;
using System.Collections.Generic;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public partial class MinimizeOffsetIteration
    {
        public string IterationName { get => Name; set => Name = value; }
        public int MeasDelay_ms { get; set; }
        public double SettingLowerLimit { get => Setting.SettingLowerLimit; set => Setting.SettingLowerLimit = value; }
        public double SettingUpperLimit { get => Setting.SettingUpperLimit; set => Setting.SettingUpperLimit = value; }
    }

    /// <summary>
    /// A search for the setting where the measurement peaks (or dips): (name, setting, measurement, start setting,
    /// last measured value, tolerance, true: find the maximum, maximum iterations). Applying a value and measuring
    /// keep both values; the search runs between the iteration's setting limits.
    /// </summary>
    public partial class FindMinMaxIteration
    {
        public FindMinMaxIteration(string name, Setting setting, Meas meas, double settingValue, double measValue,
            double tolerance, bool findMax, int maxIterations)
        {
            IterationName = name;
            Setting = setting;
            Measurement = meas;
            SettingValue = settingValue;
            MeasValue = measValue;
            SettingLowerLimit = setting.SettingLowerLimit;
            SettingUpperLimit = setting.SettingUpperLimit;
            Tolerance = tolerance;
            FindMax = findMax;
            MaxIterations = maxIterations;
        }

        public string IterationName { get; set; }
        public Setting Setting { get; }
        public Meas Measurement { get; }
        public double SettingValue { get; set; }
        public double MeasValue { get; set; }
        public double SettingLowerLimit { get; set; }
        public double SettingUpperLimit { get; set; }
        public double Tolerance { get; set; }
        public bool FindMax { get; set; }
        public int MaxIterations { get; set; }

        /// <summary>Applies a setting (clipped to this iteration's limits and the setting's resolution) and keeps it.</summary>
        public void ApplySetting(double value)
        {
            Setting.ApplySetting(Math.Max(SettingLowerLimit, Math.Min(SettingUpperLimit, value)));
            SettingValue = Setting.CurrentSetting;
        }

        public double MakeMeas()
        {
            MeasValue = Measurement.MakeMeas();
            return MeasValue;
        }
    }

    public static partial class IterationRoutines
    {
        /// <summary>
        /// Golden-section search for the peak (FindMax) or dip of the measurement between the iteration's limits, down
        /// to the setting's resolution or the maximum iterations. The best setting is applied and kept with its
        /// measurement; valleyIndex/peakIndex: the readings where the lowest and highest values were taken.
        /// </summary>
        public static bool findMinMax(FindMinMaxIteration it, out int valleyIndex, out int peakIndex)
        {
            double sign = it.FindMax ? 1 : -1;
            double a = it.SettingLowerLimit, b = it.SettingUpperLimit;
            double g = (Math.Sqrt(5) - 1) / 2;
            var readings = new List<KeyValuePair<double, double>>();
            Func<double, double> f = s =>
            {
                it.ApplySetting(s);
                double m = it.MakeMeas();
                readings.Add(new KeyValuePair<double, double>(it.SettingValue, m));
                return m;
            };
            double c = b - g * (b - a), d = a + g * (b - a);
            double fc = f(c), fd = f(d);
            double step = Math.Max(it.Setting.SettingResolution, 1e-12);
            for (int n = 0; b - a > 2 * step && n < Math.Max(1, it.MaxIterations); n++)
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
            f(readings[best].Key);
            peakIndex = it.FindMax ? best : worst;
            valleyIndex = it.FindMax ? worst : best;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, string.Format("{0}: peak at setting {1}, measurement {2} after {3} readings",
                it.IterationName, it.SettingValue, it.MeasValue, readings.Count));
            return true;
        }
    }
}
