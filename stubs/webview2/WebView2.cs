// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (package Microsoft.Web.WebView2), for
// machines without Edge's WebView2 runtime: the control paints the frames its headless chromium
// sends through the DevTools protocol and hands mouse and keyboard input back to the page.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private static readonly Dictionary<Keys, string> PageKeys = new()
    {
        [Keys.Back] = "Backspace", [Keys.Delete] = "Delete", [Keys.Enter] = "Enter", [Keys.Tab] = "Tab",
        [Keys.Left] = "ArrowLeft", [Keys.Right] = "ArrowRight", [Keys.Up] = "ArrowUp", [Keys.Down] = "ArrowDown",
        [Keys.Home] = "Home", [Keys.End] = "End"
    };

    private Image? frame;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
    }

    public CoreWebView2? CoreWebView2 { get; private set; }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set
        {
            BackColor = value;
            _ = CoreWebView2?.SetBackgroundAsync(value);
        }
    }

    /// <summary>
    /// Unlike the library, whose environment parameter is optional and which creates a default
    /// environment when it is omitted, this stub requires one.
    /// </summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        var uiContext = SynchronizationContext.Current;
        var devTools = await DevToolsConnection.StartAsync(environment, Width, Height);
        var core = new CoreWebView2(devTools, uiContext);
        core.NavigationCompleted += (_, e) => NavigationCompleted?.Invoke(this, e);
        core.FrameReceived += ShowFrame;
        try
        {
            await core.InitializeAsync(Width, Height, BackColor);
        }
        catch
        {
            core.Close();
            throw;
        }
        if (IsDisposed)
        {
            core.Close();
            throw new ObjectDisposedException(nameof(WebView2));
        }
        CoreWebView2 = core;
    }

    public void NavigateToString(string htmlContent)
        => (CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is not initialized.")).NavigateToString(htmlContent);

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (frame != null) e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        _ = CoreWebView2?.ResizeAsync(Width, Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        CoreWebView2?.DispatchMouse("mousePressed", e.X, e.Y, PageButton(e.Button), e.Clicks);
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        CoreWebView2?.DispatchMouse("mouseReleased", e.X, e.Y, PageButton(e.Button), e.Clicks);
        base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        CoreWebView2?.DispatchMouse("mouseMoved", e.X, e.Y, PageButton(e.Button), 0);
        base.OnMouseMove(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        CoreWebView2?.DispatchMouse("mouseWheel", e.X, e.Y, "none", 0, -e.Delta);
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// Arrows, Tab and Enter belong to the page, not to the form's focus handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => PageKeys.ContainsKey(keyData & Keys.KeyCode) || base.IsInputKey(keyData);

    /// <summary>
    /// Only Ctrl+V text paste and the ten keys in PageKeys are sent here, so other shortcuts never
    /// reach the page, unlike the real control, where keyboard input goes to the browser itself.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsText()) CoreWebView2?.InsertText(Clipboard.GetText());
        else if (PageKeys.TryGetValue(e.KeyCode, out var key)) CoreWebView2?.DispatchKey((int)e.KeyCode, key);
        base.OnKeyDown(e);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar)) CoreWebView2?.InsertText(e.KeyChar.ToString());
        base.OnKeyPress(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.Close();
            frame?.Dispose();
            frame = null;
        }
        base.Dispose(disposing);
    }

    private static string PageButton(MouseButtons button) => button switch
    {
        MouseButtons.Left => "left",
        MouseButtons.Right => "right",
        MouseButtons.Middle => "middle",
        _ => "none"
    };

    private void ShowFrame(byte[] png)
    {
        if (IsDisposed) return;
        using var stream = new MemoryStream(png);
        using var image = Image.FromStream(stream);
        var previous = frame;
        frame = new Bitmap(image);
        previous?.Dispose();
        Invalidate();
    }
}
