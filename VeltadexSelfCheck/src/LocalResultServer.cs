using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace Veltadex.SelfCheck;

/// <summary>
/// Hands check results back to the web page on this machine's loopback port. A result is served
/// only to a request that names its callback token.
/// </summary>
public sealed class LocalResultServer : IDisposable
{
    public const int Port = 17890;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, SelfCheckResult> _results = new(StringComparer.Ordinal);

    public bool Start()
    {
        try
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
        }
        catch (HttpListenerException)
        {
            return false;
        }
        _ = Task.Run(ServeAsync);
        return true;
    }

    public bool Publish(SelfCheckResult result, string callbackToken)
    {
        if (!_listener.IsListening)
        {
            return false;
        }
        _results[callbackToken] = result;
        return true;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                var response = context.Response;
                // The page that asks is served from another origin.
                response.AddHeader("Access-Control-Allow-Origin", "*");
                if (context.Request.HttpMethod == "GET" && context.Request.QueryString["token"] is { } token && _results.TryGetValue(token, out var result))
                {
                    var body = JsonSerializer.SerializeToUtf8Bytes(result, JsonOptions);
                    response.ContentType = "application/json; charset=utf-8";
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                // Closing the listener ends the wait; a client that went away ends only its own request.
            }
        }
    }
}
