/*
 * Checks HighValueSceneGate and the pieces around it. Covered are trigger types from hand-built
 * frames, readiness rules, committed cooldowns, the relationship ladder, host confirmation and
 * room-size cooldowns. It also checks ReminderOpportunityValueGate, ReminderDecisionBuilder's
 * question mode, WorkDurationEncouragementScheduler and ContentFlowTracker. Frames carry comments
 * and gifts only as JSON under comment.events_json and commerce.recent_gifts_json, built by Said
 * and Gift. Several tests reuse one gate and call Evaluate, MarkGenerated, CommitCooldown and
 * ObserveReminderExecution in sequence, so the gate's per-viewer cards carry state from one step
 * to the next.
 */
using System.Text.Json;
using LiveCoachAI.Windows;

namespace LiveCoachAI.Windows.Tests;

public sealed class RelationshipGateTests
{
    /// <summary>
    /// Base time in milliseconds; every event time and cooldown in these tests is an offset from
    /// it.
    /// </summary>
    private const long T0 = 2000000000000;

    // Zero cooldowns, as the acceptance runner's relationship ladder uses them.
    private static readonly AudienceRelationshipOptions Ladder = new(8, 30, 3, 8, 0, 0, 0, 0, 0, 0, 0, 90_000, 0, 0, 90_000, 20_000, 5);

    [Theory]
    [InlineData("gift", "major_fresh_gift")]
    [InlineData("你为什么会选择现在这种直播方式？", "high_value_question")]
    [InlineData("别谢我，也别点名我，继续讲刚才的故事", "viewer_attention_boundary")]
    public void HandBuiltFrameTriggersItsType(string input, string expected)
    {
        var gate = new HighValueSceneGate();
        // A gift worth 1200 or a single comment, both from the same viewer at T0.
        var frame = input == "gift" ? Frame(T0, 5, gifts: Gift("晚风", 1200, T0)) : Frame(T0, 5, Said("晚风", input, T0));

        var decision = gate.Evaluate(frame, null, null, null, null, null);

        // Reason is passed as the failure message, so a refused trigger shows why.
        Assert.True(decision.ShouldTrigger, decision.Reason);
        Assert.Equal(expected, decision.TriggerType);
        Assert.Equal("晚风", decision.TargetName);
    }

    [Theory]
    [InlineData("Mock", "s1", false, "not_ready:mock_or_initial_frame")]
    [InlineData("DevTools", "", false, "not_ready:no_live_session_id")]
    [InlineData("Mock", "", true, "high_value_question from comment")]
    public void ReadinessHoldsUntilTheFrameIsLive(string source, string session, bool shadow, string reason)
    {
        var gate = new HighValueSceneGate(null, null, shadow);

        // A mock source is refused first, and a live source with no session id is refused next.
        // Shadow mode lets even a mock frame without a session through.
        var decision = gate.Evaluate(Frame(T0, 5, Said("晚风", "你为什么会选择现在这种直播方式？", T0), session: session, source: source), null, null, null, null, null);

        Assert.Equal(reason, decision.Reason);
        Assert.Equal(shadow, decision.ShouldTrigger);
    }

    [Fact]
    public void CommittedCooldownBlocksARepeatOfTheSameEvent()
    {
        var gate = new HighValueSceneGate();
        var first = gate.Evaluate(Frame(T0, 5, gifts: Gift("晚风", 1200, T0)), null, null, null, null, null);
        // The cooldown starts from the commit time, T0 + 1000.
        gate.CommitCooldown(first, T0 + 1000);

        // A different gift value from the same viewer nine seconds later still hits the cooldown,
        // whose reason names the trigger type and the viewer.
        var repeat = gate.Evaluate(Frame(T0 + 10_000, 5, gifts: Gift("晚风", 1314, T0 + 9_000)), null, null, null, null, null);

        Assert.True(first.ShouldTrigger);
        Assert.False(repeat.ShouldTrigger);
        Assert.Equal("cooldown:major_fresh_gift:晚风", repeat.Reason);
    }

