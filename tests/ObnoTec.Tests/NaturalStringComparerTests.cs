/*
 * Checks that NaturalStringComparer puts null first and compares letters ignoring case. Runs of
 * digits are compared by value, so P2 precedes P10, even for an 11-digit run larger than an int.
 */
using ObnoTec.Helpers;
using Xunit;

namespace ObnoTec.Tests;

public class NaturalStringComparerTests
{
    [Fact]
    public void SortsNumbersByValueAndTextIgnoringCase()
    {
        var ids = new[] { "pt10", "Pt9", "P2", null, "P10", "a" };
        var sorted = ids.OrderBy(x => x, new NaturalStringComparer()).ToArray();
        Assert.Equal(new[] { null, "a", "P2", "P10", "Pt9", "pt10" }, sorted);
        Assert.Equal(new[] { "P2", "P12345678901" }, new[] { "P12345678901", "P2" }.OrderBy(x => x, new NaturalStringComparer()));
    }
}
