/*
 * Tracks one on-screen coaching reminder and a bounded set of waiting ones, driven by Accept for
 * incoming updates and Tick for the passage of time, both using a caller-supplied millisecond
 * clock. Accept normalizes an update, drops invalid, already-expired or already-finished ids, then
 * routes it: terminal phases hide or discard the matching reminder, newer versions of the current
 * id may add directions, follow-ups for a waiting id are buffered, and a new reminder is shown,
 * preempts by strictly higher priority, or is queued. Tick closes the directions window at its
 * deadline, finishes the current reminder once its visible time or expiry passes, and promotes the
 * best queued one. Finished ids go into a capped first-in-first-out cache so late updates for them
 * are ignored. ProgressiveReminderSimulation runs scripted scenarios against the machine and
 * prints PASS/FAIL lines with a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiveCoachAI.Windows;

/// <summary>
/// Holds at most one current snapshot; all state changes go through Accept and Tick, and each call
/// returns a transition telling the view what to show, hide or animate.
/// </summary>
internal sealed class ProgressiveReminderStateMachine
{
    private readonly ProgressiveReminderOptions options;
    /// <summary>
    /// One entry per reminder id (ordinal comparison); a newer version of the same id replaces the
    /// stored update.
    /// </summary>
    private readonly Dictionary<string, ProgressiveReminderUpdate> queued = new(StringComparer.Ordinal);
    /// <summary>
    /// Records insertion order of terminalIds so RememberTerminal can drop the oldest id once the
    /// cache exceeds TerminalCacheSize; the queue and the set are kept in step.
    /// </summary>
    private readonly Queue<string> terminalOrder = new();
    private readonly HashSet<string> terminalIds = new(StringComparer.Ordinal);

    public ProgressiveReminderStateMachine(ProgressiveReminderOptions? options = null)
    {
        // A null argument falls back to ProgressiveReminderOptions.Default.
        this.options = options ?? ProgressiveReminderOptions.Default;
    }

    /// <summary>
    /// Null means nothing is shown; a snapshot whose visible time has passed stays here until Tick
    /// or Accept replaces it.
    /// </summary>
    public ProgressiveReminderSnapshot? Current { get; private set; }
    public int QueuedCount => queued.Count;
    public int TerminalCount => terminalIds.Count;

    /// <summary>
    /// The order of checks matters: validation, expiry and terminal-id filtering run before
    /// routing, so a finished id can never be reactivated, queued or merged.
    /// </summary>
    public ProgressiveReminderTransition Accept(ProgressiveReminderUpdate incoming, long nowMs)
    {
        // Normalization runs first, so whitespace-only ids or main text count as empty and a
        // missing phase is inferred before any phase comparison.
        var update = Normalize(incoming);
        if (string.IsNullOrWhiteSpace(update.ReminderId) || string.IsNullOrWhiteSpace(update.MainText))
            return ProgressiveReminderTransition.Ignore("invalid_identity_or_main", Current);
        // An update already expired on arrival also marks its id terminal, so directions that
        // follow it are dropped even though it was never shown.
        if (update.ExpiresAtMs <= nowMs) { RememberTerminal(update.ReminderId); return ProgressiveReminderTransition.Ignore("expired_before_receive", Current); }
        if (terminalIds.Contains(update.ReminderId)) return ProgressiveReminderTransition.Ignore("terminal_reminder", Current);
        // Terminal phases apply whether the id is current, queued or unknown; in every case the id
        // becomes terminal.
        if (string.Equals(update.Phase, "expired", StringComparison.Ordinal) ||
            string.Equals(update.Phase, "preempted", StringComparison.Ordinal) ||
            string.Equals(update.Phase, "cancelled", StringComparison.Ordinal))
            return ApplyTerminalPhase(update, update.Phase);

        var current = Current;
        // Any update for the currently shown id goes to ApplyToCurrent, which enforces version
        // order and identity match.
        if (current is not null && string.Equals(current.Update.ReminderId, update.ReminderId, StringComparison.Ordinal))
            return ApplyToCurrent(current, update, nowMs);
        // Directions or metadata for an id that is not current never start a new reminder; they
        // can only amend a queued main.
        if (string.Equals(update.Phase, "directions", StringComparison.Ordinal) || string.Equals(update.Phase, "metadata", StringComparison.Ordinal))
            return ApplyToQueued(update);

        // The slot counts as free when nothing is shown, the current reminder is already terminal,
        // or its visible window or expiry has passed without a Tick; the stale one is remembered
        // as terminal and replaced.
        if (Current is null || IsTerminal(Current.State) || nowMs >= Current.VisibleUntilMs || nowMs >= Current.Update.ExpiresAtMs)
        {
            if (Current is not null) RememberTerminal(Current.Update.ReminderId);
            return Activate(update, nowMs, false);
        }
        // Only strictly higher priority preempts: with a current priority of 60, a new 90 preempts
        // while a new 60 is queued.
        if (update.Priority > Current.Update.Priority)
        {
            RememberTerminal(Current.Update.ReminderId);
            Current = Current with { State = ProgressiveReminderDisplayState.Preempted };
            return Activate(update, nowMs, true);
        }
        // Queue may evict the lowest-priority entry, possibly this one, if the cap is exceeded.
        Queue(update);
        // Current is returned unchanged and neither animation flag is set, so the view keeps the
        // existing display.
        return new ProgressiveReminderTransition(ProgressiveReminderTransitionKind.Queued, Current, "same_or_lower_priority_queued", false, false);
    }

    /// <summary>
    /// Meant to be called periodically; it is the only path that promotes queued reminders.
    /// </summary>
    public ProgressiveReminderTransition Tick(long nowMs)
    {
        // Passing the direction deadline only closes the window; the state stays DirectionsPending
        // and the main text stays visible, but ApplyToCurrent will now ignore directions.
        if (Current is { } active && active.State == ProgressiveReminderDisplayState.DirectionsPending && !active.DirectionWindowClosed && nowMs >= active.DirectionDeadlineMs)
            Current = active with { DirectionWindowClosed = true };

        // While the current reminder is still visible, the queue is not examined, so queued
        // reminders wait until its window ends.
        if (Current is not null && nowMs < Current.VisibleUntilMs && nowMs < Current.Update.ExpiresAtMs)
            return ProgressiveReminderTransition.Ignore("still_visible", Current);
        if (Current is not null)
        {
            // Expired when the reminder's own expiry has been reached, otherwise Dismissed because
            // its visible time ran out first.
            var finished = nowMs >= Current.Update.ExpiresAtMs ? ProgressiveReminderDisplayState.Expired : ProgressiveReminderDisplayState.Dismissed;
            Current = Current with { State = finished };
            RememberTerminal(Current.Update.ReminderId);
        }
        // Picks the highest priority among unexpired, non-terminal entries, breaking ties by
        // earliest CreatedAtMs; for two priority-40 entries created at 100 and 50, the one created
        // at 50 wins.
        var next = queued.Values
            .Where(item => item.ExpiresAtMs > nowMs && !terminalIds.Contains(item.ReminderId))
            .OrderByDescending(item => item.Priority)
            .ThenBy(item => item.CreatedAtMs)
            .FirstOrDefault();
        // Only the chosen entry leaves the queue; the rest wait for later ticks.
        if (next is not null) { queued.Remove(next.ReminderId); return Activate(next, nowMs, false); }
        // Reaching here means every remaining entry is expired or terminal, so the whole queue is
        // discarded.
        queued.Clear();
        var previous = Current;
        Current = null;
        // Hide carries the finished snapshot so the view knows what to remove; "idle" is returned
        // when nothing was shown.
        return previous is null ? ProgressiveReminderTransition.Ignore("idle", null) :
            new ProgressiveReminderTransition(ProgressiveReminderTransitionKind.Hide, previous, "completed", false, false);
    }

    /// <summary>
    /// Merges a directions update into the shown reminder, extending its visible time within the
    /// caps.
    /// </summary>
    private ProgressiveReminderTransition ApplyToCurrent(ProgressiveReminderSnapshot current, ProgressiveReminderUpdate update, long nowMs)
    {
        // Version must strictly increase, so resending the same version-2 directions is ignored.
        if (update.Version <= current.Update.Version) return ProgressiveReminderTransition.Ignore("duplicate_or_old_version", current);
        if (!IdentityMatches(current.Update, update)) return ProgressiveReminderTransition.Ignore("identity_mismatch", current);
        // Metadata is reported but the snapshot is not changed.
        if (string.Equals(update.Phase, "metadata", StringComparison.Ordinal))
            return new ProgressiveReminderTransition(ProgressiveReminderTransitionKind.MetadataOnly, current, "metadata_update", false, false);
        // Directions are accepted only once: after a successful merge the state becomes
        // CombinedVisible, so a second directions update is ignored here.
        if (!current.Update.ExpectsDirections || current.DirectionWindowClosed || current.State != ProgressiveReminderDisplayState.DirectionsPending)
            return ProgressiveReminderTransition.Ignore("directions_not_expected_or_closed", current);
        // Normalization may reduce the list; the simulation expects a single best direction to
        // remain.
        var directions = ReminderPresentationPolicy.NormalizeDirections(update.Directions);
        if (directions.Count == 0) return ProgressiveReminderTransition.Ignore("incomplete_directions", current);

        // Main text is kept from the shown reminder, so a directions update cannot change the
        // visible main text.
        var combined = update with { MainText = current.Update.MainText, Directions = directions, ExpectsDirections = true };
        // The combined budget starts at direction arrival, not at initial main render.
        // MaxTotalVisibleMs remains a hard cap measured from the current message presentation.
        var nextVisibleUntil = Math.Min(combined.ExpiresAtMs, Math.Min(current.ShownAtMs + options.MaxTotalVisibleMs, nowMs + options.CombinedVisibleMs));
        // ShownAtMs and the deadline carry over so the total-visible cap keeps measuring from
        // first presentation; the final true closes the directions window.
        Current = new ProgressiveReminderSnapshot(
            combined,
            ProgressiveReminderDisplayState.CombinedVisible,
            current.ShownAtMs,
            nextVisibleUntil,
            current.DirectionDeadlineMs,
            true);
        // Expansion plays only the direction motion, not the primary animation.
        return new ProgressiveReminderTransition(ProgressiveReminderTransitionKind.ExpandDirections, Current, "directions_completed", false, true);
    }

    /// <summary>
    /// Buffers follow-ups for a reminder that is waiting in the queue.
    /// </summary>
    private ProgressiveReminderTransition ApplyToQueued(ProgressiveReminderUpdate update)
    {
        // With no queued main for the id, the update is dropped rather than stored, so directions
        // arriving before their main are lost.
        if (!queued.TryGetValue(update.ReminderId, out var existing)) return ProgressiveReminderTransition.Ignore("no_matching_main", Current);
        if (update.Version <= existing.Version || !IdentityMatches(existing, update)) return ProgressiveReminderTransition.Ignore("queued_duplicate_or_mismatch", Current);
        // Only complete directions upgrade the entry, stored as "combined" with the original main
        // text and the update's version, so Activate later shows it expanded; metadata or
        // incomplete directions leave the entry untouched but still report buffered.
        if (update.Phase == "directions" && ReminderPresentationPolicy.HasCompleteDirections(update.Directions))
            queued[update.ReminderId] = update with { MainText = existing.MainText, Directions = ReminderPresentationPolicy.NormalizeDirections(update.Directions), Phase = "combined" };
        return new ProgressiveReminderTransition(ProgressiveReminderTransitionKind.Queued, Current, "queued_update_buffered", false, false);
    }

    /// <summary>
    /// Removes the id from the queue and marks it terminal before checking whether it is the one on
    /// screen.
    /// </summary>
    private ProgressiveReminderTransition ApplyTerminalPhase(ProgressiveReminderUpdate update, string phase)
    {
        queued.Remove(update.ReminderId);
        RememberTerminal(update.ReminderId);
        if (Current is null || !string.Equals(Current.Update.ReminderId, update.ReminderId, StringComparison.Ordinal))
            return ProgressiveReminderTransition.Ignore("terminal_for_inactive", Current);
        // Only the three terminal phase names reach here; anything else would map to Cancelled.
        var state = phase switch
        {
            "expired" => ProgressiveReminderDisplayState.Expired,
            "preempted" => ProgressiveReminderDisplayState.Preempted,
            _ => ProgressiveReminderDisplayState.Cancelled
        };
        // The terminal state is set on the returned snapshot, then the slot is cleared, so the
        // next Accept or Tick starts from an empty slot.
        Current = Current with { State = state };
        var removed = Current;
        Current = null;
        return new ProgressiveReminderTransition(ProgressiveReminderTransitionKind.Hide, removed, phase, false, false);
    }

    /// <summary>
    /// Puts an update on screen, choosing combined or main-only display and computing its visible
    /// end and direction deadline.
    /// </summary>
    private ProgressiveReminderTransition Activate(ProgressiveReminderUpdate update, long nowMs, bool preemptedPrevious)
    {
        // && binds tighter than ||, so this is complete directions with phase "combined" or
        // complete directions with phase "directions"; an update with phase "main" is never shown
        // combined.
        var hasDirections = ReminderPresentationPolicy.HasCompleteDirections(update.Directions) &&
                            string.Equals(update.Phase, "combined", StringComparison.Ordinal) || ReminderPresentationPolicy.HasCompleteDirections(update.Directions) &&
                            string.Equals(update.Phase, "directions", StringComparison.Ordinal);
        // Without complete directions the reminder waits for them in DirectionsPending if it
        // expects them, otherwise shows main-only.
        var state = hasDirections ? ProgressiveReminderDisplayState.CombinedVisible :
            update.ExpectsDirections ? ProgressiveReminderDisplayState.DirectionsPending : ProgressiveReminderDisplayState.MainVisible;
        // Visible end is capped by expiry: shown at 1000 with expiry 5000 and a budget of 10000
        // gives 5000.
        var visibleUntil = Math.Min(update.ExpiresAtMs, nowMs + (hasDirections ? options.CombinedVisibleMs : options.MainVisibleMs));
        // When no directions are expected the deadline is simply now, and the window is marked
        // closed below.
        var deadline = update.ExpectsDirections
            ? Math.Min(update.ExpiresAtMs, nowMs + options.DirectionTimeoutMs)
            : nowMs;
        Current = new ProgressiveReminderSnapshot(
            update with
            {
                Directions = hasDirections ? ReminderPresentationPolicy.NormalizeDirections(update.Directions) : Array.Empty<ReminderDirectionPayload>(),
                Phase = hasDirections ? "combined" : update.Phase
            },
            state,
            nowMs,
            visibleUntil,
            deadline,
            !update.ExpectsDirections || hasDirections);
        // Every activation plays the primary animation; the reason records whether another
        // reminder was preempted.
        return new ProgressiveReminderTransition(
            hasDirections ? ProgressiveReminderTransitionKind.ShowCombined : ProgressiveReminderTransitionKind.ShowMain,
            Current,
            preemptedPrevious ? "higher_priority_preempted" : "activated",
            true,
            false);
    }

    /// <summary>
    /// Ignores an update whose version is not newer than the queued entry for the same id.
    /// </summary>
    private void Queue(ProgressiveReminderUpdate update)
    {
        if (queued.TryGetValue(update.ReminderId, out var existing) && existing.Version >= update.Version) return;
        queued[update.ReminderId] = update;
        // Over the cap, the lowest-priority, oldest entry is evicted, which can be the one just
        // added, and its id is marked terminal so it cannot return.
        if (queued.Count <= options.MaxQueuedReminders) return;
        var evicted = queued.Values.OrderBy(item => item.Priority).ThenBy(item => item.CreatedAtMs).First();
        queued.Remove(evicted.ReminderId);
        RememberTerminal(evicted.ReminderId);
    }

    private void RememberTerminal(string reminderId)
    {
        // Blank ids and ids already in the set are skipped, so terminalOrder holds each id once
        // and stays in step with terminalIds.
        if (string.IsNullOrWhiteSpace(reminderId) || !terminalIds.Add(reminderId)) return;
        // Dropping the oldest ids keeps memory bounded; an id dropped from the cache is no longer
        // filtered on arrival.
        terminalOrder.Enqueue(reminderId);
        while (terminalOrder.Count > options.TerminalCacheSize) terminalIds.Remove(terminalOrder.Dequeue());
    }

    /// <summary>
    /// Produces a canonical copy so later comparisons can use plain ordinal equality.
    /// </summary>
    private static ProgressiveReminderUpdate Normalize(ProgressiveReminderUpdate update)
    {
        var phase = (update.Phase ?? "").Trim().ToLowerInvariant();
        // An empty phase becomes "combined" when directions are present, otherwise "main";
        // non-empty phases are lowercased.
        if (phase.Length == 0) phase = update.Directions.Count > 0 ? "combined" : "main";
        // Line endings in the main text become spaces, and a version below 1 is raised to 1 so the
        // first real update always compares as newer than nothing.
        return update with
        {
            ReminderId = (update.ReminderId ?? "").Trim(),
            EventId = (update.EventId ?? "").Trim(),
            TargetAudienceId = (update.TargetAudienceId ?? "").Trim(),
            EventType = (update.EventType ?? "").Trim(),
            MainText = (update.MainText ?? "").ReplaceLineEndings(" ").Trim(),
            CharacterState = (update.CharacterState ?? "").Trim(),
            Directions = ReminderPresentationPolicy.NormalizeDirections(update.Directions),
            Version = Math.Max(1, update.Version),
            Phase = phase
        };
    }

    /// <summary>
    /// Each of the three identity fields must be compatible for an update to be applied.
    /// </summary>
    private static bool IdentityMatches(ProgressiveReminderUpdate current, ProgressiveReminderUpdate incoming)
        => MatchesOptional(current.EventId, incoming.EventId) &&
           MatchesOptional(current.TargetAudienceId, incoming.TargetAudienceId) &&
           MatchesOptional(current.EventType, incoming.EventType);

    /// <summary>
    /// A blank value on either side matches anything; only two non-blank, different values fail.
    /// </summary>
    private static bool MatchesOptional(string left, string right)
        => string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) || string.Equals(left, right, StringComparison.Ordinal);

    private static bool IsTerminal(ProgressiveReminderDisplayState state)
        => state is ProgressiveReminderDisplayState.Dismissed or ProgressiveReminderDisplayState.Expired or
           ProgressiveReminderDisplayState.Cancelled or ProgressiveReminderDisplayState.Preempted;
}

/// <summary>
/// Scripted checks run against fresh machines with a fixed epoch-millisecond clock; each check
/// prints one PASS or FAIL line.
/// </summary>
internal static class ProgressiveReminderSimulation
{
    /// <summary>
    /// Three complete directions ranked 1 to 3, shared by every scenario that sends directions.
    /// </summary>
    private static readonly IReadOnlyList<ReminderDirectionPayload> CompleteDirections = new[]
    {
        new ReminderDirectionPayload("person_to_room", "中负荷且话题可扩散", "接住她的观点，再把问题递给全场", "她刚说的这个点很真实，大家会不会也这样？", 1),
        new ReminderDirectionPayload("one_to_one", "对方仍在积极回应", "先肯定她说得具体，再轻问一次经历", "你这个感受我懂，你自己也遇到过这种时候吗？", 2),
        new ReminderDirectionPayload("return_to_main", "当前内容仍需继续", "明确回应一句，马上接回当前内容", "你总结得很准，我们接着把这个问题聊透。", 3)
    };

    /// <summary>
    /// Returns 0 when every check passes, otherwise 1, suitable as a process exit code.
    /// </summary>
    public static int Run()
    {
        var harness = new SimulationHarness();
        var machine = Machine();
        // Reminders built by CreateMain expire 30 seconds after creation.
        var a = CreateMain("A", 2000000000000, priority: 60, target: "viewer-a", expectsDirections: true);
        var transition = machine.Accept(a, 2000000000000);
        harness.Assert("01_main_immediate", transition.Kind == ProgressiveReminderTransitionKind.ShowMain && transition.PlayPrimaryAnimation,
            $"state={transition.Current?.State}");
        transition = machine.Accept(Details(a, 2000000001000), 2000000001000);
        harness.Assert("02_single_direction_atomic_after_1s", transition.Kind == ProgressiveReminderTransitionKind.ExpandDirections &&
            transition.Current?.Update.Directions.Count == 1, $"state={transition.Current?.State}");

        var stable = Machine();
        stable.Accept(a, 2000000000000);
        // The check expects a Tick 3 seconds after showing to leave A visible and still waiting
        // for directions.
        transition = stable.Tick(2000000003000);
        harness.Assert("03_main_stable_for_3s", transition.Kind == ProgressiveReminderTransitionKind.None &&
            stable.Current?.State == ProgressiveReminderDisplayState.DirectionsPending, $"state={stable.Current?.State}");

        var failed = Machine();
        failed.Accept(a, 2000000000000);
        // The check expects the direction deadline to have passed by 11 seconds while the main
        // text is still visible.
        failed.Tick(2000000011000);
        harness.Assert("04_direction_failure_keeps_main", failed.Current?.DirectionWindowClosed == true &&
            failed.Current.VisibleUntilMs > 2000000011000L, $"closed={failed.Current?.DirectionWindowClosed}");

        var limited = Machine();
        limited.Accept(a, 2000000000000);
        var twoDirections = Details(a, 2000000001000) with { Directions = CompleteDirections.Take(2).ToArray() };
        transition = limited.Accept(twoDirections, 2000000001000);
        harness.Assert("05_only_best_legal_direction_is_shown", transition.Kind == ProgressiveReminderTransitionKind.ExpandDirections &&
            limited.Current?.State == ProgressiveReminderDisplayState.CombinedVisible && limited.Current.Update.Directions.Count == 1,
            transition.Reason);

        var late = Machine();
        late.Accept(a, 2000000000000);
        // The check expects A to be finished and marked terminal by 12.5 seconds, so its later
        // directions hit the terminal-id filter.
        late.Tick(2000000012500);
        var lateTransition = late.Accept(Details(a, 2000000013000), 2000000013000);
        harness.Assert("06_late_directions_ignored", lateTransition.Kind == ProgressiveReminderTransitionKind.Ignored, lateTransition.Reason);

        var crossA = Machine();
        crossA.Accept(a, 2000000000000);
        var b = CreateMain("B", 2000000000600, priority: 90, target: "viewer-b", expectsDirections: true);
        // B at priority 90 preempts A at 60, making A terminal, so A's directions must be ignored
        // and B must stay current.
        crossA.Accept(b, 2000000000600);
        var cross = crossA.Accept(Details(a, 2000000001000), 2000000001000);
        harness.Assert("07_a_b_never_cross", crossA.Current?.Update.ReminderId == "B" &&
            cross.Kind == ProgressiveReminderTransitionKind.Ignored, "current=" + crossA.Current?.Update.ReminderId + ";reason=" + cross.Reason);

        var dedupe = Machine();
        dedupe.Accept(a, 2000000000000);
        var first = dedupe.Accept(Details(a, 2000000001000), 2000000001000);
        var second = dedupe.Accept(Details(a, 2000000001100), 2000000001100);
        harness.Assert("08_duplicate_update_deduped", first.Kind == ProgressiveReminderTransitionKind.ExpandDirections &&
            second.Kind == ProgressiveReminderTransitionKind.Ignored, second.Reason);

        var priorityMachine = Machine();
        var ordinary = CreateMain("ordinary", 2000000000000, priority: 50);
        priorityMachine.Accept(ordinary, 2000000000000);
        // Priority 100 against 50 preempts, and the preempted reminder's later directions are then
        // ignored as terminal.
        var alert = CreateMain("alert", 2000000000500, priority: 100, eventType: "audio_failure", expectsDirections: false);
        var preempt = priorityMachine.Accept(alert, 2000000000500);
        var stale = priorityMachine.Accept(Details(ordinary, 2000000000900), 2000000000900);
        harness.Assert("09_high_priority_preempts", preempt.Reason == "higher_priority_preempted" &&
            stale.Kind == ProgressiveReminderTransitionKind.Ignored, "current=" + priorityMachine.Current?.Update.ReminderId);

        var motion = Machine();
        motion.Accept(a, 2000000000000);
        var motionTransition = motion.Accept(Details(a, 2000000001000), 2000000001000);
        harness.Assert("10_no_primary_animation_on_expand", !motionTransition.PlayPrimaryAnimation && motionTransition.PlayDirectionMotion,
            $"primary={motionTransition.PlayPrimaryAnimation};subtle={motionTransition.PlayDirectionMotion}");

        // Banned tokens must be set before HasNoBannedLabel is used in the next check.
        harness.banned = new[] { "方向标签", "适用判断", "主播动作", "推荐方向", "示范话术" };
        harness.Assert("11_no_direction_labels", CompleteDirections.All(harness.HasNoBannedLabel), "action/example only");
        // Feeding the directions in reverse checks that rank, not input order, picks the single
        // kept direction.
        var rankSelection = ReminderPresentationPolicy.NormalizeDirections(CompleteDirections.Reverse());
        harness.Assert("12_rank_selects_single_best_direction", rankSelection.Count == 1 && rankSelection[0].Rank == 1 &&
            rankSelection[0].DirectionType == "person_to_room",
            string.Join(",", rankSelection.Select(item => $"{item.Rank}:{item.DirectionType}")));
        // Checks by reflection that no property name of the update type contains "Background".
        harness.Assert("13_transparent_contract_is_content_only", typeof(ProgressiveReminderUpdate).GetProperties()
            .All(property => !property.Name.Contains("Background", StringComparison.OrdinalIgnoreCase)), "no backdrop/panel data in protocol");

        var queue = Machine();
        queue.Accept(a, 2000000000000);
        // Priority 40 is below A's 60, so it is queued while A stays current.
        queue.Accept(CreateMain("queued", 2000000000100, priority: 40), 2000000000100);
        harness.Assert("14_lower_priority_is_queued", queue.QueuedCount == 1 && queue.Current?.Update.ReminderId == "A",
            $"queued={queue.QueuedCount}");

        var stress = Machine();
        // 2000 reminders, each ticked 12.5 seconds after acceptance; the assertion checks that
        // terminal and queued counts stay within the Default limits.
        for (var i = 0; i < 2000; i++)
        {
            var now = 2000000000000 + i * 20000L;
            var reminder = CreateMain("stress-" + i, now, priority: i % 100);
            stress.Accept(reminder, now);
            stress.Tick(now + 12500);
        }
        harness.Assert("15_bounded_30m_stress_state", stress.TerminalCount <= ProgressiveReminderOptions.Default.TerminalCacheSize &&
            stress.QueuedCount <= ProgressiveReminderOptions.Default.MaxQueuedReminders,
            $"terminal={stress.TerminalCount};queued={stress.QueuedCount}");

        var noMicro = Machine();
        // A main-only reminder, so the directions sent afterwards must be ignored.
        var droppedMain = CreateMain("boundary", 2000000000000, priority: 95, expectsDirections: false, eventType: "viewer_attention_boundary");
        noMicro.Accept(droppedMain, 2000000000000);
        var microReject = noMicro.Accept(Details(droppedMain, 2000000001000), 2000000001000);
        harness.Assert("16_main_only_event_and_safe_fallback", !ReminderPresentationPolicy.ShouldExpectDirections("viewer_attention_boundary") &&
            !ReminderPresentationPolicy.ShouldExpectDirections("audio_failure") &&
            microReject.Kind == ProgressiveReminderTransitionKind.Ignored, microReject.Reason);

        // Summary line format: passed, total and failed counts separated by pipes.
        Console.WriteLine($"SUMMARY|passed={harness.passed}|total={harness.total}|failed={harness.total - harness.passed}");
        return harness.passed == harness.total ? 0 : 1;
    }

    private static ProgressiveReminderStateMachine Machine() => new(ProgressiveReminderOptions.Default);

    /// <summary>
    /// Builds a version-1 "main" update with no directions that expires 30 seconds after now.
    /// </summary>
    private static ProgressiveReminderUpdate CreateMain(string id, long now, int priority = 60, string target = "viewer-a",
        string eventType = "high_value_question", bool expectsDirections = true)
        => new(id, "event-" + id, target, eventType, priority, now, now + 30000,
            "她刚接住你的观点，先回应她，别让这次互动断掉。", "relationship",
            Array.Empty<ReminderDirectionPayload>(), 1, "main", expectsDirections);

    /// <summary>
    /// Bumps the version to 2 and sets phase "directions", so it is accepted once as newer than the
    /// main.
    /// </summary>
    private static ProgressiveReminderUpdate Details(ProgressiveReminderUpdate main, long now)
        => main with { CreatedAtMs = now, Directions = CompleteDirections, Version = 2, Phase = "directions" };

    /// <summary>
    /// Counts checks and results; banned holds the tokens that direction texts must not contain.
    /// </summary>
    private sealed class SimulationHarness
    {
        public int total;
        public int passed;
        public string[] banned = Array.Empty<string>();

        internal void Assert(string name, bool condition, string detail = "")
        {
            total++;
            if (condition) passed++;
            Console.WriteLine($"{(condition ? "PASS" : "FAIL")}|{name}|{detail}");
        }

        /// <summary>
        /// True when neither the action text nor the example text contains any banned token.
        /// </summary>
        internal bool HasNoBannedLabel(ReminderDirectionPayload item)
            => banned.All(token => !item.ActionText.Contains(token, StringComparison.Ordinal) &&
                                   !item.ExampleText.Contains(token, StringComparison.Ordinal));
    }
}
