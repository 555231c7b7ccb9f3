using System.Text.Json;
using WeComMulti.Core.Models;

namespace WeComMulti.Core.Services;

/// <summary>Compat data from the URL (then kept in the local file), else from the local file, else built-in defaults.</summary>
public sealed class CompatService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public CompatData Data { get; private set; } = new();

    public async Task LoadAsync(string? url, string localPath)
    {
        if (!string.IsNullOrWhiteSpace(url))
        {
            try
            {
                var json = await Http.GetStringAsync(url).ConfigureAwait(false);
                Data = JsonSerializer.Deserialize<CompatData>(json, Json) ?? new CompatData();
                try { File.WriteAllText(localPath, json); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                           or InvalidOperationException or NotSupportedException or UriFormatException) { }
        }

        try
        {
            Data = File.Exists(localPath)
                ? JsonSerializer.Deserialize<CompatData>(File.ReadAllText(localPath), Json) ?? new CompatData()
                : new CompatData();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Data = new CompatData();
        }
    }
}
