/*
 * Pure least-squares calculation for six readings d against the fixed counts NValues, which run
 * from 0 to 100 in steps of 20. TryCalculate fits d = a + b·N, converts the slope to a wavelength,
 * and computes residuals, R² and the combined standard uncertainty of b and λ. It then rounds λ to
 * the decimal places chosen by RoundUncertainty. Both the auto-calculator and the scorer call
 * TryCalculate, so displayed results and expected answers come from the same arithmetic. Failures
 * come back through the bool result and err, with exceptions inside the calculation caught.
 */
using System;

public static class DataProcessingCalcCore
{
    public static readonly double[] NValues = new double[] { 0, 20, 40, 60, 80, 100 };
    /// <summary>
    /// Reference wavelength used only for the relative error.
    /// </summary>
    public const double LambdaTheoryNm = 632.8;
    /// <summary>
    /// Instrument uncertainty in mm (0.00004 mm), used as the B-type term for the slope.
    /// </summary>
    public const double InstrumentUncertaintyMm = 0.04e-3;

    public class CalcResult
    {
        public double[] n;
        public double[] d;
        public double[] fittedD;
        public double[] residual;
        public double nMean;
        public double dMean;
        public double slopeB;
        public double interceptA;
        public double lambdaNm;
        public double relativeErrorPercent;
        public double rSquared;
        public double residualStdS;
        public double uAB;
        public double uBB;
        public double uCB;
        public double uCLambda;
        public double relativeUncertaintyPercent;
        public double roundedLambda;
        public double roundedU;
        public int decimalPlaces;
    }

    /// <summary>
    /// Converts to double and delegates; the length check happens in the double overload.
    /// </summary>
    public static bool TryCalculate(float[] d, out CalcResult r, out string err)
    {
        if (d == null)
        {
            r = null;
            err = "原始读数必须是 6 个。";
            return false;
        }

        double[] dd = new double[d.Length];
        for (int i = 0; i < d.Length; i++)
        {
            dd[i] = d[i];
        }
        return TryCalculate(dd, out r, out err);
    }

    public static bool TryCalculate(double[] d, out CalcResult r, out string err)
    {
        r = null;
        err = "";
        if (d == null || d.Length != 6)
        {
            err = "原始读数必须是 6 个。";
            return false;
        }

        try
        {
            CalcResult result = new CalcResult();
            // Both arrays are cloned, so later changes to the caller's array or to NValues do not
            // alter a returned result.
            result.n = (double[])NValues.Clone();
            result.d = (double[])d.Clone();
            result.fittedD = new double[6];
            result.residual = new double[6];

            result.nMean = Average(result.n);
            result.dMean = Average(result.d);

            // For NValues the mean is 50 and the denominator, Σ(N−N̄)², is
            // 2500+900+100+100+900+2500 = 7000.
            double numerator = 0;
            double denominator = 0;
            for (int i = 0; i < 6; i++)
            {
                double dn = result.n[i] - result.nMean;
                denominator += dn * dn;
                numerator += dn * (result.d[i] - result.dMean);
            }
            // This only trips if NValues holds equal values, which would make the slope undefined.
            if (Math.Abs(denominator) < 1e-12)
            {
                err = "N_i 数据异常, 无法进行最小二乘拟合。";
                return false;
            }

            result.slopeB = numerator / denominator;
            result.interceptA = result.dMean - result.slopeB * result.nMean;
            // b is in mm per N. λ = 2b, and ×1e6 converts mm to nm, so b = 0.00031637 gives λ ≈
            // 632.74 nm.
            result.lambdaNm = 2.0 * result.slopeB * 1e6;
            result.relativeErrorPercent = Math.Abs(result.lambdaNm - LambdaTheoryNm) / LambdaTheoryNm * 100.0;

            double ssRes = 0;
            double ssTot = 0;
            for (int i = 0; i < 6; i++)
            {
                result.fittedD[i] = result.interceptA + result.slopeB * result.n[i];
                result.residual[i] = result.d[i] - result.fittedD[i];
                ssRes += result.residual[i] * result.residual[i];
                double deviation = result.d[i] - result.dMean;
                ssTot += deviation * deviation;
            }
            // If every d is equal, ssTot is zero and R² is reported as 1 instead of dividing by
            // zero.
            result.rSquared = ssTot > 1e-18 ? 1.0 - ssRes / ssTot : 1.0;

            // The residual standard deviation uses 6 − 2 = 4 degrees of freedom for a
            // two-parameter fit.
            result.residualStdS = Math.Sqrt(ssRes / 4.0);
            result.uAB = result.residualStdS / Math.Sqrt(denominator);
            // With the shown NValues this is 0.00004 / √7000 ≈ 4.78e-7 mm.
            result.uBB = InstrumentUncertaintyMm / Math.Sqrt(denominator);
            result.uCB = Math.Sqrt(result.uAB * result.uAB + result.uBB * result.uBB);
            // The same 2 × 1e6 scaling that turns b into λ.
            result.uCLambda = 2.0 * result.uCB * 1e6;
            result.relativeUncertaintyPercent = Math.Abs(result.lambdaNm) > 1e-12
                ? result.uCLambda / Math.Abs(result.lambdaNm) * 100.0
                : 0;
            // RoundUncertainty sets decimalPlaces through its out parameter, and λ is then rounded
            // to the same place.
            result.roundedU = RoundUncertainty(result.uCLambda, out result.decimalPlaces);
            result.roundedLambda = RoundValue(result.lambdaNm, result.decimalPlaces);

            r = result;
            return true;
        }
        catch (Exception ex)
        {
            err = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Rounds up to two significant digits when the leading digit is below 5, otherwise to one.
    /// Example 1.234: exponent 0, leading digit 1, two digits, 1 place, ceil(12.34)/10 = 1.3.
    /// Example 7.2: one digit, 0 places, result 8. For values of 100 or more the place count stays
    /// at 0.
    /// </summary>
    public static double RoundUncertainty(double value, out int decimalPlaces)
    {
        value = Math.Abs(value);
        if (value == 0)
        {
            decimalPlaces = 2;
            return 0;
        }

        double exponent = Math.Floor(Math.Log10(value));
        int scaled = (int)(value / Math.Pow(10, exponent));
        int significantDigits = scaled < 5 ? 2 : 1;
        decimalPlaces = (int)Math.Max(0, significantDigits - 1 - exponent);

        double factor = Math.Pow(10, decimalPlaces);
        return Math.Ceiling(value * factor) / factor;
    }

    /// <summary>
    /// Rounds half to even, for example 0.125 to two places gives 0.12.
    /// </summary>
    public static double RoundValue(double value, int decimalPlaces)
    {
        return Math.Round(value, decimalPlaces, MidpointRounding.ToEven);
    }

    /// <summary>
    /// Plain arithmetic mean; the callers here pass six-element arrays.
    /// </summary>
    private static double Average(double[] values)
    {
        double total = 0;
        for (int i = 0; i < values.Length; i++)
        {
            total += values[i];
        }
        return total / values.Length;
    }
}
