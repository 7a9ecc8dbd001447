/*
 * Immutable record describing a window by handle, title, bounds and visibility, with value-based
 * equality.
 */
using System;
using System.Drawing;

namespace LiveCoachAI.Windows;

internal sealed record WindowInfo(IntPtr Hwnd, string Title, Rectangle Bounds, bool IsVisible)
{
    public override string ToString()
    {
        // Shows only title and size, e.g. bounds 800 by 600 give "Editor  (800 x 600)".
        return $"{Title}  ({Bounds.Width} x {Bounds.Height})";
    }
}
