/*
 * Reads the player's order queue each time the game's ActionManager.SyncActionList returns, and
 * turns it into a script for the countdown page. Apply must run first. FindFields sets the native
 * field offsets that SyncQueue reads with raw pointers. SyncQueue checks the own agent's state
 * against the last stamp shown. ShowQueue builds a slot for each order from the config tables.
 * Send then leaves the script in _pending, where the page keeper takes it through TakePending.
 * NewCountdown and KeepStoreCount reset the state and feed it store counts. Cancel clicks are
 * caught by TakeOurMessage on any thread and drained by CancelClicked on the game thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FullQueue.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Vuplex.WebView.Internal;

namespace FullQueue.Adapters;

/// <summary>
/// Shows the queue on the countdown screen. The game opens the web page there but never
/// sends it the queue, so the queue never appears.
///
/// The orders are read when the game's sync method returns. Parameter names change between
/// game versions, so the parameters are matched by position, not by name.
///
/// An order is cancelled from the page: its click message is caught at the web view's
/// message join, kept from the game's screen, and re-sent as the game's cancel notification.
///
/// Runs on the game's main thread. The page-is-on-top check and the tables use the game's
/// own systems, found with GameSingleton, which never creates an instance.
/// </summary>
internal static class CountdownBar
{
    /// <summary>
    /// This is the key that PatchKit.Fail uses to log a failure once, so SyncQueue, NewCountdown
    /// and KeepStoreCount share one report.
    /// </summary>
    private const string Doing = "showing the queue on the countdown screen, the countdown shows no queue as in the game";
    /// <summary>
    /// A slot whose source type equals this value gets true as the third argument of
    /// QueueSlot.Order.
    /// </summary>
    private const int AutoSource = 1;

    /// <summary>The hook methods here that are looked up by name.</summary>
    internal static readonly string[] Methods =
    {
        "SyncQueue",
        "TakePending",
        "CancelClicked",
        "KeepStoreCount",
    };

    /// <summary>
    /// AccessTools picks the overload by this type list alone, so the game's parameter names never
    /// matter here.
    /// </summary>
    private static readonly Type[] SyncParameters =
    {
        typeof(AgentActionSource),
    };

    private static readonly Type[] OpenParameters =
    {
        typeof(GameMode),
    };

    private static readonly Type[] StoreCountParameters =
    {
        typeof(long),
        typeof(int),
        typeof(int),
    };

    /// <summary>
    /// Counts are kept across syncs and cleared only when a new game opens. Their Version is part
    /// of the queue stamp, so a new count sends the screen again.
    /// </summary>
    private static readonly StoreCounts Counts = new();
    private static readonly QueueSlot Blank = new QueueSlot.Blank();
    /// <summary>
    /// Holds what was last sent. Forget makes the next sync send again, even when nothing changed.
    /// </summary>
    private static readonly CountdownQueue Shown = new();

    /// <summary>
    /// These are managed copies of the native lists, cleared and refilled on every read so each
    /// sync reuses them.
    /// </summary>
    private static readonly List<int> ActionIds = new();
    private static readonly List<long> ParentIds = new();
    private static readonly List<int> Sources = new();
    private static readonly List<QueueSlot> Slots = new();

    // Messages the page sent, queued by a Harmony prefix of the web view's message join
    // and drained on the game thread by CancelClicked.
    private static readonly ConcurrentQueue<string> Messages = new();

    /// <summary>
    /// LastCall is non-null while a queue is shown. Drop runs only then, so the clear script is
    /// queued once, not on every sync.
    /// </summary>
    internal static string LastCall { get; private set; }

    public static bool Apply(Harmony harmony)
    {
        // The offsets are found before any hook is applied. If one is missing, no hook is
        // installed, so the raw reads never run with an offset of zero.
        try
        {
            FindFields();
        }
        catch (Exception ex)
        {
            PatchKit.Log("could not find the queue's fields, the countdown screen shows no queue as in the game: " + ex.Message);
            return false;
        }

        // The sync method runs more than once on a change but the sends are deduplicated.
        var hooked = PatchKit.Patch(harmony, typeof(CountdownBar), typeof(ActionManager),
            nameof(ActionManager.SyncActionList), SyncParameters, nameof(SyncQueue),
            "hooked ActionManager.SyncActionList: the countdown screen shows the queue",
            "the countdown screen shows no queue as in the game");
        // The other hooks only serve the queue display, so they are skipped when the sync hook
        // fails.
        if (!hooked)
        {
            return false;
        }

        // Without this the shown list is the one the last game ended with until the first
        // order comes back.
        PatchKit.Patch(harmony, typeof(CountdownBar), typeof(Ac_CoreUI0_Open),
            nameof(Ac_CoreUI0_Open.SendAction), OpenParameters, nameof(NewCountdown),
            "hooked Ac_CoreUI0_Open.SendAction: a new game starts with an empty countdown queue",
            "a new game can show the last game's countdown queue until its first order");

        // The game sends the store count of the order being made; it is kept to show it.
        PatchKit.Patch(harmony, typeof(CountdownBar), typeof(Ac_CoreUI1_QuickStoreProgress),
            nameof(Ac_CoreUI1_QuickStoreProgress.SendAction), StoreCountParameters, nameof(KeepStoreCount),
            "hooked Ac_CoreUI1_QuickStoreProgress.SendAction: the countdown's big box shows the store count",
            "the countdown's big box shows no store count");

        // Everything the page sends comes through the web view's notification join.
        try
        {
            // This hook is optional. If it fails, the queue is still shown and Apply still returns
            // true, but clicks reach the game's screen as before.
            harmony.Patch(
                AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted", new[] { typeof(string) }),
                prefix: new HarmonyMethod(typeof(CountdownBar), nameof(TakeOurMessage)));
            PatchKit.Log("hooked BaseWebView.HandleMessageEmitted: a click on the countdown queue cancels the order");
        }
        catch (Exception ex)
        {
            PatchKit.Log("could not hook BaseWebView.HandleMessageEmitted, a click on the countdown queue does nothing: " + ex.Message);
        }

        return true;
    }

    /// <summary>
    /// Called every frame on the game thread. Each cancel click the page sent is re-sent
    /// as the game's notification for its key.
    /// </summary>
    internal static void CancelClicked()
    {
        // The queue is drained fully every frame. Messages that CountdownPage cannot read as a
        // cancel are dropped.
        while (Messages.TryDequeue(out var message))
        {
            if (CountdownPage.TryReadCancel(message, out var parentId))
            {
                EventDispatcherTools.NotifyGlobal((EnumNotify_Action)6019, parentId);
            }
        }
    }

    /// <summary>
    /// Prefix of BaseWebView.HandleMessageEmitted: false withholds our messages from the
    /// message join so the game's screen never sees them.
    /// </summary>
    private static bool TakeOurMessage(string serializedMessage)
    {
        // Returning true lets the original method run, so the game's own messages pass through
        // untouched.
        if (!CountdownPage.IsOurs(serializedMessage))
        {
            return true;
        }

        Messages.Enqueue(serializedMessage);
        return false;
    }

    /// <summary>
    /// Takes a queued script for the web UI: the countdown layout or the clear call. False
    /// when there is nothing to send; a script is taken once.
    /// </summary>
    internal static bool TakePending(out string call)
    {
        // Null and empty both mean nothing is waiting. Send overwrites _pending, so if two scripts
        // are queued before a take, only the later one is sent.
        call = _pending ?? "";
        _pending = null;
        return call.Length > 0;
    }

    /// <summary>
    /// The id is read once from LeadingRoleId and then kept. Drop and NewCountdown reset it, so the
    /// next game reads it again.
    /// </summary>
    private static long _playerId;        // 0 until known
    private static string _pending;      // set on the game thread, taken by the page keeper

    // Field offsets, found once by name since they vary between game versions.
    private static int _uiRefreshAt;
    private static int _agentIdAt;
    private static int _currentParentAt;
    private static int _currentActionAt;
    private static int _currentTaskAt;
    private static int _parentListAt;
    private static int _listSizeAt;
    private static int _listVersionAt;

    /// <summary>
    /// The type is filled on first use in ShowQueue and reused after that.
    /// </summary>
    private static Il2CppSystem.Type _hudPage;

    /// <summary>
    /// The native objects are read directly, so the offsets are looked up in the class
    /// layouts instead of being hard-coded.
    /// </summary>
    private static void FindFields()
    {
        // The names are the backing fields of the auto-properties. The offsets are added to the
        // object pointer in SyncQueue.
        _uiRefreshAt = OffsetOf(Il2CppClassPointerStore<ActionManager>.NativeClassPtr, "<IsUIRefresh>k__BackingField");
        _agentIdAt = OffsetOf(Il2CppClassPointerStore<AgentActionSource>.NativeClassPtr, "<AgentId>k__BackingField");
        _currentParentAt = OffsetOf(Il2CppClassPointerStore<AgentActionSource>.NativeClassPtr, "<CurrentParent>k__BackingField");
        _currentActionAt = OffsetOf(Il2CppClassPointerStore<AgentActionSource>.NativeClassPtr, "<CurrentAction>k__BackingField");
        _currentTaskAt = OffsetOf(Il2CppClassPointerStore<AgentActionSource>.NativeClassPtr, "<CurrentTaskBt>k__BackingField");
        _parentListAt = OffsetOf(Il2CppClassPointerStore<AgentActionSource>.NativeClassPtr, "<ParentList>k__BackingField");
        // SyncQueue applies these List<long> offsets to the ParentList object it reads.
        _listSizeAt = OffsetOf(Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.List<long>>.NativeClassPtr, "_size");
        _listVersionAt = OffsetOf(Il2CppClassPointerStore<Il2CppSystem.Collections.Generic.List<long>>.NativeClassPtr, "_version");
    }

    private static int OffsetOf(IntPtr declaringClass, string name)
    {
        // A missing class or a missing field both give offset 0.
        var field = declaringClass == IntPtr.Zero ? IntPtr.Zero : Il2CppInterop.Runtime.IL2CPP.GetIl2CppField(declaringClass, name);
        var at = (int)(field == IntPtr.Zero ? 0u : Il2CppInterop.Runtime.IL2CPP.il2cpp_field_get_offset(field));
        // An instance field sits after the object header, so an offset of zero or less means the
        // field was not found. The throw makes Apply return false.
        if (at <= 0)
        {
            throw new MissingFieldException(nameof(CountdownBar), name);
        }

        return at;
    }

    /// <summary>
    /// Postfix of the game's sync method. Only the own player's queue is shown, and only
    /// when its stamp has moved since the last one shown.
    /// </summary>
    private static unsafe void SyncQueue(ActionManager __instance, AgentActionSource agentActionSource)
    {
        try
        {
            // Without a manager and a source there is nothing to read or show.
            if (__instance == null || agentActionSource == null)
            {
                return;
            }

            // This is the IsUIRefresh flag, read as one byte. While it is set, a queue that is
            // shown is cleared once, and nothing new is shown.
            if (*(byte*)((nint)__instance.Pointer + _uiRefreshAt) != 0)
            {
                if (LastCall != null)
                {
                    Drop();
                }

                return;
            }

            var data = (byte*)agentActionSource.Pointer;
            // If the world or its agent manager is missing, the id stays 0 and the sync is
            // skipped. The lookup is then tried again on the next sync.
            _playerId = _playerId > 0 ? _playerId : GameSingleton.Existing<BattleLogicWorld>()?._AgentManager?.LeadingRoleId ?? 0;
            // Only the own agent's queue is shown. Other agents' syncs return here.
            if (_playerId <= 0 || *(long*)(data + _agentIdAt) != _playerId)
            {
                return;
            }

            // The ParentList pointer can be null. The stamp then uses zeros for the list's
            // pointer, version and size.
            var parentList = *(nint**)(data + _parentListAt);
            // Any change in the list object, its version or size, the current parent or action
            // pointer, the current task, or the store counts' version moves the stamp. For
            // example, adding one order raises both the version and the size.
            var stamp = parentList != null
                ? new QueueStamp((long)parentList, *(int*)((nint)parentList + _listVersionAt),
                    *(int*)((nint)parentList + _listSizeAt), (long)*(nint*)(data + _currentParentAt),
                    (long)*(nint*)(data + _currentActionAt), *(long*)(data + _currentTaskAt), Counts.Version)
                : new QueueStamp(0, 0, 0, (long)*(nint*)(data + _currentParentAt),
                    (long)*(nint*)(data + _currentActionAt), *(long*)(data + _currentTaskAt), Counts.Version);

            // An unchanged stamp means the last send still matches, so nothing is queued.
            if (!Shown.HasMoved(stamp))
            {
                return;
            }

            ShowQueue(agentActionSource);
        }
        catch (Exception ex)
        {
            // Forgetting here makes the next sync try again, instead of treating the failed stamp
            // as shown.
            Shown.Forget();
            PatchKit.Fail(Doing, ex);
        }
    }

    /// <summary>
    /// Shows the queue while the HUD page is not on top, or clears what was shown while it is.
    /// </summary>
    private static void ShowQueue(AgentActionSource source)
    {
        var ui = GameSingleton.Existing<ReduxUISystem>();
        // While the HUD page is on top, the countdown is cleared rather than filled.
        if (ui == null || ui.IsUIActive(_hudPage ??= Il2CppType.Of<WebUI_CoreUI1>()))
        {
            if (LastCall != null)
            {
                Drop();
            }

            return;
        }

        // The native lists are copied first, so the loop below indexes managed lists only.
        Read(source.ActionIdList, source.ParentIdList, source.SourceTypeList);

        var config = GameSingleton.Existing<ConfigManager>();
        var actions = config?._Config_Action_Dict;
        if (config == null || actions == null)
        {
            Shown.Forget();   // retry once the tables are there
            return;
        }

        // The tables are handed to QueueBarPatch before TextOf is called on them.
        QueueBarPatch.UseTablesOf(config, actions);
        var current = CurrentOf(source, actions);

        // When Take returns false, nothing is built or sent.
        if (!Shown.Take(ActionIds, ParentIds, Sources, current))
        {
            return;
        }

        Slots.Clear();
        // An action with no text gets Blank, so slot positions stay in step with ParentIds.
        // Missing Sources or ParentIds entries count as not automatic and as parent 0, since the
        // three lists can differ in length.
        for (var i = 0; i < ActionIds.Count; i++)
        {
            var text = QueueBarPatch.TextOf(actions, ActionIds[i]);
            Slots.Add(text == null ? Blank : new QueueSlot.Order(
                text.Icon,
                text.Name,
                i < Sources.Count && Sources[i] == AutoSource,
                i < ParentIds.Count ? ParentIds[i] : 0));
        }

        // If Extend returns null, an empty list is sent.
        Send(QueueBar.Extend(CountdownPage.EmptyQueue, Slots) ?? CountdownPage.EmptyQueue, QueueBar.CurrentText(current));
    }

    /// <summary>
    /// The order being made: its parent's line with its progress.
    /// </summary>
    private static CurrentOrder CurrentOf(AgentActionSource source, Il2CppSystem.Collections.Generic.Dictionary<int, Config_Action> actions)
    {
        var parent = source.CurrentParent;
        // With no current parent, or an ActionId of 0 or less, there is no current order.
        if (parent == null || parent.ActionId <= 0)
        {
            return null;
        }

        var text = QueueBarPatch.TextOf(actions, parent.ActionId);
        if (text == null)
        {
            return null;
        }

        // An action missing from the table counts as not a stop, with a During of 0.
        var hasOrder = actions.TryGetValue(parent.ActionId, out var order) && order != null;
        var isStop = hasOrder && order._IsStop_k__BackingField;
        // The parent's ListId is the key that Counts.Of looks up. It matches the first argument
        // KeepStoreCount stores.
        var progress = ProgressOf(source, parent.ActionId, parent.ListId, hasOrder ? order._During_k__BackingField : 0);
        return new CurrentOrder(text.Icon, text.Name, isStop, parent.SourceType == ActionSourceType.TheProtagonist,
            parent.ListId, progress);
    }

    private static OrderProgress ProgressOf(AgentActionSource source, int actionId, long parentId, float during)
    {
        var store = Counts.Of(parentId);
        // Without a store count, and with the table's During at 100 or below, no progress is
        // shown.
        if (store == null && during <= OrderProgress.ShortestTimed)
        {
            return OrderProgress.None;
        }

        var action = source.CurrentAction;
        var isActionOfOrder = action != null && action.ActionId == actionId;
        var task = source.CurrentTaskBt;
        // The BT effect progress is used only when there is no store count, the current action is
        // this order and a task is running. Otherwise, or when the world or manager is missing,
        // the fraction is 1.
        var fraction = store == null
            && isActionOfOrder && task > 0
                ? GameSingleton.Existing<BattleLogicWorld>()?._BTEffectManager?.GetProgress(task) ?? 1
                : 1f;
        // Minutes are converted only when there is no store count and the current action is this
        // order. Otherwise they stay 0.
        var minutes = store == null && isActionOfOrder ? Toolset.GetGameTime_Float(during) : 0;
        return OrderProgress.Of(store, during, isActionOfOrder, fraction, minutes);
    }

    /// <summary>
    /// Nothing to show: forget everything here and tell the page to clear it, or the screen
    /// keeps the last queue. The script is queued for the page keeper, not sent directly.
    /// </summary>
    private static void Drop()
    {
        Shown.Forget();
        _playerId = 0;
        // Both arguments are the script text null, which is the clear call for the page.
        _pending = CountdownPage.ShowCall(CountdownPage.NoQueue, CountdownPage.NoQueue);
        // Clearing LastCall keeps later syncs from queuing the clear again.
        LastCall = null;
    }

    private static void Read(
        Il2CppSystem.Collections.Generic.List<int> actionIds,
        Il2CppSystem.Collections.Generic.List<long> parentIds,
        Il2CppSystem.Collections.Generic.List<ActionSourceType> sources)
    {
        ActionIds.Clear();
        ParentIds.Clear();
        Sources.Clear();

        // A null native list reads as empty.
        var actions = actionIds != null ? actionIds.Count : 0;
        var parents = parentIds != null ? parentIds.Count : 0;
        var kinds = sources != null ? sources.Count : 0;

        for (var i = 0; i < actions; i++)
        {
            ActionIds.Add(actionIds[i]);
        }

        for (var i = 0; i < parents; i++)
        {
            ParentIds.Add(parentIds[i]);
        }

        for (var i = 0; i < kinds; i++)
        {
            Sources.Add((int)sources[i]);
        }
    }

    /// <summary>
    /// A new game starts with an empty queue and no store counts from the last one.
    /// </summary>
    private static void NewCountdown()
    {
        try
        {
            // The stamp, the counts and the player id are all reset before the empty list is
            // queued. Send also sets LastCall, so a later hidden page still clears it.
            Shown.Forget();
            Counts.Clear();
            _playerId = 0;
            Send(CountdownPage.EmptyQueue);
        }
        catch (Exception ex)
        {
            PatchKit.Fail(Doing, ex);
        }
    }

    /// <summary>
    /// The screen's message: the store count of the order being made.
    /// </summary>
    private static void KeepStoreCount(long __0, int __1, int __2)
    {
        try
        {
            // Harmony passes the arguments by position. Only the first one's use is visible here:
            // it is the key that ProgressOf later looks up with the current parent's ListId.
            Counts.Set(__0, __1, __2);
        }
        catch (Exception ex)
        {
            PatchKit.Fail(Doing, ex);
        }
    }

    /// <summary>
    /// Queues a script for the web UI from the game thread: the page keeper sends it.
    /// </summary>
    private static void Send(string queueText, string currentText = CountdownPage.NoQueue)
    {
        // The same script becomes both the pending send and LastCall. A non-null LastCall marks
        // that something is shown.
        var call = CountdownPage.ShowCall(queueText, currentText);
        LastCall = call;
        _pending = call;
    }
}
