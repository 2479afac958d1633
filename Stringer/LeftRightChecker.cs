namespace Stringer
{
    public class LeftRightChecker
    {
        /// <summary>
        /// Moves to a free cell west, then east; when both are free, east wins because it is
        /// checked second. LRskip 1 tells the caller a move was made.
        /// </summary>
        public static void leftRightChecker(int[,] copyAry, CommonValues cv)
        {
            int eyPlus1 = cv.xpos - 1;
            int wxMins1 = cv.xpos + 1;
            if (copyAry[cv.ypos, eyPlus1] == 1)
            {
                cv.xpos = eyPlus1;
                cv.LRskip = 1;
            }
            if (copyAry[cv.ypos, wxMins1] == 1)
            {
                cv.xpos = wxMins1;
                cv.LRskip = 1;
            }

        }
    }
}
