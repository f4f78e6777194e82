/*
 * Reverses the order of two-character pairs in a string, so "AABBCC" becomes "CCBBAA". A string of
 * odd length gives an empty string, and a null string throws.
 */
using System;

namespace MediaParsers
{
    public static class StringExtensions
    {
        public static string ToLittleEndian(this string value)
        {
            if (value == null)
            {
                throw new NullReferenceException();
            }

            char[] chars = value.ToCharArray();

            if (chars.Length % 2 != 0)
            {
                return string.Empty;
            }

            // Each pass swaps the i-th pair from the front with the matching pair from the back.
            // Stopping at half the length means no pair is swapped back again; with length 6 the
            // middle pair is swapped with itself.
            for (int i = 0; i < chars.Length / 2; i += 2)
            {
                int i0 = i, i1 = (1 + i), j0 = (chars.Length - 2 - i), j1 = (chars.Length - 1 - i);
                char front0 = chars[i0], front1 = chars[i1];
                char back0 = chars[j0], back1 = chars[j1];

                chars[j0] = front0;
                chars[j1] = front1;

                chars[i0] = back0;
                chars[i1] = back1;
            }

            return new string(chars);
        }
    }
}
