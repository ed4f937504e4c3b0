/*
 * Wraps HTTP calls to one server whose base URL and bearer token are set by Configure, which must
 * run before requests because Url simply prefixes BaseUrl, which starts empty. Every JSON call
 * funnels through SendAsync into SendRawAsync. Transport failures become an ApiException with no
 * status, and non-success responses go through ToException. ToException raises Unauthorized on a
 * 401 when a token is set and prefers the server's own error text. GetBytesAsync returns null
 * instead of throwing.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ChatApp.Shared;

namespace ChatApp.Client.Services;

/// <summary>API call failure with a message meant to be shown to the user.</summary>
public class ApiException : Exception
{
    /// <summary>
    /// A null status marks a failure that produced no HTTP response, which is exactly what
    /// IsNetwork reports.
    /// </summary>
    public ApiException(string message, HttpStatusCode? status = null) : base(message) => Status = status;

    public HttpStatusCode? Status { get; }

    public bool IsNetwork => Status is null;
}

/// <summary>
/// Thin wrapper around the server's REST API. Throws <see cref="ApiException"/>
/// with a friendly message for failed requests and network errors.
/// </summary>
public class ApiClient
{
    /// <summary>
    /// The 30-second timeout covers every call routed through SendRawAsync and GetBytesAsync; long
    /// transfers are meant to use Transfer instead.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);

    /// <summary>Client without a timeout, for long-running transfers.</summary>
    public HttpClient Transfer { get; } = new() { Timeout = Timeout.InfiniteTimeSpan };

    public string BaseUrl { get; private set; } = "";
    public string Token { get; private set; }

    /// <summary>Raised when the server rejects the token.</summary>
    public event Action Unauthorized;

    public void Configure(string baseUrl, string token = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        Token = token;
        foreach (var client in new[] { _http, Transfer })
        {
            // Both clients get the same header, and a null token removes Authorization from both.
            client.DefaultRequestHeaders.Authorization =
                token is null ? null : new AuthenticationHeaderValue("Bearer", token);
        }
    }

    public string Url(string path) => BaseUrl + path;

    public Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path, null);
    public Task<T> PostAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Post, path, body);
    public Task<T> PutAsync<T>(string path, object body) => SendAsync<T>(HttpMethod.Put, path, body);
    /// <summary>
    /// With readBody false the response body is ignored and the task completes once the status is
    /// known to be successful.
    /// </summary>
    public Task PostAsync(string path, object body = null) => SendAsync<object>(HttpMethod.Post, path, body, readBody: false);
    public Task DeleteAsync(string path) => SendAsync<object>(HttpMethod.Delete, path, null, readBody: false);

    /// <summary>Downloads raw bytes from an API path; null on failure.</summary>
    public async Task<byte[]> GetBytesAsync(string path)
    {
        try
        {
            // Any exception or non-success status yields null here, and Unauthorized is never
            // raised on this path.
            using var res = await _http.GetAsync(Url(path));
            return res.IsSuccessStatusCode ? await res.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<MeDto> UploadAvatarAsync(string filePath)
    {
        using var content = new MultipartFormDataContent();
        var bytes = await File.ReadAllBytesAsync(filePath);
        var part = new ByteArrayContent(bytes);
        // The content type is chosen from the extension; anything unrecognised, e.g. ".webp", is
        // sent as image/jpeg.
        part.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(filePath).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                _ => "image/jpeg"
            });
        content.Add(part, "file", Path.GetFileName(filePath));
        var req = new HttpRequestMessage(HttpMethod.Post, Url("/api/me/avatar")) { Content = content };
        return await SendRawAsync<MeDto>(req, true);
    }

    public Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken ct = default, bool readBody = true)
    {
        var req = new HttpRequestMessage(method, Url(path));
        if (body is not null)
        {
            // Serializing with body.GetType() uses the runtime type, so properties of anonymous or
            // derived objects are included.
            req.Content = JsonContent.Create(body, body.GetType(), options: _json);
        }
        return SendRawAsync<T>(req, readBody, ct);
    }

    private async Task<T> SendRawAsync<T>(HttpRequestMessage req, bool readBody, CancellationToken ct = default)
    {
        HttpResponseMessage res;
        try
        {
            res = await _http.SendAsync(req, ct);
        }
        // A cancelled transfer stays a cancellation, not a network error.
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // A timeout also surfaces as TaskCanceledException while ct is not cancelled, so it is
            // reported as a network error; a caller's own cancellation propagates unchanged.
            throw new ApiException("Cannot reach the server. Check your internet connection.");
        }

        using (res)
        {
            if (!res.IsSuccessStatusCode)
            {
                throw await ToException(res);
            }
            // Only an explicit zero Content-Length returns default; an unknown length, as with
            // chunked responses, still attempts to parse JSON.
            if (!readBody || res.Content.Headers.ContentLength == 0)
            {
                return default;
            }
            return await res.Content.ReadFromJsonAsync<T>(_json);
        }
    }

    public async Task<ApiException> ToException(HttpResponseMessage res)
    {
        // Requiring a configured token keeps a failed sign-in, made without one, from triggering
        // the session-ended handling.
        if (res.StatusCode == HttpStatusCode.Unauthorized && Token is not null)
        {
            Unauthorized?.Invoke();
        }
        var message = res.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Your session has ended. Please sign in again.",
            HttpStatusCode.TooManyRequests => "Too many attempts. Please wait a minute and try again.",
            _ => $"Server error ({(int)res.StatusCode})."
        };
        // If the body is missing or not an ErrorResponse, the status-based message stands; a 429
        // whose body carries an error text shows that text instead.
        try
        {
            var err = await res.Content.ReadFromJsonAsync<ErrorResponse>(_json);
            if (!string.IsNullOrWhiteSpace(err?.Error))
            {
                message = err.Error;
            }
        }
        catch { }
        return new ApiException(message, res.StatusCode);
    }
}
