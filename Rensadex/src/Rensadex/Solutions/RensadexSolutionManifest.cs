using Rensadex.Domains.Audio.Composition;
using Rensadex.SolutionSDK;

namespace Rensadex.Solutions.RENSADEX.Composition;

/// <summary>
/// The RENSADEX core solution: the domain packs this node composes (today the audio domain).
/// </summary>
public sealed class RensadexSolutionManifest : ISolutionManifest
{
    public string Name => "RENSADEX";

    public IReadOnlyList<IDomainPack> DomainPacks { get; } = [new AudioDomainPack()];
}
