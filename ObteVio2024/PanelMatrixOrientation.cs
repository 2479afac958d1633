/*
 * Panel matrix transforms: none, flip rows, flip columns, or Rotate180, which equals flipping
 * both.
 */
namespace ObteVio
{
    public enum PanelMatrixOrientation
    {
        Identity,
        FlipRows,
        FlipCols,
        Rotate180,
    }
}
