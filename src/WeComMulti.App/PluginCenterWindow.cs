using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WeComMulti.Runtime.Plugins;

namespace WeComMulti.App;

/// <summary>
/// Window to list, import and uninstall plugin packages. After every change it calls the optional
/// afterImport callback first and then rebuilds the list.
/// </summary>
public class PluginCenterWindow : Window
{
    private readonly PluginImporter _importer;
    private readonly Action? _afterImport;

    public PluginCenterWindow(PluginImporter importer, Action? afterImport = null)
    {
        _importer = importer;
        _afterImport = afterImport;
        Title = "插件中心";
        Width = 560;
        Height = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // FindResource throws if this key is missing from the application resources. The same
        // holds for every style and brush looked up below.
        Background = (Brush)Application.Current.FindResource("BgBrush");

        var panel = new DockPanel { Margin = new Thickness(16) };
        var title = new TextBlock { Text = "导入 .wcmp 插件", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12), Foreground = (Brush)Application.Current.FindResource("TextBrush") };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(toolbar, Dock.Top);
        var import = new Button { Content = "导入插件…", Style = (Style)Application.Current.FindResource("PrimaryButton"), Margin = new Thickness(0, 0, 8, 0) };
        var importSample = new Button { Content = "导入示例", Style = (Style)Application.Current.FindResource("SecondaryButton"), Margin = new Thickness(0, 0, 8, 0) };
        var refresh = new Button { Content = "刷新", Style = (Style)Application.Current.FindResource("SecondaryButton"), Margin = new Thickness(0, 0, 8, 0) };
        var uninstall = new Button { Content = "卸载选中", Style = (Style)Application.Current.FindResource("SecondaryButton") };
        toolbar.Children.Add(import);
        toolbar.Children.Add(importSample);
        toolbar.Children.Add(refresh);
        toolbar.Children.Add(uninstall);
        panel.Children.Add(toolbar);

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = (Brush)Application.Current.FindResource("MutedBrush") };
        DockPanel.SetDock(status, Dock.Bottom);
        // Status is docked before the list is added, because the last child of a DockPanel fills
        // the remaining space.
        panel.Children.Add(status);

        var list = new ListBox { Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(list);
        Content = panel;

        void Refresh()
        {
            list.Items.Clear();
            foreach (var (id, dir, manifest) in _importer.ListInstalled())
            {
                // A package without a readable manifest is shown by its id alone.
                var label = manifest is null
                    ? id
                    : $"{manifest.Id}  v{manifest.Version}  [{manifest.Kind}]  caps={string.Join(',', manifest.Capabilities)}";
                list.Items.Add(new PluginRow(id, label, dir));
            }
            status.Text = $"目录: {_importer.PluginsRoot}";
        }

        void TryImport(string file, bool askOverwrite)
        {
            // With askOverwrite false the import overwrites without asking.
            var overwrite = !askOverwrite || System.Windows.MessageBox.Show(
                this,
                "若已存在同名插件，是否覆盖？",
                "导入",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;

            var result = _importer.ImportWcmp(file, overwrite);
            // Refresh overwrites the status with the plugins directory, so the import message is
            // set again after it.
            status.Text = result.Message;

            if (result.Success)
            {
                _afterImport?.Invoke();
                Refresh();
                status.Text = result.Message;
            }
            else
            {
                System.Windows.MessageBox.Show(this, result.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        import.Click += (_, _) =>
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择插件包",
                Filter = "WeCom 插件|*.wcmp;*.zip|所有文件|*.*"
            };
            // ShowDialog returns null or false on cancel; both abort.
            if (dlg.ShowDialog(this) != true) return;
            TryImport(dlg.FileName, askOverwrite: true);
        };

        importSample.Click += (_, _) =>
        {
            var samples = FindSampleWcmps();
            if (samples.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "未找到示例 .wcmp。请先运行 scripts\\pack-plugin-samples.ps1，或从 plugins-samples 目录导入。",
                    "导入示例",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var ok = 0;
            foreach (var file in samples)
            {
                // Samples always overwrite. Failures are only counted, not reported one by one.
                var result = _importer.ImportWcmp(file, overwrite: true);
                if (result.Success) ok++;
            }

            // The callback and refresh run even when no sample imported, so the count can read
            // 0/N.
            _afterImport?.Invoke();
            Refresh();
            status.Text = $"已导入示例 {ok}/{samples.Count} 个";
        };

        refresh.Click += (_, _) => Refresh();

        uninstall.Click += (_, _) =>
        {
            if (list.SelectedItem is not PluginRow row) return;
            if (System.Windows.MessageBox.Show(this, $"卸载插件 {row.Id}？", "确认", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            _importer.Uninstall(row.Id);
            _afterImport?.Invoke();
            Refresh();
            // Set after Refresh, which would otherwise replace it with the directory text.
            status.Text = "已移入 quarantine";
        };

        Refresh();
    }

    private static List<string> FindSampleWcmps()
    {
        // Looks next to the executable, then four and five directories above it.
        var candidates = new List<string>
        {
            Path.Combine(AppContext.BaseDirectory, "plugins-samples"),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "plugins-samples")),
            Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "plugins-samples"))
        };

        var files = new List<string>();
        // Paths that resolve to the same directory are searched once, ignoring case.
        foreach (var dir in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir)) continue;
            files.AddRange(Directory.EnumerateFiles(dir, "*.wcmp"));
        }

        // A file reached through two candidate paths is listed once.
        return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private sealed record PluginRow(string Id, string Label, string Dir)
    {
        /// <summary>
        /// The ListBox shows this label because rows are added as plain objects.
        /// </summary>
        public override string ToString() => Label;
    }
}
