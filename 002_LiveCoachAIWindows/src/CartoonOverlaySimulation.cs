/*
 * Runs a self-check of the overlay's visual mapping and returns a process-style exit code: 0 when
 * every check passes, 1 otherwise. Each check prints one pipe-delimited PASS or FAIL line, and a
 * final SUMMARY line reports the counts. First each event in a table is resolved through
 * CoachVisualState.Resolve and compared with its expected values. Then come checks for the
 * unknown-event fallback, urgency ordering and repeat stability. Last, fixed argument sets go to
 * WarmLightSpiritPresentation.Resolve and the returned spirit state is checked. Every check adds
 * to the same running `passed` count.
 */
namespace LiveCoachAI.Windows;

internal static class CartoonOverlaySimulation
{
    public static int Run()
    {
        // Each tuple holds the event name and its expected visual mode, expression and urgency,
        // read back as Item1 to Item4.
        var events = new[]
        {
            ("major_fresh_gift", "relationship", "happy", 90),
            ("accumulated_high_value_gift", "relationship", "happy", 90),
            ("concentrated_high_value_support", "relationship", "happy", 90),
            ("hidden_high_value_gift", "relationship", "happy", 90),
            ("gift_with_high_value_comment", "relationship", "happy", 90),
            ("high_potential_viewer_conversation", "relationship", "warm", 65),
            ("low_density_audience_opportunity", "relationship", "happy", 62),
            ("core_audience_circle_active", "room", "happy", 58),
            ("core_fan_departure", "relationship", "warm", 95),
            ("viewer_attention_boundary", "relationship", "serious", 95),
            ("high_value_question", "focus", "normal", 78),
            ("content_continuation", "focus", "normal", 78),
            ("persona_evaluation", "focus", "normal", 78),
            ("small_room_emotional_connection", "relationship", "warm", 65),
            ("small_room_persona_recognition", "relationship", "happy", 62),
            ("anchor_positive_momentum", "room", "happy", 58),
            ("solo_content_void", "focus", "normal", 40),
            ("link_mic_round_gap", "pk", "happy", 82),
            ("audio_failure", "alert", "serious", 100),
            ("visual_failure", "alert", "serious", 100),
        };
        var passed = 0;
        foreach (var item in events)
        {
            var state = CoachVisualState.Resolve(item.Item1);
            // An event passes only if all three expected values match, its duration is positive
            // and it is not in the waiting state.
            var ok = state.VisualMode == item.Item2
                && state.Expression == item.Item3
                && state.Urgency == item.Item4
                && state.DurationMs > 0
                && !state.IsWaiting;
            Console.WriteLine($"{(ok ? "PASS" : "FAIL")}|{item.Item1}|{state.VisualMode}/{state.Expression}/{state.Urgency}/{state.DurationMs}");
            passed += ok ? 1 : 0;
        }

        // A name missing from the table is expected to give an idle, normal, waiting state instead
        // of failing.
        var unknown = CoachVisualState.Resolve("an_unrecognized_event");
        var waitingOk = unknown.VisualMode == "idle" && unknown.Expression == "normal" && unknown.IsWaiting;
        Console.WriteLine($"{(waitingOk ? "PASS" : "FAIL")}|unknown_event|{unknown.VisualMode}/{unknown.Expression}/waiting={unknown.IsWaiting}");
        passed += waitingOk ? 1 : 0;

        var alert = CoachVisualState.Resolve("audio_failure");
        var gift = CoachVisualState.Resolve("major_fresh_gift");
        var boundary = CoachVisualState.Resolve("viewer_attention_boundary");
        // Alert and boundary events must both outrank a gift, and the alert must also be marked as
        // not interruptible.
        var protectionOk = alert.Urgency > gift.Urgency && boundary.Urgency > gift.Urgency && !alert.CanBeInterrupted;
        Console.WriteLine($"{(protectionOk ? "PASS" : "FAIL")}|priority|alert={alert.Urgency};boundary={boundary.Urgency};gift={gift.Urgency}");
        passed += protectionOk ? 1 : 0;

        // Resolves the same gift event a second time and compares the result with the earlier one
        // using the type's == operator.
        var repeatOk = CoachVisualState.Resolve("major_fresh_gift") == gift;
        Console.WriteLine($"{(repeatOk ? "PASS" : "FAIL")}|repeat_is_stable|{repeatOk}");
        passed += repeatOk ? 1 : 0;

        // These spirit checks pass mode, urgency, flag and display state as literal arguments
        // rather than taking them from CoachVisualState. The gift case below passes 95 even though
        // the table above expects 90. With DirectionsPending, the incoming flag alone changes the
        // expected state from Receiving to Thinking.
        var arrivalState = WarmLightSpiritPresentation.Resolve("high_value_question", "focus", 78, false, ProgressiveReminderDisplayState.DirectionsPending, incoming: true);
        var mainOk = arrivalState == WarmLightSpiritState.Receiving;
        Console.WriteLine($"{(mainOk ? "PASS" : "FAIL")}|spirit_main_arrival|{arrivalState}");
        passed += mainOk ? 1 : 0;
        var pendingState = WarmLightSpiritPresentation.Resolve("high_value_question", "focus", 78, false, ProgressiveReminderDisplayState.DirectionsPending, incoming: false);
        var pendingOk = pendingState == WarmLightSpiritState.Thinking;
        Console.WriteLine($"{(pendingOk ? "PASS" : "FAIL")}|spirit_directions_pending|{pendingState}");
        passed += pendingOk ? 1 : 0;
        var combinedState = WarmLightSpiritPresentation.Resolve("high_value_question", "focus", 78, false, ProgressiveReminderDisplayState.CombinedVisible, incoming: false);
        var combinedOk = combinedState == WarmLightSpiritState.Combined;
        Console.WriteLine($"{(combinedOk ? "PASS" : "FAIL")}|spirit_directions_combined|{combinedState}");
        passed += combinedOk ? 1 : 0;
        var protectedState = WarmLightSpiritPresentation.Resolve("major_fresh_gift", "relationship", 95, false, ProgressiveReminderDisplayState.MainVisible, incoming: false);
        var protectedOk = protectedState == WarmLightSpiritState.Urgent;
        Console.WriteLine($"{(protectedOk ? "PASS" : "FAIL")}|spirit_priority_preempt|{protectedState}");
        passed += protectedOk ? 1 : 0;
        var pkState = WarmLightSpiritPresentation.Resolve("link_mic_round_gap", "pk", 82, false, ProgressiveReminderDisplayState.MainVisible, incoming: false);
        var pkOk = pkState == WarmLightSpiritState.Quiet;
        Console.WriteLine($"{(pkOk ? "PASS" : "FAIL")}|spirit_pk_quiet|{pkState}");
        passed += pkOk ? 1 : 0;
        var errorState = WarmLightSpiritPresentation.Resolve("audio_failure", "alert", 100, false, ProgressiveReminderDisplayState.MainVisible, incoming: false);
        var errorOk = errorState == WarmLightSpiritState.ErrorOffline;
        Console.WriteLine($"{(errorOk ? "PASS" : "FAIL")}|spirit_technical_error|{errorState}");
        passed += errorOk ? 1 : 0;
        var praiseState = WarmLightSpiritPresentation.Resolve("anchor_positive_momentum", "room", 58, false, ProgressiveReminderDisplayState.MainVisible, incoming: false);
        var praiseOk = praiseState == WarmLightSpiritState.Praise;
        Console.WriteLine($"{(praiseOk ? "PASS" : "FAIL")}|spirit_positive_feedback|{praiseState}");
        passed += praiseOk ? 1 : 0;
        // The total is the table checks plus 3 extra visual checks plus 7 spirit checks, so 20 + 3
        // + 7 = 30. Adding or removing a check means changing these constants.
        var total = events.Length + 3 + 7;
        Console.WriteLine($"SUMMARY|passed={passed}|total={total}|failed={total - passed}");
        // A nonzero result is returned as soon as any single check fails.
        return passed == total ? 0 : 1;
    }
}
