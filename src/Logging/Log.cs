/*
 * Writes one rolling plain-text log for the launcher and manages where it lives. Start must run
 * first: it fixes the log path under StateDirectory (or an override) and writes a header. Until
 * then, or after it fails, every Write is dropped. Each level method funnels into Write, which
 * filters by MinimumLevel, flattens the message to one printable-ASCII line, rolls the file once
 * it reaches the size limit and appends under the shared Gate lock. AdoptOldLogs and
 * HoldsKnownLogFile move or detect launcher log files kept in another directory.
 */
using System.Text;
using Milerex.Launcher.Api;

namespace Milerex.Launcher.Logging;

public static class Log
{
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes. Reaching this size triggers a roll before the next
    /// append.
    /// </summary>
    const long MaxBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Number of rolled files kept beside launcher.log: launcher.1.log through launcher.3.log.
    /// </summary>
    const int Generations = 3;
    const string AppTag = "APP ";
    /// <summary>
    /// Serializes access to _path, _failed and every file operation on the log.
    /// </summary>
    static readonly object Gate = new();
    static readonly UTF8Encoding Utf8NoBom = new(false);
    /// <summary>
    /// Null until Start succeeds. Write drops lines while it is null.
    /// </summary>
    static string? _path;
    /// <summary>
    /// Latches once Start cannot create the log directory. After that, Start does nothing and every
    /// Write is dropped for the rest of the process.
    /// </summary>
    static bool _failed;
    /// <summary>
    /// Read by Write without taking Gate. Lowering it also lets Debug lines through, and raising it
    /// above Info suppresses Start's header.
    /// </summary>
    public static LogLevel MinimumLevel { get; set; } = LogLevel.Debug;
    static string? _stateDirectory;
    const string LogFolderName = "logs";
    public static string LauncherDirectory
    {
        get
        {
            // Falls back to AppContext.BaseDirectory when the process path is unknown or has no
            // directory part.
            var process = Environment.ProcessPath;
            var folder = process is null || process.Length == 0 ? null : Path.GetDirectoryName(process);
            return folder is null || folder.Length == 0 ? AppContext.BaseDirectory : folder;
        }
    }

    public static string StateDirectory
    {
        // Defaults lazily to LauncherDirectory on first read.
        get => _stateDirectory ??= LauncherDirectory;
        [param: System.Diagnostics.CodeAnalysis.AllowNull]
        set
        {
            // Assigning null resets to the default. Blank or relative paths throw, so every stored
            // value is fully qualified.
            if (value is null) { _stateDirectory = null; return; }
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentException("StateDirectory cannot be empty or whitespace.", nameof(value));
            if (!Path.IsPathFullyQualified(value))
                throw new ArgumentException("StateDirectory must be a fully qualified path.", nameof(value));
            _stateDirectory = value;
        }
    }

    /// <summary>
    /// Recomputed on each access, but Start captures it once, so changing StateDirectory later does
    /// not move the active log.
    /// </summary>
    public static string LogDirectory => Path.Combine(StateDirectory, "launcher", LogFolderName);
    public static string LegacyLogDirectory => Path.Combine(StateDirectory, LogFolderName);

    public static bool AdoptOldLogs(string oldDirectory)
    {
        var adopted = false;
        lock (Gate)
        {
            // Walks from generation 3 down to 0. An old launcher.N.log becomes launcher.(N+1).log
            // here, so old launcher.log becomes launcher.1.log.
            for (var generation = Generations; generation >= 0; generation--)
            {
                var oldPath = Path.Combine(oldDirectory, KnownLogFileName(generation));
                try
                {
                    var info = new FileInfo(oldPath);
                    // Missing files and reparse points such as symbolic links are skipped and
                    // never moved or deleted.
                    if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                        continue;

                    var newPath = Path.Combine(LogDirectory, $"launcher.{generation + 1}.log");
                    // The old generation 3 has no slot and is deleted. Any old file whose target
                    // name already exists is deleted too, so existing files here are never
                    // overwritten.
                    if (generation + 1 <= Generations && !File.Exists(newPath))
                    {
                        Directory.CreateDirectory(LogDirectory);
                        File.Move(oldPath, newPath);
                    }
                    else
                    {
                        File.Delete(oldPath);
                    }
                    // True if at least one file was moved or deleted. A failure on one file is
                    // swallowed and the loop continues.
                    adopted = true;
                }
                catch
                {
                }
            }
        }
        return adopted;
    }

