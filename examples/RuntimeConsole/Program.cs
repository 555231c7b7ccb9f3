// Starts the same AI runtime the window starts, without a window.
// Usage: dotnet run --project examples/RuntimeConsole [-- launch N]
using WeComMulti.App.Services;
using WeComMulti.Core.Services;

var config = new ConfigStore().Load();
await using var host = new AiRuntimeHost();
host.Start(config, Console.WriteLine);
Console.WriteLine(host.Status);

if (args is ["launch", var n] && int.TryParse(n, out var count))
{
    Console.WriteLine(await host.RunLaunchMissionAsync(new WeComLauncher(new CompatService()), config.WeComPath, count, null));
}
else
{
    Console.WriteLine("按 Enter 退出");
    Console.ReadLine();
}
