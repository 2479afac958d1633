/*
 * Chooses the next one-cell step across a grid of ints indexed [row, column], acting only where
 * three of the four straight neighbours of the current position hold 1. The position lives in the
 * shared fields Common.xpos and Common.ypos and is changed in place. First it gathers the
 * neighbours that hold 1. Then it counts, for each of them, how many surrounding cells are not 1,
 * and turns each count into a named flag. Finally it applies the first flag in a fixed priority
 * order, setting lastD to the move code, copying the new position into lastDxpos and lastDypos,
 * and storing the grid reference in lastDcopyAry.
 */
namespace RalreLioOld
{
    class WhereToNext
    {
        /// <summary>
        /// Decides a step only at a T-junction, meaning exactly three straight neighbours are 1.
        /// For any other count the method returns without changing the position. Each move sets
        /// wheretonextskip to 1 and records lastD, the new position and the grid passed in. The
        /// last* fields and updownoverride are cleared at entry, and a new 21×14 array is assigned.
        /// </summary>
        public static void whereToNext(int[,] copyAry, int sumAryCopy)
        {

            // These fields are zeroed before any test, so every lastD comparison below sees 0
            // unless an earlier branch in this same call has already set it.
            Common.lastDxpos = 0;
            Common.lastDypos = 0;
            Common.lastDcopyAry = new int[21, 14]; ;
            Common.lastD = 0;
            Common.updownoverride = 0;

            //variables
            int xpos1 = Common.xpos - 1;
            // The four probes below read one cell on each side of the position, so Common.xpos and
            // Common.ypos must lie at least 1 inside copyAry's bounds; otherwise the access throws
            // IndexOutOfRangeException.
            int xpos2 = Common.xpos + 1;
            int ypos1 = Common.ypos - 1;
            int ypos2 = Common.ypos + 1;
            int right = 0;
            int left = 0;
            int up = 0;
            int down = 0;
            int flagSum;
            // Four rows cover the four straight neighbours. The down entry does not advance candidateCount,
            // because it is the last one written.
            int[,] candidates = new int[4, 3];
            int candidateCount = 0;
            int rightup = 0;
            int rightdown = 0;
            int rightleft = 0;
            int leftup = 0;
            int leftright = 0;
            int leftdown = 0;
            int upright = 0;
            int upleft = 0;
            int updown = 0;
            int upend = 0;
            int downright = 0;
            int downleft = 0;
            int downup = 0;
            int downend = 0;

            //if right equals  1, add the direction and its location to multieherp as a new line and increase number
            if (copyAry[Common.ypos, xpos1] == 1)
            {
                // Direction code 1 marks the neighbour at xpos - 1, and codes 2, 3 and 4 mark xpos
                // + 1, ypos - 1 and ypos + 1; the names right, left, up and down stay tied to
                // these codes throughout.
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
            }
            // Example: if the cells at xpos - 1, xpos + 1 and ypos - 1 are 1 and the cell at ypos
            // + 1 is 2, flagSum is 3 and candidates holds codes 1, 2 and 3 in rows 0 to 2.
            flagSum = right + left + up + down;
            //checking for branches
            if (flagSum == 3)
            {
                // With flagSum 3, exactly three rows of candidates are filled, so the loop reads
                // only those.
                for (int i = 0; i < 3; i++)
                {
                    // Each candidate is probed one cell further out, so once a T-junction is found
                    // the position must lie at least two cells inside the grid bounds.
                    int ypos = candidates[i, 0];
                    int xpos = candidates[i, 1];
                    xpos1 = xpos - 1;
                    xpos2 = xpos + 1;
                    ypos1 = ypos - 1;
                    ypos2 = ypos + 1;
                    // branchCheck counts the probed cells around the candidate that are not 1. The
                    // resulting flag names follow the same count-to-name mapping as in
                    // StickyStringGreat.
                    int branchCheck = 0;
                    int data;
                    int data2;
                    int data3;
                    // Each case probes the three cells around the candidate other than the current
                    // position: the two across the line of travel and the one beyond it.
                    switch (candidates[i, 2])
                    {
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
                            // Only the count matters, not which cell failed. For example, above 1,
                            // beyond 0 and below 1 gives branchCheck 1 and sets rightleft, and
                            // above 0 with the other two at 1 sets it too.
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
                                // A candidate at xpos - 1 with no neighbouring 1 sets no flag,
                                // whereas codes 3 and 4 set upend and downend for that case.
                                case 3:
                                    break;
                            }
                            break;
                        // For code 2, count 1 gives leftdown and count 2 gives leftright, the
                        // reverse of code 1. As a result leftright falls in the priority group
                        // below, while leftdown falls in the later straight-through chain.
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
                                    break;
                            }
                            break;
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
                                    upleft = 1;
                                    break;
                                case 1:
                                    updown = 1;
                                    break;
                                case 2:
                                    upright = 1;
                                    break;
                                // For the candidate above, branchCheck 3 marks a dead end, and the
                                // skip-branch step below handles it before any other flag.
                                case 3:
                                    upend = 1;
                                    break;
                            }
                            break;
                        // Code 4 probes ypos + 2, two rows below the current position.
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
                                    downleft = 1;
                                    break;
                                case 1:
                                    downup = 1;
                                    break;
                                case 2:
                                    downright = 1;
                                    break;
                                case 3:
                                    downend = 1;
                                    break;
                            }
                            break;
                    }
                }
            }
            else
            {
                // Any count other than 3, including four open neighbours or a single path, leaves
                // the position, wheretonextskip and the cleared lastD fields as they are.
                goto end;
            }
            // The offsets are recomputed here because the branch loop replaced them with candidate
            // coordinates.
            xpos1 = Common.xpos - 1;
            xpos2 = Common.xpos + 1;
            ypos1 = Common.ypos - 1;
            ypos2 = Common.ypos + 1;
            //skip branches
            if (upend == 1)
            {
                // A dead end directly above is entered only when at least one of the four diagonal
                // cells around the current position is 1. The step then goes to ypos - 1 with
                // lastD 1.
                if (copyAry[ypos1, xpos1] == 1 || copyAry[ypos1, xpos2] == 1 || copyAry[ypos2, xpos1] == 1 || copyAry[ypos2, xpos2] == 1)
                {
                    Common.ypos--;
                    Common.wheretonextskip = 1;
                    Common.lastD = 1;
                    Common.lastDypos = Common.ypos;
                    Common.lastDxpos = Common.xpos;
                    Common.lastDcopyAry = copyAry;
                    Common.lastDsumAryCopy = sumAryCopy;
                    goto end;
                }
            }
            // This check runs after upend. So when both dead-end flags are set and a diagonal is
            // 1, the step goes up and this branch is never reached.
            if (downend == 1)
            {
                if (copyAry[ypos1, xpos1] == 1 || copyAry[ypos1, xpos2] == 1 || copyAry[ypos2, xpos1] == 1 || copyAry[ypos2, xpos2] == 1)
                {
                    Common.ypos = ypos2;
                    Common.wheretonextskip = 1;
                    Common.lastD = 1;
                    Common.lastDypos = Common.ypos;
                    Common.lastDxpos = Common.xpos;
                    Common.lastDcopyAry = copyAry;
                    Common.lastDsumAryCopy = sumAryCopy;
                    goto end;
                }
            }
            if (upright == 1)
            { if (Common.updownoverride == 1) { Common.updownoverride = 0; } }
            if (downright == 1)
            { if (Common.updownoverride == 1) { Common.updownoverride = 0; } } 
            // Priority runs rightdown, leftright, upright, downright, and then the
            // straight-through flags. The leftright and downright branches do not jump to end, so
            // a later flag in this group can still run and override their move.
            if (rightdown == 1 || leftright == 1 || upright == 1 || downright == 1)
            {
                // The first probe reads row ypos - 1, so ypos is at least 1 here, while lastDypos
                // was zeroed at entry. For the first move of a call, ypos != lastDypos therefore
                // holds, and whichever flag in this group is checked first takes its first branch.
                if (rightdown == 1)
                {


                    // Both branches make the same move, to xpos - 1 with lastD 1, and lastD is
                    // still 0 here, so a set rightdown always moves and ends the call.
                    if ((Common.lastD == 1 && Common.xpos != Common.lastDxpos) || Common.ypos != Common.lastDypos)
                    {
                        Common.xpos = xpos1;
                        Common.wheretonextskip = 1;
                        Common.lastD = 1;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                        goto end;
                    }
                    else if (Common.lastD != 1)
                    {
                        Common.xpos = xpos1;
                        Common.wheretonextskip = 1;
                        Common.lastD = 1;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                        goto end;
                    }
                    
                    
                }
                // This is reached only when rightdown is 0, because a set rightdown always jumps
                // to end.
                if (leftright == 1)
                {

                    if ((Common.lastD == 2 && Common.xpos != Common.lastDxpos) || Common.ypos != Common.lastDypos)
                    {
                        Common.xpos = xpos2;
                        Common.wheretonextskip = 1;
                        Common.lastD = 2;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                        goto end;
                    }
                    else if (Common.lastD != 2)
                    {
                        Common.xpos = xpos2;
                        Common.wheretonextskip = 1;
                        Common.lastD = 2;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                    }
                    
                }
                // upright means the candidate above had two non-1 cells around it. The move goes
                // to ypos - 1 with lastD 3.
                if (upright == 1)
                {

                    if ((Common.lastD == 3 && Common.xpos != Common.lastDxpos) || Common.ypos != Common.lastDypos)
                    {
                        Common.ypos = ypos1;
                        Common.wheretonextskip = 1;
                        Common.lastD = 3;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                        goto end;
                    }
                    else if (Common.lastD != 3)
                    {
                        Common.ypos = ypos1; Common.wheretonextskip = 1;
                        Common.lastD = 3;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                        goto end;
                    }    
                    
                }
                // downright is last in the group, so its move to ypos + 1 with lastD 4 ends the
                // decision even without a jump, because the else-if chain below belongs to the
                // same if.
                if (downright == 1)
                {
                    if ((Common.lastD == 4 && Common.xpos != Common.lastDxpos) || Common.ypos != Common.lastDypos)
                    {
                        Common.ypos = ypos2;Common.wheretonextskip = 1;
                        Common.lastD = 4;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                    }
                    else if (Common.lastD != 4)
                    {
                        Common.ypos = ypos2; Common.wheretonextskip = 1;
                        Common.lastD = 4;
                        Common.lastDypos = Common.ypos;
                        Common.lastDxpos = Common.xpos;
                        Common.lastDcopyAry = copyAry;
                        Common.lastDsumAryCopy = sumAryCopy;
                    }
                   }
            }
            else if (rightleft == 1 && Common.lastD != 5)
            {
                // No branch before this chain has moved, so lastD is still 0 and the lastD != 5
                // test passes. A set rightleft therefore steps to xpos - 1.
                Common.xpos = xpos1; Common.wheretonextskip = 1;
                Common.lastD = 5;
                Common.lastDypos = Common.ypos;
                Common.lastDxpos = Common.xpos;
                Common.lastDcopyAry = copyAry;
                Common.lastDsumAryCopy = sumAryCopy;
            }
            else if (leftdown == 1 && Common.lastD != 6)
            {
                // leftdown steps to xpos + 1 with lastD 6, and only when rightleft is 0.
                Common.xpos = xpos2; Common.wheretonextskip = 1;
                Common.lastD = 6;
                Common.lastDypos = Common.ypos;
                Common.lastDxpos = Common.xpos;
                Common.lastDcopyAry = copyAry;
                Common.lastDsumAryCopy = sumAryCopy;
            }
            else if (updown == 1 && Common.lastD != 7)
            {
                // updown steps to ypos - 1 with lastD 7, and is tried only when rightleft and
                // leftdown are both 0.
                Common.ypos = ypos1; Common.wheretonextskip = 1;
                Common.lastD = 7;
                Common.lastDypos = Common.ypos;
                Common.lastDxpos = Common.xpos;
                Common.lastDcopyAry = copyAry;
                Common.lastDsumAryCopy = sumAryCopy;
            }
            else if (downup == 1 && Common.lastD != 8)
            {
                // Going straight down is turned into a diagonal to xpos - 1 only when that
                // diagonal is a 1 hemmed in by cells above 1 on three sides. Otherwise the step
                // goes sideways to xpos + 1.
                if (copyAry[ypos2, xpos1] == 1 && copyAry[Common.ypos, xpos1] > 1 && copyAry[ypos2, xpos1 - 1] > 1 && copyAry[ypos2 + 1, xpos1] > 1)
                {
                    // This test reads ypos + 2 and xpos - 2, the farthest cells the method
                    // touches. Example: with (ypos + 1, xpos - 1) equal to 1 and (ypos, xpos - 1),
                    // (ypos + 1, xpos - 2) and (ypos + 2, xpos - 1) all equal to 2, the walker
                    // moves diagonally to (ypos + 1, xpos - 1).
                    Common.xpos = xpos1; Common.ypos = ypos2; Common.wheretonextskip = 1;
                    Common.lastD = 8;
                    Common.lastDypos = Common.ypos;
                    Common.lastDxpos = Common.xpos;
                    Common.lastDcopyAry = copyAry;
                    Common.lastDsumAryCopy = sumAryCopy;
                }
                else
                {
                    // The diagonal and sideways steps share lastD 8, so only lastDxpos and
                    // lastDypos tell them apart.
                    Common.xpos = xpos2;
                    Common.wheretonextskip = 1;
                    Common.lastD = 8;
                    Common.lastDypos = Common.ypos;
                    Common.lastDxpos = Common.xpos;
                    Common.lastDcopyAry = copyAry;
                    Common.lastDsumAryCopy = sumAryCopy;
                }
            }
        // Every exit passes through here. A call that made no move leaves lastD, lastDxpos and
        // lastDypos at 0, with lastDcopyAry holding the new empty 21×14 array.
        end:
            return;

        }

    }
}
