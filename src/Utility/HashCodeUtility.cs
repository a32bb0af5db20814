/*
 * Combines several values into one hash code. The generic overloads take each item's GetHashCode,
 * using 0 for null, and pass the results to the int overloads. The int overloads forward their
 * hash codes to HashCode.Combine in the order given.
 */
namespace Elvatra.Common.Utility
{
    public static partial class HashCodeUtility
    {
        public static int CombineHashCodes<T1, T2>(T1 item1, T2 item2)
        {
            // A null item and an item whose hash is 0 contribute the same value, so they combine
            // identically with the same partner. For a non-nullable value type, the null test is
            // always false and GetHashCode is always used.
            return CombineHashCodes(item1 is null ? 0 : item1.GetHashCode(),
                                    item2 is null ? 0 : item2.GetHashCode());
        }

        public static int CombineHashCodes<T1, T2, T3>(T1 item1, T2 item2, T3 item3)
        {
            return CombineHashCodes(item1 is null ? 0 : item1.GetHashCode(),
                                    item2 is null ? 0 : item2.GetHashCode(),
                                    item3 is null ? 0 : item3.GetHashCode());
        }

        public static int CombineHashCodes<T1, T2, T3, T4>(T1 item1, T2 item2, T3 item3, T4 item4)
        {
            return CombineHashCodes(item1 is null ? 0 : item1.GetHashCode(),
                                    item2 is null ? 0 : item2.GetHashCode(),
                                    item3 is null ? 0 : item3.GetHashCode(),
                                    item4 is null ? 0 : item4.GetHashCode());
        }

        public static int CombineHashCodes<T1, T2, T3, T4, T5>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5)
        {
            return CombineHashCodes(item1 is null ? 0 : item1.GetHashCode(),
                                    item2 is null ? 0 : item2.GetHashCode(),
                                    item3 is null ? 0 : item3.GetHashCode(),
                                    item4 is null ? 0 : item4.GetHashCode(),
                                    item5 is null ? 0 : item5.GetHashCode());
        }

        public static int CombineHashCodes<T1, T2, T3, T4, T5, T6>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6)
        {
            return CombineHashCodes(item1 is null ? 0 : item1.GetHashCode(),
                                    item2 is null ? 0 : item2.GetHashCode(),
                                    item3 is null ? 0 : item3.GetHashCode(),
                                    item4 is null ? 0 : item4.GetHashCode(),
                                    item5 is null ? 0 : item5.GetHashCode(),
                                    item6 is null ? 0 : item6.GetHashCode());
        }

        /// <summary>
        /// Each int overload passes its arguments to HashCode.Combine unchanged and in the same
        /// order, so results match calling HashCode.Combine directly.
        /// </summary>
        public static int CombineHashCodes(int h1, int h2) => HashCode.Combine(h1, h2);

        public static int CombineHashCodes(int h1, int h2, int h3) => HashCode.Combine(h1, h2, h3);

        public static int CombineHashCodes(int h1, int h2, int h3, int h4) => HashCode.Combine(h1, h2, h3, h4);

        public static int CombineHashCodes(int h1, int h2, int h3, int h4, int h5) => HashCode.Combine(h1, h2, h3, h4, h5);

        public static int CombineHashCodes(int h1, int h2, int h3, int h4, int h5, int h6) => HashCode.Combine(h1, h2, h3, h4, h5, h6);
    }
}
