// Stand-in for the Agilent.Apa.MfgTools miscellaneous helpers: limit checks and least-squares polynomial fits.
using System;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        /// <summary>True when lower &lt;= value &lt;= upper.</summary>
        public static bool CheckLimits(double value, double lowerLimit, double upperLimit)
        {
            return value >= lowerLimit && value <= upperLimit;
        }

        /// <summary>
        /// Least-squares polynomial of the given degree through the points (x, y): coefficients[k] multiplies x^k.
        /// False when there are too few points or the normal equations are singular.
        /// </summary>
        public static bool polynomialCurvefit(double[] x, double[] y, int degree, out double[] coefficients)
        {
            int n = degree + 1;
            coefficients = new double[n];
            if (x == null || y == null || x.Length != y.Length || x.Length < n) return false;
            var a = new double[n, n + 1];
            for (int i = 0; i < x.Length; i++)
                for (int r = 0; r < n; r++)
                {
                    for (int c = 0; c < n; c++) a[r, c] += Math.Pow(x[i], r + c);
                    a[r, n] += y[i] * Math.Pow(x[i], r);
                }
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < n; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-300) return false;
                for (int c = 0; c <= n; c++) { double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t; }
                for (int r = 0; r < n; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col] / a[col, col];
                    for (int c = col; c <= n; c++) a[r, c] -= f * a[col, c];
                }
            }
            for (int r = 0; r < n; r++) coefficients[r] = a[r, n] / a[r, r];
            return true;
        }
    }
}
