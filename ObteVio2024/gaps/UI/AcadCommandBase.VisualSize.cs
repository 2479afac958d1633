namespace ObteVio
{
    public partial class AcadCommandBase
    {
        /// <summary>
        /// Drawing size of a visual element (line width, text or block height) for the open
        /// drawing: the drawing's visual scale times the element's multiplier, as the 005 core
        /// commands size them.
        /// </summary>
        protected double VisualSize(ModuleVisualElement element)
        {
            return ModuleVisualScale.Size(mDrawingProperties.VisualScale, element);
        }
    }
}
