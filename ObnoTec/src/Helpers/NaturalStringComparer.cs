/*
 * Compares strings in natural order by splitting each into alternating text runs and integer runs,
 * then comparing run by run: numbers by value, text case-insensitively. Example: "Pt9" becomes
 * ["Pt", 9] and "Pt10" becomes ["Pt", 10], so "Pt9" sorts first.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.RegularExpressions;

namespace ObnoTec.Helpers
{
    public class NaturalStringComparer : IComparer<string>
    {
        private static readonly Regex NumberRegex = new Regex(@"\d+", RegexOptions.Compiled);

        public int Compare(string? x, string? y)
        {
            // Identical strings return 0 at once, and null sorts before any string.
            if (x == y) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            List<object> xParts = SplitStringAndNumbers(x);
            List<object> yParts = SplitStringAndNumbers(y);

            for (int i = 0; i < Math.Min(xParts.Count, yParts.Count); i++)
            {
                object xPart = xParts[i];
                object yPart = yParts[i];

                // Runs alternate, so only the first run can differ in kind. A string that starts
                // with a digit sorts before one that starts with text, e.g. "2b" before "a".
                if (i == 0)
                {
                    if (xPart is BigInteger && yPart is string) return -1;
                    if (xPart is string && yPart is BigInteger) return 1;
                }

                int result = CompareParts(xPart, yPart);
                if (result != 0) return result;
            }

            // When all shared runs are equal, the string with fewer runs comes first, e.g. "Pt1"
            // before "Pt1a"; "01" and "1" compare equal.
            return xParts.Count.CompareTo(yParts.Count);
        }

        private List<object> SplitStringAndNumbers(string input)
        {
            var parts = new List<object>();
            int lastIndex = 0;

            foreach (Match match in NumberRegex.Matches(input))
            {
                if (match.Index > lastIndex)
                {
                    parts.Add(input.Substring(lastIndex, match.Index - lastIndex));
                }

                // A digit run of any length is parsed as a BigInteger, so it cannot overflow.
                parts.Add(BigInteger.Parse(match.Value));
                lastIndex = match.Index + match.Length;
            }

            if (lastIndex < input.Length)
            {
                parts.Add(input.Substring(lastIndex));
            }

            // Only an empty input has no runs, and it becomes a single empty text run.
            if (parts.Count == 0)
            {
                parts.Add(input);
            }

            return parts;
        }

        private int CompareParts(object xPart, object yPart)
        {
            if (xPart is BigInteger xInt && yPart is BigInteger yInt)
            {
                return xInt.CompareTo(yInt);
            }
            else if (xPart is string xStr && yPart is string yStr)
            {
                return string.Compare(xStr, yStr, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // Mixed comparison (int vs. string) shouldn't happen at this point
                return (xPart is string) ? -1 : 1;
            }
        }
    }
}
