using System;

namespace Stringer
{
    class StringNumFinderExperiment
    {
        /// <summary>
        /// Splits totalPanels into strings of two adjacent lengths. Row 0 holds the two lengths and
        /// row 1 holds how many strings have each. The string count is always secondclass, which is
        /// totalPanels / numPanels rounded up.
        /// </summary>
        public static int[,] stringer(int numPanels, int totalPanels)
        {
            int str = numPanels;
            int sub = numPanels - 1;
            int subsub = numPanels - 2;
            // Example: numPanels 10 and totalPanels 47 give 5 strings. Two of length 10 plus three
            // of length 9 make 47, so the result is {{10,9},{2,3}}.
            int secondclass = (int)Math.Ceiling((double)totalPanels / (double)numPanels);
            int[,] finisher = new int[2, 2];

            bool flag = false;

            // The loop does not stop at the first match, so when several splits fit, the last one
            // (the one with the most long strings) is kept. If nothing fits, the array stays all
            // zeros.
            for (int i = 0; i <= secondclass; i++)
            {
                int str2 = i * str;
                int sub2 = (secondclass - i) * sub;
                if (str2 + sub2 == totalPanels)
                {
                    finisher[0, 0] = str;
                    finisher[0, 1] = sub;
                    finisher[1, 0] = i;
                    finisher[1, 1] = secondclass - i;
                    flag = true;
                }
            }
            if (!flag)
            {
                // The fallback keeps the same string count but shortens both lengths by one. This
                // second loop never sets flag.
                for (int i = 0; i <= secondclass; i++)
                {
                    int str2 = i * sub;
                    int sub2 = (secondclass - i) * subsub;
                    if (str2 + sub2 == totalPanels)
                    {
                        finisher[0, 0] = sub;
                        finisher[0, 1] = subsub;
                        finisher[1, 0] = i;
                        finisher[1, 1] = secondclass - i;
                    }
                }
            }
            return finisher;
        }
    }
}
