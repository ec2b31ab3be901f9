// Stand-in for CalTest ModuleCommon types the I/Q calibration names without using members (MXG ALC data parameters,
// the utility holder) and the component exceptions namespace.
namespace Agilent.CalTest.ModuleCommon.Mxg
{
    /// <summary>ALC data parameters (named by the module, no members used).</summary>
    public class AlcDataParam
    {
    }
}

namespace Agilent.CalTest.ModuleCommon
{
    /// <summary>ModuleCommon utilities (named by the module, no members used).</summary>
    public static class Util
    {
    }
}

namespace Agilent.BasicComponents.ComponentExceptions
{
    internal static class NamespaceMarker { }
}
