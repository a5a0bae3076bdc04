/*
 * Provides exact-zero tests and a least-squares polynomial fit. FitPolynomial builds the matrix of
 * x powers, forms the normal equations AᵀA·c = Aᵀy and solves them by Gaussian elimination with
 * partial pivoting. Back substitution then fills coefficients highest power first. A zero x value
 * or a zero pivot yields UCERR_BAD_CALIBRATIONS.
 */
using System;

namespace StreamCodec
{
    internal class NumericHelpers
    {
        /// <summary>
        /// Sizes the fixed work matrices; pointCount must stay below it, so at most four points.
        /// </summary>
        private const int MaxTerms = 5;

        private NumericHelpers()
        {
        }
        /// <summary>
        /// float.Epsilon is the smallest positive float, so only exact zero passes; NaN fails.
        /// </summary>
        public static bool IsNearZero(float value)
        {
            return Math.Abs(value) < float.Epsilon;
        }
        public static bool IsNearZero(double value)
        {
            return Math.Abs(value) < double.Epsilon;
        }
        /// <summary>
        /// Example: points (1,1), (2,4), (3,9) with degree 2 give coefficients 1, 0, 0, that is y =
        /// x².
        /// </summary>
        public static EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError FitPolynomial(int pointCount, float[] xValues, float[] yValues, int degree, ref float[] coefficients)
        {
            int i, j, k;
            double sum;
            var powers = new double[MaxTerms, MaxTerms];
            var transposed = new double[MaxTerms, MaxTerms];
            var normal = new double[MaxTerms, MaxTerms];
            var rhs = new double[MaxTerms];
            // The post-increment tests the requested degree, then turns it into the term count:
            // degree 2 becomes 3 terms.
            if (degree++ < 1)
            {
                return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            bool identity = true;
            // Checks only the first term-count points, for a zero x and for an x equal to its y.
            for (i = 0; i < degree; i++)
            {
                if (IsNearZero(xValues[i]))
                {
                    return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_BAD_CALIBRATIONS;
                }
                if (!IsNearZero(xValues[i] - yValues[i]))
                {
                    identity = false;
                }
            }
            // When each checked x equals its y, the fit is the identity: every coefficient is zero
            // except the x term at degree-2, so 3 terms give 0, 1, 0. This returns before the
            // pointCount limits are checked.
            if (identity)
            {
                for (i = 0; i < degree; i++)
                {
                    coefficients[i] = 0;
                }
                coefficients[degree - 2] = 1;
                return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_NONE;
            }
            else if (degree > pointCount || pointCount >= MaxTerms || pointCount <= 0)
            {
                return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            // powers[i, j] holds x_i to the power j, with powers ascending by column.
            for (j = 0; j < degree; j++)
            {
                for (i = 0; i < pointCount; i++)
                {
                    powers[i, j] = Math.Pow(xValues[i], j);
                }
            }
            for (i = 0; i < pointCount; i++)
            {
                for (j = 0; j < degree; j++)
                {
                    transposed[j, i] = powers[i, j];
                }
            }
            for (i = 0; i < degree; i++)
            {
                for (j = 0; j < degree; j++)
                {
                    sum = 0.0f;
                    for (k = 0; k < pointCount; k++)
                    {
                        sum += transposed[i, k] * powers[k, j];
                    }
                    normal[i, j] = sum;
                }
            }
            for (i = 0; i < degree; i++)
            {
                sum = 0.0f;
                for (k = 0; k < pointCount; k++)
                {
                    sum += transposed[i, k] * yValues[k];
                }
                rhs[i] = sum;
            }
            // Elimination stops one column short; the last pivot is checked separately after the
            // loop.
            for (k = 0; k < degree - 1; k++)
            {
                double pivotMax = 0.0f;
                int pivotRow = k;
                // Partial pivoting picks the row at or below k with the largest entry in column k.
                for (i = k; i < degree; i++)
                {
                    double magnitude = Math.Abs(normal[i, k]);
                    if (pivotMax < magnitude)
                    {
                        pivotMax = magnitude;
                        pivotRow = i;
                    }
                }
                if (k != pivotRow)
                {
                    for (j = k; j < degree; j++)
                    {
                        sum = normal[pivotRow, j];
                        normal[pivotRow, j] = normal[k, j];
                        normal[k, j] = sum;
                    }
                    sum = rhs[pivotRow];
                    rhs[pivotRow] = rhs[k];
                    rhs[k] = sum;
                }
                if (Math.Abs(normal[k, k]) < double.Epsilon)
                {
                    return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_BAD_CALIBRATIONS;
                }
                for (i = k + 1; i < degree; i++)
                {
                    double factor = normal[i, k] / normal[k, k];
                    // The eliminated entry is set to zero directly; a zero factor leaves the row
                    // unchanged.
                    normal[i, k] = 0.0f;
                    if (!IsNearZero(factor))
                    {
                        for (j = k + 1; j < degree; j++)
                        {
                            normal[i, j] -= factor * normal[k, j];
                        }
                        rhs[i] -= factor * rhs[k];
                    }
                }
            }
            if (Math.Abs(normal[degree - 1, degree - 1]) < double.Epsilon)
            {
                return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_BAD_CALIBRATIONS;
            }
            // Back substitution stores the solution for power i at coefficients[degree-1-i], so
            // coefficients[0] gets the highest power.
            coefficients[0] = (float)(rhs[degree - 1] / normal[degree - 1, degree - 1]);
            for (i = degree - 2; i >= 0; i--)
            {
                sum = 0.0f;
                for (j = i + 1; j < degree; j++)
                {
                    sum += coefficients[degree - 1 - j] * normal[i, j];
                }
                if (Math.Abs(normal[i, i]) < double.Epsilon)
                {
                    return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_BAD_CALIBRATIONS;
                }
                coefficients[degree - 1 - i] = (float)((rhs[i] - sum) / normal[i, i]);
            }
            return EVRALIX.ZALSAVIO.EthernetDem.EDemUnitConversion.UnitConversionError.UCERR_NONE;
        }
    }
}
