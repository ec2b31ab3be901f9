// Stand-in for the Agilent.Apa.MfgTools iteration object: the members by which operations drive it step by step (the
// current setting, the last measured value, applying, reading back and measuring).
namespace Agilent.Apa.MfgTools.MfgUtils
{
    public partial class MinimizeOffsetIteration
    {
        /// <summary>The setting the search starts from / ended at.</summary>
        public double SettingValue
        {
            get => Start;
            set => Start = value;
        }

        /// <summary>The last value measured.</summary>
        public double MeasValue
        {
            get => LastMeas;
            set => LastMeas = value;
        }

        /// <summary>Measurement change per setting unit; 0 when not known.</summary>
        public double Slope { get; set; }

        /// <summary>Applies a setting (within the setting's limits and resolution) and keeps it as the current one.</summary>
        public void ApplySetting(double value)
        {
            Setting.ApplySetting(value);
            Start = Setting.CurrentSetting;
        }

        /// <summary>The setting as the hardware holds it now.</summary>
        public double ReadSetting() => Setting.ReadSetting();

        /// <summary>Makes the measurement and keeps its value.</summary>
        public double MakeMeas()
        {
            LastMeas = Meas.MakeMeas();
            return LastMeas;
        }
    }
}
