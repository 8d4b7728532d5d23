namespace Rensadex.Contracts.Capabilities;

/// <summary>
/// A capability's semantic version (major.minor.patch; minor and patch default to 0).
/// </summary>
public sealed record CapabilityVersion(int Major, int Minor, int Patch) : IComparable<CapabilityVersion>
{
    /// <summary>Throws <see cref="FormatException"/> for anything but one to three dot-separated non-negative numbers.</summary>
    public static CapabilityVersion Parse(string version)
    {
        var parts = (version ?? string.Empty).Trim().Split('.');
        if (parts.Length is < 1 or > 3 || parts.Any(p => !uint.TryParse(p, out _)))
            throw new FormatException($"'{version}' is not a capability version (major.minor.patch).");
        var numbers = parts.Select(int.Parse).Concat([0, 0]).ToArray();
        return new CapabilityVersion(numbers[0], numbers[1], numbers[2]);
    }

    /// <summary>
    /// True when this version can serve a request for <paramref name="requested"/>: same major
    /// version, and not older.
    /// </summary>
    public bool Satisfies(CapabilityVersion requested) =>
        Major == requested.Major && CompareTo(requested) >= 0;

    public int CompareTo(CapabilityVersion? other) =>
        other is null ? 1 : (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));

    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}
