/*
 * Moves the shared cursor one column onto a neighbour holding 1 and sets LRskip.
 */
namespace Stringer
{
    public class LeftRightChecker
    {
        public static void leftRightChecker(int[,] copyAry, CommonValues cv)
        {
            int westX = cv.xpos - 1;
            int eastX = cv.xpos + 1;
            if (copyAry[cv.ypos, westX] == 1)
            {
                cv.xpos = westX;
                cv.LRskip = 1;
            }
            // eastX was computed before any move, so when both sides hold 1, east wins.
            if (copyAry[cv.ypos, eastX] == 1)
            {
                cv.xpos = eastX;
                cv.LRskip = 1;
            }

        }
    }
}
