namespace Stringer
{
    /// <summary>
    /// Moves the position to an occupied diagonal neighbour; the checks run in order and each one
    /// overwrites the last, so when several diagonals are occupied the bottom-right one wins.
    /// </summary>
    public class DiagChecker
    {
        public static void diagChecker(int[,] copyAry, CommonValues cv) {
            int rypos = cv.xpos - 1;
            int lypos = cv.xpos + 1;
            int tippos = cv.ypos - 1;
            int bipos = cv.ypos + 1;

            tippos = cv.ypos - 1;
            bipos = cv.ypos + 1;
            rypos = cv.xpos - 1;
            lypos = cv.xpos + 1;
            if (copyAry[tippos, rypos] == 1) {
                cv.ypos = tippos;
                cv.xpos = rypos;
            }

            if (copyAry[tippos, lypos] == 1) {
                cv.ypos = tippos;
                cv.xpos = lypos;
            }

            if (copyAry[bipos, rypos] == 1) {
                cv.ypos = bipos;
                cv.xpos = rypos;
            }

            if (copyAry[bipos, lypos] == 1) {
                cv.ypos = bipos;
                cv.xpos = lypos;
            }
        }
    }
}
