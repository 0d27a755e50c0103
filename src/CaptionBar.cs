/*
 * Draws and runs four equal caption buttons in one control anchored to the owner's top right. The
 * mouse handlers turn pointer positions into a Part through PartAt and track the hot and pressed
 * parts; OnPaint redraws the whole strip from that state. A left click released on the part it was
 * pressed on acts on the owner form or raises MenuClicked. Size and glyph strokes scale with the
 * control's DPI.
 */

namespace Norbevio.Windows;

/// A caption bar this application draws for itself: menu, minimize, maximize
/// and close buttons, right-aligned at the top of the window.
internal sealed class CaptionBar : System.Windows.Forms.Control
{
  // Fixed measurements in logical (96 DPI) sizes; scaled to the window's DPI.
  public const int ButtonWidth = 46;
  public const int ButtonHeight = 32;

  /// <summary>
  /// Order matters: a part's value minus one is its cell index, which OnPaint uses to place it and
  /// PartAt mirrors when mapping a column back to a part.
  /// </summary>
  public enum Part { None, Menu, Minimize, Maximize, Close }

  private readonly System.Windows.Forms.Form owner;
  /// <summary>
  /// hot is the part under the pointer; pressed is set on a left press and cleared on every
  /// release, even one outside the strip.
  /// </summary>
  private Part hot, pressed;

  public event Action? MenuClicked;

  // Stored, not derived from BackColor.
  private System.Drawing.Color fg = System.Drawing.Color.FromArgb(40, 40, 40);

