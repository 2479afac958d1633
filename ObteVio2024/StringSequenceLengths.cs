/*
 * Reads a four-number string-length list in one of two ways: as four individual string lengths, or
 * as a compact form [lengthA, lengthB, countA, countB]. IsAmbiguous reports when both readings add
 * up to panelCount. Normalize expands the compact form into one length per string only when the
 * plain reading does not fit.
 */
using System.Collections.Generic;

namespace ObteVio
{
    public static class StringSequenceLengths
    {
        public static bool IsAmbiguous(List<int> sequences, int panelCount)
        {
            if (sequences == null || sequences.Count != 4)
            {
                return false;
            }

            int primaryLength = sequences[0];
            int primaryCount = sequences[1];
            int secondaryLength = sequences[2];
            int secondaryCount = sequences[3];

            // Both readings must equal panelCount: the plain sum of the four numbers, and the
            // weighted sum countA×lengthA + countB×lengthB. [2,2,2,2] with 8 panels is an example.
            // The long casts keep the sums from overflowing int.
            return primaryLength > 0 &&
                primaryCount >= 0 &&
                secondaryLength >= 0 &&
                secondaryCount >= 0 &&
                (long)primaryLength + primaryCount + secondaryLength + secondaryCount == panelCount &&
                (long)secondaryLength * primaryLength + (long)secondaryCount * primaryCount == panelCount;
        }

        public static List<int> Normalize(List<int> sequences, int panelCount, out bool expanded)
        {
            expanded = false;
            if (sequences == null || sequences.Count != 4)
            {
                return sequences;
            }

            int primaryLength = sequences[0];
            int primaryCount = sequences[1];
            int secondaryLength = sequences[2];
            int secondaryCount = sequences[3];

            // A list that is not a valid compact form is returned unchanged, with expanded left
            // false.
            if (primaryLength <= 0 || primaryCount < 0 || secondaryLength < 0 || secondaryCount < 0 ||
                (long)secondaryLength * primaryLength + (long)secondaryCount * primaryCount != panelCount)
            {
                return sequences;
            }

            // When the plain sum also fits, the reading is ambiguous and the list is kept as four
            // string lengths.
            if ((long)primaryLength + primaryCount + secondaryLength + secondaryCount == panelCount)
            {
                return sequences;
            }

            // Example: [6,6,2,2] for 24 panels has plain sum 16 and weighted sum 24, so it becomes
            // [6,6,6,6]. [10,9,1,2] for 28 panels becomes [10,9,9].
            List<int> normalized = new List<int>();
            for (int i = 0; i < secondaryLength; i++)
            {
                normalized.Add(primaryLength);
            }
            for (int i = 0; i < secondaryCount; i++)
            {
                normalized.Add(primaryCount);
            }

            expanded = true;
            return normalized;
        }
    }
}
