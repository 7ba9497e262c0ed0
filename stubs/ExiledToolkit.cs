/*
 * Stand-in for Exiled's Toolkit, the maker's peer mod, which can't be had here. Loading its plug-in
 * through the chainloader installs it; LiveSettings.Watch applies settings at once and again on
 * every change.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace ExiledToolkit
{
    [BepInPlugin("com.dev.survivallog.exiledtoolkit", "Exiled's Toolkit", "0.4.0")]
    public sealed class ToolkitPlugin : BasePlugin
    {
        public override void Load()
        {
        }
    }

    public static class LiveSettings
    {
        public static void Watch(Action apply, ConfigEntryBase[] entries)
        {
            apply();
            foreach (ConfigEntryBase entry in entries)
                entry.SettingChanged += (_, _) => apply();
        }
    }
}
