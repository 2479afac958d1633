/*
 * Picks the next cell for a cursor moving through grid cells that hold 1. It reads the position
 * from cv and writes the chosen cell back into cv.xpos and cv.ypos, setting cv.wheretonextskip to
 * 2 whenever it moves. When cv.stringValue is 2, a horizontal neighbour holding 1 is taken at
 * once. Otherwise the neighbours holding 1 are collected first. With two or more, each is rated by
 * how closed in its outer sides are, and the resulting flags go through a fixed priority list that
 * yields one move. With at most one, only diagonal moves are tried, and some inputs leave cv
 * unchanged.
 */
namespace Stringer
{
    class StickyStringGreat
    {
        public static void stickyStringGreat(int[,] copyAry, CommonValues cv)
        {
            // Reads reach up to two rows or columns from the cursor (westxpos - 1, northypos - 1,
            // cv.ypos + 2 and so on). The cursor must therefore stay at least two cells inside
            // every edge of copyAry, or the reads throw IndexOutOfRangeException.
            int westxpos = cv.xpos - 1;
            int eastxpos = cv.xpos + 1;
            int northypos = cv.ypos - 1;
            int southypos = cv.ypos + 1;


            // Each flag becomes 1 when that neighbour holds 1. Their total, sum, chooses between
            // the rating pass and the diagonal-only pass.
            int westcheck = 0;
            int eastcheck = 0;
            int northcheck = 0;
            int southcheck = 0;
            int northwestcheck = 0;
            int northeastcheck = 0;
            int southwestcheck = 0;
            int southeastcheck = 0;
            int sum = 0;

            // One row per neighbour holding 1, filled in the fixed order west, east, north, south,
            // northwest, northeast, southwest, southeast. Each row stores row, column and a
            // direction code 1 to 8 that the switch below reads. Eight rows cover every case, and
            // coordIndex ends equal to sum.
            int[,] coordAry = new int[8, 3];
            int coordIndex = 0;

            // l/r/a/b: the left/right/above/below neighbour; the digit: how many of its outer squares
            // are not free, 1 when there is none (a3: above with 3); al2/ar2/bl2/br2: the
            // above-left/above-right/below-left/below-right diagonal with 2.
            int ar2count = 0;
            int al2count = 0;
            int a2count = 0;
            int l2count = 0;
            int b2count = 0;
            int r2count = 0;
            int bl2count = 0;
            int br2count = 0;
            int lcount = 0;
            int rcount = 0;
            int acount = 0;
            int a3count = 0;
            int bcount = 0;

            // A west neighbour holding 1 beats an east one, and no rating runs. If neither holds
            // 1, the general path below still runs.
            if (cv.stringValue == 2)
            {
                if (copyAry[cv.ypos, westxpos] == 1)
                {
                    cv.xpos = westxpos;
                    cv.wheretonextskip = 2;
                    return;
                }
                if (copyAry[cv.ypos, eastxpos] == 1)
                {
                    cv.xpos = eastxpos;
                    cv.wheretonextskip = 2;
                    return;
                }
            }

            if (copyAry[cv.ypos, westxpos] == 1)
            {
                westcheck = 1;
                coordAry[coordIndex, 0] = cv.ypos;
                coordAry[coordIndex, 1] = westxpos;
                coordAry[coordIndex, 2] = 1;
                ++coordIndex;
            }
            if (copyAry[cv.ypos, eastxpos] == 1)
            {
                eastcheck = 1;
                coordAry[coordIndex, 0] = cv.ypos;
                coordAry[coordIndex, 1] = eastxpos;
                coordAry[coordIndex, 2] = 2;
                ++coordIndex;
            }
            if (copyAry[northypos, cv.xpos] == 1)
            {
                northcheck = 1;
                coordAry[coordIndex, 0] = northypos;
                coordAry[coordIndex, 1] = cv.xpos;
                coordAry[coordIndex, 2] = 3;
                ++coordIndex;
            }
            if (copyAry[southypos, cv.xpos] == 1)
            {
                southcheck = 1;
                coordAry[coordIndex, 0] = southypos;
                coordAry[coordIndex, 1] = cv.xpos;
                coordAry[coordIndex, 2] = 4;
                ++coordIndex;
            }
            if (copyAry[northypos, westxpos] == 1)
            {
                northwestcheck = 1;
                coordAry[coordIndex, 0] = northypos;
                coordAry[coordIndex, 1] = westxpos;
                coordAry[coordIndex, 2] = 5;
                ++coordIndex;
            }
            if (copyAry[northypos, eastxpos] == 1)
            {
                northeastcheck = 1;
                coordAry[coordIndex, 0] = northypos;
                coordAry[coordIndex, 1] = eastxpos;
                coordAry[coordIndex, 2] = 6;
                ++coordIndex;
            }
            if (copyAry[southypos, westxpos] == 1)
            {
                southwestcheck = 1;
                coordAry[coordIndex, 0] = southypos;
                coordAry[coordIndex, 1] = westxpos;
                coordAry[coordIndex, 2] = 7;
                ++coordIndex;
            }
            if (copyAry[southypos, eastxpos] == 1)
            {
                southeastcheck = 1;
                coordAry[coordIndex, 0] = southypos;
                coordAry[coordIndex, 1] = eastxpos;
                coordAry[coordIndex, 2] = 8;
                ++coordIndex;
            }

            // Example: with the cursor at row 5, column 5, and cells (5,4) and (4,5) holding 1,
            // sum is 2 and coordAry holds {5,4,1} then {4,5,3}.
            sum = westcheck + eastcheck + northcheck + southcheck + northwestcheck + northeastcheck + southwestcheck + southeastcheck;

            // Two or more candidates go through rating. Zero or one go to the else branch, which
            // tries only diagonal moves and returns from inside in every case.
            if (sum > 1)
            {
                for (int i = 0; i < sum; i++)
                {
                    int zypos = coordAry[i, 0];
                    int zxpos = coordAry[i, 1];
                    // These locals are reused for the neighbour's own surroundings. After this
                    // loop they no longer describe the cursor, which is why they are recomputed
                    // further down.
                    westxpos = zxpos - 1;
                    eastxpos = zxpos + 1;
                    northypos = zypos - 1;
                    southypos = zypos + 1;
                    int counter = 0;

                    // counter is how many of three cells around the neighbour are not 1, and which
                    // three depends on the direction code. Flags are only ever set to 1, never
                    // cleared, so several can be raised in one call.
                    switch (coordAry[i, 2])
                    {
                                //west
                        case 1:
                                    // The west neighbour tests its north, west and south sides.
                                    // Example: with (4,4) = 0, (5,3) = 1 and (6,4) = 2, counter is
                                    // 2 and l2count is set. Counter 0 or 3 sets nothing in this
                                    // case.
                                    if (copyAry[northypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                                    if (copyAry[zypos, westxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[southypos, zxpos] != 1)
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
                                    lcount = 1;
                                    break;
                                case 2:
                                    l2count = 1;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        //east                            
                        case 2:
                            // East mirrors west, testing the neighbour's north, east and south
                            // sides.
                            if (copyAry[northypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, eastxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[southypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 1:
                                    rcount = 1;
                                    break;
                                case 2:
                                    r2count = 1;
                                    break;
                                case 3:
                                    // An east neighbour closed on all three outer sides still sets
                                    // r2count, but only if one of its diagonal cells is 1.
                                    if (copyAry[northypos, westxpos] == 1 || copyAry[northypos, eastxpos] == 1
                                        || copyAry[southypos, westxpos] == 1 || copyAry[southypos, eastxpos] == 1)
                                    {
                                        r2count = 1;
                                    }
                                        break;
                            default:
                                break;
                            }
                            break;
                        //north
                        case 3:
                            // North tests its own north, west and east sides. Here counter 3 is
                            // also kept, as a3count, which matters only together with l2count.
                            if (copyAry[northypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, westxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, eastxpos] != 1)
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
                                    a3count = 1;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        //south
                        case 4:
                            // South tests its own south, west and east sides, and counter 3 sets
                            // nothing.
                            if (copyAry[southypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, westxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, eastxpos] != 1)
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
                                    break;
                                default:
                                    break;
                            }
                            break;
                        //northwest
                        case 5:
                            // All four diagonal cases test the same three sides of the neighbour
                            // (south, west and east) and raise their flag only when counter is 2.
                            if (copyAry[southypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, westxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, eastxpos] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 1:
                                    break;
                                case 3:
                                    break;
                                case 2:
                                    al2count = 1;
                                    break;
                                default:
                                    break;
                            }
                            break;
                        //northeast
                        case 6:
                            if (copyAry[southypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, westxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, eastxpos] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 1:
                                    break;
                                case 3:
                                    break;
                                case 2:
                                    ar2count = 1;
                                    break;
                                default:
                                    break;
                            }
                            break;

                        //southwest
                        case 7:
                            if (copyAry[southypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, westxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, eastxpos] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 1:
                                    break;
                                case 3:
                                    break;
                                case 2:
                                    bl2count = 1;
                                    break;
                                default:
                                    break;
                            }
                            break;

                        //southeast
                        case 8:
                            if (copyAry[southypos, zxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, westxpos] != 1)
                            {
                                ++counter;
                            }
                            if (copyAry[zypos, eastxpos] != 1)
                            {
                                ++counter;
                            }
                            switch (counter)
                            {
                                case 0:
                                    break;
                                case 1:
                                    break;
                                case 3:
                                    break;
                                case 2:
                                    br2count = 1;
                                    break;
                                default:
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
                // With at most one candidate, diagonals are tried in the order southwest,
                // northwest, southeast, northeast. A diagonal holding 1 is taken only if a
                // touching cell reads more than 1: the next cell outward in its row, the next cell
                // outward in its column, or the cell straight above or below the cursor beside it.
                // These tests use the cursor-based positions computed at the start, since the
                // rating loop did not run.
                if (copyAry[southypos, westxpos] == 1)
                {
                    if (copyAry[southypos, westxpos - 1] > 1 || copyAry[southypos + 1, westxpos] > 1 || copyAry[southypos, cv.xpos] > 1)
                    {
                        cv.xpos = westxpos;
                        cv.ypos = southypos;
                        cv.wheretonextskip = 2;
                        return;
                    }
                }
                if (copyAry[northypos, westxpos] == 1)
                {
                    if (copyAry[northypos, westxpos - 1] > 1 || copyAry[northypos - 1, westxpos] > 1 || copyAry[northypos, cv.xpos] > 1)
                    {
                        cv.xpos = westxpos;
                        cv.ypos = northypos;
                        cv.wheretonextskip = 2;
                        return;
                    }
                }
                if (copyAry[southypos, eastxpos] == 1)
                {
                    if (copyAry[southypos, eastxpos + 1] > 1 || copyAry[southypos + 1, eastxpos] > 1 || copyAry[southypos, cv.xpos] > 1)
                    {
                        cv.xpos = eastxpos;
                        cv.ypos = southypos;
                        cv.wheretonextskip = 2;
                        return;
                    }
                }
                if (copyAry[northypos, eastxpos] == 1)
                {
                    // The northeast move carries extra conditions on the east, southeast and north
                    // cells that the other three diagonals do not have. It can return without
                    // moving even after the outer test passes.
                    if (copyAry[northypos, eastxpos + 1] > 1 || copyAry[northypos - 1, eastxpos] > 1 || copyAry[northypos, cv.xpos] > 1)
                    {
                        if (copyAry[cv.ypos, eastxpos] == 1 && copyAry[southypos, eastxpos] == 0)
                        {
                            return;
                        }
                        else
                        {
                            if (copyAry[northypos, cv.xpos] != 1 || copyAry[cv.ypos, eastxpos] != 1)
                            {
                                cv.xpos = eastxpos;
                                cv.ypos = northypos;
                                cv.wheretonextskip = 2;
                                return;
                            }
                        }
                    }
                }
                // No diagonal qualified, so cv keeps its position and wheretonextskip is not
                // touched.
                return;
            }

            // Restores the cursor-relative positions that the rating loop overwrote, because every
            // move below is measured from the cursor again.
            westxpos = cv.xpos - 1;
            eastxpos = cv.xpos + 1;
            northypos = cv.ypos - 1;
            southypos = cv.ypos + 1;

            // This combination is checked before the single-flag rules and moves north, even
            // though l2count on its own would move west.
            if ((a3count == 1 && l2count == 1))
            {
                cv.ypos = cv.ypos - 1;
                cv.wheretonextskip = 2;
                return;
            }
            // Only a 2-flag, or the a3 and l2 pair above, can lead to a move from here. When sum
            // is above 1 but no 2-flag is raised, the method ends with cv unchanged. The order is
            // l2, r2, a2, b2, then the four diagonals.
            if (l2count == 1 || r2count == 1 || a2count == 1 || b2count == 1 || al2count == 1 || ar2count == 1 || bl2count == 1 || br2count == 1)
            {
                // Continuing the example, if the west neighbour rated 2, cv.xpos becomes 4 and
                // wheretonextskip 2, whatever the north neighbour rated.
                if (l2count == 1)
                {
                    cv.xpos = cv.xpos - 1;
                    cv.wheretonextskip = 2;
                    return;
                }
                if (r2count == 1)
                {
                    cv.xpos = cv.xpos + 1;
                    cv.wheretonextskip = 2;
                    return;
                }
                // a2 normally moves north. If a horizontal neighbour holds 1 and the cell below
                // that neighbour is 0, it moves sideways to it instead, west tested before east.
                // The exception is when the cell two rows above the cursor reads more than 1; then
                // it still goes north. If neither side test holds, it moves north.
                if (a2count == 1)
                {
                    if (copyAry[cv.ypos, westxpos] == 1 || copyAry[cv.ypos, eastxpos] == 1)
                    {
                        if (copyAry[southypos, westxpos] == 0 && copyAry[cv.ypos, westxpos] == 1)
                        {
                            //if space to north, move up
                            if (copyAry[northypos - 1, cv.xpos] > 1)
                            {
                                cv.ypos = northypos;
                                cv.wheretonextskip = 2;
                                return;
                            }
                            cv.xpos = westxpos;
                            cv.wheretonextskip = 2;
                            return;
                        }
                        if (copyAry[southypos, eastxpos] == 0 && copyAry[cv.ypos, eastxpos] == 1)
                        {
                            if (copyAry[northypos - 1, cv.xpos] > 1)
                            {
                                cv.ypos = northypos;
                                cv.wheretonextskip = 2;
                                return;
                            }
                            cv.xpos = eastxpos;
                            cv.wheretonextskip = 2;
                            return;
                        }
                    }
                    cv.ypos--;
                    cv.wheretonextskip = 2;
                    return;
                }
                // b2 mirrors a2 downward. The sideways test looks at the cell above the horizontal
                // neighbour, and the override looks at the cell two rows below the cursor.
                if (b2count == 1)
                {
                    if (copyAry[cv.ypos, westxpos] == 1 || copyAry[cv.ypos, eastxpos] == 1)
                    {
                        if (copyAry[northypos, westxpos] == 0 && copyAry[cv.ypos, westxpos] == 1)
                        {
                            if (copyAry[southypos + 1, cv.xpos] > 1)
                            {
                                cv.ypos = southypos;
                                cv.wheretonextskip = 2;
                                return;
                            }
                            cv.xpos = westxpos;
                            cv.wheretonextskip = 2;
                            return;
                        }
                        if (copyAry[northypos, eastxpos] == 0 && copyAry[cv.ypos, eastxpos] == 1)
                        {
                            // This tests the cell two rows south of the cursor, the direction the
                            // move it leads to goes.
                            if (copyAry[southypos + 1, cv.xpos] > 1)
                            {
                                cv.ypos = southypos;
                                cv.wheretonextskip = 2;
                                return;
                            }
                            cv.xpos = eastxpos;
                            cv.wheretonextskip = 2;
                            return;
                        }
                    }
                    cv.ypos++;
                    cv.wheretonextskip = 2;
                    return;
                }
                // The diagonal moves are taken only when none of lcount, rcount, acount and bcount
                // were raised by the classification.
                if (al2count == 1 && lcount != 1 && rcount != 1 && acount != 1 && bcount != 1)
                {
                    cv.xpos = westxpos;
                    cv.ypos = northypos;
                    cv.wheretonextskip = 2;
                    return;
                }
                // This is reached only when the northwest rule did not move, so with both al2count
                // and ar2count raised, northwest wins.
                if (ar2count == 1 && lcount != 1 && rcount != 1 && acount != 1 && bcount != 1)
                {
                    cv.xpos = eastxpos;
                    cv.ypos = northypos;
                    cv.wheretonextskip = 2;
                    return;
                }
                // When neither branch here moves, for example because a single-side flag is set
                // and the cell two rows down is not 0, control goes on to the southeast test.
                if (bl2count == 1)
                {
                    // cv.ypos + 2 reads two rows below the cursor. A 0 there allows the southwest
                    // move whatever lcount, rcount, acount and bcount say.
                    if (copyAry[cv.ypos + 2, cv.xpos] == 0)
                    {
                        cv.xpos = westxpos;
                        cv.ypos = southypos;
                        cv.wheretonextskip = 2;
                        return;
                    }
                    else
                    {
                        if (lcount != 1 && rcount != 1 && acount != 1 && bcount != 1)
                        {
                            cv.xpos = westxpos;
                            cv.ypos = southypos;
                            cv.wheretonextskip = 2;
                            return;
                        }
                    }
                }
                // If this rule also fails, control reaches the end of the method with cv and
                // wheretonextskip unchanged.
                if (br2count == 1 && lcount != 1 && rcount != 1 && acount != 1 && bcount != 1)
                {
                    cv.xpos = eastxpos;
                    cv.ypos = southypos;
                    cv.wheretonextskip = 2;
                    return;
                }
            }
        }
    }
}
