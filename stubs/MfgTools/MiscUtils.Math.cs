// Stand-in for the Agilent.Apa.MfgTools utility library: min/max, dB conversions, firmware revision comparison and
// polynomial curve fits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    public static partial class MiscUtils
    {
        public static double maxValue(double a, double b) => a > b ? a : b;
        public static double minValue(double a, double b) => a < b ? a : b;
        public static double maxValue(double[] values) => values.Max();
        public static double minValue(double[] values) => values.Min();

        /// <summary>A linear ratio in dB; power ratios when isPower, voltage ratios otherwise.</summary>
        public static double linearToDb(double value, bool isPower) => (isPower ? 10 : 20) * Math.Log10(value);

        /// <summary>A dB value as a linear ratio; power ratios when isPower, voltage ratios otherwise.</summary>
        public static double dbToLinear(double value_dB, bool isPower) => Math.Pow(10, value_dB / (isPower ? 10 : 20));

        /// <summary>
        /// True when a firmware revision ("B.01.10", "A.01.20.001") is the reference revision or a later one: the letter,
        /// then each number, compared in order.
        /// </summary>
        public static bool FwRevAfter(string revision, string reference)
        {
            string[] a = (revision ?? "").Trim().Split('.');
            string[] b = (reference ?? "").Trim().Split('.');
            int c = string.Compare(a[0], b[0], StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c > 0;
            for (int i = 1; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length && int.TryParse(a[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int xa) ? xa : 0;
                int y = i < b.Length && int.TryParse(b[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int yb) ? yb : 0;
                if (x != y) return x > y;
            }
            return true;
        }

        /// <summary>The polynomial with the given coefficients (constant first) at x.</summary>
        public static double evaluatePolynomial(double[] coefficients, double x, int order)
        {
            double y = 0;
            for (int k = Math.Min(order, coefficients.Length - 1); k >= 0; k--) y = y * x + coefficients[k];
            return y;
        }

        /// <summary>Least-squares polynomial fit of all points; see the other form.</summary>
        public static bool polynomialCurvefit(double[] x, double[] y, int order, out double[] coefficients)
        {
            return polynomialCurvefit(x, y, Math.Min(x.Length, y.Length), order, out coefficients);
        }

        /// <summary>
        /// Least-squares fit of a polynomial of the given order to the first n points; the coefficients come constant
        /// first, in powers of x. The fit is made in a centred and scaled variable and expanded back, so that
        /// frequencies in Hz fit well. False when there are too few points or the points do not determine the fit.
        /// </summary>
        public static bool polynomialCurvefit(double[] x, double[] y, int n, int order, out double[] coefficients)
        {
            coefficients = new double[order + 1];
            if (order < 0 || n < order + 1 || n > x.Length || n > y.Length) return false;
            double lo = x.Take(n).Min(), hi = x.Take(n).Max();
            double c = (lo + hi) / 2, s = (hi - lo) / 2;
            if (s == 0) s = 1;
            int m = order + 1;
            var a = new double[m, m + 1];
            for (int i = 0; i < n; i++)
            {
                double t = (x[i] - c) / s;
                var p = new double[m];
                p[0] = 1;
                for (int k = 1; k < m; k++) p[k] = p[k - 1] * t;
                for (int r = 0; r < m; r++)
                {
                    for (int k = 0; k < m; k++) a[r, k] += p[r] * p[k];
                    a[r, m] += p[r] * y[i];
                }
            }
            // Gaussian elimination with partial pivoting
            for (int col = 0; col < m; col++)
            {
                int piv = col;
                for (int r = col + 1; r < m; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[piv, col])) piv = r;
                if (Math.Abs(a[piv, col]) < 1e-300) return false;
                for (int k = 0; k <= m; k++) { double tmp = a[col, k]; a[col, k] = a[piv, k]; a[piv, k] = tmp; }
                for (int r = 0; r < m; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col] / a[col, col];
                    for (int k = col; k <= m; k++) a[r, k] -= f * a[col, k];
                }
            }
            var b = new double[m];
            for (int k = 0; k < m; k++) b[k] = a[k, m] / a[k, k];
            // p(x) = sum b_k ((x - c) / s)^k, expanded in powers of x
            for (int k = 0; k < m; k++)
            {
                double bk = b[k] / Math.Pow(s, k);
                double binom = 1;
                for (int j = 0; j <= k; j++)
                {
                    coefficients[j] += bk * binom * Math.Pow(-c, k - j);
                    binom = binom * (k - j) / (j + 1);
                }
            }
            return true;
        }
    }
}
