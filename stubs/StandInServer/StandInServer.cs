// STAND-IN, not the real services. It lets WeComMulti's chat bridge and LLM planner run on a
// machine without them, listening on 127.0.0.1 only:
//  - the altanix chat embed API: sessions and messages kept in memory, every call checked against
//    the embed token ("Authorization: Bearer <token>", 401 otherwise);
//      POST /api/embed/{slug}/sessions                    {"visitorId","visitorName"} -> {"sessionId"} (same visitor, same session)
//      POST /api/embed/{slug}/sessions/{id}/messages      {"role":"owner"|"visitor","text"} -> {"id"}
//      GET  /api/embed/{slug}/sessions/{id}/messages?after=N -> {"messages":[{"id","role","text"}]}
//  - an OpenAI-compatible POST /v1/chat/completions: the reply's content is a mission plan in the JSON
//    form LlmIntentPlanner asks for, made from the last user message (Analyze, then HttpSmoke for a
//    URL in the text, else IndexRefresh); a malformed request gets 400.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace WeComMulti.Stubs;

public sealed class StandInServer : IDisposable
{
    private sealed record Message(long Id, string Role, string Text);

    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();
    private readonly string _token;
    private readonly ConcurrentDictionary<string, List<Message>> _sessions = new();
    private readonly ConcurrentDictionary<string, string> _sessionOfVisitor = new();

    public StandInServer(int port, string embedToken)
    {
        _token = embedToken;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    private void Handle(HttpListenerContext ctx)
    {
        int status;
        object reply;
        try
        {
            (status, reply) = Route(ctx.Request);
        }
        catch (Exception ex)
        {
            (status, reply) = (400, new { error = ex.Message });
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply, Json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private (int, object) Route(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath.TrimEnd('/');
        var body = req.HasEntityBody ? JsonNode.Parse(new StreamReader(req.InputStream).ReadToEnd()) : null;
        if (req.HttpMethod == "POST" && path == "/v1/chat/completions")
            return (200, Completion(body!));

        var parts = path.Trim('/').Split('/');
        if (parts is not ["api", "embed", var slug, "sessions", ..])
            return (404, new { error = "not found" });
        if (req.Headers["Authorization"] != "Bearer " + _token)
            return (401, new { error = "invalid embed token" });

        if (parts.Length == 4 && req.HttpMethod == "POST")
        {
            var visitor = body!["visitorId"]!.GetValue<string>();
            var id = _sessionOfVisitor.GetOrAdd($"{slug}/{visitor}", _ => Guid.NewGuid().ToString("N"));
            _sessions.TryAdd(id, new List<Message>());
            return (200, new { sessionId = id });
        }
        if (parts is [.., "messages"] && parts.Length == 6 && _sessions.TryGetValue(parts[4], out var messages))
        {
            lock (messages)
            {
                if (req.HttpMethod == "POST")
                {
                    var m = new Message(messages.Count + 1, body!["role"]?.GetValue<string>() ?? "visitor", body["text"]!.GetValue<string>());
                    messages.Add(m);
                    return (200, new { id = m.Id });
                }
                var after = long.TryParse(req.QueryString["after"], out var n) ? n : 0;
                return (200, new { messages = messages.Where(m => m.Id > after).Select(m => new { id = m.Id, role = m.Role, text = m.Text }).ToList() });
            }
        }
        return (404, new { error = "no such session" });
    }

    private static object Completion(JsonNode body)
    {
        var text = body["messages"]!.AsArray().Last(m => m!["role"]!.GetValue<string>() == "user")!["content"]!.GetValue<string>();
        var url = Regex.Match(text, @"https?://[^\s""'，。]+").Value;
        var steps = new List<object> { new { id = "s1", action = "Analyze", requiredLevel = "P0", inputs = new { intent = text } } };
        steps.Add(url.Length > 0
            ? new { id = "s2", action = "HttpSmoke", requiredLevel = "P0", inputs = new { url }, verify = new { commands = Array.Empty<string>(), httpGet = url, expect = "status200" } }
            : new { id = "s2", action = "IndexRefresh", requiredLevel = "P0" });
        var plan = JsonSerializer.Serialize(new { intent = text, requiredLevel = "P0", steps }, Json);
        return new
        {
            id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = plan }, finish_reason = "stop" } }
        };
    }

    public void Dispose() => _listener.Close();
}
