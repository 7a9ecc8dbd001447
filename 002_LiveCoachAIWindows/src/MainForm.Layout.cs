/*
 * Builds the main coaching window's layout and captures its current display state. The header
 * holds a status pill and command bar, the deck below pairs a suggestion card with a live pulse
 * card, and a custom tab strip swaps workspace pages in a single host panel. Many labels and
 * inputs are form fields that get styled here, so other parts of the form can update them by
 * reference. Some fields (onlineCount, commentCount, recentComment) are configured by more than
 * one card builder. A WinForms control has one parent, so the builder that adds such a control
 * last decides where it appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
namespace LiveCoachAI.Windows;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Collects a read-only snapshot of the UI into an anonymous object whose property names come
    /// from the field names. The API key is reduced to a configured/not-configured flag, so its
    /// text is not part of the snapshot. Both canAnalyze flags need a non-blank path that also
    /// exists on disk at the moment this runs. A deleted capture file therefore turns the flag
    /// false even when the path is still remembered.
    /// </summary>
    private object BuildCoachUiState()
    {
        return new
        {
            collecting,
            paused,
            reading,
            overlayVisible = overlay.Visible,
            statusText = statusText.Text,
            suggestionText = suggestion.Text,
            diagnosis = adviceDiagnosisText,
            whyItMatters = adviceWhyItMattersText,
            nextMove = adviceNextMoveText,
            teleprompterLine = adviceTeleprompterLineText,
            momentumPraise = momentumPraiseText,
            highValueAlert = highValueAlertText,
            liveStatus = liveStatus.Text,
            onlineCount = onlineCount.Text,
            commentCount = commentCount.Text,
            recentComment = recentComment.Text,
            commentText = commentArea.Text,
            engagement = engagement.Text,
            chromeStatus = chromeStatus.Text,
            pageTitle = pageTitle.Text,
            microphoneStatus = micValue.Text,
            audioState = audioStateValue.Text,
            audioSource = audioSourceValue.Text,
            audioQuality = audioQualityValue.Text,
            audioSegments5m = audioSegments5mValue.Text,
            audioFailures5m = audioFailures5mValue.Text,
            audioDuration = audioDurationValue.Text,
            pulseVisualStatus = pulseVisualStatus.Text,
            heartbeat = heartbeatValue.Text,
            motion = motionValue.Text,
            brightness = brightnessValue.Text,
            frozen = frozenValue.Text,
            eventCapture = eventCaptureValue.Text,
            archiveCapture = archiveCaptureValue.Text,
            storage = storageValue.Text,
            storageStats = storageStatsValue.Text,
            aiBaseUrl = aiBaseUrlInput.Text,
            aiModel = aiModelInput.Text,
            aiApiKeyConfigured = !string.IsNullOrWhiteSpace(aiApiKeyInput.Text),
            aiConfigStatus = aiConfigStatus.Text,
            canAnalyzeLatest = !string.IsNullOrWhiteSpace(lastCapturePath) && File.Exists(lastCapturePath),
            canAnalyzeAudio = !string.IsNullOrWhiteSpace(lastAudioWavPath) && File.Exists(lastAudioWavPath)
        };
    }

    /// <summary>
    /// Splits the header 48/52: branding on the left, and on the right a two-row stack. The top row
    /// is a fixed 30 px for the status pill and the command bar takes the rest.
    /// </summary>
    private Control CreateHeroHeader()
    {
        var panel = new GradientPanel { Dock = DockStyle.Fill, BackColor = Card, StartColor = Color.FromArgb(13, 18, 25), EndColor = Color.FromArgb(23, 31, 39), Padding = new Padding(18, 10, 18, 10), Margin = new Padding(0, 0, 0, 12) };
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, BackColor = Color.Transparent };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));

        var brand = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.Transparent };
        brand.Controls.Add(new Label { AutoSize = true, Text = "LiveCoach AI · 轻量版直播教练", ForeColor = Accent, Font = new Font(Font.FontFamily, 11.5f, FontStyle.Bold), Margin = new Padding(0, 0, 0, 3) });

        var right = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, RowCount = 2, ColumnCount = 1 };
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        statusPill.AutoSize = true;
        statusPill.Padding = new Padding(12, 2, 12, 2);
        // Anchoring top-right without docking keeps the auto-sized pill at its natural width,
        // pinned to the right edge of its cell.
        statusPill.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        statusPill.Font = new Font(Font.FontFamily, 9, FontStyle.Bold);
        statusPill.TextAlign = ContentAlignment.MiddleCenter;
        right.Controls.Add(statusPill, 0, 0);
        right.Controls.Add(CreateCommandBar(), 0, 1);

        table.Controls.Add(brand, 0, 0);
        table.Controls.Add(right, 1, 0);
        panel.Controls.Add(table);
        return panel;
    }

    /// <summary>
    /// The bar flows RightToLeft, so the first button added sits rightmost. The on-screen order
    /// from left to right is therefore 开始, 暂停, 读取, 停止, 悬浮窗, the reverse of the AddRange list.
    /// </summary>
    private Control CreateCommandBar()
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            WrapContents = false,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 2, 0, 0),
            BackColor = Color.Transparent
        };
        ConfigureCompactButton(overlayButton, "悬浮窗", Card2, (_, _) => ToggleOverlay(), 88);
        ConfigureCompactButton(stopButton, "停止", Color.FromArgb(57, 32, 40), (_, _) => StopCollecting(), 76);
        // An async lambda on an event handler becomes async void, so an exception from
        // RefreshChromeAsync is not observed by any caller here.
        ConfigureCompactButton(readButton, "读取", Card2, async (_, _) => await RefreshChromeAsync(true), 76);
        ConfigureCompactButton(pauseButton, "暂停", Card2, (_, _) => TogglePause(), 76);
        ConfigureCompactButton(startButton, "开始", Accent2, (_, _) => StartCollecting(), 82);
        bar.Controls.AddRange(new Control[] { overlayButton, stopButton, readButton, pauseButton, startButton });
        return bar;
    }

    /// <summary>
    /// Two columns at 62% and 38% share the deck. Each card is docked Fill, so the table cell
    /// decides its size and the widths assigned just before are only starting values.
    /// </summary>
    private Control CreateCoachDeck()
    {
        var deck = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(0),
            Margin = new Padding(0, 0, 0, 12),
            BackColor = Color.Transparent
        };
        deck.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
        deck.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));

        var suggestionPanel = SuggestionCard();
        var pulsePanel = LivePulseCard();
        suggestionPanel.Width = 420;
        pulsePanel.Width = 280;
        // Clearing MinimumSize lets both cards shrink with their columns instead of forcing the
        // deck wider than the window.
        suggestionPanel.MinimumSize = Size.Empty;
        pulsePanel.MinimumSize = Size.Empty;
        suggestionPanel.Dock = DockStyle.Fill;
        pulsePanel.Dock = DockStyle.Fill;
        // The inner margins of 10 px each give a 20 px gutter between the two cards.
        suggestionPanel.Margin = new Padding(0, 0, 10, 0);
        pulsePanel.Margin = new Padding(10, 0, 0, 0);

        deck.Controls.Add(suggestionPanel, 0, 0);
        deck.Controls.Add(pulsePanel, 1, 0);
        return deck;
    }

    /// <summary>
    /// Lays out a fixed 126 px 2×2 grid of metric tiles (online, comments, audio, visual) at the
    /// top of the card, with each cell taking 50% in both directions. Two label/value status rows
    /// follow the grid. Each value label is a form field, so later updates to its Text appear in
    /// the tile directly.
    /// </summary>
    private Control LivePulseCard()
    {
        var card = NewCard("直播脉搏", Purple);
        card.Dock = DockStyle.Fill;
        card.AutoSize = false;
        card.Width = 280;
        card.Margin = new Padding(0);
        card.Padding = new Padding(20, 18, 20, 18);

        var metrics = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 126,
            ColumnCount = 2,
            RowCount = 2,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 12)
        };
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        metrics.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        ConfigurePulseValue(onlineCount, "0", Accent2);
        ConfigurePulseValue(commentCount, "0", Color.FromArgb(220, 210, 255));
        ConfigurePulseValue(pulseAudioStatus, "待机", Muted);
        ConfigurePulseValue(pulseVisualStatus, "待选择窗口", Muted);
        metrics.Controls.Add(MetricBlock("在线", onlineCount), 0, 0);
        metrics.Controls.Add(MetricBlock("评论", commentCount), 1, 0);
        metrics.Controls.Add(MetricBlock("声音", pulseAudioStatus), 0, 1);
        metrics.Controls.Add(MetricBlock("画面", pulseVisualStatus), 1, 1);
        card.Controls.Add(metrics);

        ConfigurePulseValue(pulseLiveStatus, "等待直播状态", Muted);
        ConfigurePulseValue(pulseConnectionStatus, "等待连接 Chrome", Muted);
        ConfigurePulseValue(recentComment, "暂无评论", Color.FromArgb(232, 238, 247));
        // A height of 0 in MaximumSize leaves the height unbounded, so the auto-sized comment
        // label wraps at 330 px wide instead of stretching the card.
        recentComment.MaximumSize = new Size(330, 0);
        card.Controls.Add(InlineStatus("直播状态", pulseLiveStatus));
        card.Controls.Add(InlineStatus("最近评论", recentComment));
        return card;
    }

    /// <summary>
    /// Builds a hand-made tab control: a row of flat buttons above a host panel that shows one page
    /// at a time. All four pages are built once up front. The first page does not scroll, while the
    /// others go through the scrolling overload.
    /// </summary>
    private Control CreateMainTabs()
    {
        var container = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0) };
        var tabBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            WrapContents = false,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.Transparent,
            Margin = new Padding(0)
        };
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 0)
        };
        // Docking is laid out from the last-added control back to the first. Adding the Fill host
        // before the Top bar lets the bar claim its 44 px strip first, so the host fills only the
        // remaining space instead of covering the bar.
        container.Controls.Add(host);
        container.Controls.Add(tabBar);

        var pages = new[]
        {
            CreateWorkspacePage(autoScroll: false, ChromeCard()),
            CreateWorkspacePage(WindowSelectorCard(), CaptureStatusCard()),
            CreateWorkspacePage(AudioStatusCard()),
            CreateWorkspacePage(AiConfigCard())
        };
        var titles = new[] { "直播连接", "画面采集", "音频通道", "AI 设置" };
        var buttons = new List<Button>();
        // Swaps the visible page and restyles every button. Controls.Clear removes pages without
        // disposing them, and the pages array keeps them alive, so a page keeps its state when the
        // user switches back to it.
        void activate(int index)
        {
            host.Controls.Clear();
            host.Controls.Add(pages[index]);
            host.Height = pages[index].PreferredSize.Height + 12;
            foreach (var button in buttons)
            {
                // Selection is found by the button's position in the list, which matches the page
                // index because buttons are added in title order.
                bool selected = buttons.IndexOf(button) == index;
                button.BackColor = selected ? Color.FromArgb(24, 52, 116) : Color.FromArgb(12, 17, 24);
                button.ForeColor = selected ? Color.White : Muted;
                button.FlatAppearance.BorderColor = selected ? Color.FromArgb(83, 163, 255) : Line;
            }
        }
        for (int i = 0; i < titles.Length; i++)
        {
            // The for-loop variable is shared by all iterations. Copying it gives each click
            // lambda its own index; without the copy, every button would activate index 4 and go
            // out of range.
            var index = i;
            var button = new Button
            {
                Text = titles[i],
                Width = 124,
                Height = 36,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(12, 17, 24),
                ForeColor = Muted,
                Font = new Font(Font.FontFamily, 9.5f, FontStyle.Bold),
                Margin = new Padding(0, 0, 8, 0)
            };
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Line;
            button.FlatAppearance.MouseOverBackColor = Card2;
            button.Click += (_, _) => activate(index);
            buttons.Add(button);
            tabBar.Controls.Add(button);
        }
        // Runs after the loop so the buttons list is filled. The first page is then shown and its
        // button highlighted; called any earlier, no button would be restyled.
        activate(0);
        return container;
    }

    /// <summary>
    /// Pages default to scrolling; only callers that pass autoScroll: false get a fixed page.
    /// </summary>
    private FlowLayoutPanel CreateWorkspacePage(params Control[] controls)
    {
        return CreateWorkspacePage(autoScroll: true, controls);
    }

    /// <summary>
    /// Stacks the given cards top-down and keeps each one as wide as the page. The 940 px width is
    /// only an initial value, because resize overwrites it at once.
    /// </summary>
    private FlowLayoutPanel CreateWorkspacePage(bool autoScroll, params Control[] controls)
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = autoScroll,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 6, autoScroll ? 8 : 0, 8)
        };
        foreach (var control in controls)
        {
            control.Width = 940;
            control.Margin = new Padding(0, 0, 0, 14);
            panel.Controls.Add(control);
        }
        void resize(object? _, EventArgs __)
        {
            // Example: a scrolling page whose client width is 1000 has horizontal padding 8, so
            // 1000 − 8 − 10 = 982. A fixed page of the same width gives 1000. Any result under 720
            // is raised to 720, and then the page scrolls sideways only if autoScroll is on.
            var width = Math.Max(720, panel.ClientSize.Width - panel.Padding.Horizontal - (autoScroll ? 10 : 0));
            // Loops over panel.Controls rather than the original array, so controls added to the
            // page later are also resized on the next Resize.
            foreach (Control control in panel.Controls)
            {
                control.Width = width;
            }
        }
        panel.Resize += resize;
        // Called once by hand because no Resize event has fired yet, so the first widths match the
        // panel's current size.
        resize(null, EventArgs.Empty);
        return panel;
    }

    /// <summary>
    /// Wraps a caller-owned value label in a tile under a small muted caption. It resets the
    /// label's AutoSize and Margin, replacing any earlier settings of those two properties.
    /// </summary>
    private static Control MetricBlock(string title, Label value)
    {
        var block = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.FromArgb(20, 27, 36),
            Padding = new Padding(12, 9, 12, 8),
            Margin = new Padding(0, 0, 8, 8)
        };
        block.Controls.Add(new Label { AutoSize = true, Text = title, ForeColor = Muted, Font = new Font("Microsoft YaHei UI", 8.5f), Margin = new Padding(0, 0, 0, 4) });
        value.AutoSize = true;
        value.Margin = new Padding(0);
        block.Controls.Add(value);
        return block;
    }

    /// <summary>
    /// Builds one caption/value row: the caption column is fixed at 96 px and the value takes all
    /// remaining width, so values line up across rows.
    /// </summary>
    private static Control InlineStatus(string title, Label value)
    {
        var table = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 7) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(new Label { AutoSize = true, Text = title, ForeColor = Muted, Font = new Font("Microsoft YaHei UI", 9), Margin = new Padding(0, 2, 0, 0) }, 0, 0);
        value.AutoSize = true;
        value.Margin = new Padding(0, 1, 0, 0);
        table.Controls.Add(value, 1, 0);
        return table;
    }

    /// <summary>
    /// Gives a pulse value its starting text and shared bold style. The text is only a placeholder
    /// until live data overwrites it.
    /// </summary>
    private static void ConfigurePulseValue(Label label, string text, Color color)
    {
        label.Text = text;
        label.AutoSize = true;
        label.ForeColor = color;
        label.Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold);
        label.BackColor = Color.Transparent;
        label.UseCompatibleTextRendering = true;
        label.AutoEllipsis = true;
    }

    private Control DeviceCard()
    {
        var card = NewCard("设备状态");
        micValue.AutoSize = true;
        card.Controls.Add(micValue);
        card.Controls.Add(MutedLabel("AI 主音频使用系统扬声器通道；麦克风仅作为本地设备参考。"));
        return card;
    }

    /// <summary>
    /// Reuses the same onlineCount, commentCount and recentComment fields as the pulse card,
    /// restyled by ConfigureInput. Because a control has one parent, adding them here moves them
    /// out of wherever they were added before.
    /// </summary>
    private Control RoomCard()
    {
        var card = NewCard("直播间数据");
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight };
        ConfigureInput(onlineCount, "128", 120);
        ConfigureInput(commentCount, "16", 120);
        row.Controls.Add(LabeledInput("在线人数", onlineCount));
        row.Controls.Add(LabeledInput("评论数", commentCount));
        ConfigureInput(recentComment, "这个怎么使用？", 320);
        card.Controls.Add(row);
        card.Controls.Add(LabeledInput("最近评论", recentComment));
        return card;
    }

    private Control ChromeCard()
    {
        var card = NewCard("Chrome 直播页面读取");
        var warning = new Label
        {
            AutoSize = true,
            Text = "请先完全退出 Chrome，再用以下方式启动调试实例：",
            ForeColor = Orange,
            Font = new Font(Font, FontStyle.Bold)
        };
        card.Controls.Add(warning);
        // A read-only multi-line box lets the user select and copy the launch command while
        // keeping it uneditable. WordWrap is off so the command stays on one line.
        var commandBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            WordWrap = false,
            BorderStyle = BorderStyle.None,
            BackColor = Card2,
            ForeColor = Color.Gainsboro,
            Text = "chrome.exe --remote-debugging-port=9222 --remote-allow-origins=* --user-data-dir=\"%LOCALAPPDATA%\\Chrome-LiveCoach\"",
            Width = 910,
            Height = 32,
            Margin = new Padding(0, 7, 0, 7)
        };
        card.Controls.Add(commandBox);
        chromeStatus.AutoSize = true;
        chromeStatus.ForeColor = Muted;
        pageTitle.AutoSize = true;
        pageTitle.ForeColor = Muted;
        card.Controls.Add(chromeStatus);
        card.Controls.Add(pageTitle);
        // The caption column is a fixed 150 px. AddValue receives the row index, so the two value
        // rows stack in the order 0 then 1.
        var values = new TableLayoutPanel { AutoSize = true, Width = 910, ColumnCount = 2 };
        values.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        values.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddValue(values, 0, "直播状态", liveStatus);
        AddValue(values, 1, "在线人数", parsedOnline);
        card.Controls.Add(values);
        // The raw page text box is set up hidden with zero height and placeholder text. It stays
        // hidden until other code shows it.
        rawPageText.Multiline = true;
        rawPageText.ReadOnly = true;
        rawPageText.ScrollBars = ScrollBars.Vertical;
        rawPageText.BackColor = Card2;
        rawPageText.ForeColor = Color.Gainsboro;
        rawPageText.BorderStyle = BorderStyle.None;
        rawPageText.Width = 910;
        rawPageText.Height = 0;
        rawPageText.Visible = false;
        rawPageText.Text = "读取成功后，这里显示页面文本摘要。";
        return card;
    }

    private Control WindowSelectorCard()
    {
        var card = NewCard("直播窗口自动识别");
        card.Controls.Add(MutedLabel("系统会自动推荐最可能的直播窗口。切换下拉选项可预览高亮区域，确认后供后续画面采集使用。"));
        windowSelectorControl.Margin = new Padding(0, 12, 0, 0);
        card.Controls.Add(windowSelectorControl);
        return card;
    }

    /// <summary>
    /// Builds the main advice card. The headline and alert labels have fixed sizes with
    /// AutoEllipsis, so long advice is cut short with an ellipsis instead of pushing the card
    /// larger. The alert starts from the current highValueAlertText value.
    /// </summary>
    private Control SuggestionCard()
    {
        var panel = NewCard("当前建议", Accent);
        panel.Dock = DockStyle.Fill;
        panel.AutoSize = false;
        panel.Width = 420;
        panel.Margin = new Padding(0);
        panel.Padding = new Padding(24, 20, 24, 20);
        panel.BackColor = Color.FromArgb(16, 28, 31);
        var kicker = new Label
        {
            AutoSize = true,
            Text = "20 秒快速建议 + 3 分钟深度策略会在这里接力更新",
            ForeColor = Color.FromArgb(155, 238, 225),
            Font = new Font(Font.FontFamily, 9.5f, FontStyle.Regular),
            Margin = new Padding(0, 0, 0, 12)
        };
        panel.Controls.Add(kicker);
        highValueAlert.Text = highValueAlertText;
        highValueAlert.AutoSize = false;
        highValueAlert.Width = 380;
        highValueAlert.Height = 34;
        highValueAlert.Font = new Font(Font.FontFamily, 10.5f, FontStyle.Bold);
        highValueAlert.ForeColor = Color.FromArgb(255, 202, 145);
        highValueAlert.Margin = new Padding(0, 0, 0, 8);
        highValueAlert.TextAlign = ContentAlignment.MiddleLeft;
        highValueAlert.AutoEllipsis = true;
        panel.Controls.Add(highValueAlert);
        suggestion.Text = "等待明确关键互动；本地不会直接生成话术。";
        suggestion.AutoSize = false;
        suggestion.Width = 380;
        suggestion.Height = 92;
        suggestion.Font = new Font(Font.FontFamily, 16.5f, FontStyle.Bold);
        suggestion.ForeColor = Color.FromArgb(244, 251, 250);
        suggestion.Margin = new Padding(0, 2, 0, 8);
        suggestion.TextAlign = ContentAlignment.MiddleLeft;
        suggestion.AutoEllipsis = true;
        panel.Controls.Add(suggestion);
        var detail = new Label
        {
            AutoSize = true,
            Text = "当前模式：关键节点 · 人设 / 弹幕 / 礼物承接",
            ForeColor = Color.FromArgb(202, 213, 226),
            Font = new Font(Font.FontFamily, 9.5f, FontStyle.Regular),
            Margin = new Padding(0, 4, 0, 0)
        };
        panel.Controls.Add(detail);
        // Keeps the fixed-size labels in step with the card. Example: with a 24 px left and right
        // padding (48 total), a client size of 500×300 gives a width of 500 − 48 − 8 = 444 and a
        // height of 300 − 154 = 146. A client height of 200 gives 46, which is raised to the 78 px
        // floor, and widths never drop below 360.
        panel.Resize += (_, _) =>
        {
            suggestion.Width = Math.Max(360, panel.ClientSize.Width - panel.Padding.Horizontal - 8);
            highValueAlert.Width = suggestion.Width;
            suggestion.Height = Math.Max(78, panel.ClientSize.Height - 154);
        };
        return panel;
    }
}
