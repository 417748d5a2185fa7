namespace Shared.Client.Logic.Single;

/// <summary>
/// Process-wide lock, so a token renewal and an interactive login never run at the same time.
/// </summary>
public static class UniqueLogin
{
    private static readonly SemaphoreSlim Lock = new(1, 1);

    private static int _loginTokenTimeoutCounter;

    public static Task AcquireLockAsync() => Lock.WaitAsync();

    public static void ReleaseLock() => Lock.Release();

    public static void ResetLoginTokenTimeoutCounter() => _loginTokenTimeoutCounter = 0;
}
