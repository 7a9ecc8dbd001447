/*
 * Positional records carrying one window's packaged audio, text, screenshots, live metrics and
 * vision result for AI analysis, plus counts from building these inputs.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Window counts and output file paths summarizing one pass of building AI inputs and vision
/// results.
/// </summary>
internal sealed record AiInputBuildStats(
    int WindowTotal,
    int AnalyzableWindowCount,
    int SkippedWindowCount,
    int AiInputCount,
    int VisionResultCount,
    string AiInputsPath,
    string VisionResultsPath);

internal sealed record AiAnalysisInput(
    string InputId,
    string WindowId,
    long WindowStartMs,
    long WindowEndMs,
    long FirstTimestampMs,
    long LastTimestampMs,
    AiWindowRangeInput Window,
    AiAudioPackageInput AudioPackage,
    AiTextPackageInput Text,
    AiPackageMetadata Metadata,
    AiInputCompleteness Completeness,
    AiLiveMetricsInput LiveMetrics,
    IReadOnlyList<AiAudioInput> Audio,
    IReadOnlyList<AiScreenshotInput> Screenshots,
    VisionResult Vision);

internal sealed record AiWindowRangeInput(
    long WindowStart,
    long WindowEnd);

/// <summary>
/// Start and End are nullable, so an audio package can exist without a known time range.
/// </summary>
internal sealed record AiAudioPackageInput(
    long? Start,
    long? End,
    string Content,
    IReadOnlyList<AiAudioInput> Items);
