/*
 * Picks one spirit state from an event type, visual mode, urgency, cooldown flag and reminder
 * display state. It checks them in a fixed priority order and the first match wins: failures, then
 * urgency, cooldown or PK, incoming, reminder stages, praise, and finally idle or remind.
 */
namespace LiveCoachAI.Windows
{
    internal static class WarmLightSpiritPresentation
    {
        public static WarmLightSpiritState Resolve(
            string eventType,
            string visualMode,
            int urgency,
            bool isCooldown,
            ProgressiveReminderDisplayState reminderState,
            bool incoming = false)
        {
            // Null inputs become empty strings, and case and surrounding spaces are ignored, so "
            // Audio_Failure " still matches.
            var ev = (eventType ?? "").Trim().ToLowerInvariant();
            var vm = (visualMode ?? "").Trim().ToLowerInvariant();
            if (ev == "audio_failure" || ev == "visual_failure" || vm == "alert")
            {
                return WarmLightSpiritState.ErrorOffline;
            }
            // The threshold is inclusive, so 90 gives Urgent and 89 falls through, but a failure
            // still outranks urgency 100.
            if (urgency >= 90)
            {
                return WarmLightSpiritState.Urgent;
            }
            // Low-salience cooldown/PK should be a quiet glow, never a danger bloom.
            if (isCooldown || vm == "pk")
            {
                return WarmLightSpiritState.Quiet;
            }
            if (incoming)
            {
                return WarmLightSpiritState.Receiving;
            }
            if (reminderState == ProgressiveReminderDisplayState.DirectionsPending)
            {
                return WarmLightSpiritState.Thinking;
            }
            if (reminderState == ProgressiveReminderDisplayState.CombinedVisible)
            {
                return WarmLightSpiritState.Combined;
            }
            // Praise is reached only when no pending or combined reminder stage applies.
            var positiveContext = ev == "anchor_positive_momentum" || ev == "core_audience_circle_active";
            if (positiveContext)
            {
                return WarmLightSpiritState.Praise;
            }
            // Any reminder state other than MainVisible ends at Idle, so only MainVisible reaches
            // Remind.
            if (reminderState != ProgressiveReminderDisplayState.MainVisible)
            {
                return WarmLightSpiritState.Idle;
            }
            return WarmLightSpiritState.Remind;
        }
    }
}
