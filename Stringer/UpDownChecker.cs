/*
 * Moves the cursor in cv one step onto a neighbouring cell that holds 1, without touching
 * cv.wheretonextskip. Diagonals come first, in the order northwest, northeast, southwest,
 * southeast. Each is taken only if the cell one further out in its row is 0, and those reads reach
 * two columns from the cursor. Otherwise the straight north and south cells are tried.
 */
namespace Stringer
{
    internal class UpDownChecker
    {
        public static void updownChecker(int[,] copyAry, CommonValues cv)
        {
            int dxPos = cv.xpos - 1;
            int dxPosSub = cv.xpos + 1;
            int dyPos = cv.ypos - 1;
            int dyPosSub = cv.ypos + 1;

            dyPos = cv.ypos - 1;
            dyPosSub = cv.ypos + 1;

            if (copyAry[dyPos, dxPos] == 1 && copyAry[dyPos, dxPos - 1] == 0)
            {
                cv.xpos = dxPos;
                cv.ypos = dyPos;
                return;
            }
            if (copyAry[dyPos, dxPosSub] == 1 && copyAry[dyPos, dxPosSub + 1] == 0)
            {
                cv.xpos = dxPosSub;
                cv.ypos = dyPos;
                return;
            }
            if (copyAry[dyPosSub, dxPos] == 1 && copyAry[dyPosSub, dxPos - 1] == 0)
            {
                cv.xpos = dxPos;
                cv.ypos = dyPosSub;
                return;
            }
            if (copyAry[dyPosSub, dxPosSub] == 1 && copyAry[dyPosSub, dxPosSub + 1] == 0)
            {
                cv.xpos = dxPosSub;
                cv.ypos = dyPosSub;
                return;
            }

            if (copyAry[dyPos, cv.xpos] == 1)
            {
                cv.ypos = dyPos;
            }
            // Both straight tests use the original row, so when north and south both hold 1 the
            // cursor ends on the south cell.
            if (copyAry[dyPosSub, cv.xpos] == 1)
            {
                cv.ypos = dyPosSub;
            }

        }
    }
}
