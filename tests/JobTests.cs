/*
 * One test per job of the mod, each through Plugin.Load as the host joins it: the game's calls and
 * Unity's frames are made on the stand-ins, and the outcome is read where the player would see it.
 * The plug-in is loaded once (Host), so these tests run one after another in one class.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using FullQueue.Adapters;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Xunit;

namespace FullQueue.Tests;

public sealed class JobTests
{
    /// <summary>
    /// Prefix of every script sent to the page for the countdown bar. The `&amp;&amp;` means the
    /// call only runs once the page defines window.__slfqPre. The queue list and the current order
    /// are appended as the two arguments, and tests compare the whole text exactly.
    /// </summary>
    private const string Show = "window.__slfqPre&&window.__slfqPre(";
    /// <summary>
    /// The exact script that empties the countdown bar, with no list and no current order. Job08
    /// expects it when the UI is refreshing and when the HUD is open.
    /// </summary>
    private const string Clear = Show + "null,null)";

    /// <summary>
    /// Builds the JSON the mod is expected to write for queued order `id`, with keys in the order
    /// the assertions need. Ids are 1-based into Host.Names, and parentId is 100 + id; for example,
    /// Entry(2) gives icon "icons/2.png", name Host.Names[1] and parentId 102. isAuto becomes
    /// isAiDriven.
    /// </summary>
    private static string Entry(int id, bool isAuto = false) =>
        $"{{\"icon\":\"icons/{id}.png\",\"name\":\"{Host.Names[id - 1]}\",\"showIcon\":true,\"isCancellable\":true,\"isAiDriven\":{(isAuto ? "true" : "false")},\"parentId\":{100 + id}}}";

    /// <summary>
    /// Initializes a LeadingRole in the given world state and reads the mode its
    /// ActionCacheComponent ends with, which is where these tests see whether orders queue. Passing
    /// a role lets Job04 initialize the same role twice.
    /// </summary>
    private static ActionMode ModeAfterInitialize(WorldStateType worldState, LeadingRole role = null)
    {
        role ??= new LeadingRole();
        // Only the world state differs between tests; the game mode is set beforehand on
        // BattleLogicWorld.Instance.
        role.Initialize(1, 1, default, worldState);
        return AgentTools.GetAgentComponent<ActionCacheComponent>(role).Mode;
    }

    [Fact]
    public void Job01_LoadBindsTheSettingsAndLogsTheStartAndEachHook()
    {
        // The plug-in writes this file when it loads; the expected text has all four settings on,
        // in this order, with "\n" line ends.
        string config = File.ReadAllText(Path.Combine(Host.On, "config", "com.dev.survivallog.fullqueue.cfg"));
        Assert.Equal("[General]\nEnabled = true\nQueueInPrologue = true\nQueueOnExpeditions = true\nScrollQueue = true\n", config);
        const string start = "===== Full Queue 0.4.0 started: on, countdown before the disaster on, expeditions on, queue bar shows every order on";
        // The start line is the first thing the loaded plug-in writes to the console output.
        Assert.StartsWith(Host.Prefix + start, Host.OnLoadOutput);
        string[] lines = Host.FileLog(Host.On, "hooked BaseWebView.HandleMessageEmitted");
        // EndsWith rather than Equal because each file line starts with a time stamp (see Job13).
        Assert.EndsWith(start, lines[0]);
        // Exactly six lines report a hook applied.
        Assert.Equal(6, lines.Count(line => line.Contains(" hooked ")));
    }

    [Fact]
    public void Job02_SwitchedOffLogsTheStartLineAndTheToolkitNoteOnly()
    {
        // The Toolkit note comes before the start line. "off" there reports only the main switch;
        // the other three settings still read on.
        Assert.Equal(
            "[Info:Full Queue] Exiled's Toolkit is not installed, so settings are read once at start. Install Toolkit 0.4.0 or newer to change settings in game without a restart.\n"
            + Host.Prefix + "===== Full Queue 0.4.0 started: off, countdown before the disaster on, expeditions on, queue bar shows every order on\n",
            Host.OffLoadOutput);
        Assert.EndsWith("started: off, countdown before the disaster on, expeditions on, queue bar shows every order on",
            Host.FileLog(Host.Off, "started: off").Last());
    }

    [Fact]
    public void Job03_TheCountdownBeforeTheDisasterQueuesOrders()
    {
        // Main game mode with the expedition world state is what the log calls the countdown
        // before the disaster. The mode starts as Single so the assertion proves the hook turned
        // it into Queue.
        BattleLogicWorld.Instance.GameModeKey = GameMode.MainGame;
        ActionMode mode = ActionMode.Single;
        string[] lines = Host.LogOf(() => mode = ModeAfterInitialize(WorldStateType.WorldState_ExpeditionMode));
        Assert.Equal(ActionMode.Queue, mode);
        Assert.Equal(new[] { Host.Prefix + "countdown before the disaster: new orders now join the queue instead of replacing it" }, lines);
    }

    [Fact]
    public void Job04_ExpeditionsQueueOrdersAndOtherPlacesAreLeftToTheGame()
    {
        // In expedition mode the same role is initialized twice. The first call switches it to
        // Queue; the second finds it already queuing and logs that nothing changed, so the mode
        // stays on the role between calls.
        BattleLogicWorld.Instance.GameModeKey = GameMode.ExpeditionMode;
        LeadingRole role = new LeadingRole();
        string[] lines = Host.LogOf(() =>
        {
            Assert.Equal(ActionMode.Queue, ModeAfterInitialize(WorldStateType.WorldState_Normal, role));
            ModeAfterInitialize(WorldStateType.WorldState_Normal, role);
            // Tutorial mode with the expedition world state is still left to the game, so the game
            // mode is checked before the world state.
            BattleLogicWorld.Instance.GameModeKey = GameMode.TutorialMode;
            Assert.Equal(ActionMode.Single, ModeAfterInitialize(WorldStateType.WorldState_ExpeditionMode));
            BattleLogicWorld.Instance.GameModeKey = GameMode.MainGame;
            Assert.Equal(ActionMode.Single, ModeAfterInitialize(WorldStateType.WorldState_Normal));
        });
        Assert.Equal(new[]
        {
            Host.Prefix + "expedition: new orders now join the queue instead of replacing it",
            Host.Prefix + "expedition: the game already queues orders here, nothing changed",
            Host.Prefix + "tutorial: left to the game",
            Host.Prefix + "home: left to the game",
        }, lines);
    }

    [Fact]
    public void Job05_ASettingChangedInGameAppliesAtOnce()
    {
        // Bind with the mod's own section and key returns the entry the mod reads, so setting
        // Value below is seen as a change made in game.
        ConfigEntry<bool> inPrologue = Host.Mod.Config.Bind("General", "QueueInPrologue", true, null);
        BattleLogicWorld.Instance.GameModeKey = GameMode.MainGame;
        try
        {
            ActionMode mode = ActionMode.Queue;
            string[] lines = Host.LogOf(() =>
            {
                // The change is logged before the next decision and takes effect on it, so this
                // initialize gives Single.
                inPrologue.Value = false;
                mode = ModeAfterInitialize(WorldStateType.WorldState_ExpeditionMode);
            });
            Assert.Equal(ActionMode.Single, mode);
            Assert.Equal(new[]
            {
                Host.Prefix + "queue in the countdown before the disaster off, on expeditions on",
                Host.Prefix + "countdown before the disaster: switched off in the settings, one order at a time as in the game",
            }, lines);
        }
        finally
        {
            // Restored because the plug-in is loaded only once and later tests expect the prologue
            // setting on.
            inPrologue.Value = true;
        }
    }

    [Fact]
    public void Job06_TheQueueBarListsEveryOrderPastTheGamesFive()
    {
        Ac_CoreUI1_UpdateActionList update = new Ac_CoreUI1_UpdateActionList();
        State_Web_CoreUI1 state = new State_Web_CoreUI1();
        state._ActionQueueJson_k__BackingField.Value = "[1,2,3,4,5]";
        foreach (int id in new[] { 1, 2, 3, 4, 5 })
            update._ActionIdList_k__BackingField.Add(id);
        Reducer_Web_CoreUI1.RA_UpdateActionList(update, state);
        // With exactly five ids nothing is past the fifth, so the game's text is left as it was.
        Assert.Equal("[1,2,3,4,5]", state._ActionQueueJson_k__BackingField.Value);

        // This makes seven ids, but the source and parent lists get only six entries.
        update._ActionIdList_k__BackingField.Add(6);
        update._ActionIdList_k__BackingField.Add(99);
        for (int index = 0; index < 6; index++)
        {
            // Index 5 belongs to id 6, so only that entry is marked AI-driven. Its parent is 101 +
            // 5 = 106, which matches Entry(6).
            update._SourceTypeList_k__BackingField.Add(index == 5 ? ActionSourceType.TheProtagonist : ActionSourceType.Player);
            update._ParentIdList_k__BackingField.Add(101 + index);
        }
        Reducer_Web_CoreUI1.RA_UpdateActionList(update, state);
        // Id 99 has no source or parent at index 6 and comes out as a blank slot: empty texts,
        // false flags, parentId 0.
        Assert.Equal("[1,2,3,4,5," + Entry(6, isAuto: true)
            + ",{\"icon\":\"\",\"name\":\"\",\"showIcon\":false,\"isCancellable\":false,\"isAiDriven\":false,\"parentId\":0}]",
            state._ActionQueueJson_k__BackingField.Value);

        // An object rather than a list cannot be extended. It is kept as written, and the two
        // calls together log one line.
        state._ActionQueueJson_k__BackingField.Value = "{\"queue\":[]}";
        string[] lines = Host.LogOf(() =>
        {
            Reducer_Web_CoreUI1.RA_UpdateActionList(update, state);
            Reducer_Web_CoreUI1.RA_UpdateActionList(update, state);
        });
        Assert.Equal("{\"queue\":[]}", state._ActionQueueJson_k__BackingField.Value);
        Assert.Equal(new[] { Host.Prefix + "the game's queue bar text is not a list, left as the game wrote it; the bar shows the first five (reported once)" }, lines);
    }

    [Fact]
    public void Job08_TheCountdownBarShowsTheLeadingRolesQueue()
    {
        Host.NewGame();
        // Two queued orders; the current one is order 1. Its task id 5 is also the key of the 0.5
        // progress set on the effect manager.
        AgentActionSource source = Host.Queue(1, 2);
        source.CurrentAction = new ActionNode { ActionId = 1 };
        source.CurrentTaskBt = 5;
        BattleLogicWorld.Instance._BTEffectManager.SetProgress(5, 0.5f);
        ActionManager manager = new ActionManager();
        string shown = Show + "[" + Entry(1) + "," + Entry(2) + "],"
            + "{\"icon\":\"icons/1.png\",\"name\":\"Chop wood\",\"showIcon\":true,\"isCancellable\":true,\"isAiDriven\":false,\"parentId\":101,"
            + "\"showProgress\":true,\"progressPercent\":0.5,\"progressDurationMs\":60000,\"countText\":\"\"})";
        // The first sync sends the list and the current order with its timed progress.
        Assert.Equal(new[] { shown }, Host.SentOf(() => manager.SyncActionList(source)));
        // Nothing changed since the last sync, so nothing is sent.
        Assert.Empty(Host.SentOf(() => manager.SyncActionList(source)));
        // A source with a different agent id (99) sends nothing.
        Assert.Empty(Host.SentOf(() => manager.SyncActionList(new AgentActionSource { AgentId = 99 })));

        manager.IsUIRefresh = true;
        // While IsUIRefresh is set the bar is cleared. Afterwards the same queue counts as changed
        // again and is sent in full.
        Assert.Equal(new[] { Clear }, Host.SentOf(() => manager.SyncActionList(source)));
        manager.IsUIRefresh = false;
        Assert.Equal(new[] { shown }, Host.SentOf(() => manager.SyncActionList(source)));

        Il2CppSystem.Type hud = Il2CppType.Of<WebUI_CoreUI1>();
        ReduxUISystem.Instance.OpenUI(hud);
        source.ParentList.RemoveAt(1);
        // With the WebUI_CoreUI1 HUD open, the queue changed by removing a parent only sends the
        // clearing call. The HUD is closed again so later tests start without it.
        Assert.Equal(new[] { Clear }, Host.SentOf(() => manager.SyncActionList(source)));
        ReduxUISystem.Instance.CloseUI(hud);
    }

    [Fact]
    public void Job09_TheBigBoxShowsTheStoreCountOfItsOrder()
    {
        Host.NewGame();
        AgentActionSource source = Host.Queue(2, 3);
        ActionManager manager = new ActionManager();
        string[] sent = Host.SentOf(() =>
        {
            // Parent 102 is order 2, the current order of this queue. With 6 of 14 stored, percent
            // is 1 − 6/14 = 8/14 ≈ 0.5714, and countText is "6/14".
            Ac_CoreUI1_QuickStoreProgress.SendAction(102, 6, 14);
            manager.SyncActionList(source);
        });
        Assert.EndsWith("\"showProgress\":true,\"progressPercent\":0.57142854,\"progressDurationMs\":0,\"countText\":\"6/14\"})", sent.Single());
        sent = Host.SentOf(() =>
        {
            // A total of 0 drops the store count, so the bar falls back to no progress.
            Ac_CoreUI1_QuickStoreProgress.SendAction(102, 0, 0);
            manager.SyncActionList(source);
        });
        Assert.EndsWith("\"showProgress\":false,\"progressPercent\":0,\"progressDurationMs\":0,\"countText\":\"\"})", sent.Single());
    }

    [Fact]
    public void Job10_ANewGameStartsWithAnEmptyBarAndNoStoreCounts()
    {
        AgentActionSource source = Host.Queue(2);
        ActionManager manager = new ActionManager();
        Host.SentOf(() =>
        {
            Ac_CoreUI1_QuickStoreProgress.SendAction(102, 1, 4);
            manager.SyncActionList(source);
        });
        // Opening the main-game UI sends an empty list with no current order.
        Assert.Equal(new[] { Show + "[],null)" }, Host.SentOf(() => Ac_CoreUI0_Open.SendAction(GameMode.MainGame)));
        // The count set before the open is gone, so opening a game also clears store counts.
        Assert.Contains("\"countText\":\"\"", Host.SentOf(() => manager.SyncActionList(source)).Single());
    }

    [Fact]
    public void Job11_AClickOnTheCountdownBarCancelsTheOrder()
    {
        var heard = new System.Collections.Generic.List<string>();
        Host.View.MessageEmitted += heard.Add;
        int before = EventDispatcherTools.Received.Count;
        // Every message with the mod's "slmod|fullqueue|cancel|" prefix is kept from the game's
        // listeners, including the ones with 0 or a non-number as parent. Only the game's own JSON
        // reaches them.
        foreach (string message in new[] { "slmod|fullqueue|cancel|103", "slmod|fullqueue|cancel|0", "slmod|fullqueue|cancel|x", "{\"type\":\"game\"}" })
            Host.View.HandleMessageEmitted(message);
        Host.View.MessageEmitted -= heard.Add;
        Assert.Equal(new[] { "{\"type\":\"game\"}" }, heard);
        // No event is dispatched while the message is handled; it waits for a frame.
        Assert.Equal(before, EventDispatcherTools.Received.Count);
        Host.Frame();
        // After one frame there is exactly one event, code 6019 with parent 103. The invalid
        // cancels dispatched nothing.
        Assert.Equal(new[] { ((EnumNotify_Action)6019, 103L) }, EventDispatcherTools.Received.Skip(before));
    }

    [Fact]
    public void Job12_APageThatLostTheScriptGetsItAgainWithTheLastCall()
    {
        Host.NewGame();
        string[] lines = Host.LogOf(() =>
        {
            for (int round = 0; round < 2; round++)
            {
                int before = Host.View.Scripts.Count;
                for (int frames = 0; frames < 400 && !Host.View.Scripts.Skip(before).Any(sent => sent.Script.StartsWith("/*")); frames++)
                {
                    Host.Frame("slfq:off");
                    System.Threading.Thread.Sleep(10);
                }
                string install = Host.View.Scripts.Last().Script;
                Assert.Contains("window.__slfullqueue = true", install);
                // The install script ends by repeating the last bar call. After NewGame that call
                // is an empty list with no current order.
                Assert.EndsWith("\n;" + Show + "[],null)", install);
            }
        });
        // Over both installs the line is logged once.
        Assert.Equal(new[] { Host.Prefix + "page script sent to the web UI" }, lines);
    }

    [Fact]
    public void Job13_TheModsLogStampsEachLineAndWasCutFromALineStart()
    {
        string[] load = Host.FileLog(Host.On, "hooked BaseWebView.HandleMessageEmitted").Take(8).ToArray();
        // Each of the first eight lines starts with a stamp of the form "yyyy-MM-dd HH:mm:ss.fff"
        // and a space.
        Assert.All(load, line => Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \S"), line));
        string[] trimmed = Host.FileLog(Host.Off, "started");
        // 200 KiB of 100-byte lines (99 'x' plus "\n") would be 204800 / 100 = 2048 lines. 2047
        // whole filler lines remain before the start line, so no partial line is left at the cut.
        Assert.Equal(200 * 1024 / 100 - 1, trimmed.Length - 1);
        Assert.All(trimmed.SkipLast(1), line => Assert.Equal(new string('x', 99), line));
    }

    [Fact]
    public void Job14_TheWarmUpRunsWithoutFailing()
    {
        // Gives the warm-up time to finish before the log is searched.
        System.Threading.Thread.Sleep(300);
        Assert.DoesNotContain(Host.FileLog(Host.On, "hooked"), line => line.Contains("warm-up failed"));
    }

    [Fact]
    public void Job15_AHookThatCannotBeAppliedOrThrowsIsReportedOnce()
    {
        // Patching a method the target type lacks returns false instead of throwing, and logs one
        // error that names the method and what the player loses.
        string[] lines = Host.LogOf(() => Assert.False(PatchKit.Patch(new Harmony("tests"), typeof(QueueBarPatch),
            typeof(Reducer_Web_CoreUI1), "RA_Missing", Type.EmptyTypes, "ShowEveryOrder", "hooked", "the bar shows five")));
        Assert.StartsWith("[Error:Full Queue] could not hook Reducer_Web_CoreUI1.RA_Missing, the bar shows five: ", lines.Single());

        Ac_CoreUI1_UpdateActionList update = new Ac_CoreUI1_UpdateActionList();
        for (int id = 1; id <= 6; id++)
            update._ActionIdList_k__BackingField.Add(id);
        State_Web_CoreUI1 closed = new State_Web_CoreUI1();
        // A disposed backing field makes the hooked reducer throw once it has six ids to add.
        closed._ActionQueueJson_k__BackingField.Dispose();
        lines = Host.LogOf(() =>
        {
            Reducer_Web_CoreUI1.RA_UpdateActionList(update, closed);
            Reducer_Web_CoreUI1.RA_UpdateActionList(update, closed);
        });
        Assert.StartsWith(Host.Prefix + "failed adding the orders past the fifth to the queue bar, the bar shows the first five (reported once): System.ObjectDisposedException", lines[0]);
        // The second failing call adds no further Info line, so the failure is reported once.
        Assert.DoesNotContain(lines.Skip(1), line => line.StartsWith("[Info"));
    }
}
