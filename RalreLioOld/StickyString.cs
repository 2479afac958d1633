/*
 * Moves a cursor one step along a line of 1-cells in a grid. It steps only when the cursor at
 * Common.ypos, Common.xpos has exactly two orthogonal neighbours equal to 1. For each of those two
 * neighbours it counts how many of that neighbour's other three sides are not 1, and records the
 * result in a flag named by direction and count. Those flags then choose which neighbour to move
 * onto. A move writes the new position back to Common and sets Common.wheretonextskip to 2; when
 * no flag matches, Common is left unchanged.
 */
namespace RalreLioOld
{
    class StickyString
    {
        /// <summary>
        /// copyAry is indexed [row, column], so every read is copyAry[y, x]. There are no bounds
        /// checks. The cursor must sit at least one cell inside the grid, and at least two cells in
        /// from the top and bottom when the hasTt or hasLl branches read two rows away; otherwise
        /// an IndexOutOfRangeException is thrown. A non-zero finishedTrigger blocks the vertical
        /// moves.
        /// </summary>
        public static void stickyString(int[,] copyAry, int finishedTrigger)
        {
            // Coordinates of the four orthogonal neighbours of the cursor.
            int x1 = Common.xpos - 1;
            int x2 = Common.xpos + 1;
            int y1 = Common.ypos - 1;
            int y2 = Common.ypos + 1;
            int xcl = 0;
            int xcr = 0;
            int xct = 0;
            int xcb = 0;
            int touchingNum = 0;
            // Neighbour rows are filled from index 1 and row 0 stays unused. Each row holds y, x
            // and a direction code: 1 is left, 2 is right, 3 is above, 4 is below.
            int[,] touchingAry = new int[5, 3];
            int anum = 1;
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


            // Checks run in the order left, right, above, below, so the two recorded neighbours
            // always appear in that order.
            if (copyAry[Common.ypos, x1] == 1)
            {
                xcl = 1;
                touchingAry[anum, 0] = Common.ypos;
                touchingAry[anum, 1] = x1;
                touchingAry[anum, 2] = 1;
                anum += 1;

            }
            if (copyAry[Common.ypos, x2] == 1)
            {
                xcr = 1;
                touchingAry[anum, 0] = Common.ypos;
                touchingAry[anum, 1] = x2;
                touchingAry[anum, 2] = 2;
                anum += 1;

            }
            if (copyAry[y1, Common.xpos] == 1)
            {
                xct = 1;
                touchingAry[anum, 0] = y1;
                touchingAry[anum, 1] = Common.xpos;
                touchingAry[anum, 2] = 3;
                anum += 1;

            }
            // anum is not advanced here because below is the last direction checked.
            if (copyAry[y2, Common.xpos] == 1)
            {
                xcb = 1;
                touchingAry[anum, 0] = y2;
                touchingAry[anum, 1] = Common.xpos;
                touchingAry[anum, 2] = 4;

            }

            // Each xc flag is 0 or 1, so touchingNum ranges from 0 to 4.
            touchingNum = xcl + xcr + xct + xcb;
            int neighbourY;
            int neighbourX;

            // Only a cell that continues a line in exactly two directions is handled. Dead ends,
            // junctions and isolated cells return through the else branch without moving.
            if (touchingNum == 2)
            {
                for (int j = 1; j <= 2; j++)
                {
                    neighbourY = touchingAry[j, 0];
                    neighbourX = touchingAry[j, 1];
                    x1 = neighbourX - 1;
                    x2 = neighbourX + 1;
                    y1 = neighbourY - 1;
                    y2 = neighbourY + 1;
                    // sc counts the neighbour's sides that are not 1, out of the three sides other
                    // than the one facing the cursor. So 0 means all three are filled and 3 means
                    // the cursor is its only link.
                    int sc = 0;
                    switch (touchingAry[j, 2])
                    {
                        // Left neighbour: checks above, left and below it. Example: cursor (5,5)
                        // with left neighbour (5,4); if only (5,3) is 1, then sc is 2, hasLb is
                        // set, and the cursor later moves to column 4.
                        case 1:
                            if (copyAry[y1, neighbourX] != 1)
                            { sc++; }
                            if (copyAry[neighbourY, x1] != 1)
                            { sc++; }
                            if (copyAry[y2, neighbourX] != 1)
                            { sc++; }
                            // Each direction code has its own flags, so no flag is set twice
                            // during one call.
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
                        case 2:
                            if (copyAry[y1, neighbourX] != 1)
                            { sc++; }
                            if (copyAry[neighbourY, x2] != 1)
                            { sc++; }
                            if (copyAry[y2, neighbourX] != 1)
                            { sc++; }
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
                                    hasBr = 1;
                                    break;
                            }
                            break;
                        // Upper neighbour: checks its top, left and right. Its sc 2 result is
                        // stored in hasTt and its sc 1 result in hasBt.
                        case 3:
                            if (copyAry[y1, neighbourX] != 1)
                            { sc++; }
                            if (copyAry[neighbourY, x1] != 1)
                            { sc++; }
                            if (copyAry[neighbourY, x2] != 1)
                            { sc++; }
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
                        // Lower neighbour: checks its bottom, left and right. Its sc 2 result is
                        // stored in hasLl and its sc 1 result in hasRr.
                        case 4:
                            if (copyAry[y2, neighbourX] != 1)
                            { sc++; }
                            if (copyAry[neighbourY, x1] != 1)
                            { sc++; }
                            if (copyAry[neighbourY, x2] != 1)
                            { sc++; }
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
                    }
                }
            }
            else
            {
                return;
            }
            // The loop overwrote these variables with neighbour coordinates, so they are reset
            // around the cursor before the move checks below.
            x1 = Common.xpos - 1;
            x2 = Common.xpos + 1;
            y1 = Common.ypos - 1;
            y2 = Common.ypos + 1;


