/*
 * Binary min-heap of (F, X, Y, Dir) entries stored in a flat list. Enqueue appends an entry and
 * sifts it up. Dequeue moves the last entry to the root and sifts it down, so Dequeue and Peek
 * return the smallest F. Entries with equal F come out in no guaranteed order.
 */
using System.Collections.Generic;

namespace ObteVio
{
    internal class SimplePriorityQueue
    {
        /// <summary>
        /// The children of index i are at 2i+1 and 2i+2, and its parent is at (i-1)/2.
        /// </summary>
        private List<(double F, int X, int Y, int Dir)> mHeap;

        public SimplePriorityQueue(int initialCapacity = 256)
        {
            mHeap = new List<(double, int, int, int)>(initialCapacity);
        }

        public int Count => mHeap.Count;

        public void Clear() => mHeap.Clear();

        public void Enqueue(double f, int x, int y, int dir)
        {
            mHeap.Add((f, x, y, dir));
            BubbleUp(mHeap.Count - 1);
        }

        /// <summary>
        /// On an empty queue, indexing the list throws, and Peek behaves the same.
        /// </summary>
        public (double F, int X, int Y, int Dir) Dequeue()
        {
            var result = mHeap[0];
            int last = mHeap.Count - 1;
            mHeap[0] = mHeap[last];
            mHeap.RemoveAt(last);

            // Skipped when the only entry was removed, because the list is then empty.
            if (mHeap.Count > 0)
            {
                BubbleDown(0);
            }

            return result;
        }

        public (double F, int X, int Y, int Dir) Peek() => mHeap[0];

        private void BubbleUp(int idx)
        {
            while (idx > 0)
            {
                int parent = (idx - 1) / 2;
                // The strict comparison stops at equal keys, which avoids needless swaps.
                if (mHeap[idx].F < mHeap[parent].F)
                {
                    var tmp = mHeap[idx];
                    mHeap[idx] = mHeap[parent];
                    mHeap[parent] = tmp;
                    idx = parent;
                }
                else break;
            }
        }

        private void BubbleDown(int idx)
        {
            int n = mHeap.Count;
            while (true)
            {
                int left = 2 * idx + 1;
                int right = 2 * idx + 2;
                int smallest = idx;

                // Swaps with the smaller child so the parent stays no larger than both children.
                if (left < n && mHeap[left].F < mHeap[smallest].F)
                    smallest = left;
                if (right < n && mHeap[right].F < mHeap[smallest].F)
                    smallest = right;

                if (smallest != idx)
                {
                    var tmp = mHeap[idx];
                    mHeap[idx] = mHeap[smallest];
                    mHeap[smallest] = tmp;
                    idx = smallest;
                }
                else break;
            }
        }
    }
}