    [Theory]
    [InlineData(true, "R1,R2,R3")]
    [InlineData(false, "R1,R1,R1")]
    public void LevelRisesOnlyOnResponsesToExecutedReminders(bool hostSpeaks, string expected)
    {
        var gate = new HighValueSceneGate(Ladder);
        var levels = new List<string>();
        var lines = new[] { "你为什么喜欢聊天型直播？", "对，我也觉得认真聊天更有陪伴感", "我还想继续听这种真实聊天" };
        for (var step = 0; step < lines.Length; step++)
        {
            // Steps are spaced 21 s apart.
            var at = T0 + step * 21_000;
            var decision = gate.Evaluate(Frame(at, 5, Said("小暖", lines[step], at)), null, null, null, null, null);
            // The level is read right after Evaluate, before this step's execution is recorded, so
            // each step sees only the executions from earlier steps.
            levels.Add(Card(gate, "小暖").RelationshipLevel.ToString());
            Assert.True(decision.ShouldTrigger, decision.Reason);
            gate.MarkGenerated(decision, at + 500);
            gate.CommitCooldown(decision, at + 500);
            if (hostSpeaks)
            {
                // Executions are tied to the reminder through the task id on the decision's
                // relationship action.
                gate.ObserveReminderExecution(new ReminderExecutionSignal(decision.RelationshipAction!.TaskId, "小暖", "line", "line", at + 500, 1));
            }
        }

        // With host execution the level climbs R1, R2, R3; without it, the level stays at R1.
        Assert.Equal(expected, string.Join(",", levels));
    }

    [Fact]
    public void HostConfirmationAsOldFollowerGivesR5()
    {
        var gate = new HighValueSceneGate(Ladder);
        gate.Evaluate(Frame(T0, 5, Said("小暖", "今天聊得挺开心", T0)), null, null, null, null, null);

        // Confirming a name the gate has not seen returns false and changes nothing.
        Assert.False(gate.ConfirmAudienceRelationship("不在场", AudienceHostRelationship.OldFollower, T0 + 1000));
        Assert.True(gate.ConfirmAudienceRelationship("小暖", AudienceHostRelationship.OldFollower, T0 + 1000));
        // The next evaluation carries R5 into the action's AiRelationshipLevel.
        var next = gate.Evaluate(Frame(T0 + 2000, 5, Said("小暖", "我补一个具体做法", T0 + 2000)), null, null, null, null, null);

        Assert.Equal(AudienceRelationshipLevel.R5, Card(gate, "小暖").RelationshipLevel);
        Assert.Equal("R5", next.RelationshipAction?.AiRelationshipLevel);
    }

