/*
 * Chooses one step for a pixel tracer on copyAry, where a cell equal to 1 is an open pixel and a
 * value above 1 is treated as a separate state. The method records every set neighbour of
 * (Common.ypos, Common.xpos) in touchyAry. With two or more neighbours, it counts for each one how
 * many of three surrounding cells are not 1 and turns that count into a has* flag, then a
 * prioritised if/else chain maps the flags to a move. A move rewrites Common.xpos/ypos and sets
 * Common.wheretonextskip to 2. A nonzero finishedTrigger leaves only the horizontal steps and the
 * hasBot/hasLb upward step in that flag chain.
 */
namespace RalreLioOld
{
    /// <summary>
    /// Picks the next pixel for a line tracer using all eight neighbours, including diagonal steps.
    /// It updates Common.xpos and Common.ypos and sets Common.wheretonextskip to 2 when it moves.
    /// </summary>
    class StickyStringDiag
    {
        /// <summary>
        /// Reads reach two cells beyond the current pixel, and in the diagonal fallback up to three
        /// rows or columns away through y2 + 1, x1 - 1 and similar indices. The position must
        /// therefore stay well inside the array bounds.
        /// </summary>
        public static void stickyStringDiag(int[,] copyAry, int finishedTrigger)
        {
            // These are the offsets around the current pixel. The classification loop later
            // repoints them at each neighbour in turn.
            int x1 = Common.xpos - 1;
            int x2 = Common.xpos + 1;
            int y1 = Common.ypos - 1;
            int y2 = Common.ypos + 1;
            int xcl = 0;
            int xcr = 0;
            int xct = 0;
            int xcb = 0;
            int xjol = 0;
            int xjor = 0;
            int xjot = 0;
            int xjob = 0;
            int touchy = 0;
            // Up to 8 entries, filled from row 0. Codes 1 to 4 are the straight neighbours and
            // codes 5 to 8 are the diagonals, in the order up-left, up-right, down-left,
            // down-right.
            int[,] touchyAry = new int[8, 3];
            // anum is the next free row of touchyAry. It ends equal to the number of neighbours
            // found.
            int anum = 0;

            // The classification loop fills these flags. Each name stands for one direction code
            // paired with one count of non-1 cells around that neighbour, and the decision chain
            // after the loop reads them to pick a move.
            int hasTl = 0;
            int hasTr = 0;
            int hasTb = 0;
            int hasBl = 0;
            int hasBr = 0;
            int hasBt = 0;
            int hasBot = 0;
            int hasLt = 0;
            int hasLb = 0;
            int hasRt = 0;
            int hasRb = 0;
            int hasRr = 0;
            int hasTt = 0;
            int hasBb = 0;
            int hasLl = 0;
            int hasRl = 0;
            int hasTls = 0;
            int hasTrs = 0;
            int hasTbs = 0;
            int hasBls = 0;
            int hasBrs = 0;
            int hasBts = 0;
            int hasLts = 0;
            int hasLbs = 0;
            int hasLrs = 0;
            int hasRts = 0;
            int hasRbs = 0;
            int hasRrs = 0;
            int hasTts = 0;
            int hasBbs = 0;
            int hasLls = 0;
            int hasRls = 0;

            // When Common.stringValue is 2, a set horizontal neighbour is taken at once, left
            // before right, and all other analysis is skipped.
            if (Common.stringValue == 2)
            {
                // If neither horizontal cell is 1, execution falls through to the full neighbour
                // analysis below, even when stringValue is 2.
                if (copyAry[Common.ypos, x1] == 1)
                {
                    Common.xpos = x1;
                    Common.wheretonextskip = 2;
                    return;
                }
                else if (copyAry[Common.ypos, x2] == 1)
                {
                    Common.xpos = x2;
                    Common.wheretonextskip = 2;
                    return;
                }
            }



            // The eight tests fill touchyAry in code order, so a row index is not a code. For
            // example, with only the right and upper neighbours set, row 0 holds code 2 and row 1
            // holds code 3.
            if (copyAry[Common.ypos, x1] == 1)
            {
                xcl = 1;
                touchyAry[anum, 0] = Common.ypos;
                touchyAry[anum, 1] = x1;
                touchyAry[anum, 2] = 1;
                anum += 1;
            }
            if (copyAry[Common.ypos, x2] == 1)
            {
                xcr = 1;
                touchyAry[anum, 0] = Common.ypos;
                touchyAry[anum, 1] = x2;
                touchyAry[anum, 2] = 2;
                anum += 1;
            }
            if (copyAry[y1, Common.xpos] == 1)
            {
                xct = 1;
                touchyAry[anum, 0] = y1;
                touchyAry[anum, 1] = Common.xpos;
                touchyAry[anum, 2] = 3;
                anum += 1;
            }
            if (copyAry[y2, Common.xpos] == 1)
            {
                xcb = 1;
                touchyAry[anum, 0] = y2;
                touchyAry[anum, 1] = Common.xpos;
                touchyAry[anum, 2] = 4;
                anum += 1;
            }
            // Diagonals are recorded even when the straight neighbours beside them are set. With
            // left, up and up-left all set, that corner adds three rows.
            if (copyAry[y1, x1] == 1)
            {
                xjol = 1;
                touchyAry[anum, 0] = y1;
                touchyAry[anum, 1] = x1;
                touchyAry[anum, 2] = 5;
                anum += 1;
            }
            if (copyAry[y1, x2] == 1)
            {
                xjor = 1;
                touchyAry[anum, 0] = y1;
                touchyAry[anum, 1] = x2;
                touchyAry[anum, 2] = 6;
                anum += 1;
            }
            if (copyAry[y2, x1] == 1)
            {
                xjot = 1;
                touchyAry[anum, 0] = y2;
                touchyAry[anum, 1] = x1;
                touchyAry[anum, 2] = 7;
                anum += 1;
            }
            if (copyAry[y2, x2] == 1)
            {
                xjob = 1;
                touchyAry[anum, 0] = y2;
                touchyAry[anum, 1] = x2;
                touchyAry[anum, 2] = 8;
                anum += 1;
            }
            touchy = xcl + xcr + xct + xcb + xjol + xjor + xjot + xjob;
            // With two or more touching pixels, each one is classified. With zero or one, the
            // diagonal fallback in the else branch runs instead and always returns.
            if (touchy > 1)
            {
                // touchy equals anum here, so the loop visits exactly the rows that were filled.
                for (int j = 0; j < touchy; j++)
                {
                    // These are the coordinates of the neighbour being classified. The offsets
                    // below are recentred on it, so the probes reach two cells from the current
                    // pixel.
                    int neighbourY = touchyAry[j, 0];
                    int neighbourX = touchyAry[j, 1];
                    x1 = neighbourX - 1;
                    x2 = neighbourX + 1;
                    y1 = neighbourY - 1;
                    y2 = neighbourY + 1;
                    // sc counts how many of the three probed cells are not 1. A value of 0 means
                    // all three are set and 3 means none are, and the count alone selects the
                    // flag.
                    int sc = 0;
                    switch (touchyAry[j, 2])
                    {
                        // Code 1 is the left neighbour, probed above, further left and below. On a
                        // plain horizontal run only the further-left cell is 1, so sc = 2 and
                        // hasLb is set, which later steps xpos left by one.
                        case 1:
                            if (copyAry[y1, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x1] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[y2, neighbourX] != 1)
                            {
                                sc++;
                            }
                            switch (sc)
                            {
                                case 0:
                                    hasTl = 1;
                                    break;
                                case 1:
                                    hasLt = 1;
                                    break;
                                case 2:
                                    hasLb = 1;
                                    break;
                                case 3:
                                    hasBl = 1;
                                    break;
                            }
                            break;
                        // Code 2 is the right neighbour, probed above, further right and below. A
                        // plain horizontal run gives sc = 2 here too, which sets hasRb and later
                        // steps right.
                        case 2:
                            if (copyAry[y1, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x2] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[y2, neighbourX] != 1)
                            {
                                sc++;
                            }
                            switch (sc)
                            {
                                case 0:
                                    hasTr = 1;
                                    break;
                                case 1:
                                    hasRt = 1;
                                    break;
                                case 2:
                                    hasRb = 1;
                                    break;
                                case 3:
                                    // In this case a right neighbour with no straight continuation
                                    // still counts as hasRb if any of its diagonal cells is set.
                                    // hasBr is set as well.
                                    if ((copyAry[y1, x1] == 1) || (copyAry[y1, x2] == 1) || (copyAry[y2, x1] == 1) || ((copyAry[y2, x2] == 1)))
                                    {
                                        hasRb = 1;
                                    }
                                    hasBr = 1;
                                    break;
                            }
                            break;
                        // Code 3 is the upper neighbour, probed above, left and right. On a
                        // vertical line only the cell above is 1, so sc = 2 and hasTt is set. With
                        // nothing around it, sc = 3 and hasBot is set.
                        case 3:
                            if (copyAry[y1, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x1] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x2] != 1)
                            {
                                sc++;
                            }
                            switch (sc)
                            {
                                case 0:
                                    hasTb = 1;
                                    break;
                                case 1:
                                    hasBt = 1;
                                    break;
                                case 2:
                                    hasTt = 1;
                                    break;
                                case 3:
                                    hasBot = 1;
                                    break;
                            }
                            break;
                        // Code 4 is the lower neighbour, probed below, left and right. A vertical
                        // line going down gives sc = 2 and hasLl, which leads to the downward
                        // step.
                        case 4:
                            if (copyAry[y2, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x1] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x2] != 1)
                            {
                                sc++;
                            }
                            switch (sc)
                            {
                                case 0:
                                    hasBb = 1;
                                    break;
                                case 1:
                                    hasRr = 1;
                                    break;
                                case 2:
                                    hasLl = 1;
                                    break;
                                case 3:
                                    hasRl = 1;
                                    break;
                            }
                            break;
                        // Every diagonal case (5 to 8) tests the same three cells, below, left and
                        // right of that diagonal pixel, whichever corner it sits in. Only the flag
                        // names differ.
                        case 5:
                            if (copyAry[y2, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x1] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x2] != 1)
                            {
                                sc++;
                            }
                            // For the up-left diagonal, sc = 2 sets hasLbs, which can move the
                            // tracer onto it. sc = 1 sets hasLts, which is used by the
                            // lower-priority group of the decision chain.
                            switch (sc)
                            {
                                case 0:
                                    hasTls = 1;
                                    break;
                                case 1:
                                    hasLts = 1;
                                    break;
                                case 2:
                                    hasLbs = 1;
                                    break;
                                case 3:
                                    hasBls = 1;
                                    break;
                            }
                            break;
                        case 6:
                            if (copyAry[y2, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x1] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x2] != 1)
                            {
                                sc++;
                            }
                            // For the up-right diagonal, sc = 2 gives hasRbs and sc = 1 gives
                            // hasRts.
                            switch (sc)
                            {
                                case 0:
                                    hasTrs = 1;
                                    break;
                                case 1:
                                    hasRts = 1;
                                    break;
                                case 2:
                                    hasRbs = 1;
                                    break;
                                case 3:
                                    hasBrs = 1;
                                    break;
                            }
                            break;
                        case 7:
                            if (copyAry[y2, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x1] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x2] != 1)
                            {
                                sc++;
                            }
                            // For the down-left diagonal, sc = 2 gives hasLls and sc = 1 gives
                            // hasBts.
                            switch (sc)
                            {
                                case 0:
                                    hasTts = 1;
                                    break;
                                case 1:
                                    hasBts = 1;
                                    break;
                                case 2:
                                    hasLls = 1;
                                    break;
                                case 3:
                                    hasRls = 1;
                                    break;
                            }
                            break;
                        case 8:
                            if (copyAry[y2, neighbourX] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x1] != 1)
                            {
                                sc++;
                            }
                            if (copyAry[neighbourY, x2] != 1)
                            {
                                sc++;
                            }
                            // For the down-right diagonal, sc = 2 gives hasLrs and sc = 1 gives
                            // hasTbs.
                            switch (sc)
                            {
                                case 0:
                                    hasBbs = 1;
                                    break;
                                case 1:
                                    hasTbs = 1;
                                    break;
                                case 2:
                                    hasLrs = 1;
                                    break;
                                case 3:
                                    hasRrs = 1;
                                    break;
                            }
                            break;
                    }
                }
            }
            else
            {
                // This fallback runs for a lone or isolated pixel. It takes a diagonal neighbour
                // only if a cell next to that diagonal holds a value above 1. The order is
                // down-left, up-left, down-right, then up-right.
                if ((copyAry[y2, x1] == 1) && ((copyAry[y2, x1 - 1] > 1) || (copyAry[y2 + 1, x1] > 1) || (copyAry[y2, Common.xpos] > 1)))
                {
                    Common.xpos = x1;
                    Common.ypos = y2;
                    Common.wheretonextskip = 2;
                    return;
                }
                else if ((copyAry[y1, x1] == 1) && ((copyAry[y1, x1 - 1] > 1) || (copyAry[y1 - 1, x1] > 1) || (copyAry[y1, Common.xpos] > 1)))
                {
                    Common.xpos = x1;
                    Common.ypos = y1;
                    Common.wheretonextskip = 2;
                    return;
                }
                else if ((copyAry[y2, x2] == 1) && ((copyAry[y2, x2 + 1] > 1) || (copyAry[y2 + 1, x2] > 1) || (copyAry[y2, Common.xpos] > 1)))
                {
                    Common.xpos = x2;
                    Common.ypos = y2;
                    Common.wheretonextskip = 2;
                    return;
                }
                else if ((copyAry[y1, x2] == 1) && ((copyAry[y1, x2 + 1] > 1) || (copyAry[y1 - 1, x2] > 1) || (copyAry[y1, Common.xpos] > 1)))
                {
                    // In the up-right case there is no move when the right neighbour is set and
                    // the cell below it is 0. There is also no move when both the cell above and
                    // the cell to the right are set. Both paths reach the final return.
                    if ((copyAry[Common.ypos, x2] == 1) && (copyAry[y2, x2] == 0))
                    {
                        return;
                    }
                    else if ((copyAry[y1, Common.xpos] == 1) && (copyAry[Common.ypos, x2] == 1))
                    {

                    }
                    else
                    {
                        Common.xpos = x2;
                        Common.ypos = y1;
                        Common.wheretonextskip = 2;
                        return;
                    }

                }
                // Execution gets here when no diagonal qualified or when the up-right case
                // declined. Position and wheretonextskip stay unchanged, and a single straight
                // neighbour is not taken on this path.
                return;
            }

            // Restores the offsets around the current pixel, because the classification loop
            // overwrote them.
            x1 = Common.xpos - 1;
            x2 = Common.xpos + 1;
            y1 = Common.ypos - 1;
            y2 = Common.ypos + 1;
            // An upward step when hasBot and hasLb are both set takes priority over every other
            // rule.
            if ((hasBot == 1) && (hasLb == 1))
            {
                // hasBot means the upper neighbour has no 1 above or beside it. Combined with a
                // left run (hasLb), the step goes up onto that neighbour rather than left.
                Common.ypos -= 1;
                Common.wheretonextskip = 2;
            }
            else if ((hasLb == 1) || (hasRb == 1) || (hasTt == 1) || (hasLl == 1) || (hasLbs == 1) || (hasRbs == 1) || (hasLls == 1) || (hasLrs == 1))
            {
                // This group is entered when any count-2 flag is set, and inside it the first
                // matching flag in this order wins. If none matches, for example hasTt with a
                // nonzero finishedTrigger and no other flag, the method ends without moving.
                if (hasLb == 1)
                {
                    // hasLb means the left neighbour continues straight left, so the step is one
                    // column left. It takes precedence over every other flag in this group.
                    Common.xpos -= 1;
                    Common.wheretonextskip = 2;
                }
                else if (hasRb == 1)
                {
                    // hasRb is reached only when hasLb is unset. It steps one column right.
                    Common.xpos += 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasTt == 1) && (finishedTrigger == 0))
                {
                    // On a vertical line going up that also has a horizontal neighbour set, the
                    // side whose lower diagonal is empty is preferred, checking left before right.
                    if ((copyAry[Common.ypos, x1] == 1) || (copyAry[Common.ypos, x2] == 1))
                    {
                        // A cell above 1 two rows up makes the tracer step straight up instead of
                        // sideways.
                        if ((copyAry[y2, x1] == 0) && (copyAry[Common.ypos, x1] == 1))
                        {
                            if ((copyAry[y1 - 1, Common.xpos] > 1))
                            {
                                Common.ypos = y1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                // For example, with the left neighbour at 1, the cell below-left
                                // at 0 and (ypos - 2, xpos) not above 1, the tracer steps left
                                // rather than up.
                                Common.xpos = x1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                        else if ((copyAry[y2, x2] == 0) && (copyAry[Common.ypos, x2] == 1))
                        {
                            if ((copyAry[y1 - 1, Common.xpos] > 1))
                            {
                                Common.ypos = y1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                Common.xpos = x2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                    }
                    // No horizontal side qualified, so the tracer follows the vertical line up one
                    // row.
                    Common.ypos -= 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasLl == 1) && (finishedTrigger == 0))
                {
                    // This is the downward version of the hasTt case. A side qualifies when its
                    // upper diagonal is 0, and a value above 1 at (ypos + 2, xpos) sends the
                    // tracer down instead of sideways.
                    if ((copyAry[Common.ypos, x1] == 1) || (copyAry[Common.ypos, x2] == 1))
                    {
                        if ((copyAry[y1, x1] == 0) && (copyAry[Common.ypos, x1] == 1))
                        {
                            if ((copyAry[y2 + 1, Common.xpos] > 1))
                            {
                                Common.ypos = y2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                Common.xpos = x1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                        else if ((copyAry[y1, x2] == 0) && (copyAry[Common.ypos, x2] == 1))
                        {
                            // This branch tests two rows below, as the branch above does. Both
                            // branches move down when that test succeeds.
                            if ((copyAry[y2 + 1, Common.xpos] > 1))
                            {
                                Common.ypos = y2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                Common.xpos = x2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                    }
                    // With no qualifying side, the tracer steps down one row.
                    Common.ypos += 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasLbs == 1) && (hasLt != 1) && (hasRt != 1) && (hasBt != 1) && (hasRr != 1) && (finishedTrigger == 0))
                {
                    // hasLbs moves onto the up-left diagonal, but only while no straight neighbour
                    // was classified with a count of 1 (hasLt, hasRt, hasBt and hasRr all unset).
                    Common.xpos = x1;
                    Common.ypos = y1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasRbs == 1) && (hasLt != 1) && (hasRt != 1) && (hasBt != 1) && (hasRr != 1) && (finishedTrigger == 0))
                {
                    // The same rule applies to the up-right diagonal. This branch is reached only
                    // when the hasLbs branch did not apply.
                    Common.xpos = x2;
                    Common.ypos = y1;
                    Common.wheretonextskip = 2;
                }
                else
                {
                    // The down-left diagonal is taken at once when the cell two rows straight
                    // below the current pixel is 0. Otherwise the same four count-1 straight flags
                    // must all be unset.
                    if ((hasLls == 1) && (finishedTrigger == 0))
                    {
                        if (copyAry[y2 + 1, Common.xpos] == 0)
                        {
                            Common.xpos = x1;
                            Common.ypos = y2;
                            Common.wheretonextskip = 2;
                            return;
                        }
                        else if ((hasLt != 1) && (hasRt != 1) && (hasBt != 1) && (hasRr != 1))
                        {
                            Common.xpos = x1;
                            Common.ypos = y2;
                            Common.wheretonextskip = 2;
                            return;
                        }
                    }
                    // Unlike hasLls, this does not return. Nothing follows it, however, so the
                    // result is the same.
                    if ((hasLrs == 1) && (finishedTrigger == 0))
                    {
                        if ((hasLt != 1) && (hasRt != 1) && (hasBt != 1) && (hasRr != 1))
                        {
                            Common.xpos = x2;
                            Common.ypos = y2;
                            Common.wheretonextskip = 2;
                        }
                    }
                }
            }
            else if ((hasLt == 1) || (hasRt == 1) || (hasBt == 1) || (hasRr == 1) || (hasLts == 1) || (hasRts == 1) || (hasBts == 1) || ((hasTbs == 1) && (finishedTrigger == 0)))
            {
                // This group is reached only when no count-2 flag is set, and the first count-1
                // flag in this order decides. hasLt steps left and hasRt steps right with no
                // further checks.
                if (hasLt == 1)
                {
                    Common.xpos -= 1;
                    Common.wheretonextskip = 2;
                }
                else if (hasRt == 1)
                {
                    Common.xpos += 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasBt == 1) && (finishedTrigger == 0))
                {
                    // hasBt follows the hasTt logic. It prefers a horizontal neighbour whose lower
                    // diagonal is 0, steps up instead when (ypos - 2, xpos) is above 1, and
                    // otherwise steps up one row.
                    if ((copyAry[Common.ypos, x1] == 1) || (copyAry[Common.ypos, x2] == 1))
                    {
                        if ((copyAry[y2, x1] == 0) && (copyAry[Common.ypos, x1] == 1))
                        {
                            if (copyAry[y1 - 1, Common.xpos] > 1)
                            {
                                Common.ypos = y1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                Common.xpos = x1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                        else if ((copyAry[y2, x2] == 0) && (copyAry[Common.ypos, x2] == 1))
                        {
                            if (copyAry[y1 - 1, Common.xpos] > 1)
                            {
                                Common.ypos = y1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                Common.xpos = x2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                    }
                    Common.ypos -= 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasRr == 1) && (finishedTrigger == 0))
                {
                    // hasRr follows the hasLl logic. It checks the upper diagonals and the cell
                    // two rows below, and otherwise steps down one row.
                    if ((copyAry[Common.ypos, x1] == 1) || (copyAry[Common.ypos, x2] == 1))
                    {
                        if ((copyAry[y1, x1] == 0) && (copyAry[Common.ypos, x1] == 1))
                        {
                            if (copyAry[y2 + 1, Common.xpos] > 1)
                            {
                                Common.ypos = y2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                Common.xpos = x1;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                        else if ((copyAry[y1, x2] == 0) && (copyAry[Common.ypos, x2] == 1))
                        {
                            if (copyAry[y2 + 1, Common.xpos] > 1)
                            {
                                Common.ypos = y2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                            else
                            {
                                Common.xpos = x2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                    }
                    Common.ypos += 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasLts == 1) && (copyAry[y1, Common.xpos] != 1) && (copyAry[y2, Common.xpos] != 1) && (finishedTrigger == 0))
                {
                    // The diagonal count-1 flags move onto their diagonal only when neither the
                    // cell straight above nor the cell straight below the current pixel is 1. The
                    // order is up-left, up-right, down-left, down-right.
                    Common.xpos = x1;
                    Common.ypos = y1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasRts == 1) && (copyAry[y1, Common.xpos] != 1) && (copyAry[y2, Common.xpos] != 1) && (finishedTrigger == 0))
                {
                    Common.xpos = x2;
                    Common.ypos = y1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasBts == 1) && (copyAry[y1, Common.xpos] != 1) && (copyAry[y2, Common.xpos] != 1) && (finishedTrigger == 0))
                {
                    Common.xpos = x1;
                    Common.ypos = y2;
                    Common.wheretonextskip = 2;
                }
                else if ((hasTbs == 1) && (copyAry[y1, Common.xpos] != 1) && (copyAry[y2, Common.xpos] != 1) && (finishedTrigger == 0))
                {
                    // This is the last option. When it also fails, the method ends with position
                    // and wheretonextskip unchanged.
                    Common.xpos = x2;
                    Common.ypos = y2;
                    Common.wheretonextskip = 2;
                }
            }
        }
    }
}
