// Stand-in for the Agilent.Etms MXG adjustment driver: ABUS reading and the digital (vector) model members.
using System.Linq;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public partial interface ISourceAdjustment
    {
        /// <summary>Reads an ABUS node (V) through the DUT's ABUS ADC: numSamples per reading, numAverages readings averaged.</summary>
        double ReadAbus(string abusName, int numSamples, double holdoff_ms, double numAverages);
    }

    public partial interface IMxgAdjustment
    {
        /// <summary>True for a vector (digital modulation) model.</summary>
        bool IsDigital { get; }
        bool DigModState { get; set; }
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    public partial class MxgAdjustmentDriver
    {
        public double ReadAbus(string abusName, int numSamples, double holdoff_ms, double numAverages)
        {
            int n = numAverages < 1 ? 1 : (int)numAverages;
            double sum = 0;
            for (int i = 0; i < n; i++)
                sum += QueryNumber("DIAG:ABUS? '" + abusName + "'," + numSamples);
            return sum / n;
        }

        /// <summary>The vector models: N5162, N5172, N5182 (the model number's last digit before the letter is 2).</summary>
        public bool IsDigital
        {
            get
            {
                string m = ModelNumber;
                return m.Length >= 6 && m[m.Length - 2] == '2' && m.StartsWith("N51");
            }
        }

        public bool DigModState
        {
            get => QueryNumber("DM:STAT?") != 0;
            set => WriteDevice("DM:STAT " + (value ? "ON" : "OFF"));
        }
    }
}
