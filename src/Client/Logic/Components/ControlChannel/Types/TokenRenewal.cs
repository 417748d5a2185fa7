namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The token with this id should be renewed within TimeLeft seconds.
/// </summary>
public class TokenRenewal
{
    public string Id { get; }
    public int TimeLeft { get; }

    public TokenRenewal(string id, int timeLeft)
    {
        Id = id;
        TimeLeft = timeLeft;
    }
}
