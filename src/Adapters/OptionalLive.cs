/*
 * Hands a setting's apply action to the Toolkit's LiveSettings.Watch when the Toolkit plugin is
 * loaded and its call can be bound. Otherwise it runs the action once. Type-load and
 * missing-member errors from the Toolkit are caught and lead to the one-time apply. Any error in
 * the apply itself is logged, never thrown.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;

namespace FullQueue.Adapters;

/// <summary>
/// Lives-if-present glue for the mod's one optional peer, Exiled's Toolkit: it applies
/// settings changed in game instead of at start only, and adds nothing without it.
///
/// Presence is checked against the chainloader rather than assumed. The Toolkit-specific
/// call lives in its own non-inlined method, so a missing Toolkit fails only there.
/// </summary>
internal static class OptionalLive
{
    public const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";

    public const string MissingNote =
        "Exiled's Toolkit is not installed, so settings are read once at start. "
        + "Install Toolkit 0.4.0 or newer to change settings in game without a restart.";

    /// <summary>
    /// Lazy creates the log source only when a warning or an error is first logged. It is named
    /// after this assembly.
    /// </summary>
    private static readonly Lazy<ManualLogSource> Log = new(() => Logger.CreateLogSource(typeof(OptionalLive).Assembly.GetName().Name ?? "Settings"));

    public static bool IsToolkitInstalled => IL2CPPChainloader.Instance.Plugins.ContainsKey(ToolkitGuid);

    public static void Watch<T>(ConfigEntry<T> entry, Action<T> apply)
    {
        // The lambda reads entry.Value each time it runs, so every apply sees the current value.
        Watch(() => apply(entry.Value), entry);
    }

    public static void Watch(Action apply, params ConfigEntryBase[] entries)
    {
        // When the Toolkit call succeeds, the setting is left to LiveSettings.Watch. The one-time
        // apply below runs only otherwise.
        if (IsToolkitInstalled && TryWatchWithToolkit(apply, entries))
        {
            return;
        }

        ApplyOnce(apply);
    }

    private static bool TryWatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        try
        {
            WatchWithToolkit(apply, entries);
            return true;
        }
        catch (Exception ex) when (ex is TypeLoadException or MissingMethodException
            or System.IO.FileNotFoundException or System.IO.FileLoadException)
        {
            // An older Toolkit build without this call: the setting is applied once instead.
            Log.Value.LogWarning("Exiled's Toolkit is older than 0.4.0, so settings are read once at start: " + ex.Message);
            // Returning false makes Watch fall back to applying the setting once.
            return false;
        }
    }

    /// <summary>
    /// Keeping the LiveSettings reference in its own method means it is bound only when this method
    /// is called. A load failure then throws inside TryWatchWithToolkit's try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WatchWithToolkit(Action apply, ConfigEntryBase[] entries)
    {
        LiveSettings.Watch(apply, entries);
    }

    private static void ApplyOnce(Action apply)
    {
        try
        {
            // An exception from apply is logged and not thrown, so the caller goes on.
            apply();
        }
        catch (Exception ex)
        {
            Log.Value.LogError("could not apply a setting: " + ex);
        }
    }
}
