/*
 * Declares three sealed records of reminder data: factual evidence with a constraint, a recent
 * reminder reference, and a signal matching transcript text to a spoken reminder line with a
 * similarity score.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;

namespace LiveCoachAI.Windows;

internal sealed record FactualQuestionContext(
    string Evidence,
    string Constraint)
{
    /// <summary>
    /// One shared instance with both strings empty.
    /// </summary>
    public static FactualQuestionContext Empty { get; } = new("", "");
}

/// <summary>
/// Only EventType and SpokenLine are required; the rest default to empty or zero.
/// </summary>
internal sealed record RecentReminderReference(
    string EventType,
    string SpokenLine,
    string ExecutionState = "",
    long TimestampMs = 0,
    string ImmediateBenefit = "",
    string FollowUpDirection = "",
    string DeliveryCue = "");

internal sealed record ReminderExecutionSignal(
    string RelationshipTaskId,
    string TargetName,
    string SpokenLine,
    string TranscriptText,
    long ObservedAtMs,
    double Similarity);
