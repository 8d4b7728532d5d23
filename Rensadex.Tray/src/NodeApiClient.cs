using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rensadex.Tray;

/// <summary>
/// Every failure path returns null or false instead of throwing, so callers only ever branch on the
/// result.
/// </summary>
sealed class NodeApiClient : IDisposable
{
    /// <summary>
    /// Web defaults match property names case-insensitively and write camelCase request bodies.
    /// </summary>
    static readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private string? _cachedToken;
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    internal NodeApiClient(string baseUrl = "http://localhost:5000")
    {
        _baseUrl = baseUrl.TrimEnd('/');
        // A short timeout keeps a dead node from stalling a poll tick or a menu action for long.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
    }

    internal async Task<NodeStatusDto?> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            // Connection errors, timeouts, non-success codes and bad JSON all come back as null,
            // which the UI treats as disconnected.
            return await _http.GetFromJsonAsync<NodeStatusDto>($"{_baseUrl}/node/status", _json, ct);
        }
        catch
        {
            return null;
        }
    }

    internal async Task<bool> PauseAsync(string? reason = null, CancellationToken ct = default)
    {
        // The cast gives both branches one type; without a reason an empty JSON object is still
        // sent as the body.
        var body = reason is not null ? new { reason } : (object)new { };
        return await SendAuthedAsync(HttpMethod.Post, "/node/pause", body, ct);
    }

    internal async Task<bool> ResumeAsync(CancellationToken ct = default)
    {
        return await SendAuthedAsync(HttpMethod.Post, "/node/resume", null, ct);
    }

    internal async Task<bool> RestartAsync(CancellationToken ct = default)
    {
        return await SendAuthedAsync(HttpMethod.Post, "/node/restart", null, ct);
    }

    internal async Task<bool> ShutdownAsync(CancellationToken ct = default)
    {
        return await SendAuthedAsync(HttpMethod.Post, "/node/shutdown", null, ct);
    }

    internal async Task<bool> IsNodeReachableAsync(CancellationToken ct = default)
    {
        try
        {
            using var response = await _http.GetAsync($"{_baseUrl}/node/status", ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> SendAuthedAsync(
        HttpMethod method,
        string path,
        object? body,
        CancellationToken ct)
    {
        try
        {
            // A null token is still sent, just without an Authorization header, so the node
            // decides whether to reject it.
            var token = await GetTokenAsync(ct);
            using var response = await SendOnceAsync(method, path, body, token, ct);

            // The cached token may have been rotated since it was last fetched.
            // On 401, force-refresh and retry once.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // The first response is released before the retry; disposing it again at scope end
                // is harmless.
                response.Dispose();
                var refreshed = await GetTokenAsync(ct, forceRefresh: true);
                // Exactly one retry; a second 401 yields false rather than looping.
                using var retry = await SendOnceAsync(method, path, body, refreshed, ct);
                return retry.IsSuccessStatusCode;
            }

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private async Task<HttpResponseMessage> SendOnceAsync(
        HttpMethod method,
        string path,
        object? body,
        string? token,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, $"{_baseUrl}{path}");
        if (body is not null)
            request.Content = JsonContent.Create(body, options: _json);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await _http.SendAsync(request, ct);
    }

    private async Task<string?> GetTokenAsync(CancellationToken ct, bool forceRefresh = false)
    {
        // Fast path without the lock once a token is cached and no refresh is forced.
        if (!forceRefresh && _cachedToken is not null)
            return _cachedToken;

        await _tokenLock.WaitAsync(ct);
        try
        {
            // Checked again under the lock so concurrent callers waiting on it reuse the token
            // fetched by the first one.
            if (!forceRefresh && _cachedToken is not null)
                return _cachedToken;

            var dto = await _http.GetFromJsonAsync<LocalTokenDto>(
                $"{_baseUrl}/runtime/local-token", _json, ct);
            // A reply without a token clears the cache, so the next call fetches again.
            _cachedToken = dto?.Token;
            return _cachedToken;
        }
        catch
        {
            // Any fetch error, including cancellation while fetching, yields null; Release in
            // finally still runs because the wait succeeded.
            return null;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _tokenLock.Dispose();
    }

    private sealed class LocalTokenDto
    {
        [JsonPropertyName("token")]
        public string? Token { get; set; }
    }
}
