/*
 * Registers this node with the Control Plane by posting parts of its manifest to the register
 * endpoint under the given URL, authorized with the caller's access token as a bearer header. A
 * non-success status makes the response body the error text. A success body is read as a
 * registration plus a runtime token. The token is handed to the authenticator, which writes it to
 * the credential store before the success result returns.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Rensadex.Node.Security.Manifest;

namespace Rensadex.Node.Security.Registration;

public sealed class NodeRegistrationService : INodeRegistration
{
    private readonly TokenNodeAuthenticator _auth;

    public NodeRegistrationService(TokenNodeAuthenticator authenticator) => _auth = authenticator;

    public async Task<NodeRegistrationResult> RegisterAsync(
        Guid organizationId, string accessToken, string controlPlaneUrl, NodeManifest manifest,
    CancellationToken cancellationToken = default)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // The name joins the platform with the first 8 hex digits of the node id, e.g.
        // linux-1a2b3c4d. DiscoveryProviders, Execution and Telemetry are not sent.
        var body = new
        {
            organizationId,
            name = $"{manifest.Platform}-{manifest.NodeId.ToString("N")[..8]}",
            nodeId = manifest.NodeId,
            version = manifest.Version,
            platform = manifest.Platform,
            capabilities = manifest.Capabilities,
            protocols = manifest.Protocols,
            drivers = manifest.Drivers
        };

        // TrimEnd('/') keeps a trailing slash in the URL from doubling before the path.
        using var response = await http.PostAsJsonAsync(
            $"{controlPlaneUrl.TrimEnd('/')}/runtimes/register", body, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync(cancellationToken);
            return new NodeRegistrationResult(false, Guid.Empty, null, err);
        }

        var result = await response.Content.ReadFromJsonAsync<RegisterRuntimeResponse>(cancellationToken);
        if (result is null)
            return new NodeRegistrationResult(false, Guid.Empty, null, "Empty response from Control Plane.");

        await _auth.SetCredentialAsync(result.RuntimeToken, cancellationToken);
        return new NodeRegistrationResult(true, result.Registration.Id, result.Registration.Name, null);
    }

    private sealed record RegisterRuntimeResponse(RuntimeRegistrationDto Registration, string RuntimeToken);
    private sealed record RuntimeRegistrationDto(Guid Id, string Name, Guid OrganizationId);
}
