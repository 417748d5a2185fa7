/*
 * Holds the per-profile client settings as optional values, each defaulting to null so that an
 * unset setting can be told apart from an explicit choice; ToString lists every property by name
 * for logging.
 */
namespace Shared.Client.App;

/// <summary>
/// Describes the settings that can be configured for a profile.
/// </summary>
public class ControllerDefinedClientSettings
{
    public ShowOrHide? ListEntitlements { get; init; } = null;

    public AttentionLevelSetting? AttentionLevel { get; init; } = null;

    public Toggle? AutoStart { get; init; } = null;

    public ShowOrHide? ShowAddAndRemoveProfiles { get; init; } = null;

    public Toggle? SamlAutoSignIn { get; init; } = null;

    public Toggle? KeepMeSignedIn { get; init; } = null;

    public ShowOrHide? Quit { get; init; } = null;

    public ShowOrHide? SignOut { get; init; } = null;

    public ShowOrHide? SuspendAndResume { get; init; } = null;

    /// <summary>
    /// Unlike the other properties, this one has a public setter, so it can still be changed after
    /// the object is built.
    /// </summary>
    public ShowOrHide? NewUserOnboarding { get; set; } = null;
    public override string ToString() =>
        $"{nameof(ListEntitlements)}: {ListEntitlements}, {nameof(AttentionLevel)}: {AttentionLevel}, {nameof(AutoStart)}: {AutoStart}, {nameof(ShowAddAndRemoveProfiles)}: {ShowAddAndRemoveProfiles}, {nameof(SamlAutoSignIn)}: {SamlAutoSignIn}, {nameof(KeepMeSignedIn)}: {KeepMeSignedIn}, {nameof(Quit)}: {Quit}, {nameof(SignOut)}: {SignOut}, {nameof(SuspendAndResume)}: {SuspendAndResume}, {nameof(NewUserOnboarding)}: {NewUserOnboarding}";
}
