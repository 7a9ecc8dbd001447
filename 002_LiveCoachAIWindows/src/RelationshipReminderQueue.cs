/*
 * Schedules relationship reminders for viewers as tasks keyed by task id, so that at most one is
 * chosen per Select call and then followed through its state changes. Callers feed it with Enqueue
 * or TrackImmediateSelection, call UpdateLoad as the room load changes, and call Select to pick
 * one Candidate. After that come MarkGenerated, MarkPublished, MarkExecuted and
 * ObserveAudienceComments in that order. Each state change is reported to the shared tracker,
 * which also holds the per-viewer cards whose cooldown and pause deadlines this queue writes.
 * Select prunes first, so expiry and the end of the observation window only happen when selection
 * is attempted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LiveCoachAI.Windows
{
    /// <summary>
    /// 关系提醒是候选队列，不是连续播报清单。它必须服从总提醒锁、话题保护期、
    /// 特殊高密度场景和同一观众冷却；真正发音时只能生成当前选中的这一项动作。
    /// </summary>
    internal sealed class RelationshipReminderQueue
    {
        private readonly AudienceRelationshipOptions options;
        private readonly AudienceRelationshipTracker tracker;
        /// <summary>
        /// Holds every live task keyed by its task id, with ordinal comparison. Entries in Neutral,
        /// Expired or Discarded stay here until Prune removes them 10 minutes later.
        /// </summary>
        private readonly Dictionary<string, RelationshipReminderTask> tasks = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps each viewer identity key to the time, in milliseconds, before which Select skips
        /// that viewer's candidates. It is written only by MarkPublished.
        /// </summary>
        private readonly Dictionary<string, long> userCooldownUntil = new(StringComparer.Ordinal);
        /// <summary>
        /// No task is selected before this time. MarkPublished only ever pushes it later.
        /// </summary>
        private long globalCooldownUntilMs;
        /// <summary>
        /// Holds the load from the previous UpdateLoad call. It is used to detect entering and
        /// leaving the special high-load scene, and Enqueue reads it to decide whether a paused
        /// task may revive.
        /// </summary>
        private RoomConversationLoad previousLoad = RoomConversationLoad.Low;
        private long specialLoadStartedMs;

        public RelationshipReminderQueue(AudienceRelationshipOptions options, AudienceRelationshipTracker tracker)
        {
            this.options = options;
            this.tracker = tracker;
        }

        public void Reset()
        {
            tasks.Clear();
            userCooldownUntil.Clear();
            globalCooldownUntilMs = 0;
            previousLoad = RoomConversationLoad.Low;
            specialLoadStartedMs = 0;
        }

        /// <summary>
        /// While the load is SpecialHigh, each call pauses any Candidate or Selected task, and
        /// tasks already paused are not reported again. On the first call after leaving
        /// SpecialHigh, every paused task is discarded instead of resumed.
        /// </summary>
        public void UpdateLoad(RoomConversationPlan plan, long now)
        {
            if (plan.Load == RoomConversationLoad.SpecialHigh)
            {
                if (previousLoad != RoomConversationLoad.SpecialHigh)
                    specialLoadStartedMs = now;
                foreach (var task in tasks.Values.Where(item => item.State is RelationshipTaskState.Candidate or RelationshipTaskState.Selected))
                {
                    task.State = RelationshipTaskState.Paused;
                    task.LastStateChangedMs = now;
                    tracker.EmitTransition(task.Action, now, "paused", plan.Reason);
                }
            }
            else if (previousLoad == RoomConversationLoad.SpecialHigh)
            {
                foreach (var task in tasks.Values.Where(item => item.State == RelationshipTaskState.Paused))
                {
                    task.State = RelationshipTaskState.Discarded;
                    task.LastStateChangedMs = now;
                    tracker.EmitTransition(task.Action, now, "discarded", "场景恢复后没有新的目标互动，不补发PK/连麦期间旧任务");
                }
            }
            previousLoad = plan.Load;
        }

        /// <summary>
        /// A repeat task id refreshes the existing task's data and evidence time. Published,
        /// Executed, Success, Boundary and Completed tasks are left untouched. A Neutral, Expired
        /// or Discarded task is refreshed but keeps its state, so it cannot become a candidate
        /// again until Prune deletes it.
        /// </summary>
        public void Enqueue(HighValueSceneCandidate candidate, AudienceRelationshipActionBrief action, long now)
        {
            if (tasks.TryGetValue(action.TaskId, out var existing))
            {
                if (existing.State is RelationshipTaskState.Published or RelationshipTaskState.Executed or RelationshipTaskState.Success
                    or RelationshipTaskState.Boundary or RelationshipTaskState.Completed)
                    return;
                existing.Candidate = candidate with { RelationshipAction = action };
                existing.Action = action;
                existing.LastEvidenceMs = now;
                // A Paused task revives silently here, without a transition event, but only while
                // the last known load is not SpecialHigh.
                if (existing.State == RelationshipTaskState.Paused && previousLoad != RoomConversationLoad.SpecialHigh)
                {
                    existing.State = RelationshipTaskState.Candidate;
                    existing.LastStateChangedMs = now;
                }
                return;
            }
            tasks[action.TaskId] = new RelationshipReminderTask(candidate with { RelationshipAction = action }, action, now, now, RelationshipTaskState.Candidate, now);
            tracker.EmitTransition(action, now, "candidate", "出现满足当前层级的新增证据");
        }

        /// <summary>
        /// Puts the task straight into Selected, bypassing the global cooldown, per-viewer
        /// cooldown, freshness and priority checks that Select applies. Any earlier state other
        /// than the finished ones listed below is overwritten, including Paused, Discarded and
        /// Expired.
        /// </summary>
        public void TrackImmediateSelection(HighValueSceneCandidate candidate, AudienceRelationshipActionBrief action, long now)
        {
            if (tasks.TryGetValue(action.TaskId, out var existing))
            {
                if (existing.State is RelationshipTaskState.Published or RelationshipTaskState.Executed or RelationshipTaskState.Success
                    or RelationshipTaskState.Boundary or RelationshipTaskState.Completed)
                    return;
                existing.Candidate = candidate with { RelationshipAction = action };
                existing.Action = action with { TaskState = "selected" };
                existing.LastEvidenceMs = now;
                existing.State = RelationshipTaskState.Selected;
                existing.LastStateChangedMs = now;
                return;
            }
            var selected = action with { TaskState = "selected" };
            tasks[action.TaskId] = new RelationshipReminderTask(candidate with { RelationshipAction = selected }, selected, now, now, RelationshipTaskState.Selected, now);
            tracker.EmitTransition(selected, now, "selected", "即时高价值事件已合并关系动作，不等待普通关系队列");
        }

        /// <summary>
        /// Returns null while a higher-priority item waits, the load is SpecialHigh, or the global
        /// cooldown runs. Otherwise it picks the fresh Candidate with the highest priority, and the
        /// earliest CreatedMs breaks ties.
        /// </summary>
        public HighValueSceneCandidate? Select(RoomConversationPlan plan, long now, bool higherPriorityPending)
        {
            // Pruning first keeps stale candidates from being chosen, and it closes observation
            // windows that have run out.
            Prune(now);
            if (higherPriorityPending || plan.Load == RoomConversationLoad.SpecialHigh || now < globalCooldownUntilMs)
                return null;
            var selected = tasks.Values
                .Where(item => item.State == RelationshipTaskState.Candidate)
                .Where(item => IsCandidateFresh(item, now))
                .Where(item => string.IsNullOrWhiteSpace(item.Action.DisplayName) || !userCooldownUntil.TryGetValue(item.Action.IdentityKey, out var until) || now >= until)
                .OrderByDescending(item => RelationshipPriority(item.Action))
                .ThenBy(item => item.CreatedMs)
                .FirstOrDefault();
            if (selected is null)
                return null;
            selected.State = RelationshipTaskState.Selected;
            selected.LastStateChangedMs = now;
            selected.Action = selected.Action with { TaskState = "selected" };
            // The returned candidate carries the updated action, so downstream code sees TaskState
            // "selected".
            selected.Candidate = selected.Candidate with { RelationshipAction = selected.Action };
            tracker.EmitTransition(selected.Action, now, "selected", "通过全局关系提醒调度，当前只选择这一项");
            return selected.Candidate;
        }

        /// <summary>
        /// Calls for unknown task ids, or for tasks no longer Selected, are ignored. This includes
        /// tasks paused or discarded after selection.
        /// </summary>
        public void MarkGenerated(AudienceRelationshipActionBrief action, long now)
        {
            if (!tasks.TryGetValue(action.TaskId, out var task) || task.State != RelationshipTaskState.Selected)
                return;
            task.State = RelationshipTaskState.Generated;
            task.LastStateChangedMs = now;
            tracker.EmitTransition(action, now, "generated", "豆包已完成本地指定动作的话术渲染");
        }

        /// <summary>
        /// Marks the task Published whatever its current state, and sets cooldowns even when the
        /// task id is unknown. For example, with now = 1000 and a global cooldown of 20000 for this
        /// load, the global deadline becomes 21000 unless it was already later.
        /// </summary>
        public void MarkPublished(AudienceRelationshipActionBrief action, RoomConversationLoad load, long now)
        {
            if (tasks.TryGetValue(action.TaskId, out var task))
            {
                task.State = RelationshipTaskState.Published;
                task.PublishedAtMs = now;
                task.LastStateChangedMs = now;
            }
            globalCooldownUntilMs = Math.Max(globalCooldownUntilMs, now + options.GlobalCooldownFor(load));
            if (!string.IsNullOrWhiteSpace(action.IdentityKey))
                userCooldownUntil[action.IdentityKey] = now + Math.Max(options.SameViewerCooldownFor(load), options.UnexecutedReevaluateMs);
            tracker.MarkPublished(action, now);
            // The card is looked up by display name, but its cooldown is copied from the
            // identity-keyed map. That value is 0 when no entry exists.
            var card = tracker.Find(action.DisplayName);
            if (card is not null)
                card.CooldownUntilMs = userCooldownUntil.GetValueOrDefault(action.IdentityKey);
        }

        /// <summary>
        /// Signals without a task id, or with an unknown one, are ignored. The state check is
        /// skipped, and the signal's observed time is used instead of the current clock.
        /// </summary>
        public void MarkExecuted(ReminderExecutionSignal signal)
        {
            if (string.IsNullOrWhiteSpace(signal.RelationshipTaskId) || !tasks.TryGetValue(signal.RelationshipTaskId, out var task))
                return;
            task.State = RelationshipTaskState.Executed;
            task.ExecutedAtMs = signal.ObservedAtMs;
            task.LastStateChangedMs = signal.ObservedAtMs;
            tracker.MarkExecuted(signal.RelationshipTaskId, signal.TargetName, signal.SpokenLine, signal.ObservedAtMs);
        }

        /// <summary>
        /// Only tasks published within the last 120000 ms are checked, a fixed window that is
        /// separate from ObserveResponseMaxMs in Prune. A matching comment must come from the
        /// target's exact display name, must not be flagged as an audience reply, and must be
        /// stamped at or after publication. The last such comment in the batch is used.
        /// </summary>
        public void ObserveAudienceComments(IReadOnlyList<GateCommentSignal> comments, long now)
        {
            foreach (var task in tasks.Values
                .Where(item => item.State is RelationshipTaskState.Published or RelationshipTaskState.Executed && item.PublishedAtMs > 0)
                .Where(item => now - item.PublishedAtMs is >= 0 and <= 120_000)
                .Where(item => !string.IsNullOrWhiteSpace(item.Action.DisplayName)))
            {
                var response = comments.LastOrDefault(comment => !comment.IsAudienceReply
                    && string.Equals(comment.UserName, task.Action.DisplayName, StringComparison.Ordinal)
                    && comment.TimestampMs is > 0 && comment.TimestampMs.Value >= task.PublishedAtMs);
                if (response is null)
                    continue;
                // Positive attribution needs confirmed execution. The outcome is Completed if the
                // viewer's card reports its goal done, and Success otherwise.
                if (task.State == RelationshipTaskState.Executed)
                {
                    var card = tracker.Find(response.UserName);
                    task.State = card?.GoalCompleted == true ? RelationshipTaskState.Completed : RelationshipTaskState.Success;
                    task.LastStateChangedMs = now;
                    tracker.MarkPositiveResponse(task.Action.TaskId, response.UserName, response.Body, now);
                    if (card?.GoalCompleted == true)
                        tracker.EmitTransition(task.Action, now, "completed", "本轮关注、灯牌或关系目标已完成，任务关闭");
                }
                else
                {
                    // The state stays Published, so later batches with new comments from this
                    // viewer report neutral again until Prune closes the task.
                    tracker.EmitTransition(task.Action, now, "neutral", "观众继续发言，但未确认主播执行，不能归因于提醒");
                }
            }
        }

        /// <summary>
        /// Every task for this display name that is not Completed or Discarded moves to Boundary,
        /// including Published, Executed and Expired ones. After that, Enqueue and
        /// TrackImmediateSelection leave it alone.
        /// </summary>
        public void MarkBoundary(string displayName, long now)
        {
            foreach (var task in tasks.Values.Where(item => string.Equals(item.Action.DisplayName, displayName, StringComparison.Ordinal)
                && item.State is not RelationshipTaskState.Completed and not RelationshipTaskState.Discarded))
            {
                task.State = RelationshipTaskState.Boundary;
                task.LastStateChangedMs = now;
                tracker.EmitTransition(task.Action, now, "boundary", "出现明确边界，本场停止主动关系推进");
            }
        }

        /// <summary>
        /// Only tasks still waiting (Candidate, Selected or Paused) are discarded. Tasks that were
        /// already published keep their state.
        /// </summary>
        public void DiscardTargets(ISet<string> displayNames, long now, string reason)
        {
            foreach (var task in tasks.Values.Where(item => displayNames.Contains(item.Action.DisplayName)
                && item.State is RelationshipTaskState.Candidate or RelationshipTaskState.Selected or RelationshipTaskState.Paused))
            {
                task.State = RelationshipTaskState.Discarded;
                task.LastStateChangedMs = now;
                tracker.EmitTransition(task.Action, now, "discarded", reason);
            }
        }

        /// <summary>
        /// Published or Executed tasks whose response window (ObserveResponseMaxMs) has passed
        /// become Neutral and pause the viewer's card. Waiting tasks that are no longer fresh
        /// become Expired.
        /// </summary>
        private void Prune(long now)
        {
            foreach (var task in tasks.Values)
            {
                if (task.State is RelationshipTaskState.Published or RelationshipTaskState.Executed && task.PublishedAtMs > 0
                    && now - task.PublishedAtMs > options.ObserveResponseMaxMs)
                {
                    var wasExecuted = task.State == RelationshipTaskState.Executed;
                    task.State = RelationshipTaskState.Neutral;
                    task.LastStateChangedMs = now;
                    var card = tracker.Find(task.Action.DisplayName);
                    if (card is not null)
                        card.PausedUntilMs = now + options.NoResponsePauseMs;
                    tracker.MarkObservationEnded(task.Action, now, wasExecuted);
                    tracker.EmitTransition(task.Action, now, "neutral", "观察窗结束，未取得可归因的正向反馈，暂停该观众");
                }
                else if (task.State is RelationshipTaskState.Candidate or RelationshipTaskState.Selected && !IsCandidateFresh(task, now))
                {
                    task.State = RelationshipTaskState.Expired;
                    task.LastStateChangedMs = now;
                    tracker.EmitTransition(task.Action, now, "expired", "证据过期或话题已经变化");
                }
            }
            // The keys are copied into an array first, because removing from the dictionary while
            // enumerating it would throw. Each closed task is deleted once more than 600000 ms
            // have passed since its last state change.
            foreach (var key in tasks.Where(item => item.Value.State is RelationshipTaskState.Neutral or RelationshipTaskState.Expired or RelationshipTaskState.Discarded)
                .Where(item => now - item.Value.LastStateChangedMs > 600_000)
                .Select(item => item.Key)
                .ToArray())
                tasks.Remove(key);
        }

        /// <summary>
        /// Age is measured from the candidate's event time when it is positive, and from the last
        /// evidence time otherwise. The limit is capped at 30000 ms. With a configured limit of
        /// 45000 and an event at 100000, a check at 125000 is fresh, 130000 is not, and any event
        /// time later than now also counts as stale.
        /// </summary>
        private bool IsCandidateFresh(RelationshipReminderTask task, long now)
        {
            var eventTime = task.Candidate.EventTimestampMs > 0 ? task.Candidate.EventTimestampMs : task.LastEvidenceMs;
            var maxAge = Math.Min(options.CandidateMaxAgeMs, 30_000);
            var age = now - eventTime;
            return age >= 0 && age < maxAge;
        }

        /// <summary>
        /// Text in CurrentCannotDo that contains the checked marker outranks every level at 100. R5
        /// to R1 map from 85 down to 60. An unlisted level scores 68 when the conversation mode
        /// equals the compared literal, which places it between R1 and R2, and 50 otherwise.
        /// </summary>
        private static int RelationshipPriority(AudienceRelationshipActionBrief action)
        {
            if (action.CurrentCannotDo.Contains("边界", StringComparison.Ordinal))
                return 100;
            return action.AiRelationshipLevel switch
            {
                "R5" => 85,
                "R4" => 80,
                "R3" => 75,
                "R2" => 70,
                "R1" => 60,
                _ => action.ConversationMode == "全场话题" ? 68 : 50
            };
        }
    }

    /// <summary>
    /// Holds the mutable state of one reminder as the queue moves it through its states. A
    /// PublishedAtMs of 0 means never published, and the observation and pruning filters require it
    /// to be positive.
    /// </summary>
    internal sealed class RelationshipReminderTask
    {
        public RelationshipReminderTask(HighValueSceneCandidate candidate, AudienceRelationshipActionBrief action,
            long createdMs, long lastEvidenceMs, RelationshipTaskState state, long lastStateChangedMs)
        {
            Candidate = candidate;
            Action = action;
            CreatedMs = createdMs;
            LastEvidenceMs = lastEvidenceMs;
            State = state;
            LastStateChangedMs = lastStateChangedMs;
        }

        public HighValueSceneCandidate Candidate { get; set; }
        public AudienceRelationshipActionBrief Action { get; set; }
        /// <summary>
        /// CreatedMs is fixed at construction and serves as the tie-breaker in Select.
        /// Re-enqueueing refreshes only LastEvidenceMs.
        /// </summary>
        public long CreatedMs { get; }
        public long LastEvidenceMs { get; set; }
        public RelationshipTaskState State { get; set; }
        public long LastStateChangedMs { get; set; }
        public long PublishedAtMs { get; set; }
        public long ExecutedAtMs { get; set; }
    }
}
