/*
 * Chooses one step of a string walker on copyAry using the same scheme as
 * StickyStringDiag.stickyStringDiag in this document, but with its own flag names and no
 * finishedTrigger argument. Neighbours equal to 1 are gathered into candidates. With two or more
 * candidates, each one is classified by how many of three cells around it are not 1, and a
 * prioritised chain turns those flags into a move. With zero or one, only diagonals touching a
 * cell above 1 are tried. Moves are written to Common.xpos/ypos with Common.wheretonextskip set to
 * 2, and Common.stringValue == 2 short-circuits to a horizontal step.
 */
namespace RalreLioOld
{
    /// <summary>
    /// Holds only the static stepping method, which keeps no state of its own and works through the
    /// shared Common fields.
    /// </summary>
    class StickyStringGreat
    {
        /// <summary>
        /// Steps the string walker one cell from (Common.ypos, Common.xpos) on copyAry, where a
        /// cell holding 1 is a candidate panel and values above 1 are tested as a separate state.
        /// It rewrites Common.xpos/ypos and sets Common.wheretonextskip to 2 only when it moves. No
        /// bounds are checked, and probes reach two cells out, so the position must sit at least
        /// two cells inside every edge.
        /// </summary>
        public static void stickyStringGreat(int[,] copyAry)
        {
            int xpos1 = Common.xpos - 1;
            int xpos2 = Common.xpos + 1;
            int ypos1 = Common.ypos - 1;
            int ypos2 = Common.ypos + 1;
            int right = 0, left = 0, up = 0, down = 0;
            int upright = 0, upleft = 0, downright = 0, downleft = 0;
            int flagSum;
            // One row per candidate neighbour: row, column and a direction code from 1 to 8. Eight
            // rows are enough because at most eight neighbours can be found.
            int[,] candidates = new int[8, 3];
            int candidateCount = 0;
            // These classification flags are named for a candidate's direction and its count of
            // non-1 cells. For code 1, counts 0, 1, 2 and 3 set rightup, rightleft, rightdown and
            // loopUpRight. The decision chain after the loop reads them.
            int rightup = 0, rightdown = 0, rightleft = 0;
            int leftup = 0, leftright = 0, leftdown = 0;
            int upright1 = 0, upleft1 = 0, updown = 0;
            int downright1 = 0, downleft1 = 0, downup = 0;
            int upleftright = 0, upleftleft = 0, upleftsingle = 0;
            int uprightright = 0, uprightleft = 0, uprightsingle = 0;
            int downleftright = 0, downleftleft = 0, downleftsingle = 0;
            int downrightright = 0, downrightleft = 0, downrightsingle = 0;
            // Each of these is set when a straight candidate has none of its three probed cells
            // equal to 1, that is, a count of 3.
            int loopUpRight = 0;
            int loopUpLeft = 0;
            int loopDownRight = 0;
            int loopDownLeft = 0;
            // When stringValue is 2, a horizontal neighbour is taken at once and the branch
            // analysis is skipped. The xpos - 1 side is tried before xpos + 1.
            if (Common.stringValue == 2)
            {
                if (copyAry[Common.ypos, xpos1] == 1)
                {
                    Common.xpos = xpos1;
                    Common.wheretonextskip = 2;
                    return;
                }
                if (copyAry[Common.ypos, xpos2] == 1)
                {
                    Common.xpos = xpos2;
                    Common.wheretonextskip = 2;
                    return;
                }
            }
            // The codes follow the flag names as they stand: 1 is the xpos - 1 side ("right"), 2
            // is xpos + 1 ("left"), 3 is up, 4 is down, and 5 to 8 are the diagonals. The order of
            // these checks fixes the row order in candidates.
            if (copyAry[Common.ypos, xpos1] == 1)
            {
                right = 1;
                candidates[candidateCount, 0] = Common.ypos;
                candidates[candidateCount, 1] = xpos1;
                candidates[candidateCount, 2] = 1;
                candidateCount++;
            }
            if (copyAry[Common.ypos, xpos2] == 1)
            {
                left = 1;
                candidates[candidateCount, 0] = Common.ypos;
                candidates[candidateCount, 1] = xpos2;
                candidates[candidateCount, 2] = 2;
                candidateCount++;
            }
            if (copyAry[ypos1, Common.xpos] == 1)
            {
                up = 1;
                candidates[candidateCount, 0] = ypos1;
                candidates[candidateCount, 1] = Common.xpos;
                candidates[candidateCount, 2] = 3;
                candidateCount++;
            }
            if (copyAry[ypos2, Common.xpos] == 1)
            {
                down = 1;
                candidates[candidateCount, 0] = ypos2;
                candidates[candidateCount, 1] = Common.xpos;
                candidates[candidateCount, 2] = 4;
                candidateCount++;
            }
            if (copyAry[ypos1, xpos1] == 1)
            {
                upleft = 1;
                candidates[candidateCount, 0] = ypos1;
                candidates[candidateCount, 1] = xpos1;
                candidates[candidateCount, 2] = 5;
                candidateCount++;
            }
            if (copyAry[ypos1, xpos2] == 1)
            {
                upright = 1;
                candidates[candidateCount, 0] = ypos1;
                candidates[candidateCount, 1] = xpos2;
                candidates[candidateCount, 2] = 6;
                candidateCount++;
            }
            if (copyAry[ypos2, xpos1] == 1)
            {
                downleft = 1;
                candidates[candidateCount, 0] = ypos2;
                candidates[candidateCount, 1] = xpos1;
                candidates[candidateCount, 2] = 7;
                candidateCount++;
            }
            if (copyAry[ypos2, xpos2] == 1)
            {
                downright = 1;
                candidates[candidateCount, 0] = ypos2;
                candidates[candidateCount, 1] = xpos2;
                candidates[candidateCount, 2] = 8;
                candidateCount++;
            }
            // Each flag is 0 or 1, so flagSum equals candidateCount, the number of filled rows in
            // candidates.
            flagSum = right + left + up + down + upleft + upright + downleft + downright;
            if (flagSum > 1)
            {
                // For each candidate, three cells around it are probed. branchCheck counts how
                // many of those are not 1: 0 means all three are open and 3 means none are. The
                // count, not which cells were open, picks the flag that is set.
                for (int i = 0; i < flagSum; i++)
                {
                    int ypos = candidates[i, 0];
                    int xpos = candidates[i, 1];
                    // These reuse the outer offset variables for the candidate cell, which is why
                    // they are recomputed from Common.xpos/ypos after the loop.
                    xpos1 = xpos - 1;
                    xpos2 = xpos + 1;
                    ypos1 = ypos - 1;
                    ypos2 = ypos + 1;
                    int branchCheck = 0;
                    int data;
                    int data2;
                    int data3;
                    switch (candidates[i, 2])
                    {
                        // Code 1 is probed above, beyond on the xpos - 1 side, and below. On a
                        // horizontal run only the beyond cell is 1, so branchCheck = 2 and
                        // rightdown is set, which later steps xpos down by one.
                        case 1:
                            data = copyAry[ypos1, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos1];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos2, xpos];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    rightup = 1;
                                    break;
                                case 1:
                                    rightleft = 1;
                                    break;
                                case 2:
                                    rightdown = 1;
                                    break;
                                case 3:
                                    loopUpRight = 1;
                                    break;
                            }
                            break;
                        // Code 2 is probed above, beyond on the xpos + 1 side, and below. A
                        // horizontal run gives branchCheck = 2 and leftright, which later steps
                        // xpos up by one.
                        case 2:
                            data = copyAry[ypos1, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos2];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos2, xpos];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    leftup = 1;
                                    break;
                                case 1:
                                    leftdown = 1;
                                    break;
                                case 2:
                                    leftright = 1;
                                    break;
                                case 3:
                                    // A dead end on the xpos + 1 side still counts as "leftright"
                                    // if any diagonal of that candidate is a 1. loopUpLeft is set
                                    // either way.
                                    if (copyAry[ypos1, xpos1] == 1 || copyAry[ypos1, xpos2] == 1 || copyAry[ypos2, xpos1] == 1 || copyAry[ypos2, xpos2] == 1)
                                    {
                                        leftright = 1;
                                    }
                                    loopUpLeft = 1;
                                    break;
                            }
                            break;
                        // The upper candidate is probed above and on both sides. A vertical line
                        // gives branchCheck = 2 and upright1, which leads to the upward step.
                        case 3:
                            data = copyAry[ypos1, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos1];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos, xpos2];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    upleft1 = 1;
                                    break;
                                case 1:
                                    updown = 1;
                                    break;
                                case 2:
                                    upright1 = 1;
                                    break;
                                case 3:
                                    loopDownRight = 1;
                                    break;
                            }
                            break;
                        // The lower candidate is probed below and on both sides. A vertical line
                        // gives branchCheck = 2 and downright1, which leads to the downward step.
                        case 4:
                            data = copyAry[ypos2, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos1];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos, xpos2];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    downleft1 = 1;
                                    break;
                                case 1:
                                    downup = 1;
                                    break;
                                case 2:
                                    downright1 = 1;
                                    break;
                                case 3:
                                    loopDownLeft = 1;
                                    break;
                            }
                            break;
                        // Every diagonal case probes the same three cells around its candidate:
                        // below it, on its xpos - 1 side and on its xpos + 1 side. Here a count of
                        // 2 sets upleftsingle, which can move the walker onto this diagonal.
                        case 5:
                            data = copyAry[ypos2, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos1];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos, xpos2];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    upleftleft = 1;
                                    break;
                                case 1:
                                    upleftright = 1;
                                    break;
                                case 2:
                                    upleftsingle = 1;
                                    break;
                                // In the diagonal cases a count of 3 sets nothing, so a fully
                                // enclosed diagonal never becomes a move.
                                case 3:
                                    break;
                            }
                            break;
                        // For the up-xpos+1 diagonal, a count of 2 sets uprightsingle.
                        case 6:
                            data = copyAry[ypos2, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos1];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos, xpos2];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    uprightleft = 1;
                                    break;
                                case 1:
                                    uprightright = 1;
                                    break;
                                case 2:
                                    uprightsingle = 1;
                                    break;
                                case 3:
                                    break;
                            }
                            break;
                        // For the down-xpos-1 diagonal, a count of 2 sets downleftsingle.
                        case 7:
                            data = copyAry[ypos2, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos1];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos, xpos2];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    downleftleft = 1;
                                    break;
                                case 1:
                                    downleftright = 1;
                                    break;
                                case 2:
                                    downleftsingle = 1;
                                    break;
                                case 3:
                                    break;
                            }
                            break;
                        // For the down-xpos+1 diagonal, a count of 2 sets downrightsingle.
                        case 8:
                            data = copyAry[ypos2, xpos];
                            if (data != 1)
                            {
                                branchCheck++;
                            }
                            data2 = copyAry[ypos, xpos1];
                            if (data2 != 1)
                            {
                                branchCheck++;
                            }
                            data3 = copyAry[ypos, xpos2];
                            if (data3 != 1)
                            {
                                branchCheck++;
                            }
                            switch (branchCheck)
                            {
                                case 0:
                                    downrightleft = 1;
                                    break;
                                case 1:
                                    downrightright = 1;
                                    break;
                                case 2:
                                    downrightsingle = 1;
                                    break;
                                case 3:
                                    break;
                            }
                            break;
                    }
                }
            }
            else
            {
                // Only zero or one neighbour is present. Only diagonals are tried, and only if the
                // diagonal touches a cell above 1 (an already-used cell), so the string joins back
                // onto existing work. Order of preference: down-xpos-1, up-xpos-1, down-xpos+1,
                // up-xpos+1.
                if (copyAry[ypos2, xpos1] == 1)
                {
                    // The probed cells are beside the diagonal on its outer side, below it, and
                    // directly below the current position. They reach two columns and two rows
                    // out.
                    if (copyAry[ypos2, xpos1 - 1] > 1 || copyAry[ypos2 + 1, xpos1] > 1 || copyAry[ypos2, Common.xpos] > 1)
                    {
                        Common.xpos = xpos1;
                        Common.ypos = ypos2;
                        Common.wheretonextskip = 2;
                        return;
                    }
                }
                if (copyAry[ypos1, xpos1] == 1)
                {
                    // For the up-xpos-1 diagonal, the probes are on its outer side, above it, and
                    // directly above the current position.
                    if (copyAry[ypos1, xpos1 - 1] > 1 || copyAry[ypos1 - 1, xpos1] > 1
                    || copyAry[ypos1, Common.xpos] > 1)
                    {
                        Common.xpos = xpos1;
                        Common.ypos = ypos1;
                        Common.wheretonextskip = 2;
                        return;
                    }
                }
                if (copyAry[ypos2, xpos2] == 1)
                {
                    if (copyAry[ypos2, xpos2 + 1] > 1 || copyAry[ypos2 + 1, xpos2] > 1 || copyAry[ypos2, Common.xpos] > 1)
                    {
                        Common.xpos = xpos2;
                        Common.ypos = ypos2;
                        Common.wheretonextskip = 2;
                        return;
                    }
                }
                if (copyAry[ypos1, xpos2] == 1)
                {
                    if (copyAry[ypos1, xpos2 + 1] > 1 || copyAry[ypos1 - 1, xpos2] > 1 || copyAry[ypos1, Common.xpos] > 1)
                    {
                        // The up-xpos+1 diagonal is refused while the straight xpos + 1 cell is
                        // still a 1 and the cell below it is 0. In that case the method returns
                        // without moving.
                        if (copyAry[Common.ypos, xpos2] == 1 && copyAry[ypos2, xpos2] == 0)
                        {
                            return;
                        }
                        // Unless both the cell directly above and the xpos + 1 cell are 1, the
                        // walker moves onto the up-xpos+1 diagonal. For example, if the cell above
                        // is 0, it moves.
                        if (copyAry[ypos1, Common.xpos] != 1 || copyAry[Common.ypos, xpos2] != 1)
                        {
                            Common.xpos = xpos2;
                            Common.ypos = ypos1;
                            Common.wheretonextskip = 2;
                            return;
                        }
                    }
                }
                // If no diagonal qualifies, the position stays unchanged and wheretonextskip is
                // not written. The caller can tell from that that no step was made.
                return;
            }
            //recalculations here
            xpos1 = Common.xpos - 1;
            xpos2 = Common.xpos + 1;
            ypos1 = Common.ypos - 1;
            ypos2 = Common.ypos + 1;

            // The order of this if/else chain is the priority between flags. A case later in the
            // chain is used only when every earlier flag is unset, so reordering changes the path
            // taken.
            if (loopDownRight == 1 && rightdown == 1)
            {
                // loopDownRight marks an upper candidate with no 1 above or beside it. Together
                // with a straight run on the xpos - 1 side (rightdown), the step goes up onto that
                // candidate.
                Common.ypos--;
                Common.wheretonextskip = 2;
            }
            else if (rightdown == 1 || leftright == 1 || upright1 == 1 || downright1 == 1 || upleftsingle == 1 || uprightsingle == 1 || downleftsingle == 1 || downrightsingle == 1)
            {
                // Inside this group the first matching flag wins. If no inner test holds, for
                // example when upleftsingle is set together with updown, no move is made. When
                // only flags outside this chain are set, such as a count of 1 on a straight
                // candidate, the method also returns without moving.
                if (rightdown == 1)
                {
                    Common.xpos--;
                    Common.wheretonextskip = 2;
                }
                else if (leftright == 1)
                {
                    // leftright can also come from a dead-end xpos + 1 candidate that has a
                    // diagonal set. Either way the step is one column toward xpos + 1.
                    Common.xpos++;
                    Common.wheretonextskip = 2;
                }
                else if (upright1 == 1)
                {
                    // When going up, a horizontal neighbour whose diagonal below is empty is
                    // preferred. The exception is a used cell two rows up, in which case the step
                    // goes up one row instead.
                    if (copyAry[Common.ypos, xpos1] == 1 || copyAry[Common.ypos, xpos2] == 1)
                    {
                        // For example, if the xpos - 1 cell is 1 and the cell below it is 0, the
                        // walker steps to xpos - 1. If (ypos - 2, xpos) holds a value above 1, it
                        // moves up one row instead.
                        if ((copyAry[ypos2, xpos1] == 0) && (copyAry[Common.ypos, xpos1] == 1))
                        {
                            if (copyAry[ypos1 - 1, Common.xpos] > 1)
                            {
                                Common.ypos = ypos1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            Common.xpos = xpos1;
                            Common.wheretonextskip = 2;
                            return;
                        }
                        else if ((copyAry[ypos2, xpos2] == 0) && (copyAry[Common.ypos, xpos2] == 1))
                        {
                            if (copyAry[ypos1 - 1, Common.xpos] > 1)
                            {
                                Common.ypos = ypos1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            Common.xpos = xpos2;
                            Common.wheretonextskip = 2;
                            return;
                        }
                    }
                    // Neither horizontal side qualified, so the walker follows the vertical line
                    // up one row.
                    Common.ypos--;
                    Common.wheretonextskip = 2;
                }
                else if (downright1 == 1)
                {
                    // A side qualifies here when its upper diagonal is 0, which is the reverse of
                    // the upward case.
                    if (copyAry[Common.ypos, xpos1] == 1 || copyAry[Common.ypos, xpos2] == 1)
                    {
                        if ((copyAry[ypos1, xpos1] == 0) && (copyAry[Common.ypos, xpos1] == 1))
                        {
                            // This mirrors the upright1 case. Both probes look two rows down
                            // before stepping to ypos2.
                            if (copyAry[ypos2 + 1, Common.xpos] > 1)
                            {
                                Common.ypos = ypos2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            Common.xpos = xpos1;
                            Common.wheretonextskip = 2;
                            return;
                        }
            
                        else if ((copyAry[ypos1, xpos2] == 0) && (copyAry[Common.ypos, xpos2] == 1))
                        {
                            if (copyAry[ypos2 + 1, Common.xpos] > 1)
                            {
                                Common.ypos = ypos2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            Common.xpos = xpos2;
                            Common.wheretonextskip = 2;
                            return;
                        }
                    }
                    // With no qualifying side, the walker steps down one row.
                    Common.ypos++;
                    Common.wheretonextskip = 2;
                }
                else if (upleftsingle == 1 && rightleft != 1 && leftdown != 1 && updown != 1 && downup != 1)
                {
                    // The up-xpos-1 diagonal is taken only when none of the count-1 straight flags
                    // (rightleft, leftdown, updown, downup) is set.
                    Common.xpos = xpos1;
                    Common.ypos = ypos1;
                    Common.wheretonextskip = 2;
                }
                else if (uprightsingle == 1 && rightleft != 1 && leftdown != 1 && updown != 1 && downup != 1)
                {
                    Common.xpos = xpos2;
                    Common.ypos = ypos1;
                    Common.wheretonextskip = 2;
                }
                else
                {
                    // These diagonals are tried only when neither upward-diagonal branch above
                    // applied. The down-xpos-1 diagonal comes before the down-xpos+1 diagonal.
                    if (downleftsingle == 1)
                    {
                        // If the cell two rows down is empty, the down-xpos-1 diagonal is taken
                        // even when straight-through flags are set.
                        if (copyAry[Common.ypos + 2, Common.xpos] == 0)
                        {
                            Common.xpos = xpos1;
                            Common.ypos = ypos2;
                            Common.wheretonextskip = 2;
                            return;
                        }
                        else if (rightleft != 1 && leftdown != 1 && updown != 1 && downup != 1)
                        {
                            Common.xpos = xpos1;
                            Common.ypos = ypos2;
                            Common.wheretonextskip = 2;
                            return;
                        }
                    }
                    // The down-xpos+1 diagonal needs all four count-1 straight flags unset. If
                    // they are not all unset, the method ends without moving.
                    if (downrightsingle == 1)
                    {
                        if (rightleft != 1 && leftdown != 1 && updown != 1 && downup != 1)
                        {
                            Common.ypos = ypos2;
                            Common.xpos = xpos2;
                            Common.wheretonextskip = 2;
                        }
                    }
                }
            }
        }
    }
}
