using System;

namespace ObteVio
{
    /// <summary>
    /// Group filing of StringData / PanelStringinfo: a string belongs to the group
    /// its start panel is in, and a cross-group string is written exactly once.
    /// These pure helpers pin the decision shapes so they can be tested without
    /// AutoCAD.
    /// </summary>
    public static class StringGroupFiling
    {
        /// <summary>
        /// Which insert a string carries. Exactly one answer: a string whose bottom
        /// ends are inside two different groups is CrossGroup - filed under the
        /// group of its start panel, its end panel still wired in the connection
        /// map.
        /// </summary>
        public static StringGroupPlacement Classify(bool startInGroup, bool endInGroup, bool sameGroup)
        {
            // sameGroup is consulted only when both ends are in a group.
            if (startInGroup && endInGroup)
                return sameGroup ? StringGroupPlacement.SameGroup : StringGroupPlacement.CrossGroup;
            // Exactly one end inside a group is OneEnd, whichever end it is.
            if (startInGroup || endInGroup)
                return StringGroupPlacement.OneEnd;
            return StringGroupPlacement.NoGroup;
        }

        /// <summary>
        /// The line the command prints.
        /// </summary>
        public static string Summary(int total, int cross, int oneEnd, int none)
        {
            if (total < 0) throw new ArgumentOutOfRangeException("total");
            if (cross < 0) throw new ArgumentOutOfRangeException("cross");
            if (oneEnd < 0) throw new ArgumentOutOfRangeException("oneEnd");
            if (none < 0) throw new ArgumentOutOfRangeException("none");
            // Sum in long avoids overflow; the categories may not exceed total, and SameGroup
            // strings make up the remainder.
            if ((long)cross + oneEnd + none > total) throw new ArgumentOutOfRangeException("total");
            // "Written" is total minus the not-in-any-group count, e.g. total 10 with 2 none
            // prints 8 of 10.
            return string.Format(
                "StringData: {0} of {1} strings written ({2} cross groups, filed under the start group; "
                + "{3} with one end outside any group; {4} not in any group).",
                total - none, total, cross, oneEnd, none);
        }
    }
}
