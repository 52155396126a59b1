/*
 * Splits a string into consecutive chunks of at most maxLength characters: "abcdefg" by 3 gives
 * "abc", "def", "g".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalraTor
{
	public static class ExtendSyntax
	{
		public static IEnumerable<string> SplitByLength(this string str, int maxLength)
		{
			// maxLength must be positive; an empty string yields no chunks.
			for(int index = 0; index < str.Length; index += maxLength)
				yield return str.Substring(index, Math.Min(maxLength, str.Length - index));
		}
	}
}
