using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Rensadex.Tests.Server;

[Collection(nameof(NodeServer))]
public sealed class RouteTableTests(NodeServer server)
{
    [Fact]
    public void No_method_and_route_pair_is_mapped_twice()
    {
        // An endpoint without method metadata accepts any method and counts as "*"; the leading
        // slash is trimmed so "x" and "/x" compare equal.
        var pairs = server.Factory.Services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>()
            .SelectMany(e => (e.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods ?? ["*"])
                .Select(method => $"{method} /{e.RoutePattern.RawText!.TrimStart('/')}"))
            .ToList();
        // More than 100 pairs shows the endpoints were collected, so an empty duplicate list means
        // something.
        Assert.True(pairs.Count > 100, $"{pairs.Count}");
        // Routes match without regard to case, so pairs that differ only in case count as
        // duplicates.
        Assert.Empty(pairs.GroupBy(p => p, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key));
    }
}
