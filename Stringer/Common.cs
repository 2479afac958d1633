/*
 * Provides two static helpers for the stringing search: an in-place list shuffle and a full copy
 * of an int grid.
 */
namespace Stringer
{
    using System;
    using System.Collections.Generic;

    public class Common
    {
        public static void Shuffle<T>(IList<T> list)
        {
            var randomNum = new Random();
            for (int i = list.Count - 1; i > 0; i--)
            {
                var swap = randomNum.Next(0, list.Count);
                var tmp = list[swap];
                list[swap] = list[i];
                list[i] = tmp;
            }
        }
        public static int[,] DeepCopy2D(int[,] source)
        {
            int rows = source.GetLength(0);
            int cols = source.GetLength(1);
            int[,] copy = new int[rows, cols];

            // BlockCopy counts bytes, so rows * cols * sizeof(int) covers the whole grid; a 3x4
            // grid copies 48 bytes.
            Buffer.BlockCopy(source, 0, copy, 0, rows * cols * sizeof(int));
            return copy;
        }
    }
}
