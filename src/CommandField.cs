/*
 * Paints a rounded, input-like strip with the same colors as the theme. The outline uses the
 * accent color at 2 px while the IsActive callback returns true, and the line color at 1.2 px when
 * it returns false or is unset. An accent square with a › glyph sits on the left, and a small
 * bordered box on the right shows the translated Ctrl+K hint. The class has no text entry of its
 * own. Its two fonts are static, so every instance shares them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace wellavel;

// A discoverable command entry that shows the Ctrl+K shortcut.
internal sealed class CommandField : Panel
{
    private static readonly Font GlyphFont = new("Segoe UI Semibold", 12F);
    private static readonly Font HintFont = new("Segoe UI", 8.5F);

    public Func<bool>? IsActive { get; set; }

    public CommandField()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = FoxTheme.Canvas;
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var active = IsActive != null && IsActive();
        // A 1 px inset and 3 px less width and height keep the outline pen inside the control.
        var rect = new Rectangle(1, 1, Width - 3, Height - 3);
        // Below 20×10 px nothing is drawn beyond the background.
        if (rect.Width < 20 || rect.Height < 10) return;
        using (GraphicsPath path = Rounded(rect, 9))
        {
            using var fill = new SolidBrush(FoxTheme.Surface);
            graphics.FillPath(fill, path);
            using var pen = new Pen(active ? FoxTheme.Accent : FoxTheme.Line, active ? 2F : 1.2F);
            graphics.DrawPath(pen, path);
        }

        // A 22 px square, 9 px from the left edge and centered vertically.
        var gripBounds = new Rectangle(rect.Left + 9, rect.Top + (rect.Height - 22) / 2, 22, 22);
        using (GraphicsPath gripPath = Rounded(gripBounds, 6))
        {
            using var gripFill = new SolidBrush(FoxTheme.Accent);
            graphics.FillPath(gripFill, gripPath);
        }
        TextRenderer.DrawText(graphics, "›", GlyphFont,
            gripBounds, FoxTheme.AccentText,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // A muted hint makes the shortcut visible.
        var shortcut = UiLanguage.Text("Strg+K");
        // A 54×22 box whose right edge sits 8 px inside the outline.
        var hintBounds = new Rectangle(rect.Right - 62, rect.Top + (rect.Height - 22) / 2, 54, 22);
        using (GraphicsPath hintPath = Rounded(hintBounds, 5))
        {
            using var hintFill = new SolidBrush(FoxTheme.Canvas);
            graphics.FillPath(hintFill, hintPath);
            using var hintPen = new Pen(FoxTheme.Line);
            graphics.DrawPath(hintPen, hintPath);
        }
        TextRenderer.DrawText(graphics, shortcut, HintFont,
            hintBounds, FoxTheme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }

    /// <summary>
    /// Joins four quarter arcs clockwise from the top-left corner; radius 9 gives 18 px corner
    /// squares.
    /// </summary>
    private static GraphicsPath Rounded(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}
