/*
 * Paints a panel background as a horizontal linear gradient from StartColor to EndColor, and
 * repaints whenever the size or either colour changes.
 */
using System.Drawing.Drawing2D;

namespace LiveCoachAI.Windows;

/// <summary>
/// A panel whose background runs from StartColor at the left edge to EndColor at the right.
/// </summary>
internal class GradientPanel : Panel
{
    private Color startColor;
    private Color endColor;

    public GradientPanel()
    {
        // The gradient depends on the width, so ResizeRedraw repaints the whole panel on every
        // resize, and double buffering avoids flicker while it does.
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    public Color StartColor
    {
        get => startColor;
        set
        {
            startColor = value;
            Invalidate();
        }
    }

    public Color EndColor
    {
        get => endColor;
        set
        {
            endColor = value;
            Invalidate();
        }
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // A LinearGradientBrush cannot be built from an empty rectangle, so a zero-sized panel
        // falls back to the default background.
        if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0)
        {
            base.OnPaintBackground(e);
            return;
        }

        using var brush = new LinearGradientBrush(ClientRectangle, StartColor, EndColor, LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(brush, ClientRectangle);
    }
}
