using Rensadex.Contracts.Devices;

namespace Rensadex.DriverPlatformSDK.Models;

/// <summary>A driver that answers a query or suits a device, with its score and why it matched.</summary>
public sealed record DriverCandidate(DriverManifest Manifest, double Score, IReadOnlyList<string> Details);
