/*
 * Holds one set of audio level and capture-quality measurements as an immutable record with value
 * equality.
 */
using System.Collections.Concurrent;
using NAudio.Wave;

namespace LiveCoachAI.Windows;

internal sealed record AudioFeatureSnapshot(double RmsVolume, double PeakVolume, double SilenceRatio, double ClippingRatio, string CaptureQuality);
