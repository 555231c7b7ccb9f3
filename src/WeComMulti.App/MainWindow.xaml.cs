/*
 * Finds the WeCom executable, tracks how many copies to open, checks the environment and launches
 * the instances. Launches go either straight through WeComLauncher or as a mission run by the AI
 * runtime. OnLoaded restores or searches for the path, runs the environment check, starts the AI
 * runtime, loads compatibility data and may start a silent update check. All settings live in the
 * shared _config object, and path, count and AI setting changes are saved through _configStore as
 * soon as they are made. The _busy flag and the latest PrerequisiteReport decide whether the
 * launch button is enabled.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using WeComMulti.App.Services;
using WeComMulti.Core.Models;
using WeComMulti.Core.Native;
using WeComMulti.Core.Services;

namespace WeComMulti.App;

public partial class MainWindow : Window
{
    private readonly ConfigStore _configStore = new();
    private readonly PathFinder _pathFinder = new();
    private readonly CompatService _compatService = new();
    /// <summary>
    /// Assigned in the constructor rather than inline because it needs _compatService, and C# field
    /// initializers cannot refer to other instance fields.
    /// </summary>
    private readonly WeComLauncher _launcher;
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Disposed when the window closes, before an elevated restart, and when AI settings are saved.
    /// In the last case it is started again straight away.
    /// </summary>
    private readonly AiRuntimeHost _ai = new();
    private AppConfig _config;
    /// <summary>
    /// Replaced in OnLoaded by the saved count clamped to the configured range. Minus_Click and
    /// Plus_Click keep it inside that range afterwards.
    /// </summary>
    private int _count = 2;
    /// <summary>
    /// True only while Launch_Click is launching. It blocks a second click and stops
    /// RefreshEnvironmentCheck from re-enabling the button mid-launch.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Null until the first RefreshEnvironmentCheck call, which overwrites it on every run.
    /// </summary>
    private PrerequisiteReport? _lastEnv;

    public MainWindow()
    {
        InitializeComponent();
        _launcher = new WeComLauncher(_compatService);
        _config = _configStore.Load();
        Loaded += OnLoaded;
        // Exceptions from disposal are swallowed so closing the window cannot fail because of the
        // AI runtime.
        Closed += async (_, _) =>
        {
            try { await _ai.DisposeAsync(); } catch { }
        };
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var ver = Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = $"v{ver?.ToString(3) ?? "1.0.0"}" + (NativeMethods.IsAdministrator() ? " · 管理员" : string.Empty);

        // A saved count of 12 with a range of 1 to 10 becomes 10. Math.Clamp throws
        // ArgumentException if the configured minimum exceeds the maximum.
        _count = Math.Clamp(_config.InstanceCount, _config.MinInstanceCount, _config.MaxInstanceCount);
        CountText.Text = _count.ToString();

        // The saved path is reused only while it still points at a valid executable; otherwise a
        // fresh search runs.
        if (PathFinder.IsValidWeComExecutable(_config.WeComPath))
        {
            PathBox.Text = _config.WeComPath;
            SetStatus("已加载上次路径。", false);
        }
        else
        {
            await FindPathAsync();
        }

        // Runs after the path is settled because the check reads PathBox. FindPathAsync has
        // already run one check of its own, so this can be the second.
        RefreshEnvironmentCheck();
        StartAiRuntime();

        var compatPath = Path.Combine(AppContext.BaseDirectory, "compat.json");
        // compat.json is looked for next to the executable and is passed alongside the remote
        // CompatUrl.
        await _compatService.LoadAsync(_config.CompatUrl, compatPath);

        if (_config.CheckUpdateOnStartup && !string.IsNullOrWhiteSpace(_config.UpdateUrl))
            _ = CheckUpdateInternalAsync(apply: true, silent: true);
    }

    private void StartAiRuntime()
    {
        try
        {
            // The status callback can be raised off the UI thread, so Dispatcher.Invoke marshals
            // the text update. The line after it shows the status right after Start returns.
            _ai.Start(_config, msg => Dispatcher.Invoke(() => AiStatusText.Text = $"AI: {msg}"));
            AiStatusText.Text = $"AI: {_ai.Status}";
        }
        catch (Exception ex)
        {
            // A start failure only changes the AI status line; the rest of the window keeps
            // working.
            AiStatusText.Text = $"AI 启动失败: {ex.Message}";
        }
    }

    private void RecheckEnv_Click(object sender, RoutedEventArgs e)
    {
        RefreshEnvironmentCheck();
        SetStatus("已重新检测环境。", false);
    }

    private void RefreshEnvironmentCheck()
    {
        // The check uses the trimmed text box content, not _config.WeComPath, so a path typed by
        // hand is checked too.
        var report = EnvironmentChecker.Check(PathBox.Text.Trim());
        _lastEnv = report;

        EnvSummaryText.Text = report.Summary;
        var lines = report.Items.Select(i =>
        {
            // A passed item shows ✓, a failed required item ✗, and a failed optional item !.
            var icon = i.Ok ? "✓" : i.Required ? "✗" : "!";
            return $"{icon} {i.Name}：{i.Message}";
        });
        EnvDetailText.Text = string.Join(Environment.NewLine, lines);

        // The panel is rebuilt on every check so buttons from earlier reports do not pile up.
        EnvActionPanel.Children.Clear();
        // Only failed items with an action URL get a button. The URL rides in Tag and is opened
        // through the shell, and failures to open it are ignored.
        foreach (var item in report.Items.Where(i => !i.Ok && !string.IsNullOrWhiteSpace(i.ActionUrl)))
        {
            var btn = new System.Windows.Controls.Button
            {
                Content = item.ActionHint ?? $"处理：{item.Name}",
                Margin = new Thickness(0, 0, 8, 0),
                Tag = item.ActionUrl,
                Style = (Style)FindResource("SecondaryButton")
            };
            btn.Click += (_, _) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo((string)btn.Tag!) { UseShellExecute = true });
                }
                catch { }
            };
            EnvActionPanel.Children.Add(btn);
        }

        // Enabled only when the report allows launching and no launch is in progress.
        LaunchButton.IsEnabled = report.CanLaunch && !_busy;
    }

    private async Task FindPathAsync()
    {
        SetStatus("正在查找企业微信安装路径...", false);
        // The search runs on a worker thread via Task.Run to keep the UI responsive. A found path
        // is saved to config at once.
        var found = await Task.Run(() => _pathFinder.Find());
        if (found != null)
        {
            PathBox.Text = found;
            _config.WeComPath = found;
            _configStore.Save(_config);
            var ver = PathFinder.GetFileVersion(found);
            SetStatus($"已找到企业微信{(ver == null ? "" : $"（{ver}）")}。", false);
            RefreshEnvironmentCheck();
        }
        else
        {
            // Clearing the box makes the following environment check report the missing path.
            PathBox.Text = string.Empty;
            SetStatus("自动查找失败，请点击「浏览」手动选择 WXWork.exe。", false);
            RefreshEnvironmentCheck();
        }
    }

    private async void FindPath_Click(object sender, RoutedEventArgs e) => await FindPathAsync();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择企业微信可执行文件",
            Filter = "企业微信|WXWork.exe|可执行文件|*.exe",
            FileName = "WXWork.exe"
        };

        // ShowDialog returns bool?, so comparing with true treats both cancel and null as no
        // selection.
        if (dialog.ShowDialog() == true)
        {
            // The "*.exe" filter lets any executable through, so the chosen file is validated
            // again here.
            if (!PathFinder.IsValidWeComExecutable(dialog.FileName))
            {
                MessageBox.Show(this, "请选择 WXWork.exe 文件。", "路径无效",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            PathBox.Text = dialog.FileName;
            _config.WeComPath = dialog.FileName;
            _configStore.Save(_config);
            SetStatus("已手动选择企业微信路径。", false);
            RefreshEnvironmentCheck();
        }
    }

    private void Minus_Click(object sender, RoutedEventArgs e)
    {
        // Each step is ignored at the bound and otherwise saved immediately, so the count survives
        // a restart.
        if (_count <= _config.MinInstanceCount)
            return;
        _count--;
        CountText.Text = _count.ToString();
        PersistCount();
    }

    private void Plus_Click(object sender, RoutedEventArgs e)
    {
        if (_count >= _config.MaxInstanceCount)
            return;
        _count++;
        CountText.Text = _count.ToString();
        PersistCount();
    }

    private void PersistCount()
    {
        _config.InstanceCount = _count;
        _configStore.Save(_config);
    }

    private async void Launch_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click while an earlier launch is still awaiting.
        if (_busy)
            return;

        var path = PathBox.Text.Trim();
        // Re-checking here makes the report match the current text box, not whatever was checked
        // last.
        RefreshEnvironmentCheck();

        // 环境自检不通过时拦截。
        if (_lastEnv is { CanLaunch: false })
        {
            // Only items that failed are listed under the summary.
            MessageBox.Show(this,
                _lastEnv.Summary + Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine, _lastEnv.Items.Where(i => !i.Ok).Select(i => "· " + i.Message)),
                "环境未就绪", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!PathFinder.IsValidWeComExecutable(path))
        {
            MessageBox.Show(this, "请先设置有效的企业微信路径（WXWork.exe）。", "无法启动",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Processes named WXWork are counted before anything starts, because an existing instance
        // changes the warning below.
        var hadRunning = Process.GetProcessesByName("WXWork").Length > 0;
        // The warning appears only when the report says multi-open may not work and either WeCom
        // is already running or more than one copy is requested. One copy with nothing running
        // skips it.
        if (_lastEnv is { CanMultiOpen: false } && (hadRunning || _count > 1))
        {
            var r = MessageBox.Show(this,
                "当前环境多开能力可能不足（常见原因：未以管理员运行）。\n" +
                (hadRunning ? "检测到已有企业微信在运行，追加打开更需要管理员权限。\n" : "") +
                "仍要继续吗？建议先点「以管理员重启」。",
                "多开提示", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (r != MessageBoxResult.Yes)
                return;
        }

        // Extra confirmation starts at five instances; a count of 4 launches without asking.
        if (_count >= 5)
        {
            var r = MessageBox.Show(this,
                $"将启动 {_count} 个实例，可能占用较多内存。是否继续？",
                "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes)
                return;
        }

        // Set before the first await and cleared in finally, so a failed launch cannot leave the
        // UI locked.
        _busy = true;
        LaunchButton.IsEnabled = false;
        DetailText.Text = string.Empty;

        try
        {
            // The values actually used for this launch are saved as the new defaults.
            _config.WeComPath = path;
            _config.InstanceCount = _count;
            _configStore.Save(_config);

            // Progress<T> captures the UI context when created here, so SetStatus is called back
            // on the UI thread.
            var progress = new Progress<LaunchProgress>(p => SetStatus(p.Message, p.IsError));
            string finalMessage;
            // The mission path is used only when both flags are on. It returns a single message
            // with no detail lines.
            if (_config.LaunchViaMission && _config.AiRuntimeEnabled)
            {
                finalMessage = await _ai.RunLaunchMissionAsync(_launcher, path, _count, progress);
                SetStatus(finalMessage, false);
            }
            else
            {
                // Direct path: the status turns red when Success is false, and each detail line is
                // shown.
                var result = await _launcher.LaunchAsync(path, _count, progress);
                SetStatus(result.Message, !result.Success);
                DetailText.Text = string.Join(Environment.NewLine, result.Details);
                finalMessage = result.Message;
            }
            // Trim drops the leading newline when DetailText was empty, so "" plus "done" becomes
            // "done" rather than a blank first line.
            DetailText.Text = (DetailText.Text + Environment.NewLine + finalMessage).Trim();
        }
        catch (Exception ex)
        {
            SetStatus($"启动异常：{ex.Message}", true);
        }
        finally
        {
            _busy = false;
            LaunchButton.IsEnabled = true;
        }
    }

    private void Plugins_Click(object sender, RoutedEventArgs e)
    {
        // Without a plugin host there is nothing to manage, so the user is pointed to the AI
        // settings.
        if (_ai.Plugins is null)
        {
            MessageBox.Show(this, "请先启用 AI Runtime（AI设置）。", "插件中心", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The reload callback is null-conditional, so it does nothing while no runtime exists. The
        // window opens modally.
        new PluginCenterWindow(_ai.Plugins, () => _ai.Runtime?.PluginRunner.Reload()) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Builds the settings dialog in code and writes every field back to _config only when Save is
    /// clicked.
    /// </summary>
    private void AiSettings_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        // Adds a label and a text box to the panel and returns the box so the save handler can
        // read it.
        TextBox AddLabeledBox(string label, string value)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2), FontSize = 12 });
            var box = new TextBox { Text = value, Margin = new Thickness(0, 0, 0, 4) };
            panel.Children.Add(box);
            return box;
        }

        panel.Children.Add(new TextBlock { Text = "AI / 聊天接入（保存到 config.json）", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,0,0,12) });
        var enableAi = new CheckBox { Content = "启用 AI Runtime", IsChecked = _config.AiRuntimeEnabled, Margin = new Thickness(0,0,0,8) };
        var enableChat = new CheckBox { Content = "启用 altanix 聊天桥", IsChecked = _config.ChatBridgeEnabled, Margin = new Thickness(0,0,0,8) };
        var super = new CheckBox { Content = "开启最高权限 P3（慎用）", IsChecked = _config.PrivilegeSuperEnabled, Margin = new Thickness(0,0,0,8) };
        var viaMission = new CheckBox { Content = "多开走 Mission（进度可回传聊天）", IsChecked = _config.LaunchViaMission, Margin = new Thickness(0, 0, 0, 8) };
        var levelBox = new ComboBox { Margin = new Thickness(0, 0, 0, 8), Width = 200, HorizontalAlignment = HorizontalAlignment.Left };
        levelBox.Items.Add("P0"); levelBox.Items.Add("P1"); levelBox.Items.Add("P2"); levelBox.Items.Add("P3");
        // A saved level outside P0 to P3 is shown, and later saved, as P0.
        levelBox.SelectedItem = _config.PrivilegeLevel is "P0" or "P1" or "P2" or "P3" ? _config.PrivilegeLevel : "P0";
        panel.Children.Add(enableAi);
        panel.Children.Add(enableChat);
        panel.Children.Add(super);
        panel.Children.Add(viaMission);
        panel.Children.Add(new TextBlock { Text = "权限档位", Margin = new Thickness(0, 6, 0, 2), FontSize = 12 });
        panel.Children.Add(levelBox);
        var enableLlm = new CheckBox { Content = "启用 LLM 规划（失败回退规则）", IsChecked = _config.LlmEnabled, Margin = new Thickness(0, 0, 0, 8) };
        var enableLog = new CheckBox { Content = "启用日志巡检", IsChecked = _config.LogWatchEnabled, Margin = new Thickness(0, 0, 0, 8) };
        var autoFix = new CheckBox { Content = "巡检建议自动执行（需≥P2）", IsChecked = _config.AutoRunSuggestedMissions, Margin = new Thickness(0, 0, 0, 8) };
        var allowShell = new CheckBox { Content = "允许 Shell 动作（AllowShell，仍受白名单）", IsChecked = _config.AllowShell, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(enableLlm);
        panel.Children.Add(enableLog);
        panel.Children.Add(autoFix);
        panel.Children.Add(allowShell);
        var api = AddLabeledBox("Chat API Base", _config.ChatApiBase);
        var slug = AddLabeledBox("Chat Slug", _config.ChatSlug);
        var token = AddLabeledBox("Chat Embed Token", _config.ChatEmbedToken);
        var visitor = AddLabeledBox("Owner Visitor Id", _config.ChatOwnerVisitorId);
        // Lists are shown joined by semicolons and split on save with empty and whitespace-only
        // entries dropped, so "a; ;b" becomes ["a","b"].
        var roots = AddLabeledBox("源码白名单（分号分隔）", string.Join(';', _config.AiSourceRoots));
        var llmEp = AddLabeledBox("LLM Endpoint", _config.LlmEndpoint);
        var llmKey = AddLabeledBox("LLM ApiKey（或环境变量 WECOM_AI_LLM_KEY）", _config.LlmApiKey);
        var llmModel = AddLabeledBox("LLM Model", _config.LlmModel);
        var logs = AddLabeledBox("日志路径（分号分隔）", string.Join(';', _config.LogWatchPaths));
        var dbCs = AddLabeledBox("DB ConnectionString（优先；可留空用环境变量）", _config.DbConnectionString ?? "");
        var dbEnv = AddLabeledBox("DB 环境变量名", _config.DbConnectionEnv);
        var dbProv = AddLabeledBox("DB Provider（auto|sqlite|mysql）", _config.DbProvider);
        var dlg = new Window { Title = "AI 设置", Owner = this, Width = 520, Height = 640, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel();
        dlg.Content = root;

        var save = new Button { Content = "保存并重启 AI", Margin = new Thickness(16), Height = 36, Style = (Style)FindResource("PrimaryButton") };
        DockPanel.SetDock(save, Dock.Bottom);
        root.Children.Add(save);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // An unchecked or indeterminate box is saved as false.
        save.Click += async (_, _) =>
        {
            _config.AiRuntimeEnabled = enableAi.IsChecked == true;
            _config.ChatBridgeEnabled = enableChat.IsChecked == true;
            _config.PrivilegeSuperEnabled = super.IsChecked == true;
            _config.LaunchViaMission = viaMission.IsChecked == true;
            _config.LlmEnabled = enableLlm.IsChecked == true;
            _config.LogWatchEnabled = enableLog.IsChecked == true;
            _config.AutoRunSuggestedMissions = autoFix.IsChecked == true;
            _config.AllowShell = allowShell.IsChecked == true;
            _config.PrivilegeLevel = levelBox.SelectedItem?.ToString() ?? "P0";
            _config.ChatApiBase = api.Text.Trim();
            _config.ChatSlug = slug.Text.Trim();
            _config.ChatEmbedToken = token.Text.Trim();
            _config.ChatOwnerVisitorId = visitor.Text.Trim();
            _config.AiSourceRoots = roots.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            _config.LlmEndpoint = llmEp.Text.Trim();
            _config.LlmApiKey = llmKey.Text.Trim();
            _config.LlmModel = llmModel.Text.Trim();
            _config.LogWatchPaths = logs.Text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            // A blank connection string is stored as null; a blank env name or provider falls back
            // to "WECOM_AI_DB_DSN" or "auto".
            _config.DbConnectionString = string.IsNullOrWhiteSpace(dbCs.Text) ? null : dbCs.Text.Trim();
            _config.DbConnectionEnv = string.IsNullOrWhiteSpace(dbEnv.Text) ? "WECOM_AI_DB_DSN" : dbEnv.Text.Trim();
            _config.DbProvider = string.IsNullOrWhiteSpace(dbProv.Text) ? "auto" : dbProv.Text.Trim();
            _configStore.Save(_config);
            // The old runtime is disposed before the new one starts, so two never run at once.
            await _ai.DisposeAsync();
            StartAiRuntime();
            dlg.Close();
            SetStatus("AI 设置已保存。", false);
        };
        // Closing the dialog without Save discards all edits, since _config is only touched in the
        // handler.
        dlg.ShowDialog();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await CheckUpdateInternalAsync(apply: true, silent: false);

    /// <summary>
    /// Both callers pass apply as true. Silent hides only the missing-URL message; progress and
    /// result messages still show.
    /// </summary>
    private async Task CheckUpdateInternalAsync(bool apply, bool silent)
    {
        if (string.IsNullOrWhiteSpace(_config.UpdateUrl))
        {
            if (!silent)
                SetStatus("未配置 UpdateUrl。请编辑 %AppData%\\WeComMulti\\config.json 设置更新源。");
            return;
        }

        var progress = new Progress<string>(msg => SetStatus(msg, false));
        // The service's final message is shown with the default, non-error colour.
        var message = await _updateService.CheckAndUpdateAsync(_config.UpdateUrl, apply, progress);
        SetStatus(message);
    }

    private async void RestartAdmin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // ProcessPath can be null, and then the restart is silently skipped.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
                return;

            // The AI runtime is shut down before the elevated copy starts (and started again if
            // that fails); a failure there does not stop the restart.
            try { await _ai.DisposeAsync(); } catch { }

            // The "runas" verb asks Windows for elevation. If the user declines the prompt,
            // Process.Start throws and the catch below runs.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = true,
                Verb = "runas"
            });
            // This instance exits only after the elevated copy has been started, leaving that copy
            // alone.
            System.Windows.Application.Current.Shutdown();
        }
        catch
        {
            StartAiRuntime();
            SetStatus("未能提权启动，请右键本程序选择「以管理员身份运行」。", true);
        }
    }

    /// <summary>
    /// DangerBrush and MutedBrush must exist as resources; FindResource throws when a key is
    /// missing.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = isError
            ? (Brush)FindResource("DangerBrush")
            : (Brush)FindResource("MutedBrush");
    }
}
