// Stand-in for the Agilent.Apa.MfgTools miscellaneous helpers: limit checks.
namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        /// <summary>True when lower &lt;= value &lt;= upper.</summary>
        public static bool CheckLimits(double value, double lowerLimit, double upperLimit)
        {
            return value >= lowerLimit && value <= upperLimit;
        }
    }
}