    [Theory]
    [InlineData(5, 80_000)]
    [InlineData(20, 150_000)]
    public void RoomLoadPicksTheSameViewerCooldown(int viewers, long cooldownMs)
    {
        // Re-evaluation of unexecuted reminders is set to zero, so only the room-size cooldown is
        // measured.
        var gate = new HighValueSceneGate(AudienceRelationshipOptions.FromEnvironment() with { UnexecutedReevaluateMs = 0 });
        var decision = gate.Evaluate(Frame(T0, viewers, Said("阿梨", "我也觉得聊天型直播陪伴感更舒服", T0)), null, null, null, null, null);

        gate.CommitCooldown(decision, T0 + 1000);

        Assert.Equal("audience_relationship_step", decision.TriggerType);
        // The cooldown runs from the commit time: with 5 viewers it ends at T0 + 1000 + 80_000;
        // with 20 viewers it is 150 s.
        Assert.Equal(T0 + 1000 + cooldownMs, Card(gate, "阿梨").CooldownUntilMs);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void ValueGateSuppressesARepeatOfARecentReminder(bool recentlyReminded, bool intervene)
    {
        var decision = new HighValueSceneGateDecision(true, "persona_evaluation", "test", 70, "persona_evaluation:晚风", "晚风", "你其实很温柔");
        // A reminder of the same type from 30 s ago counts as recent.
        RecentReminderReference[] recent = recentlyReminded ? [new("persona_evaluation", "接住她的评价", "已自然执行", T0 - 30_000)] : [];

        var assessment = new ReminderOpportunityValueGate().Evaluate(decision, Frame(T0, 5), null, null, null, recent);

        Assert.Equal(intervene, assessment.ShouldIntervene);
        Assert.Equal(intervene ? "incremental_value" : "repeat_of_recent_reminder", assessment.Reason);
    }

    [Theory]
    [InlineData("你什么时候第一次开播的？", "我第一次开播是在去年夏天", "known_fact")]
    [InlineData("你现在更喜欢哪种直播氛围？", "", "current_preference")]
    [InlineData("聊天型直播的陪伴感为什么更强？", "", "general_explanation")]
    [InlineData("你为什么选择现在的直播方式？", "", "open_boundary")]
    public void DecisionCardNamesTheQuestionMode(string question, string anchorLine, string mode)
    {
        var decision = new HighValueSceneGateDecision(true, "high_value_question", "test", 78, "q", "小暖", question);
        var semantic = anchorLine.Length == 0 ? null : new AnchorSemanticSnapshot(true, anchorLine, 1, T0 - 300, false, false, 0.99);

        var payload = (Dictionary<string, object?>)ReminderDecisionBuilder.Build(decision, Frame(T0, 5), null, null, null, semantic, null).ToMainPromptPayload();

        Assert.Equal(mode, payload["question_mode"]);
        // available_facts holds the host's line only in known_fact mode; otherwise it is missing
        // or null, and both compare as null here.
        Assert.Equal(mode == "known_fact" ? anchorLine : null, payload.TryGetValue("available_facts", out var facts) ? facts : null);
    }

    [Fact]
    public void EachCompletedHourIsPraisedOnceAndClearedOnANewSession()
    {
        var scheduler = new WorkDurationEncouragementScheduler();

        // 59:50 is still short of a full hour.
        Assert.False(scheduler.Observe("s1", "00:59:50", T0).Changed);
        // Crossing 01:00:05 praises hour 1.
        var praise = scheduler.Observe("s1", "01:00:05", T0 + 15_000);
        // A reading in another duration format within the same hour does not change the text
        // again.
        Assert.False(scheduler.Observe("s1", "1小时10分", T0 + 600_000 - 1).Changed);
        // A new session id clears the praise text.
        var cleared = scheduler.Observe("s2", "00:00:10", T0 + 700_000);

        Assert.True(praise.Changed);
        Assert.Equal(1, praise.CompletedHour);
        Assert.True(cleared.Changed);
        Assert.Equal("", cleared.Text);
    }

    [Fact]
    public void HostSpeechCountsAsRecentForThreeSeconds()
    {
        var tracker = new ContentFlowTracker();
        tracker.ObserveTranscript(new AudioTranscriptRecord
        {
            Source = "speaker", TranscriptStatus = "Success", TranscriptText = "我刚才讲到第一次开播", SpeakerRole = "anchor_like",
            SpeakerRoleConfidence = 0.9, VoiceprintSimilarity = 0.95, SegmentEndTimestampMs = T0,
        });

        // One second after the segment ends, the host still counts as speaking.
        Assert.True(tracker.GetAnchorSemanticSnapshot(T0 + 1000).IsAnchorRecentlySpeaking);
        Assert.False(tracker.GetAnchorSemanticSnapshot(T0 + 5000).IsAnchorRecentlySpeaking);
        // Five seconds after the segment ends, the host no longer counts as speaking, but the
        // topic memory still holds the text.
        Assert.Equal("我刚才讲到第一次开播", tracker.GetAnchorTopicMemorySnapshot(T0 + 5000).Items.Single().Text);
    }

    /// <summary>
    /// Single fails the test if the gate has no card for the name, or more than one.
    /// </summary>
    private static AudienceRelationshipCard Card(HighValueSceneGate gate, string name)
        => gate.AudienceCards.Single(item => item.DisplayName == name);

    /// <summary>
    /// One comment event in "name: text" form, with an ASCII colon.
    /// </summary>
    private static string Said(string name, string text, long at)
        => JsonSerializer.Serialize(new[] { new CommentEventMetadata($"{name}: {text}", at) });

    /// <summary>
    /// One gift whose unit value and total are both the given value.
    /// </summary>
    private static string Gift(string name, int value, long at)
        => JsonSerializer.Serialize(new[] { new AiCommercialRankInput(name, "Lv18", value, null, "gift", "星光", 1, value, at) });

    /// <summary>
    /// The comment list itself stays empty, so comments and gifts reach the gate only through the
    /// JSON keys.
    /// </summary>
    private static SignalFrame Frame(long at, int viewers, string comments = "", string gifts = "", string session = "s1", string source = "DevTools")
    {
        var map = new Dictionary<string, string>
        {
            ["live.session_id"] = session,
            ["comment.events_json"] = comments,
            ["commerce.recent_gifts_json"] = gifts,
        };
        // The time bucket here is at / 1000, not GetTimeBucket.
        return new SignalFrame(viewers, Array.Empty<string>(), 0, 0, "直播中", map, at, at / 1000, "test", source);
    }
}
