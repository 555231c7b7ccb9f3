/*
 * Installs, lists and uninstalls plugins under a data directory's "plugins" folder. A .wcmp
 * package is a zip archive: ImportWcmp extracts it to a unique temp folder, reads and checks its
 * manifest.json, and copies the whole tree into a folder named after the manifest id. Uninstall
 * moves a plugin folder into the nested "quarantine" folder instead of deleting it, which is why
 * ListInstalled skips that folder. IsDirectPluginDir guards every id used to build a path.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace WeComMulti.Runtime.Plugins;

/// <summary>
/// Read from manifest.json with case-insensitive property names; any property missing from the JSON
/// keeps the default set here.
/// </summary>
public sealed class PluginManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "0.0.0";
    public List<string> Os { get; set; } = new();
    public List<string> Arch { get; set; } = new();
    public string MinRuntime { get; set; } = "1.0.0";
    public string Entry { get; set; } = "plugin.dll";
    public List<string> Capabilities { get; set; } = new();
    public string Kind { get; set; } = "sensor";
    public string? Sha256 { get; set; }
}

public sealed class PluginImportResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public string? PluginDir { get; init; }
    public PluginManifest? Manifest { get; init; }
}

public sealed class PluginImporter
{
    private readonly string _pluginsRoot;
    private readonly string _quarantineRoot;
    /// <summary>
    /// Creates both folders up front, so ListInstalled can enumerate the root without an existence
    /// check. Quarantine lives inside the plugins root, not beside it.
    /// </summary>
    public PluginImporter(string dataDir)
    {
        _pluginsRoot = Path.Combine(dataDir, "plugins");
        _quarantineRoot = Path.Combine(dataDir, "plugins", "quarantine");
        Directory.CreateDirectory(_pluginsRoot);
        Directory.CreateDirectory(_quarantineRoot);
    }
    public string PluginsRoot => _pluginsRoot;

    /// <summary>
    /// The Id in each tuple is the folder name, not manifest.id. Manifest is null when
    /// manifest.json is missing or fails to parse, so the folder is still listed.
    /// </summary>
    public IReadOnlyList<(string Id, string Dir, PluginManifest? Manifest)> ListInstalled()
    {
        var list = new List<(string, string, PluginManifest?)>();
        foreach (var dir in Directory.EnumerateDirectories(_pluginsRoot))
        {
            var name = Path.GetFileName(dir);
            if (name.Equals("quarantine", StringComparison.OrdinalIgnoreCase)) continue;
            var manPath = Path.Combine(dir, "manifest.json");
            PluginManifest? man = null;
            if (File.Exists(manPath))
                try { man = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(manPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); } catch { }
            list.Add((name, dir, man));
        }
        return list;
    }

    /// <summary>
    /// Every failure, including a bad zip or an I/O error, comes back as Success = false with a
    /// message rather than an exception. The temp folder is removed in every case.
    /// </summary>
    public PluginImportResult ImportWcmp(string wcmpPath, bool overwrite = false)
    {
        if (string.IsNullOrWhiteSpace(wcmpPath) || !File.Exists(wcmpPath))
            return new PluginImportResult { Success = false, Message = string.IsNullOrWhiteSpace(wcmpPath) ? "文件不存在" : "文件不存在: " + wcmpPath };

        // A new GUID per call keeps concurrent imports from extracting into the same folder.
        var tempDir = Path.Combine(Path.GetTempPath(), "wcmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tempDir);
            System.IO.Compression.ZipFile.ExtractToDirectory(wcmpPath, tempDir);
            var manPath = Path.Combine(tempDir, "manifest.json");
            if (!File.Exists(manPath)) return new PluginImportResult { Success = false, Message = "缺少 manifest.json" };
            var man = JsonSerializer.Deserialize<PluginManifest>(File.ReadAllText(manPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The id becomes a folder name, so it must resolve to a direct child of the plugins
            // root before any path is built from it.
            if (man is null || string.IsNullOrWhiteSpace(man.Id) || !IsDirectPluginDir(man.Id)) return new PluginImportResult { Success = false, Message = "manifest.id 无效" };
            if (!OsMatches(man)) return new PluginImportResult { Success = false, Message = "当前系统不匹配插件 os=[" + string.Join(',', man.Os) + "]" };

            // The hash check runs only when the manifest supplies one. If the Entry file is
            // missing, ReadAllBytes throws and the catch below reports its message.
            if (!string.IsNullOrWhiteSpace(man.Sha256))
            {
                // The manifest travels inside the package, so its hash covers the entry file.
                var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(tempDir, man.Entry))));
                if (!hash.Equals(man.Sha256, StringComparison.OrdinalIgnoreCase))
                    return new PluginImportResult { Success = false, Message = "SHA256 校验失败" };
            }

            var dest = Path.Combine(_pluginsRoot, man.Id);
            if (Directory.Exists(dest))
            {
                if (!overwrite) return new PluginImportResult { Success = false, Message = "插件已存在，可勾选覆盖" };
                // With overwrite set, the existing install is removed completely before copying,
                // so files from the old version do not linger.
                Directory.Delete(dest, true);
            }
            CopyDir(tempDir, dest);
            return new PluginImportResult { Success = true, Message = $"已导入 {man.Id} v{man.Version}", PluginDir = dest, Manifest = man };
        }
        catch (Exception ex)
        {
            return new PluginImportResult { Success = false, Message = ex.Message };
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the result already returned.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }

    public bool Uninstall(string pluginId)
    {
        if (string.IsNullOrWhiteSpace(pluginId) || !IsDirectPluginDir(pluginId)) return false;
        var dir = Path.Combine(_pluginsRoot, pluginId);
        if (!Directory.Exists(dir)) return false;
        // The name gets a timestamp to the second, so a plugin can be uninstalled more than once
        // and each copy stays separate in quarantine.
        var q = Path.Combine(_quarantineRoot, pluginId + "-" + DateTime.Now.ToString("yyyyMMddHHmmss"));
        Directory.Move(dir, q);
        return true;
    }

    /// <summary>
    /// Both paths are made absolute and trailing separators are trimmed, then the parent of root+id
    /// must equal root exactly. For example, "foo" gives parent == root and passes, while "a/b"
    /// (parent root/a) and "../x" (parent above root) fail.
    /// </summary>
    private bool IsDirectPluginDir(string id)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_pluginsRoot));
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, id)));
        var parent = Path.GetDirectoryName(full);
        return parent is not null && string.Equals(Path.TrimEndingDirectorySeparator(parent), root, StringComparison.Ordinal);
    }

    private static bool OsMatches(PluginManifest m)
    {
        // An empty os list means the plugin accepts any system; otherwise an entry must name the
        // current OS or be "*".
        if (m.Os.Count == 0) return true;
        string os = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : OperatingSystem.IsMacOS() ? "macos" : "unknown";
        return m.Os.Any(x => x.Equals(os, StringComparison.OrdinalIgnoreCase) || x == "*");
    }

    /// <summary>
    /// Keeps relative paths and creates subfolders as needed; existing files at the destination are
    /// overwritten.
    /// </summary>
    private static void CopyDir(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(src, f);
            var d = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(d)!);
            File.Copy(f, d, true);
        }
    }
}