  public CaptionBar(System.Windows.Forms.Form owner)
  {
    this.owner = owner;
    // Owner-drawn and double-buffered, repainted whole on resize.
    SetStyle(System.Windows.Forms.ControlStyles.UserPaint
      | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint
      | System.Windows.Forms.ControlStyles.ResizeRedraw
      | System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
    BackColor = System.Drawing.Color.FromArgb(237, 230, 214);

    // At 96 DPI the strip is 184 by 32 pixels; at 150 percent each button is 69 wide, so 276 by
    // 48.
    Size = Scaled();
    Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
    Cursor = System.Windows.Forms.Cursors.Default;

    // The maximize glyph follows the window state, so a resize of the owner
    // repaints the bar.
    owner.Resize += (_, _) => Invalidate();
  }

  /// The strip's size at this DPI, read from a Graphics, which Mono's Windows Forms has as well.
  private System.Drawing.Size Scaled()
  {
    using var g = CreateGraphics();
    var s = g.DpiX / 96f;
    return new((int)Math.Round(ButtonWidth * s) * 4, (int)Math.Round(ButtonHeight * s));
  }

  public void SetColors(System.Drawing.Color back, System.Drawing.Color text)
  { BackColor = back; fg = text; Invalidate(); }

  /// <summary>
  /// Taken from the current width, so hit-testing and painting agree at any size; the floor of 1
  /// stops PartAt dividing by zero when the width is under 4.
  /// </summary>
  private int Cell => Math.Max(1, Width / 4);

  protected override void OnDpiChangedAfterParent(EventArgs e)
  {
    base.OnDpiChangedAfterParent(e);
    // The strip stays hard against the right edge across a DPI change;
    // only the button size follows the new DPI.
    var right = Right;
    Size = Scaled();
    // Right is read before the resize because setting Size keeps Left fixed, which would pull the
    // strip away from the edge.
    Left = right - Width;
  }

  private Part PartAt(System.Drawing.Point p)
  {
    // A width that is not a multiple of four leaves columns past the fourth cell; for example, x
    // 184 at width 185 gives index 4, which maps to None.
    if (p.Y < 0 || p.Y >= Height || p.X < 0) return Part.None;
    return (p.X / Cell) switch
    {
      0 => Part.Menu,
      1 => Part.Minimize,
      2 => Part.Maximize,
      3 => Part.Close,
      _ => Part.None,
    };
  }

  protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
  { var p = PartAt(e.Location); if (p != hot) { hot = p; Invalidate(); } }

  protected override void OnMouseLeave(EventArgs e) { hot = Part.None; Invalidate(); }

  protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
  {
    if (e.Button != System.Windows.Forms.MouseButtons.Left) return;
    pressed = PartAt(e.Location);
    Invalidate();
  }

  protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
  {
    var p = PartAt(e.Location);
    var pr = pressed;
    pressed = Part.None;
    // The release position is compared with the pressed part, so sliding off a button before
    // letting go cancels it.
    Invalidate();
    if (e.Button != System.Windows.Forms.MouseButtons.Left || p != pr) return;
    switch (p)
    {
      case Part.Menu: MenuClicked?.Invoke(); break;
      case Part.Minimize: owner.WindowState = System.Windows.Forms.FormWindowState.Minimized; break;
      case Part.Maximize: ToggleMaximize(owner); break;
      case Part.Close: owner.Close(); break;
    }
  }

  public static void ToggleMaximize(System.Windows.Forms.Form f)
    => f.WindowState = f.WindowState == System.Windows.Forms.FormWindowState.Maximized
      ? System.Windows.Forms.FormWindowState.Normal
      : System.Windows.Forms.FormWindowState.Maximized;

  /// Where the menu pops: straight below the menu button.
  public System.Drawing.Point MenuPoint => new(0, Height);

  protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
  {
    var g = e.Graphics;
    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
    g.Clear(BackColor);
    // A background brightness under 0.45 counts as dark; hover and press then lighten with
    // translucent white, otherwise they darken with translucent black, and a press is always the
    // stronger tint.
    var dark = BackColor.GetBrightness() < 0.45f;
    var tint = dark ? System.Drawing.Color.FromArgb(40, 255, 255, 255) : System.Drawing.Color.FromArgb(22, 0, 0, 0);
    var tintOnPress = dark ? System.Drawing.Color.FromArgb(60, 255, 255, 255) : System.Drawing.Color.FromArgb(40, 0, 0, 0);

    foreach (var part in new[] { Part.Menu, Part.Minimize, Part.Maximize, Part.Close })
    {
      var r = new System.Drawing.Rectangle((((int)part) - 1) * Cell, 0, Cell, Height);
      var ink = fg;
      if (part == hot || part == pressed)
      {
        // Close uses solid red on hover and slightly translucent red while pressed, with a white
        // glyph in both.
        if (part == Part.Close)
        {
          using var b = new System.Drawing.SolidBrush(
            part == pressed ? System.Drawing.Color.FromArgb(200, 196, 43, 28) : System.Drawing.Color.FromArgb(196, 43, 28));
          g.FillRectangle(b, r);
          ink = System.Drawing.Color.White;
        }
        else
        {
          using var b = new System.Drawing.SolidBrush(part == pressed ? tintOnPress : tint);
          g.FillRectangle(b, r);
        }
      }
      DrawGlyph(g, part, r, ink);
    }
  }

  private void DrawGlyph(System.Drawing.Graphics g, Part part, System.Drawing.Rectangle r, System.Drawing.Color ink)
  {
    // s is the DPI scale; at 144 DPI it is 1.5, so h is 7.5, the glyph is 15 pixels wide, the pen
    // 1.5, and the menu bars sit 5.25 pixels apart.
    var s = g.DpiX / 96f;
    using var pen = new System.Drawing.Pen(ink, Math.Max(1f, s));
    var cx = r.X + r.Width / 2f;
    var cy = r.Y + r.Height / 2f;
    var h = 5f * s;

    switch (part)
    {
      case Part.Menu:
        for (int i = -1; i <= 1; i++)
          g.DrawLine(pen, cx - h, cy + i * 3.5f * s, cx + h, cy + i * 3.5f * s);
        break;
      case Part.Minimize:
        g.DrawLine(pen, cx - h, cy, cx + h, cy);
        break;
      case Part.Maximize:
        // When maximized, the glyph is two overlapping squares offset by 2*s; otherwise it is a
        // single square.
        if (owner.WindowState == System.Windows.Forms.FormWindowState.Maximized)
        {
          g.DrawRectangle(pen, cx - h, cy - h + 2 * s, 2 * h - 2 * s, 2 * h - 2 * s);
          g.DrawLines(pen, [
            new System.Drawing.PointF(cx - h + 2 * s, cy - h), new System.Drawing.PointF(cx + h, cy - h), new System.Drawing.PointF(cx + h, cy + h - 2 * s)]);
        }
        else
        {
          g.DrawRectangle(pen, cx - h, cy - h, 2 * h, 2 * h);
        }
        break;
      case Part.Close:
        g.DrawLine(pen, cx - h, cy - h, cx + h, cy + h);
        g.DrawLine(pen, cx + h, cy - h, cx - h, cy + h);
        break;
    }
  }
}
