/*
 * Builds the cards of the main window and holds the methods that start collection. Each card
 * builder makes a top-down panel with NewCard, lays out title/value rows in a two-column table
 * through AddValue or AddConfigInput, and then adds styled buttons whose click handlers call other
 * members of the form. The AI card loads the stored settings into its text boxes. Saving writes a
 * fixed base URL and model, and sends the key to a separate credential store. The two start
 * methods reset the shared trackers and start the timers, and CheckBigBoardRequestAsync answers
 * remote board requests one at a time.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LiveCoachAI.Windows;

internal sealed partial class MainForm
{
    /// <summary>
    /// Builds the AI settings card. The base URL and model boxes are read-only, so the user can
    /// only change them through the defaults button, and the key box masks its text. The buttons
    /// and the status label are configured before LoadAiConfigToUi runs, so the first status text
    /// is worked out from the values just loaded.
    /// </summary>
    private Control AiConfigCard()
    {
        Control card = NewCard("AI Provider Config");
        card.Controls.Add(MutedLabel("实时教练统一使用豆包 Turbo。模型 Key 仅保存到当前 Windows 用户 DPAPI；普通配置文件不保存明文 Key。"));
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            Width = 910,
            ColumnCount = 2,
            Margin = new Padding(0, 10, 0, 0)
        };
        // Column 0 is a fixed 150-pixel title column and column 1 takes the rest of the width. The
        // other cards repeat this same split.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        ConfigureAiTextBox(aiBaseUrlInput, 720, false);
        ConfigureAiTextBox(aiModelInput, 360, false);
        ConfigureAiTextBox(aiApiKeyInput, 720, true);
        aiBaseUrlInput.ReadOnly = true;
        aiModelInput.ReadOnly = true;
        AddConfigInput(table, 0, "Base URL", aiBaseUrlInput);
        AddConfigInput(table, 1, "Model / Endpoint ID", aiModelInput);
        AddConfigInput(table, 2, "API Key", aiApiKeyInput);
        card.Controls.Add(table);

        ConfigureButton(aiDoubaoDefaultsButton, "使用大模型默认配置", Purple, (_, _) => ApplyDoubaoDefaults());
        ConfigureButton(aiSaveButton, "Save config", Card2, (_, _) => SaveAiConfigFromUi());
        // Clearing the box before saving sends SaveAiConfigFromUi down its empty-key branch, which
        // deletes the stored credential instead of saving one.
        ConfigureButton(aiClearKeyButton, "Clear key", Card2, (_, _) =>
        {
            aiApiKeyInput.Clear();
            SaveAiConfigFromUi();
        });
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Padding(0, 10, 0, 0)
        };
        buttons.Controls.Add(aiDoubaoDefaultsButton);
        buttons.Controls.Add(aiSaveButton);
        buttons.Controls.Add(aiClearKeyButton);
        card.Controls.Add(buttons);

        aiConfigStatus.AutoSize = true;
        aiConfigStatus.ForeColor = Muted;
        aiConfigStatus.Margin = new Padding(0, 8, 0, 0);
        card.Controls.Add(aiConfigStatus);
        LoadAiConfigToUi();
        return card;
    }

    /// <summary>
    /// Builds the capture status card. Its value labels are fields of the form, so other code can
    /// update them later through the same references.
    /// </summary>
    private Control CaptureStatusCard()
    {
        Control card = NewCard("画面采集状态");
        var table = new TableLayoutPanel { AutoSize = true, Width = 910, ColumnCount = 2 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        AddValue(table, 0, "最近心跳", heartbeatValue);
        AddValue(table, 1, "运动量", motionValue);
        AddValue(table, 2, "亮度", brightnessValue);
        AddValue(table, 3, "卡顿状态", frozenValue);
        AddValue(table, 4, "事件截图", eventCaptureValue);
        AddValue(table, 5, "归档截图", archiveCaptureValue);
        AddValue(table, 6, "存储位置", storageValue);
        AddValue(table, 7, "落盘统计", storageStatsValue);
        // This must come after AddValue, which resets every value label to "unknown". If it ran
        // earlier, the directory path would be overwritten.
        storageValue.Text = captureStorage.RootDirectory;
        storageValue.MaximumSize = new Size(740, 0);
        storageStatsValue.Text = "等待采集数据写入";
        card.Controls.Add(table);

        ConfigureButton(captureNowButton, "立即截图自检", Purple, async (_, _) => await CaptureNowAsync());
        captureNowButton.Margin = new Padding(0, 10, 0, 0);
        ConfigureButton(captureReportButton, "输出自检报告", Card2, (_, _) => WriteCaptureSelfCheckReport("manual"));
        captureReportButton.Margin = new Padding(0, 10, 0, 0);
        ConfigureButton(openCapturesButton, "打开采集目录", Card2, (_, _) => OpenCapturesFolder());
        openCapturesButton.Margin = new Padding(0, 10, 0, 0);
        ConfigureButton(openLastCaptureButton, "打开最近截图", Card2, (_, _) => OpenLastCapture());
        openLastCaptureButton.Margin = new Padding(0, 10, 0, 0);
        // The button starts disabled and stays that way until other code turns it on, since there
        // is no capture to open yet.
        openLastCaptureButton.Enabled = false;
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.Add(captureNowButton);
        buttons.Controls.Add(captureReportButton);
        buttons.Controls.Add(openCapturesButton);
        buttons.Controls.Add(openLastCaptureButton);

        // A 360x202 box is close to 16:9. Zoom mode scales the image to fit without changing its
        // proportions.
        latestCapturePreview.Size = new Size(360, 202);
        latestCapturePreview.BackColor = Color.FromArgb(18, 18, 30);
        latestCapturePreview.BorderStyle = BorderStyle.FixedSingle;
        latestCapturePreview.SizeMode = PictureBoxSizeMode.Zoom;
        latestCapturePreview.Margin = new Padding(0, 12, 0, 0);
        latestCapturePreviewText.AutoSize = true;
        latestCapturePreviewText.ForeColor = Muted;
        latestCapturePreviewText.Margin = new Padding(0, 8, 0, 0);
        latestCapturePreviewText.Text = "最近截图预览：等待事件或归档截图";
        card.Controls.Add(buttons);
        card.Controls.Add(latestCapturePreview);
        card.Controls.Add(latestCapturePreviewText);
        return card;
    }

    /// <summary>
    /// Builds the audio status card as twelve rows, numbered 0 to 11. The placeholder texts are set
    /// after all the AddValue calls for the same reason as in the capture card: AddValue writes
    /// "unknown" into each label.
    /// </summary>
    private Control AudioStatusCard()
    {
        Control card = NewCard("音频采集状态");
        var table = new TableLayoutPanel { AutoSize = true, Width = 910, ColumnCount = 2 };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        AddValue(table, 0, "音频状态", audioStateValue);
        AddValue(table, 1, "音频来源", audioSourceValue);
        AddValue(table, 2, "最近片段时间戳", audioTimestampValue);
        AddValue(table, 3, "最近 wav 文件路径", audioWavPathValue);
        AddValue(table, 4, "片段时长", audioDurationValue);
        AddValue(table, 5, "rmsVolume", audioRmsValue);
        AddValue(table, 6, "peakVolume", audioPeakValue);
        AddValue(table, 7, "silenceRatio", audioSilenceRatioValue);
        AddValue(table, 8, "clippingRatio", audioClippingRatioValue);
        AddValue(table, 9, "captureQuality", audioQualityValue);
        AddValue(table, 10, "最近 5 分钟片段数", audioSegments5mValue);
        AddValue(table, 11, "最近 5 分钟 failure 数", audioFailures5mValue);
        audioStateValue.Text = "未启动";
        audioSourceValue.Text = "speaker_loopback";
        audioTimestampValue.Text = "等待音频片段";
        audioWavPathValue.Text = "等待音频片段";
        audioWavPathValue.MaximumSize = new Size(740, 0);
        audioDurationValue.Text = "等待音频片段";
        audioRmsValue.Text = "等待音频片段";
        audioPeakValue.Text = "等待音频片段";
        audioSilenceRatioValue.Text = "等待音频片段";
        audioClippingRatioValue.Text = "等待音频片段";
        audioQualityValue.Text = "等待音频片段";
        audioSegments5mValue.Text = "0";
        audioFailures5mValue.Text = "0";
        card.Controls.Add(table);

        ConfigureButton(openAudioFolderButton, "打开音频目录", Card2, (_, _) => OpenAudioFolder());
        openAudioFolderButton.Margin = new Padding(0, 10, 0, 0);
        ConfigureButton(playLastAudioButton, "播放最近音频片段", Card2, (_, _) => PlayLastAudioSegment());
        playLastAudioButton.Margin = new Padding(0, 10, 0, 0);
        // Playback stays disabled at first, because no audio segment has been recorded yet.
        playLastAudioButton.Enabled = false;
        ConfigureButton(audioSelfCheckButton, "音频自检", Purple, async (_, _) => await RunAudioSelfCheckAsync());
        audioSelfCheckButton.Margin = new Padding(0, 10, 0, 0);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.Add(openAudioFolderButton);
        buttons.Controls.Add(playLastAudioButton);
        buttons.Controls.Add(audioSelfCheckButton);
        card.Controls.Add(buttons);
        return card;
    }

    /// <summary>
    /// Creates a top-down, non-wrapping panel, so children stack vertically in the order they are
    /// added. The first two children are always the accent bar and the title label. When no accent
    /// is passed, the bar uses the form's Accent color.
    /// </summary>
    private static FlowLayoutPanel NewCard(string title, Color? accent = null)
    {
        var card = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.FromArgb(16, 21, 30),
            Padding = new Padding(18, 16, 18, 18),
            Margin = new Padding(0, 0, 0, 12),
            Width = 960
        };
        var accentBar = new Label
        {
            AutoSize = false,
            Width = 36,
            Height = 3,
            BackColor = accent ?? Accent,
            Margin = new Padding(0, 0, 0, 10)
        };
        card.Controls.Add(accentBar);
        card.Controls.Add(new Label
        {
            AutoSize = true,
            Text = title,
            ForeColor = Color.FromArgb(235, 241, 248),
            Font = new Font("Microsoft YaHei UI", 11.5f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 12)
        });
        return card;
    }

    /// <summary>
    /// MaximumSize sets a width of 760 and a height of 0, so long text wraps at 760 pixels and the
    /// label grows downward.
    /// </summary>
    private static Label MutedLabel(string text)
    {
        return new Label
        {
            AutoSize = true,
            MaximumSize = new Size(760, 0),
            Text = text,
            ForeColor = Muted,
            Margin = new Padding(0, 10, 0, 0)
        };
    }

    /// <summary>
    /// Stacks a muted caption above the given control in its own small panel. The right margin
    /// spaces out several of these panels placed side by side.
    /// </summary>
    private static FlowLayoutPanel LabeledInput(string title, Control input)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(0, 0, 16, 10)
        };
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = title,
            ForeColor = Muted,
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular)
        });
        panel.Controls.Add(input);
        return panel;
    }

    /// <summary>
    /// The target is a Label that is styled to look like a read-only input box: it gets a fixed
    /// height of 30, the Card2 background, and left-aligned padded text.
    /// </summary>
    private static void ConfigureInput(Label input, string value, int width)
    {
        input.Text = value;
        input.Width = width;
        input.Height = 30;
        input.BackColor = Card2;
        input.ForeColor = Color.FromArgb(241, 245, 249);
        input.BorderStyle = BorderStyle.None;
        input.TextAlign = ContentAlignment.MiddleLeft;
        input.Padding = new Padding(8, 0, 8, 0);
        input.Margin = new Padding(0, 6, 0, 0);
    }

    /// <summary>
    /// With password set to true, the text box shows the system mask character instead of the key.
    /// The real text is still readable through Text.
    /// </summary>
    private static void ConfigureAiTextBox(TextBox input, int width, bool password)
    {
        input.Width = width;
        input.Height = 30;
        input.BackColor = Card2;
        input.ForeColor = Color.FromArgb(241, 245, 249);
        input.BorderStyle = BorderStyle.FixedSingle;
        input.Margin = new Padding(0, 6, 0, 0);
        input.UseSystemPasswordChar = password;
    }

    /// <summary>
    /// Adds one AutoSize row style per call and places the title in column 0 and the input in
    /// column 1 of the given row. Callers pass rows 0, 1 and 2 in order, so the row styles line up
    /// with the rows.
    /// </summary>
    private static void AddConfigInput(TableLayoutPanel panel, int row, string title, TextBox input)
    {
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = title,
            ForeColor = Muted,
            Margin = new Padding(0, 8, 0, 6)
        }, 0, row);
        panel.Controls.Add(input, 1, row);
    }

    /// <summary>
    /// Fills the AI boxes from the stored configuration, including the key, when any value is
    /// configured. Otherwise it shows the built-in base URL and model and leaves the key empty.
    /// Passing null to UpdateAiConfigStatus makes it work out the status from the box contents.
    /// </summary>
    private void LoadAiConfigToUi()
    {
        var config = DoubaoBehaviorConfig.Load(true);
        if (config.HasConfiguredValue)
        {
            aiBaseUrlInput.Text = config.BaseUrl;
            aiModelInput.Text = config.Model;
            aiApiKeyInput.Text = config.ApiKey;
        }
        else
        {
            aiBaseUrlInput.Text = "https://ark.cn-beijing.volces.com/api/v3";
            aiModelInput.Text = "doubao-seed-2-1-turbo-260628";
            aiApiKeyInput.Clear();
        }

        UpdateAiConfigStatus(null);
    }

    /// <summary>
    /// Resets only the base URL and model boxes and leaves the key box as it is. Nothing is written
    /// to storage until the user saves.
    /// </summary>
    private void ApplyDoubaoDefaults()
    {
        aiBaseUrlInput.Text = "https://ark.cn-beijing.volces.com/api/v3";
        aiModelInput.Text = "doubao-seed-2-1-turbo-260628";
        UpdateAiConfigStatus("已应用豆包 Turbo 默认配置。保存后密钥只进入 Windows DPAPI。");
    }

    /// <summary>
    /// Saves settings whatever the boxes show. The stored config always has the built-in base URL
    /// and model and an empty ApiKey, so the key never goes to the ordinary config file. A blank
    /// cleaned key deletes the stored credential, and any other key is saved to the credential
    /// store.
    /// </summary>
    private void SaveAiConfigFromUi()
    {
        var apiKey = AppConfigStore.CleanApiKey(aiApiKeyInput.Text);
        var config = new AppConfig
        {
            BaseUrl = "https://ark.cn-beijing.volces.com/api/v3",
            Model = "doubao-seed-2-1-turbo-260628",
            ApiKey = ""
        };
        var credentialSaved = string.IsNullOrWhiteSpace(apiKey)
            ? OfficialArkCredentialStore.TryDelete()
            : OfficialArkCredentialStore.TrySaveTurbo(apiKey);
        // The config file is written before the credential result is checked, so it is saved even
        // when storing or deleting the key fails.
        AppConfigStore.Save(config);
        if (!credentialSaved)
        {
            UpdateAiConfigStatus("凭据未保存：请确认是有效的 ark- Key，并使用当前 Windows 用户运行。");
            return;
        }

        // The model box is reset only on success. On failure the method has already returned with
        // an error status.
        aiModelInput.Text = "doubao-seed-2-1-turbo-260628";
        UpdateAiConfigStatus(string.IsNullOrWhiteSpace(apiKey)
            ? "已清除 Windows DPAPI 凭据；AI 将安全降级，不阻止本地采集。"
            : "配置已保存：模型固定为豆包 Turbo，Key 由 Windows DPAPI 保护。");
    }

    /// <summary>
    /// Any non-blank message is shown as it is. Otherwise the status comes from checks in priority
    /// order: a model that looks like a key resource ID wins first. Example: the model is fine but
    /// the pasted key has a line break, so LooksLikeApiKey fails while hasApiKey is true, and the
    /// label shows the format warning instead of the ready text.
    /// </summary>
    private void UpdateAiConfigStatus(string? message = null)
    {
        if (!string.IsNullOrWhiteSpace(message))
        {
            aiConfigStatus.Text = message;
            return;
        }

        var hasBaseUrl = !string.IsNullOrWhiteSpace(aiBaseUrlInput.Text);
        var hasModel = !string.IsNullOrWhiteSpace(aiModelInput.Text);
        var hasApiKey = !string.IsNullOrWhiteSpace(aiApiKeyInput.Text);
        var apiKeyLooksValid = AppConfigStore.LooksLikeApiKey(aiApiKeyInput.Text);
        var modelIsKeyResourceId = DoubaoBehaviorConfig.LooksLikeApiKeyResourceId(aiModelInput.Text);
        aiConfigStatus.Text = modelIsKeyResourceId
            ? "Model 不能填写 API Key 资源 ID，请改用大模型名称或 Ark endpoint ID。"
            : hasBaseUrl && hasModel && hasApiKey && apiKeyLooksValid
                ? "Key 将由 Windows DPAPI 保存；模型统一使用豆包 Turbo。"
                : hasApiKey && !apiKeyLooksValid
                    ? "API key format does not look valid. Paste the provider key without spaces or line breaks."
                    : "等待 API key。未配置时 AI 使用低风险本地降级，采集与主播端继续运行。";
    }

    /// <summary>
    /// Resets the value label to "unknown" and adds it in column 1 with its title in column 0.
    /// Callers that need a different starting text must set it after this call.
    /// </summary>
    private static void AddValue(TableLayoutPanel panel, int row, string title, Label value)
    {
        value.AutoSize = true;
        value.Text = "unknown";
        value.ForeColor = Color.FromArgb(226, 232, 240);
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.Controls.Add(new Label
        {
            AutoSize = true,
            Text = title,
            ForeColor = Muted,
            Margin = new Padding(0, 6, 0, 6)
        }, 0, row);
        panel.Controls.Add(value, 1, row);
    }

    /// <summary>
    /// Styles an auto-sized button and blends its base color toward white or black for the border,
    /// hover and pressed states. Each call adds another Click handler, so a button should be
    /// configured only once.
    /// </summary>
    private static void ConfigureButton(Button button, string text, Color color, EventHandler handler)
    {
        button.Text = text;
        button.AutoSize = true;
        button.Height = 38;
        button.Padding = new Padding(14, 5, 14, 5);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Blend(color, Color.White, 0.12f);
        button.FlatAppearance.MouseOverBackColor = Blend(color, Color.White, 0.08f);
        button.FlatAppearance.MouseDownBackColor = Blend(color, Color.Black, 0.12f);
        button.BackColor = color;
        button.ForeColor = Color.FromArgb(248, 250, 252);
        button.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
        button.Margin = new Padding(0, 0, 10, 0);
        button.Click += handler;
    }

    /// <summary>
    /// Same look as ConfigureButton but with a fixed width and a height of 32, a smaller font and a
    /// left margin, for buttons placed in a tight row.
    /// </summary>
    private static void ConfigureCompactButton(Button button, string text, Color color, EventHandler handler, int width)
    {
        button.Text = text;
        button.AutoSize = false;
        button.Width = width;
        button.Height = 32;
        button.Padding = new Padding(4, 0, 4, 1);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Blend(color, Color.White, 0.13f);
        button.FlatAppearance.MouseOverBackColor = Blend(color, Color.White, 0.08f);
        button.FlatAppearance.MouseDownBackColor = Blend(color, Color.Black, 0.12f);
        button.BackColor = color;
        button.ForeColor = Color.FromArgb(248, 250, 252);
        button.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        button.Margin = new Padding(7, 0, 0, 0);
        button.Click += handler;
    }

    /// <summary>
    /// Moves each channel of left toward right by amount, after clamping amount to the range 0 to
    /// 1, and truncates the result. Example: a red channel of 100 blended toward white (255) at
    /// 0.12 gives 100 + 155 × 0.12 = 118.6, which becomes 118. The three-argument FromArgb returns
    /// an opaque color, so the alpha of the inputs is ignored.
    /// </summary>
    private static Color Blend(Color left, Color right, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return Color.FromArgb(
            (int)(left.R + (right.R - left.R) * amount),
            (int)(left.G + (right.G - left.G) * amount),
            (int)(left.B + (right.B - left.B) * amount));
    }

    /// <summary>
    /// Does nothing if collection is already running. Otherwise it resets every tracker, gate and
    /// scheduler so that advice and evidence from an earlier run cannot carry over. It then clears
    /// the advice texts and the overlay praise, starts the timers and audio, and kicks off the
    /// first window selection, health record and advice refresh.
    /// </summary>
    private void StartCollecting()
    {
        if (collecting)
        {
            return;
        }

        collecting = true;
        paused = false;
        highValueSceneGate.Reset();
        reminderOpportunityValueGate.Reset();
        contentFlowTracker.Reset();
        reminderExecutionTracker.Reset();
        realtimeSceneTracker.Reset();
        coachEvidenceWindow.Reset();
        workDurationEncouragementScheduler.Reset();
        lastEmotionalCoachShadowTraceMs = 0L;
        session.ResetAdvice("new_collection_started");
        suggestion.Text = reminderShadowMode
            ? "影子测试已启动：建议只在本机记录，不推送主播悬浮窗。"
            : "等待第一条 AI 建议。";
        highValueAlertText = reminderShadowMode
            ? "影子测试：等待真实直播关键节点"
            : "关键提醒：本地门控已启动，等待关键节点";
        highValueAlert.Text = highValueAlertText;
        highValueAlert.ForeColor = Color.FromArgb(255, 202, 145);
        adviceDiagnosisText = "";
        adviceWhyItMattersText = "";
        adviceNextMoveText = "";
        momentumPraiseText = "";
        adviceTeleprompterLineText = "";
        overlay.UpdateMomentumPraise("");
        collectionTimer.Start();
        captureHealthTimer.Start();
        captureSelectionRetryTimer.Start();
        runtimeHealthTimer.Start();
        StartAudioSources();
        session.SetCollecting(true);
        TryAutoSelectWindow();
        WriteRuntimeHealth(null);
        reminderShadowEvidence.Write("collection_started", ("controller", reminderShadowEvidence.Path));
        statusText.Text = "正在采集直播状态；文本、音频和画面按同一个 30 秒窗口进入 AI 分析。";
        UpdateState();
        RefreshChromeAsync(false);
        RefreshFastAdviceAsync();
    }

    /// <summary>
    /// Follows the same guard and reset order as StartCollecting, but it also starts
    /// bigBoardRequestTimer, tags the reset and the evidence with the local-engine reason, and does
    /// not clear the advice texts or ask for fast advice.
    /// </summary>
    private void StartLocalSignalAnalysis()
    {
        if (collecting)
        {
            return;
        }

        collecting = true;
        paused = false;
        highValueSceneGate.Reset();
        reminderOpportunityValueGate.Reset();
        contentFlowTracker.Reset();
        reminderExecutionTracker.Reset();
        realtimeSceneTracker.Reset();
        coachEvidenceWindow.Reset();
        workDurationEncouragementScheduler.Reset();
        lastEmotionalCoachShadowTraceMs = 0L;
        session.ResetAdvice("anchor_local_engine_started");
        reminderShadowEvidence.Write("collection_started", ("anchor_local_engine", reminderShadowEvidence.Path));
        collectionTimer.Start();
        captureHealthTimer.Start();
        captureSelectionRetryTimer.Start();
        runtimeHealthTimer.Start();
        bigBoardRequestTimer.Start();
        StartAudioSources();
        session.SetCollecting(true);
        TryAutoSelectWindow();
        WriteRuntimeHealth(null);
        statusText.Text = "主播端本地分析运行中。";
        highValueAlertText = "关键提醒：等待主播端接口信号";
        highValueAlert.Text = highValueAlertText;
        UpdateState();
        RefreshChromeAsync(false);
    }

    /// <summary>
    /// Runs only in local-engine mode. The interlocked flag lets one call at a time get past this
    /// check, so overlapping timer ticks return at once instead of running the analysis twice.
    /// </summary>
    private async Task CheckBigBoardRequestAsync()
    {
        if (!anchorLocalEngineMode || Interlocked.Exchange(ref bigBoardRequestRunning, 1) != 0)
        {
            return;
        }

        try
        {
            var request = await remoteBigBoardCoordinator.GetLatestRequestAsync(default);
            // Skips empty or missing requests, and any request whose ID matches the last one
            // handled (compared as ordinal strings), so each request is answered at most once.
            if (request is null
                || string.IsNullOrWhiteSpace(request.RequestId)
                || string.Equals(request.RequestId, lastBigBoardRequestId, StringComparison.Ordinal))
            {
                return;
            }

            // The ID is recorded before the analysis, so a request whose analysis fails or throws
            // is not picked up again on a later tick.
            lastBigBoardRequestId = request.RequestId;
            var frame = session.CurrentFrame;
            BigBoardAnalysisResult result;
            // A frame counts as unusable if it has no timestamp, comes from the mock source, or
            // its live status marks the stream as ended. In that case a failed result is published
            // without calling the analyzer.
            if (frame.TimestampMs <= 0L
                || string.Equals(frame.SourceType, "Mock", StringComparison.OrdinalIgnoreCase)
                || frame.LiveStatus.Contains("已结束", StringComparison.Ordinal))
            {
                result = BigBoardAnalysisResult.Failed("insufficient_fresh_live_data", 0L, "doubao-seed-2-1-pro-260628");
            }
            else
            {
                var recentRoomChanges = fastCoachAnalyzer.ExportRecentRoomChangesForVerification(frame);
                result = await liveBigBoardAnalyzer.AnalyzeAsync(frame, recentRoomChanges, previousBigBoardReport, default);
                if (result.Success && result.Report is not null)
                {
                    // Only a successful report becomes the previous report that is passed to the
                    // next analysis, so a failure does not replace the last good one.
                    previousBigBoardReport = result.Report;
                }
            }

            // The result is published whether it succeeded or failed, stamped with the frame's
            // timestamp, so the requester always gets an answer for its ID.
            await remoteBigBoardCoordinator.PublishReportAsync(request.RequestId, result, frame.TimestampMs, default);
            LiveSyncTestLog.Write(
                "BigBoardReport",
                $"request={LiveSyncTestLog.Clean(request.RequestId)} status={(result.Success ? "ready" : "error")} model={LiveSyncTestLog.Clean(result.Model)} latencyMs={result.LatencyMs} error={LiveSyncTestLog.Clean(result.Error)}");
        }
        catch (Exception exception)
        {
            // Errors are logged and not rethrown, so a failure in a timer-driven call does not
            // reach the caller.
            LiveSyncTestLog.Write("BigBoardReportFailed", LiveSyncTestLog.Clean(exception.Message));
        }
        finally
        {
            // Clearing the flag in finally lets the next tick run, even after an early return or
            // an exception.
            Interlocked.Exchange(ref bigBoardRequestRunning, 0);
        }
    }
}
