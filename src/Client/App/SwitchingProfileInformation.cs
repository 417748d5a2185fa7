/*
 * Records a profile switching status together with when it happened.
 */
namespace Shared.Client.App;

public class SwitchingProfileInformation
{
    public ProfileSwitching SwitchingStatus { get; set; }

    public DateTimeOffset Timestamp { get; set; }
}