            // A neighbour with exactly one further filled side (sc 2) takes priority. The order
            // among those is left, right, up, down.
            if ((hasLb == 1) || (hasRb == 1) || (hasTt == 1) || (hasLl == 1))
            {
                if (hasLb == 1)
                {
                    Common.xpos -= 1;
                    Common.wheretonextskip = 2;
                }
                else if (hasRb == 1)
                {
                    Common.xpos += 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasTt == 1) && (finishedTrigger == 0))
                {
                    // Before moving up, a side neighbour with two further links (hasLt or hasRt)
                    // is preferred, provided the cell two rows above the cursor is also 1.
                    if ((copyAry[Common.ypos, x1] == 1) || (copyAry[Common.ypos, x2] == 1))
                    {
                        // y1 - 1 is Common.ypos - 2.
                        if ((hasLt == 1) && (copyAry[y1 - 1, Common.xpos] == 1))
                        {
                            Common.xpos = x1;
                            Common.wheretonextskip = 2;
                            return;
                        }
                        else
                        {
                            if (copyAry[Common.ypos, x2] == 1)
                            {
                                if ((hasRt == 1) && (copyAry[y1 - 1, Common.xpos] == 1))
                                {
                                    Common.xpos = x2;
                                    Common.wheretonextskip = 2;
                                    return;
                                }
                            }
                        }
                    }
                    // Reached when no sideways preference applied, so the cursor steps onto the
                    // upper neighbour.
                    Common.ypos -= 1;
                    Common.wheretonextskip = 2;

                }
                else if ((hasLl == 1) && (finishedTrigger == 0))
                {
                    // Mirrors the upward branch, but tests the cell two rows below the cursor, at
                    // y2 + 1.
                    if (((copyAry[Common.ypos, x1] == 1) || (copyAry[Common.ypos, x2] == 1)))
                    {
                        if ((hasLt == 1) && (copyAry[y2 + 1, Common.xpos] == 1))
                        {
                            Common.xpos = x1;
                            Common.wheretonextskip = 2;
                            return;
                        }
                        else if (copyAry[Common.ypos, x2] == 1)
                        {
                            if ((hasRt == 1) && (copyAry[y2 + 1, Common.xpos] == 1))
                            {
                                Common.xpos = x2;
                                Common.wheretonextskip = 2;
                                return;
                            }
                        }
                    }

                    // No sideways preference applied, so the cursor steps onto the lower
                    // neighbour.
                    Common.ypos += 1;
                    Common.wheretonextskip = 2;
                }
            }
            else
            {
                // Fallback when no sc 2 flag is set: a neighbour with two further filled sides (sc
                // 1) is chosen, in the order left, right, up, down.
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
                    Common.ypos -= 1;
                    Common.wheretonextskip = 2;
                }
                else if ((hasRr == 1) && (finishedTrigger == 0))
                {
                    Common.ypos += 1;
                    Common.wheretonextskip = 2;
                }
            }
        }
    }
}
