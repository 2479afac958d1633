/*
 * Picks a wire gauge, returned as text, from run length in feet, current in amps and voltage,
 * separately for string homeruns and trunks.
 */
namespace ObteVio.CableSizing
{
    public interface IWireGaugeProvider
    {
        string PickStringHomerunGauge(double lengthFt, double currentA, double voltageV);
        string PickTrunkGauge(double lengthFt, double currentA, double voltageV);
    }
}
