using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Milerex.Launcher.Update;

/// <summary>
/// A launcher or client version, parsed once.
///
/// Launcher versions are SemVer. Client versions may add a build identity after the
/// release: 2.1.0-beta.3:nightly.84+31883. Ordering looks at the release only; the
/// build identity is kept for display and paths but does not make a build newer.
/// </summary>
public sealed class ReleaseVersion : IComparable<ReleaseVersion>
{
    ReleaseVersion(int major, int minor, int patch, string prerelease, string channel,
        int? buildHigh, int? buildLow, string original)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Prerelease = prerelease;
        Channel = channel;
        BuildHigh = buildHigh;
        BuildLow = buildLow;
        Original = original;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    /// <summary>Empty for a normal release, "beta.3" for a prerelease.</summary>
    public string Prerelease { get; }

    /// <summary>The build channel without its build number, e.g. "nightly" or "master".</summary>
    public string Channel { get; }

    public int? BuildHigh { get; }
    public int? BuildLow { get; }

    /// <summary>The text exactly as it was entered.</summary>
    public string Original { get; }

    /// <summary>major.minor.patch, without any prerelease or build identity.</summary>
    public string Core => $"{Major}.{Minor}.{Patch}";

    /// <summary>major.minor.patch plus any prerelease, without the build identity.</summary>
    public string Release =>
        Prerelease.Length == 0 ? Core : Core + "-" + Prerelease;

    /// <summary>The explicit build identity, without a channel, e.g. "847+31883".</summary>
    public string BuildId =>
        BuildHigh is { } high ? $"{high}+{BuildLow}" : "";

    /// <summary>The build identity as eight hex digits.</summary>
    public string CommitPrefix =>
        BuildHigh is { } high
            ? (((uint)(high << 16 | BuildLow!.Value)).ToString("x8", CultureInfo.InvariantCulture))
            : "";

    /// <summary>
    /// An exact version as one filesystem path segment. Colons are not valid in Windows
    /// paths.
    /// </summary>
    public string PathSegment => Original.Replace(':', '_');

    public override string ToString() => Original;

    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        // Channel and build number never take part, so 2.1.0:nightly.84+31883 equals 2.1.0.
        var core =
            Major != other.Major ? Major.CompareTo(other.Major) :
            Minor != other.Minor ? Minor.CompareTo(other.Minor) :
                                   Patch.CompareTo(other.Patch);
        if (core != 0) return core;

