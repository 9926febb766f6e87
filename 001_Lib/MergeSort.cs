/*
 * Gives a stable sort through LINQ OrderBy, which keeps equal items in input order; ToArray runs
 * the sort at once instead of deferring it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    /// <summary>
    /// 安定ソート（同じ値は元の順序のまま）
    /// </summary>
    public static class MergeSort
    {
        public static IEnumerable<T> Sort<T>(IEnumerable<T> items, Comparison<T> comparison)
        {
            return items.OrderBy(x => x, Comparer<T>.Create(comparison)).ToArray();
        }
    }
}
