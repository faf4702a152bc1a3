/*
 * Turns byte counts into text with 1024-based units and one decimal place.
 */
namespace Milerex.Launcher.Update;

/// <summary>Byte counts as short readable text.</summary>
public static class Sizes
{
    public static string Format(long bytes)
    {
        if (bytes < 1024L) return $"{bytes} B";
        // For example, 1536 bytes gives 1536 / 1024 = 1.5, shown as "1.5 KB"; a negative count
        // takes the first branch.
        if (bytes < 1024L * 1024) return $"{bytes / 1024d:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024d * 1024):F1} MB";
        return $"{bytes / (1024d * 1024 * 1024):F1} GB";
    }
}
