namespace Shared.Base.Types;

/// <summary>
/// Working means the logic wants its Process called again soon.
/// </summary>
public enum LogicStatus
{
    Idle,
    Working
}
