using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LiveCoachAI.Windows;

/// <summary>
/// Pixel-only look at a captured frame, scaled to 160 px wide. A split screen shows as a seam
/// down the middle: a column in the central tenth where most rows change brightness sharply,
/// scored above the frame's typical column; a four-panel grid also has such a row. PK shows as a
/// red-and-blue bar overlaid at the top, or as warm rank/heat badges in the tiles' top-left
/// corners.
/// </summary>
internal static class VisionReplayEngine
{
    private const int SampleWidth = 160;
    private const double EdgeStep = 0.08;
    private const double SeparatorThreshold = 0.55;
    private const double BrightLuma = 0.85;

    public static RealtimeVisualInspection InspectRealtimeFrame(byte[] imageBytes)
    {
        if (imageBytes.Length == 0) return RealtimeVisualInspection.Empty;
        byte[] rgb;
        int width, height;
        try
        {
            using var stream = new MemoryStream(imageBytes);
            using var image = Image.FromStream(stream);
            width = SampleWidth;
            height = Math.Max(8, SampleWidth * image.Height / Math.Max(1, image.Width));
            rgb = SampleRgb(image, width, height);
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or OutOfMemoryException)
        {
            return RealtimeVisualInspection.Empty;
        }

        var luma = new double[width * height];
        for (var i = 0; i < luma.Length; i++)
        {
            luma[i] = (0.299 * rgb[i * 3] + 0.587 * rgb[i * 3 + 1] + 0.114 * rgb[i * 3 + 2]) / 255.0;
        }

        var vertical = SeparatorScore(luma, width, height, alongColumns: true);
        var horizontal = SeparatorScore(luma, width, height, alongColumns: false);
        var split = vertical >= SeparatorThreshold;
        var fourPanel = split && horizontal >= SeparatorThreshold;
        var topBadge = split && HasPkTopBadge(rgb, width, height);
        var rankBadges = split && HasRankHeatBadges(rgb, width, height, fourPanel);
        var pk = topBadge || rankBadges;
        var brightRatio = luma.Count(value => value >= BrightLuma) / (double)luma.Length;
        // For a split frame the confidence grows with the seam strength and with PK marks; for a
        // solo frame it is how far the best seam stays from a split.
        var confidence = split
            ? Math.Min(1, 0.7 * vertical + (fourPanel ? 0.15 * horizontal : 0) + (pk ? 0.15 : 0))
            : 1 - vertical;
        return new RealtimeVisualInspection(split, fourPanel, pk, Math.Round(confidence, 3), Math.Round(vertical, 3), Math.Round(horizontal, 3),
            topBadge, rankBadges, Math.Round(brightRatio, 3));
    }

    /// <summary>
    /// Scales the image to width x height and returns its pixels as R, G, B bytes, row by row.
    /// </summary>
    internal static byte[] SampleRgb(Image image, int width, int height)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(image, new Rectangle(0, 0, width, height));
        }

        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var rgb = new byte[width * height * 3];
            var row = new byte[width * 3];
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (var x = 0; x < width; x++)
                {
                    // GDI+ keeps 24-bit pixels as B, G, R.
                    rgb[(y * width + x) * 3] = row[x * 3 + 2];
                    rgb[(y * width + x) * 3 + 1] = row[x * 3 + 1];
                    rgb[(y * width + x) * 3 + 2] = row[x * 3];
                }
            }
            return rgb;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// For each column (or row), the share of rows (or columns) with a brightness step across it;
    /// the best line in the central tenth minus the median line, so busy pictures do not pass.
    /// </summary>
    private static double SeparatorScore(double[] luma, int width, int height, bool alongColumns)
    {
        var lines = alongColumns ? width : height;
        var span = alongColumns ? height : width;
        var shares = new double[lines];
        for (var line = 1; line < lines - 1; line++)
        {
            var steps = 0;
            for (var along = 0; along < span; along++)
            {
                var before = alongColumns ? luma[along * width + line - 1] : luma[(line - 1) * width + along];
                var after = alongColumns ? luma[along * width + line + 1] : luma[(line + 1) * width + along];
                if (Math.Abs(after - before) >= EdgeStep) steps++;
            }
            shares[line] = steps / (double)span;
        }

        var median = shares.Skip(1).Take(lines - 2).OrderBy(share => share).ElementAt((lines - 2) / 2);
        var best = Enumerable.Range(lines * 45 / 100, lines / 10 + 1).Max(line => shares[line]);
        return Math.Max(0, Math.Min(1, best - median));
    }

    private static bool HasPkTopBadge(byte[] rgb, int width, int height)
    {
        // The bar is an overlay: the top band must hold more red and blue than the band below.
        var (red, blue) = RedBlueShares(rgb, width, 0, height * 14 / 100);
        var (redBelow, blueBelow) = RedBlueShares(rgb, width, height * 30 / 100, height * 44 / 100);
        return red >= 0.04 && blue >= 0.04 && red + blue - (redBelow + blueBelow) >= 0.05;
    }

    private static (double Red, double Blue) RedBlueShares(byte[] rgb, int width, int top, int bottom)
    {
        int red = 0, blue = 0, total = 0;
        for (var y = top; y < bottom; y++)
        {
            for (var x = width / 5; x < width * 4 / 5; x++, total++)
            {
                int r = rgb[(y * width + x) * 3], g = rgb[(y * width + x) * 3 + 1], b = rgb[(y * width + x) * 3 + 2];
                if (r >= 150 && r - g >= 60 && r - b >= 60) red++;
                if (b >= 150 && b - r >= 60 && b - g >= 30) blue++;
            }
        }
        return total == 0 ? (0, 0) : (red / (double)total, blue / (double)total);
    }

    private static bool HasRankHeatBadges(byte[] rgb, int width, int height, bool fourPanel)
    {
        var tileHeight = fourPanel ? height / 2 : height;
        var tiles = fourPanel
            ? new[] { (0, 0), (width / 2, 0), (0, tileHeight), (width / 2, tileHeight) }
            : new[] { (0, 0), (width / 2, 0) };
        var badges = 0;
        foreach (var (left, top) in tiles)
        {
            int warm = 0, total = 0;
            for (var y = top; y < top + tileHeight * 15 / 100; y++)
            {
                for (var x = left; x < left + width * 15 / 100; x++, total++)
                {
                    int r = rgb[(y * width + x) * 3], b = rgb[(y * width + x) * 3 + 2];
                    if (r >= 180 && r - b >= 80) warm++;
                }
            }
            if (total > 0 && warm / (double)total >= 0.06) badges++;
        }
        return badges >= 2;
    }
}
