namespace Milerex.Launcher.Logging;

/// <summary>How much a log entry matters; entries below <see cref="Log.MinimumLevel"/> are dropped.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}
