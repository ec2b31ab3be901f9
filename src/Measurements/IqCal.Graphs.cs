/*
 * Builds the graphs that show internal I/Q calibration results against calibration frequency. Each
 * helper fills property objects handed in by the caller, sets fixed colours and cross symbols, and
 * sets the x-axis span from the first and last entries of mCalArrayFreqIndex. It then plots
 * through GraphingService. The RF out helper creates its three curves into the caller's array,
 * while the gain ratio helper styles a curve the caller already holds.
 */
using System.Windows.Forms;
using System.Drawing;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using System.Xml.Serialization;
using Agilent.CalTest.Modules.MxgCalibration;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        #region MXG I/Q Calibrations
        #region MXG Internal I/Q Calibration Graphs
        ///  <summary>
        ///  Create an I/Q calibration RF out graph.
        ///  </summary>
        private void CreateIqRfOutCalGraphs(Gondor.Base.IXYGraphProperties graph, Gondor.Base.IXYCurveProperties[] curves)
        {
            // The gain ratio method builds the same palette and takes index 3 (Purple), so its
            // curve differs from the Green, Blue and Red ones used here.
            Color[] colours = new System.Drawing.Color[10] { Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };
            // The array needs at least three slots; each one is replaced with new properties, so
            // the caller's array ends up holding these curve objects.
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = colours[0];
            curves[0].SymbolType = Gondor.Base.SymbolType.XCross;
            curves[0].Label = "IQ Quad DAC (Bits)";
            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = colours[1];
            curves[1].SymbolType = Gondor.Base.SymbolType.XCross;
            curves[1].Label = "I Spitfire Offset DAC (Bits)";
            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = colours[2];
            curves[2].SymbolType = Gondor.Base.SymbolType.XCross;
            curves[2].Label = "Q Spitfire Offset DAC (Bits)";

            graph.Name = "Internal IQ Calibration";
            graph.Title = "IQ DAC Values vs Freq";
            graph.YAxisLabel = "DAC Value (Bits)";
            graph.XAxisLabel = "Cal Freq (GHz)";
            // This needs at least one frequency entry, and the axis covers all the data only if
            // the entries run in ascending order.
            graph.XAxisMin = mCalArrayFreqIndex[0];
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            // Turning off automatic colour and symbol modes keeps the explicit choices set above.
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            // Plotting comes after the graph settings, in curve order 0, 1, 2.
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
        }
        ///  <summary>
        ///  Create an I/Q gain ratio graph.
        ///  </summary>
        private void CreateIqGainRatioGraph(Gondor.Base.IXYGraphProperties graph, Gondor.Base.IXYCurveProperties curve)
        {
            Color[] colours = new System.Drawing.Color[10] { Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };
            // The curve is not created here; the caller must pass one already obtained, for
            // example from GetCurveProperties.
            curve.Color = colours[3];
            curve.SymbolType = Gondor.Base.SymbolType.XCross;
            curve.Label = "IQ Gain Ratio";
            graph.Name = "IQ Gain Ratio";
            graph.Title = "IQ Gain Ratio vs Freq";
            graph.YAxisLabel = "Mathamatical Multiplier";
            graph.XAxisLabel = "Cal Freq (GHz)";
            // These bounds match the RF out graph, so both graphs span the same frequencies.
            graph.XAxisMin = mCalArrayFreqIndex[0];
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }
        #endregion
        #endregion
    }
}
