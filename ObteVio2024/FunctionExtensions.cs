namespace ObteVio
{
    /// <summary>
    /// Drawing constants shared by the command code. (Written for the build: BranchCmdCore reads
    /// ColourBorder for group outlines and no file defines it.)
    /// </summary>
    public static class FunctionExtensions
    {
        /// <summary>Colour index of a group's outline: 0 (ByBlock), as the other outline path
        /// in BranchCmdCore draws it, so the outline takes the group block's colour.</summary>
        public const int ColourBorder = 0;
    }
}
