using System.Collections.Generic;

namespace ObteVio.Palette.TutorialForms
{
    /// <summary>
    /// Text of the StringSizer tutorial strip: why each StringSizer input matters, keyed by the
    /// field key the form reports on focus. "rackingMenu" also opens the strip's thermal-model section.
    /// </summary>
    internal static class StringSizerTutorialCopy
    {
        internal static readonly IReadOnlyDictionary<string, string> FieldRationale = new Dictionary<string, string>
        {
            ["zipCode"] = "Zip code drives Tmin through the climate lookup. A blank zip leaves Tmin empty and keeps Calculate disabled.",
            ["moduleMenu"] = "The module gives Voc(STC) and the temperature coefficient β used in Voc_cold = Voc × (1 + β/100 × (Tmin − 25°C)).",
            ["inverterMenu"] = "The inverter's maximum DC voltage caps the string: n × Voc_cold must stay at or below it (NEC 690.7(A)(3)).",
            ["optimizerMenu"] = "With SolarEdge optimizers the string is sized by the optimizer limits; pick one or click Auto.",
            ["rackingMenu"] = "Racking sets the thermal model. Pick the mount that matches the project; trackers also ask for GCR and max angle.",
        };
    }
}
