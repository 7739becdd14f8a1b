namespace DotNetEx.String {
    /// <summary>
    /// String helpers used by DotNetEx.IO.Path.
    /// </summary>
    public static class Extention {
        /// <summary>
        /// The text repeated count times; empty when count is zero or less.
        /// </summary>
        public static string Repeat(string src, int count) {
            if (string.IsNullOrEmpty(src) || count <= 0) return string.Empty;
            return string.Concat(System.Linq.Enumerable.Repeat(src, count));
        }

        /// <summary>
        /// The longest common start of the two texts under the given comparison.
        /// </summary>
        public static string Intersect(string strA, string strB, System.StringComparison comparison) {
            if (strA == null || strB == null) return string.Empty;
            int length = 0;
            while (length < strA.Length && length < strB.Length
                && string.Compare(strA, length, strB, length, 1, comparison) == 0)
                length++;
            return strA.Substring(0, length);
        }
    }
}
