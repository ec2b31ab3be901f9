// Stand-in for the Agilent.Apa.MfgTools / CalTest Common I/Q calibration helpers: the iteration view, the I/Q delta
// measurement (a detector read at two points of the I/Q circle), SCPI, ALC reference and polarity DAC settings.
using System;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>The members common to the iteration objects: setting, measurement, tolerance and timing.</summary>
    public interface Iteration
    {
        double Tolerance { get; set; }
        int MeasDelay_ms { get; set; }
        double SettingValue { get; set; }
        double MeasValue { get; set; }
        double SettingLowerLimit { get; set; }
        double SettingUpperLimit { get; set; }
        Meas MeasObj { get; }
        int NumIterations { get; }
        double ReadSetting();
        void ApplySetting(double value);
        double MakeMeas();
    }

    public partial class MinimizeOffsetIteration : Iteration
    {
        /// <summary>The measurement object the iteration reads.</summary>
        public Meas MeasObj => Meas;

        /// <summary>The steps the last search took.</summary>
        public int NumIterations { get; set; }

        /// <summary>The form with the maximum iterations given as a number of any kind.</summary>
        public MinimizeOffsetIteration(string name, Setting setting, Meas meas, double step, double lastMeas, double start, double tolerance, double end, double maxIterations)
            : this(name, setting, meas, step, lastMeas, start, tolerance, end, (int)maxIterations)
        {
        }
    }

    /// <summary>Which pair of I/Q circle points an <see cref="IQDeltaMeas"/> compares.</summary>
    public enum MeasTypeDeltaEnum
    {
        // I axis: +I against -I (points 0 and 4)
        Offset, IOffsetDelta, IOffsetExtInDelta, RELATIVE, MEASTYPE_DELTA_I, I1,
        // Q axis: +Q against -Q (points 2 and 6)
        Phase, QOffsetDelta, QOffsetExtInDelta, ABSOLUTE, MEASTYPE_DELTA_Q, Q1,
        // diagonals: 45 degrees against 135 degrees (points 1 and 3)
        Quad, QuadDelta, RELATIVERATIO,
        // axes: I against Q (points 0 and 2)
        Amptd, GainDelta, ABSOLUTERATIO
    }

    /// <summary>
    /// An I/Q delta measurement: (DUT, name, detector measurement, type, last value, lower and upper limit of a reading,
    /// circle radius). The DUT's I/Q baseband is set to two points of the I/Q circle in turn (<see cref="MxgUtilities.IqCirclePoint"/>);
    /// the result is the difference of the detector readings, first point minus second. The baseband is left at point 1.
    /// </summary>
    public class IQDeltaMeas : Meas
    {
        private readonly IMxgAdjustment mDut;
        private readonly Meas mDetector;
        private readonly double mLow, mHigh;

        public IQDeltaMeas(IMxgAdjustment dut, string name, Meas detector, MeasTypeDeltaEnum type, double measValue, double low, double high, double scale)
        {
            mDut = dut;
            MeasName = name;
            mDetector = detector;
            Type = type;
            MeasValue = measValue;
            mLow = Math.Min(low, high);
            mHigh = Math.Max(low, high);
            Scale = scale;
        }

        public MeasTypeDeltaEnum Type { get; set; }
        public double Scale { get; set; }

        public override int MeasNumAverages
        {
            get => mDetector.MeasNumAverages;
            set => mDetector.MeasNumAverages = value;
        }

        /// <summary>The two circle points the type compares.</summary>
        public static int[] Points(MeasTypeDeltaEnum type)
        {
            switch (type)
            {
                case MeasTypeDeltaEnum.Phase: case MeasTypeDeltaEnum.QOffsetDelta: case MeasTypeDeltaEnum.QOffsetExtInDelta:
                case MeasTypeDeltaEnum.ABSOLUTE: case MeasTypeDeltaEnum.MEASTYPE_DELTA_Q: case MeasTypeDeltaEnum.Q1:
                    return new[] { 2, 6 };
                case MeasTypeDeltaEnum.Quad: case MeasTypeDeltaEnum.QuadDelta: case MeasTypeDeltaEnum.RELATIVERATIO:
                    return new[] { 1, 3 };
                case MeasTypeDeltaEnum.Amptd: case MeasTypeDeltaEnum.GainDelta: case MeasTypeDeltaEnum.ABSOLUTERATIO:
                    return new[] { 0, 2 };
                default:
                    return new[] { 0, 4 };
            }
        }

        private double Read(int point)
        {
            MxgUtilities.IqCirclePoint(mDut, point, 0, Scale);
            return MiscUtils.clip(mDetector.MakeMeas(), mLow, mHigh);
        }

        public override double MakeMeas()
        {
            int[] p = Points(Type);
            double first = Read(p[0]);
            double second = Read(p[1]);
            MxgUtilities.IqCirclePoint(mDut, 1, 0, Scale);
            MeasValue = first - second;
            return MeasValue;
        }
    }

}

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>
    /// A setting written and read by SCPI: (DUT, command prefix, query, initial value, lower and upper limit, resolution,
    /// terminator). The value is written as "prefix value" and read back with the query.
    /// </summary>
    public class ScpiSetting : Setting
    {
        public enum ScpiTerminatorTypeEnum { NONE, None, CR, LF, NL, CRLF }

        private readonly IMxgAdjustment mDut;
        private readonly string mCommand, mQuery;

        public ScpiSetting(ISourceAdjustment dut, string command, string query, double initialValue, double lowerLimit, double upperLimit,
            double resolution, ScpiTerminatorTypeEnum terminator)
        {
            mDut = (IMxgAdjustment)dut;
            Name = command;
            mCommand = command;
            mQuery = query;
            SettingInitialValue = initialValue;
            SettingLowerLimit = lowerLimit;
            SettingUpperLimit = upperLimit;
            SettingResolution = resolution;
            CurrentSetting = initialValue;
        }

        protected override void Write(double value) => mDut.WriteDevice(mCommand + " " + value.ToString("R", CultureInfo.InvariantCulture));

        protected override double Read()
        {
            mDut.WriteDevice(mQuery);
            return double.Parse(mDut.ReadDevice(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The MXG's ALC reference DAC: (DUT, latch, initial value, lower and upper limit, resolution).</summary>
    public class mxgAlcDacSetting : DacSetting
    {
        public mxgAlcDacSetting(ISourceAdjustment dut, string latchName, double initialValue, double lowerLimit, double upperLimit, double increment)
            : base(dut, latchName, initialValue, lowerLimit, upperLimit, increment)
        {
        }
    }

    /// <summary>
    /// A DAC with a separate polarity latch: (DUT, magnitude latch, polarity latch, initial value, lower and upper limit,
    /// resolution). A negative value sets the polarity latch to 1 and the magnitude latch to the value's size.
    /// </summary>
    public class Dac_Setting_Polarity : Setting
    {
        private readonly IMxgAdjustment mDut;
        private readonly string mPolarityLatch;

        public Dac_Setting_Polarity(IMxgAdjustment dut, string latchName, string polarityLatch, double initialValue, double lowerLimit,
            double upperLimit, double increment)
        {
            mDut = dut;
            Name = latchName;
            mPolarityLatch = polarityLatch;
            SettingInitialValue = initialValue;
            SettingLowerLimit = lowerLimit;
            SettingUpperLimit = upperLimit;
            SettingResolution = increment;
            CurrentSetting = initialValue;
        }

        protected override void Write(double value)
        {
            mDut.WriteLatch(mPolarityLatch, value < 0 ? 1 : 0);
            mDut.WriteLatch(Name, Math.Abs(value));
        }

        protected override double Read() => mDut.ReadLatch(Name) * (mDut.ReadLatch(mPolarityLatch) != 0 ? -1 : 1);
    }

    public partial class AbusMeas
    {
        public override int MeasNumAverages
        {
            get => NumAverages;
            set => NumAverages = value;
        }
    }

    /// <summary>An adjustment bit (named by the module, no members used).</summary>
    public class AdjBit
    {
    }

    /// <summary>CalTest enumerations (named by the module, no members used).</summary>
    public enum CalTestEnum
    {
        None
    }
}
