/*
 * Runs one self-check round between the web page and a desktop ground station. A task is pulled
 * from the clipboard, and the selected station is detected again every second. The station's saved
 * mission is read and compared with the task's expected values, and the report is published
 * through the local result server before focus returns to the web page. A live observation session
 * can also poll the station's visible UI on each timer tick. The read button's enabled state
 * doubles as a busy flag: while it is disabled, task intake and footer refreshes stand aside, and
 * `_detectionAtLastRead` marks a finished read.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Veltadex.SelfCheck;

public partial class MainWindow : Window
{
    /// <summary>
    /// Login session passed in by the caller; it gives the window title and is verified again
    /// before every mission read.
    /// </summary>
    private readonly DesktopAuthSession _session;
    private readonly DesktopAuthClient _authClient = new();
    private readonly MissionReadService _missionReader = new();
    private readonly LocalResultServer _resultServer = new();
    /// <summary>
    /// The four collections below are bound to their lists in the constructor and are only ever
    /// mutated in place, so the bindings stay valid.
    /// </summary>
    private readonly ObservableCollection<DisplayField> _expected = [];
    private readonly ObservableCollection<DisplayField> _actual = [];
    private readonly ObservableCollection<CheckItem> _report = [];
    private readonly ObservableCollection<string> _observerEvents = [];
    private readonly GroundStationDetectionService _stationDetector = new();
    private readonly LiveObservationService _liveObserver = new();
    /// <summary>
    /// Task currently shown; null until a clipboard read succeeds, and replaced only when
    /// `IsSameTask` reports a different task.
    /// </summary>
    private SelfCheckTask? _task;
    private MissionSnapshot? _mission;
    /// <summary>
    /// Result of the latest `DetectAll`, refreshed on every timer tick; export falls back to it
    /// when no read has happened since the task arrived.
    /// </summary>
    private IReadOnlyList<GroundStationDetectionResult> _stationCandidates = Array.Empty<GroundStationDetectionResult>();
    /// <summary>
    /// Copy of the candidate list taken when the last read started, so an exported diagnostic
    /// describes the state the read actually saw.
    /// </summary>
    private IReadOnlyList<GroundStationDetectionResult> _candidatesAtLastRead = Array.Empty<GroundStationDetectionResult>();
    /// <summary>
    /// Number of entries of the current session's `Diffs` already turned into event lines; acts as
    /// a cursor into that list.
    /// </summary>
    private int _displayedDiffCount;
    private readonly System.Windows.Threading.DispatcherTimer _stationDetectionTimer;
    /// <summary>
    /// Detection for the selected station, replaced by every refresh and every live capture; falls
    /// back to a `NotRunning` result when no candidate matches.
    /// </summary>
    private GroundStationDetectionResult _selectedDetection;
    /// <summary>
    /// Last read failure; cleared when a new task arrives and when a read starts. While it is set,
    /// a non-running refresh leaves the footer untouched so the failure text stays visible.
    /// </summary>
    private MissionReadException? _lastMissionReadFailure;
    /// <summary>
    /// Detection taken at the start of the last read. While it is non-null, refreshes keep the read
    /// outcome in the station text and stop rewriting the footer; a new task clears it.
    /// </summary>
    private GroundStationDetectionResult? _detectionAtLastRead;
    /// <summary>
    /// Re-entrancy guard for `CaptureLiveSnapshotAsync`. Timer ticks and the start button can call
    /// it while an earlier capture is still awaiting.
    /// </summary>
    private bool _captureInProgress;

    public MainWindow(DesktopAuthSession session)
    {
        _session = session;
        InitializeComponent();
        Title = $"rendavia · {_session.Username}";
        ExpectedList.ItemsSource = _expected;
        ActualList.ItemsSource = _actual;
        ReportList.ItemsSource = _report;
        ObserverEventList.ItemsSource = _observerEvents;
        StationSelector.ItemsSource = GroundStationCatalog.All;
        // WKDES is the only station for which live observation can be started, as the checks in
        // the refresh and start handlers show.
        StationSelector.SelectedValue = "WKDES";
        // Every one-second tick re-detects the station and, while a session exists, takes a live
        // snapshot. Async ticks can overlap, which `_captureInProgress` absorbs.
        _stationDetectionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stationDetectionTimer.Tick += async (_, _) =>
        {
            RefreshSelectedStation();
            if (_liveObserver.CurrentSession is not null)
            {
                await CaptureLiveSnapshotAsync();
            }
        };
        _stationDetectionTimer.Start();
        RefreshSelectedStation();
        // A failed start only changes the footer. Local checking continues, but `PublishReport`
        // then depends on the server accepting the result.
        if (!_resultServer.Start())
        {
            FooterStatusText.Text = $"本机回传服务端口 {LocalResultServer.Port} 不可用，桌面端仍可独立检查";
        }
        // The task is pulled silently on load and on every activation; a repeat of the same task
        // is ignored by `IsSameTask`, so re-activating the window does not wipe results.
        Loaded += async (_, _) => await ReceiveTaskAsync(showMessage: false);
        Activated += async (_, _) => await ReceiveTaskAsync(showMessage: false);
        // On close the timer stops first so no tick can begin a new capture, then any observation
        // is saved and the server is released.
        Closed += (_, _) =>
        {
            _stationDetectionTimer?.Stop();
            _liveObserver.StopAndSave();
            _resultServer.Dispose();
        };
    }

    private void StationSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made before the window has loaded, such as the default selection set in
        // the constructor. After load, any switch ends and saves the previous station's
        // observation.
        if (!IsLoaded || StationSelector.SelectedValue is not string)
        {
            return;
        }
        StopObserver(save: true);
        RefreshSelectedStation();
    }

    /// <summary>
    /// Re-detects all stations and picks the selected one, then updates the labels and button
    /// states. The footer is touched only when the window is idle and no read result is on show.
    /// </summary>
    private void RefreshSelectedStation()
    {
        if (StationSelector.SelectedValue is not string stationId)
        {
            return;
        }
        _stationCandidates = _stationDetector.DetectAll();
        _selectedDetection = _stationCandidates.FirstOrDefault(result => result.StationId == stationId)
            ?? GroundStationDetectionResult.NotRunning(stationId);
        // When the last read was made for this same station, the station text keeps the read
        // outcome, and the version shown comes from the detection taken at read time.
        var freshReadForSelectedStation = _detectionAtLastRead?.StationId == stationId;
        if (!freshReadForSelectedStation)
        {
            StationText.Text = _selectedDetection.IsRunning
                ? $"当前软件：{_selectedDetection.DisplayName}"
                : $"当前软件：未识别（{_selectedDetection.ReasonCode}）";
        }
        VersionStatusText.Text = $"版本：{(freshReadForSelectedStation ? _detectionAtLastRead! : _selectedDetection).Version.DisplayText}";
        ObserverStatusText.Text = _liveObserver.CurrentSession is null ? "观察：未开始" : $"观察：{_liveObserver.CurrentSession.Diffs.Count} 项变化";
        // Starting is allowed only for a running WKDES with no active session, which matches the
        // checks repeated in the start handler.
        StartObserverButton.IsEnabled = _selectedDetection.IsRunning
            && string.Equals(stationId, "WKDES", StringComparison.OrdinalIgnoreCase)
            && _liveObserver.CurrentSession is null;
        StopObserverButton.IsEnabled = _liveObserver.CurrentSession is not null;
        // Stops here once a read has happened, while a read or export has the button disabled, or
        // while observing, so those footer messages are not overwritten every second.
        if (_detectionAtLastRead is not null || !ReadMissionButton.IsEnabled || _liveObserver.CurrentSession is not null) return;
        if (_selectedDetection.IsRunning)
        {
            var station = GroundStationCatalog.Resolve(stationId);
            // The catalog can mark a station as readable from saved missions without a live
            // adapter; in that case the footer explains that reading still works.
            FooterStatusText.Text = station.SavedMissionReaderImplemented && !station.AdapterImplemented
                ? $"已检测到{station.DisplayName}；实时观察未接入，但可读取已保存航线。"
                : _selectedDetection.Message;
        }
        else if (ReadMissionButton.IsEnabled && _lastMissionReadFailure is null)
        {
            FooterStatusText.Text = _selectedDetection.Message;
        }
    }

    private async void StartObserverButton_Click(object sender, RoutedEventArgs e)
    {
        if (StationSelector.SelectedValue is not string stationId)
        {
            return;
        }
        // Detects the station again here rather than trusting the button state, because the
        // station may have closed since the last tick.
        RefreshSelectedStation();
        if (_selectedDetection is null || !_selectedDetection.IsRunning)
        {
            MessageBox.Show(this, "没有检测到所选地面站。请先打开地面站后再开始观察。", "实时观察", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!string.Equals(stationId, "WKDES", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "当前第一阶段只接入华科尔 WKDES 的实时 UI Automation 读取；其他地面站先保留选择入口，不能假装已适配。", "实时观察", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _liveObserver.Start(stationId, _selectedDetection);
        _observerEvents.Clear();
        // The cursor restarts at 0 together with the cleared event list, so the new session's
        // diffs are listed from its first entry.
        _displayedDiffCount = 0;
        StartObserverButton.IsEnabled = false;
        StopObserverButton.IsEnabled = true;
        ObserverStatusText.Text = "观察：正在读取";
        FooterStatusText.Text = "正在开始实时观察；每 1 秒采集一次当前可见 UI 控件，只读不点击、不保存。";
        await CaptureLiveSnapshotAsync();
    }

    private void StopObserverButton_Click(object sender, RoutedEventArgs e) => StopObserver(save: true);

    /// <summary>
    /// `StopAndSave` is always called and returns the saved record path, or a blank value when
    /// nothing was written.
    /// </summary>
    private void StopObserver(bool save)
    {
        var hadSession = _liveObserver.CurrentSession is not null;
        var recordsPath = _liveObserver.StopAndSave();
        // With no session and no save requested there is nothing to report, so the buttons and
        // labels are left as they are.
        if (!hadSession && !save) return;
        // Re-enables start by the same rule as the refresh: the detected station is running and
        // WKDES is selected.
        StartObserverButton.IsEnabled = _selectedDetection?.IsRunning == true
            && string.Equals(StationSelector.SelectedValue as string, "WKDES", StringComparison.OrdinalIgnoreCase);
        StopObserverButton.IsEnabled = false;
        ObserverStatusText.Text = "观察：已停止";
        if (!string.IsNullOrWhiteSpace(recordsPath))
        {
            FooterStatusText.Text = $"观察记录已保存：{recordsPath}";
        }
        else if (save)
        {
            FooterStatusText.Text = "当前没有正在进行的观察记录。";
        }
    }

    /// <summary>
    /// Detection and UI capture run on the thread pool, while the results are applied back on the
    /// UI thread after each await.
    /// </summary>
    private async Task CaptureLiveSnapshotAsync()
    {
        if (_captureInProgress || _liveObserver.CurrentSession is null || StationSelector.SelectedValue is not string stationId) return;
        _captureInProgress = true;
        try
        {
            var detection = await Task.Run(() => _stationDetector.Detect(stationId));
            _selectedDetection = detection;
            var snapshot = await Task.Run(() => _liveObserver.Capture(detection));
            var session = _liveObserver.CurrentSession;
            // The session may have been stopped while the capture was awaited; in that case
            // nothing is shown.
            if (session is null) return;
            // Picked before the loop: the newest diff, but only if some are still unshown. For
            // example, with 3 shown and 5 recorded, diffs 3 and 4 are inserted at the top, and
            // diff 4 becomes the headline.
            var latestNew = _displayedDiffCount < session.Diffs.Count ? session.Diffs[^1] : null;
            while (_displayedDiffCount < session.Diffs.Count)
            {
                var difference = session.Diffs[_displayedDiffCount++];
                var previousText = string.IsNullOrWhiteSpace(difference.PreviousValue) ? "（无）" : difference.PreviousValue;
                var currentText = string.IsNullOrWhiteSpace(difference.CurrentValue) ? "（无）" : difference.CurrentValue;
                _observerEvents.Insert(0, $"{difference.OccurredAt.ToLocalTime():HH:mm:ss}  {difference.Kind}  {difference.Key}  {previousText} → {currentText}");
                // Keeps at most 100 lines; because new lines go in at index 0, the oldest are
                // dropped from the end.
                while (_observerEvents.Count > 100)
                {
                    _observerEvents.RemoveAt(_observerEvents.Count - 1);
                }
            }
            // Only "captured" reports counts; "uncertain" and any other state get fixed texts.
            ObserverStatusText.Text = snapshot.ReadState switch
            {
                "captured" => $"观察：{session.Snapshots.Count} 次 · {session.Diffs.Count} 项变化",
                "uncertain" => "观察：界面变化，记录未确定",
                _ => "观察：本次未采集"
            };
            VersionStatusText.Text = $"版本：{detection.Version.DisplayText}";
            if (latestNew is not null)
            {
                ReadStateText.Text = $"实时观察已记录：{latestNew.Kind} · {latestNew.Key} · {latestNew.PreviousValue} → {latestNew.CurrentValue}";
            }
            else if (!string.IsNullOrWhiteSpace(snapshot.Error))
            {
                ReadStateText.Text = snapshot.Error;
            }
            else
            {
                ReadStateText.Text = $"实时观察中：已读取 {snapshot.Controls.Count} 个可见 UI 控件；尚未发现字段变化。";
            }
        }
        finally
        {
            _captureInProgress = false;
        }
    }

    private async void ReceiveTaskButton_Click(object sender, RoutedEventArgs e)
    {
        await ReceiveTaskAsync(showMessage: true);
    }

    /// <summary>
    /// Entry point for the protocol link: the window is restored and brought forward, then the task
    /// is read without dialogs.
    /// </summary>
    public async Task ReceiveTaskFromProtocolAsync()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        WindowActivationService.TryBringToFront(this);
        await ReceiveTaskAsync(showMessage: false);
    }

    private async Task ReceiveTaskAsync(bool showMessage)
    {
        // A disabled read button means a read or export is running; accepting a task then would
        // reset the state that operation is using.
        if (!ReadMissionButton.IsEnabled)
        {
            return;
        }
        try
        {
            var task = await ClipboardTaskReader.ReadAsync();
            // Checked again after the await, because a read may have started while the clipboard
            // was being read.
            if (!ReadMissionButton.IsEnabled)
            {
                return;
            }
            if (task is null)
            {
                if (showMessage)
                {
                    MessageBox.Show(this, "未接收到有效网页题目。请回到地小站预规划页面，点击“自助检查”后再试。", "地小站自助检查", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }
            // An identical task is ignored so the current results stay. A different one resets the
            // mission, failure and last-read detection, which lets the refresh resume normal
            // station and footer updates.
            if (_task is not null && IsSameTask(_task, task))
            {
                return;
            }
            _task = task;
            _mission = null;
            _lastMissionReadFailure = null;
            _detectionAtLastRead = null;
            _candidatesAtLastRead = Array.Empty<GroundStationDetectionResult>();
            StationText.Text = "当前软件：未识别";
            QuestionTitle.Text = task.Title;
            QuestionText.Text = task.QuestionText;
            _expected.Clear();
            foreach (var field in task.Expected.DisplayFields())
            {
                _expected.Add(field);
            }
            _actual.Clear();
            _report.Clear();
            ReportHeadline.Text = "题目已接收，等待读取任务";
            ReadStateText.Text = "已接收网页标准题目。请在对应地面站保存当前航线后读取。";
            FooterStatusText.Text = "网页题目已接收";
        }
        catch (Exception exception)
        {
            // Any failure is dropped silently on automatic calls and shown only when the user
            // pressed the button.
            if (showMessage)
            {
                MessageBox.Show(this, exception.Message, "无法读取网页题目", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>
    /// Identity is session, callback token and question, all compared ordinally and
    /// case-sensitively; title or text changes alone do not count as a new task.
    /// </summary>
    private static bool IsSameTask(SelfCheckTask current, SelfCheckTask incoming) =>
        string.Equals(current.SessionId, incoming.SessionId, StringComparison.Ordinal)
        && string.Equals(current.CallbackToken, incoming.CallbackToken, StringComparison.Ordinal)
        && string.Equals(current.QuestionId, incoming.QuestionId, StringComparison.Ordinal);

    private async void ReadMissionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_task is null)
        {
            MessageBox.Show(this, "请先接收网页当前题目。", "地小站自助检查", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A failed verification closes the window, so nothing else may run afterwards.
        if (!await EnsureSessionAsync())
        {
            return;
        }
        // Disabling the read button also blocks task intake and the refresh's footer updates until
        // the finally block enables it again.
        ReadMissionButton.IsEnabled = false;
        ExportDiagnosticButton.IsEnabled = false;
        RefreshSelectedStation();
        // Captured once so timer ticks during the awaited read cannot change the station that the
        // report and the export refer to.
        var detectionAtReadStart = _selectedDetection;
        _detectionAtLastRead = detectionAtReadStart;
        _candidatesAtLastRead = _stationCandidates;
        _mission = null;
        _lastMissionReadFailure = null;
        _actual.Clear();
        var detectedStationId = detectionAtReadStart?.IsRunning == true ? detectionAtReadStart.StationId : "Unknown";
        var detectedStationLabel = detectionAtReadStart?.IsRunning == true ? detectionAtReadStart.DisplayName : "未识别地面站";
        ReadStateText.Text = "正在读取当前地面站任务；凌动将通过界面采集，请等待检查报告。";
        FooterStatusText.Text = "正在读取任务";
        var reportPublished = false;
        try
        {
            // An empty station id is passed when no running station was detected.
            var mission = await _missionReader.ReadAsync(_task.Expected, detectionAtReadStart?.IsRunning == true ? detectionAtReadStart.StationId : string.Empty, string.Empty);
            _mission = mission;
            _lastMissionReadFailure = null;
            StationText.Text = $"当前软件：{mission.StationLabel}";
            ReadStateText.Text = $"已读取 {mission.StationLabel} 当前任务：{mission.MissionName}";
            _actual.Clear();
            foreach (var field in mission.DisplayFields())
            {
                _actual.Add(field);
            }
            foreach (var field in mission.CoordinateDisplayFields(_task.Expected))
            {
                _actual.Add(field);
            }
            _report.Clear();
            foreach (var item in CheckEngine.Check(_task.Expected, mission))
            {
                _report.Add(item);
            }
            // The mission-aware status lets the reader's own incompleteness flags override the
            // item results.
            reportPublished = PublishReport(mission.StationLabel, _report, GetOverallStatus(_report, mission));
            ReportHeadline.Text = CheckEngine.Headline(_report);
            FooterStatusText.Text = $"检查完成，共 {_report.Count} 项";
        }
        catch (MissionReadException exception)
        {
            _mission = null;
            _lastMissionReadFailure = exception;
            StationText.Text = detectionAtReadStart?.IsRunning == true ? $"当前软件：{detectedStationLabel}（读取失败）" : "当前软件：未识别";
            ReadStateText.Text = exception.UserMessage;
            _report.Clear();
            // A failed read becomes a single Incomplete item carrying the failure code. It is
            // published as "incomplete" under the detected station id, or "Unknown" when none was
            // detected.
            _report.Add(new CheckItem(CheckStatus.Incomplete, exception.FailureCode, "任务读取", "当前可读取的任务", exception.UserMessage, "请根据提示处理后重新读取。")
            {
                FailureCode = exception.FailureCode
            });
            reportPublished = PublishReport(detectedStationId, _report, "incomplete");
            ReportHeadline.Text = detectionAtReadStart?.IsRunning == true ? $"已识别{detectedStationLabel}，但未读取到可检查任务" : "未读取到可检查任务";
            FooterStatusText.Text = detectionAtReadStart?.IsRunning == true ? "已识别地面站，但读取失败" : "读取失败";
        }
        finally
        {
            ReadMissionButton.IsEnabled = true;
            ExportDiagnosticButton.IsEnabled = true;
            // Only a report the server accepted sends the user back to the web page; otherwise
            // this window comes forward so the local report can be read.
            if (reportPublished)
            {
                await ReturnToWebResultAsync();
            }
            else
            {
                FooterStatusText.Text = "检查完成，但报告未能回传网页，请在本工具查看";
                WindowActivationService.TryBringToFront(this);
            }
        }
    }

    /// <summary>
    /// Waits 250 ms, minimizes and tries to raise an open web page. If that fails, the window is
    /// restored and brought back to the front.
    /// </summary>
    private async Task ReturnToWebResultAsync()
    {
        FooterStatusText.Text = "检查报告已回传，正在返回地小站网页";
        await Task.Delay(250);
        WindowState = WindowState.Minimized;
        var foregroundSucceeded = await WindowActivationService.TryBringExistingVeltadexPageToFront();
        if (foregroundSucceeded)
        {
            FooterStatusText.Text = "检查报告已回传，已返回地小站网页";
            return;
        }
        WindowState = WindowState.Normal;
        FooterStatusText.Text = "检查报告已回传；未找到已打开的地小站网页，请手动返回网页查看";
        WindowActivationService.TryBringToFront(this);
    }

    private async void ExportDiagnosticButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a read, a fresh detection is taken so the export describes the current station.
        if (_detectionAtLastRead is null)
        {
            RefreshSelectedStation();
        }
        var dialog = new SaveFileDialog
        {
            Title = "导出自助检查诊断报告",
            Filter = "诊断报告 (*.json)|*.json",
            DefaultExt = ".json",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"地小站自助检查诊断-{DateTime.Now:yyyyMMdd-HHmmss}.json"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Prefers the state captured at the last read, so detection and candidates match the
        // mission and failure being exported.
        var detection = _detectionAtLastRead ?? _selectedDetection;
        var candidates = _detectionAtLastRead is null ? _stationCandidates : _candidatesAtLastRead;
        // Fields are copied before the awaits below, so the report reflects one consistent moment.
        var task = _task;
        var mission = _mission;
        var failure = _lastMissionReadFailure;
        var items = _report.ToArray();
        // Disabling the read button also suspends task intake for the duration of the export.
        ExportDiagnosticButton.IsEnabled = false;
        ReadMissionButton.IsEnabled = false;
        try
        {
            FooterStatusText.Text = "正在生成只读诊断报告";
            // The source comes from the mission when it has one, otherwise from the failure. WKDES
            // is assumed when there is no detection, and the last flag is true only for an
            // "ambiguous_source" failure.
            var selectedSource = !string.IsNullOrWhiteSpace(mission?.Source)
                ? mission.Source
                : failure?.MissionSource;
            var sources = DiagnosticSourceScanner.FindSources(
                detection?.StationId ?? "WKDES",
                selectedSource,
                failure?.FailureCode == "ambiguous_source");
            var scan = await DiagnosticSourceScanner.ScanAsync(sources);
            var report = DiagnosticReportBuilder.Build(detection, task, mission, items, failure, scan, candidates);
            DiagnosticReportBuilder.Write(report, dialog.FileName, sources);
            FooterStatusText.Text = "诊断报告已导出（已脱敏，不含航线正文和坐标）";
            MessageBox.Show(this, "诊断报告已导出。报告只包含地面站识别、读取状态、结构元数据和错误码，不包含航线正文、坐标或账号信息。", "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            FooterStatusText.Text = "诊断报告导出失败";
            MessageBox.Show(this, $"无法导出诊断报告。\n{exception.Message}", "导出失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ExportDiagnosticButton.IsEnabled = true;
            ReadMissionButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Returns false without publishing when there is no task, or the task lacks a session id or
    /// callback token. Otherwise it returns whatever the server reports.
    /// </summary>
    private bool PublishReport(string station, IEnumerable<CheckItem> items, string? forcedStatus = null)
    {
        if (_task is null || string.IsNullOrWhiteSpace(_task.SessionId) || string.IsNullOrWhiteSpace(_task.CallbackToken))
        {
            return false;
        }
        var resultItems = items.ToList();
        // The result carries the first non-blank failure code among the items, or an empty string
        // when there is none.
        var failureCode = resultItems.Select(item => item.FailureCode).FirstOrDefault(code => !string.IsNullOrWhiteSpace(code)) ?? string.Empty;
        // `forcedStatus` wins over the computed status. Item statuses map to pass, warning or
        // incomplete, and any other status is sent as "error".
        var result = new SelfCheckResult(
            "veltadex.self-check-result.v1",
            _task.SessionId,
            _task.QuestionId,
            forcedStatus ?? GetOverallStatus(resultItems),
            station,
            DateTimeOffset.UtcNow,
            resultItems.Select(item => new SelfCheckResultItem(
                item.Key,
                item.Label,
                item.Expected,
                item.Actual,
                item.Status == CheckStatus.Pass ? "pass" : item.Status == CheckStatus.Warning ? "warning" : item.Status == CheckStatus.Incomplete ? "incomplete" : "error",
                item.Suggestion,
                item.Position,
                item.Difference,
                item.MajorCategory,
                item.ErrorCategory,
                item.AutoClassified)
            {
                FailureCode = item.FailureCode
            }).ToList())
        {
            // The station fields describe the detection at the last read; they are null or empty
            // when no read has happened.
            FailureCode = failureCode,
            StationDetected = _detectionAtLastRead?.IsRunning,
            StationReasonCode = _detectionAtLastRead?.ReasonCode ?? "",
            StationMetadataReasonCode = _detectionAtLastRead?.MetadataReasonCode ?? ""
        };
        return _resultServer.Publish(result, _task.CallbackToken);
    }

    /// <summary>
    /// Checks run in order of precedence: empty gives incomplete, any Error gives failed, any
    /// Incomplete item or an Actual containing "未采集" gives incomplete, no Warning gives pass, and
    /// otherwise unconfirmed. For example, [Pass, Warning] gives unconfirmed, and [Warning, Error]
    /// gives failed.
    /// </summary>
    private static string GetOverallStatus(IReadOnlyCollection<CheckItem> items) =>
        items.Count == 0 ? "incomplete"
        : items.Any(item => item.Status == CheckStatus.Error) ? "failed"
        : items.Any(item => item.Actual.Contains("未采集", StringComparison.Ordinal) || item.Status == CheckStatus.Incomplete) ? "incomplete"
        : !items.Any(item => item.Status == CheckStatus.Warning) ? "pass"
        : "unconfirmed";

    /// <summary>
    /// Mission incompleteness is checked before errors, so an incomplete read never reports
    /// "failed".
    /// </summary>
    private static string GetOverallStatus(IReadOnlyCollection<CheckItem> items, MissionSnapshot mission)
    {
        if (IsMissionIncomplete(mission))
        {
            return "incomplete";
        }
        if (items.Any(item => item.Status == CheckStatus.Error))
        {
            return "failed";
        }
        return GetOverallStatus(items);
    }

    /// <summary>
    /// Any one of four JSON flags marks the mission incomplete: incomplete or ocrIncomplete set to
    /// true, or ocrComplete or readComplete set to false. Missing keys and other kinds, such as
    /// null, do not count.
    /// </summary>
    private static bool IsMissionIncomplete(MissionSnapshot mission)
    {
        if (mission.Values.TryGetValue("incomplete", out var flag) && flag.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            return true;
        }
        if (mission.Values.TryGetValue("ocrIncomplete", out var ocrFlag) && ocrFlag.ValueKind == System.Text.Json.JsonValueKind.True)
        {
            return true;
        }
        if (mission.Values.TryGetValue("ocrComplete", out var ocrComplete) && ocrComplete.ValueKind == System.Text.Json.JsonValueKind.False)
        {
            return true;
        }
        if (mission.Values.TryGetValue("readComplete", out var readComplete) && readComplete.ValueKind == System.Text.Json.JsonValueKind.False)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only auth, HTTP and cancellation errors are caught; they close the window, and the caller
    /// must stop when false comes back. Other exceptions propagate.
    /// </summary>
    private async Task<bool> EnsureSessionAsync()
    {
        try
        {
            await _authClient.VerifyAsync(_session);
            return true;
        }
        catch (Exception exception) when (exception is DesktopAuthException or HttpRequestException or TaskCanceledException)
        {
            MessageBox.Show(this, $"Account verification failed; checking is unavailable.\n{exception.Message}", "Login required", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return false;
        }
    }
}
