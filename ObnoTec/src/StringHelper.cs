using System;
using ObnoTec.Framework;
using ObnoTec.Localization;

namespace ObnoTec
{
	public static class StringHelper
	{
		/// <summary>
		/// Keeps only the first line, then cuts the text to maxLength, so "Hello\nworld" gives
		/// "Hello...". The result can be longer than maxLength by the three dots.
		/// </summary>
		public static string OneShortLine(this string text, int maxLength = 30)
		{
			int idx = text.IndexOf('\n');
			if (idx != -1)
				text = text.Substring(0, idx).Trim() + "...";
			if (text.Length > maxLength)
				text = text.Substring(0, maxLength).Trim().TrimEnd('.', ',') + "...";
			return text;
		}
	}
}
