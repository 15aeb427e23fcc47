/*
 * Checks the update level in four cases. Below the minimum supported version the level is
 * mandatory. At or above it, a download in this session makes it recommended, and otherwise it is
 * none. A null current version gives none.
 */
using welretec.Services.Update;

namespace welretec.Tests.Services;

public class UpdatePolicyTests
{
    [Fact]
    public void Level_is_mandatory_below_the_floor_recommended_after_a_download_and_none_otherwise()
    {
        Assert.Equal(UpdateLevel.Mandatory,
            UpdatePolicy.Evaluate(currentVersion: "1.0.185", minSupportedVersion: "1.0.250", downloadedThisSession: false));
        Assert.Equal(UpdateLevel.Recommended,
            UpdatePolicy.Evaluate(currentVersion: "1.0.250", minSupportedVersion: "1.0.250", downloadedThisSession: true));
        Assert.Equal(UpdateLevel.None,
            UpdatePolicy.Evaluate(currentVersion: "1.0.300", minSupportedVersion: "1.0.250", downloadedThisSession: false));
        // Not installed: no current version, so the floor cannot make it mandatory.
        Assert.Equal(UpdateLevel.None,
            UpdatePolicy.Evaluate(currentVersion: null, minSupportedVersion: "1.0.250", downloadedThisSession: false));
    }
}
