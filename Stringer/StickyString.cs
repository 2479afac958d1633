namespace Stringer
{
    /// <summary>
    /// Chooses the next cell when the current cell touches exactly two free straight neighbours. A
    /// free cell holds 1. The method moves by writing cv.xpos or cv.ypos and sets
    /// cv.wheretonextskip to 2; on any other neighbour count it returns with cv unchanged.
    /// </summary>
    class StickyString
    {
        /*
        Class to find a new square when the existing square has multiple neighbouring points.
        */
        public static void stickyString(int[,] copyAry, int finishedTrigger, CommonValues cv)
        {
            // No bounds checks are made, so the current cell must lie at least one cell in from
            // every edge, and the follow-up checks reach two or three cells out.
            int boundaryLeftPos = cv.xpos - 1, boundaryRightPos = cv.xpos + 1, boundaryAbovePos = cv.ypos - 1, boundaryBelowPos = cv.ypos + 1; // positions of boundary
            int rightcount = 0, leftcount = 0, abovecount = 0, belowcount = 0; // initial variable setting for no touching up/down/left/right squares.
            // Rows 1 and 2 hold the neighbours found; row 0 and the last rows stay unused. Columns
            // are y, x and a direction code: 1 left, 2 right, 3 above, 4 below.
            int[,] testarry = new int[5, 3];
            // Starts at 1 so the loop below can read rows 1 and 2. If three neighbours were free
            // the fourth would land in row 4, which still fits, but total would then be 3 and the
            // method returns.
            int testcount = 1;
            int lcount = 0, rcount = 0, acount = 0, bcount = 0; // left/right/above/below neighbour with 1 of its outer squares not free
            int l2count = 0, r2count = 0, a2count = 0, b2count = 0; // left/right/above/below neighbour with 2 of its outer squares not free
            // This places the square up/down left/right neighbours in testarry
            if (copyAry[cv.ypos, boundaryLeftPos] == 1) { leftcount = 1; testarry[testcount, 0] = cv.ypos; testarry[testcount, 1] = boundaryLeftPos; testarry[testcount, 2] = 1; testcount = testcount + 1; } // left
            if (copyAry[cv.ypos, boundaryRightPos] == 1) { rightcount = 1; testarry[testcount, 0] = cv.ypos; testarry[testcount, 1] = boundaryRightPos; testarry[testcount, 2] = 2; testcount = testcount + 1; } // right
            if (copyAry[boundaryAbovePos, cv.xpos] == 1) { abovecount = 1; testarry[testcount, 0] = boundaryAbovePos; testarry[testcount, 1] = cv.xpos; testarry[testcount, 2] = 3; testcount = testcount + 1; }// above
            // testcount is not advanced here because the below neighbour is the last one recorded.
            if (copyAry[boundaryBelowPos, cv.xpos] == 1) { belowcount = 1; testarry[testcount, 0] = boundaryBelowPos; testarry[testcount, 1] = cv.xpos; testarry[testcount, 2] = 4; } // below
            // End of stuff to add up/down/left/right
            int total = leftcount + rightcount + abovecount + belowcount; //total # of up/down/left/right
            // If the total is 2 then we will have to do some checks to see where we go.
            if (total == 2)
            {
                // Only two rows are read, which matches the total == 2 guard below; other totals
                // never reach this loop.
                for (int c = 1; c <= 2; c++)
                {
                    int placeholdery = testarry[c, 0]; int placeholderx = testarry[c, 1];
                    // The boundaries are reused here for the neighbour under test and reset after
                    // the loop.
                    boundaryLeftPos = placeholderx - 1; boundaryRightPos = placeholderx + 1; boundaryAbovePos = placeholdery - 1; boundaryBelowPos = placeholdery + 1;
                    int subcount = 0;
                    // Each case counts the three outer cells of the neighbour that are not free,
                    // leaving out the side that faces the current cell. One blocked cell sets the
                    // 1-flag, two set the 2-flag; zero or three set nothing.
                    switch (testarry[c, 2])
                    {
                        // case 1 is just to the left - it counts the squares around it that aren't free
                        case 1:
                            if (copyAry[boundaryAbovePos, placeholderx] != 1) { subcount = subcount + 1; } // above?
                            if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                            if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; }  // below
                            if (subcount == 0 || subcount == 3) { } // 0 or all 3 squares taken are skipped.
                            else if (subcount == 1) { lcount = 1; }
                            else if (subcount == 2) { l2count = 1; }
                            break;
                        case 2: // same logic as above for case 2 but for the right.
                            if (copyAry[boundaryAbovePos, placeholderx] != 1) { subcount = subcount + 1; } // above?
                            if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right?
                            if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; }  // below
                            if (subcount == 0 || subcount == 3) { }
                            else if (subcount == 1) { rcount = 1; }
                            else if (subcount == 2) { r2count = 1; }
                            break;
                        case 3: // above
                            if (copyAry[boundaryAbovePos, placeholderx] != 1) { subcount = subcount + 1; } // above?
                            if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                            if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                            if (subcount == 0 || subcount == 3) { }
                            else if (subcount == 1) { acount = 1; }
                            else if (subcount == 2) { a2count = 1; }
                            break;
                        case 4: // below
                            if (copyAry[boundaryBelowPos, placeholderx] != 1) { subcount = subcount + 1; } // below?
                            if (copyAry[placeholdery, boundaryLeftPos] != 1) { subcount = subcount + 1; }  // left?
                            if (copyAry[placeholdery, boundaryRightPos] != 1) { subcount = subcount + 1; }  // right
                            if (subcount == 0 || subcount == 3) { }
                            else if (subcount == 1) { bcount = 1; }
                            else if (subcount == 2) { b2count = 1; }
                            break;
                    }
                }
            }
            else
            {
                // With zero, one, three or four free straight neighbours the caller is left to
                // choose the move.
                return; // if total isn't 2, then we don't move anywhere here.
            }
            // The loop moved the boundaries onto the neighbours, so they are recomputed around the
            // current cell before any move is chosen.
            boundaryLeftPos = cv.xpos - 1; boundaryRightPos = cv.xpos + 1; boundaryAbovePos = cv.ypos - 1; boundaryBelowPos = cv.ypos + 1;

            // Neighbours with 2 squares taken around them come first.
            if (l2count == 1 || r2count == 1 || a2count == 1 || b2count == 1)
            {
                // Order sets priority: left, then right, then above, then below. The first
                // matching rule moves one cell and returns.
                if (l2count == 1) { cv.xpos = cv.xpos - 1; cv.wheretonextskip = 2; return; } // left
                if (r2count == 1) { cv.xpos = cv.xpos + 1; cv.wheretonextskip = 2; return; } // right
                // Vertical moves are only made while finishedTrigger is 0; horizontal moves ignore
                // it.
                if (a2count == 1 && finishedTrigger == 0) // above
                {
                    if (copyAry[cv.ypos, boundaryLeftPos] == 1 || copyAry[cv.ypos, boundaryRightPos] == 1)
                    {
                        // Takes the left cell instead of above when the left neighbour has one
                        // blocked cell and the cell two rows above is also free, so the line can
                        // still come back up to it. This reads row ypos-2.
                        if (lcount == 1 && copyAry[boundaryAbovePos - 1, cv.xpos] == 1) { cv.xpos = boundaryLeftPos; cv.wheretonextskip = 2; return; }
                        if (copyAry[cv.ypos, boundaryRightPos] == 1 && rcount == 1 && copyAry[boundaryAbovePos - 1, cv.xpos] == 1)
                        {
                            cv.xpos = boundaryRightPos; cv.wheretonextskip = 2;
                            return;
                        }
                    }
                    // Falls back to the neighbour above when neither side rule applies.
                    cv.ypos = cv.ypos - 1; cv.wheretonextskip = 2; return;
                }

                // The same order as above, looking two rows down (ypos+2) instead of two rows up.
                if (b2count == 1 && finishedTrigger == 0) // below
                {
                    if (copyAry[cv.ypos, boundaryLeftPos] == 1 || copyAry[cv.ypos, boundaryRightPos] == 1)
                    {
                        if (lcount == 1 && copyAry[boundaryBelowPos + 1, cv.xpos] == 1) { cv.xpos = boundaryLeftPos; cv.wheretonextskip = 2; return; }
                        if (copyAry[cv.ypos, boundaryRightPos] == 1 && rcount == 1 && copyAry[boundaryBelowPos + 1, cv.xpos] == 1)
                        {
                            cv.xpos = boundaryRightPos; cv.wheretonextskip = 2;
                            return;
                        }

                    }
                    cv.ypos = cv.ypos + 1; cv.wheretonextskip = 2; return;
                }
            }
            else
            {
                // Reached only when no neighbour had two blocked outer cells. If neither neighbour
                // had one either, or finishedTrigger blocks a vertical move, nothing moves.
                if (lcount == 1) { cv.xpos = cv.xpos - 1; cv.wheretonextskip = 2; return; } // left
                if (rcount == 1) { cv.xpos = cv.xpos + 1; cv.wheretonextskip = 2; return; } // right
                if (acount == 1 && finishedTrigger == 0) { cv.ypos = cv.ypos - 1; cv.wheretonextskip = 2; return; } // above
                if (bcount == 1 && finishedTrigger == 0) { cv.ypos = cv.ypos + 1; cv.wheretonextskip = 2; return; } // below
            }
        }
    }
}
