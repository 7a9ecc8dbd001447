/*
 * Declares two immutable data records: storage counters with last-capture details, and four advice
 * text fields.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LiveCoachAI.Windows;

/// <summary>
/// Init-only properties allow construction by object initializer or copying with a with-expression;
/// equality compares all properties by value.
/// </summary>
internal sealed record CaptureStorageStats
{
    public long TotalRecords { get; init; }
    public long HeartbeatRecords { get; init; }
    public long EventCaptures { get; init; }
    public long ArchiveCaptures { get; init; }
    public long LastTimestampMs { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, unlike LastImagePath.
    /// </summary>
    public string LastType { get; init; } = "";
    public string? LastImagePath { get; init; }
    public int PendingCount { get; init; }
    public long TimelineBytes { get; init; }
}

internal sealed record CoachAdviceDisplayFields(string ImmediateBenefit, string FollowUpDirection, string DeliveryCue, string AiAdvice);
