using System.Collections.Generic;
using System.Linq;

namespace LanlaZa
{
    public static class ListExtensions
    {
        /// <summary>
        /// True when both lists are null, or when they have the same count and each pair of
        /// elements is equal by Equals.
        /// </summary>
        public static bool IsEqualList<T>(this List<T> list, List<T> other)
        {
            if (list == null || other == null)
                return list == null && other == null;
            return list.Count == other.Count && list.Zip(other, (first, second) => Equals(first, second)).All(equal => equal);
        }

        /// <summary>
        /// 0 for a null list, else the element hashes combined in order.
        /// </summary>
        public static int GetListHashCode<T>(this List<T> list)
        {
            var hashCode = 0;
            foreach (var item in list ?? new List<T>())
                hashCode = (hashCode * 397) ^ (item != null ? item.GetHashCode() : 0);
            return hashCode;
        }
    }
}
