/*
 * Signs in to, and re-checks sessions against, an account service whose HTTPS address is read once
 * at construction from an environment variable or a desktop-auth.json file beside the executable.
 * LoginAsync and VerifyAsync POST a small JSON action payload with the same client id. They accept
 * a reply that may be wrapped in a "result" object and then in a "body" string of JSON. They
 * require "ok" to be true, read the user and expiry, and reject sessions already past expiry.
 * Every rejection, including unparseable replies, reaches callers as DesktopAuthException, while
 * network errors and cancellation keep their own types.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Veltadex.SelfCheck;

/// <summary>
/// ExpireAt is Unix time in milliseconds; 0 or less means no local expiry check is made.
/// </summary>
public sealed record DesktopAuthSession(string Token, string Username, long ExpireAt);

public sealed class DesktopAuthException : Exception
{
    public DesktopAuthException(string message) : base(message) { }
}

public sealed class DesktopAuthClient
{
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails the success-status check and becomes a
    /// DesktopAuthException rather than a POST to another address.
    /// </summary>
    private readonly HttpClient _http;

    public DesktopAuthClient()
    {
        // Read once here, so later changes to the variable or file are not seen by this instance.
        Endpoint = LoadEndpoint();
        _http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    public string Endpoint { get; }

    public async Task<DesktopAuthSession> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Endpoint))
        {
            throw new DesktopAuthException("尚未配置账号验证服务地址。请联系管理员配置 desktop-auth.json 或 VELTADEX_AUTH_ENDPOINT。");
        }
        // A relative or plain-http address is rejected before any request, so credentials are only
        // posted over HTTPS.
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new DesktopAuthException("账号验证服务地址必须使用 HTTPS。");
        }

        var payload = new
        {
            action = "login",
            username = username.Trim(),
            password,
            clientId = "self-check-desktop",
            clientVersion = "1"
        };
        using var response = await _http.PostAsJsonAsync(Endpoint, payload, cancellationToken);
        // The body is read before the status check, but on a non-2xx reply only the status code
        // reaches the exception text.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new DesktopAuthException($"账号验证服务返回 HTTP {(int)response.StatusCode}。");
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("result", out var outer) && outer.ValueKind == JsonValueKind.Object)
            {
                root = outer;
            }

            // The unwrapped document is kept alive until the end of the try block because root
            // points into it, and disposing it earlier would invalidate root.
            using var wrapped = TryParseBody(root, out var parsed) ? parsed : null;
            if (wrapped != null)
            {
                root = wrapped.RootElement;
            }

            // Only the JSON literal true passes; a string "true" or the number 1 counts as
            // failure, and the server's "msg" is shown when it is non-blank.
            if (!(root.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True))
            {
                var message = root.TryGetProperty("msg", out var messageElement) ? messageElement.GetString() : null;
                throw new DesktopAuthException(string.IsNullOrWhiteSpace(message) ? "账号或密码错误。" : message);
            }

            var token = root.TryGetProperty("token", out var tokenElement) ? tokenElement.GetString() : null;
            var user = root.TryGetProperty("user", out var userElement) && userElement.ValueKind == JsonValueKind.Object
                ? userElement.TryGetProperty("username", out var usernameElement) ? usernameElement.GetString() : null
                : null;
            // A missing or non-integer expireAt becomes 0, which skips the expiry check below.
            var expireAt = root.TryGetProperty("expireAt", out var expireElement) && expireElement.TryGetInt64(out var expireValue)
                ? expireValue
                : 0L;
            if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(user))
            {
                throw new DesktopAuthException("账号验证服务返回的数据不完整。");
            }
            // For example, expireAt 1700000000000 with the clock already past that instant is
            // rejected; any future value or 0 is accepted.
            if (expireAt > 0 && expireAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                throw new DesktopAuthException("账号已过期。");
            }

            return new DesktopAuthSession(token, user, expireAt);
        }
        catch (JsonException)
        {
            throw new DesktopAuthException("账号验证服务返回了无法识别的数据。");
        }
    }

    /// <summary>
    /// Sends only the token and returns a copy with the same token but with refreshed username and
    /// expiry; an expiry the server omits falls back to the stored one, so it is still checked
    /// locally.
    /// </summary>
    public async Task<DesktopAuthSession> VerifyAsync(DesktopAuthSession session, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(Endpoint))
        {
            throw new DesktopAuthException("Auth endpoint is not configured.");
        }
        if (!Uri.TryCreate(Endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new DesktopAuthException("Auth endpoint must use HTTPS.");
        }

        var payload = new
        {
            action = "verify",
            token = session.Token,
            clientId = "self-check-desktop",
            clientVersion = "1"
        };
        using var response = await _http.PostAsJsonAsync(Endpoint, payload, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new DesktopAuthException($"Auth service returned HTTP {(int)response.StatusCode}.");
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("result", out var outer) && outer.ValueKind == JsonValueKind.Object)
            {
                root = outer;
            }

            using var wrapped = TryParseBody(root, out var parsed) ? parsed : null;
            if (wrapped != null)
            {
                root = wrapped.RootElement;
            }

            if (!(root.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True))
            {
                var message = root.TryGetProperty("msg", out var messageElement) ? messageElement.GetString() : null;
                throw new DesktopAuthException(string.IsNullOrWhiteSpace(message)
                    ? "Account session is no longer valid."
                    : message);
            }

            var user = root.TryGetProperty("user", out var userElement) && userElement.ValueKind == JsonValueKind.Object
                ? userElement.TryGetProperty("username", out var usernameElement) ? usernameElement.GetString() : null
                : null;
            var expireAt = root.TryGetProperty("expireAt", out var expireElement) && expireElement.TryGetInt64(out var expireValue)
                ? expireValue
                : session.ExpireAt;
            if (string.IsNullOrWhiteSpace(user))
            {
                throw new DesktopAuthException("Auth service returned incomplete session data.");
            }
            if (expireAt > 0 && expireAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            {
                throw new DesktopAuthException("Account session has expired.");
            }

            // The with expression leaves the caller's record unchanged and copies Token across.
            return session with { Username = user, ExpireAt = expireAt };
        }
        catch (JsonException)
        {
            throw new DesktopAuthException("Auth service returned invalid data.");
        }
    }

    /// <summary>
    /// A non-blank environment variable wins over the file. A missing file, unreadable JSON, or an
    /// absent or non-string "endpoint" all yield "", which both request methods report as
    /// unconfigured.
    /// </summary>
    private static string LoadEndpoint()
    {
        var env = Environment.GetEnvironmentVariable("VELTADEX_AUTH_ENDPOINT");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

        var file = Path.Combine(AppContext.BaseDirectory, "desktop-auth.json");
        if (!File.Exists(file)) return "";
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            return doc.RootElement.TryGetProperty("endpoint", out var endpoint)
                ? endpoint.GetString()?.Trim() ?? ""
                : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Succeeds only when "body" is a non-blank string holding valid JSON, so
    /// {"result":{"body":"{\"ok\":true}"}} unwraps twice. On true the caller owns and must dispose
    /// the document; on false it is null.
    /// </summary>
    private static bool TryParseBody(JsonElement root, out JsonDocument document)
    {
        document = null!;
        if (!root.TryGetProperty("body", out var body) || body.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        var text = body.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        try
        {
            document = JsonDocument.Parse(text);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
