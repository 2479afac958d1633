/*
 * Chooses the next grid cell for the walker held in cv by looking at its eight neighbours in
 * copyAry. A cell holding 1 is a candidate, and any other value counts as taken. Each candidate
 * neighbour is recorded with a type code and then classified by how many of three cells beyond it
 * are taken: one taken sets a single flag, two set a double flag, and there are extra cases for
 * the right and above neighbours. Double flags are tried before single ones and straight moves
 * before diagonal ones. With at most one candidate, the code instead looks for a diagonal
 * candidate next to a cell holding more than 1. A chosen move rewrites cv.xpos and cv.ypos and
 * sets cv.wheretonextskip to 2; when nothing qualifies, the method returns and cv is left as it
 * was.
 */
namespace Stringer
{
    class StickyStringDiag
    {
        /// <summary>
        /// Works in stages that may each return early: the stringValue shortcut, collecting
        /// candidates, then either classifying them when there are two or more or trying corner
        /// moves when there is at most one, and finally picking a move by flag priority. Indexes
        /// reach up to two cells from cv, for example ypos-2 or xpos+2, so cv must sit at least two
        /// cells inside copyAry's edges or an IndexOutOfRangeException is thrown.
        /// </summary>
        public static void stickyStringDiag(int[,] copyAry, int finishedTrigger, CommonValues cv)
        {
            // These start around cv but are overwritten inside the classification loop to surround
            // each neighbour in turn, so they are recomputed from cv before the final decisions;
            // the branch for at most one candidate relies on them still holding cv's own
            // surroundings.
            int boundaryLeftPos = cv.xpos - 1, boundaryRightPos = cv.xpos + 1, boundaryAbovePos = cv.ypos - 1, boundaryBelowPos = cv.ypos + 1; // positions of boundary
            int rightcount = 0, leftcount = 0, abovecount = 0, belowcount = 0; // initial variable setting for no touching up/down/left/right squares.
            int aboveleftcount = 0, belowleftcount = 0, aboverightcount = 0; // above left, below left, above right squares
            int belowrightcount = 0; // below right square
            // One row per candidate, filled from row 0: column 0 is the row index, column 1 the
            // column index, and column 2 a type code from 1 to 8 in the order left, right, above,
            // below, above left, above right, below left, below right. Eight rows are enough for
            // every neighbour at once.
            int[,] testarry = new int[8,3];
            int testcount = 0;
            // Each kind of neighbour fills at most one slot, so these are 0/1 markers, and one
            // neighbour sets at most one of its single or double flags.
            int lcount = 0, rcount = 0, acount = 0, bcount = 0, alcount = 0, arcount = 0, blcount = 0, brcount = 0; // neighbour with 1 of its outer squares not free
            int l2count = 0, r2count = 0, a2count = 0, b2count = 0, al2count = 0, ar2count = 0, bl2count = 0, br2count = 0; // neighbour with 2 of its outer squares not free
            // Set only by the above neighbour when all three of its outer cells are taken; it is
            // read only together with l2count.
            int a3count = 0; // square above with all 3 outer squares not free

            // With stringValue 2, a free left cell wins, then a free right cell, before any
            // neighbour is recorded; so when both are free, the move is always left.
            if (cv.stringValue == 2)
            {
                if (copyAry[cv.ypos, boundaryLeftPos] == 1) { cv.xpos = boundaryLeftPos; cv.wheretonextskip = 2; return; } // left
                if (copyAry[cv.ypos, boundaryRightPos] == 1) { cv.xpos = boundaryRightPos; cv.wheretonextskip = 2; return; } // right
                // if it's the else case, we just go below as normal.
            }
            // This places the straight and diagonal neighbours in testarry
            if (copyAry[cv.ypos, boundaryLeftPos] == 1) { leftcount = 1; testarry[testcount, 0] = cv.ypos; testarry[testcount, 1] = boundaryLeftPos; testarry[testcount, 2] = 1; testcount = testcount + 1; } // left
            if (copyAry[cv.ypos, boundaryRightPos] == 1) { rightcount = 1; testarry[testcount, 0] = cv.ypos; testarry[testcount, 1] = boundaryRightPos; testarry[testcount, 2] = 2; testcount = testcount + 1; } // right
            if (copyAry[boundaryAbovePos, cv.xpos] == 1) { abovecount = 1; testarry[testcount, 0] = boundaryAbovePos; testarry[testcount, 1] = cv.xpos; testarry[testcount, 2] = 3; testcount = testcount + 1; }// above
            if (copyAry[boundaryBelowPos, cv.xpos] == 1) { belowcount = 1; testarry[testcount, 0] = boundaryBelowPos; testarry[testcount, 1] = cv.xpos; testarry[testcount, 2] = 4; testcount = testcount + 1; } // below
            // The corner squares
            if (copyAry[boundaryAbovePos, boundaryLeftPos] == 1) { aboveleftcount = 1; testarry[testcount, 0] = boundaryAbovePos; testarry[testcount, 1] = boundaryLeftPos; testarry[testcount, 2] = 5; testcount = testcount + 1; }
            if (copyAry[boundaryAbovePos, boundaryRightPos] == 1) { aboverightcount = 1; testarry[testcount, 0] = boundaryAbovePos; testarry[testcount, 1] = boundaryRightPos; testarry[testcount, 2] = 6; testcount = testcount + 1; }
            if (copyAry[boundaryBelowPos, boundaryLeftPos] == 1) { belowleftcount = 1; testarry[testcount, 0] = boundaryBelowPos; testarry[testcount, 1] = boundaryLeftPos; testarry[testcount, 2] = 7; testcount = testcount + 1; }
            if (copyAry[boundaryBelowPos, boundaryRightPos] == 1) { belowrightcount = 1; testarry[testcount, 0] = boundaryBelowPos; testarry[testcount, 1] = boundaryRightPos; testarry[testcount, 2] = 8; testcount = testcount + 1; }
            // Ranges from 0 to 8 and equals testcount at this point, which is why the loop below
            // can run up to total.
            int total = leftcount + rightcount + abovecount + belowcount + aboveleftcount + aboverightcount + belowleftcount + belowrightcount; //total # of neighbours

            // For each neighbour we set the new boundaries around it and count its outer squares that aren't free.
            if (total > 1)
            {
                // Worked case: candidates at left (y, x-1) and above (y-1, x) give total 2, stored
                // in rows 0 and 1 with codes 1 and 3; each is classified on its own and may set
                // its own flag.
                for (int k = 0; k < total; k++)
                {
                    int placeholdery = testarry[k, 0]; int placeholderx = testarry[k, 1];
                    // The boundaries now surround the neighbour, not cv, so each case reads cells
                    // one step further out.
                    boundaryLeftPos = placeholderx - 1; boundaryRightPos = placeholderx + 1; boundaryAbovePos = placeholdery - 1; boundaryBelowPos = placeholdery + 1;
                    int subcount = 0;

                    switch (testarry[k, 2]) // testarry[k,2] is the type of square we have.
                    {
                        case 1: // left
                            {
                                // Example: with cv at row 5, column 4, the left neighbour (5,3)
                                // checks (4,3), (5,2) and (6,3); if (4,3) and (6,3) are not 1 but
                                // (5,2) is, subcount is 2 and l2count is set.
                                if (copyAry[boundaryAbovePos, placeholderx] != 1) { subcount = subcount + 1; } // above?
                                if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                                if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; }  // below
                                // A neighbour with none or all three of its outer cells taken sets
                                // no flag here.
                                if (subcount == 0 || subcount == 3) { } // 0 or all 3 squares taken are skipped.
                                else if (subcount == 1) { lcount = 1; }
                                else if (subcount == 2) { l2count = 1; }
                                break;
                            }
                        case 2: // right
                            {
                                if (copyAry[boundaryAbovePos, placeholderx] != 1) { subcount = subcount + 1; } // above?
                                if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right?
                                if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; }  // below
                                // Unlike the left case, all three taken still sets r2count when
                                // any diagonal cell around the right neighbour holds 1; those
                                // diagonals include cv's own above and below cells.
                                if (subcount == 0) { }
                                else if (subcount == 1) { rcount = 1; }
                                else if (subcount == 2) { r2count = 1; }
                                else if (subcount == 3)
                                {
                                    // all 3 taken, but one of its corner squares is still free
                                    if (copyAry[boundaryAbovePos, boundaryLeftPos] == 1 || copyAry[boundaryAbovePos, boundaryRightPos] == 1 || copyAry[boundaryBelowPos, boundaryLeftPos] == 1 || copyAry[boundaryBelowPos, boundaryRightPos] == 1)
                                    { r2count = 1; }
                                }
                                break;
                            }
                        case 3: // above
                            {
                                if (copyAry[boundaryAbovePos, placeholderx] != 1) { subcount = subcount + 1; } // above?
                                if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                                if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                                // All three taken is kept as a3count rather than dropped; it is
                                // only used with l2count after the loop.
                                if (subcount == 0) { }
                                else if (subcount == 1) { acount = 1; }
                                else if (subcount == 2) { a2count = 1; }
                                else if (subcount == 3) { a3count = 1; }
                                break;
                            }
                        case 4: // below
                            {
                                // Mirrors the above case, but here all three taken sets no flag.
                                if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; } // below?
                                if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                                if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                                if (subcount == 0 || subcount == 3) { }
                                else if (subcount == 1) { bcount = 1; }
                                else if (subcount == 2) { b2count = 1; }
                                break;
                            }
                        case 5: // above left
                            {
                                // Every diagonal case checks the same three cells relative to its
                                // own position: below, left and right. For above left at (y-1,
                                // x-1), these are (y, x-1), (y-1, x-2) and (y-1, x), two of which
                                // are cv's own left and above cells.
                                if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; } // below?
                                if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                                if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                                if (subcount == 0 || subcount == 3) { }
                                else if (subcount == 1) { alcount = 1; }
                                else if (subcount == 2) { al2count = 1; }
                                break;
                            }
                        case 6: // above right
                            {
                                // For above right at (y-1, x+1), the cells checked are (y, x+1),
                                // (y-1, x) and (y-1, x+2), so cv's right and above cells count
                                // here.
                                if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; } // below?
                                if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                                if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                                if (subcount == 0 || subcount == 3) { }
                                else if (subcount == 1) { arcount = 1; }
                                else if (subcount == 2) { ar2count = 1; }
                                break;
                            }
                        case 7: // below left
                            {
                                // For below left at (y+1, x-1), the cells checked are (y+2, x-1),
                                // (y+1, x-2) and (y+1, x), the last being cv's below cell.
                                if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; } // below?
                                if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                                if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                                if (subcount == 0 || subcount == 3) { }
                                else if (subcount == 1) { blcount = 1; }
                                else if (subcount == 2) { bl2count = 1; }
                                break;
                            }
                        case 8: // below right
                            {
                                // For below right at (y+1, x+1), the cells checked are (y+2, x+1),
                                // (y+1, x) and (y+1, x+2).
                                if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; } // below?
                                if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                                if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                                if (subcount == 0 || subcount == 3) { }
                                else if (subcount == 1) { brcount = 1; }
                                else if (subcount == 2) { br2count = 1; }
                                break;
                            }
                    }
                }
            }
            else
            {
                // At most one neighbour: skip to a free corner square that touches a taken square.
                if (copyAry[boundaryBelowPos, boundaryLeftPos] == 1)
                {
                    // Runs only with at most one candidate. Corners are tried in the order below
                    // left, above left, below right, above right. A corner holding 1 is taken when
                    // one of three cells around it holds more than 1; for below left at (y+1,
                    // x-1), these are (y+1, x-2), (y+2, x-1) and (y+1, x).
                    if (copyAry[boundaryBelowPos, boundaryLeftPos - 1] > 1 || copyAry[boundaryBelowPos + 1, boundaryLeftPos] > 1 || copyAry[boundaryBelowPos, cv.xpos] > 1)
                    { cv.xpos = boundaryLeftPos; cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return; }
                }
                if (copyAry[boundaryAbovePos, boundaryLeftPos] == 1)
                {
                    if (copyAry[boundaryAbovePos, boundaryLeftPos - 1] > 1 || copyAry[boundaryAbovePos - 1, boundaryLeftPos] > 1 || copyAry[boundaryAbovePos, cv.xpos] > 1)
                    { cv.xpos = boundaryLeftPos; cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return; }
                }
                if (copyAry[boundaryBelowPos, boundaryRightPos] == 1)
                {
                    if (copyAry[boundaryBelowPos, boundaryRightPos + 1] > 1 || copyAry[boundaryBelowPos + 1, boundaryRightPos] > 1 || copyAry[boundaryBelowPos, cv.xpos] > 1)
                    { cv.xpos = boundaryRightPos; cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return; }
                }
                // The above-right corner must pass two further checks after its three-cell test.
                if (copyAry[boundaryAbovePos, boundaryRightPos] == 1)
                {
                    if (copyAry[boundaryAbovePos, boundaryRightPos + 1] > 1 || copyAry[boundaryAbovePos - 1, boundaryRightPos] > 1 || copyAry[boundaryAbovePos, cv.xpos] > 1)
                    {
                        // A free right cell with a below-right value of exactly 0 ends the method
                        // with no move, even though this corner qualified.
                        if (copyAry[cv.ypos, boundaryRightPos] == 1 && copyAry[boundaryBelowPos, boundaryRightPos] == 0) { return; }
                        // Otherwise the move needs the above cell or the right cell to differ from
                        // 1, so both being 1 leaves cv where it is.
                        if (copyAry[boundaryAbovePos, cv.xpos] != 1 || copyAry[cv.ypos, boundaryRightPos] != 1)
                        { cv.xpos = boundaryRightPos; cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return; }
                    }
                }
                // No corner qualified, so cv keeps its position and wheretonextskip is not
                // touched.
                return;
            }

            // Reset boundaries for the last section
            boundaryLeftPos = cv.xpos - 1; boundaryRightPos = cv.xpos + 1; boundaryAbovePos = cv.ypos - 1; boundaryBelowPos = cv.ypos + 1;

            // Checked before every other flag: when the above neighbour has all three outer cells
            // taken and the left one has two, the move goes up rather than left, and
            // finishedTrigger is not consulted.
            if (a3count == 1 && l2count == 1)
            {
                cv.ypos--;
                cv.wheretonextskip = 2; return;
            }
            // Neighbours with 2 squares taken around them come first.
            if (l2count == 1 || r2count == 1 || a2count == 1 || b2count == 1 || al2count == 1 ||
               ar2count == 1 || bl2count == 1 || br2count == 1)
            {
                // Left, then right, are tried first and do not depend on finishedTrigger. If no
                // branch in this double-flag block returns, the single-flag block below is skipped
                // because it is the else branch, and the method ends with no move.
                if (l2count == 1) { cv.xpos--; cv.wheretonextskip = 2; return; } // left
                if (r2count == 1) { cv.xpos++; cv.wheretonextskip = 2; return; } // right

                // Example: with a free left cell (y, x-1) and a below-left cell (y+1, x-1) equal
                // to 0, the move is up if (y-2, x) holds more than 1, otherwise left. The right
                // side works the same way, and any other case moves up.
                if (a2count == 1 && finishedTrigger == 0) // above
                {
                    if (copyAry[cv.ypos, boundaryLeftPos] == 1 || copyAry[cv.ypos, boundaryRightPos] == 1)
                    {
                        if (copyAry[boundaryBelowPos, boundaryLeftPos] == 0 && copyAry[cv.ypos, boundaryLeftPos] == 1)
                        {
                            if (copyAry[boundaryAbovePos - 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return;
                            }
                            cv.xpos = boundaryLeftPos; cv.wheretonextskip = 2; return;
                        }
                        if (copyAry[boundaryBelowPos, boundaryRightPos] == 0 && copyAry[cv.ypos, boundaryRightPos] == 1)
                        {
                            if (copyAry[boundaryAbovePos - 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return;
                            }
                            cv.xpos = boundaryRightPos; cv.wheretonextskip = 2; return;
                        }
                    }

                    cv.ypos--; cv.wheretonextskip = 2; return;
                }
                // Mirrors the above branch with rows swapped: a side move needs the above-left or
                // above-right corner to be 0, and otherwise the move is down.
                if (b2count == 1 && finishedTrigger == 0) // below
                {
                    if (copyAry[cv.ypos, boundaryLeftPos] == 1 || copyAry[cv.ypos, boundaryRightPos] == 1)
                    {
                        if (copyAry[boundaryAbovePos, boundaryLeftPos] == 0 && copyAry[cv.ypos, boundaryLeftPos] == 1)
                        {
                            if (copyAry[boundaryBelowPos + 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return;
                            }
                            cv.xpos = boundaryLeftPos; cv.wheretonextskip = 2; return;
                        }
                        if (copyAry[boundaryAbovePos, boundaryRightPos] == 0 && copyAry[cv.ypos, boundaryRightPos] == 1)
                        {
                            // Like the left branch, this tests the cell two rows down (ypos+2);
                            // the result decides between moving below
                            // and moving right.
                            if (copyAry[boundaryBelowPos + 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return;
                            }
                            cv.xpos = boundaryRightPos; cv.wheretonextskip = 2; return;
                        }
                    }
                    cv.ypos++; cv.wheretonextskip = 2; return;
                }
                // Corner squares are only taken when no straight neighbour has a single taken square.
                if (al2count == 1 && lcount != 1 && rcount != 1 && acount != 1 && bcount != 1 && finishedTrigger == 0) // above left
                {
                    cv.xpos = boundaryLeftPos; cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return;
                }
                if (ar2count == 1 && lcount != 1 && rcount != 1 && acount != 1 && bcount != 1 && finishedTrigger == 0) // above right
                {
                    cv.xpos = boundaryRightPos; cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return;
                }
                // Below left is the exception among the corners: it moves whenever (y+2, x) is
                // exactly 0, and otherwise falls back to the condition that no straight neighbour
                // has a single flag.
                if (bl2count == 1 && finishedTrigger == 0) // below left
                {
                    if (copyAry[cv.ypos + 2, cv.xpos] == 0) { cv.xpos = boundaryLeftPos; cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return; }
                    if (lcount != 1 && rcount != 1 && acount != 1 && bcount != 1) { cv.xpos = boundaryLeftPos; cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return; }
                }
                if (br2count == 1 && finishedTrigger == 0 && lcount != 1 && rcount != 1 && acount != 1 && bcount != 1) // below right
                {
                    cv.xpos = boundaryRightPos; cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return;
                }
            }
            else if (lcount == 1 || rcount == 1 || acount == 1 || bcount == 1 || alcount == 1 || arcount == 1 || blcount == 1 || brcount == 1 && finishedTrigger == 0)
            { // As above.
                // Because && binds tighter than ||, the condition above is a chain of ORs whose
                // last term is brcount == 1 && finishedTrigger == 0; finishedTrigger gates entry
                // only through brcount, and the inner branches check it again except for left and
                // right.
                if (lcount == 1) { cv.xpos = cv.xpos - 1; cv.wheretonextskip = 2; return; } // left
                if (rcount == 1) { cv.xpos = cv.xpos + 1; cv.wheretonextskip = 2; return; } // right

                // Same tie-break as the double-flag above branch, applied to an above neighbour
                // with one taken outer cell.
                if (acount == 1 && finishedTrigger == 0) // above
                {
                    if (copyAry[cv.ypos, boundaryLeftPos] == 1 || copyAry[cv.ypos, boundaryRightPos] == 1)
                    {
                        if (copyAry[boundaryBelowPos, boundaryLeftPos] == 0 && copyAry[cv.ypos, boundaryLeftPos] == 1)
                        {
                            if (copyAry[boundaryAbovePos - 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryAbovePos;
                                cv.wheretonextskip = 2;
                                return;
                            }
                            cv.xpos = boundaryLeftPos; cv.wheretonextskip = 2; return;
                        }
                        if (copyAry[boundaryBelowPos, boundaryRightPos] == 0 && copyAry[cv.ypos, boundaryRightPos] == 1)
                        {
                            if (copyAry[boundaryAbovePos - 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return;
                            }
                            cv.xpos = boundaryRightPos; cv.wheretonextskip = 2; return;
                        }
                    }

                    cv.ypos = cv.ypos - 1; cv.wheretonextskip = 2; return;
                }
                // Same tie-break as the double-flag below branch, using the above-side corners and
                // the cell two rows down.
                if (bcount == 1 && finishedTrigger == 0) // below
                {
                    if (copyAry[cv.ypos, boundaryLeftPos] == 1 || copyAry[cv.ypos, boundaryRightPos] == 1)
                    {
                        if (copyAry[boundaryAbovePos, boundaryLeftPos] == 0 && copyAry[cv.ypos, boundaryLeftPos] == 1)
                        {
                            if (copyAry[boundaryBelowPos + 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return;
                            }
                            cv.xpos = boundaryLeftPos; cv.wheretonextskip = 2; return;
                        }
                        if (copyAry[boundaryAbovePos, boundaryRightPos] == 0 && copyAry[cv.ypos, boundaryRightPos] == 1)
                        {
                            if (copyAry[boundaryBelowPos + 1, cv.xpos] > 1)
                            {
                                cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return;
                            }
                            cv.xpos = boundaryRightPos; cv.wheretonextskip = 2; return;
                        }

                    }
                    cv.ypos = cv.ypos + 1; cv.wheretonextskip = 2; return;
                }
                // Single-flag diagonals are taken only when cv's above and below cells both differ
                // from 1, tried in the order above left, above right, below left, below right; if
                // none applies, the method returns with cv unchanged.
                if (alcount == 1 && copyAry[boundaryAbovePos, cv.xpos] != 1 && copyAry[boundaryBelowPos, cv.xpos] != 1 && finishedTrigger == 0) // above left
                {
                    cv.xpos = boundaryLeftPos; cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return;
                }
                if (arcount == 1 && copyAry[boundaryAbovePos, cv.xpos] != 1 && copyAry[boundaryBelowPos, cv.xpos] != 1 && finishedTrigger == 0) // above right
                {
                    cv.xpos = boundaryRightPos; cv.ypos = boundaryAbovePos; cv.wheretonextskip = 2; return;
                }
                if (blcount == 1 && copyAry[boundaryAbovePos, cv.xpos] != 1 && copyAry[boundaryBelowPos, cv.xpos] != 1 && finishedTrigger == 0) // below left
                {
                    cv.xpos = boundaryLeftPos; cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return;

                }
                if (brcount == 1 && copyAry[boundaryAbovePos, cv.xpos] != 1 && copyAry[boundaryBelowPos, cv.xpos] != 1 && finishedTrigger == 0) // below right
                {
                    cv.xpos = boundaryRightPos; cv.ypos = boundaryBelowPos; cv.wheretonextskip = 2; return;
                }
            }
        }

    }
}
