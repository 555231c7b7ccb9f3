using System.Text.Json;
using WeComMulti.Runtime.Abstractions;

namespace WeComMulti.Runtime.Tools;

/// <summary>Copies files under dataDir/backups/&lt;id&gt;; a manifest maps each copy back to its path.</summary>
public sealed class FileBackupService : IBackupService
{
    private readonly string _root;

    public FileBackupService(string dataDir)
    {
        _root = Path.Combine(dataDir, "backups");
        Directory.CreateDirectory(_root);
    }

    public async Task<string> CreateBackupAsync(IEnumerable<string> paths, CancellationToken ct)
    {
        var id = $"{DateTime.Now:yyyyMMddHHmmss}-{Guid.NewGuid():N}"[..23];
        var dir = Directory.CreateDirectory(Path.Combine(_root, id)).FullName;
        var saved = paths.Where(File.Exists).Select(Path.GetFullPath).ToList();
        for (var i = 0; i < saved.Count; i++)
            File.Copy(saved[i], Path.Combine(dir, $"{i}.bak"), true);
        await File.WriteAllTextAsync(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(saved), ct);
        return id;
    }

    public async Task RestoreAsync(string backupId, CancellationToken ct)
    {
        var dir = Path.Combine(_root, backupId);
        var saved = JsonSerializer.Deserialize<List<string>>(await File.ReadAllTextAsync(Path.Combine(dir, "manifest.json"), ct)) ?? new();
        for (var i = 0; i < saved.Count; i++)
            File.Copy(Path.Combine(dir, $"{i}.bak"), saved[i], true);
    }
}
