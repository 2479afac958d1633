using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    /// <summary>Where a string wire's endpoints lie relative to the panel group frames.</summary>
    public enum StringGroupPlacement
    {
        /// <summary>Both endpoints inside one panel group's frame.</summary>
        SameGroup,

        /// <summary>Endpoints resolve to different groups.</summary>
        CrossGroup,

        /// <summary>One endpoint inside a frame, the other inside none.</summary>
        OneEnd,

        /// <summary>No endpoint inside any frame.</summary>
        NoGroup,
    }
}