    public static bool HoldsKnownLogFile(string directory)
    {
        for (var generation = 0; generation <= Generations; generation++)
        {
            try
            {
                var info = new FileInfo(Path.Combine(directory, KnownLogFileName(generation)));
                // Only a regular file counts, so a link named launcher.log returns false.
                if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0)
                    return true;
            }
            catch
            {
            }
        }
        return false;
    }

    static string KnownLogFileName(int generation) => generation == 0
        ? "launcher.log"
        : $"launcher.{generation}.log";

    /// <summary>
    /// Case-insensitive, so "Launcher.2.LOG" matches, while "launcher.4.log" does not.
    /// </summary>
    public static bool IsKnownLogFileName(string fileName)
    {
        if (fileName.Equals("launcher.log", StringComparison.OrdinalIgnoreCase))
            return true;
        for (var generation = 1; generation <= Generations; generation++)
        {
            if (fileName.Equals($"launcher.{generation}.log", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static bool IsWritable(string directory)
    {
        try
        {
            Directory.CreateDirectory(directory);
            // A random name with CreateNew avoids clashing with existing files. DeleteOnClose
            // removes the probe, but the directory created above stays even when the probe fails.
            var probe = Path.Combine(directory, $".write-probe-{Guid.NewGuid():N}");
            using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                stream.WriteByte(0);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void Debug(string message) => Write(LogLevel.Debug, AppTag, message);
    public static void Info(string message) => Write(LogLevel.Info, AppTag, message);
    public static void Warn(string message) => Write(LogLevel.Warning, AppTag, message);
    public static void Error(string message) => Write(LogLevel.Error, AppTag, message);

    public static void Debug(HbEnvironment? environment, string message) => Write(LogLevel.Debug, Tag(environment), message);
    public static void Info(HbEnvironment? environment, string message) => Write(LogLevel.Info, Tag(environment), message);
    public static void Warn(HbEnvironment? environment, string message) => Write(LogLevel.Warning, Tag(environment), message);
    public static void Error(HbEnvironment? environment, string message) => Write(LogLevel.Error, Tag(environment), message);

    /// <summary>
    /// The stack trace is written only when interruption is set, one frame per line, indented
    /// under the summary.
    /// </summary>
    public static void Exception(HbEnvironment? environment, string context, Exception error, bool interruption = false)
    {
        var tag = Tag(environment);
        Write(LogLevel.Error, tag, context + ": " + Describe(error));
        // The trace is split on '\n', and Trim strips the '\r' of CRLF endings.
        if (!interruption || error.StackTrace is not { Length: > 0 } trace)
            return;
        foreach (var raw in trace.Split('\n'))
        {
            var frame = raw.Trim();
            if (frame.Length > 0)
                Write(LogLevel.Error, tag, "    " + frame);
        }
    }

    static readonly System.Text.RegularExpressions.Regex UrlPattern = new(@"[A-Za-z][A-Za-z0-9+.\-]*://\S+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Looks through the whole inner-exception chain. If any link is network-related, it returns
    /// only the type names of up to six links, with no messages. Otherwise it returns the outer
    /// type and message, with URL-like text masked.
    /// </summary>
    static string Describe(Exception error)
    {
        var usesHttp = false;
        for (Exception? probe = error; probe is not null; probe = probe.InnerException)
        {
            if (probe is System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException
                or System.Net.WebException or TimeoutException or UriFormatException
                or System.Security.Authentication.AuthenticationException)
            {
                usesHttp = true;
                break;
            }
        }
        if (!usesHttp)
            return error.GetType().Name + ": " + UrlPattern.Replace(error.Message, "[url]");

        var chain = new System.Collections.Generic.List<string>();
        for (Exception? probe = error; probe is not null && chain.Count < 6; probe = probe.InnerException)
        {
            // Adds the error code where one is known, for example "HttpRequestException
            // (NameResolutionError) > SocketException (HostNotFound)".
            chain.Add(probe is System.Net.Sockets.SocketException s
                ? $"{probe.GetType().Name} ({s.SocketErrorCode})"
                : probe is System.Net.Http.HttpRequestException h && h.HttpRequestError != System.Net.Http.HttpRequestError.Unknown
                    ? $"{probe.GetType().Name} ({h.HttpRequestError})"
                    : probe.GetType().Name);
        }
        return string.Join(" > ", chain);
    }

    public static void Start(string version, string? logDirectoryOverride = null)
    {
        lock (Gate)
        {
            // Repeat calls are no-ops, so the header is written at most once per process.
            if (_path is not null || _failed) return;
            try
            {
                var directory = logDirectoryOverride ?? LogDirectory;
                Directory.CreateDirectory(directory);
                _path = Path.Combine(directory, "launcher.log");
            }
            catch
            {
                _failed = true;
                return;
            }
        }

        // Header lines go through Info outside the lock, so MinimumLevel above Info suppresses
        // them.
        Info("----------------------------------------------------------------");
        Info($"launcher {version} starting");
        Info($"os       {Environment.OSVersion.VersionString} ({(Environment.Is64BitProcess ? "x64" : "x86")})");
        Info($"runtime  {Environment.Version}");
        Info($"home     {LauncherDirectory}");
        Info($"state    {StateDirectory}");
        if (logDirectoryOverride is not null)
            Info($"log      {_path} (redirected for this run)");
    }

    static string Sanitize(string? message)
    {
        if (string.IsNullOrEmpty(message))
            return "";
        var builder = new StringBuilder(message.Length);
        foreach (var c in message)
        {
            // Keeps each entry on one line. Other control characters and every non-ASCII character
            // become '?', so "héllo\nworld" becomes "h?llo world".
            if (c is '\r' or '\n' or '\t') builder.Append(' ');
            else if (c is < ' ' or > '~') builder.Append('?');
            else builder.Append(c);
        }
        return builder.ToString().Trim();
    }

    static string Tag(HbEnvironment? environment) => environment?.LogTag ?? AppTag;

    /// <summary>
    /// Every label is five characters wide, so the message columns line up.
    /// </summary>
    static string Label(LogLevel level) => level switch
    {
        LogLevel.Debug => "DEBUG",
        LogLevel.Info => "INFO ",
        LogLevel.Warning => "WARN ",
        LogLevel.Error => "ERROR",
        _ => "?????"
    };

    static void Write(LogLevel level, string tag, string message)
    {
        // Filtering happens before formatting, so suppressed levels cost no string work.
        if (level < MinimumLevel) return;
        try
        {
            // Local time with the invariant culture keeps the timestamp format independent of the
            // user's locale settings.
            var line = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] [{2}] {3}",
                DateTime.Now, tag, Label(level), Sanitize(message));
            lock (Gate)
            {
                if (_path is null || _failed) return;
                // Recreated on every write in case the log folder was deleted while running.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The roll runs before the append, so the line that crosses the limit still lands
                // in the old file, which can end up slightly larger than MaxBytes.
                RollIfNeeded();
                File.AppendAllText(_path, line + Environment.NewLine, Utf8NoBom);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called only from Write while Gate is held.
    /// </summary>
    static void RollIfNeeded()
    {
        string Generation(int n) => Path.Combine(Path.GetDirectoryName(_path!)!, $"launcher.{n}.log");
        if (_path is null) return;
        try
        {
            var info = new FileInfo(_path);
            if (!info.Exists || info.Length < MaxBytes) return;
            var oldest = Generation(Generations);
            // Rotates from the oldest down so each move target is already free: delete 3, move 2
            // to 3 and 1 to 2, then launcher.log to launcher.1.log. The next append creates a
            // fresh launcher.log.
            if (File.Exists(oldest)) File.Delete(oldest);
            for (var generation = Generations - 1; generation >= 1; generation--)
            {
                var source = Generation(generation);
                if (File.Exists(source)) File.Move(source, Generation(generation + 1), true);
            }
            File.Move(_path, Generation(1), true);
        }
        catch
        {
        }
    }
}
