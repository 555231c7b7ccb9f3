// Stand-in server (see StandInServer.cs): the altanix chat service and an OpenAI-compatible planner
// endpoint on 127.0.0.1. Usage: dotnet run --project stubs/StandInServer -- [port] [embedToken]
using WeComMulti.Stubs;

var port = args.Length > 0 ? int.Parse(args[0]) : 5077;
var token = args.Length > 1 ? args[1] : "dev-token";
using var server = new StandInServer(port, token);
server.Start();
Console.WriteLine($"StandInServer: {server.BaseUrl}  embed token: {token}  (Ctrl+C stops it)");
Thread.Sleep(Timeout.Infinite);
