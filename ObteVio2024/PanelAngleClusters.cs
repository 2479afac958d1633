/*
 * Assign folds each angle to degrees in [0, 180), sorts the values, and starts a new cluster
 * wherever neighbouring values differ by more than the tolerance. It joins the last cluster to the
 * first when the gap across 180° is within tolerance, then renumbers clusters in input order.
 * ClusterKeys labels each cluster with the AngleKey of its first member in input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
  // Groups selected panels by tilt angle within a tolerance, in a cyclic ±90° window
  // (tilt is mod 180°, so 179.5° and 0.3° are 0.8° apart).
  public static class PanelAngleClusters
  {
    public const double DefaultToleranceDeg = 0.5;

    public static string AngleKey(double angleRad)
    {
      var d = DoubleExtensions.RtoD(angleRad) % 360;
      if (d < 0) d += 360;
      if (d >= 180) d -= 180;
      return d.ToString("0.0", CultureInfo.InvariantCulture);
    }

    public static string[] ClusterKeys(IReadOnlyList<double> anglesRad, double toleranceDeg)
    {
      var clusters = Assign(anglesRad, toleranceDeg);
      var clusterKeys = new string[clusters.Length];
      var keys = new string[clusters.Length];
      for (var i = 0; i < clusters.Length; i++)
      {
        var c = clusters[i];
        if (clusterKeys[c] == null) clusterKeys[c] = AngleKey(anglesRad[i]);
        keys[i] = clusterKeys[c];
      }
      return keys;
    }

    public static int[] Assign(IReadOnlyList<double> anglesRad, double toleranceDeg)
    {
      if (anglesRad == null) throw new ArgumentNullException("anglesRad");
      if (!Finite(toleranceDeg) || toleranceDeg < 0 || toleranceDeg >= 90)
        throw new ArgumentException("Tolerance must be finite and in [0, 90) degrees.", "toleranceDeg");

      var values = new double[anglesRad.Count];
      var order = new int[anglesRad.Count];
      var clusters = new int[anglesRad.Count];
      for (var i = 0; i < anglesRad.Count; i++)
      {
        if (!Finite(anglesRad[i])) throw new ArgumentException("Angles must be finite.", "anglesRad");
        var d = anglesRad[i] * (180.0 / Math.PI);
        // When a huge finite radian value overflows to infinity in degrees, it is reduced modulo
        // 2π first.
        if (!Finite(d)) d = anglesRad[i] % (2 * Math.PI) * (180.0 / Math.PI);
        d %= 360;
        if (d < 0) d += 360;
        if (d >= 180) d -= 180;
        values[i] = d;
        order[i] = i;
      }
      if (anglesRad.Count == 0) return clusters;
      Array.Sort(order, (a, b) =>
      {
        var c = values[a].CompareTo(values[b]);
        // Ties fall back to index, so the unstable Array.Sort gives a repeatable order.
        return c == 0 ? a.CompareTo(b) : c;
      });

      var count = 0;
      for (var i = 1; i < order.Length; i++)
      {
        // Gaps are measured between sorted neighbours, so chains grow: with tolerance 0.5, angles
        // 0.0, 0.4 and 0.8 form one cluster.
        if (values[order[i]] - values[order[i - 1]] > toleranceDeg) count++;
        clusters[order[i]] = count;
      }
      // With tolerance 0.5, 0.1° and 179.8° are 0.1 + 180 − 179.8 = 0.3 apart across the wrap, so
      // the last cluster is folded into cluster 0.
      var wrap = count > 0 &&
        values[order[0]] + 180 - values[order[order.Length - 1]] <= toleranceDeg;
      var map = new int[count + 1];
      for (var i = 0; i < map.Length; i++) map[i] = -1;
      var next = 0;
      for (var i = 0; i < clusters.Length; i++)
      {
        var original = clusters[i];
        if (wrap && original == count) original = 0;
        if (map[original] < 0) map[original] = next++;
        clusters[i] = map[original];
      }
      return clusters;
    }

    private static bool Finite(double value)
    {
      return !double.IsNaN(value) && !double.IsInfinity(value);
    }
  }
}