        return ComparePrerelease(Prerelease, other.Prerelease);
    }

    /// <summary>
    /// True when this is a newer release than `other`. A prerelease of the same core sorts
    /// below the release, and two prereleases are ordered by their identifiers.
    /// </summary>
    public bool IsNewerThan(ReleaseVersion other) => CompareTo(other) > 0;

    /// <summary>
    /// True when `other` is the same release, differing at most in its build identity.
    /// </summary>
    public bool IsSameRelease(ReleaseVersion other) => CompareTo(other) == 0;

    public bool IsReleaseOnly => Channel.Length == 0 && BuildHigh is null;

    public static ReleaseVersion? TryParse(string? text)
        => TryParse(text, out var v) ? v : null;

    /// <summary>
    /// Strict SemVer 2.0.0 plus one local extension:
    /// MAJOR.MINOR.PATCH[-prerelease][:channel | :[channel.]high+low]
    ///
    /// A version that does not match is refused rather than interpreted, so no
    /// caller can be left guessing what a different value means.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out ReleaseVersion? version)
    {
        version = null;
        if (string.IsNullOrEmpty(text)) return false;

        string releasePart;
        string? identityPart;
        // Only the first colon splits the text. Any later colon ends up in the identity, where the
        // channel and number checks reject it.
        var identityMarker = text.IndexOf(':');
        if (identityMarker < 0)
        {
            releasePart = text;
            identityPart = null;
        }
        else
        {
            releasePart = text[..identityMarker];
            identityPart = text[(identityMarker + 1)..];
        }

        string numbers;
        string prerelease;
        // The first hyphen starts the prerelease, so "1.0.0-rc-1" has the prerelease "rc-1".
        var prereleaseMarker = releasePart.IndexOf('-');
        if (prereleaseMarker < 0)
        {
            numbers = releasePart;
            prerelease = "";
        }
        else
        {
            numbers = releasePart[..prereleaseMarker];
            prerelease = releasePart[(prereleaseMarker + 1)..];
            if (!IsValidPrerelease(prerelease))
                return false;
        }

        var core = numbers.Split('.');
        if (core.Length != 3)
            return false;

        if (!TryParseNumber(core[0], int.MaxValue, out var major) ||
            !TryParseNumber(core[1], int.MaxValue, out var minor) ||
            !TryParseNumber(core[2], int.MaxValue, out var patch))
        {
            return false;
        }

        var channel = "";
        int? buildHigh = null;
        int? buildLow = null;
        if (identityPart is not null)
        {
            if (identityPart.Length == 0)
                return false;

            var partsMarker = identityPart.IndexOf('+');
            if (partsMarker < 0)
            {
                // channel-only form
                if (!IsValidChannel(identityPart))
                    return false;
                channel = identityPart;
            }
            else
            {
                var channelPart = identityPart[..partsMarker];
                var lowPart = identityPart[(partsMarker + 1)..];

                // Optional build channel before the last dot (e.g. "nightly.84"),
                // then the numeric build.
                var dot = channelPart.LastIndexOf('.');
                var highPart = dot < 0 ? channelPart : channelPart[(dot + 1)..];
                if (dot >= 0)
                {
                    channel = channelPart[..dot];
                    if (!IsValidChannel(channel))
                        return false;
                }

                // Both build parts are capped at ushort.MaxValue so that CommitPrefix can pack
                // them into one 32-bit value.
                if (!TryParseNumber(highPart, ushort.MaxValue, out var high) ||
                    !TryParseNumber(lowPart, ushort.MaxValue, out var low))
                {
                    return false;
                }

                buildHigh = high;
                buildLow = low;
            }
        }

        version = new ReleaseVersion(major, minor, patch, prerelease, channel,
            buildHigh, buildLow, text);
        return true;
    }

    // Decimal, no sign, and no leading zero on a multi-digit number. `\d+` alone accepts
    // "01" and "+1", which then compare unequal but mean the same thing.
    static bool TryParseNumber(string text, int max, out int value)
    {
        value = 0;
        // Ten digits keeps the text within long range, and the max check below rejects anything
        // above int.MaxValue.
        if (text.Length == 0 || text.Length > 10) return false;
        foreach (var c in text)
            if (!char.IsAsciiDigit(c)) return false;
        // A single "0" is still accepted; only a leading zero on a longer number is refused.
        if (text.Length > 1 && text[0] == '0') return false;
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            return false;
        if (n > max) return false;
        value = (int)n;
        return true;
    }

    static bool IsValidChannel(string text)
    {
        if (text.Length == 0) return false;

        // Build channel: ASCII letters only, so it stays filesystem-safe.

        foreach (var c in text)
        {
            if (!char.IsAsciiLetter(c))
                return false;
        }
        return true;
    }

    static bool IsValidPrerelease(string text)
    {
        if (text.Length == 0) return false;
        foreach (var part in text.Split('.'))
        {
            if (part.Length == 0) return false;
            var allDigits = true;
            foreach (var c in part)
            {
                if (char.IsAsciiDigit(c)) continue;
                if (!char.IsAsciiLetter(c) && c != '-') return false;
                allDigits = false;
            }
            // Numeric identifiers may not have leading zeros, which CompareIdentifier's
            // length-first comparison depends on. Mixed identifiers like "0a" may.
            if (allDigits && part.Length > 1 && part[0] == '0') return false;
        }
        return true;
    }

    // SemVer 2.0.0: a prerelease is lower than the release it precedes, and
    // identifiers are compared numerically when they are numeric.
    static int ComparePrerelease(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0) return 0;
        // A prerelease sorts below the plain release: 1.0.0-beta < 1.0.0.
        if (a.Length == 0) return 1;
        if (b.Length == 0) return -1;

        var ap = a.Split('.');
        var bp = b.Split('.');
        for (var i = 0; i < Math.Min(ap.Length, bp.Length); i++)
        {
            var c = CompareIdentifier(ap[i], bp[i]);
            if (c != 0) return c;
        }
        // When all shared identifiers are equal, the one with more identifiers is newer: beta <
        // beta.1.
        return ap.Length.CompareTo(bp.Length);
    }

    static int CompareIdentifier(string a, string b)
    {
        var aNum = IsAllDigits(a);
        var bNum = IsAllDigits(b);
        // Numeric identifiers carry no leading zeros, so the longer one is the larger
        // and equal lengths compare digit by digit.
        if (aNum && bNum)
            return a.Length == b.Length
                ? Math.Sign(string.CompareOrdinal(a, b))
                : a.Length.CompareTo(b.Length);
        // Numeric identifiers always sort below alphanumeric ones, so 1 < alpha.
        if (aNum) return -1;
        if (bNum) return 1;
        return Math.Sign(string.CompareOrdinal(a, b));
    }

    static bool IsAllDigits(string text)
    {
        foreach (var c in text)
        {
            if (!char.IsAsciiDigit(c)) return false;
        }
        return true;
    }
}
