/*
 * Extends the game's queue bar and the character's order mode through two Harmony hooks.
 * QueueBarPatch hooks the reducer for the action-list update. When the update carries orders past
 * the ones the game shows, it reads each extra order's icon, name, auto flag and parent id,
 * keeping texts per config table, and writes the longer list into the state's action queue JSON.
 * QueuePatch hooks the leading role's initialization. It works out the place from the game mode
 * and world state and lets QueueRule decide whether the action cache switches to queue mode. Both
 * catch every exception and hand it to PatchKit.Fail.
 */
using System;
using System.Collections.Generic;
using FullQueue.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using R3;

namespace FullQueue.Adapters
{
    // When more than five actions are queued, the game's queue bar shows five
    // of them. This adds every waiting action to the bar's text instead.
    internal static class QueueBarPatch
    {
        private const string Doing = "adding the orders past the fifth to the queue bar, " +
            "the bar shows the first five";

        internal static readonly string[] Methods =
        {
            nameof(ShowEveryOrder), nameof(UseTablesOf), nameof(ReadPastGameSlots), nameof(TextOf),
        };

        /// <summary>
        /// Parameter types of RA_UpdateActionList, passed to PatchKit.Patch with the method name to
        /// pick the method to hook.
        /// </summary>
        private static readonly Type[] UpdateParameters =
        {
            typeof(Ac_CoreUI1_UpdateActionList), typeof(State_Web_CoreUI1),
        };

        /// <summary>
        /// One shared Blank slot stands for every order whose text cannot be read, so no new object
        /// is made for it.
        /// </summary>
        private static readonly QueueSlot Blank = new QueueSlot.Blank();
        private static readonly ActionTexts Texts = new ActionTexts();
        private static readonly BarTextMemo BarText = new BarTextMemo();
        private static readonly List<QueueSlot> PastGameSlots = new List<QueueSlot>();
        private static readonly object[] TablesRead = new object[2];
        private const int AutoSource = 1;
        private static bool _hasReportedOddText;

        public static bool Apply(Harmony harmony) =>
            PatchKit.Patch(harmony, typeof(QueueBarPatch), typeof(Reducer_Web_CoreUI1),
                "RA_UpdateActionList", UpdateParameters, nameof(ShowEveryOrder),
                "hooked Reducer_Web_CoreUI1.RA_UpdateActionList: the queue bar gets every " +
                    "waiting order",
                "the queue bar shows the first five waiting orders as in the game");

        /// <summary>
        /// Returns early on any missing piece, leaving the game's own JSON untouched, so the bar
        /// then shows what the game wrote.
        /// </summary>
        private static void ShowEveryOrder(Ac_CoreUI1_UpdateActionList ac,
                                           State_Web_CoreUI1 state)
        {
            try
            {
                if (ac == null || state == null) return;
                Il2CppSystem.Collections.Generic.List<int> actions = ac._ActionIdList_k__BackingField;
                // A missing id list counts as zero orders.
                int orderCount = actions != null ? actions.Count : 0;
                if (actions == null || !QueueBar.HasOrdersPastGameSlots(orderCount)) return;

                ReactiveProperty<string> json = state._ActionQueueJson_k__BackingField;
                ConfigManager config = GameSingleton.Existing<ConfigManager>();
                Il2CppSystem.Collections.Generic.Dictionary<int, Config_Action> actionConfigs =
                    config?._Config_Action_Dict;
                // The config may not exist yet, early in loading; then nothing is changed.
                if (json == null || config == null || actionConfigs == null) return;

                // Must run before ReadPastGameSlots, because TextOf answers from the cache that
                // this call may start over for new tables.
                UseTablesOf(config, actionConfigs);
                ReadPastGameSlots(ac, actions, actionConfigs, orderCount);
                // Extend gets the game's JSON and the extra slots; a null result means the text
                // was not a list, and the game's value stays.
                string text = BarText.Extend(json.Value, PastGameSlots);
                // Assigning Value replaces the property's string, so its subscribers get the
                // longer list.
                if (text != null) json.Value = text;
                else ReportOddText();
            }
            catch (Exception ex)
            {
                // The catch keeps a failure here from leaving the hook and reaching the game's
                // reducer.
                PatchKit.Fail(Doing, ex);
            }
        }

        // A config reload regenerates both tables, so the texts read from the
        // old ones are of no use.
        internal static void UseTablesOf(ConfigManager config,
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_Action> actions)
        {
            // The key is built from the action table's pointer and count, the language map's
            // pointer and count, and the language type. A reload or a language switch therefore
            // gives a different key. A missing map counts as 0 and 0, and a missing cache as
            // language -1.
            var cache = config._customCache_k__BackingField;
            var language = cache?._LanguageMap_k__BackingField;
            if (!Texts.Use(new TableKey(
                    actions.Pointer.ToInt64(), actions.Count,
                    language != null ? language.Pointer.ToInt64() : 0,
                    language != null ? language.Count : 0,
                    cache == null ? -1 : (int)cache._LanguageType_k__BackingField))) return;

            TablesRead[0] = actions;
            TablesRead[1] = language;
        }

