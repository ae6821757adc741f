/*
 * Extension helpers for strings: null and whitespace checks, substring search with a chosen
 * comparison, lenient number parsing, and masking. Mask picks how many characters stay visible at
 * each end, and Stuff overwrites the span between them with a fill character.
 */
using System;
using System.Text;

namespace EvroBex.Tools
{
    public static class StringHelper
    {
        public static bool IsNullOrWhiteSpace(this string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// A match is any index other than -1, so an empty strToContain counts as contained.
        /// </summary>
        public static bool Contains(this string str, string strToContain, StringComparison stringComparison)
        {
            return str.IndexOf(strToContain, stringComparison) != -1;
        }

        /// <summary>
        /// Unparsable or null input yields 0, which cannot be told apart from a parsed zero.
        /// </summary>
        public static int ToIntOrDefault(this string str)
        {
            return int.TryParse(str, out var result) ? result : 0;
        }

        public static int? ToInt32(this string str)
        {
            return int.TryParse(str, out var result) ? result : default(int?);
        }

        public static long? ToInt64(this string str)
        {
            return long.TryParse(str, out var result) ? result : default(long?);
        }

        /// <summary>
        /// 去除左侧/路径开头符号
        /// </summary>
        public static string TrimSlash(this string str)
        {
            return str.TrimStart('/');
        }

        public static string Mask(this string str)
        {
            return Mask(str, 4);
        }

        /// <summary>
        /// Keeps count/2 leading characters and stars the next str.Length - count; for example
        /// "1234567890" with 4 gives "12******90". If str is shorter than count, the star count is
        /// negative, so end falls before start and str comes back unchanged.
        /// </summary>
        public static string Mask(this string str, int count)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            return Stuff(str, '*', count / 2, str.Length - count);
        }

        public static string Stuff(this string str, char c, int start, int count)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }

            // Clamping start and end to the length lets callers pass oversized ranges without an
            // index error.
            if (start > str.Length)
            {
                start = str.Length;
            }

            var end = start + count;
            if (end > str.Length)
            {
                end = str.Length;
            }

            var sb = new StringBuilder(str.Length);
            var i = 0;
            for (; i < start; i++)
            {
                sb.Append(str[i]);
            }

            for (; i < end; i++)
            {
                sb.Append(c);
            }

            for (; i < str.Length; i++)
            {
                sb.Append(str[i]);
            }

            return sb.ToString();
        }
    }
}
