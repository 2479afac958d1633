/*
 * Builds the MPPT capacity label. Configured settings are treated as authoritative; otherwise the
 * label falls back to a flagged warning that may quote the SKU defaults.
 */
namespace ObteVio;

public static class MpptLabelFormatter
{
    public sealed class LabelResult
    {
        public bool IsAuthoritative { get; set; }
        public string Text { get; set; }
        public bool IsWarning { get; set; }
    }

    public static LabelResult Format(int settingsNumMppt, int settingsStringsPerMppt, int skuNumMppt, int skuStringsPerMppt)
    {
        var result = new LabelResult();

        // Both settings must be positive; for example, 4 and 2 give "4 MPPT × 2 str = 8 inputs".
        if (settingsNumMppt > 0 && settingsStringsPerMppt > 0)
        {
            var total = settingsNumMppt * settingsStringsPerMppt;
            result.IsAuthoritative = true;
            result.IsWarning = false;
            result.Text = $"{settingsNumMppt} MPPT × {settingsStringsPerMppt} str = {total} inputs";
        }
        else
        {
            result.IsAuthoritative = false;
            result.IsWarning = true;
            // The SKU values are quoted only when both are positive; otherwise the text points to
            // Hardware Setup.
            if (skuNumMppt > 0 && skuStringsPerMppt > 0)
            {
                var fallbackTotal = skuNumMppt * skuStringsPerMppt;
                result.Text = $"⚠ Settings not configured (SKU default: {skuNumMppt}×{skuStringsPerMppt}={fallbackTotal})";
            }
            else
            {
                result.Text = "⚠ Settings not configured - open Hardware Setup";
            }
        }

        return result;
    }
}
