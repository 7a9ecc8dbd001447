/*
 * Positional record grouping counts, durations and averages observed over a 30-second window, plus
 * two minutes of anchor text; the nullable averages may carry no value.
 */
namespace LiveCoachAI.Windows;

internal sealed record CoachEvidenceSnapshot(
    long TimestampMs,
    int AnchorSegments30s,
    int AnchorChars30s,
    long AnchorSpeechMs30s,
    double? AverageAnchorSilence30s,
    double? AverageAnchorRms30s,
    bool IsAnchorRecentlySpeaking,
    int OtherVoiceSegments30s,
    int FreshComments30s,
    int VisibleComments30s,
    int GiftCount30s,
    double? AverageMotion30s,
    string RecentAnchorText30s,
    string RecentAnchorText2m,
    string Reason);
