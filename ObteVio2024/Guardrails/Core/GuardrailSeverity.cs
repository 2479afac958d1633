/*
 * Guardrail result levels, ordered by rising severity from Pass 0 to Critical 4.
 */
namespace ObteVio.Guardrails.Core
{
    public enum GuardrailSeverity
    {
        Pass = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
        Critical = 4,
    }
}
