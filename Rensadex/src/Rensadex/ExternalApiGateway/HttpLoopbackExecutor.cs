using System.Text;
using Rensadex.Node.Security.Authentication;
using Rensadex.RuntimeGateway;
using Rensadex.RuntimeGateway.ControlPlane;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// Dispatches HTTP requests arriving over the Gateway WebSocket to this runtime's own
/// Kestrel loopback (127.0.0.1) instead of calling controllers directly — so every
/// middleware (authentication, audit logging) and every controller action applies to
/// control-plane-forwarded requests exactly as it does to local CLI/Dashboard traffic.
/// Implements [ILocalRuntimeExecutor] from Rensadex.RuntimeGateway.
/// </summary>
public sealed class HttpLoopbackExecutor(
    LocalAccessTokenService tokenService,
    IHttpClientFactory httpClientFactory,
    IServer server) : ILocalRuntimeExecutor
{
    private readonly LocalAccessTokenService _tokenService = tokenService;
    private readonly IHttpClientFactory _httpClientFactory = httpClientFactory;
    private readonly IServer _server = server;
    private string? _cachedBaseUrl;

    // Kestrel's configured bindings include wildcards ("http://+:5180", "http://0.0.0.0:5180",
    // "http://[::]:5180") which are valid for LISTENING but not for connecting — dialing them
    // from HttpLoopbackExecutor fails with "Name System error." Normalize to concrete loopback.
    private string ResolveBaseUrl()
    {
        // Resolved once and reused; a change to server addresses after the first request is not
        // picked up.
        if (_cachedBaseUrl is not null)
        {
            return _cachedBaseUrl;
        }

        // Only the first bound address is used. When the addresses feature is absent, port 5000 is
        // assumed.
        var raw = _server.Features.Get<IServerAddressesFeature>()
                      ?.Addresses.FirstOrDefault()
                  ?? RuntimeEndpointDefaults.DefaultBaseUrl;

        _cachedBaseUrl = raw
            .Replace("://+", "://localhost", StringComparison.Ordinal)
            .Replace("://0.0.0.0", "://localhost", StringComparison.Ordinal)
            .Replace("://[::]", "://localhost", StringComparison.Ordinal)
            .TrimEnd('/');

        return _cachedBaseUrl;
    }

    public async Task<GatewayResponse> ExecuteAsync(GatewayRequest request, CancellationToken cancellationToken)
    {
        var http = _httpClientFactory.CreateClient("HttpLoopbackExecutor");

        // The local token lets the forwarded request pass the same authentication middleware as
        // local callers.
        var localToken = await _tokenService.GetOrCreateAsync(cancellationToken).ConfigureAwait(false);
        var baseUrl = ResolveBaseUrl();

        // Path is appended as it is, so it must start with "/" and carry any query string. A null
        // Body sends no content; any other body goes as UTF-8 JSON.
        using var httpRequest = new HttpRequestMessage(new HttpMethod(request.Method), baseUrl + request.Path)
        {
            Content = request.Body is null
                ? null
                : new StringContent(request.Body, Encoding.UTF8, "application/json"),
        };
        httpRequest.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", localToken);

        // Non-success statuses are not thrown; they are returned with their body.
        using var response = await http.SendAsync(httpRequest, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // The correlation id is echoed so the remote caller can match the reply to its request.
        return new GatewayResponse(request.CorrelationId, (int)response.StatusCode, body);
    }
}
