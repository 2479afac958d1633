/*
 * Settings for an integer prompt: the message, the empty-input and default-value flags, optional
 * bounds, and zero and negative acceptance, which both start allowed.
 */
namespace ObteVio
{
    public class IntegerPromptOptions
    {
        public string Message { get; set; }
        public bool AllowNone { get; set; }
        public int? DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public int? LowerLimit { get; set; }
        public int? UpperLimit { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
    }
}
