/*
 * Immutable record pairing a window handle and title with two bounds rectangles, flags, timestamps
 * and a source string.
 */
using System;
using System.Drawing;

namespace LiveCoachAI.Windows;

internal sealed record SelectedWindowContext(
    IntPtr Hwnd,
    string Title,
    Rectangle Bounds,
    Rectangle WindowBounds,
    bool IsManualBounds,
    bool AutoTrackContentBounds,
    long TimestampMs,
    long TimeBucket,
    string Source);
