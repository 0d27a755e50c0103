/*
 * Writes the per-user registry entries that make the link scheme open this executable, and reads
 * back the command currently registered.
 */
using Microsoft.Win32;

namespace Norbevio.Windows;

/// The studio's "Open in Norbevio" / "Send to Norbevio" links point at a scheme with no
/// website behind it. Without this, Windows asks what program should take them.
///
/// Registered per user, under HKCU.
internal static class LinkScheme
{
  private static string KeyPath => $@"Software\Classes\{AppInfo.LinkScheme}";

  /// The exact shape Chromium and Edge write, which is why a browser launches us as
  /// individual arguments rather than one of them holding the whole command line.
  public static string Command => $"\"{Environment.ProcessPath}\" \"%1\"";

  public static void Register()
  {
    try
    {
      // Any failure on the way, even after part of the key is written, ends in the silent catch
      // below.
      using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
      key.SetValue("", $"URL:{AppInfo.Name}");
      // An empty "URL Protocol" value is what marks the class as a URL scheme to the shell.
      key.SetValue("URL Protocol", "");
      using (var icon = key.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{Environment.ProcessPath}\",0");
      using var open = key.CreateSubKey(@"shell\open\command");
      // Rewritten only when it differs, such as after the executable moves; an unchanged entry is
      // left as it is.
      if (open.GetValue("") as string != Command) open.SetValue("", Command);
    }
    catch
    {
      // HKCU not writable: Windows keeps asking which program takes the link.
    }
  }

  /// The command registered for the scheme, or null when there is none.
  public static string? Registered()
  {
    using var key = Registry.CurrentUser.OpenSubKey($@"{KeyPath}\shell\open\command");
    return key?.GetValue("") as string;
  }
}
