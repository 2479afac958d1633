/*
 * Rolls the walk back to the checkpoint saved in cv, or, when lastD is 0, flags the current start
 * to be abandoned.
 */
namespace Stringer
{
    class RunItBack
    {
        public static void runItBack(int numPanelsrep, CommonValues cv)
        {
            if (cv.lastD == 0)
            {
                cv.skipextreme = 1;
                return;
            }
            int specificHolder = cv.lastDcopyAry[cv.lastDypos, cv.lastDxpos];
            // Gives the number of steps to undo: stringValue 17 with 12 at the checkpoint gives 5.
            // If strHldry is only 3, it wraps to numPanelsrep − 2 and strHldrx drops by one.
            int sumAryNum = cv.stringValue - specificHolder;
            if (sumAryNum > cv.strHldry)
            {
                cv.strHldry = numPanelsrep - (sumAryNum - cv.strHldry);
                cv.strHldrx = cv.strHldrx - 1;
            }
            else
            {
                cv.strHldry = cv.strHldry - sumAryNum;
            }
            cv.copyAry = cv.lastDcopyAry;
            // Growth here feeds miniCode's 1.3 cutoff.
            cv.sumAryCopy = cv.sumAryCopy + sumAryNum;
            cv.xpos = cv.lastDxpos;
            cv.ypos = cv.lastDypos;
            cv.updownoverride = 1;
        }
    }
}
