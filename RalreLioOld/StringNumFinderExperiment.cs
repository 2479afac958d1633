/*
 * Splits totalPanels into exactly ceil(totalPanels/numPanels) pieces sized numPanels and
 * numPanels-1, or failing that numPanels-1 and numPanels-2. It returns a 2x2 array whose row 0
 * holds the two sizes and row 1 the count of each.
 */
using System;

namespace RalreLioOld
{
    class StringNumFinderExperiment
    {
        public static int[,] RalreLioOld(int numPanels, int totalPanels)
        {
            int largeSlices = numPanels;
            int mediumSlices = numPanels - 1;
            int smallSlices = numPanels - 2;
            int sum;
            // For numPanels 5 and totalPanels 13 this is 3, and i=1 gives 5+2*4=13, so the result
            // is sizes 5,4 with counts 1,2.
            int totalnum = (int)Math.Ceiling(totalPanels / (double)numPanels);
            int[,] cuttingOptions = new int[2, 2];
            bool optionFound = false;
            for (int i = 0; i <= totalnum; i++)
            {
                int largeCut = i * largeSlices;
                int mediumCut = (totalnum - i) * mediumSlices;
                sum = largeCut + mediumCut;
                // A later match overwrites an earlier one, so the last fitting i is kept; if
                // neither loop fits, all cells stay 0.
                if (sum == totalPanels)
                {
                    cuttingOptions[0, 0] = largeSlices;
                    cuttingOptions[0, 1] = mediumSlices;
                    cuttingOptions[1, 0] = i;
                    cuttingOptions[1, 1] = (totalnum - i);
                    optionFound = true;
                }
            }
            if (!optionFound)
            {
                for (int i = 0; i <= totalnum; i++)
                {
                    int mediumCut = i * mediumSlices;
                    int smallCut = (totalnum - i) * smallSlices;
                    sum = mediumCut + smallCut;
                    if (sum == totalPanels)
                    {
                        cuttingOptions[0, 0] = mediumSlices;
                        cuttingOptions[0, 1] = smallSlices;
                        cuttingOptions[1, 0] = i;
                        cuttingOptions[1, 1] = (totalnum - i);
                    }
                }
            }
            return cuttingOptions;
        }
    }
}
