/*
 * Moves the walk position in cv to a diagonal neighbour holding 1, testing up-left, up-right,
 * down-left and then down-right from the starting cell. A later match overwrites an earlier one,
 * so with both up-left and down-right occupied the position lands down-right; with no match it
 * stays put.
 */
namespace Stringer
{
    public class DiagChecker
    {
        public static void diagChecker(int[,] copyAry, CommonValues cv) {
            int leftX = cv.xpos - 1;
            int rightX = cv.xpos + 1;
            int aboveY = cv.ypos - 1;
            int belowY = cv.ypos + 1;

            aboveY = cv.ypos - 1;
            belowY = cv.ypos + 1;
            leftX = cv.xpos - 1;
            rightX = cv.xpos + 1;
            if (copyAry[aboveY, leftX] == 1) {
                cv.ypos = aboveY;
                cv.xpos = leftX;
            }

            if (copyAry[aboveY, rightX] == 1) {
                cv.ypos = aboveY;
                cv.xpos = rightX;
            }

            if (copyAry[belowY, leftX] == 1) {
                cv.ypos = belowY;
                cv.xpos = leftX;
            }

            if (copyAry[belowY, rightX] == 1) {
                cv.ypos = belowY;
                cv.xpos = rightX;
            }
        }
    }
}
