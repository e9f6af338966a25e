/*
 * Keeps the window's controls in step with the view model by hand. Every property change is pushed
 * onto the UI thread, and ApplyTexts then rewrites all texts, enabled states, progress and
 * language highlights in one pass. View-model events drive a single tray icon: hiding to the tray,
 * restoring from it, showing a balloon while the window is hidden, and marking a real exit before
 * a self-update. Closing while the view model is busy asks whether to hide, stay or quit, and the
 * _reallyClosing flag lets later closes skip that question.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using WinForms = System.Windows.Forms;

namespace TorvaBex.Launcher;

/// <summary>
/// Code-behind của launcher — chỉ xử lý UI thuần (titlebar, đổi ngôn ngữ, đóng cửa sổ,
/// hiệu ứng nút Chơi, thông báo, tray); toàn bộ logic ở <see cref="MainViewModel"/>.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Serves as the DataContext and is the only source of state that ApplyTexts reads.
    /// </summary>
    private readonly MainViewModel _viewModel = new();
    // Một NotifyIcon cho cả vòng đời app, tạo lúc Loaded.
    private WinForms.NotifyIcon? _trayIcon;
    // Thoát thật sự (tắt app) thay vì thu nhỏ xuống khay.
    private bool _reallyClosing;
    /// <summary>
    /// Holds ButtonEnabled as of the previous ApplyTexts, so the fade runs only on a false-to-true
    /// change. It starts false, so a button that is enabled on the first pass also fades in.
    /// </summary>
    private bool _lastButtonEnabled;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        // These subscriptions come after InitializeComponent, so the named controls exist whenever
        // a handler runs.
        _viewModel.PropertyChanged += OnViewModelChanged;
        _viewModel.ReadyToastRequested += OnReadyToast;
        _viewModel.MinimizeToTrayRequested += MinimizeToTray;
        _viewModel.RestoreRequested += RestoreFromTray;
        _viewModel.SelfUpdateExitRequested += OnSelfUpdateExitRequested;

        L10n.Instance.PropertyChanged += (_, _) => ApplyTexts();

        // The tray is set up before StartAsync, because MinimizeToTray and OnReadyToast do nothing
        // while _trayIcon is still null.
        Loaded += async (_, _) =>
        {
            SetupTray();
            ApplyTexts();
            await _viewModel.StartAsync();
        };
        Closing += OnClosingWindow;
    }

    /// <summary>
    /// Rebuilds the whole visible state from the view model on every call, so any property
    /// notification, whatever its name, gives a full and consistent refresh.
    /// </summary>
    private void ApplyTexts()
    {
        var l10n = L10n.Instance;

        Line1Text.Text = _viewModel.Line1;
        Line2Text.Text = _viewModel.Line2;
        PlayButton.Content = _viewModel.ButtonText;
        PlayButton.IsEnabled = _viewModel.ButtonEnabled;
        PlayButton.Tag = _viewModel.ButtonIsAccent ? "accent" : null;

        Progress.Visibility = _viewModel.ProgressVisible ? Visibility.Visible : Visibility.Collapsed;
        Progress.Value = _viewModel.ProgressValue;
        // FindResource throws if the key is missing, so both brush keys must exist in the window's
        // resources.
        Progress.Foreground = (System.Windows.Media.Brush)FindResource(
            _viewModel.ProgressIsError ? "StateError" : "NeonViolet");
        Taskbar.ProgressState = _viewModel.TaskbarState;
        Taskbar.ProgressValue = _viewModel.TaskbarValue;

        InstallLabelText.Text = l10n["install.location"];
        InstallPathText.Text = _viewModel.InstallDir;
        InstallPathText.ToolTip = _viewModel.InstallDir;
        System.Windows.Automation.AutomationProperties.SetName(
            InstallPathText, l10n.F("install.pathName", _viewModel.InstallDir));
        InstallOpenButton.Content = l10n["install.open"];
        InstallOpenButton.ToolTip = l10n["install.openTip"];
        InstallOpenButton.IsEnabled = _viewModel.CanOpenInstallDir;
        InstallChangeButton.Content = l10n["install.change"];
        InstallChangeButton.ToolTip = l10n["install.changeTip"];
        InstallChangeButton.IsEnabled = _viewModel.CanChangeInstallDir;

        // One menu item serves as both pause and resume: the header follows ResumeVisible, and the
        // item is enabled when either action is available.
        MenuPause.Header = l10n[_viewModel.ResumeVisible ? "btn.resume" : "menu.pause"];
        MenuPause.IsEnabled = _viewModel.PauseVisible || _viewModel.ResumeVisible;
        MenuRepair.Header = l10n["menu.repair"];
        MenuRepair.IsEnabled = _viewModel.CanRepair;
        MenuViewLog.Header = l10n["menu.viewLog"];
        MenuAbout.Header = l10n["menu.about"];

        foreach (var (button, code) in new[]
        {
            (LangVi, "vi"), (LangEn, "en"), (LangJa, "ja"), (LangZh, "zh-CN"),
        })
        {
            // The comparison is exact, so "zh-CN" must match L10n.Language character for
            // character, or no language button is highlighted.
            var active = l10n.Language == code;
            button.Foreground = (System.Windows.Media.Brush)FindResource(active ? "Ink" : "InkMuted");
            button.FontWeight = active ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal;
        }

        // Nút Chơi được bật lại sau khi bị tắt → hiệu ứng hiện dần ngắn.
        if (_viewModel.ButtonEnabled && !_lastButtonEnabled && SystemParameters.ClientAreaAnimation)
        {
            PlayButton.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(260)));
        }

        // This is updated after the animation check, so the next call compares against this pass.
        _lastButtonEnabled = _viewModel.ButtonEnabled;
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the thread that raised the change until ApplyTexts has finished on
    /// the UI thread.
    /// </summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs eventArgs) =>
        Dispatcher.Invoke(ApplyTexts);

    // MARK: - Khay hệ thống

    private void SetupTray()
    {
        // Takes the icon tied to the running executable and falls back to the generic application
        // icon when that gives null. The icon starts hidden and is shown only on minimize or for a
        // balloon.
        _trayIcon = new WinForms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "")
                   ?? System.Drawing.SystemIcons.Application,
            Text = "Tiktok Night Club",
            Visible = false,
        };
        // NotifyIcon events come from WinForms, so they are routed through the WPF dispatcher
        // before the window is touched.
        _trayIcon.MouseClick += (_, _) => Dispatcher.Invoke(RestoreFromTray);
        _trayIcon.BalloonTipClicked += (_, _) => Dispatcher.Invoke(RestoreFromTray);
    }

    private void MinimizeToTray()
    {
        if (_trayIcon == null) return;
        _trayIcon.Visible = true;
        // Hiding keeps the process running, and the tray icon becomes the only way back to the
        // window.
        Hide();
    }

    private void RestoreFromTray()
    {
        if (_trayIcon != null) _trayIcon.Visible = false;
        Show();
        // Resets a minimized state, so a window restored from the taskbar-minimized case appears
        // at normal size.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void OnReadyToast(string title, string body)
    {
        // Chỉ bóng bay khi đang ẩn — đang mở thì nút Chơi đã đủ làm tín hiệu.
        if (IsVisible && WindowState != WindowState.Minimized) return;
        if (_trayIcon == null) return;

        // A balloon needs a visible icon. For example, a window minimized to the taskbar passes
        // the check above and shows the icon here, which stays until RestoreFromTray.
        _trayIcon.Visible = true;
        _trayIcon.ShowBalloonTip(5000, title, body, WinForms.ToolTipIcon.None);
    }

    private void OnSelfUpdateExitRequested()
    {
        // Setting the flag first makes OnClosingWindow close without asking. Disposing the icon
        // removes it from the notification area.
        _reallyClosing = true;
        _trayIcon?.Dispose();
    }

    // MARK: - Thao tác cửa sổ

    private void OnMinimizeClick(object sender, RoutedEventArgs eventArgs) =>
        WindowState = WindowState.Minimized;

    private void OnCloseClick(object sender, RoutedEventArgs eventArgs) => Close();

    private void OnClosingWindow(object? sender, CancelEventArgs eventArgs)
    {
        // The close goes ahead unasked when an exit was already confirmed or nothing is in
        // progress.
        if (_reallyClosing || !_viewModel.IsBusy)
        {
            _trayIcon?.Dispose();
            return;
        }

        var l10n = L10n.Instance;
        // Yes hides the window to the tray, Cancel keeps it open, and No (the else branch) quits.
        var result = MessageBox.Show(this, l10n["confirm.minimizeBody"], l10n["confirm.minimizeTitle"],
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            eventArgs.Cancel = true;
            MinimizeToTray();
        }
        else if (result == MessageBoxResult.Cancel)
        {
            eventArgs.Cancel = true;
        }
        else
        {
            _reallyClosing = true;
            _trayIcon?.Dispose();
        }
    }

    /// <summary>
    /// Each language button's Tag carries its language code as a string.
    /// </summary>
    private void OnLangClick(object sender, RoutedEventArgs eventArgs) =>
        _viewModel.SetLanguage((string)((FrameworkElement)sender).Tag);

    private void OnPrimaryClick(object sender, RoutedEventArgs eventArgs) =>
        _viewModel.PrimaryCommand.Execute(null);

    private void OnMoreClick(object sender, RoutedEventArgs eventArgs)
    {
        MoreMenu.PlacementTarget = MoreButton;
        MoreMenu.IsOpen = true;
    }

    private void OnPauseClick(object sender, RoutedEventArgs eventArgs) =>
        _viewModel.PauseResumeCommand.Execute(null);

    private void OnRepairClick(object sender, RoutedEventArgs eventArgs) =>
        _viewModel.RepairCommand.Execute(null);

    private void OnOpenFolderClick(object sender, RoutedEventArgs eventArgs) =>
        _viewModel.OpenFolderCommand.Execute(null);

    private void OnViewLogClick(object sender, RoutedEventArgs eventArgs) =>
        _viewModel.ViewLogCommand.Execute(null);

    private void OnChangeDirClick(object sender, RoutedEventArgs eventArgs)
    {
        // The dialog opens in the install directory if it exists, otherwise in that path's root
        // (for example "D:\Games\X" gives "D:\"). If the path is unusable, the error is logged and
        // the dialog starts with an empty directory.
        string rootDir = "";
        try
        {
            rootDir = Directory.Exists(_viewModel.InstallDir) ? _viewModel.InstallDir
                : Path.GetPathRoot(_viewModel.InstallDir) ?? "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException)
        {
            Log.Write($"invalid configured install directory: {exception}");
        }
        using var dialog = new WinForms.FolderBrowserDialog
        {
            InitialDirectory = rootDir,
            ShowNewFolderButton = true,
        };
        if (dialog.ShowDialog() == WinForms.DialogResult.OK)
        {
            // The view model is changed only when the user confirms with OK.
            _viewModel.ChangeInstallDir(dialog.SelectedPath);
        }
    }

    private void OnAboutClick(object sender, RoutedEventArgs eventArgs)
    {
        var l10n = L10n.Instance;
        // The launcher version is formatted into the localized about text.
        MessageBox.Show(this, l10n.F("about.body", MainViewModel.LauncherVersion),
            "Tiktok Night Club");
    }
}
