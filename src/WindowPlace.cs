/*
 * Saves the main window's normal bounds and maximised flag as JSON in the data directory and
 * restores them on launch. Default sizes cover a missing, unreadable, undersized or off-screen
 * record, and failures are swallowed.
 */
namespace Norbevio.Windows;

using System.Text.Json;

/// <summary>Keeps the main window where the user left it and where it fits.</summary>
internal static class WindowPlace
{
    private static string FilePath => Path.Combine(AppInfo.DataDir, "window.json");

    /// <summary>
    /// Restores a saved position, or picks a sensible default when there is none or the screen
    /// arrangement has changed since.
    /// </summary>
    public static void Restore(Form form)
    {
        try
        {
            if (!File.Exists(FilePath)) { form.Size = new Size(1280, 820); return; }

            var place = JsonSerializer.Deserialize<Place>(File.ReadAllText(FilePath));
            // Saved sizes under 400×300 are ignored, so the form keeps its own size.
            if (place is null || place.Width < 400 || place.Height < 300) return;

            var bounds = new Rectangle(place.X, place.Y, place.Width, place.Height);
            // A window overlapping any screen's working area, even partly, counts as visible.
            if (!Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)))
            {
                form.Size = bounds.Size; // the monitor it was on is gone
                return;
            }

            form.StartPosition = FormStartPosition.Manual;
            form.Bounds = bounds;
            // Bounds are set first so un-maximising returns to the saved rectangle.
            if (place.Maximized) form.WindowState = FormWindowState.Maximized;
        }
        catch { form.Size = new Size(1280, 820); }
    }

    public static void Save(Form form)
    {
        try
        {
            // When maximised or minimised, Bounds describes that state, so RestoreBounds supplies
            // the normal rectangle.
            var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            Directory.CreateDirectory(AppInfo.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Place(
                bounds.X, bounds.Y, bounds.Width, bounds.Height,
                form.WindowState == FormWindowState.Maximized)));
        }
        catch { /* losing this is never worth interrupting anything */ }
    }

    private sealed record Place(int X, int Y, int Width, int Height, bool Maximized);
}
