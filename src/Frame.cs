/*
 * Wraps the Win32 and DWM calls a self-drawn frame needs: handing a drag or an edge resize to the
 * system's own loop, measuring how far a maximized window reaches past the work area at its DPI,
 * and asking DWM for rounded corners.
 */
using System.Runtime.InteropServices;

namespace Norbevio.Windows;

/// WinForms properties do not opt into DWM's native frame effects.
internal static class Frame
{
  public const int WM_NCCALCSIZE = 0x0083;

  [DllImport("user32.dll")]
  public static extern bool ReleaseCapture();

  [DllImport("user32.dll")]
  public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

  [DllImport("user32.dll")]
  public static extern int GetSystemMetricsForDpi(int index, uint dpi);

  public const int WM_NCLBUTTONDOWN = 0x00A1;
  public const int HTCAPTION = 2;
  public const int HTTOP = 12;
  public const int HTTOPLEFT = 13;
  public const int HTTOPRIGHT = 14;

  /// Dragging hands the pointer to the OS's own loop, which handles the snap/restore
  /// beats and keeps painting through them. Capture is released first so the OS can
  /// take the pointer.
  public static void Begin(System.Windows.Forms.Form f, int hit)
  {
    // hit is a hit-test code, such as HTCAPTION to move or HTTOP, HTTOPLEFT and HTTOPRIGHT to
    // resize; the sent non-client press makes the system treat that area of the window as grabbed.
    ReleaseCapture();
    SendMessage(f.Handle, WM_NCLBUTTONDOWN, (IntPtr)hit, IntPtr.Zero);
  }

  // Where the maximized frame overshoots the work area, per side:
  // SM_CXSIZEFRAME + SM_CXPADDEDBORDER, scaled to the window's DPI.
  public static int MaximizedInset(System.Windows.Forms.Form f)
  {
    using var g = f.CreateGraphics();
    var dpi = (uint)g.DpiX;
    return GetSystemMetricsForDpi(32 /* CXSIZEFRAME */, dpi) + GetSystemMetricsForDpi(92 /* CXPADDEDBORDER */, dpi);
  }

  // Rounded corners from the DWM frame itself. Failure (no DWM, old build) is just square.

  [DllImport("dwmapi.dll")]
  public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

  public struct RECT { public int Left, Top, Right, Bottom; }

  public static void RoundCorners(System.Windows.Forms.Form f)
  {
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    // DWMWCP_ROUND.
    int pref = 2;
    // The returned HRESULT is discarded, so a refused attribute also leaves square corners without
    // notice.
    try { _ = DwmSetWindowAttribute(f.Handle, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int)); }
    catch { /* No DWM / old OS renders square corners; the frame keeps working. */ }
  }
}
