/*
 * Immutable snapshot of one signal sample: viewer, like and gift counts, comments, status,
 * keywords, timestamp, bucket and source labels.
 */
using System.Collections.Generic;

namespace LiveCoachAI.Windows;

internal sealed record SignalFrame(
    int ViewerCount,
    IReadOnlyList<string> CommentList,
    int LikeCount,
    int GiftCount,
    string LiveStatus,
    IReadOnlyDictionary<string, string> KeywordMap,
    long TimestampMs,
    long TimeBucket,
    string Source,
    string SourceType);
