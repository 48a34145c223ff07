using PoomsaeIVR.Licensing;

namespace PoomsaeIVR.Tests;

/// <summary>The expiry check that guards the start.</summary>
public class LicenseTests
{
    [Fact]
    public void Evaluate_PassesUpToTheExpiryDay_RefusesAfterItAndABackdatedClock()
    {
        Assert.False(License.Evaluate(new DateTime(2026, 12, 31, 23, 59, 0)).Expired);

        var late = License.Evaluate(new DateTime(2027, 1, 1, 0, 1, 0));
        Assert.True(late.Expired);
        Assert.Contains("已经到期", late.Reason);

        // The last run is now recorded as 2027-01-01: a clock more than a day earlier is refused.
        var backdated = License.Evaluate(new DateTime(2026, 12, 20));
        Assert.True(backdated.Expired);
        Assert.Contains("比上次运行时", backdated.Reason);
    }
}
