/*
 * Here Portrait is 0 and Landscape is 1. PanelOrientation lists the same names in reverse order,
 * so converting between the two by integer value swaps them.
 */
namespace ObteVio
{
    public enum ModuleOrientation
    {
        Portrait = 0,
        Landscape = 1,
    }
}
