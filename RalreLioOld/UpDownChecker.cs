/*
 * Moves a shared cursor, Common.xpos and Common.ypos, one row up or down over a grid of 0s and 1s.
 * Diagonal neighbours are tried in the order up-left, up-right, down-left, down-right. The first
 * one that is 1 and has a 0 just beyond it horizontally wins. Otherwise the cursor moves straight
 * up or down onto a 1.
 */
namespace RalreLioOld
{
    class UpDownChecker
    {
        public static void updownChecker(int[,] copyAry)
        { 
                
                // The cursor must sit at least one row and two columns inside the grid, because
                // indexes reach ypos±1 and xpos±2.
                int xpos1 = Common.xpos - 1;
                int xpos2 = Common.xpos + 1; 
                int ypos1 = Common.ypos - 1; 
                int ypos2 = Common.ypos + 1;
                    ypos1 = Common.ypos - 1; ypos2 = Common.ypos + 1;
                    if (copyAry[ypos1, xpos1] == 1)
                    {
                        if (copyAry[ypos1, xpos1 - 1] == 0)
                        {
                            Common.xpos = xpos1;
                            Common.ypos = ypos1;
                            return; 
                        }
                    }
                    if (copyAry[ypos1, xpos2] == 1)
                    {
                        if (copyAry[ypos1, xpos2 + 1] == 0)
                        {
                            Common.xpos = xpos2;
                            Common.ypos = ypos1;
                            return; 
                        }
                    }
                    if (copyAry[ypos2, xpos1] == 1)
                    {
                        if (copyAry[ypos2, xpos1 - 1] == 0)
                        {
                            Common.xpos = xpos1;
                            Common.ypos = ypos2;
                            return; 
                        }
                    }
                    if (copyAry[ypos2, xpos2] == 1)
                    {
                        if (copyAry[ypos2, xpos2 + 1] == 0)
                        {
                            Common.xpos = xpos2;
                            Common.ypos = ypos2;
                            return; 
                        }
                    }
                    // Both vertical checks can fire, and the down check runs second, so a 1 both
                    // above and below leaves the cursor one row down. With no match the position
                    // is unchanged.
                    if (copyAry[ypos1, Common.xpos] == 1)
                    {
                        Common.ypos = ypos1;
                    }
                    if (copyAry[ypos2, Common.xpos] == 1)
                    {
                        Common.ypos = ypos2;
                    }
        }

    }
}
