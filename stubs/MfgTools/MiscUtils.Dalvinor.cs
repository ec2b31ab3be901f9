// Stand-in for the Agilent.Apa.MfgTools manufacturing utility library under its Dalvinor name: the log verbosity levels.
namespace Agilent.Dalvinor.MfgTools.MfgUtils
{
    /// <summary>The log verbosity levels under the utility library's Dalvinor name (the same library as Agilent.Apa.MfgTools).</summary>
    public static class LogVerbosityEnum
    {
        public const Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum Normal = Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Normal;
        public const Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum Detail = Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Detail;
        public const Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum Diagnostic1 = Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Diagnostic;
    }
}
