// Stand-in for the Agilent.Apa.MfgTools MXG calibration constants: unit factors.
namespace Agilent.Apa.MfgTools.MxgUtils
{
    public static class MxgCalConstants
    {
        public const double kHzToHz = 1e3;
        public const double MHzToHz = 1e6;
        public const double GHzToHz = 1e9;
    }
}
