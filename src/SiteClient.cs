/*
 * Defines the JSON records the site returns and a client that sends requests to it. SendAsync
 * attaches a bearer token once one is set and parses either the typed result or an error body.
 */
using System.Net.Http.Json;

namespace DorviRix.Launcher;

public record Status(bool Online, int Players, int Max);

public record Profile(string Username, string Email, string Status, string? HeadUrl);

public record ManifestFile(string Path, string Sha256);

public record Manifest(string Version, string MainClass, string[] Classpath, ManifestFile[] Files);

/// <summary>The project site's API; a refused request throws with the site's own error text.</summary>
public sealed class SiteClient(Uri site)
{
    private readonly HttpClient _http = new() { BaseAddress = site };

    public string Token { get; set; } = string.Empty;

    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        // An empty token sends no Authorization header, so status and login requests go out
        // without one.
        if (Token.Length > 0)
        {
            request.Headers.Authorization = new("Bearer", Token);
        }

        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
            // Uses the reason phrase when the body has no error field.
            throw new HttpRequestException(error?.GetValueOrDefault("error") ?? response.ReasonPhrase);
        }

        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    /// <summary>
    /// Bypasses the token and the error-body parsing; a failed status throws HttpRequestException
    /// without the site's text.
    /// </summary>
    public Task<byte[]> GetBytesAsync(string path) => _http.GetByteArrayAsync(path);
}
