using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Rensadex.ExternalApiGateway;

/// <summary>
/// The update-key check: a request for an update package passes only with an update token in the
/// <c>X-Update-Token</c> header, a compact JWS (HS256) whose <c>kid</c> names a key in
/// <see cref="CompleteKeyDatabase"/> and whose signature that key verifies. Anything else is
/// refused with 403.
/// </summary>
public sealed class ActualizeMiddleware(RequestDelegate next)
{
    private static readonly string[] UpdatePackages =
    [
        "rensadex-windows-installer.exe", "rensadex-linux-amd64.tar.gz", "rensadex-server-linux-amd64",
        "rensadex-android.apk", "rensadex-redhat-rpm.rpm", "rensadex-debian-deb.deb", "rensadex-macos.dmg",
    ];

    /// <summary>Installs the key resolver the check verifies update tokens with.</summary>
    public static void Configure(Func<string, byte[]?> keyResolver) => CompleteKeyDatabase.Instance.Use(keyResolver);

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        if (UpdatePackages.Any(path.Contains) && !IsValid(context.Request.Headers["X-Update-Token"].ToString()))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new { error = "A valid update token is required." });
            return;
        }
        await next(context);
    }

    internal static bool IsValid(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return false;
        try
        {
            using var header = JsonDocument.Parse(Base64UrlDecode(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "HS256"
                || header.RootElement.GetProperty("kid").GetString() is not { } keyId
                || CompleteKeyDatabase.Instance.Resolve(keyId) is not { } key)
                return false;
            var expected = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"));
            return CryptographicOperations.FixedTimeEquals(expected, Base64UrlDecode(parts[2]));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return false;
        }
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
