using System.Text.Json;
using System.Text.Json.Serialization;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;

namespace Milerex.Launcher;

/// <summary>
/// The launcher's own settings (launcher/launcher-settings.json) and the game's language setting.
/// </summary>
internal static class LauncherSettings
{
    /// <summary>The game reads its language from this file in its save folder.</summary>
    private const string GameLanguageFile = "language.txt";

    private sealed record Saved
    {
        [JsonPropertyName("language")] public string? Language { get; init; }
    }

    /// <summary>
    /// The language saved by the launcher, else the game's language setting, else English; only
    /// languages the launcher has words for.
    /// </summary>
    public static string InitialLanguage(HbEnvironment environment)
    {
        var saved = Read(() => JsonSerializer.Deserialize<Saved>(File.ReadAllText(InstallPaths.SettingsForReading))?.Language);
        if (Strings.IsKnown(saved))
            return saved!;
        var game = Read(() => File.ReadAllText(GameLanguagePath(environment)).Trim());
        return Strings.IsKnown(game) ? game! : "en";
    }

    /// <summary>Saves the launcher's language, write-then-rename as the install record is written.</summary>
    public static void SaveLanguage(string code)
    {
        try
        {
            InstallRecord.WriteReplacing(InstallPaths.Settings, JsonSerializer.Serialize(new Saved { Language = code }) + "\n");
        }
        catch (Exception ex)
        {
            Log.Warn("could not save the launcher settings: " + ex.GetType().Name);
        }
    }

    /// <summary>Writes the game's language setting, only where the game is installed.</summary>
    public static void WriteGameLanguage(HbEnvironment environment, string code)
    {
        if (!Installer.IsInstalledHere() || !File.Exists(InstallPaths.GameExecutable(environment)))
            return;
        try
        {
            var path = GameLanguagePath(environment);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, code);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn(environment, "could not write the game's language: " + ex.GetType().Name);
        }
    }

    private static string GameLanguagePath(HbEnvironment environment) =>
        Path.Combine(InstallPaths.ClientDirectory(environment), "save", GameLanguageFile);

    /// <summary>A missing or unreadable file reads as no setting.</summary>
    private static string? Read(Func<string?> read)
    {
        try { return read(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }
}
