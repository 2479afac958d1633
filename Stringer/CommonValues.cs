/*
 * Bundles the mutable walk state for one search worker: grid references, current and saved
 * positions, counters and flags that RalreLio.run, DeadEndChecker and DiagChecker read and change.
 * run makes one instance per extreme cell, so each parallel worker changes its own fields. ary1
 * and copySizeAry still point to arrays that all workers share.
 */
namespace Stringer {
	using System;
    using System.Collections.Generic;

    public class CommonValues
    {
        public int[,] ary1;
        public int numPanels;
        public int stringNum;
        public int[] copySizeAry;
        public int[,] copyAry;
        public int[,] lastDcopyAry;
        public int[,] lastDmatrix;
        public int a;
        public int bestupdown;
        public int firstx;
        public int firsty;
        public int lastD;
        public int lastDsumAryCopy;
        public int lastDxpos;
        public int lastDypos;
        public int LRskip;
        public int numPanelsrep;
        public int skipextreme;
        public int strHldrx;
        public int strHldry;
        public int stringValue;
        public int sumAryCopy;
        public int udfinal;
        public int updownoverride;
        public int wheretonextskip;
        public int xpos;
        public int ypos;
        public int updowncounter;

        public void clearAll()
        {
            ary1 = null;
            numPanels = 0;
            stringNum = 0;
            copySizeAry = null;
            copyAry = null;
            lastDcopyAry = null;
            lastDmatrix = null;
            a = 0;
            bestupdown = 0;
            // firstx and firsty go back to -1 rather than 0, the same start values run gives them
            // before a worker records a first cell.
            firstx = -1;
            firsty = -1;
            lastD = 0;
            lastDsumAryCopy = 0;
            lastDxpos = 0;
            lastDypos = 0;
            LRskip = 0;
            numPanelsrep = 0;
            skipextreme = 0;
            strHldrx = 0;
            strHldry = 0;
            stringValue = 0;
            sumAryCopy = 0;
            udfinal = 0;
            updownoverride = 0;
            wheretonextskip = 0;
            xpos = 0;
            ypos = 0;
            updowncounter = 0;
        }

        /// <summary>
        /// run calls this on each worker's own copy of the string-length flags, so one worker's
        /// order leaves the others untouched.
        /// </summary>
        public void Shuffle<T>(IList<T> list) {
            Random randomNum = new Random();
            for (int i = list.Count - 1; i > 0; i--) {
                var swap = randomNum.Next(0,list.Count);
                var tmp = list[swap];
                list[swap] = list[i];
                list[i] = tmp;
            }
        }
    }
}
