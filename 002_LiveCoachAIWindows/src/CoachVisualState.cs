namespace LiveCoachAI.Windows;

/// <summary>
/// How the overlay character looks for a reminder's event type; an unknown event waits idle.
/// </summary>
internal sealed record CoachVisualState(
    string VisualMode,
    string Expression,
    int Urgency,
    int DurationMs,
    bool IsWaiting,
    bool CanBeInterrupted)
{
    public static CoachVisualState Resolve(string eventType) => (eventType ?? "").Trim() switch
    {
        "major_fresh_gift" or "accumulated_high_value_gift" or "concentrated_high_value_support" or "hidden_high_value_gift" or "gift_with_high_value_comment"
            => Shown("relationship", "happy", 90),
        "high_potential_viewer_conversation" or "small_room_emotional_connection" => Shown("relationship", "warm", 65),
        "low_density_audience_opportunity" or "small_room_persona_recognition" => Shown("relationship", "happy", 62),
        "core_audience_circle_active" or "anchor_positive_momentum" => Shown("room", "happy", 58),
        "core_fan_departure" => Shown("relationship", "warm", 95),
        "viewer_attention_boundary" => Shown("relationship", "serious", 95),
        "high_value_question" or "content_continuation" or "persona_evaluation" => Shown("focus", "normal", 78),
        "solo_content_void" => Shown("focus", "normal", 40),
        "link_mic_round_gap" => Shown("pk", "happy", 82),
        "audio_failure" or "visual_failure" => new CoachVisualState("alert", "serious", 100, 12000, false, false),
        _ => new CoachVisualState("idle", "normal", 0, 3000, true, true)
    };

    private static CoachVisualState Shown(string mode, string expression, int urgency)
        => new(mode, expression, urgency, 8000, false, true);
}
