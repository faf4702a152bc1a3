using Milerex.Launcher.Logging;
using System.Runtime.InteropServices;
using System.Text;

namespace Milerex.Launcher.Update;

/// <summary>
/// Paints the icon into the game's folders so the folder reads as the game
/// instead of a blank yellow folder. Explorer reads a desktop.ini next to
/// the files, and it wants the folder to say it is customised first.
///
/// Only folders that are there get one.
///
/// A desktop.ini that was not written by this is left alone. People keep
/// folder customisations, and overwriting someone's costs them for a detail.
/// </summary>
internal static class FolderIcons
{
    // The folders in the install folder that get the icon.
    private static readonly string[] Folders =
    {
        "appdata", "cache", "Contents", "logs", "Mapdata", "Music", "save", "Sounds", "Sprites", "staging",
        "translator"
    };

    /// <summary>
    /// The marker must be the first line of the file. Ensure and RemoveFrom both use StartsWith on
    /// it to tell our desktop.ini from someone else's.
    /// </summary>
    private const string Marker = "; Milerex War V2 launcher";
    private const string FileName = "desktop.ini";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, string dwItem1, nint dwItem2);

    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const uint SHCNF_PATHW = 0x05;

    /// <summary>Set the icons once the launcher is installed. Idempotent.</summary>
    public static void Ensure()
    {
        try
        {
            if (!Installer.IsInstalledHere())
            {
                return;
            }

            // Explorer reads the icon from IconResource, here the first icon in the installed
            // executable. It is written below as UTF-16, which Explorer accepts.
            var ini = $"{Marker}\r\n[.ShellClassInfo]\r\nIconResource={Installer.CurrentExecutable},0\r\n";

            var set = 0;
            foreach (var folder in Existing())
            {
                try
                {
                    var path = Path.Combine(folder, FileName);

                    if (File.Exists(path))
                    {
                        var current = File.ReadAllText(path);
                        if (!current.StartsWith(Marker, StringComparison.Ordinal))
                        {
                            continue;    // someone else's customisation
                        }

                        // This is skipped only when both the text and the folder's ReadOnly flag
                        // are already right. A matching file in an unflagged folder is rewritten
                        // so the flag gets set again.
                        if (current == ini && IsMarked(folder))
                        {
                            continue;    // right already; leave its timestamp alone
                        }

                        // An existing desktop.ini is Hidden and System. Its attributes are reset
                        // first, because writing to a Hidden file with WriteAllText can fail.
                        File.SetAttributes(path, FileAttributes.Normal);
                    }

                    File.WriteAllText(path, ini, Encoding.Unicode);
                    // Hidden and System keep the file out of normal listings, as Explorer expects
                    // for desktop.ini.
                    File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System);
                    // The ReadOnly flag on the folder is what tells Explorer to read desktop.ini.
                    // Without it the icon is ignored.
                    File.SetAttributes(folder, File.GetAttributes(folder) | FileAttributes.ReadOnly);
                    NotifyShell(folder);
                    set++;
                }
                catch (Exception ex)
                {
                    // The catch is per folder, so one locked folder does not stop the rest.
                    Log.Warn($"could not set the {Path.GetFileName(folder)} folder icon: {ex.GetType().Name}");
                }
            }

            if (set > 0)
            {
                Log.Info($"folder icon set on {set} folder(s)");
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"could not set the folder icons: {ex.GetType().Name}");
        }
    }

    /// <summary>Remove them, as the uninstaller does. Only ours.</summary>
    public static void Remove()
    {
        try
        {
            foreach (var folder in Existing())
            {
                RemoveFrom(folder);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"could not remove the folder icons: {ex.GetType().Name}");
        }
    }

    /// <summary>Take the icon off one folder, if it is ours.</summary>
    internal static void RemoveFrom(string folder)
    {
        try
        {
            var path = Path.Combine(folder, FileName);
            if (!File.Exists(path) || !File.ReadAllText(path).StartsWith(Marker, StringComparison.Ordinal))
            {
                return;    // not there, or not ours
            }

            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            // Clearing ReadOnly on the folder turns off the customisation. This runs only after
            // our file is gone, never for a folder holding someone else's desktop.ini.
            File.SetAttributes(folder, File.GetAttributes(folder) & ~FileAttributes.ReadOnly);
            NotifyShell(folder);
        }
        catch (Exception ex)
        {
            Log.Warn($"could not remove the {Path.GetFileName(folder)} folder icon: {ex.GetType().Name}");
        }
    }

    /// <summary>The folders that are there, and are really there.</summary>
    private static IEnumerable<string> Existing()
    {
        foreach (var f in Folders)
        {
            var path = Path.Combine(InstallPaths.Root, f);

            // A link named like a folder is not a place to write a desktop.ini.
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                // Yields lazily. A folder created or removed during the loop is seen, or not, at
                // the moment its turn comes.
                yield return path;
            }
        }
    }

    private static bool IsMarked(string folder)
    {
        // This only checks the folder's ReadOnly flag. It does not check whether desktop.ini
        // exists.
        return (File.GetAttributes(folder) & FileAttributes.ReadOnly) != 0;
    }

    private static void NotifyShell(string folder)
    {
        SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW, folder, nint.Zero);
    }
}
