// Stand-in for the Agilent.Gondor graphing service: graph and curve properties; points are kept, nothing is drawn.
using System.Collections.Generic;
using System.Drawing;

namespace Agilent.Gondor.Base
{
    public enum LedgendPosition { Auto, Top, Bottom, Left, Right, bottom_right }
    public enum SymbolType { None, Square, SquareHollow, Circle, CircleHollow, Triangle, TriangleHollow, Diamond, DiamondHollow, Cross, Plus, star, EmptyTriangle, OPlus, XMark, SQUARE, Star5, SquareLarge, Star, NoSymbol, XCross, PlusWithLineThrough }

    public interface IXYGraphProperties
    {
        string Name { get; set; }
        string Title { get; set; }
        string XAxisLabel { get; set; }
        string YAxisLabel { get; set; }
        double XAxisMin { get; set; }
        double XAxisMax { get; set; }
        double YAxisMin { get; set; }
        double YAxisMax { get; set; }
        bool XAxisMaxAutoScale { get; set; }
        bool XAxisMinAutoScale { get; set; }
        bool YAxisMaxAutoScale { get; set; }
        bool YAxisMinAutoScale { get; set; }
        bool CurveColorAutoMode { get; set; }
        bool SymbolTypeAutoMode { get; set; }
        LedgendPosition LedgendPosition { get; set; }
        SymbolType FirstAutoSymbol { get; set; }
        List<IXYCurveProperties> Curves { get; }
    }

    public interface IXYCurveProperties
    {
        string Label { get; set; }
        Color Color { get; set; }
        Color YDataLimitViolationColor { get; set; }
        SymbolType SymbolType { get; set; }
        List<PointF> Points { get; }
    }

    public class XYGraphProperties : IXYGraphProperties
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string XAxisLabel { get; set; }
        public string YAxisLabel { get; set; }
        public double XAxisMin { get; set; }
        public double XAxisMax { get; set; }
        public double YAxisMin { get; set; }
        public double YAxisMax { get; set; }
        public bool XAxisMaxAutoScale { get; set; }
        public bool XAxisMinAutoScale { get; set; }
        public bool YAxisMaxAutoScale { get; set; }
        public bool YAxisMinAutoScale { get; set; }
        public bool CurveColorAutoMode { get; set; }
        public bool SymbolTypeAutoMode { get; set; }
        public LedgendPosition LedgendPosition { get; set; }
        public SymbolType FirstAutoSymbol { get; set; }
        public List<IXYCurveProperties> Curves { get; } = new List<IXYCurveProperties>();
    }

    public class XYCurveProperties : IXYCurveProperties
    {
        public string Label { get; set; }
        public Color Color { get; set; }
        public Color YDataLimitViolationColor { get; set; }
        public SymbolType SymbolType { get; set; }
        public List<PointF> Points { get; } = new List<PointF>();
    }

    /// <summary>The graphing service an operation plots its data with.</summary>
    public partial class GraphingService
    {
        public IXYGraphProperties GetGraphProperties() => new XYGraphProperties();
        public IXYCurveProperties GetCurveProperties() => new XYCurveProperties();

        public void PlotCurveOnGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            if (!graph.Curves.Contains(curve)) graph.Curves.Add(curve);
        }

        public void AddPointToCurve(IXYGraphProperties graph, IXYCurveProperties curve, double x, double y, bool pass)
        {
            curve.Points.Add(new PointF((float)x, (float)y));
        }

        public void AddPointToCurve(IXYGraphProperties graph, IXYCurveProperties curve, double x, double y) => AddPointToCurve(graph, curve, x, y, true);
    }
}

namespace Agilent.CalTest.Common.BaseTypes
{
    public abstract partial class TmrMeasurementModule
    {
        private Agilent.Gondor.Base.GraphingService mGraphingService;
        /// <summary>The graphing service of the operation.</summary>
        protected Agilent.Gondor.Base.GraphingService GraphingService => mGraphingService ?? (mGraphingService = new Agilent.Gondor.Base.GraphingService());
    }
}
