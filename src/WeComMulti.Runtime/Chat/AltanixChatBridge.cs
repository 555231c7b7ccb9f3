using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Chat;

public sealed class AltanixOptions
{
    public string ApiBase { get; set; } = "";
    public string Slug { get; set; } = "";
    public string EmbedToken { get; set; } = "";
    public string VisitorId { get; set; } = "";
    public string VisitorName { get; set; } = "";
}

/// <summary>
/// Chat bridge over the altanix embed API, authorised by the embed token: one call opens (or reuses)
/// the session of Slug and VisitorId, one posts into it, one reads the messages after a cursor, which
/// starts after the messages the session already held when it was opened.
/// A failed call is logged and never thrown, so a chat outage cannot fail a mission.
/// </summary>
public sealed class AltanixChatBridge : IChatBridge, IAsyncDisposable
{
    private readonly AltanixOptions _opt;
    private readonly Action<string> _log;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private string? _sessionId;
    private long _cursor;

    public AltanixChatBridge(AltanixOptions opt, Action<string> log)
    {
        _opt = opt;
        _log = log;
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", opt.EmbedToken);
    }

    public async Task<bool> EnsureSessionAsync(CancellationToken ct)
    {
        if (_sessionId is null)
        {
            var reply = await SendAsync(HttpMethod.Post, "", new { visitorId = _opt.VisitorId, visitorName = _opt.VisitorName }, ct);
            var id = reply?["sessionId"]?.GetValue<string>();
            // Messages already in the session are history: reading starts after the newest of them.
            var history = id is null ? null : await SendAsync(HttpMethod.Get, $"/{id}/messages?after=0", null, ct);
            if (history is not null)
            {
                _cursor = Math.Max(_cursor, history["messages"]!.AsArray().Select(m => m!["id"]!.GetValue<long>()).DefaultIfEmpty().Max());
                _sessionId ??= id;
            }
        }
        return _sessionId is not null;
    }

    public async Task PostAsync(string text, CancellationToken ct)
    {
        if (await EnsureSessionAsync(ct))
            await SendAsync(HttpMethod.Post, $"/{_sessionId}/messages", new { role = "visitor", text }, ct);
    }

    /// <summary>The owner's messages since the last read; empty while no session is open.</summary>
    public async Task<IReadOnlyList<string>> ReadOwnerMessagesAsync(CancellationToken ct)
    {
        var texts = new List<string>();
        if (!await EnsureSessionAsync(ct)) return texts;
        var reply = await SendAsync(HttpMethod.Get, $"/{_sessionId}/messages?after={_cursor}", null, ct);
        foreach (var m in reply?["messages"]?.AsArray() ?? [])
        {
            _cursor = Math.Max(_cursor, m!["id"]!.GetValue<long>());
            if (m["role"]?.GetValue<string>() == "owner")
                texts.Add(m["text"]?.GetValue<string>() ?? "");
        }
        return texts;
    }

    public Task PushProgressAsync(Mission mission, string message, CancellationToken ct) =>
        PostAsync($"[{mission.Id} {mission.State}] {message}", ct);

    public Task PushPrivilegeRequestAsync(Mission mission, PrivilegeLevel need, string howTo, CancellationToken ct) =>
        PostAsync($"[{mission.Id}] 需要权限 {need}：{howTo}", ct);

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        try
        {
            var url = $"{_opt.ApiBase.TrimEnd('/')}/api/embed/{Uri.EscapeDataString(_opt.Slug)}/sessions{path}";
            using var req = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
            using var resp = await _http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (resp.IsSuccessStatusCode)
                return JsonNode.Parse(text);
            _log($"聊天桥 HTTP {(int)resp.StatusCode}: {text}");
        }
        catch (Exception ex)
        {
            _log("聊天桥请求失败: " + ex.Message);
        }
        return null;
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}
