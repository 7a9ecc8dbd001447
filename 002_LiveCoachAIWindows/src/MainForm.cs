/*
 * Runs the main coach window as a borderless form that hosts an HTML interface in WebView2. The
 * constructor builds the capture, audio, transcription, storage and analysis services, subscribes
 * to their events and to the session's frame and advice events, and starts several timers.
 * Commands come back from the page as JSON web messages and are dispatched to collection and
 * clipboard actions; UI state goes back to the page through a script call. Local engine mode runs
 * hidden and starts analysis on Shown. Shadow mode suppresses the overlay and can run for a fixed
 * time and then close itself.
 */
using System.Drawing;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Drawing.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace LiveCoachAI.Windows;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Set to true only in NavigationCompleted; until then PushCoachUiState returns early, so state
    /// pushed before the page has loaded is dropped rather than queued.
    /// </summary>
    private bool coachViewReady;
    private readonly LiveCoachSession session;
    private readonly RemoteAdvicePublisher remoteAdvicePublisher;
    private readonly RemoteBigBoardCoordinator remoteBigBoardCoordinator;
    private readonly OverlayForm overlay;
    private readonly FastCoachAnalyzer fastCoachAnalyzer;
    private readonly LocalVisionSemanticService localVisionSemanticService;
    private readonly SpeakerLoopbackAudioCaptureService audioCaptureService;
    private readonly AudioCaptureService dryMicrophoneCaptureService;
    /// <summary>
    /// Worked out once in the constructor from LIVECOACH_DRY_MIC_ENABLED and the local engine flag;
    /// see there.
    /// </summary>
    private readonly bool dryMicrophoneEnabled;
    private readonly bool anchorLocalEngineMode;
    private readonly bool reminderShadowMode;
    private readonly int shadowAutoDurationSeconds;
    /// <summary>
    /// Stays null unless the form is in shadow mode with a positive auto duration, in which case
    /// Shown creates and starts it.
    /// </summary>
    private System.Windows.Forms.Timer? shadowAutoStopTimer;
    private readonly ReminderShadowEvidenceLog reminderShadowEvidence;
    private readonly HighValueSceneGate highValueSceneGate;
    private readonly ObservationWindowBuilder observationWindowBuilder;
    private readonly AudioTranscriptionService audioTranscriptionService;
    private readonly AudioVoiceprintService audioVoiceprintService;
    private readonly Button startButton = new();
    private readonly Button pauseButton = new();
    private readonly Button readButton = new();
    private readonly Button stopButton = new();
    private readonly Button overlayButton = new();
    private readonly WindowSelectorControl windowSelectorControl;
    private readonly Label statusPill = new();
    private readonly Label statusText = new();
    private readonly Label micValue = new();
    private readonly Label chromeStatus = new();
    private readonly Label pageTitle = new();
    private readonly Label liveStatus = new();
    private readonly Label parsedOnline = new();
    private readonly Label commentArea = new();
    private readonly Label engagement = new();
    private readonly Label onlineCount = new();
    private readonly Label commentCount = new();
    private readonly Label recentComment = new();
    private readonly TextBox rawPageText = new();
    private readonly Label suggestion = new();
    private readonly Label highValueAlert = new();
    private readonly Label pulseLiveStatus = new();
    private readonly Label pulseAudioStatus = new();
    private readonly Label pulseVisualStatus = new();
    private readonly Label pulseConnectionStatus = new();
    private readonly WebView2 coachView = new();
    /// <summary>
    /// Tick intervals are in milliseconds: collection every 1 s, analysis every 30 s (its handler
    /// is empty), big board polling every 1.2 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer collectionTimer = new() { Interval = 1000 };
    private readonly System.Windows.Forms.Timer analysisTimer = new() { Interval = 30000 };
    private readonly System.Windows.Forms.Timer bigBoardRequestTimer = new() { Interval = 1200 };
    private readonly LiveBigBoardAnalyzer liveBigBoardAnalyzer = new();
    private readonly WindowSelector windowSelector = new();
    private readonly CaptureEngine captureEngine = new();
    private readonly CaptureStorage captureStorage = new();
    private readonly ReminderOpportunityValueGate reminderOpportunityValueGate = new();
    private readonly RoomEnvironmentTracker roomEnvironmentTracker = new();
    private readonly ContentFlowTracker contentFlowTracker = new();
    private readonly ReminderExecutionTracker reminderExecutionTracker = new();
    private readonly RealtimeSceneTracker realtimeSceneTracker = new();
    private readonly CoachEvidenceWindow coachEvidenceWindow = new();
    private readonly AnchorStateTracker anchorStateTracker = new();
    private readonly EmotionalValueOpportunityTracker emotionalValueOpportunityTracker = new();
    private readonly CoachReadinessTracker coachReadinessTracker = new();
    private readonly CoachInterventionPlanner coachInterventionPlanner = new();
    private readonly WorkDurationEncouragementScheduler workDurationEncouragementScheduler = new();
    /// <summary>
    /// 60000 ms is one minute, and 300000 ms is five minutes for the one-shot startup self-check.
    /// Selection retry runs every 3 s, runtime health every 2 s and the audio panel refresh every 1
    /// s.
    /// </summary>
    private readonly System.Windows.Forms.Timer captureHealthTimer = new() { Interval = 60000 };
    private readonly System.Windows.Forms.Timer captureSelfCheckTimer = new() { Interval = 300000 };
    private readonly System.Windows.Forms.Timer captureSelectionRetryTimer = new() { Interval = 3000 };
    private readonly System.Windows.Forms.Timer runtimeHealthTimer = new() { Interval = 2000 };
    private readonly System.Windows.Forms.Timer audioUiRefreshTimer = new() { Interval = 1000 };
    private readonly Label heartbeatValue = new();
    private readonly Label motionValue = new();
    private readonly Label brightnessValue = new();
    private readonly Label frozenValue = new();
    private readonly Label eventCaptureValue = new();
    private readonly Label archiveCaptureValue = new();
    private readonly Label storageValue = new();
    private readonly Label storageStatsValue = new();
    private readonly Button captureNowButton = new();
    private readonly Button captureReportButton = new();
    private readonly Button openCapturesButton = new();
    private readonly Button openLastCaptureButton = new();
    private readonly PictureBox latestCapturePreview = new();
    private readonly Label latestCapturePreviewText = new();
    private readonly Label audioStateValue = new();
    private readonly Label audioSourceValue = new();
    private readonly Label audioTimestampValue = new();
    private readonly Label audioWavPathValue = new();
    private readonly Label audioDurationValue = new();
    private readonly Label audioRmsValue = new();
    private readonly Label audioPeakValue = new();
    private readonly Label audioSilenceRatioValue = new();
    private readonly Label audioClippingRatioValue = new();
    private readonly Label audioQualityValue = new();
    private readonly Label audioSegments5mValue = new();
    private readonly Label audioFailures5mValue = new();
    private readonly Button openAudioFolderButton = new();
    private readonly Button playLastAudioButton = new();
    private readonly Button audioSelfCheckButton = new();
    private readonly TextBox aiBaseUrlInput = new();
    private readonly TextBox aiModelInput = new();
    private readonly TextBox aiApiKeyInput = new();
    private readonly Button aiDoubaoDefaultsButton = new();
    private readonly Label aiConfigStatus = new();
    private readonly Button aiSaveButton = new();
    private readonly Button aiClearKeyButton = new();
    private SelectedWindowContext? selectedWindowContext;
    private string? lastCapturePath;
    private string? lastAudioWavPath;
    private string lastCaptureQuality = "waiting";
    private string lastBigBoardRequestId = "";
    /// <summary>
    /// Created with initial and maximum count 1, so only one holder can be inside at a time.
    /// </summary>
    private readonly SemaphoreSlim aiInputBuildSemaphore = new SemaphoreSlim(1, 1);
    private long lastCaptureHeartbeatAtMs;
    private long lastImageCaptureAtMs;
    private long lastAudioSegmentAtMs;
    private double lastCaptureBrightness;
    private double lastCaptureMotion;
    private bool lastCaptureFrozen;
    private int audioUiRefreshRunning;
    private int consecutiveDarkHeartbeats;
    private string adviceDiagnosisText = "";
    private string adviceWhyItMattersText = "";
    private string adviceNextMoveText = "";
    private string adviceTeleprompterLineText = "";
    private string momentumPraiseText = "";
    /// <summary>
    /// Default alert text, shown until advice replaces it; the copy_highvalue_alert command copies
    /// whatever this holds at that moment.
    /// </summary>
    private string highValueAlertText = "关键提醒：等待直播间信号";
    private string currentRelationshipTargetName = "";
    private BigBoardReportContent? previousBigBoardReport;
    private bool collecting;
    private bool generating;
    private int fastDetectionRunning;
    private int fastAdviceRunning;
    private int bigBoardRequestRunning;
    /// <summary>
    /// Limits in milliseconds: 60_000 is 60 s, 6_000 is 6 s and 5_000 is 5 s.
    /// </summary>
    private const long FastAdviceFrameDriftMaxMs = 60_000;
    private const long FastAdviceMainDisplayDeadlineMs = 6_000;
    private const long FastAdviceDirectionsAfterMainMaxMs = 5_000;
    /// <summary>
    /// Cancelled first thing in the FormClosed handler, so fast advice work that observes this
    /// source is told to stop before the services it uses are disposed.
    /// </summary>
    private System.Threading.CancellationTokenSource? fastAdviceCancellation;
    private HighValueSceneGateDecision? activeFastAdviceDecision;
    private long lastEmotionalCoachShadowTraceMs;
    private bool paused;
    private bool reading;

    /// <summary>
    /// Win32 imports from user32: ReleaseCapture releases the mouse capture, and SendMessage sends
    /// a raw window message with integer parameters.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Order matters here. Services that take the capture root directory are built before any event
    /// is wired. The UI is built before the placeholder texts are set. The session's current frame
    /// and advice are applied last, so state published before this form existed still reaches it.
    /// </summary>
    public MainForm(
        LiveCoachSession session,
        bool localEngineMode = false,
        bool reminderShadowMode = false,
        int shadowAutoDurationSeconds = 0)
    {
        this.session = session;
        anchorLocalEngineMode = localEngineMode;
        this.reminderShadowMode = reminderShadowMode;
        this.shadowAutoDurationSeconds = shadowAutoDurationSeconds;
        // The shadow flag is passed through, so the evidence log knows whether it is running in
        // shadow mode.
        reminderShadowEvidence = new ReminderShadowEvidenceLog(
            captureStorage.RootDirectory,
            reminderShadowMode);
        // Relationship options come from environment variables, and evidence is written under the
        // same capture root as the other stores.
        highValueSceneGate = new HighValueSceneGate(
            AudienceRelationshipOptions.FromEnvironment(),
            AudienceRelationshipEvidenceStore.CreateSink(captureStorage.RootDirectory),
            reminderShadowMode);
        remoteAdvicePublisher = RemoteAdvicePublisher.CreateDefault();
        remoteBigBoardCoordinator = RemoteBigBoardCoordinator.CreateDefault();
        audioCaptureService = new SpeakerLoopbackAudioCaptureService(captureStorage.RootDirectory);
        var dryMicrophoneEnvironment = Environment.GetEnvironmentVariable("LIVECOACH_DRY_MIC_ENABLED");
        // True when the variable is "true" in any letter case; in local engine mode it is also
        // true unless the variable is "false". For example, unset in local mode gives true, unset
        // in normal mode gives false, and "FALSE" in local mode gives false.
        dryMicrophoneEnabled = string.Equals(dryMicrophoneEnvironment, "true", StringComparison.OrdinalIgnoreCase)
            || (localEngineMode && !string.Equals(dryMicrophoneEnvironment, "false", StringComparison.OrdinalIgnoreCase));
        dryMicrophoneCaptureService = new AudioCaptureService(captureStorage.RootDirectory);
        fastCoachAnalyzer = new FastCoachAnalyzer(captureStorage.RootDirectory);
        localVisionSemanticService = new LocalVisionSemanticService();
        // The title marks shadow testing, so that run can be told apart from a normal one.
        Text = reminderShadowMode ? "轻量版直播教练（影子测试）" : "轻量版直播教练";
        MinimumSize = new Size(1060, 720);
        Size = new Size(1160, 790);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Bg;
        ForeColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // The window is kept out of view without being hidden before Shown: it is minimized, left
        // out of the taskbar, set to 1% opacity and placed at -32000,-32000.
        if (localEngineMode)
        {
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            Opacity = 0.01;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(-32000, -32000);
        }
        overlay = new OverlayForm(session);
        observationWindowBuilder = new ObservationWindowBuilder(
            captureStorage.RootDirectory,
            captureStorage.TimelinePath);
        audioTranscriptionService = new AudioTranscriptionService(captureStorage.RootDirectory);
        audioVoiceprintService = new AudioVoiceprintService(captureStorage.RootDirectory);
        windowSelectorControl = new WindowSelectorControl(windowSelector);
        // The window picker confirms a choice through ApplySelectedWindow, and the selector
        // reports a lost or invalid window through its own event.
        windowSelectorControl.SelectionConfirmed += ApplySelectedWindow;
        windowSelector.SelectedWindowInvalidated += HandleSelectedWindowInvalidated;
        captureEngine.OnHeartbeat += HandleHeartbeat;
        captureEngine.OnEventCapture += HandleEventCapture;
        captureEngine.OnArchiveCapture += HandleArchiveCapture;
        // Timeline frames go straight into storage; written records are then sent to the
        // observation window builder before this form's handler, because the two RecordWritten
        // handlers run in the order they are added.
        captureEngine.OnTimelineFrame += captureStorage.Enqueue;
        audioCaptureService.SegmentRecorded += HandleAudioSegmentRecorded;
        // Loopback and dry microphone segments share one handler, so that handler receives
        // segments from both sources.
        dryMicrophoneCaptureService.SegmentRecorded += HandleAudioSegmentRecorded;
        audioTranscriptionService.TranscriptRecorded += HandleAudioTranscriptRecorded;
        captureStorage.RecordWritten += observationWindowBuilder.Record;
        captureStorage.RecordWritten += HandleStorageRecordWritten;
        BuildUi();
        BuildRelationshipConfirmationMenu();
        InitializeUiStateFields();
        session.SignalFramePublished += ApplySignalFrame;
        session.SignalFramePublished += roomEnvironmentTracker.Record;
        session.SignalFramePublished += HandleSignalFrameTimeline;
        session.AdvicePublished += ApplyAdvice;
        // Reads the page every second without generating advice; advice generation is left to the
        // explicit read command.
        collectionTimer.Tick += async (_, _) => await RefreshChromeAsync(generateAfterRead: false);
        analysisTimer.Tick += (_, _) =>
        {
        };
        bigBoardRequestTimer.Tick += async (_, _) => await CheckBigBoardRequestAsync();
        captureHealthTimer.Tick += (_, _) => WriteCaptureHealthLog();
        // Retries auto-selection every 3 s, but only while collecting, not paused and with no
        // window chosen yet; once a window is selected, the ticks do nothing.
        captureSelectionRetryTimer.Tick += (_, _) =>
        {
            if (collecting && !paused && selectedWindowContext == null)
            {
                TryAutoSelectWindow();
            }
        };
        runtimeHealthTimer.Tick += (_, _) => WriteRuntimeHealth();
        audioUiRefreshTimer.Tick += async (_, _) => await RefreshAudioUiAsync();
        // A one-shot timer: it stops itself before writing the report, so the five-minute startup
        // check is written once.
        captureSelfCheckTimer.Tick += (_, _) =>
        {
            captureSelfCheckTimer.Stop();
            WriteCaptureSelfCheckReport("startup_5min");
        };
        // Teardown runs in a fixed order. Pending fast advice is cancelled, event handlers are
        // detached, the timers are stopped, a final runtime health record is written, audio
        // capture is stopped before it is disposed, and the remaining services, the preview image
        // and the overlay are then released.
        FormClosed += (_, _) =>
        {
            fastAdviceCancellation?.Cancel();
            session.SignalFramePublished -= ApplySignalFrame;
            session.SignalFramePublished -= roomEnvironmentTracker.Record;
            session.AdvicePublished -= ApplyAdvice;
            windowSelectorControl.SelectionConfirmed -= ApplySelectedWindow;
            windowSelector.SelectedWindowInvalidated -= HandleSelectedWindowInvalidated;
            captureEngine.OnHeartbeat -= HandleHeartbeat;
            captureEngine.OnEventCapture -= HandleEventCapture;
            captureEngine.OnArchiveCapture -= HandleArchiveCapture;
            captureEngine.OnTimelineFrame -= captureStorage.Enqueue;
            audioCaptureService.SegmentRecorded -= HandleAudioSegmentRecorded;
            dryMicrophoneCaptureService.SegmentRecorded -= HandleAudioSegmentRecorded;
            session.SignalFramePublished -= HandleSignalFrameTimeline;
            captureStorage.RecordWritten -= HandleStorageRecordWritten;
            captureSelectionRetryTimer.Stop();
            runtimeHealthTimer.Stop();
            bigBoardRequestTimer.Stop();
            // The runtime health timer was stopped just above, so no later tick follows this final
            // write.
            WriteRuntimeHealth(false);
            audioUiRefreshTimer.Stop();
            audioCaptureService.Stop();
            dryMicrophoneCaptureService.Stop();
            audioCaptureService.Dispose();
            dryMicrophoneCaptureService.Dispose();
            audioTranscriptionService.Dispose();
            audioTranscriptionService.TranscriptRecorded -= HandleAudioTranscriptRecorded;
            localVisionSemanticService.Dispose();
            remoteAdvicePublisher.Dispose();
            remoteBigBoardCoordinator.Dispose();
            captureEngine.Dispose();
            captureStorage.Dispose();
            captureStorage.RecordWritten -= observationWindowBuilder.Record;
            observationWindowBuilder.Dispose();
            windowSelector.Dispose();
            // The image is disposed and then cleared, so the PictureBox keeps no reference to a
            // disposed bitmap.
            latestCapturePreview.Image?.Dispose();
            latestCapturePreview.Image = null;
            overlay.Close();
        };
        Shown += (_, _) =>
        {
            // There are three startup paths: local engine mode starts analysis and hides the form,
            // normal mode shows the overlay beside this window, and shadow mode only logs
            // readiness and may start a timed run.
            if (localEngineMode)
            {
                StartLocalSignalAnalysis();
                Hide();
                LiveSyncTestLog.Write("AnchorLocalEngine", "headless local analysis started");
            }
            else if (!reminderShadowMode)
            {
                overlay.ShowNearOwner(this);
            }
            else
            {
                LiveSyncTestLog.Write("ReminderShadowMode", "ready=true overlay_suppressed=true relay_publish_suppressed=true");
                reminderShadowEvidence.Write("shadow_ready", new { pid = Environment.ProcessId, overlaySuppressed = true, relayPublishSuppressed = true });
                if (shadowAutoDurationSeconds > 0)
                {
                    StartCollecting();
                    // The duration is in seconds and the interval in milliseconds; for example, 90
                    // seconds gives 90000 ms. On the first tick the timer stops, logs completion,
                    // stops collecting and closes the form.
                    shadowAutoStopTimer = new System.Windows.Forms.Timer { Interval = shadowAutoDurationSeconds * 1000 };
                    shadowAutoStopTimer.Tick += (_, _) =>
                    {
                        shadowAutoStopTimer?.Stop();
                        reminderShadowEvidence.Write("shadow_auto_duration_completed", new { durationSeconds = shadowAutoDurationSeconds });
                        StopCollecting();
                        Close();
                    };
                    shadowAutoStopTimer.Start();
                }
            }
        };
        // Only the audio panel refresh starts in the constructor; the other timers are started or
        // stopped elsewhere.
        audioUiRefreshTimer.Start();
        // Seeds the UI from the session's current state, since the event subscriptions above only
        // catch frames and advice published from now on.
        ApplySignalFrame(session.CurrentFrame);
        if (session.CurrentAdvice != null) ApplyAdvice(session.CurrentAdvice);
        UpdateState();
    }

    /// <summary>
    /// The form's controls are replaced with one WebView that fills the window; the Label and
    /// TextBox fields are not added here and act as state holders. The WebView initialization is
    /// started without being awaited.
    /// </summary>
    private void BuildUi()
    {
        SuspendLayout();
        Controls.Clear();

        coachView.Dock = DockStyle.Fill;
        coachView.DefaultBackgroundColor = Bg;
        Controls.Add(coachView);

        ResumeLayout();
        _ = InitializeCoachViewAsync();
    }

    /// <summary>
    /// Creates a WebView2 environment with its own user-data folder under the app root and turns
    /// off the default context menu and zoom. It then attaches the message handlers and loads the
    /// shell HTML from disk, or an inline notice if the file is absent. If any step throws, the
    /// whole window is replaced with a label that shows the error message.
    /// </summary>
    private async Task InitializeCoachViewAsync()
    {
        try
        {
            var userDataFolder = Path.Combine(AppPaths.ResolveAppRoot(), "webview2-user-data");
            Directory.CreateDirectory(userDataFolder);
            var environment = await CoreWebView2Environment.CreateAsync(
                userDataFolder: userDataFolder);
            await coachView.EnsureCoreWebView2Async(environment);
            coachView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            coachView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            // Both handlers receive every web message from the page: this form's command
            // dispatcher and OnWebMessageReceived.
            coachView.CoreWebView2.WebMessageReceived += HandleCoachViewMessage;
            coachView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
            // The event arguments are not checked, so the view is marked ready after any completed
            // navigation, including the inline fallback page, and the first full state is pushed
            // at that point.
            coachView.NavigationCompleted += (_, _) =>
            {
                coachViewReady = true;
                PushCoachUiState();
            };
            var uiPath = AppPaths.ResolveContentPath("ui", "coach-shell.html");
            if (File.Exists(uiPath))
            {
                var html = await File.ReadAllTextAsync(uiPath, Encoding.UTF8);
                // The HTML is loaded as a string, not navigated to as a file path.
                coachView.NavigateToString(html);
            }
            else
            {
                coachView.NavigateToString("<html><body style=\"background:#070a0e;color:white;font-family:Microsoft YaHei UI;padding:24px\">UI 文件缺失：ui/coach-shell.html</body></html>");
            }
        }
        catch (Exception ex)
        {
            Controls.Clear();
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                BackColor = Bg,
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "WebView2 界面初始化失败：" + ex.Message
            });
        }
    }

    /// <summary>
    /// Fills the hidden state labels with placeholder texts. pulseConnectionStatus copies
    /// chromeStatus, so it has to come after chromeStatus is set, and the saved AI settings are
    /// loaded into the input boxes last.
    /// </summary>
    private void InitializeUiStateFields()
    {
        statusText.Text = "准备就绪。开始采集后，直播数据会在这里保持同步。";
        suggestion.Text = "等待明确关键互动；本地不会直接生成话术。";
        chromeStatus.Text = "等待连接 Chrome 调试端口";
        pageTitle.Text = "";
        liveStatus.Text = "unknown";
        parsedOnline.Text = "0";
        onlineCount.Text = "0";
        commentCount.Text = "0";
        commentArea.Text = "unknown";
        recentComment.Text = "暂无评论";
        engagement.Text = "等待直播数据";
        // The microphone label reflects device availability at construction time only.
        micValue.Text = AudioDevices.IsMicrophoneAvailable ? "麦克风设备可用" : "未检测到麦克风";
        pulseLiveStatus.Text = "unknown";
        pulseConnectionStatus.Text = chromeStatus.Text;
        pulseAudioStatus.Text = "待机";
        pulseVisualStatus.Text = "待选择";
        heartbeatValue.Text = "等待画面心跳";
        motionValue.Text = "等待数据";
        brightnessValue.Text = "等待数据";
        frozenValue.Text = "待选择窗口";
        eventCaptureValue.Text = "等待事件截图";
        archiveCaptureValue.Text = "等待归档截图";
        storageValue.Text = captureStorage.RootDirectory;
        storageStatsValue.Text = "等待采集数据写入";
        audioStateValue.Text = "未启动";
        audioSourceValue.Text = "speaker_loopback";
        audioTimestampValue.Text = "等待音频片段";
        audioWavPathValue.Text = "等待音频片段";
        audioDurationValue.Text = "等待音频片段";
        audioRmsValue.Text = "等待音频片段";
        audioPeakValue.Text = "等待音频片段";
        audioSilenceRatioValue.Text = "等待音频片段";
        audioClippingRatioValue.Text = "等待音频片段";
        audioQualityValue.Text = "等待音频片段";
        audioSegments5mValue.Text = "0";
        audioFailures5mValue.Text = "0";
        LoadAiConfigToUi();
    }
    /// <summary>
    /// Parses each message as a CoachUiMessage and switches on its Type; a null result and unknown
    /// types do nothing. Because the method is async void, every exception, including a JSON parse
    /// failure, is caught here and logged with a cleaned message instead of escaping the event.
    /// </summary>
    private async void HandleCoachViewMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var message = JsonSerializer.Deserialize<CoachUiMessage>(e.WebMessageAsJson);
            if (message == null) return;
            switch (message.Type)
            {
                case "windows":
                    windowSelectorControl.ShowNearOwner(this);
                    break;
                case "start":
                    StartCollecting();
                    break;
                case "pause":
                    PauseCollecting();
                    break;
                case "read":
                    await GenerateAdviceAsync();
                    break;
                case "stop":
                    StopCollecting();
                    break;
                case "overlay":
                    overlay.ShowNearOwner(this);
                    break;
                case "privacy":
                    LocalPrivacySettings.ShowIfNeeded(this);
                    break;
                case "quick_log":
                    await WriteQuickLogAsync();
                    break;
                // The copy commands place the most recently stored advice text on the clipboard,
                // which may be an empty string if no advice has arrived yet.
                case "copy_diagnosis":
                    await TryClipboardSetTextAsync(adviceDiagnosisText);
                    break;
                case "copy_why":
                    await TryClipboardSetTextAsync(adviceWhyItMattersText);
                    break;
                case "copy_action":
                    await TryClipboardSetTextAsync(adviceNextMoveText);
                    break;
                case "copy_script":
                    await TryClipboardSetTextAsync(adviceTeleprompterLineText);
                    break;
                case "copy_highvalue_alert":
                    await TryClipboardSetTextAsync(highValueAlertText);
                    break;
                case "set_relationship_target":
                    // A missing identity key becomes an empty string, and the role falls back from
                    // PreviewRole to RoleLabel to "unknown". The menu is then rebuilt and the
                    // state pushed, so the page shows the new target.
                    RelationshipConfirmationMenu.ApplyTarget(
                        message.CommentIds,
                        message.AnonymousIdentityKey ?? "",
                        message.PreviewRole ?? message.RoleLabel ?? "unknown",
                        "divider");
                    BuildRelationshipConfirmationMenu();
                    PushCoachUiState();
                    break;
                case "unblock_relationship_target":
                    RelationshipConfirmationMenu.Unblock(message.AnonymousIdentityKey ?? "");
                    PushCoachUiState();
                    break;
                case "save_ai_config_web":
                    SaveAiConfigFromWeb(message);
                    break;
            }
        }
        catch (Exception ex)
        {
            LiveSyncTestLog.Write("CoachUiCommandError", LiveSyncTestLog.Clean(ex.Message));
        }
    }
    /// <summary>
    /// Only non-blank fields overwrite the inputs; base URL and model are trimmed, while the API
    /// key is kept as sent. For example, a message with only ApiKey set keeps the current URL and
    /// model, and the save then reads all three from the text boxes.
    /// </summary>
    private void SaveAiConfigFromWeb(CoachUiMessage message)
    {
        if (!string.IsNullOrWhiteSpace(message.BaseUrl)) aiBaseUrlInput.Text = message.BaseUrl.Trim();
        if (!string.IsNullOrWhiteSpace(message.Model)) aiModelInput.Text = message.Model.Trim();
        if (!string.IsNullOrWhiteSpace(message.ApiKey)) aiApiKeyInput.Text = message.ApiKey;
        SaveAiConfigFromUi();
    }
    /// <summary>
    /// Sends the whole UI state as JSON embedded in a script that calls window.LiveCoachUI.update
    /// only if the page has defined it. The script call is not awaited, and any exception is
    /// ignored, so a failed push leaves the page showing its previous state.
    /// </summary>
    private void PushCoachUiState()
    {
        if (IsDisposed || !coachViewReady || coachView.CoreWebView2 == null) return;
        try
        {
            var json = JsonSerializer.Serialize(BuildCoachUiState());
            _ = coachView.CoreWebView2.ExecuteScriptAsync(
                "window.LiveCoachUI && window.LiveCoachUI.update(" + json + ");");
        }
        catch { }
    }
}
