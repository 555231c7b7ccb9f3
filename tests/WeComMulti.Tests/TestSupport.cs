using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace WeComMulti.Tests;

internal static class TestSupport
{
    /// <summary>ApplicationData (config.json, the runtime's data) points at a temp folder for every test.</summary>
    [ModuleInitializer]
    internal static void UseTempAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("wcm-appdata-").FullName);

    public static readonly string StandInWeCom = Path.Combine(AppContext.BaseDirectory, "stubs", "WXWork.exe");

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Answers each request on 127.0.0.1 with respond(path) until disposed.</summary>
    public static HttpListener Serve(out string baseUrl, Func<string, (int status, string body)> respond)
    {
        baseUrl = $"http://127.0.0.1:{FreePort()}";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { break; }
                var (status, body) = respond(ctx.Request.Url!.AbsolutePath);
                ctx.Response.StatusCode = status;
                ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        });
        return listener;
    }
}
