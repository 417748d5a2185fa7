using System.Text;

namespace Shared.Debug;

/// <summary>
/// Process-wide logger: every line at or above <see cref="Level"/> goes to the console and, once
/// <see cref="Initialize"/> has named a folder, to <see cref="LogFileName"/> in that folder.
/// </summary>
public static class Log
{
    public const string LogFileName = "client.log";

    private static readonly object _lock = new();
    private static StreamWriter? _writer;
    private static LogLevel _level = LogLevel.Info;

    public static event Action<LogLevel>? OnLogLevelChanged;

    public static string? LogDirectory { get; private set; }

    public static LogLevel Level
    {
        get => _level;
        set
        {
            if (_level == value)
                return;
            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    public static bool IsDebugEnabled => _level <= LogLevel.Debug;

    public static bool IsTraceEnabled => _level <= LogLevel.Trace;

    /// <summary>
    /// Creates the folder if needed and appends all further lines to its log file.
    /// </summary>
    public static void Initialize(string logFolder)
    {
        Directory.CreateDirectory(logFolder);
        var stream = new FileStream(Path.Combine(logFolder, LogFileName), FileMode.Append, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);
        lock (_lock)
        {
            _writer?.Dispose();
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
            LogDirectory = logFolder;
        }
    }

    public static void Trace(string? message) => Write(LogLevel.Trace, message);

    public static void Dump(string? message) => Write(LogLevel.Dump, message);

    public static void Debug(string? message) => Write(LogLevel.Debug, message);

    public static void Info(string? message) => Write(LogLevel.Info, message);

    public static void Warn(string? message) => Write(LogLevel.Warn, message);

    public static void Error(string? message) => Write(LogLevel.Error, message);

    public static void Fatal(string? message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string? message)
    {
        if (level < _level)
            return;

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant(),-5}] " +
                   $"[{Environment.CurrentManagedThreadId}] {message}";
        lock (_lock)
        {
            Console.WriteLine(line);
            try
            {
                _writer?.WriteLine(line);
            }
            catch (IOException)
            {
                // A full disk or a removed folder must not stop the caller.
            }
        }
    }
}
