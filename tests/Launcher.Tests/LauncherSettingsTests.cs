/*
 * Checks how a picked language is saved, written into the game's own file and chosen again at
 * startup. Each test runs inside a fresh TestRoot, so the settings, install record and game paths
 * all resolve in a temp folder.
 */
using Milerex.Launcher.Api;
using Milerex.Launcher.Update;

namespace Milerex.Launcher.Tests;

public class LauncherSettingsTests
{
    private static readonly HbEnvironment Environment = HbEnvironment.V2;

    [Fact]
    public void PickedLanguageIsSavedAndWrittenForAnInstalledGameOnly()
    {
        using var root = new TestRoot();
        var gameLanguage = root.File(Path.Combine("save", "language.txt"));

        // With no install record or game executable yet, the pick is saved for the launcher but
        // the game's language file is not created, and no settings temp file is left behind.
        LauncherSettings.SaveLanguage("es");
        LauncherSettings.WriteGameLanguage(Environment, "es");
        Assert.Equal("es", LauncherSettings.InitialLanguage(Environment));
        Assert.False(File.Exists(gameLanguage));
        Assert.False(File.Exists(InstallPaths.Settings + InstallRecord.TempSuffix));

        // An install time in the record plus a game executable, even an empty one, is what lets
        // WriteGameLanguage write the game's file; it holds the bare code with no newline.
        new InstallRecord { InstalledAt = "2026-01-01T00:00:00Z" }.Save();
        File.WriteAllText(InstallPaths.GameExecutable(Environment), "");
        LauncherSettings.SaveLanguage("kr");
        LauncherSettings.WriteGameLanguage(Environment, "kr");
        Assert.Equal("kr", LauncherSettings.InitialLanguage(Environment));
        Assert.Equal("kr", File.ReadAllText(gameLanguage));
    }

    [Fact]
    public void LanguageFallsBackFromTheSettingsToTheGameToEnglish()
    {
        using var root = new TestRoot();
        Assert.Equal("en", LauncherSettings.InitialLanguage(Environment));

        File.WriteAllText(InstallPaths.LegacySettings, """{"language":"pl"}""");
        Assert.Equal("pl", LauncherSettings.InitialLanguage(Environment));

        Directory.CreateDirectory(InstallPaths.LauncherDirectory);
        // Once the newer settings file exists but can't be parsed, the legacy "pl" no longer
        // counts and the answer is English.
        File.WriteAllText(InstallPaths.Settings, "{not json");
        Assert.Equal("en", LauncherSettings.InitialLanguage(Environment));

        Directory.CreateDirectory(root.File("save"));
        File.WriteAllText(root.File(Path.Combine("save", "language.txt")), "cn\n");
        // An unknown code in the settings gives way to the game's file, whose trailing newline is
        // trimmed; an unknown code there falls through to English.
        File.WriteAllText(InstallPaths.Settings, """{"language":"xx"}""");
        Assert.Equal("cn", LauncherSettings.InitialLanguage(Environment));

        File.WriteAllText(root.File(Path.Combine("save", "language.txt")), "klingon");
        Assert.Equal("en", LauncherSettings.InitialLanguage(Environment));
    }
}
