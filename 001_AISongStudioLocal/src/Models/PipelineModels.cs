/*
 * Immutable records that carry a pipeline job's inputs, progress reports and resulting file paths,
 * plus recording-device and recording-completion data.
 */
using System;

namespace AISongStudio.Local.Models;

/// <summary>
/// Optional trailing members default to a non-preview request starting at zero seconds, with null
/// duration and null authorization.
/// </summary>
public sealed record PipelineRequest(
    string SongPath,
    string VoiceModelPath,
    string VoiceIndexPath,
    string OutputDirectory,
    string QualityPreset,
    int Transpose,
    double VocalVolume,
    double InstrumentalVolume,
    bool IsPreview = false,
    double StartSeconds = 0,
    double? DurationSeconds = null,
    PipelineAuthorization? Authorization = null);

public sealed record PipelineProgress(int Percent, string Stage, string Message);

public sealed record PipelineResult(
    string JobDirectory,
    string VocalPath,
    string InstrumentalPath,
    string ConvertedVocalPath,
    string FinalMixPath,
    bool IsPreview = false,
    double PreviewStartSeconds = 0,
    double? PreviewDurationSeconds = null,
    bool IntermediateFilesRetained = true);

public sealed record RecordingDeviceInfo(int DeviceNumber, string Name)
{
    /// <summary>
    /// Returns only Name, so formatting shows the device name instead of the default record text.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record RecordingCompletedEventArgs(string FilePath, Exception? Error);
