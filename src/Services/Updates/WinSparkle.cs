/*
 * Binds the native WinSparkle updater through P/Invoke. Each extern maps to an exported C function
 * by entry point using the Cdecl convention, and the nested delegates describe the callbacks that
 * native code invokes. In WinSparkle's usage, the setters for the appcast URL, public key, app
 * details, registry path, language and callbacks are called before win_sparkle_init, and
 * win_sparkle_cleanup ends the session.
 */
using System.Runtime.InteropServices;

namespace Dallenex.Windows.Services.Updates;

internal static class WinSparkle
{
    /// <summary>
    /// The name has no extension, and on Windows the runtime resolves it to WinSparkle.dll.
    /// </summary>
    private const string Dll = "WinSparkle";

    [DllImport(Dll, EntryPoint = "win_sparkle_init", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_init();

    [DllImport(Dll, EntryPoint = "win_sparkle_cleanup", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_cleanup();

    /// <summary>
    /// Ansi marshaling passes the URL as a narrow char string, unlike set_app_details below, which
    /// passes wide strings.
    /// </summary>
    [DllImport(Dll, EntryPoint = "win_sparkle_set_appcast_url", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_appcast_url(string url);

    /// <summary>
    /// The int result reports whether the native side accepted the key, with nonzero meaning
    /// success.
    /// </summary>
    [DllImport(Dll, EntryPoint = "win_sparkle_set_eddsa_public_key", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int win_sparkle_set_eddsa_public_key(string pubkey);

    /// <summary>
    /// Unicode marshaling sends these three strings as UTF-16 wide strings, while the Ansi setters
    /// around this one send narrow strings.
    /// </summary>
    [DllImport(Dll, EntryPoint = "win_sparkle_set_app_details", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_app_details(string companyName, string appName, string appVersion);

    [DllImport(Dll, EntryPoint = "win_sparkle_set_registry_path", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_registry_path(string path);

    [DllImport(Dll, EntryPoint = "win_sparkle_set_lang", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_lang(string lang);

    /// <summary>
    /// The state is a C-style int flag, where 0 disables automatic checks and 1 enables them.
    /// </summary>
    [DllImport(Dll, EntryPoint = "win_sparkle_set_automatic_check_for_updates", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_automatic_check_for_updates(int state);

    [DllImport(Dll, EntryPoint = "win_sparkle_get_automatic_check_for_updates", CallingConvention = CallingConvention.Cdecl)]
    internal static extern int win_sparkle_get_automatic_check_for_updates();

    /// <summary>
    /// The interval is given in seconds, so one day is 86400.
    /// </summary>
    [DllImport(Dll, EntryPoint = "win_sparkle_set_update_check_interval", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_update_check_interval(int seconds);

    [DllImport(Dll, EntryPoint = "win_sparkle_check_update_with_ui", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_check_update_with_ui();

    /// <summary>
    /// Unlike win_sparkle_check_update_with_ui, this variant also goes on to install an update that
    /// it finds.
    /// </summary>
    [DllImport(Dll, EntryPoint = "win_sparkle_check_update_with_ui_and_install", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_check_update_with_ui_and_install();

    /// <summary>
    /// Native code keeps only a raw function pointer to each callback delegate, so the managed
    /// delegate must stay referenced, for example in a static field, for as long as WinSparkle may
    /// call it; otherwise the garbage collector can free the delegate and the native call will
    /// crash.
    /// </summary>
    [DllImport(Dll, EntryPoint = "win_sparkle_set_can_shutdown_callback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_can_shutdown_callback(CanShutdownCallback cb);

    [DllImport(Dll, EntryPoint = "win_sparkle_set_shutdown_request_callback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_shutdown_request_callback(ShutdownRequestCallback cb);

    [DllImport(Dll, EntryPoint = "win_sparkle_set_error_callback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_error_callback(ErrorCallback cb);

    [DllImport(Dll, EntryPoint = "win_sparkle_set_did_find_update_callback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_did_find_update_callback(DidFindUpdateCallback cb);

    [DllImport(Dll, EntryPoint = "win_sparkle_set_did_not_find_update_callback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_did_not_find_update_callback(DidNotFindUpdateCallback cb);

    [DllImport(Dll, EntryPoint = "win_sparkle_set_user_run_installer_callback", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void win_sparkle_set_user_run_installer_callback(UserRunInstallerCallback cb);

    /// <summary>
    /// The int return value is read by native code as a C boolean, where nonzero allows shutdown.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int CanShutdownCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DidFindUpdateCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DidNotFindUpdateCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ErrorCallback();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void ShutdownRequestCallback();

    /// <summary>
    /// The package path arrives as a UTF-16 pointer and is marshaled into a managed string before
    /// the callback runs.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    internal delegate int UserRunInstallerCallback([MarshalAs(UnmanagedType.LPWStr)] string packagePath);
}
