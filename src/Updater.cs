/*
 * Wires the native WinSparkle library into the app through cdecl P/Invoke declarations and a
 * static wrapper. Start checks for a signing key and for the DLL beside the executable. It then
 * gives the library its feed, key, app details, registry path, callbacks and interval, and calls
 * init. UnavailableReason gates everything: it starts as a message and becomes null only after
 * init succeeds. While it is non-null, checks, settings, last-check time and Stop do nothing or
 * return defaults.
 */
using System.Runtime.InteropServices;

namespace Norbevio.Windows;

/// <summary>
/// WinSparkle — the app's updater on this platform. It watches the appcast, shows the window with its
/// release notes, downloads the installer and runs it.
///
/// WinSparkle.dll talks to a host through plain function pointers, so this is the cdecl declarations it
/// expects plus a marshalling wrapper around them.
/// </summary>
internal static class Updater
{
    /// <summary>
    /// Every import below binds to this name; Start looks for the file in the app's base directory
    /// before any import is called, so a missing DLL is reported rather than failing at first use.
    /// </summary>
    private const string Dll = "WinSparkle.dll";

    /// <summary>"found", "none" or "error" — whether a check turned up something.</summary>
    public static event Action<string>? CheckFinished;

    private static ShutdownRequest? shutdownCallback; // kept: the native side holds only the pointer
    /// <summary>
    /// Static so they live as long as the process: the native side keeps only function pointers,
    /// and a collected delegate would leave it calling freed memory.
    /// </summary>
    private static Notify? found, notFound, failed;
    /// <summary>
    /// Always answers 1, so every shutdown ask is allowed; static readonly keeps this delegate
    /// alive too.
    /// </summary>
    private static readonly CanShutdown CanShutdownCallback = () => 1;

    public static void Start(Action quit)
    {
        // An empty key marks a build without update signing; returning here leaves every other
        // member inert.
        if (AppInfo.UpdatesKey.Length == 0)
        {
            UnavailableReason = "This is a development build; it does not update itself.";
            return;
        }

        var dll = Path.Combine(AppContext.BaseDirectory, Dll);
        if (!File.Exists(dll))
        {
            UnavailableReason = "This build was made without its updater (WinSparkle.dll).";
            return;
        }

        try
        {
            win_sparkle_set_appcast_url(AppInfo.FeedUrl);
            // Any result other than 1 means the key was rejected, so init is never reached and
            // UnavailableReason stays set.
            if (win_sparkle_set_eddsa_public_key(AppInfo.UpdatesKey) != 1)
            {
                UnavailableReason = "The updater's key is not valid.";
                return;
            }
            win_sparkle_set_app_details(AppInfo.Company, AppInfo.Name, AppInfo.Version);
            win_sparkle_set_app_build_version(AppInfo.Build);
            win_sparkle_set_registry_path(@"Software\Norbevio Development\Brown Bible Study\WinSparkle");

            // Quitting has to be allowed when the user wants to install; WinSparkle then runs the
            // installer itself once the app has given way.
            win_sparkle_set_can_shutdown_callback(CanShutdownCallback);
            // Wraps the caller's quit action, which the updater invokes when the user chooses to
            // install.
            shutdownCallback = () => quit();
            win_sparkle_set_shutdown_request_callback(shutdownCallback);

            // The app decides what to do with the result; these callbacks only tell it what happened.
            found    = () => CheckFinished?.Invoke("found");
            notFound = () => CheckFinished?.Invoke("none");
            failed   = () => CheckFinished?.Invoke("error");
            win_sparkle_set_did_find_update_callback(found);
            win_sparkle_set_did_not_find_update_callback(notFound);
            win_sparkle_set_error_callback(failed);

            // 86,400 seconds, one day between automatic checks.
            win_sparkle_set_update_check_interval(24 * 60 * 60);

            // Called last, after all settings are in place; only once it returns does
            // UnavailableReason become null.
            win_sparkle_init();
            UnavailableReason = null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            // Only loader failures, missing entry points and unloadable images are caught; any
            // other exception reaches the caller of Start.
            UnavailableReason = "The updater could not start: " + ex.Message;
        }
    }

    /// <summary>Why the updater is not running, or null when it is.</summary>
    public static string? UnavailableReason { get; private set; } = "Not started.";

    /// <summary>Check now, showing the user the result.</summary>
    public static void CheckWithUi()
    {
        // Ignored when the updater is not running, including before Start.
        if (UnavailableReason == null) win_sparkle_check_update_with_ui();
    }

    /// <summary>Check now without any window.</summary>
    public static void CheckQuietly()
    {
        if (UnavailableReason == null) win_sparkle_check_update_without_ui();
    }

    public static bool AutomaticChecks
    {
        // Reports false without touching the DLL when the updater is not running; any nonzero
        // native value means on.
        get => UnavailableReason == null && win_sparkle_get_automatic_check_for_updates() != 0;
        // When not running, the new value is silently dropped.
        set { if (UnavailableReason == null) win_sparkle_set_automatic_check_for_updates(value ? 1 : 0); }
    }

    /// <summary>Seconds since the epoch of the last check, or 0 for never.</summary>
    public static long LastCheck => UnavailableReason == null ? win_sparkle_get_last_check_time() : 0;

    public static void Stop()
    {
        // Does nothing if Start failed or never ran, so cleanup only follows a successful init.
        if (UnavailableReason == null) win_sparkle_cleanup();
    }

    // MARK: interop

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CanShutdown();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Notify();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ShutdownRequest();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_did_find_update_callback(Notify callback);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_did_not_find_update_callback(Notify callback);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_error_callback(Notify callback);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_check_update_with_ui();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_check_update_without_ui();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern int win_sparkle_get_automatic_check_for_updates();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_automatic_check_for_updates(int state);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern long win_sparkle_get_last_check_time();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_init();

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_cleanup();

    /// <summary>
    /// The URL, key and registry path cross as single-byte ANSI strings, while app details and
    /// build go as UTF-16; each CharSet has to match what its native function takes.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern void win_sparkle_set_appcast_url([MarshalAs(UnmanagedType.LPStr)] string url);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern int win_sparkle_set_eddsa_public_key([MarshalAs(UnmanagedType.LPStr)] string key);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern void win_sparkle_set_app_details(string company, string app, string version);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private static extern void win_sparkle_set_app_build_version(string build);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    private static extern void win_sparkle_set_registry_path([MarshalAs(UnmanagedType.LPStr)] string path);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_update_check_interval(int seconds);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_can_shutdown_callback(CanShutdown callback);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    private static extern void win_sparkle_set_shutdown_request_callback(ShutdownRequest callback);
}
