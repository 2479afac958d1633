/*
 * Checks whether the walk has stalled at cv.xpos, cv.ypos and, if so, moves that position to
 * another cell holding 1 in copyAry. Only wheretonextskip values 1 and 2 start the check. A
 * neighbour that is still 1, or an a that is not a multiple of numPanels, leaves the position as
 * it is. Otherwise the new cell is the first cell in row-major order with two or three non-1
 * neighbours, or else an extreme from extremeHolder that is still 1. The caller sees the result
 * only through cv, because the int parameters are copies.
 */
namespace Stringer
{
    using System.Collections.Generic;

    public class DeadEndChecker
    {
        public static void deadendChecker(int[] sizeAry, int totalPanels, List<int[]> extremeHolder, int sizeEH, int numPanels, int[,] copyAry, 
        int extremeCounter, int[] copysizeAry, int sumAryCopy, int randomV, int a, int wheretonextskip, CommonValues cv) {
            int bandipcounter = 0;
            if (wheretonextskip == 1 || wheretonextskip == 2)
            {
                int leftX = cv.xpos - 1;
                int rightX = cv.xpos + 1;
                int aboveY = cv.ypos - 1;
                int belowY = cv.ypos + 1;
                // maxCode is zero only when a is a multiple of numPanels; with numPanels 14, a =
                // 28 goes on to the search and a = 15 returns.
                int maxCode = a % numPanels;
                extremeCounter = 1;
                // The reads at ±1 need cv.xpos and cv.ypos to be at least one cell in from every
                // edge of copyAry.
                if (copyAry[cv.ypos, rightX] == 1) {
                    return;
                }
                if (copyAry[cv.ypos, leftX] == 1) {
                    return;
                }
                if (copyAry[aboveY, cv.xpos] == 1) {
                    return;
                }
                if (copyAry[belowY, cv.xpos] == 1) {
                    return;
                }


                if (maxCode == 0) {
                    if (a == totalPanels) {
                        return;
                    }

                    // The neighbour reads at k - 1 and kk + 1 need every cell holding 1 to lie off
                    // the outer rows and columns.
                    for (int k = 0; k < sizeAry[0]; k++) {
                        for (int kk = 0; kk < sizeAry[1]; kk++) {
                            if (copyAry[k, kk] == 1) {
                                bandipcounter = 0;

                                int above;
                                int below;
                                int left;
                                int right;
                                above = copyAry[k - 1, kk];
                                below = copyAry[k + 1, kk];
                                left = copyAry[k, kk - 1];
                                right = copyAry[k, kk + 1];
                                if (above != 1) {
                                    // bandipcounter is reset for each occupied cell, so it
                                    // counts only that cell's neighbours.
                                    bandipcounter++;
                                }

                                if (below != 1) {
                                    bandipcounter++;
                                }

                                if (left != 1) {
                                    bandipcounter++;
                                }

                                if (right != 1) {
                                    bandipcounter++;
                                }

                                // Example: a cell with panels above and to the left, but none
                                // below or to the right, scores 2 and becomes the new position; a
                                // lone cell scores 4 and is passed over.
                                if ((bandipcounter == 3) || ((bandipcounter == 2))) {
                                    cv.xpos = kk;
                                    cv.ypos = k;
                                    sumAryCopy += 1;
                                    return;
                                }
                                // The fallback takes extremes in list order and overwrites cv.xpos
                                // and cv.ypos on each try, so when none is occupied they end at
                                // the last extreme and the scan moves on to the next cell.
                                for (int y = 0; y < sizeEH; y++) {
                                    cv.xpos = extremeHolder[y][1];
                                    cv.ypos = extremeHolder[y][0];
                                    if (copyAry[cv.ypos, cv.xpos] == 1) {
                                        sumAryCopy += 1;
                                        return;
                                    }

                                }
                            }

                        }
                    }

                }
                else {
                    return;
                }


            }

            sumAryCopy += 1;
        }

    }
}
