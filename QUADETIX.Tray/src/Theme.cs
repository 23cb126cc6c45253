/*
 * Gives WinForms dialogs a shared dark look and builds styled controls for them: a single-column
 * stack, wrapping labels, flat buttons and a right-to-left button row. Wrapped labels store their
 * logical break width in Tag. ApplyTo hooks the form's Load event so that ScaleWidths then walks
 * the control tree and turns each tagged width into device pixels. Because forms grow and shrink
 * to fit their content, these widths set how wide the dialog becomes.
 */
namespace QUADETIX.Tray;

/// <summary>
/// Shared visual style for every installer window: one dark surface, one accent green, one font.
/// </summary>
internal static class Theme
{
    public static readonly Color Background = Color.FromArgb(24, 26, 31);
    public static readonly Color Text       = Color.Gainsboro;
    public static readonly Color Dim        = Color.FromArgb(150, 156, 168);
    public static readonly Color Body       = Color.FromArgb(200, 206, 214);
    public static readonly Color Green      = Color.FromArgb(60, 220, 120);
    public static readonly Color Red        = Color.FromArgb(240, 120, 110);
    public static readonly Color Amber      = Color.FromArgb(240, 170, 110);
    public static readonly Color ButtonFace = Color.FromArgb(44, 48, 56);
    public static readonly Color ButtonEdge = Color.FromArgb(80, 86, 96);

    /// <summary>Default width, in logical pixels, at which wrapped labels break their text.</summary>
    public const int WrapWidth = 440;

    /// <summary>
    /// Call this before the form first loads, because width scaling is attached to Load; if it is
    /// called later, tagged widths stay in logical pixels.
    /// </summary>
    public static void ApplyTo(Form f)
    {
        f.BackColor       = Background;
        f.ForeColor       = Text;
        f.Font            = new Font("Segoe UI", 9F);
        f.AutoScaleMode   = AutoScaleMode.Font;
        // A 7×15 baseline font cell, which AutoScaleMode.Font compares against the real font to
        // scale layout.
        f.AutoScaleDimensions = new SizeF(7F, 15F);

        // Auto-size to the content, both growing and shrinking.
        f.AutoSize        = true;
        f.AutoSizeMode    = AutoSizeMode.GrowAndShrink;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.StartPosition   = FormStartPosition.CenterScreen;
        f.MaximizeBox     = false;
        f.MinimizeBox     = false;
        f.ShowIcon        = false;

        // Tagged logical widths are scaled to the display's DPI so that wrapping matches the
        // display's scaling.
        f.Load                  += (_, _) => ScaleWidths(f);
    }

    /// <summary>Single-column layout that fills the dialog and holds its content.</summary>
    public static TableLayoutPanel Stack()
    {
        var p = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        p.Dock = DockStyle.Fill;
        p.Padding = new Padding(20, 18, 20, 16);
        p.BackColor = Color.Transparent;
        return p;
    }

    /// <summary>
    /// MaximumSize height 0 leaves height unbounded, so AutoSize breaks lines at the width and
    /// grows downward. Tag keeps the unscaled width for ScaleWidths.
    /// </summary>
    public static Label Wrapped(string text, Color colour, float size = 9F, FontStyle style = FontStyle.Regular,
                                int width = WrapWidth) => new()
    {
        Text        = text,
        ForeColor   = colour,
        Font        = new Font("Segoe UI", size, style),
        AutoSize    = true,
        MaximumSize = new Size(width, 0),
        Margin      = new Padding(0, 0, 0, 8),
        Tag         = width
    };

    public static void ScaleWidths(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c.Tag is int width)
            {
                int px;
                // Converts logical to device pixels against the 96 DPI baseline: at 144 DPI, 440 ×
                // 144 / 96 = 660.
                using (var g = c.CreateGraphics()) px = (int)Math.Round(width * g.DpiX / 96f);
                // A tagged ProgressBar gets a fixed width; any other tagged control gets a maximum
                // width with unbounded height.
                if (c is ProgressBar) c.Width = px; else c.MaximumSize = new Size(px, 0);
            }
            // Recursing reaches labels nested inside panels, whether or not their parent is
            // tagged.
            ScaleWidths(c);
        }
        // Re-runs layout so auto-sized parents pick up the changed widths.
        root.PerformLayout();
    }

    /// <summary>
    /// A primary button gets a green fill, border and bold text. In a Buttons row, which flows
    /// right to left, the first button added sits rightmost.
    /// </summary>
    public static Button Action(string text, bool primary) => new()
    {
        Text      = text,
        AutoSize  = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Padding   = new Padding(14, 5, 14, 5),
        Margin    = new Padding(8, 0, 0, 0),
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(38, 110, 66) : ButtonFace,
        ForeColor = primary ? Color.White : Text,
        Font      = new Font("Segoe UI", 9.75F, primary ? FontStyle.Bold : FontStyle.Regular),
        FlatAppearance = { BorderColor = primary ? Green : ButtonEdge }
    };

    /// <summary>Button row: right-aligned, filling its parent.</summary>
    public static FlowLayoutPanel Buttons() => new()
    {
        FlowDirection = FlowDirection.RightToLeft,
        AutoSize      = true,
        AutoSizeMode  = AutoSizeMode.GrowAndShrink,
        Dock          = DockStyle.Fill,
        Margin        = new Padding(0, 12, 0, 0),
        BackColor     = Color.Transparent
    };
}
