/*
 * Collects static numeric routines for interpolation, sample statistics, 2D vector and line
 * geometry, linear and nonlinear equation solving, curve fitting, and coordinate, temperature and
 * rectangle conversion. It also holds nested helpers for Gaussian sampling, cumulative probability
 * and frame-rate measurement. Most routines report success through a bool and deliver results in
 * out parameters, and most composite ones return false as soon as a routine they call does. Linear
 * systems are solved by explicitly inverting the matrix with CalculateInverseMatrix and then
 * multiplying; that path serves line intersection, polynomial fitting and each Newton step of the
 * nonlinear solver. Minimum and extremum search run that Newton solver on a finite-difference
 * gradient and change the caller's array s in place. The static state is one Random used by the
 * minimum search and the x-axis unit vector used by the single-argument CalculateAngle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Britetec
{
  public class BritetecMath
  {
    /// <summary>
    /// The constructor is private, so the outer class is never instantiated from outside and its
    /// members are used statically.
    /// </summary>
    private BritetecMath()
    {

    }

    /// <summary>
    /// Takes the slope through (xa, ya) and (xb, yb) and evaluates that line at xc, which may lie
    /// outside [xa, xb]. For example, xa=0, xb=2, ya=1, yb=5 and xc=1 give m=2 and yc=1+1*2=3.
    /// </summary>
    public static bool LinearInterpolation(double xa, double xb, double xc, double ya, double yb, out double yc)
    {
      yc = 0.0;
      // Equal abscissas would divide by zero, so the call fails with yc left at 0.
      if (xa == xb) return false;

      double m = (yb - ya) / (xb - xa);
      if (!LinearExtrapolation(m, xa, xc, ya, out yc)) return false;

      return true;
    }

    /// <summary>
    /// Point-slope evaluation. It returns true on every input, so the failure checks wrapped around
    /// it by its callers never trigger.
    /// </summary>
    public static bool LinearExtrapolation(double dydx, double xa, double xb, double ya, out double yb)
    {
      yb = ya + (xb - xa) * dydx;
      return true;
    }

    /// <summary>
    /// Bilinear interpolation, where the first letter of zXY is the x corner and the second is the
    /// y corner (zab sits at (xa, yb)). It interpolates along x on both y edges, then along y
    /// between those two results. With a unit square, zaa=0, zba=2, zab=4, zbb=6 and xc=yc=0.5, the
    /// steps give zac=1, zbc=5 and zcc=3.
    /// </summary>
    public static bool LinearInterpolation(double xa, double xb, double xc,
                                           double ya, double yb, double yc,
                                           double zaa, double zab, double zba, double zbb,
                                           out double zcc)
    {
      zcc = 0;
      // A zero-width grid in either direction would divide by zero.
      if (xa == xb || ya == yb)
      {
        return false;
      }

      double m = (zba - zaa) / (xb - xa);
      double zac;

      if (!LinearExtrapolation(m, xa, xc, zaa, out zac))
      {
        return false;
      }

      m = (zbb - zab) / (xb - xa);
      double zbc;

      if (!LinearExtrapolation(m, xa, xc, zab, out zbc))
      {
        return false;
      }

      m = (zbc - zac) / (yb - ya);

      if (!LinearExtrapolation(m, ya, yc, zac, out zcc))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Computes the mean, the sample standard deviation (divisor N-1), the minimum and the maximum
    /// in two passes. On an empty array it returns false and leaves every output at its sentinel.
    /// </summary>
    public static bool CalculateStandardDistributionParameters(double[] numberArray1D,
                                                               out double mean,
                                                               out double standardDeviation,
                                                               out double min, out double max)
    {
      // Starting min at MaxValue and max at MinValue guarantees that the first element replaces
      // both.
      mean = double.MinValue;
      min = double.MaxValue;
      max = double.MinValue;
      standardDeviation = double.MinValue;
      if (numberArray1D.Length == 0) return false;

      double meanRaw = 0.0;
      foreach (double number in numberArray1D)
      {
        meanRaw += number;
        if (number < min) min = number;
        if (number > max) max = number;
      }
      mean = meanRaw / numberArray1D.Length;

      double varianceRaw = 0.0;
      foreach (double number in numberArray1D)
        varianceRaw += ((number - mean) * (number - mean));
      // For {2,4,6}, the mean is 4 and the squared deviations sum to 8, so 8/(3-1)=4 and the
      // standard deviation is 2.
      standardDeviation = Math.Sqrt(varianceRaw / (numberArray1D.Length - 1));

      return true;
    }

    /// <summary>
    /// Weighted mean and population-style standard deviation, where weightArray1D[i] belongs to
    /// numberArray1D[i]. Min and max cover every value, including zero-weight ones.
    /// </summary>
    public static bool CalculateWeightedStandardDistributionParameters(double[] numberArray1D, double[] weightArray1D,
                                                                       out double mean, out double standardDeviation,
                                                                       out double min, out double max)
    {
      mean = double.MinValue;
      min = double.MaxValue;
      max = double.MinValue;
      standardDeviation = double.MinValue;
      if (numberArray1D.Length == 0) return false;
      if (weightArray1D.Length != numberArray1D.Length) return false;

      double weightedSum = 0.0;
      double weightSum = 0.0;
      for (int i = 0; i < numberArray1D.Length; i++)
      {
        double number = numberArray1D[i];
        double weight = weightArray1D[i];
        weightedSum += number * weight;
        weightSum += weight;
        if (number < min) min = number;
        if (number > max) max = number;
      }
      // When this check fails, min and max are already filled while mean and standardDeviation
      // still hold their sentinels.
      if (weightSum <= 0.0) return false;
      mean = weightedSum / weightSum;

      double weightedVariance = 0.0;
      for (int i = 0; i < numberArray1D.Length; i++)
      {
        double number = numberArray1D[i];
        double weight = weightArray1D[i];
        weightedVariance += ((number - mean) * (number - mean) * weight);
      }
      // For values {1,3} with weights {1,3}, the mean is 10/4=2.5 and the weighted variance is
      // (2.25*1+0.25*3)/4=0.75, so the result is about 0.866.
      standardDeviation = Math.Sqrt(weightedVariance / weightSum);

      return true;
    }

    /// <summary>
    /// The first two elements fix the direction, and later equal neighbours do not break it. On a
    /// break, monotony is None and iFirstDeviation is the offending index. Arrays shorter than two
    /// give None with index -1. Every path returns true. For example, {1,3,3,2} reports None at
    /// index 3.
    /// </summary>
    public static bool GetMonotony(double[] x, out MonotonyType monotony, out int iFirstDeviation)
    {
      monotony = MonotonyType.None;
      iFirstDeviation = -1;
      int N = x.Length;
      if (N < 2) return true;

      // get initial monotony

      MonotonyType initialMonotony;
      if (x[0] < x[1])
        initialMonotony = MonotonyType.Increasing;
      else
        if (x[0] > x[1])
          initialMonotony = MonotonyType.Decreasing;
        else
        {
          monotony = MonotonyType.None;
          iFirstDeviation = 1;
          return true;
        }


      // check monotony

      for (int i = 2; i < N; i++)
      {
        switch (initialMonotony)
        {
          case MonotonyType.Increasing:
            if (x[i] < x[i - 1])
            {
              monotony = MonotonyType.None;
              iFirstDeviation = i;
              return true;
            }
            break;
          case MonotonyType.Decreasing:
            if (x[i] > x[i - 1])
            {
              monotony = MonotonyType.None;
              iFirstDeviation = i;
              return true;
            }
            break;
        }
      }

      monotony = initialMonotony;
      return true;
    }

    /// <summary>
    /// Returns indices iLeft = iRight - 1 that bracket xi in a monotone array. A value outside the
    /// array's range clamps to the first or the last pair. For increasing {0,1,2}, xi=1.5 gives
    /// (1,2), xi=-1 gives (0,1) and xi=5 gives (1,2).
    /// </summary>
    public static bool FindNextNeighbors(double xi, double[] x, out int iLeft, out int iRight)
    {
      iLeft = -1; iRight = -1;
      int N = x.Length;
      if (N < 2) return false;

      // get monotony verification

      MonotonyType monotony;
      int iFirstDeviation;
      if (!GetMonotony(x, out monotony, out iFirstDeviation))
      {
        return false;
      }

      // A non-monotone array has no well-defined bracket, so the search refuses it.
      if (monotony == MonotonyType.None)
      {
        return false;
      }
      else
      {
        int i;
        if (monotony == MonotonyType.Increasing)
        {
          // The loop stops at the first element not below xi, or at N-1, so the index never leaves
          // the array.
          for (i = 0; xi > x[i] && i < N - 1; i++) ;
        }
        else
        {
          // This scans backward while xi exceeds x[i]. For decreasing {2,1,0} and xi=0.5, the scan
          // stops at i=1 and the increment makes it 2, which gives the bracket (1,2).
          for (i = N - 1; xi > x[i] && i > 0; i--) ;
          if (i < N - 1) i++;
        }

        // This is reached only when xi is at or below x[0] in an increasing array, or when the
        // increment could not move i off 0.
        if (i == 0)
        {
          iLeft = 0; iRight = 1;
        }
        else
        {
          iLeft = i - 1; iRight = i;
        }

        return true;
      }
    }

    /// <summary>
    /// Rounds half away from zero: 2.5 gives 3, -2.5 gives -3, and -2.4 gives -2.
    /// </summary>
    public static int DoubleToInt(double x)
    {
      if (x >= 0.0)
        return (int)(x + 0.5);
      else
        return -(int)(-x + 0.5);
    }

    /// <summary>
    /// Accepts either letter case. Any character that is not a hex digit yields -1 rather than an
    /// exception.
    /// </summary>
    public static int CharHexToInt(char hexDigit)
    {
      switch (hexDigit)
      {
        case '0': return 0;
        case '1': return 1;
        case '2': return 2;
        case '3': return 3;
        case '4': return 4;
        case '5': return 5;
        case '6': return 6;
        case '7': return 7;
        case '8': return 8;
        case '9': return 9;
        case 'a':
        case 'A': return 10;
        case 'b':
        case 'B': return 11;
        case 'c':
        case 'C': return 12;
        case 'd':
        case 'D': return 13;
        case 'e':
        case 'E': return 14;
        case 'f':
        case 'F': return 15;
      }
      return -1;
    }

    // calculation of intersection point of two straight lines/
    //   pointA, directionAtA and pointB, directionAtB define the straight lines.
    public static bool CalculateStraightLinesIntersection(double[] pointA, double[] directionVectorAtA,
                                                          double[] pointB, double[] directionVectorAtB,
                                                          out double[] intersectionPoint)
    {
      // Solves pointA + λ·dA = pointB + μ·dB as a 2×2 system and uses only λ. Parallel lines make
      // the matrix singular, so the call fails with a null output. For example, A=(0,0) with
      // dA=(1,0) and B=(2,1) with dB=(0,1) give λ=2 and the point (2,0).
      intersectionPoint = null;

      // Column 0 holds dA and column 1 holds -dB, so the unknown vector is (λ, μ).
      double[,] A = new double[2, 2];
      A[0, 0] = directionVectorAtA[0]; A[0, 1] = -directionVectorAtB[0];
      A[1, 0] = directionVectorAtA[1]; A[1, 1] = -directionVectorAtB[1];

      double[] b = new double[2];
      b[0] = pointB[0] - pointA[0]; b[1] = pointB[1] - pointA[1];

      double[] lambda;
      if (!SolveLinearEquationSystem(A, 2, b, out lambda))
      {
        return false;
      }

      intersectionPoint = new double[2];
      intersectionPoint[0] = pointA[0] + lambda[0] * directionVectorAtA[0];
      intersectionPoint[1] = pointA[1] + lambda[0] * directionVectorAtA[1];

      return true;
    }

    public static bool CalculateNormalFootingPoint(double[] point,
                                                   double[] directionVector,
                                                   double[] pointOnNormal,
                                                   out double[] normalFootingPoint)
    {
      // Intersects the line with its perpendicular through pointOnNormal; the result is the foot
      // of that perpendicular. A zero direction vector makes the system singular.
      normalFootingPoint = null;
      double[] normalDirectionVector = new double[2];
      // Rotates the direction by 90 degrees, from (dx, dy) to (-dy, dx).
      normalDirectionVector[0] = -directionVector[1]; normalDirectionVector[1] = directionVector[0];

      if (!CalculateStraightLinesIntersection(point, directionVector, pointOnNormal, normalDirectionVector,
                                              out normalFootingPoint))
        return false;

      return true;
    }

    public static bool CalculateNormalizedAngleBisector(double[] vectorA, double[] vectorB, out double[] angleBisector)
    {
      // Adds the two unit vectors and renormalizes the sum. For A=(1,0) and B=(0,2), the sum is
      // (1,1) and the result is about (0.707, 0.707). The output array is allocated before any
      // check, so it is non-null even when the call returns false.
      angleBisector = new double[vectorA.Length];

      double vectorASquared;
      if (!CalculateVectorScalarProduct(vectorA, vectorA, out vectorASquared)) return false;

      double[] normalizedVectorA = new double[vectorA.Length];
      double absVectorA = Math.Sqrt(vectorASquared);
      if (absVectorA == 0.0) return false;
      for (int i = 0; i < vectorA.Length; i++) normalizedVectorA[i] = vectorA[i] / absVectorA;

      double vectorBSquared;
      if (!CalculateVectorScalarProduct(vectorB, vectorB, out vectorBSquared)) return false;

      double[] normalizedVectorB = new double[vectorB.Length];
      double absVectorB = Math.Sqrt(vectorBSquared);
      if (absVectorB == 0.0) return false;
      for (int i = 0; i < vectorB.Length; i++) normalizedVectorB[i] = vectorB[i] / absVectorB;

      for (int i = 0; i < vectorB.Length; i++) angleBisector[i] = normalizedVectorA[i] + normalizedVectorB[i];

      double absAngleBisector = CalculateVectorLength(angleBisector);
      // Opposite vectors cancel to a zero sum, which leaves no bisector direction.
      if (absAngleBisector == 0.0) return false;
      for (int i = 0; i < angleBisector.Length; i++) angleBisector[i] = angleBisector[i] / absAngleBisector;

      return true;
    }

    /// <summary>
    /// On a length mismatch it returns false with the product left at 0.
    /// </summary>
    public static bool CalculateVectorScalarProduct(double[] vectorA, double[] vectorB, out double scalarProduct)
    {
      scalarProduct = 0;
      if (vectorA.Length != vectorB.Length) return false;

      for (int i = 0; i < vectorA.Length; i++)
        scalarProduct = scalarProduct + vectorA[i] * vectorB[i];

      return true;
    }

    public static double CalculateVectorLength(double[] vector)
    {
      double scalarProduct;
      // A vector always matches its own length, so the ignored result cannot be false here.
      CalculateVectorScalarProduct(vector, vector, out scalarProduct);
      return Math.Sqrt(scalarProduct);
    }

    public static bool CalculateAngle(double[] vector, out double angle)
    {
      // The zero vector has no direction, so it is given angle 0 instead of a division by zero.
      if ((vector[0] == 0.0) && (vector[1] == 0.0))
      {
        angle = 0;
        return true;
      }

      // Acos alone covers only 0..π, so vectors below the x axis are reflected to give a
      // counterclockwise angle in [0, 2π). For example, (0,-1) gives π/2 from Acos, which becomes
      // 3π/2.
      if (!CalculateAngle(vector, m_xAxisDirection, out angle)) return false;
      if (vector[1] < 0) angle = 2.0 * Math.PI - angle;
      return true;
    }

    /// <summary>
    /// Returns the unsigned angle in [0, π] from the normalized dot product. Vectors of different
    /// dimension return false.
    /// </summary>
    public static bool CalculateAngle(double[] vectorA, double[] vectorB, out double angle)
    {
      angle = 0;
      if (vectorA.Length != vectorB.Length) return false;

      double vectorALength2;
      if (!CalculateVectorScalarProduct(vectorA, vectorA, out vectorALength2)) return false;

      double vectorBLength2;
      if (!CalculateVectorScalarProduct(vectorB, vectorB, out vectorBLength2)) return false;

      double vectorProduct;
      if (!CalculateVectorScalarProduct(vectorA, vectorB, out vectorProduct)) return false;

      double cosTheta = vectorProduct / Math.Sqrt(vectorALength2) / Math.Sqrt(vectorBLength2);
      // Rounding can push the cosine slightly past ±1, which would make Math.Acos return NaN.
      if (cosTheta > 1.0) cosTheta = 1.0;
      else
        if (cosTheta < -1.0) cosTheta = -1.0;
      angle = Math.Acos(cosTheta);
      return true;
    }


    // return true if matrix was nonsingular, else false
    public static bool SolveLinearEquationSystem(double[,] matrix, int numRows, double[] vector,
                                                 out double[] solutionVector)
    {
      // Multiplies the explicit inverse by the right-hand side. A singular matrix fails at the
      // inversion step and leaves solutionVector null.
      solutionVector = null;

      double[,] inverseMatrix;

      if (!CalculateInverseMatrix(matrix, numRows, out inverseMatrix))
      {
        return false;
      }

      if (!CalculateMatrixVectorProduct(inverseMatrix, numRows, numRows, vector, out solutionVector))
      {
        return false;
      }
      return true;
    }

    public static bool CalculateMatrixVectorProduct(double[,] matrix, int numRows, int numColumns, double[] vector, out double[] productVector)
    {
      // For the square matrices this class passes in, each productVector[f] is the dot product of
      // row f with vector. The vector length must equal numColumns.
      productVector = new double[numRows];
      if (vector.Length != numColumns)
      {
        return false;
      }
      for (int f = 0; f < numColumns; f++)
      {
        productVector[f] = 0;
        for (int crow = 0; crow < numRows; crow++)
        {
          productVector[f] = productVector[f] + matrix[f, crow] * vector[crow];
        }
      }
      return true;
    }

    // return true if matrix was nonsingular, else false
    public static bool CalculateInverseMatrix(double[,] matrix, int numRows, out double[,] inverseMatrix)
    {
      // Gauss-Jordan elimination on a copy of matrix, with the identity carried alongside, so the
      // caller's matrix is left unchanged.
      inverseMatrix = new double[numRows, numRows];
      for (int i = 0; i < numRows; i++)
      {
        for (int j = 0; j < numRows; j++)
        {
          if (i == j) inverseMatrix[i, j] = 1.0;
          else inverseMatrix[i, j] = 0.0;
        }
      }

      double[,] A = new double[numRows, numRows];
      for (int i = 0; i < numRows; i++)
      {
        for (int j = 0; j < numRows; j++) A[i, j] = matrix[i, j];
      }

      for (int i = 0; i < numRows; i++)
      {
        double pivot = A[i, i];
        // Instead of swapping rows, a near-zero pivot is repaired by adding every lower row to row
        // i. For [[0,1],[1,0]], row 0 becomes [1,1], and the routine still returns the inverse
        // [[0,1],[1,0]].
        if (Math.Abs(pivot) < 1.0E-10)
        {
          for (int j = i + 1; j < numRows; j++)
          {
            for (int k = 0; k < numRows; k++)
            {
              A[i, k] = A[i, k] + A[j, k];
              inverseMatrix[i, k] = inverseMatrix[i, k] + inverseMatrix[j, k];
            }
          }

          pivot = A[i, i];
          // If the repaired pivot is still below 1e-10, the matrix is treated as singular.
          if (Math.Abs(pivot) < 1.0E-10)
          {
            System.Diagnostics.Trace.WriteLine("Cannot invert matrix");
            return false;
          }
        }

        for (int j = 0; j < numRows; j++)
        {
          A[i, j] = A[i, j] / pivot;
          inverseMatrix[i, j] = inverseMatrix[i, j] / pivot;
        }

        // This clears the entries below the pivot. After all rows are processed, A is upper
        // triangular with a unit diagonal.
        for (int j = i + 1; j < numRows; j++)
        {
          double Mji = A[j, i];
          for (int k = 0; k < numRows; k++)
          {
            A[j, k] = A[j, k] - Mji * A[i, k];
            inverseMatrix[j, k] = inverseMatrix[j, k] - Mji * inverseMatrix[i, k];
          }
        }
      }

      // Back elimination removes the entries above the diagonal. Each A[i, j] is read fresh
      // because earlier subtractions in the same row change it, and this turns A into the identity
      // and inverseMatrix into the inverse.
      for (int i = 0; i < numRows; i++)
      {
        for (int j = i + 1; j < numRows; j++)
        {
          double Mji = A[i, j];
          for (int k = 0; k < numRows; k++)
          {
            A[i, k] = A[i, k] - Mji * A[j, k];
            inverseMatrix[i, k] = inverseMatrix[i, k] - Mji * inverseMatrix[j, k];
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Component i of a system of N equations, evaluated at point s. The solver drives every
    /// component to zero.
    /// </summary>
    public delegate double NonLinearEquationSystem(int i, double[] s);
    public delegate double NonLinearFunction(double[] s);

    /// <summary>
    /// Turns a scalar function into its gradient system, so that Newton iteration on it searches
    /// for a stationary point. Both f and ds must be set before use.
    /// </summary>
    public class EquationSystemForNonLinearFunction
    {
      public NonLinearFunction f = null;
      public double[] ds = null;

      /// <summary>
      /// Forward difference in coordinate i. It shifts s[i] in place and shifts it back, so the
      /// caller's array is modified during the call. For f=s0², s0=3 and ds=0.1, the result is
      /// (9.61-9)/0.1=6.1.
      /// </summary>
      public double DerivativesOfNonLinearFunction(int i, double[] s)
      {
        double f_s_minus = f(s);
        s[i] += ds[i];
        double f_s_plus = f(s);
        s[i] -= ds[i];

        double ret = (f_s_plus - f_s_minus) / ds[i];
        return ret;
      }
    }

    /// <summary>
    /// Newton iteration: each pass builds a finite-difference Jacobian, inverts it, and steps s by
    /// -factor·J⁻¹F. It returns true after numIterations whether or not it converged. If it returns
    /// false, s keeps the changes made by earlier passes.
    /// </summary>
    public static bool SolveNonLinearEquationSystem(NonLinearEquationSystem F, ref double[] s, double[] ds,
                                                    double approximationStepFactor, int numIterations)
    {
      int N = s.Length;
      for (int iterationIndex = 0; iterationIndex < numIterations; iterationIndex++)
      {
        double[,] dFi_dsj;
        double[] F_s;
        if (!Calc_dFi_dsj(F, s, ds, out dFi_dsj, out F_s))
        {
          return false;
        }

        double[,] dFi_dsj_Inv;
        if (!CalculateInverseMatrix(dFi_dsj, N, out dFi_dsj_Inv))
        {
          return false;
        }

        double[] deltaS;
        if (!CalculateMatrixVectorProduct(dFi_dsj_Inv, N, N, F_s, out deltaS))
        {
          return false;
        }

        for (int i = 0; i < N; i++)
        {
          // This caps the move of every coordinate at 2·ds[i]. For example, a factor of 1, ds=0.1
          // and deltaS=1 reduce the factor to 0.2. The reduced factor also carries into later
          // iterations.
          if (Math.Abs(approximationStepFactor * deltaS[i]) > Math.Abs(2.0 * ds[i]))
            approximationStepFactor = Math.Abs(2.0 * ds[i]) / Math.Abs(deltaS[i]);
        }
        for (int i = 0; i < N; i++)
          s[i] = s[i] - approximationStepFactor * deltaS[i];
      }
      return true;
    }

    private static bool Calc_dFi_dsj(NonLinearEquationSystem F, double[] s, double[] ds, out double[,] dFi_dsj, out double[] F_s)
    {
      // Builds J[i,j] = (F_i(s + ds_j·e_j) - F_i(s)) / ds_j, calling F 2·N² times. Any exception
      // thrown by F turns into a false return.
      int N = s.Length;
      dFi_dsj = new double[N, N];
      F_s = new double[N];
      try
      {
        for (int i = 0; i < N; i++)
        {
          for (int j = 0; j < N; j++)
          {
            F_s[i] = F(i, s);
            s[j] += ds[j];
            double f_s_j_plus_ds_j = F(i, s);
            s[j] -= ds[j];
            dFi_dsj[i, j] = (f_s_j_plus_ds_j - F_s[i]) / ds[j];
          }
        }
      }
      catch
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// One generator shared by every call of the minimum search, for picking coordinate order and
    /// backtracking points.
    /// </summary>
    private static Random m_random = new Random();

    /// <summary>
    /// Each iteration snapshots s into s0 and, if parallel mode is on, tries one Newton step on the
    /// gradient. If that step fails or parallel mode is off, it does a coordinate search. The
    /// method always returns true.
    /// </summary>
    public static bool FindLocalMinimumOfNonLinearFunction(NonLinearFunction f, ref double[] s, double[] ds,
                                                           double approximationStepFactor, int numIterations,
                                                           bool approximationInParallel)
    {
      EquationSystemForNonLinearFunction s1 = new EquationSystemForNonLinearFunction();
      s1.f = f;
      s1.ds = ds;

      List<int> parameterNotYetOptimizedList = new List<int>();

      double[] s0 = new double[s.Length];
      double[] dsi = new double[s.Length];

      for (int iterationIndex = 0; iterationIndex < numIterations; iterationIndex++)
      {
        for (int i = 0; i < s.Length; i++) s0[i] = s[i];

        bool ret = false;
        if (approximationInParallel)
          ret = SolveNonLinearEquationSystem(s1.DerivativesOfNonLinearFunction, ref s, ds, approximationStepFactor, 1);
        if (!ret)
        {
          // The parameters are visited in random order, each once per iteration. A move of +ds is
          // kept if f does not rise; otherwise -ds is tried, and s[j] is restored if that rises
          // too.
          parameterNotYetOptimizedList.Clear();
          for (int i = 0; i < s.Length; i++) parameterNotYetOptimizedList.Add(i);

          for (int i = 0; i < s.Length; i++)
          {
            int index = m_random.Next(parameterNotYetOptimizedList.Count);
            int j = parameterNotYetOptimizedList[index];
            parameterNotYetOptimizedList.RemoveAt(index);

            double f_s_original = f(s);
            s[j] += ds[j];
            double f_s_plus = f(s);
            if (f_s_plus > f_s_original)
            {
              s[j] -= 2 * ds[j];
              double f_s_minus = f(s);
              if (f_s_minus > f_s_original)
                s[j] += ds[j];
            }
          }
        }
        else
        {
          double f0 = f(s0);
          double f1 = f(s);
          // Newton on the gradient can land on a maximum or a saddle, so a step that raised f is
          // rejected and replaced.
          if (f1 <= f0) continue;

          for (int i = 0; i < s.Length; i++) dsi[i] = s[i] - s0[i];
          for (int i = 0; i < s.Length; i++) s[i] = s0[i];

          int countOuter = 0;
          do
          {
            // Each factor is uniform in [-0.75, 0.25), so mostly a partial step back against the
            // Newton move. For example, a draw of 0.5 gives -0.25·dsi. After 1000 failed tries,
            // the last point is kept even though it is worse.
            for (int i = 0; i < s.Length; i++) s[i] = s0[i] + dsi[i] * (m_random.NextDouble() - 0.75);
            f1 = f(s);

            countOuter++;
          } while ((f1 > f0) && (countOuter < 1000));
        }
      }

      return true;
    }

    /// <summary>
    /// Runs the Newton solver on the gradient for all iterations. It can converge on a minimum, a
    /// maximum or a saddle, whichever stationary point is nearby.
    /// </summary>
    public static bool FindLocalExtremumOfNonLinearFunction(NonLinearFunction f, ref double[] s, double[] ds,
                                                            double approximationStepFactor, int numIterations)
    {
      EquationSystemForNonLinearFunction s1 = new EquationSystemForNonLinearFunction();
      s1.f = f;
      s1.ds = ds;

      if (!SolveNonLinearEquationSystem(s1.DerivativesOfNonLinearFunction, ref s, ds, approximationStepFactor, numIterations))
      {
        return false;
      }

      return true;
    }

    public static bool CalculateTriangleArea(double[] x, double[] y, out double area)
    {
      // Computes ½|a||b|·sin(angle) with vertex 1 as the corner, so the area is never negative
      // whatever the vertex order. For (0,1), (0,0) and (2,0), the result is 0.5·1·2·1=1.
      area = 0;
      double[] edgeVectorA = new double[2];
      edgeVectorA[0] = x[0] - x[1]; edgeVectorA[1] = y[0] - y[1];

      double[] edgeVectorB = new double[2];
      edgeVectorB[0] = x[2] - x[1]; edgeVectorB[1] = y[2] - y[1];

      double angle;
      if (!CalculateAngle(edgeVectorA, edgeVectorB, out angle)) return false;

      area = 0.5 * CalculateVectorLength(edgeVectorA) * CalculateVectorLength(edgeVectorB) * Math.Sin(angle);
      return true;
    }

    /// <summary>
    /// phi is the azimuth from +x in the xy plane and theta is the polar angle from +z. For
    /// example, r=1, theta=π/2 and phi=0 give (1,0,0).
    /// </summary>
    public static void CalculateCartesianCoordinates(double r, double phi, double theta, out double x, out double y, out double z)
    {
      x = r * Math.Sin(theta) * Math.Cos(phi);
      y = r * Math.Sin(theta) * Math.Sin(phi);
      z = r * Math.Cos(theta);
    }

    /// <summary>
    /// phi lies in [0, 2π), found by the same Acos reflection as CalculateAngle, and theta lies in
    /// [0, π]. On the z axis phi is 0, and at the origin theta is π/2. For example, (0,-1,0) gives
    /// r=1, phi=3π/2 and theta=π/2.
    /// </summary>
    public static void CalculateSphericalCoordinates(double x, double y, double z, out double r, out double phi, out double theta)
    {
      r = Math.Sqrt(x * x + y * y + z * z);
      double xy = Math.Sqrt(x * x + y * y);
      phi = 0;
      if (xy > 0)
      {
        if (y >= 0)
          phi = Math.Acos(x / xy);
        else
          phi = 2.0 * Math.PI - Math.Acos(x / xy);;
      }
      if (xy > 0)
        theta = 0.5 * Math.PI - Math.Atan2(z, xy);
      else
      {
        if (z > 0) theta = 0;
        else
          if (z < 0) theta = Math.PI;
          else
            theta = 0.5 * Math.PI;
      }
    }

    /// <summary>
    /// Rounds to the nearest multiple of accuracy, half away from zero. For example, 2.37 with
    /// accuracy 0.05 gives 2.35, and -2.38 gives -2.40.
    /// </summary>
    public static double Round(double x, double accuracy)
    {
      if (x >= 0)
        return ((long)(x / accuracy + 0.5)) * accuracy;
      else
        return -((long)(-x / accuracy + 0.5)) * accuracy;
    }

    /// <summary>
    /// The arithmetic stays in float and is widened only on return. The result therefore carries
    /// float error; a multiple of 0.1f is not the double closest to the decimal value.
    /// </summary>
    public static double Round(float x, float accuracy)
    {
      if (x >= 0)
        return ((long)(x / accuracy + 0.5f)) * accuracy;
      else
        return -((long)(-x / accuracy + 0.5f)) * accuracy;
    }

    /// <summary>
    /// For example, 100 °C gives 100·9/5+32=212 °F.
    /// </summary>
    public static double Fahrenheit(double celsius)
    {
      // T=(9/5)*Tc+32
      return celsius * 9.0 / 5.0 + 32.0;
    }

    /// <summary>
    /// For example, 212 °F gives 100 °C, and -40 maps to itself.
    /// </summary>
    public static double Celsius(double fahrenheit)
    {
      // T=(T-32)*5/9
      return (fahrenheit - 32.0) * 5.0 / 9.0;
    }

    /// <summary>
    /// Converts temperature differences, so the 32-degree offset is dropped. A difference of 10 °C
    /// becomes 18 °F.
    /// </summary>
    public static double RelativeFahrenheit(double relativeCelsius)
    {
      return relativeCelsius * 9.0 / 5.0;
    }

    public static double RelativeCelsius(double relativeFahrenheit)
    {
      return relativeFahrenheit * 5.0 / 9.0;
    }

    /// <summary>
    /// Least-squares polynomial fit through the normal equations. c[l] is the coefficient of
    /// x^(order-l), so the highest power comes first. Too few distinct x values make the system
    /// singular and return false.
    /// </summary>
    public static bool FitPolynom(double[] x, double[] y, int order, out double[] c)
    {
      c = null;
      if (order < 1) return false;
      if (x.Length != y.Length) return false;
      int N = x.Length;
      int M = order + 1;

      // sigX[i] holds Σx^i and sigXY[i] holds Σx^i·y. Math.Pow(x, 0) is 1, so sigX[0] counts the
      // points.
      double[] sigX = new double[2 * order + 1];
      double[] sigXY = new double[2 * order + 1];
      for (int i = 0; i <= 2 * order; i++)
      {
        sigX[i] = 0;
        sigXY[i] = 0;
        for (int j = 0; j < N; j++)
        {
          double xs = Math.Pow(x[j], i);
          sigX[i] += xs;
          sigXY[i] += xs * y[j];
        }
      }

      double[,] M2 = new double[M, M];
      double[] y2 = new double[M];
      for (int k = 0; k < M; k++)
      {
        for (int l = 0; l < M; l++)
          M2[k, l] = sigX[order - k + (order - l)];
        y2[k] = sigXY[order - k];
      }

      return SolveLinearEquationSystem(M2, M, y2, out c);
    }

    // y(x) = a*x*x+b*x+c
    public static void CalculateParabolaZeroPoints(double a, double b, double c, out double x1, out double x2)
    {
      // Both roots are NaN when a is 0 (no linear fallback) or when the discriminant is negative.
      // A double root returns the same value twice.
      x1 = double.NaN;
      x2 = double.NaN;
      if (a == 0) return;
      double s = b * b - 4 * a * c;
      if (s >= 0)
      {
        double d = Math.Sqrt(s);
        x1 = (-b - d) / (2.0 * a);
        x2 = (-b + d) / (2.0 * a);
        // With a negative a the formula yields the larger root first. For example, a=-1, b=3, c=-2
        // gives 2 and then 1, so the pair is swapped to keep x1 ≤ x2.
        if (x2 < x1)
        {
          double z = x1;
          x1 = x2;
          x2 = z;
        }
      }
    }

    // y(x) = A.x*x + bx + c
    // vertex: V=(Vx/Vy)
    public static bool CalculateParabolaVertex(double a, double b, double c, out double[] vertex)
    {
      // For example, a=1, b=-4, c=3 gives the vertex (2, -1). With a=0 it returns false and vertex
      // stays null.
      vertex = null;
      if (a == 0) return false;

      vertex = new double[2];
      vertex[0] = -b / (2.0 * a);
      vertex[1] = c - b * b / (4.0 * a);
      return true;
    }

    /// <summary>
    /// Normal density with a fixed mean and sigma, plus a sampler that produces deviates in pairs
    /// and caches the second.
    /// </summary>
    public class GaussianCurve
    {
      public double xMean { get; private set; }
      public double sigma { get; private set; }
      private double a = 0.0;
      private double b = 0.0;
      public GaussianCurve(double _xMean, double _sigma)
      {
        this.xMean = _xMean;
        this.sigma = _sigma;
        // a is 1/(σ√(2π)) and b is -1/(2σ²). For σ=1, a≈0.3989, b=-0.5, and CalcY(mean)≈0.3989.
        double doubleSigmaSqr = 2.0 * this.sigma * this.sigma;
        a = 1.0 / Math.Sqrt(Math.PI * doubleSigmaSqr);
        b = -1.0 / doubleSigmaSqr;
      }
      public double CalcY(double x)
      {
        return a * Math.Exp(b * (x - this.xMean) * (x - this.xMean));
      }
      private bool m_hasNextGaussianX = false;
      private double m_nextGaussianX = double.NaN;
      private Random m_random = new Random((int)DateTime.Now.Ticks);

      /// <summary>
      /// Polar rejection: points drawn uniformly in the unit disk become two independent standard
      /// normal deviates, v1·norm and v2·norm. The outer loop redraws while both deviates exceed
      /// numSigmas.
      /// </summary>
      public double NextGaussianX(double numSigmas)
      {
        if (m_hasNextGaussianX)
        {
          m_hasNextGaussianX = false;
          return m_nextGaussianX;
        }
        else
        {
          double v1, v2, s, norm;
          do
          {
            do
            {
              v1 = (2.0 * m_random.NextDouble()) - 1.0;
              v2 = (2.0 * m_random.NextDouble()) - 1.0;
              s = v1 * v1 + v2 * v2;
            } while (s >= 1 || s == 0.0);

            norm = Math.Sqrt(-2.0 * Math.Log(s) / s);
          } while (Math.Min(v1, v2) * norm > numSigmas);
          // The next call returns this cached value without drawing, so its own numSigmas has no
          // effect on that value.
          m_nextGaussianX = this.xMean + v2 * norm * this.sigma;
          m_hasNextGaussianX = true;
          return this.xMean + v1 * norm * this.sigma;
        }
      }
    }

    /// <summary>
    /// Cumulative distribution built as a 601-entry table from the mean to mean+6σ in 0.01σ steps.
    /// Values below the mean come from symmetry, and values beyond 6σ come from an arctangent tail.
    /// </summary>
    public class GaussianProbabilityCurve
    {
      public GaussianCurve gaussianCurve { get; private set; }
      private double m_xStep = 0.0;
      private double m_xMax = 0.0;
      private int m_numPoints = 601;
      private double[] m_ys = null;
      public GaussianProbabilityCurve(double xMean, double sigma)
      {
        this.gaussianCurve = new GaussianCurve(xMean, sigma);
        this.m_xStep = 0.01 * sigma;
        this.m_xMax = xMean + (this.m_numPoints - 1) * this.m_xStep;
        this.m_ys = new double[this.m_numPoints];
        double sum = 0.5;
        double x = xMean;
        this.m_ys[0] = sum;
        // A running rectangle sum starting at 0.5 and capped at 1. For σ=1 the first step adds
        // about 0.3989·0.01, so m_ys[1]≈0.50399.
        for (int i = 1; i < this.m_ys.Length; i++)
        {
          x += this.m_xStep;
          sum += this.gaussianCurve.CalcY(x) * this.m_xStep;
          if (sum > 1.0) sum = 1.0;
          this.m_ys[i] = sum;
        }
      }
      public double CalcY(double x)
      {
        double absX = Math.Abs(x - this.gaussianCurve.xMean);
        double xMax = this.m_xMax - this.gaussianCurve.xMean;
        // The index is absX/(0.01σ), truncated. For σ=2 and absX=1.005, the index is 50 with
        // remainder 0.005, so the result lies a quarter of the way from m_ys[50] to m_ys[51].
        int xIndex = (int)((this.m_numPoints - 1) * absX / xMax);

        double ret = 1.0;
        if (xIndex < this.m_numPoints - 1)
        {
          double delX = absX - (xMax * xIndex / (this.m_numPoints - 1));
          double y1 = this.m_ys[xIndex];
          double y2 = this.m_ys[xIndex + 1];
          ret = y1 + (y2 - y1) * delX / this.m_xStep;
        }
        else
          ret = this.m_ys[this.m_numPoints - 1] + (1.0 - this.m_ys[this.m_numPoints - 1]) * Math.Atan((absX - xMax) / xMax) / (0.5 * Math.PI);
        // Below the mean, the complement of the mirrored distance's value is returned.
        if (x < this.gaussianCurve.xMean)
          return 1.0 - ret;
        else
          return ret;
      }
      /// <summary>
      /// Inverts CalcY by a step-halving search. The first x evaluated is the mean, and steps of σ
      /// go toward y. Each overshoot reverses direction and halves the step until it falls below
      /// σ/2000. A y outside (0,1) returns MinValue or MaxValue.
      /// </summary>
      public double CalcX(double y)
      {
        if (y <= 0.0) return double.MinValue;
        if (y >= 1.0) return double.MaxValue;

        double deltaX = this.gaussianCurve.sigma * (y < 0.5 ? -1.0 : 1.0);
        double minDeltaX = this.gaussianCurve.sigma / 2000.0;
        double x = this.gaussianCurve.xMean - deltaX;
        do
        {
          x += deltaX;
          // The step keeps its size while it moves toward y; only a crossing flips and halves it.
          if (CalcY(x) > y)
          {
            if (deltaX > 0.0)
              deltaX = -deltaX / 2.0;
          }
          else
          {
            if (deltaX < 0.0)
              deltaX = -deltaX / 2.0;
          }
        } while (Math.Abs(deltaX) >= minDeltaX);
        return x;
      }
    }

    /// <summary>
    /// Keeps frame times as seconds since the first frame, up to maxHistoryLength entries, and
    /// reports (count-1) divided by the span from the oldest entry to now. Every member locks
    /// m_mutex around the list and the start time.
    /// </summary>
    public class FrameRateCalculator
    {
      public double FrameRateFps
      {
        get
        {
          lock (this.m_mutex)
          {
            double averageTime = 0.0;
            // With 2 or fewer entries the rate is 0. Frames at 0, 0.1, 0.2 and 0.3 s read 10 fps
            // at 0.3 s but 5 fps at 0.6 s, because the span runs to now and not to the last frame.
            if (this.m_frameReceivedTimesS.Count > 2)
            {
              double absoluteTimeNowS = (DateTime.Now - this.m_startTime).TotalSeconds;
              double xRange = absoluteTimeNowS - this.m_frameReceivedTimesS[0];
              if (xRange > 0.0)
                averageTime = (this.m_frameReceivedTimesS.Count - 1) / xRange;
            }
            return averageTime;
          }
        }
      }
      private int m_maxHistoryLength = 0;
      private List<double> m_frameReceivedTimesS = new List<double>();
      /// <summary>
      /// MinValue marks that no frame has arrived yet. After Reset, the next frame becomes time
      /// zero.
      /// </summary>
      private DateTime m_startTime = DateTime.MinValue;
      private object m_mutex = new object();
      public FrameRateCalculator(int maxHistoryLength)
      {
        this.m_maxHistoryLength = maxHistoryLength;
      }
      public void Reset()
      {
        lock (this.m_mutex)
        {
          this.m_startTime = DateTime.MinValue;
          this.m_frameReceivedTimesS.Clear();
        }
      }
      public void NotifyNewFrame()
      {
        lock (this.m_mutex)
        {
          DateTime nowTime = DateTime.Now;
          if (this.m_startTime == DateTime.MinValue)
            this.m_startTime = nowTime;
          this.m_frameReceivedTimesS.Add((nowTime - this.m_startTime).TotalSeconds);
          // Trims the oldest times first. A maxHistoryLength of 2 or less keeps the count at or
          // below 2, so FrameRateFps stays 0.
          while (this.m_frameReceivedTimesS.Count > this.m_maxHistoryLength)
            this.m_frameReceivedTimesS.RemoveAt(0);
        }
      }
    }

    /// <summary>
    /// Unit x axis, the reference for the single-vector CalculateAngle.
    /// </summary>
    static double[] m_xAxisDirection = new double[] { 1.0, 0.0 };

    /// <summary>
    /// Rounds the centre and the size separately, then derives the corner with integer halving. For
    /// example, RectangleF(0.4, 0.4, 2.4, 2.4) becomes Rectangle(1, 1, 2, 2).
    /// </summary>
    public static Rectangle Convert(RectangleF r)
    {
      int cX = (int)((r.Left + r.Right) / 2.0f + 0.5f);
      int cY = (int)((r.Top + r.Bottom) / 2.0f + 0.5f);
      int w = (int)(r.Right - r.Left + 0.5f);
      int h = (int)(r.Bottom - r.Top + 0.5f);
      return new Rectangle(cX - w / 2, cY - h / 2, w, h);
    }

    /// <summary>
    /// Each int is widened to float, which is exact for magnitudes up to 2^24.
    /// </summary>
    public static RectangleF ConvertF(Rectangle r)
    {
      return new RectangleF(r.Left, r.Top, r.Width, r.Height);
    }
  }
}
