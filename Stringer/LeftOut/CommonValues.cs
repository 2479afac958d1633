/*
 * Holds the mutable walk state that miniCode and the checker routines share through one instance,
 * so a routine such as LeftRightChecker or RunItBack moves the cursor by changing xpos and ypos
 * rather than returning a value. The fields are public, and miniCode resets many of them at the
 * start of each pass and each start cell, so a value left by one walk stays visible until that
 * reset. The instance also owns the Random that Shuffle draws from.
 */
using System;
using System.Collections.Generic;

namespace Stringer
{
    // CommonValues is a class just to hold a lot of values all together instead of passing all the values around constantly
    public class CommonValues
    {
        public int wheretonextskip;
        public int sizeRows;
        public int sizeCols;
        public int stringValue;
        /// <summary>
        /// When this is 0, RunItBack has no checkpoint to return to and flags the current start for
        /// abandonment instead.
        /// </summary>
        public int lastD;
        public int updownoverride;
        public int skipextreme;
        public int topifup;
        public int bottomifwillbeup;
        public int njump;
        public int njump2;
        public int sjump;
        public int sjump2;
        public int wjump;
        public int wjump2;
        public int ejump;
        public int ejump2;
        public int neleft;
        public int nwright;
        public int nwwleft;
        public int neright;
        public int nnleft;
        public int nneright;
        public int nnnleft;
        public int nnnright;
        public int seleft;
        public int swright;
        public int ssright;
        public int seright;
        public int ssleft;
        public int sseleft;
        public int sssleft;
        public int sssright;
        public int wnup;
        public int wndown;
        public int wwnup;
        public int wwndown;
        public int ennup;
        public int enndown;
        public int eennup;
        public int eenndown;
        public int wsup;
        public int wsdown;
        public int wwsup;
        public int wwsdown;
        public int ensup;
        public int endown;
        public int eesup;
        public int eesdown;
        public int iendown;
        public int iesup;
        public int iesdown;
        public int iensup;
        public int iiendown;
        public int iiensup;
        public int iwdown;
        public int iwsup;
        public int iwsdown;
        public int iwnup;
        public int iiwdown;
        public int iiwnup;
        public int inup;
        public int insdown;
        public int innup;
        public int inndown;
        public int iisdown;
        public int iinup;
        public int iinndown;
        public int iinsup;
        public int outtadirection;
        public int sumAryCopy;
        public int lastDsumAryCopy;
        public int[] sumary;
        public int[,] copyAry;
        public int[,] lastDcopyAry;
        public int[,] lastDmatrix;
        public int strHldrx;
        public int strHldry;
        /// <summary>
        /// The cursor: xpos is the column and ypos the row, matching the [row, col] indexing every
        /// grid read uses.
        /// </summary>
        public int xpos;
        public int ypos;
        /// <summary>
        /// This is the checkpoint that RunItBack restores, together with lastDcopyAry and lastD.
        /// </summary>
        public int lastDxpos;
        public int lastDypos;
        public int LRskip;
        public int bestupdown;
        public int firstx;
        public int firsty;
        /// <summary>
        /// Rows then columns of the grid, filled by locateExtremes; miniCode's leftover and
        /// jump-cell scans use them as loop bounds.
        /// </summary>
        public int[] copySizeAry = new int[2];
        public List<int[]> goodJH = new List<int[]>();
        private readonly Random random = new Random();
        public int numPanels { get; set; }
        public int numPanelsrep { get; set; }
        /// <summary>
        /// Fisher–Yates shuffle in place: n walks down from Count, and each step swaps list[n] with
        /// a random index k in [0, n]. For three items, slot 2 takes any of 0..2, then slot 1 takes
        /// 0..1. Lists of zero or one item are left unchanged.
        /// </summary>
        public void Shuffle<T>(IList<T> list)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = random.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
    }
}
