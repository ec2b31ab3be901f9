// Stand-in for the Agilent.Apa.MfgTools iteration library: the offset search's target.
namespace Agilent.Apa.MfgTools.MfgUtils
{
    public partial class MinimizeOffsetIteration
    {
        /// <summary>The measurement the search drives to (the offset minimised is measurement - DesiredMeas); 0 by default.</summary>
        public double DesiredMeas { get; set; }
    }
}
