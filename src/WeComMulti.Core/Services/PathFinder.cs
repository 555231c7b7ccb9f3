using System.Diagnostics;
using Microsoft.Win32;

namespace WeComMulti.Core.Services;

public sealed class PathFinder
{
    public const string ExecutableName = "WXWork.exe";

    /// <summary>The first valid WXWork.exe from the registry or the usual install folders, else null.</summary>
    public string? Find()
    {
        var candidates = new List<string>();
        if (OperatingSystem.IsWindows() && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Tencent\WXWork", "Executable", null) is string registered)
            candidates.AddRange([registered, Path.Combine(registered, ExecutableName)]);
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var root = Environment.GetFolderPath(folder);
            if (root.Length > 0)
                candidates.Add(Path.Combine(root, "WXWork", ExecutableName));
        }
        return candidates.FirstOrDefault(IsValidWeComExecutable);
    }

    public static bool IsValidWeComExecutable(string? path) =>
        !string.IsNullOrWhiteSpace(path)
        && File.Exists(path)
        && Path.GetFileName(path).Equals(ExecutableName, StringComparison.OrdinalIgnoreCase);

    public static string? GetFileVersion(string path)
    {
        try
        {
            var version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            return string.IsNullOrWhiteSpace(version) ? null : version;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
    }
}
