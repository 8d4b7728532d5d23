namespace IRGraph.API.Features.Studio;

/// <summary>
/// Heuristics for identifying professional audio hardware by device name.
/// </summary>
internal static class AudioDeviceClassifier
{
    // Lower-cased keyword → friendly manufacturer name (null = generic ASIO)
    private static readonly (string Keyword, string? Brand)[] _brands =
    [
        // Focusrite / Novation
        ("focusrite",          "Focusrite"),
        ("scarlett",           "Focusrite"),
        ("clarett",            "Focusrite"),

        // High-end studio desktops
        ("rme",                "RME"),
        ("motu",               "MOTU"),
        ("presonus",           "PreSonus"),
        ("behringer",          "Behringer"),
        ("steinberg",          "Steinberg"),
        ("universal audio",    "Universal Audio"),
        ("apollo",             "Universal Audio"),
        ("ssl",                "SSL"),
        ("audient",            "Audient"),
        ("antelope",           "Antelope"),
        ("apogee",             "Apogee"),
        ("avid",               "Avid"),
        ("digidesign",         "Avid"),
        ("native instruments", "Native Instruments"),
        ("roland",             "Roland"),
        ("zoom",               "Zoom"),
        ("tascam",             "TASCAM"),
        ("yamaha",             "Yamaha"),

        // Windows ASIO driver label or other explicit ASIO devices
        ("asio",               null),
    ];

    /// <summary>Returns true when the device name matches a known professional audio brand.</summary>
    public static bool IsProfessional(string name)
    {
        // Keywords are stored lower-case, so lowering the name makes matching case-insensitive. A
        // null name throws here.
        var lower = name.ToLowerInvariant();
        // Plain substring test: "Focusrite Scarlett 2i2" matches, and so does a bare ASIO label.
        return _brands.Any(b => lower.Contains(b.Keyword));
    }

    /// <summary>Returns a friendly manufacturer name, or null when the device is generic ASIO.</summary>
    public static string? DetectBrand(string name)
    {
        var lower = name.ToLowerInvariant();
        // Array order decides the result: the first keyword found that has a brand wins, and the
        // ASIO entry never returns.
        foreach (var (keyword, brand) in _brands)
            if (lower.Contains(keyword) && brand != null)
                return brand;
        // Returned for both ASIO-only and unmatched names; IsProfessional tells them apart.
        return null;
    }
}
