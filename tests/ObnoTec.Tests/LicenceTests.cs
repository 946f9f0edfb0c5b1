/*
 * Checks that SecurityUtility refuses licence keys that are malformed, too short or carry a
 * suffix. It also checks that no email is read from such a key, and that a trial key gives zero
 * remaining days when it has expired, was made for another machine, or is not a key at all.
 */
using Xunit;

namespace ObnoTec.Tests;

// Only refusals: no valid key is made here.
public class LicenceTests
{
    private const string Machine = "MACHINE-ID";

    [Fact]
    public void WrongShortOrForeignKeysAreRefused()
    {
        Assert.False(SecurityUtility.CheckKey("ABCD-EFGH-IJKL", Machine));
        Assert.False(SecurityUtility.CheckKey("ABCD-EFGH-IJKL000000000000", Machine));
        Assert.False(SecurityUtility.CheckKey("ABCD-EFGH-IJKL000000000000offline", Machine));
        Assert.Null(SecurityUtility.GetEmail("ABCD-EFGH-IJKL000000000000"));
        Assert.False(SecurityUtility.IsOffline("ABCD"));
    }

    [Fact]
    public void ExpiredOrForeignTrialLeavesNoDays()
    {
        // The trial ended yesterday, so no days remain; the next line makes a future trial for
        // OTHER, which also gives 0 on Machine.
        Assert.Equal(0, SecurityUtility.CheckDaysRemaining(SecurityUtility.CreateTrialKey(DateTime.Now.Date.AddDays(-1), Machine), Machine));
        Assert.Equal(0, SecurityUtility.CheckDaysRemaining(SecurityUtility.CreateTrialKey(DateTime.Now.Date.AddDays(5), "OTHER"), Machine));
        Assert.Equal(0, SecurityUtility.CheckDaysRemaining("garbage", Machine));
    }
}
