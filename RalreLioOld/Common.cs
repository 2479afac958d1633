namespace RalreLioOld
{
    /// <summary>
    /// Walk state shared by the checker classes of this older solver: one global cursor
    /// (xpos, ypos) and the last-decision snapshot that WhereToNext saves, read and written in
    /// place, so it serves one walk at a time. Written for the classes beside it, which name it
    /// and nothing else defines it; the newer solver keeps the same fields per attempt in
    /// Stringer.CommonValues.
    /// </summary>
    static class Common
    {
        public static int xpos;
        public static int ypos;
        public static int wheretonextskip;
        public static int stringValue;
        public static int updownoverride;
        public static int lastD;
        public static int[,] lastDcopyAry;
        public static int lastDsumAryCopy;
        public static int lastDxpos;
        public static int lastDypos;
    }
}
