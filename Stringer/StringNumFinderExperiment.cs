using System;

namespace Stringer
{
    class StringNumFinderExperiment
    {
        /// <summary>
        /// Splits totalPanels into strings of two adjacent lengths. Row 0 holds the two lengths and
        /// row 1 holds how many strings have each. The string count is always stringCount, which is
        /// totalPanels / numPanels rounded up.
        /// </summary>
        public static int[,] stringer(int numPanels, int totalPanels)
        {
            int longLength = numPanels;
            int shortLength = numPanels - 1;
            int shorterLength = numPanels - 2;
            // Example: numPanels 10 and totalPanels 47 give 5 strings. Two of length 10 plus three
            // of length 9 make 47, so the result is {{10,9},{2,3}}.
            int stringCount = (int)Math.Ceiling(totalPanels / (double)numPanels);
            int[,] split = new int[2, 2];

            bool splitFound = false;

            // The loop does not stop at the first match, so when several splits fit, the last one
            // (the one with the most long strings) is kept. If nothing fits, the array stays all
            // zeros.
            for (int i = 0; i <= stringCount; i++)
            {
                int longPanels = i * longLength;
                int shortPanels = (stringCount - i) * shortLength;
                if (longPanels + shortPanels == totalPanels)
                {
                    split[0, 0] = longLength;
                    split[0, 1] = shortLength;
                    split[1, 0] = i;
                    split[1, 1] = stringCount - i;
                    splitFound = true;
                }
            }
            if (!splitFound)
            {
                // The fallback keeps the same string count but shortens both lengths by one. This
                // second loop never sets splitFound.
                for (int i = 0; i <= stringCount; i++)
                {
                    int longPanels = i * shortLength;
                    int shortPanels = (stringCount - i) * shorterLength;
                    if (longPanels + shortPanels == totalPanels)
                    {
                        split[0, 0] = shortLength;
                        split[0, 1] = shorterLength;
                        split[1, 0] = i;
                        split[1, 1] = stringCount - i;
                    }
                }
            }
            return split;
        }
    }
}
