// Stand-in for the Agilent.Gondor graphing service: saving and closing a graph (the simulated station keeps graphs in memory).
namespace Agilent.Gondor.Base
{
    public partial class GraphingService
    {
        /// <summary>The station writes the graph to its graph files; here the graph stays in memory only.</summary>
        public void SaveGraphToFile(IXYGraphProperties graph, bool overwrite)
        {
        }

        /// <summary>Closes the graph's window; nothing is drawn here.</summary>
        public void CloseGraph(IXYGraphProperties graph)
        {
        }
    }
}
