using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveCoachAI.Windows;

/// <summary>
/// Positional record, so two plans compare equal when all eight fields match.
/// </summary>
internal sealed record ReminderOpportunityStrategy(
    string OpportunityKind,
    string Insight,
    string Goal,
    string ActionPlan,
    string SuccessSignal,
    string NoResponsePlan,
    string DisplayCue,
    bool ShouldGenerateOptionalLine)
{
    /// <summary>
    /// The reason is stored in Insight; every other text field stays empty and
    /// ShouldGenerateOptionalLine is false.
    /// </summary>
    public static ReminderOpportunityStrategy None(string reason)
        => new("", reason, "", "", "", "", "", false);
}
