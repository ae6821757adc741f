using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace System
{
	public static class StringHelper
	{
		/// <summary>
		/// NotNullWhen(false) lets callers use str without a null check after a false result.
		/// </summary>
		public static bool IsNoe([NotNullWhen(false)] this string str) => string.IsNullOrEmpty(str);

		public static bool IsNows([NotNullWhen(false)] this string str) => string.IsNullOrWhiteSpace(str);

		public static bool IsNullOrEmpty([NotNullWhen(false)] this string str) => string.IsNullOrEmpty(str);

		public static bool IsNullOrWhiteSpace([NotNullWhen(false)] this string str) => string.IsNullOrWhiteSpace(str);

		public static string IfNoe(this string str, string fallback) => !string.IsNullOrEmpty(str) ? str : fallback;

		public static string IfNows(this string str, string fallback) => !string.IsNullOrWhiteSpace(str) ? str : fallback;

		/// <summary>
		/// An empty strToContain matches at index 0, so the result is true; a null str throws.
		/// </summary>
		public static bool Contains(this string str, string strToContain, StringComparison stringComparison) => str.IndexOf(strToContain, stringComparison) != -1;

		/// <summary>
		/// Null or unparsable input gives 0, the same result as "0".
		/// </summary>
		public static int ToIntOrDefault(this string str) => int.TryParse(str, out int result) ? result : 0;

		public static int? ToInt32(this string str) => int.TryParse(str, out int result) ? result : (int?)null;

		public static long? ToInt64(this string str) => long.TryParse(str, out long result) ? result : (long?)null;

		public static bool? ToBoolean(this string str) => bool.TryParse(str, out bool result) ? result : (bool?)null;

		public static string Mask(this string str)
		{
			return Mask(str, 4);
		}

		public static string Mask(this string str, int count)
		{
			if (string.IsNullOrEmpty(str))
				return str;

			// count is the number of characters left visible: count/2 at the front, the rest at
			// the end. "123456789" with 4 gives "12*****89"; strings no longer than count come
			// back unchanged.
			return Stuff(str, '*', count / 2, str.Length - count);
		}

		public static string Stuff(this string str, char c, int start, int count)
		{
			if (string.IsNullOrEmpty(str))
				return str;

			// start and end are clamped to the string, so overlong ranges never throw; a negative
			// count writes no stars.
			if (start > str.Length)
				start = str.Length;

			int end = start + count;
			if (end > str.Length)
				end = str.Length;

			var sb = new StringBuilder(str.Length);
			int i = 0;

			for (; i < start; i++)
				sb.Append(str[i]);

			for (; i < end; i++)
				sb.Append(c);

			for (; i < str.Length; i++)
				sb.Append(str[i]);

			return sb.ToString();
		}

		/// <summary>
		///     Returns an integer representing the length of common string prefix.
		/// </summary>
		/// <param name="strA">Target string.</param>
		/// <param name="strB">Other string.</param>
		/// <param name="stringComparison">Compare culture.</param>
		/// <returns>An integer of the length of common string prefix.</returns>
		public static int GetCommonPrefixLength(string strA, string strB, StringComparison stringComparison)
		{
			if (strA == null || strB == null)
			{
				return 0;
			}

			// binary search is faster for long strings.

			int start = 0;
			int length = Math.Min(strA.Length, strB.Length);
			while (start < length)
			{
				// the prefix up to 'start' is known to match; 'length' is the upper bound
				// of the range that is yet to be determined.

				// if the whole remaining range matches, we are done
				if (string.Compare(strA, start, strB, start, length - start, stringComparison) == 0)
					return length;

				int i = (start + length) / 2;
				// When i equals start, only one character is undetermined and the full-range
				// compare above already failed, so start is the answer.
				if (i == start)
				{
					// we've done as much searching as we can.  the 'start'
					// offset is our return.
					return start;
				}

				// if this portion of the string matches, take it
				if (string.Compare(strA, start, strB, start, i - start, stringComparison) == 0)
					start = i;
				else
					length = i;
			}

			return start;
		}
	}
}
