namespace ObteVio
{
    public partial class BranchCmd
    {
        /// <summary>
        /// The parameterless constructor AutoCAD uses to create the object behind an instance
        /// [CommandMethod] (Activator.CreateInstance needs one); a non-debug command, as every
        /// caller that constructs BranchCmd itself asks for.
        /// </summary>
        public BranchCmd() : this(false) { }
    }
}
