namespace ObteVio.Panels
{
    public partial class Panel
    {
        /// <summary>True for a module cut out of a rack block (panel selection with rack extraction).</summary>
        public bool mIsRackPanel;

        /// <summary>Handle of the rack block the module was cut from; null for other modules.</summary>
        public string mParentRackHandle;
    }
}
