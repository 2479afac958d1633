/*
 * Lays one string of consecutive values over the free cells (value 1) of a grid, trying each
 * endpoint-like free cell as a start and keeping the best finished layout. locateExtremes first
 * collects those start cells from the grid and stores the grid size in the shared CommonValues.
 * miniCode then shuffles the starts and walks from each one, writing values and calling checker
 * routines that work on the cursor held in cv. Each finished walk is scored by its leftover free
 * cells and by a vertical zig-zag penalty, and the whole search runs twice, the second time with
 * the good-jump cells reopened.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Linq;

namespace Stringer
{
    public class RalreLioMini
    {
        /// <summary>
        /// Returns (grid, end column, end row, up-down count, zig-zag penalty, metrics), where
        /// metrics is the argument itself, updated in place. If no walk is accepted, the result is
        /// an all-zero grid, end cell (0, 0), int.MaxValue and double.MaxValue. Cells around the
        /// cursor are read without bounds checks, so the grid needs a border with no free cells.
        /// </summary>
        static public Tuple<int[,], int, int, int, double, PerformanceMetrics> miniCode(int currentString, int stringSum, int[,] initAry, List<int[]> goodJH, List<int[]> greatJH, int goodJumpCounter, int lastminix, int lastminiy, int totalProjectPanels, int zEnd, PerformanceMetrics performanceMetrics, CommonValues cv, bool suppressZigZag = false)
        {
            // These carry the string length for routines that receive only cv.
            cv.numPanels = currentString;
            cv.numPanelsrep = cv.numPanels;
            int numPanels = currentString;

            if (suppressZigZag == true)
            {
                suppressZigZag = true;
            }
            else
            {
                suppressZigZag = false;
            }

            int[,] initAry2 = new int[initAry.GetLength(0), initAry.GetLength(1)];
            int bestEndY = 0;
            int bestEndX = 0;

            initAry2 = Common.DeepCopy2D(initAry);
            int panelCount = 0;
            // Counts the free cells. When that count equals currentString, the string length
            // matches the free area exactly, so zig-zag suppression is switched on and zzSup
            // records it.
            for (int i = 0; i < initAry2.GetLength(0); i++)
            {
                for (int j = 0; j < initAry2.GetLength(1); j++)
                {
                    if (initAry2[i, j] == 1)
                    {
                        panelCount++;
                    }
                }
            }
            if (panelCount == currentString)
            {
                performanceMetrics.zzSup = performanceMetrics.zzSup + 1;
                suppressZigZag = true;
            }



            int psumarylen = totalProjectPanels;
            int stringSum2 = stringSum;
            int[] strhldrary1 = new int[currentString];

            // Builds the values to write, one per step, counting up from stringSum: stringSum 13
            // with currentString 4 gives 13, 14, 15, 16.
            for (int i = 0; i < currentString; i++)
            {
                strhldrary1[i] = stringSum2;
                stringSum2 = stringSum2 + 1;
            }
            // A written 1 would read as a free cell in every check of the walk, so a first value
            // of 1 becomes 2; stringSum 1 with length 3 gives 2, 2, 3.
            if (strhldrary1[0] == 1)
            {
                strhldrary1[0] = 2;
            }

            // data.copyAry keeps referring to the array held in initAry2 at this point, even after
            // initAry2 is reassigned inside the loops below.
            RalreLioMini.ExtremeDataMini data = new RalreLioMini.ExtremeDataMini(initAry2);
            locateExtremes(data, cv);

            // Under the first acceptance rule a tie goes to the later start, so this shuffle
            // decides which of several equally scored starts is returned.
            cv.Shuffle(data.extremeHolder);

            int goodJHok = goodJH.Count;
            int greatJHok = greatJH.Count;

            int gjh = 0;
            int[,] toReturn = new int[initAry.GetLength(0), initAry.GetLength(1)];
            int[,] dCopyAryhldr = new int[initAry.GetLength(0), initAry.GetLength(1)];
            int endUpDownCount = int.MaxValue;
            int[,] toReturnMax = new int[initAry.GetLength(0), initAry.GetLength(1)];
            // The MaxValue settings mark that nothing has been accepted yet; pass two tests
            // bestUpDownCount for this.
            int bestUpDownCount = int.MaxValue;
            double bestZigZagPenalty = double.MaxValue;

            List<int[]> extremeHolder2 = data.extremeHolder;
            int extremeHolder2Cnt = extremeHolder2.Count;

            // if more than one string, then move the extreme closest to the last string to the end of extremeHolder2

            if (stringSum > 1 && stringSum < totalProjectPanels)
            {
                // Finds the start with the smallest Manhattan distance to the previous string's
                // end (lastminiy, lastminix) and moves it to the last slot, the only slot the zEnd
                // 1 rule accepts. Example: with the end at (3, 5), start (2, 2) is 4 away and (3,
                // 6) is 1 away, so (3, 6) goes last. A distance of 100 or more never beats the
                // starting threshold, which leaves index 0 as the pick.
                int positionOfSmall = 0;
                int distance = 0;
                int tempDistance = 100;
                for (int i = 0; i < extremeHolder2Cnt; i++)
                {
                    int yHolder = extremeHolder2[i][0];
                    int xHolder = extremeHolder2[i][1];
                    int yDiff = Math.Abs(yHolder - lastminiy);
                    int xDiff = Math.Abs(xHolder - lastminix);
                    distance = yDiff + xDiff;
                    if (distance < tempDistance)
                    {
                        positionOfSmall = i;
                        tempDistance = distance;
                    }
                }
                // The coordinates are exchanged inside the two int[] entries rather than swapping
                // the entries themselves, so the arrays in data.extremeHolder change as well.
                int tempStorageAry1 = extremeHolder2[positionOfSmall][1];
                int tempStorageAry2 = extremeHolder2[positionOfSmall][0];
                extremeHolder2[positionOfSmall][1] = extremeHolder2[extremeHolder2Cnt - 1][1];
                extremeHolder2[positionOfSmall][0] = extremeHolder2[extremeHolder2Cnt - 1][0];
                extremeHolder2[extremeHolder2Cnt - 1][1] = tempStorageAry1;
                extremeHolder2[extremeHolder2Cnt - 1][0] = tempStorageAry2;
            }




            // Two passes: the first uses the grid as given and the second sets every goodJH cell
            // free. If the first pass accepted nothing, the second also forces zig-zag
            // suppression.
            for (int z = 0; z < 2; z++)
            {
                performanceMetrics.innerZ = performanceMetrics.innerZ + 1;
                if (z == 1 && bestUpDownCount == int.MaxValue)
                {
                    suppressZigZag = true;
                }
                // The neighbour flags live outside the start loop and are cleared after each use;
                // skipFlag and isolatedFlag are cleared at the end of each step.
                int panelsLeft = 1, westFree = 0, eastFree = 0, northFree = 0, southFree = 0, northWestFree = 0, northEastFree = 0, southWestFree = 0, southEastFree = 0, skipFlag = 0, isolatedFlag = 0,
                sunX = 0, sunY = 0;
                gjh = 0;
                cv.wheretonextskip = 0;
                cv.stringValue = 0;
                cv.lastD = 0;
                cv.lastDmatrix = new int[1, 7];
                cv.updownoverride = 0;
                cv.LRskip = 0;
                cv.lastDxpos = 0;
                cv.lastDypos = 0;
                cv.bestupdown = cv.sumAryCopy;
                for (int i = 0; i < extremeHolder2Cnt; i++)
                {
                    performanceMetrics.innerM = performanceMetrics.innerM + 1;
                    initAry2 = Common.DeepCopy2D(initAry);

                    if (z > 0)
                    {
                        gjh = 0;

                        // In pass two, each goodJH cell, stored as [row, col], is written as 1 so
                        // the walk may land on it.
                        for (int q = 0; q < goodJHok; q++)
                        {
                            sunX = goodJH[gjh][1];
                            sunY = goodJH[gjh][0];
                            initAry2[sunY, sunX] = 1;
                            gjh = gjh + 1;
                        }
                    }


                    int extX = extremeHolder2[i][1];
                    int extY = extremeHolder2[i][0];
                    cv.strHldrx = 0;
                    cv.strHldry = 0;
                    cv.xpos = extremeHolder2[i][1]; //hardcoded here to have to pick the best one that is given in locateextremes
                    cv.ypos = extremeHolder2[i][0];
                    cv.lastDypos = 0;
                    cv.lastDxpos = 0;
                    cv.lastDsumAryCopy = 0;
                    cv.lastD = 0;
                    // sumAryCopy starts at the project panel count, so the ratio tested at each
                    // step starts at 1.0; RunItBack adds the undone steps to it.
                    cv.sumAryCopy = psumarylen;
                    int upDownCount = 0;
                    double zigZagPenalty = 0;
                    int verticalRun = 0;
                    // There is one iteration per value to place, but a step whose cell is not free
                    // writes nothing and still uses up an iteration.
                    for (int j = 0; j < numPanels; j++)
                    {

                        // Abandons this start once sumAryCopy reaches 1.3 times the panel count.
                        // With 20 project panels that is 26, which is six panels' worth of undo.
                        if ((double)cv.sumAryCopy / psumarylen >= 1.3)
                        {
                            performanceMetrics.funcBreakCount = performanceMetrics.funcBreakCount + 1;
                            break;
                        }

                        // RunItBack lowers strHldry when it undoes steps; a negative value would
                        // index outside strhldrary1 further down.
                        if (cv.strHldry < 0 || cv.strHldrx > strhldrary1.Length)
                        {
                            break;
                        }

                        gjh = 0;

                        // If the cursor sits on a goodJH cell, it steps off: east if that cell is
                        // free, else west. Otherwise, when a written value lies west or east, it
                        // moves south and then north, and the jump cell is marked -1 so it is
                        // never written as a panel. Both vertical tests run in turn, so after a
                        // move south the north test looks from the new row.
                        for (int q = 0; q < goodJHok; q++)
                        {
                            if (cv.xpos == goodJH[gjh][1] && cv.ypos == goodJH[gjh][0])
                            {
                                int q_holder = goodJH[gjh][0];
                                int x_holder = goodJH[gjh][1];
                                if (initAry2[cv.ypos, cv.xpos + 1] == 1)
                                {
                                    cv.xpos = cv.xpos + 1;
                                    initAry2[q_holder, x_holder] = -1;
                                }
                                else if (initAry2[cv.ypos, cv.xpos - 1] == 1)
                                {
                                    cv.xpos = cv.xpos - 1;
                                    initAry2[q_holder, x_holder] = -1;
                                }
                                else if (initAry2[cv.ypos, cv.xpos - 1] > 1)
                                {
                                    if (initAry2[cv.ypos + 1, cv.xpos] == 1)
                                    {
                                        cv.ypos = cv.ypos + 1;
                                        initAry2[q_holder, x_holder] = -1;
                                    }
                                    if (initAry2[cv.ypos - 1, cv.xpos] == 1)
                                    {
                                        cv.ypos = cv.ypos - 1;
                                        initAry2[q_holder, x_holder] = -1;
                                    }
                                }
                                else if (initAry2[cv.ypos, cv.xpos + 1] > 1)
                                {
                                    if (initAry2[cv.ypos + 1, cv.xpos] == 1)
                                    {
                                        cv.ypos = cv.ypos + 1;
                                        initAry2[q_holder, x_holder] = -1;
                                    }
                                    if (initAry2[cv.ypos - 1, cv.xpos] == 1)
                                    {
                                        cv.ypos = cv.ypos - 1;
                                        initAry2[q_holder, x_holder] = -1;
                                    }
                                }
                            }
                            if (goodJH.Count != (gjh - 1))
                            {
                                gjh++;
                            }
                        }

                        // Only a free cell receives a value; afterwards strHldry points at the
                        // next value to write.
                        if (initAry2[cv.ypos, cv.xpos] == 1)
                        {
                            initAry2[cv.ypos, cv.xpos] = strhldrary1[cv.strHldry];
                            cv.stringValue = strhldrary1[cv.strHldry];
                            cv.strHldry = cv.strHldry + 1;
                            // panelsLeft is 1 on the final step: with numPanels 10, j = 9 gives 1.
                            panelsLeft = numPanels - j;

                            // If the project's last value lands with one step to spare, panelsLeft
                            // is forced to 0, so that step is not scored as a finished string.
                            if (panelsLeft == 2 && cv.stringValue == totalProjectPanels)
                            {
                                panelsLeft = 0;
                            }


                            if (panelsLeft == 1)
                            {
                                performanceMetrics.doneMiniTotal = performanceMetrics.doneMiniTotal + 1;
                                // Taken before the goodJH cells are cleared below, so that
                                // clearing affects only the leftover scoring.
                                dCopyAryhldr = Common.DeepCopy2D(initAry2);
                                endUpDownCount = upDownCount;
                                int plusCheck = 0;
                                gjh = 0;
                                // Straight away, if we are on the last space, we need to delete all suns from the initArray copy
                                if (j == numPanels - 1 && goodJHok > 0)
                                {
                                    // Sets each goodJH cell still holding 1 or -1 to 0 so it is
                                    // not counted as a leftover panel; only interior rows and
                                    // columns are scanned.
                                    for (int m = 0; m < goodJHok; m++)
                                    {
                                        for (int n = 1; n < cv.copySizeAry[0]; n++)
                                        {
                                            for (int o = 1; o < cv.copySizeAry[1]; o++)
                                            {
                                                if ((initAry2[n, o] == 1) || (initAry2[n, o] == -1))
                                                {
                                                    if (goodJH[gjh][0] == n && goodJH[gjh][1] == o)
                                                    {
                                                        initAry2[n, o] = 0;
                                                    }
                                                }
                                            }
                                        }
                                        if (goodJHok != (gjh - 1))
                                        {
                                            gjh = gjh + 1;
                                        }
                                    }
                                }



                                // Scores the panels that are left over
                                for (int m = 0; m < cv.copySizeAry[0]; m++)
                                {
                                    int northD = 0;
                                    int southD = 0;
                                    int westD = 0;
                                    int eastD = 0;
                                    for (int n = 0; n < cv.copySizeAry[1]; n++)
                                    {
                                        // plusCheck scores each leftover free cell. It adds 100
                                        // when three of the four neighbours hold written values
                                        // (above 1) or when none of them is free, and 1 when the
                                        // cell would itself pass locateExtremes' test. Example: a
                                        // leftover cell with only north and south free scores 1,
                                        // and one with west and east free scores 0. Neighbours are
                                        // read without bounds checks, so no free cell may sit on
                                        // the outer rows or columns.
                                        if (initAry2[m, n] == 1)
                                        {
                                            northD = initAry2[m - 1, n];
                                            southD = initAry2[m + 1, n];
                                            westD = initAry2[m, n - 1];
                                            eastD = initAry2[m, n + 1];
                                            if ((northD > 1) && (southD > 1) && (westD > 1))
                                            {
                                                plusCheck = plusCheck + 100;
                                            }
                                            else if ((northD > 1) && (southD > 1) && (eastD > 1))
                                            {
                                                plusCheck = plusCheck + 100;
                                            }
                                            else if ((northD > 1) && (westD > 1) && (eastD > 1))
                                            {
                                                plusCheck = plusCheck + 100;
                                            }
                                            else if ((westD > 1) && (southD > 1) && (eastD > 1))
                                            {
                                                plusCheck = plusCheck + 100;
                                            }
                                            else if ((northD != 1) && (southD != 1) && (westD !=1) && (eastD != 1))
                                            {
                                                plusCheck = plusCheck + 100;
                                            }
                                            if (northD != 1)
                                            {
                                                northD = 0;
                                            }
                                            if (southD != 1)
                                            {
                                                southD = 0;
                                            }
                                            if (westD != 1)
                                            {
                                                westD = 0;
                                            }
                                            if (eastD != 1)
                                            {
                                                eastD = 0;
                                            }
                                            // West and east both free count as 4, so a cell inside
                                            // a horizontal run never passes the <= 2 test.
                                            if (westD == 1 && eastD == 1)
                                            {
                                                westD = 2;
                                                eastD = 2;
                                            }
                                            if (northD + southD + westD + eastD <= 2)
                                            {
                                                plusCheck = plusCheck + 1;
                                            }
                                        }
                                    }
                                }






                                // First rule: accept when the leftover score does not exceed
                                // saveExtremes and the penalty is no worse. saveExtremes starts as
                                // the extreme count and is lowered to each accepted score, so
                                // later walks must match or beat it.
                                if (plusCheck <= data.saveExtremes && zigZagPenalty <= bestZigZagPenalty)
                                {
                                    performanceMetrics.done1 = performanceMetrics.done1 + 1;
                                    toReturnMax = Common.DeepCopy2D(dCopyAryhldr);
                                    bestUpDownCount = endUpDownCount;
                                    bestZigZagPenalty = zigZagPenalty;
                                    data.saveExtremes = plusCheck;
                                    bestEndX = cv.xpos;
                                    bestEndY = cv.ypos;
                                    // For the first string, the start cell of the accepted walk is
                                    // kept in cv.firstx and cv.firsty.
                                    if (stringSum == 1)
                                    {
                                        cv.firstx = extX;
                                        cv.firsty = extY;
                                    }
                                }

                                else if (zEnd == 1 && plusCheck <= (data.saveExtremes + 1) && i == extremeHolder2Cnt - 1 && stringSum > 1 && zigZagPenalty < bestZigZagPenalty)
                                {
                                    // The zEnd 1 rule allows one extra leftover point, but only
                                    // for the last start (the one nearest the previous string's
                                    // end) and only with a strictly lower penalty.
                                    performanceMetrics.done2 = performanceMetrics.done2 + 1;
                                    toReturnMax = Common.DeepCopy2D(dCopyAryhldr);
                                    bestUpDownCount = endUpDownCount;
                                    bestZigZagPenalty = zigZagPenalty;
                                    data.saveExtremes = plusCheck;
                                    bestEndX = cv.xpos;
                                    bestEndY = cv.ypos;
                                    if (stringSum == 1)
                                    {
                                        cv.firstx = extX;
                                        cv.firsty = extY;
                                    }
                                }
                                else if (zEnd == 2 && plusCheck <= data.saveExtremes + 3 && zigZagPenalty < bestZigZagPenalty)
                                {
                                    // The zEnd 2 rule allows up to three extra leftover points
                                    // from any start, but it also needs a strictly lower penalty.
                                    performanceMetrics.done3 = performanceMetrics.done3 + 1;
                                    toReturnMax = Common.DeepCopy2D(dCopyAryhldr);
                                    bestUpDownCount = endUpDownCount;
                                    bestZigZagPenalty = zigZagPenalty;
                                    data.saveExtremes = plusCheck;
                                    bestEndX = cv.xpos;
                                    bestEndY = cv.ypos;
                                    if (stringSum == 1)
                                    {
                                        cv.firstx = extX;
                                        cv.firsty = extY;
                                    }
                                }

                                int[,] toReturn2 = Common.DeepCopy2D(toReturnMax);
                                // Placing the project's last value on a scored step ends the whole
                                // search at once and returns the best layout so far, even if this
                                // walk was not accepted.
                                if (totalProjectPanels == cv.stringValue)
                                {
                                    return (new Tuple<int[,], int, int, int, double, PerformanceMetrics>(toReturn2, bestEndX, bestEndY, bestUpDownCount, bestZigZagPenalty, performanceMetrics));

                                }
                            }
                            // This is the position after writing, compared later with the position
                            // after the checkers to detect a one-row vertical move for the zig-zag
                            // score.
                            int y_old = cv.ypos;
                            int x_old = cv.xpos;

                            // Sets the up, right, down, left holders
                            int xMinus1 = cv.xpos - 1;
                            int xPlus1 = cv.xpos + 1;
                            int yMinus1 = cv.ypos - 1;
                            int yPlus1 = cv.ypos + 1;
                            // Eight neighbour flags around the newly written cell; reading them
                            // assumes the cursor is never on the grid edge.
                            if (initAry2[cv.ypos, xMinus1] == 1)
                            {
                                westFree = 1;
                            }
                            if (initAry2[cv.ypos, xPlus1] == 1)
                            {
                                eastFree = 1;
                            }
                            if (initAry2[yMinus1, cv.xpos] == 1)
                            {
                                northFree = 1;
                            }
                            if (initAry2[yPlus1, cv.xpos] == 1)
                            {
                                southFree = 1;
                            }
                            if (initAry2[yMinus1, xMinus1] == 1)
                            {
                                northWestFree = 1;
                            }
                            if (initAry2[yMinus1, xPlus1] == 1)
                            {
                                northEastFree = 1;
                            }
                            if (initAry2[yPlus1, xMinus1] == 1)
                            {
                                southWestFree = 1;
                            }
                            if (initAry2[yPlus1, xPlus1] == 1)
                            {
                                southEastFree = 1;
                            }
                            int freeStraightCount = westFree + eastFree + southFree + northFree;
                            if (skipFlag == 1)
                            {
                                if (freeStraightCount == 3)
                                {
                                    performanceMetrics.whereToNextCount = performanceMetrics.whereToNextCount + 1;
                                    WhereToNext.whereToNext(initAry2, cv.sumAryCopy, cv);
                                }
                                else
                                {
                                    performanceMetrics.leftRightCount = performanceMetrics.leftRightCount + 1;
                                    LeftRightChecker.leftRightChecker(initAry2, cv);
                                }
                                if (cv.LRskip != 1)
                                {
                                    performanceMetrics.upDownCheckerCount = performanceMetrics.upDownCheckerCount + 1;
                                    UpDownChecker.updownChecker(initAry2, cv);
                                }
                                cv.LRskip = 0;
                                cv.wheretonextskip = 1;
                            }
                            // No free cell in any of the eight directions: isolatedFlag and
                            // wheretonextskip 2 keep LeftRightChecker, UpDownChecker and
                            // DiagChecker from running later in this step.
                            if ((freeStraightCount == 0) && (skipFlag == 0) && (initAry2[yMinus1, xMinus1] != 1) && (initAry2[yMinus1, xPlus1] != 1) && (initAry2[yPlus1, xMinus1] != 1) && (initAry2[yPlus1, xPlus1] != 1))
                            {
                                isolatedFlag = 1;
                                cv.wheretonextskip = 2;
                            }
                            // Three free straight neighbours go to WhereToNext. If wheretonextskip
                            // is 1 afterwards, the sticky-string routines and the later checkers
                            // are skipped.
                            if ((freeStraightCount == 3) && (skipFlag == 0))
                            {
                                performanceMetrics.whereToNextCount = performanceMetrics.whereToNextCount + 1;
                                WhereToNext.whereToNext(initAry2, cv.sumAryCopy, cv);
                            }
                            int freeNeighbourCount = westFree + eastFree + southFree + northFree + northWestFree + northEastFree + southWestFree + southEastFree; // counts the free neighbours, including diagonals

                            // sticky string  

                            if (cv.wheretonextskip != 1)
                            {
                                // At most one sticky-string routine runs. Two free straight
                                // neighbours take StickyString; otherwise, two or three free
                                // neighbours counting diagonals take StickyStringDiag or
                                // StickyStringGreat. suppressZigZag is passed as 1 or 0.
                                if ((skipFlag == 0) && (freeStraightCount == 2))
                                {
                                    performanceMetrics.stickyStringCount = performanceMetrics.stickyStringCount + 1;
                                    StickyString.stickyString(initAry2, suppressZigZag ? 1 : 0, cv);
                                }
                                else if ((skipFlag == 0) && (freeNeighbourCount == 2))
                                {
                                    performanceMetrics.stickyStringDiagCount = performanceMetrics.stickyStringDiagCount + 1;
                                    StickyStringDiag.stickyStringDiag(initAry2, suppressZigZag ? 1 : 0, cv);
                                }
                                else if ((skipFlag == 0) && (freeNeighbourCount == 3))
                                {
                                    performanceMetrics.stickyStringGreatCount = performanceMetrics.stickyStringGreatCount + 1;
                                    StickyStringGreat.stickyStringGreat(initAry2, cv);
                                }
                            }

                            // The flags are cleared so the next step starts with none set; the
                            // checks below read the grid directly instead.
                            westFree = 0;
                            eastFree = 0;
                            northFree = 0;
                            southFree = 0;
                            northWestFree = 0;
                            northEastFree = 0;
                            southWestFree = 0;
                            southEastFree = 0;

                            // If there is a free panel to the W or E, check the panels to the left and right

                            if (initAry2[cv.ypos, xMinus1] == 1 || initAry2[cv.ypos, xPlus1] == 1)
                            {
                                // LeftRightChecker runs only when no earlier routine claimed the
                                // step through wheretonextskip 1 or 2; xMinus1 and xPlus1 still
                                // hold the columns from before any move.
                                if (skipFlag == 0 && cv.wheretonextskip != 1 && cv.wheretonextskip != 2)
                                {
                                    performanceMetrics.leftRightCount = performanceMetrics.leftRightCount + 1;
                                    LeftRightChecker.leftRightChecker(initAry2, cv);
                                }
                            }



                            int yAfterMove = cv.ypos;
                            // yPlus1 is ypos+1 here unless a checker moved ypos up, in which case
                            // it is pulled back by one.
                            if ((yPlus1 - yAfterMove) >= 2)
                            {
                                // Example: the value was written at row 5, so yPlus1 is 6. A move
                                // to row 4 gives 6 − 4 = 2, and yPlus1 becomes 5, the new row plus
                                // one. A move to row 3 also gives 5.
                                yPlus1 = yPlus1 - 1;
                            }
                            // These tests use the current row but the pre-move columns, so after a
                            // sideways move they look around the old column.
                            bool noWestEast = initAry2[cv.ypos, xMinus1] != 1 && initAry2[cv.ypos, xPlus1] != 1;
                            bool noSouthNorth = initAry2[yMinus1, cv.xpos] != 1 && initAry2[yPlus1, cv.xpos] != 1;
                            bool noDiagonals = (initAry2[yMinus1, xMinus1] != 1) && (initAry2[yMinus1, xPlus1] != 1) && (initAry2[yPlus1, xMinus1] != 1) && (initAry2[yPlus1, xPlus1] != 1);
                            // && binds tighter than ||, so row 1 always counts as room below.
                            // Otherwise, the cell two rows below the cursor must lie inside the
                            // grid and hold 0; with 10 rows, ypos 5 and yPlus1 6, cell [7, xpos]
                            // must be 0.
                            bool roomBelow = cv.ypos == 1 || cv.ypos < cv.copySizeAry[0] - 1 && yPlus1 < (cv.copySizeAry[0] - 1) && (initAry2[yPlus1 + 1, cv.xpos] == 0);
                            if (noWestEast && skipFlag == 0)
                            {
                                if (roomBelow)
                                {
                                    performanceMetrics.stickyStringDiagCount = performanceMetrics.stickyStringDiagCount + 1;
                                    StickyStringDiag.stickyStringDiag(initAry2, suppressZigZag ? 1 : 0, cv);
                                }
                                // freeNeighbourCount was taken before any move this step, so zero
                                // means the written cell had no free neighbour at all, and the
                                // walk from this start ends.
                                if (freeNeighbourCount == 0)
                                {
                                    break;
                                }
                                if (cv.wheretonextskip != 1 && cv.wheretonextskip != 2)
                                {
                                    performanceMetrics.upDownCheckerCount = performanceMetrics.upDownCheckerCount + 1;
                                    UpDownChecker.updownChecker(initAry2, cv);
                                }
                            }
                            if (noWestEast && noSouthNorth && skipFlag == 0 && cv.wheretonextskip != 1 && cv.wheretonextskip != 2)
                            {
                                performanceMetrics.diagCheckerCount = performanceMetrics.diagCheckerCount + 1;
                                DiagChecker.diagChecker(initAry2, cv);
                            }
                            // When nothing around is free, a skip flag is set, isolatedFlag is 0
                            // and skipextreme is pending, skipextreme is cleared and the step
                            // skips the resets below. wheretonextskip then carries into the next
                            // step, and this move is left out of the zig-zag score.
                            if (noWestEast && noSouthNorth && noDiagonals || skipFlag == 1)
                            {
                                if (cv.wheretonextskip == 1 || cv.wheretonextskip == 2 || skipFlag != 0)
                                {
                                    if (skipFlag == 0 && isolatedFlag == 0 && cv.skipextreme == 1)
                                    {
                                        cv.skipextreme = 0;
                                        continue;
                                    }
                                }
                            }

                            cv.wheretonextskip = 0;
                            skipFlag = 0;
                            isolatedFlag = 0;
                            // skipextreme, which RunItBack sets when lastD is 0, ends the walk
                            // from this start; sumAryCopy becomes the number of steps taken, j +
                            // 1.
                            if (cv.skipextreme == 1)
                            {
                                cv.skipextreme = 0;
                                cv.sumAryCopy = j + 1;
                                break;
                            }
                            // Zig-zag scoring for a one-row vertical move. When the new cell has
                            // an empty (0) cell west or east, consecutive moves add the square of
                            // the run so far, so three such moves add 0, 1 and 4 for a penalty of
                            // 5. With both sides non-zero, the move counts as one up-down, adds 1
                            // and resets the run, and any non-vertical move also resets it.
                            if (Math.Abs(cv.ypos - y_old) == 1)
                            {
                                if (initAry2[cv.ypos, cv.xpos - 1] == 0 || initAry2[cv.ypos, cv.xpos + 1] == 0)
                                {
                                    if (verticalRun > 0)
                                    {
                                        zigZagPenalty += Math.Pow(verticalRun, 2);
                                    }
                                    verticalRun++;
                                }
                                else
                                {
                                    upDownCount++;
                                    zigZagPenalty += 1;
                                    verticalRun = 0;
                                }
                            }
                            else
                            {
                                verticalRun = 0;
                            }
                        }
                        skipFlag = 0;
                    }
                }
            }
            // Reached when every start in both passes finishes without placing the project's last
            // value on a scored step.
            return (new Tuple<int[,], int, int, int, double, PerformanceMetrics>(toReturnMax, bestEndX, bestEndY, bestUpDownCount, bestZigZagPenalty, performanceMetrics));
        }

        /// <summary>
        /// Marks as extremes the free cells with at most two free straight neighbours, where west
        /// and east together count as 4. A dead end, a corner, or a cell between north and south
        /// qualifies; a horizontal middle cell or a T-junction does not. Rows 0 and last are
        /// skipped, but every column is read, so free cells must stay off the outer columns. This
        /// method also stores the grid size in cv.copySizeAry, which the scans in miniCode use as
        /// loop bounds.
        /// </summary>
        private static void locateExtremes(RalreLioMini.ExtremeDataMini data, CommonValues cv)
        {

            cv.copySizeAry = new int[]
            {
                data.copyAry.GetLength(0),
                data.copyAry.GetLength(1)
            };

            for (int i = 1; i < cv.copySizeAry[0] - 1; i++)
            {
                int up = 0;
                int down = 0;
                int left = 0;
                int right = 0;

                for (int j = 0; j < cv.copySizeAry[1]; j++)
                {
                    if (data.copyAry[i, j] == 1)
                    {
                        up = data.copyAry[i - 1, j];
                        down = data.copyAry[i + 1, j];
                        left = data.copyAry[i, j - 1];
                        right = data.copyAry[i, j + 1];
                        if (up != 1)
                        {
                            up = 0;
                        }
                        if (down != 1)
                        {
                            down = 0;
                        }
                        if (left != 1)
                        {
                            left = 0;
                        }
                        if (right != 1)
                        {
                            right = 0;
                        }
                        if (left == 1 && right == 1)
                        {
                            left = 2;
                            right = 2;
                        }
                        if (up + down + left + right <= 2)
                        {
                            // extremeCounter equals the list count at this point, so it indexes
                            // the entry just added; entries are [row, col].
                            data.extremeHolder.Add(new int[2]);
                            data.extremeHolder[data.extremeCounter][0] = i;
                            data.extremeHolder[data.extremeCounter][1] = j;
                            data.extremeCounter = data.extremeCounter + 1;
                        }
                        // This is refreshed after every free cell, so it ends as the total number
                        // of extremes, or stays 0 when the scanned rows hold no free cell.
                        data.saveExtremes = data.extremeHolder.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the scanned grid and the extreme list for one miniCode call; miniCode walks
        /// extremeHolder as its start list and uses saveExtremes as its leftover-score threshold.
        /// </summary>
        public class ExtremeDataMini
        {
            public ExtremeDataMini(int[,] copyAry)
            {
                this.copyAry = copyAry;
                this.extremeHolder = new List<int[]>();
                this.goodJumpHolder = new List<int[]>();
                this.greatJumpHolder = new List<int[]>();
                this.goodJumpCounter = 0;
                this.greatJumpCounter = 0;
                this.extremeCounter = 0;
                this.startExtremes = 0;
                this.saveExtremes = 0;
            }
            /// <summary>
            /// The array passed to the constructor; the property is get-only, but the array's cells
            /// can still change.
            /// </summary>
            public int[,] copyAry { get; }
            public List<int[]> extremeHolder
            {
                get;
                set;
            }
            public List<int[]> goodJumpHolder
            {
                get;
                set;
            }
            public List<int[]> greatJumpHolder
            {
                get;
                set;
            }
            public int goodJumpCounter
            {
                get;
                set;
            }
            public int greatJumpCounter
            {
                get;
                set;
            }
            public int extremeCounter
            {
                get;
                set;
            }
            public int startExtremes
            {
                get;
                set;
            }
            /// <summary>
            /// Starts as the extreme count from locateExtremes, then takes the plusCheck of each
            /// accepted walk.
            /// </summary>
            public int saveExtremes
            {
                get;
                set;
            }
        }
    }
}
