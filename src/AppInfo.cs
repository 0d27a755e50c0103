/*
 * Holds the app's fixed identity and addresses, and derives the values other code reads from the
 * running assembly and the disk: the shown version, build number, update key, data folder and page
 * bundle folder. Scheme, Host and Origin compose into the address the embedded page loads from.
 * Environment variables can point the outside addresses elsewhere. All values are set once,
 * except PageBundled and Display, which are recomputed on every read.
 */
using System.Reflection;

namespace Norbevio.Windows;

internal static class AppInfo
{
  // The product name.
  public const string Name = "Brown Bible Study";
  public const string Company = "Norbevio Development";

  /// The studio website. The app's API calls are forwarded to it. NORBEVIO_WEB_BASE points it elsewhere.
  public static string WebBase { get; } = Environment.GetEnvironmentVariable("NORBEVIO_WEB_BASE") ?? "https://study.charisdev.example";

  /// The link scheme, registered under HKCU.
  public const string LinkScheme = "charisbiblestudy";

  /// The update feed. NORBEVIO_FEED_URL points it elsewhere.
  public static string FeedUrl { get; } = Environment.GetEnvironmentVariable("NORBEVIO_FEED_URL") ?? "https://downloads.charisdev.example/windows/appcast.xml";

  /// The app's own scheme.
  public const string Scheme = "norbevio";
  /// <summary>
  /// Must match the host AppScheme.Respond accepts; any other host under the scheme gets a 404.
  /// </summary>
  public const string Host = "app";
  public const string Origin = Scheme + "://" + Host;
  public const string StartUrl = Origin + "/index.html";

  /// <summary>
  /// For example, informational version 1.4.2+abc with build metadata 57 reads as "Version 1.4.2
  /// (57)".
  /// </summary>
  public static string Display => $"Version {Version} ({Build})";
  public static bool PageBundled => File.Exists(Path.Combine(WebRoot, "index.html"));

  /// <summary>
  /// Returns the value of the first metadata attribute with that key, or null when none exists.
  /// </summary>
  private static string? Metadata(string key) => Assembly
    .GetExecutingAssembly()
    .GetCustomAttributes<AssemblyMetadataAttribute>()
    .FirstOrDefault(a => a.Key == key)?.Value;

  // The informational version carries the commit after a plus, which is not
  // something to show a person.
  public static string Version { get; } =
    (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
      .InformationalVersion ?? "0.0.0")
    .Split('+')[0];
  public static string Build { get; } = Metadata("NorbevioBuild") ?? "1";
  /// The updates key, read from the assembly metadata.
  public static string UpdatesKey { get; } = (Metadata("NorbevioUpdatesKey") ?? "").Trim();

  /// Per-user data.
  public static string DataDir { get; } = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "Norbevio Bible Study");

  /// The page bundle.
  public static string WebRoot { get; } = Path.Combine(AppContext.BaseDirectory, "Web");
}
