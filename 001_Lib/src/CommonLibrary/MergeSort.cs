using System;
using System.Collections.Generic;

namespace Common
{
    /// <summary>
    /// 安定ソート（マージソート）
    /// </summary>
    public static class MergeSort
    {
        public static IEnumerable<T> Sort<T>(IEnumerable<T> items, Comparison<T> comparison)
        {
            T[] list = new List<T>(items).ToArray();
            sort(list, new T[list.Length], 0, list.Length, comparison);
            return list;
        }

        // list[from, to) を整列する（同じ値は元の順序のまま）
        private static void sort<T>(T[] list, T[] work, int from, int to, Comparison<T> comparison)
        {
            if (to - from < 2) return;
            int mid = (from + to) / 2;
            sort(list, work, from, mid, comparison);
            sort(list, work, mid, to, comparison);
            int left = from, right = mid;
            for (int i = from; i < to; i++)
            {
                if (right >= to || (left < mid && comparison(list[left], list[right]) <= 0)) work[i] = list[left++];
                else work[i] = list[right++];
            }
            Array.Copy(work, from, list, from, to - from);
        }
    }
}
