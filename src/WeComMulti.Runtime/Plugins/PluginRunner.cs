using System.Diagnostics;
using WeComMulti.Runtime.Abstractions;
using WeComMulti.Runtime.Models;

namespace WeComMulti.Runtime.Plugins;

/// <summary>
/// Runs installed plugins as processes from their folders (an Entry ending in .dll through dotnet).
/// A plugin that cannot start, crashes with an unhandled exception or outruns the timeout is
/// quarantined by the watchdog and refused from then on.
/// </summary>
public sealed class PluginRunner : IPluginRunner
{
    private readonly PluginImporter _importer;
    private readonly IRuntimeWatchdog _watchdog;
    private readonly TimeSpan _timeout;
    private Dictionary<string, (string Dir, PluginManifest Manifest)> _loaded = new();

    public PluginRunner(PluginImporter importer, IRuntimeWatchdog watchdog, TimeSpan? timeout = null)
    {
        _importer = importer;
        _watchdog = watchdog;
        _timeout = timeout ?? TimeSpan.FromSeconds(30);
        Reload();
    }

    public IReadOnlyList<string> LoadedPluginIds => _loaded.Keys.ToList();

    public void Reload() => _loaded = _importer.ListInstalled()
        .Where(p => p.Manifest is not null && !_watchdog.QuarantinedPlugins.Contains(p.Id))
        .ToDictionary(p => p.Id, p => (p.Dir, p.Manifest!));

    public async Task<(bool ok, string detail)> InvokeAsync(MissionStep step, CancellationToken ct)
    {
        var id = step.Inputs.GetValueOrDefault("pluginId") ?? "";
        if (_watchdog.QuarantinedPlugins.Contains(id))
            return (false, $"插件已隔离: {id}");
        if (!_loaded.TryGetValue(id, out var plugin))
            return (false, $"插件未安装或未加载: {id}");

        var entry = Path.Combine(plugin.Dir, plugin.Manifest.Entry);
        var args = step.Inputs.GetValueOrDefault("args") ?? "";
        var viaDotnet = entry.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
        var psi = new ProcessStartInfo
        {
            FileName = viaDotnet ? "dotnet" : entry,
            Arguments = viaDotnet ? $"\"{entry}\" {args}" : args,
            WorkingDirectory = plugin.Dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_timeout);
        Process? p = null;
        try
        {
            p = Process.Start(psi)!;
            var stdout = p.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderr = p.StandardError.ReadToEndAsync(timeout.Token);
            await p.WaitForExitAsync(timeout.Token);
            var output = (await stdout + await stderr).Trim();
            if (p.ExitCode != 0 && output.Contains("Unhandled exception", StringComparison.OrdinalIgnoreCase))
                return Fault(id, output);
            return (p.ExitCode == 0, p.ExitCode == 0 ? output : $"插件 exit {p.ExitCode}: {output}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            try { p?.Kill(true); } catch { }
            return Fault(id, $"超时 {_timeout.TotalSeconds:0}s");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Fault(id, ex.Message);
        }
        finally
        {
            p?.Dispose();
        }
    }

    private (bool ok, string detail) Fault(string id, string error)
    {
        _watchdog.ReportPluginFault(id, error);
        Reload();
        return (false, $"插件 {id} 故障，已隔离: {error}");
    }
}
