/*
 * Advances a cursor one cell through an int grid, keeping the cursor's position and the record of
 * its last move in the CommonValues object passed in. copyAry is indexed [row, column], with
 * cv.ypos as the row and cv.xpos as the column, and a cell counts as open only when it holds 1.
 * whereToNext first finds which orthogonal neighbours are open, then counts how many cells beyond
 * each are not open and turns those counts into flags. The flags are checked in a fixed priority,
 * and the first move taken writes lastD and its position into cv, which later calls read to refuse
 * some repeated moves.
 */
namespace Stringer
{
    /// <summary>
    /// Holds no state of its own; every value that must outlive a call is written to the
    /// CommonValues argument.
    /// </summary>
    internal class WhereToNext
    {
        /// <summary>
        /// Moves one step only when exactly three of the four orthogonal neighbours are 1.
        /// wheretonextskip becomes 1 on every move. The last move kept in cv (the caller clears it
        /// for each start) carries over to the next call.
        /// </summary>
        public static void whereToNext(int[,] copyAry, int sumAryCopy, CommonValues cv)
        {
            // Cleared on every call before any return, so updownoverride is 0 afterwards whether
            // or not the cursor moved.
            cv.updownoverride = 0;

            // These offsets are not bounds-checked: the cursor needs one cell of margin on each
            // side, and two when exactly three neighbours are open, because the loop below reads
            // one cell past each neighbour; closer to an edge the array access throws
            // IndexOutOfRangeException.
            int dxPos = cv.xpos - 1;
            int dxPosSub = cv.xpos + 1;
            int dyPos = cv.ypos - 1;
            int dyPosSub = cv.ypos + 1;

            int westcheck = 0;
            int eastcheck = 0;
            int northcheck = 0;
            int southcheck = 0;
            // One row per open neighbour: its row, its column and a direction code (1 west, 2
            // east, 3 north, 4 south) that selects the case in the loop.
            int[,] coordAry = new int[4, 3];
            int coordIndex = 0;
            // l/r/a/b: the left/right/above/below neighbour; the digit: how many of its outer squares
            // are not free, 1 when there is none (acount and bcount also take 3, see below).
            int r2count = 0;
            int a2count = 0;
            int b2count = 0;
            int bcount = 0;
            int acount = 0;
            int tn = 0;
            int lcount = 0;
            int rcount = 0;
            int tws = 0;
            int l2count = 0;

            // Neighbours are tested west, east, north, south, so rows fill in that order; when
            // exactly three are open, rows 0 to 2 hold exactly those three.
            if (copyAry[cv.ypos, dxPos] == 1)
            {
                westcheck = 1;
                coordAry[coordIndex, 0] = cv.ypos;
                coordAry[coordIndex, 1] = dxPos;
                coordAry[coordIndex, 2] = 1;
                ++coordIndex;
            }
            if (copyAry[cv.ypos, dxPosSub] == 1)
            {
                eastcheck = 1;
                coordAry[coordIndex, 0] = cv.ypos;
                // The east entry stores the east neighbour's column, dxPosSub, so the east
                // classification probes around the east cell.
                coordAry[coordIndex, 1] = dxPosSub;
                coordAry[coordIndex, 2] = 2;
                ++coordIndex;
            }
            if (copyAry[dyPos, cv.xpos] == 1)
            {
                northcheck = 1;
                coordAry[coordIndex, 0] = dyPos;
                coordAry[coordIndex, 1] = cv.xpos;
                coordAry[coordIndex, 2] = 3;
                ++coordIndex;
            }
            if (copyAry[dyPosSub, cv.xpos] == 1)
            {
                southcheck = 1;
                coordAry[coordIndex, 0] = dyPosSub;
                coordAry[coordIndex, 1] = cv.xpos;
                // coordIndex is not advanced here, and because the branch requires exactly three
                // hits, the loop reads only rows 0 to 2.
                coordAry[coordIndex, 2] = 4;
            }
            // Any other count, including all four neighbours open, returns without moving and
            // without touching wheretonextskip.
            if (westcheck + eastcheck + northcheck + southcheck == 3)
            {
                // Example: a cursor at (5,5) with only the west cell (5,4) closed gives rows east
                // (5,6), north (4,5) and south (6,5). For the north row, if (3,5) is 0 and (4,4)
                // and (4,6) are 1, its counter is 1 and acount is set; if (4,6) were 0 too, the
                // counter would be 2 and a2count would be set.
                for (int i = 0; i < 3; i++)
                {
                    // The offsets are reused for the neighbour's own surroundings, overwriting the
                    // cursor's; they are rebuilt after the loop.
                    int zypos = coordAry[i, 0];
                    int zxpos = coordAry[i, 1];
                    dxPos = zxpos - 1;
                    dxPosSub = zxpos + 1;
                    dyPos = zypos - 1;
                    dyPosSub = zypos + 1;
                    // Counts how many of the three cells beyond this neighbour, from 0 to 3, do
                    // not hold 1; the cell on the cursor's side is never probed.
                    int counter = 0;
                    switch (coordAry[i, 2])
                    {
                            //west
                        case 1:
                            // West: the cells above, left of and below the west neighbour.
                            if (copyAry[dyPos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, dxPos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[dyPosSub, zxpos] != 1)
                            {
                                ++counter;
                            }
                            // No case here has a default, so a counter value the cases do not
                            // handle leaves the flags untouched. For north, counts 1 and 3 both
                            // set acount; for south, counts 1 and 3 both set bcount.
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 3:
                                    break;
                                case 1:
                                    lcount = 1;
                                    break;
                                case 2:
                                    l2count = 1;
                                    break;
                            }
                            break;

                            //east
                        case 2:
                            // East: the cells above, right of and below the east neighbour.
                            if (copyAry[dyPos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, dxPosSub] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[dyPosSub, zxpos] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 3:
                                    break;
                                case 1:
                                    rcount = 1;
                                    break;
                                case 2:
                                    r2count = 1;
                                    break;
                            }
                            break;

                            //north
                        case 3:
                            // North: the cells above, left of and right of the north neighbour.
                            if (copyAry[dyPos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, dxPos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, dxPosSub] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 1:
                                    acount = 1;
                                    break;
                                case 2:
                                    a2count = 1;
                                    break;
                                case 3:
                                    acount = 1;
                                    break;
                            }
                            break;

                            //south
                        case 4:
                            // South: the cells below, left of and right of the south neighbour.
                            if (copyAry[dyPosSub, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, dxPos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, dxPosSub] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 1:
                                    bcount = 1;
                                    break;
                                case 2:
                                    b2count = 1;
                                    break;
                                case 3:
                                    bcount = 1;
                                    break;
                            }
                            break;

                        default:
                            break;
                    }
                }
            }
            else
            {
                return;
            }

            // The loop left these offsets around the last neighbour it read; the diagonal tests
            // and moves below need them around the cursor again.
            dxPos = cv.xpos - 1;
            dxPosSub = cv.xpos + 1;
            dyPos = cv.ypos - 1;
            dyPosSub = cv.ypos + 1;

            // Moves are tried in this order: north single, south single, then the two-count group
            // (west, east, north, south), then west and east singles; the first move taken
            // returns. acount moves north only if at least one of the cursor's four diagonal cells
            // holds 1. In the example above (4,4) is 1, so the cursor goes to (4,5).
            if (acount == 1)
            {
                // The coordinates here surround the cursor.
                if (copyAry[dyPos, dxPos] == 1 || copyAry[dyPos, dxPosSub] == 1
                    || copyAry[dyPosSub, dxPos] == 1 || copyAry[dyPosSub, dxPosSub] == 1)
                {
                    cv.ypos = cv.ypos - 1;
                    cv.wheretonextskip = 1;
                    // The north move stores code 1, the same code as the west two-count move, so
                    // the west test below can refuse a later call made at this new position.
                    cv.lastD = 1;
                    cv.lastDypos = cv.ypos;
                    cv.lastDxpos = cv.xpos;
                    // Stores a reference to the caller's array, not a copy, so later writes to
                    // that array show through lastDcopyAry.
                    cv.lastDcopyAry = copyAry;
                    cv.lastDsumAryCopy = sumAryCopy;
                    return;
                }
            }

            // The diagonal test repeats north's exactly, so a south move here happens only when
            // acount is 0; if north's test failed, this one fails too.
            if (bcount == 1)
            {
                if (copyAry[dyPos, dxPos] == 1 || copyAry[dyPos, dxPosSub] == 1
                    || copyAry[dyPosSub, dxPos] == 1 || copyAry[dyPosSub, dxPosSub] == 1)
                {
                    // Also stores code 1, so it can block a later west two-count move just as the
                    // north move does.
                    cv.ypos = cv.ypos + 1;
                    cv.wheretonextskip = 1;
                    cv.lastD = 1;
                    cv.lastDypos = cv.ypos;
                    cv.lastDxpos = cv.xpos;
                    cv.lastDcopyAry = copyAry;
                    cv.lastDsumAryCopy = sumAryCopy;
                    return;
                }
            }

            // updownoverride was set to 0 at the top of the method, so these two blocks never
            // change anything.
            if (a2count == 1 && cv.updownoverride == 1)
            {
                cv.updownoverride = 0;
            }

            if (b2count == 1 && cv.updownoverride == 1)
            {
                cv.updownoverride = 0;
            }

            // If any two-count flag is set, the west and east single moves are never tried, and
            // when none of the four tests inside passes, the method ends with no move.
            if (l2count == 1 || r2count == 1 || a2count == 1 || b2count == 1)
            {
                // Together with the else-if, the west move is refused only when lastD is 1 and the
                // cursor is exactly at (lastDypos, lastDxpos); in every other case it moves west.
                // Example: after any code-1 move that ended at (4,5), a call still at (4,5) skips
                // west and goes on to r2count.
                if (l2count == 1)
                {
                    // && binds tighter than ||, so this reads (lastD == 1 && xpos differs) || ypos
                    // differs. It is true whenever ypos differs from lastDypos, the row the last
                    // move ended on.
                    if (cv.lastD == 1 && cv.xpos != cv.lastDxpos || cv.ypos != cv.lastDypos)
                    {
                        cv.xpos = cv.xpos - 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 1;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }

                    else if (cv.lastD != 1)
                    {
                        cv.xpos = cv.xpos - 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 1;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }
                }

                // Same rule with code 2: east is refused only when the last move was an east
                // two-count move and the cursor still sits where that move ended.
                if (r2count == 1)
                {
                    if (cv.lastD == 2 && cv.xpos != cv.lastDxpos || cv.ypos != cv.lastDypos)
                    {
                        cv.xpos = cv.xpos + 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 2;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }

                    else if (cv.lastD != 2)
                    {
                        cv.xpos = cv.xpos + 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 2;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }
                }

                // Same rule with code 3; the north single move above stores 1, not 3, so only an
                // earlier north two-count move can refuse this one.
                if (a2count == 1)
                {
                    if (cv.lastD == 3 && cv.xpos != cv.lastDxpos || cv.ypos != cv.lastDypos)
                    {
                        cv.ypos = cv.ypos - 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 3;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }

                    else if (cv.lastD != 3)
                    {
                        cv.ypos = cv.ypos - 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 3;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }
                }

                // Same rule with code 4, which only the south two-count move stores.
                if (b2count == 1)
                {
                    if (cv.lastD == 4 && cv.xpos != cv.lastDxpos || cv.ypos != cv.lastDypos)
                    {
                        cv.ypos = cv.ypos + 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 4;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }

                    else if (cv.lastD != 4)
                    {
                        cv.ypos = cv.ypos + 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 4;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }
                }
            }

            else
            {
                // tn and tws are never set anywhere in the method. Only the lcount and rcount
                // moves can happen here.
                if (lcount == 1)
                {
                    // Reached only when no two-count flag is set; if both lcount and rcount are
                    // set, west wins.
                    cv.xpos = cv.xpos - 1;
                    cv.wheretonextskip = 1;
                    // lastD codes 5 to 8 record the west, east, north and west-south single moves,
                    // alongside codes 1 to 4 from the branch above.
                    cv.lastD = 5;
                    cv.lastDypos = cv.ypos;
                    cv.lastDxpos = cv.xpos;
                    cv.lastDcopyAry = copyAry;
                    cv.lastDsumAryCopy = sumAryCopy;
                    return;
                }

                if (rcount == 1)
                {
                    cv.xpos = cv.xpos + 1;
                    cv.wheretonextskip = 1;
                    cv.lastD = 6;
                    cv.lastDypos = cv.ypos;
                    cv.lastDxpos = cv.xpos;
                    cv.lastDcopyAry = copyAry;
                    cv.lastDsumAryCopy = sumAryCopy;
                    return;
                }

                if (tn == 1)
                {
                    cv.ypos = cv.ypos - 1;
                    cv.wheretonextskip = 1;
                    cv.lastD = 7;
                    cv.lastDypos = cv.ypos;
                    cv.lastDxpos = cv.xpos;
                    cv.lastDcopyAry = copyAry;
                    cv.lastDsumAryCopy = sumAryCopy;
                    return;
                }

                if (tws == 1)
                {
                    if (copyAry[dyPosSub, dxPos] == 1 && copyAry[cv.ypos, dxPos] > 1 && copyAry[dyPosSub, dxPos - 1] > 1
                        && copyAry[dyPosSub + 1, dxPos] > 1)
                    {
                        cv.xpos = cv.xpos - 1;
                        cv.ypos = cv.ypos + 1;
                        cv.wheretonextskip = 1;
                        cv.lastD = 8;
                        cv.lastDypos = cv.ypos;
                        cv.lastDxpos = cv.xpos;
                        cv.lastDcopyAry = copyAry;
                        cv.lastDsumAryCopy = sumAryCopy;
                        return;
                    }

                    cv.xpos = cv.xpos + 1;
                    cv.wheretonextskip = 1;
                    cv.lastD = 8;
                    cv.lastDypos = cv.ypos;
                    cv.lastDxpos = cv.xpos;
                    cv.lastDcopyAry = copyAry;
                    cv.lastDsumAryCopy = sumAryCopy;
                    return;
                }
            }
        }
    }
}
