/*
 * Reads the mod's settings, writes a start line to its own log and, when the mod is enabled,
 * patches the game's order queue. The two queue settings are kept as entries and handed to a
 * watcher whose callback rebuilds the queue settings from their current values. If the queue bar
 * setting is on and its patch succeeds, the countdown bar and the page component are added, and a
 * background task prepares their methods. Each early return skips every step after it, so a failed
 * queue bar patch leaves the countdown bar and the page out.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using FullQueue.Adapters;
using FullQueue.Core;
using HarmonyLib;

namespace FullQueue;

/// <summary>
/// The dependency is soft, so the plugin loads with or without the toolkit; only live changes to
/// settings depend on it.
/// </summary>
[BepInPlugin(Guid, "Full Queue", Version)]
[BepInDependency("com.dev.survivallog.exiledtoolkit", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    private const string Guid = "com.dev.survivallog.fullqueue";
    private const string Version = "0.4.0";

    public override void Load()
    {
        if (!OptionalLive.IsToolkitInstalled)
        {
            Log.LogInfo(OptionalLive.MissingNote);
        }

        // Only the value is kept, read once here, so a change to this setting is seen at the next
        // start and nowhere else.
        bool enabled = Config.Bind(
            "General",
            "Enabled",
            true,
            new ConfigDescription(
                "Turns the whole mod on or off. When true (the default), your character can queue several orders in the countdown before the disaster and on expeditions, as at home, and the queue bar shows every waiting order. Takes effect at the next game start.\n整个模组的总开关。为 true（默认）时，灾变倒计时和外出探索中也能像在家一样连续下达多个操作排进队列，画面下方的队列栏也会显示所有等待中的操作。下次启动游戏时生效。",
                null,
                "ModManager.Restart")).Value;
        // The entry itself is kept, not its value, so the watcher callback can read whatever value
        // it holds when it runs.
        ConfigEntry<bool> inPrologue = Config.Bind(
            "General",
            "QueueInPrologue",
            true,
            new ConfigDescription(
                "When true (the default), you can queue several orders in the countdown before the disaster at the start of a game. When false, each new order there replaces the ones still waiting, as in the game. A change takes effect the next time a game loads.\n为 true（默认）时，开局的灾变倒计时中可以连续下达多个操作排进队列。为 false 时保持游戏原样：新下达的操作会替换掉还在等待的操作。改动在下次载入游戏时生效。",
                null,
                "ModManager.ShowWhen=Enabled"));
        ConfigEntry<bool> onExpeditions = Config.Bind(
            "General",
            "QueueOnExpeditions",
            true,
            new ConfigDescription(
                "When true (the default), you can queue several orders on expeditions. When false, each new order there replaces the ones still waiting, as in the game. A change takes effect from the next expedition.\n为 true（默认）时，外出探索中可以连续下达多个操作排进队列。为 false 时保持游戏原样：新下达的操作会替换掉还在等待的操作。改动从下一次外出探索起生效。",
                null,
                "ModManager.ShowWhen=Enabled"));
        // Read once like Enabled, so the queue bar patches are applied or skipped for the whole
        // session.
        bool scrollQueue = Config.Bind(
            "General",
            "ScrollQueue",
            true,
            new ConfigDescription(
                "When true (the default), the queue bar at the bottom of the screen shows every waiting order, and with more than 5 it keeps its size and scrolls with the mouse wheel. In the countdown before the disaster, where the game shows no queue bar, the mod adds one in the bottom left corner. When false, the bar shows only the first 5 and the countdown has no queue bar, as in the game. Takes effect at the next game start.\n为 true（默认）时，画面下方的队列栏会显示所有等待中的操作；超过 5 个时队列栏大小不变，可用鼠标滚轮滚动查看。灾变前的倒计时中游戏不显示队列栏，模组会在左下角加上一个。为 false 时保持游戏原样，只显示前 5 个，倒计时中也没有队列栏。下次启动游戏时生效。",
                null,
                "ModManager.Restart",
                "ModManager.ShowWhen=Enabled")).Value;

        // The log is handed to PatchKit before any patch is applied, so messages from the patches
        // below go through it.
        FullQueueLog log = new FullQueueLog(Log, Path.Combine(Paths.BepInExRootPath, "full-queue.log"));
        PatchKit.Log = log.Write;
        log.Write(
            $"===== Full Queue {Version} started: {OnOff(enabled)}, countdown before the disaster {OnOff(inPrologue.Value)}, expeditions {OnOff(onExpeditions.Value)}, queue bar shows every order {OnOff(scrollQueue)}");
        // Settings are still bound above when the mod is off, so they keep their place in the
        // config file even though nothing is patched.
        if (!enabled)
        {
            return;
        }

        Harmony harmony = new Harmony(Guid);
        QueuePatch.Apply(harmony);
        // The callback reads both entries each time it runs, so every call hands QueuePatch the
        // two values as they are at that moment, and logs them.
        OptionalLive.Watch(
            () =>
            {
                QueuePatch.UseSettings(new QueueSettings(inPrologue.Value, onExpeditions.Value));
                log.Write("queue in the countdown before the disaster " + OnOff(inPrologue.Value) + ", on expeditions " + OnOff(onExpeditions.Value));
            },
            new ConfigEntryBase[] { inPrologue, onExpeditions });

        // With the setting off, QueueBarPatch.Apply is never called; when it is called and returns
        // false, the countdown bar and page are skipped as well.
        if (!scrollQueue || !QueueBarPatch.Apply(harmony))
        {
            return;
        }

        CountdownBar.Apply(harmony);
        // The page is set before the component is added, and it receives the log writer and the
        // current tick count.
        PageTicker.Page = new WebPage(log.Write, Environment.TickCount64);
        AddComponent<PageTicker>();
        // Only the file log is passed, so a warm-up failure is written to the file alone.
        WarmUpInBackground(log.WriteFileOnly);
    }

    private static string OnOff(bool isOn) => isOn ? "on" : "off";

    /// <summary>
    /// Prepares the queue bar's methods and runs the core once off the game's thread,
    /// so the first long queue does not wait for them.
    /// </summary>
    private static void WarmUpInBackground(Action<string> fileLog)
    {
        // Runs on a thread pool thread; any exception ends the remaining steps and is caught here,
        // so the warm-up never throws into the game.
        Task.Run(() =>
        {
            try
            {
                Prepare(typeof(QueueBarPatch), QueueBarPatch.Methods);
                Prepare(typeof(WebPage), WebPage.Methods);
                Prepare(typeof(CountdownBar), CountdownBar.Methods);
                RunCoreOnce();
            }
            catch (Exception exception)
            {
                fileLog("warm-up failed, the first long queue may take a moment longer: " + exception.Message);
            }
        });
    }

    /// <summary>
    /// Every name must match exactly one method on the type, of any visibility; an unknown name
    /// throws MissingMethodException, which stops the warm-up at that point.
    /// </summary>
    private static void Prepare(Type type, string[] names)
    {
        foreach (string name in names)
        {
            MethodInfo method = type.GetMethod(
                    name,
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(type.Name, name);
            // Prepares the method so its code is ready before the game first calls it.
            RuntimeHelpers.PrepareMethod(method.MethodHandle);
        }
    }

    /// <summary>
    /// Builds throwaway objects with sample values and calls each once; every result is discarded.
    /// </summary>
    private static void RunCoreOnce()
    {
        QueueSlot[] slots = { new QueueSlot.Order("icon", "name", false, 1L), new QueueSlot.Blank() };
        ActionTexts texts = new ActionTexts();
        ScriptKeeper keeper = new ScriptKeeper(0L);
        new BarTextMemo().Extend("[{\"icon\":\"\"}]", slots);
        texts.Use(new TableKey(1L, 1, 1L, 1, 0));
        texts.Keep(1, new ActionText("icon", "name"));
        texts.TryGet(1, out _);
        keeper.TakeReply(ScriptKeeper.ProbeScript);
        keeper.Tick(ScriptKeeper.FirstCheckMs);
    }
}