        private static void ReadPastGameSlots(Ac_CoreUI1_UpdateActionList ac,
            Il2CppSystem.Collections.Generic.List<int> actionIds,
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_Action> actions,
            int orderCount)
        {
            // The five the game shows are read the game's way; this reads the rest.
            var sourceTypes = ac._SourceTypeList_k__BackingField;
            var parentIds = ac._ParentIdList_k__BackingField;
            // The source and parent lists may be shorter than the id list. Each is read only below
            // its own count.
            int auto = sourceTypes != null ? sourceTypes.Count : 0;
            // Example: with 8 orders and 6 parent ids, order 5 gets parentIds[5], while orders 6
            // and 7 get 0.
            int parents = parentIds != null ? parentIds.Count : 0;
            // The static list is reused on every update, so it is cleared first; otherwise slots
            // from the last update would be added twice.
            PastGameSlots.Clear();
            // Starts at index 5, past the five the game fills, and adds one slot per remaining
            // order.
            for (int i = QueueBar.GameSlots; i < orderCount; i++)
            {
                ActionText text = TextOf(actions, actionIds[i]);
                // An order with no readable text still takes a Blank slot, so later orders keep
                // their positions. An order counts as auto only when its source type equals
                // AutoSource.
                PastGameSlots.Add(text == null ? Blank : new QueueSlot.Order(
                    text.Icon, text.Name,
                    i < auto && (int)sourceTypes[i] == AutoSource,
                    i < parents ? parentIds[i] : 0L));
            }
        }

        // Each action's text is read once and kept for the life of the table, so
        // a frame repeated many times a second allocates almost nothing.
        internal static ActionText TextOf(
            Il2CppSystem.Collections.Generic.Dictionary<int, Config_Action> actions, int actionId)
        {
            // Ids of zero or below are not looked up at all.
            if (actionId <= 0) return null;
            if (Texts.TryGet(actionId, out ActionText known)) return known;
            // A missing or null config entry gives null; a missing icon or name becomes an empty
            // string, so the slot still shows.
            ActionText text = actions.TryGetValue(actionId, out Config_Action configuration)
                && configuration != null
                    ? new ActionText(
                        configuration._WebIcon_k__BackingField ?? "",
                        ConstantTextTools.GetLocalText(configuration._Name_k__BackingField) ?? "")
                    : null;
            Texts.Keep(actionId, text);
            return text;
        }

        private static void ReportOddText()
        {
            // The flag is set once and never cleared, so a bar text that stays odd is logged only
            // on the first time.
            if (_hasReportedOddText) return;
            _hasReportedOddText = true;
            PatchKit.Log("the game's queue bar text is not a list, left as the game wrote it; " +
                "the bar shows the first five (reported once)");
        }
    }

    // When the character queues orders is decided by the game state the run is in;
    // outside those states the game keeps one order at a time.
    internal static class QueuePatch
    {
        private const string Doing =
            "letting the character queue orders, the game's one order at a time stays";

        private static readonly Type[] InitializeParameters =
        {
            typeof(int), typeof(int), typeof(UnityEngine.Vector3), typeof(WorldStateType),
        };

        /// <summary>
        /// Both flags start false until UseSettings hands in the loaded settings.
        /// </summary>
        private static QueueSettings _settings = new QueueSettings(false, false);

        public static void Apply(Harmony harmony) =>
            PatchKit.Patch(harmony, typeof(QueuePatch), typeof(LeadingRole),
                "Initialize", InitializeParameters, nameof(OpenQueue),
                "hooked LeadingRole.Initialize: orders queue up where the settings allow",
                "the game keeps one order at a time before the disaster and on expeditions");

        public static void UseSettings(QueueSettings settings) => _settings = settings;

        /// <summary>
        /// Harmony fills __instance with the role being initialized and worldStateType by parameter
        /// name from the hooked method.
        /// </summary>
        private static void OpenQueue(LeadingRole __instance, WorldStateType worldStateType)
        {
            try
            {
                if (__instance == null) return;
                ActionCacheComponent cache =
                    AgentTools.GetAgentComponent<ActionCacheComponent>(__instance);
                // A role without an action cache has no mode to change.
                if (cache == null) return;

                // The world mode is null when there is no battle world or its mode is not one of
                // the three known ones.
                Place place = Places.Classify(
                    ReadWorldMode(),
                    worldStateType == WorldStateType.WorldState_ExpeditionMode);
                // Only OpenQueue changes the cache; every other outcome leaves the game's mode as
                // it is and is only logged.
                QueueChange change = QueueRule.Decide(
                    _settings, place, cache.Mode == ActionMode.Queue);
                if (change == QueueChange.OpenQueue) cache.Mode = ActionMode.Queue;
                // Logs on every initialization, whatever the outcome.
                PatchKit.Log(Describe(place, change));
            }
            catch (Exception ex)
            {
                PatchKit.Fail(Doing, ex);
            }
        }

        private static WorldMode? ReadWorldMode()
        {
            GameMode? mode = GameSingleton.Existing<BattleLogicWorld>()?.GameModeKey;
            if (mode == null) return null;
            switch (mode.Value)
            {
                case GameMode.MainGame: return WorldMode.Normal;
                case GameMode.TutorialMode: return WorldMode.Tutorial;
                case GameMode.ExpeditionMode: return WorldMode.Expedition;
                default: return null;
            }
        }

        /// <summary>
        /// Any place not listed, Home included, reads as home.
        /// </summary>
        private static string Describe(Place place, QueueChange change)
        {
            string where;
            switch (place)
            {
                case Place.Prologue: where = "countdown before the disaster"; break;
                case Place.Expedition: where = "expedition"; break;
                case Place.Tutorial: where = "tutorial"; break;
                case Place.Unknown: where = "could not tell what kind of game this is"; break;
                default: where = "home"; break;
            }
            switch (change)
            {
                case QueueChange.OpenQueue:
                    return where + ": new orders now join the queue instead of replacing it";
                case QueueChange.AlreadyQueuing:
                    return where + ": the game already queues orders here, nothing changed";
                case QueueChange.SwitchedOff:
                    return where + ": switched off in the settings, one order at a time as in the game";
                default:
                    return where + ": left to the game";
            }
        }
    }
}
