/*
 * Holds a message-of-the-day item passed on as an IConsumable. The constructor is private, so
 * GetFullScreen is the only way to build one, and every instance it makes has FullScreen set to
 * true.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types;

/// <summary>
/// The collective's message of the day.
/// </summary>
public class MotdConsumable : IConsumable
{
    private MotdConsumable(string collective, string message, bool fullScreen)
    {
        Collective = collective;
        Message = message;
        FullScreen = fullScreen;
    }

    public string Collective { get; }

    public string Message { get; }

    public bool FullScreen { get; }

    public static MotdConsumable GetFullScreen(string collective, string message) => new(collective, message, true);
}
