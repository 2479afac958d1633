namespace ObteVio
{
  // Chooses the effective panel-to-panel gap.
  public static class PanelGapRule
  {
    // The derived value wins only when it is present, positive and finite; an unknown or corrupt
    // derivation falls back to the gap already saved on the array, never silently to zero.
    public static double Effective(double? derived, double saved)
    {
      return derived.HasValue && derived.Value > 0 && !double.IsNaN(derived.Value) && !double.IsInfinity(derived.Value)
        ? derived.Value : saved;
    }
  }
}
