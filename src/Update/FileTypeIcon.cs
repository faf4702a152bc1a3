using Microsoft.Win32;
using Milerex.Launcher.Logging;
using System.Runtime.InteropServices;

namespace Milerex.Launcher.Update;

/// <summary>
/// Gives the game's data files (.hwa and .hbw) their own icon in Explorer.
///
/// A file looks up its icon by extension, so this registers a file type
/// whose icon is the installed launcher. It only runs once the launcher is
/// installed. Anything that won the extension for itself keeps it -
/// overwriting a program someone installed would be worse than losing a
/// detail on an icon.
/// </summary>
internal static class FileTypeIcon
{
    /// <summary>
    /// This ProgId is written into each extension's default value. Remove deletes an extension's
    /// default value only when it equals this ProgId, so changing the name orphans registrations
    /// made under the old one.
    /// </summary>
    private const string ProgId = "MilerexWarV2.Data";
    private const string Description = "Milerex War data file";
    private const string Classes = @"Software\Classes";

    // What Explorer listens for; without it its cache stays until something
    // else happens to change an association.
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, nint dwItem1, nint dwItem2);

    /// <summary>
    /// This event tells Explorer that associations changed, so it drops its cached icons. Without
    /// it, new icons may not show until something else refreshes the cache.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;

    /// <summary>Register the icons once the launcher is installed. Idempotent.</summary>
    public static void Ensure()
    {
        try
        {
            // Registration runs only from the installed copy, so the icon path below always points
            // at the installed executable and never at a download folder.
            if (!Installer.IsInstalledHere())
            {
                return;
            }

            // The path is quoted because it may contain spaces. The ",0" selects the first icon
            // resource in the executable.
            var icon = $"\"{Installer.CurrentExecutable}\",0";
            // This becomes true only if some registry value was actually written. That lets
            // repeated calls skip the shell notification.
            var changed = false;

            using (var key = Registry.CurrentUser.CreateSubKey($@"{Classes}\{ProgId}"))
            {
                changed |= SetDefault(key, Description);
            }

            using (var key = Registry.CurrentUser.CreateSubKey($@"{Classes}\{ProgId}\DefaultIcon"))
            {
                changed |= SetDefault(key, icon);
            }

            foreach (var extension in Extensions)
            {
                using var key = Registry.CurrentUser.CreateSubKey($@"{Classes}\{extension}");
                var owner = key.GetValue(null) as string ?? "";
                // An extension is claimed only when it has no owner or is already ours. Any other
                // owner is logged and kept.
                if (owner.Length == 0 || owner == ProgId)
                {
                    changed |= SetDefault(key, ProgId);
                }
                else
                {
                    Log.Info($"{extension} is registered to another program ({owner}); left alone");
                }
            }

            // Nothing was written, so the shell notification is skipped. Calling Ensure on every
            // start costs no Explorer refresh.
            if (!changed)
            {
                return;    // nothing to repaint
            }

            Log.Info("data file icons registered");
            NotifyShell();
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. The failure is swallowed so a registry error
            // never blocks the launcher.
            Log.Warn($"could not register the data file icons: {ex.GetType().Name}");
        }
    }

    /// <summary>Remove them, as the uninstaller does. Only ever ours.</summary>
    public static void Remove()
    {
        try
        {
            // The whole ProgId tree is ours, so it is deleted outright. A missing tree is not an
            // error, which keeps Remove repeatable.
            Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{ProgId}", throwOnMissingSubKey: false);

            foreach (var extension in Extensions)
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"{Classes}\{extension}", writable: true);
                // Only the default value is cleared, and only when it still names us. The
                // extension key itself and any other values under it stay.
                if (key?.GetValue(null) as string == ProgId)
                {
                    key!.DeleteValue("", throwOnMissingValue: false);
                }
            }

            Log.Info("data file icons removed");
            // Explorer is notified on every Remove, even when nothing was there. The uninstaller
            // does not first check whether anything changed.
            NotifyShell();
        }
        catch (Exception ex)
        {
            Log.Warn($"could not remove the data file icons: {ex.GetType().Name}");
        }
    }

    /// <summary>True when the value was not already what it needs to be.</summary>
    private static bool SetDefault(RegistryKey key, string value)
    {
        // This compares before writing, so an unchanged value is neither rewritten nor counted as
        // a change.
        if (key.GetValue(null) as string == value)
        {
            return false;
        }

        key.SetValue(null, value);
        return true;
    }

    private static void NotifyShell()
    {
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, nint.Zero, nint.Zero);
    }

    private static readonly string[] Extensions = { ".hwa", ".hbw" };
}
