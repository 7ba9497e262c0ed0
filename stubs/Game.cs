/*
 * Stand-in for the game, which is not rebuilt here: only the systems, tables, agents, UI actions and
 * reducers that the plug-in reads or hooks, holding what the host's part puts in them. Every method a
 * hook patches is kept from inlining, and keeps the parameter names the hooks bind by.
 */
using System.Runtime.CompilerServices;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using R3;
using UnityEngine;
using Vuplex.WebView;
using Vuplex.WebView.Internal;

namespace GameCore.HotUpdate
{
    /// <summary>A game system, made on first use of Instance.</summary>
    public abstract class BaseSingleton<T> where T : BaseSingleton<T>, new()
    {
        private static T _instance;

        public static bool IsInstanceCreated => _instance != null;

        public static T Instance => _instance ??= new T();
    }

    public enum GameMode
    {
        MainGame,
        TutorialMode,
        ExpeditionMode,
    }

    public enum LanguageType
    {
    }

    /// <summary>The game's config tables, filled by the host's part.</summary>
    public sealed class ConfigManager : BaseSingleton<ConfigManager>
    {
        public Dictionary<int, Config_Action> _Config_Action_Dict = new();
        public CustomCache _customCache_k__BackingField = new();
    }

    public sealed class CustomCache
    {
        public Dictionary<string, string> _LanguageMap_k__BackingField = new();
        public LanguageType _LanguageType_k__BackingField;
    }

    /// <summary>One row of the action table.</summary>
    public sealed class Config_Action
    {
        public string _WebIcon_k__BackingField;
        public string _Name_k__BackingField;
        public bool _IsStop_k__BackingField;
        public float _During_k__BackingField;
    }

    public static class ConstantTextTools
    {
        /// <summary>The text of a name key in the current language, null when it has none.</summary>
        public static string GetLocalText(string key)
        {
            Dictionary<string, string> texts = ConfigManager.IsInstanceCreated
                ? ConfigManager.Instance._customCache_k__BackingField?._LanguageMap_k__BackingField
                : null;
            return key != null && texts != null && texts.TryGetValue(key, out string text) ? text : null;
        }
    }

    public static class Toolset
    {
        /// <summary>Real seconds that one game minute lasts here.</summary>
        public const float SecondsPerGameMinute = 1f;

        public static float GetGameTime_Float(float gameMinutes) => gameMinutes * SecondsPerGameMinute;
    }

    public enum EnumNotify_Action
    {
    }

    public static class EventDispatcherTools
    {
        /// <summary>Every notification the game received, in order.</summary>
        public static System.Collections.Generic.List<(EnumNotify_Action Kind, long Key)> Received { get; } = new();

        public static void NotifyGlobal(EnumNotify_Action kind, long key) => Received.Add((kind, key));
    }
}

namespace GameCore.HotUpdate.Battle.Logic
{
    public enum WorldStateType
    {
        WorldState_Normal,
        WorldState_ExpeditionMode,
    }

    public enum ActionMode
    {
        /// <summary>The game's one order at a time: a new order replaces those waiting.</summary>
        Single,
        Queue,
    }

    public enum ActionSourceType
    {
        Player,
        /// <summary>Set by the colony AI.</summary>
        TheProtagonist = 1,
    }

    public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
    {
        public GameMode GameModeKey { get; set; }
        public AgentManager _AgentManager = new();
        public BTEffectManager _BTEffectManager = new();
    }

    public sealed class AgentManager
    {
        public long LeadingRoleId { get; set; }
    }

    /// <summary>Runs the behaviour-tree tasks; the host's part says how far each one is.</summary>
    public sealed class BTEffectManager
    {
        private readonly System.Collections.Generic.Dictionary<long, float> _left = new();

        public void SetProgress(long task, float left) => _left[task] = left;

        /// <summary>The share of a running task still to do; none for a task that is not running.</summary>
        public float GetProgress(long task) => _left.TryGetValue(task, out float left) ? left : 0f;
    }

    public abstract class Agent
    {
        internal readonly System.Collections.Generic.Dictionary<System.Type, object> Components = new();
    }

    public static class AgentTools
    {
        public static T GetAgentComponent<T>(Agent agent) where T : class =>
            agent.Components.TryGetValue(typeof(T), out object component) ? (T)component : null;
    }

    public sealed class ActionCacheComponent
    {
        public ActionMode Mode { get; set; } = ActionMode.Single;
    }

    public sealed class LeadingRole : Agent
    {
        /// <summary>Gives the role its order cache, kept when the role is initialized again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(int id, int configId, Vector3 position, WorldStateType worldStateType)
        {
            Components.TryAdd(typeof(ActionCacheComponent), new ActionCacheComponent());
        }
    }

    public sealed class ActionManager : Il2CppObjectBase
    {
        static ActionManager() => IL2CPP.RegisterClass(typeof(ActionManager), "<IsUIRefresh>k__BackingField");

        public bool IsUIRefresh
        {
            get => Field<bool>("<IsUIRefresh>k__BackingField");
            set => Field<bool>("<IsUIRefresh>k__BackingField") = value;
        }

        /// <summary>Hands an agent's queue to the UI; the hook reads it when this returns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncActionList(AgentActionSource agentActionSource)
        {
        }
    }

    /// <summary>An agent's queue: the lists the UI shows and the order being made.</summary>
    public sealed class AgentActionSource : Il2CppObjectBase
    {
        private ActionParent _currentParent;
        private ActionNode _currentAction;
        private List<long> _parentList;

        static AgentActionSource() => IL2CPP.RegisterClass(typeof(AgentActionSource), "<AgentId>k__BackingField",
            "<CurrentParent>k__BackingField", "<CurrentAction>k__BackingField", "<CurrentTaskBt>k__BackingField",
            "<ParentList>k__BackingField");

        public List<int> ActionIdList { get; } = new();
        public List<long> ParentIdList { get; } = new();
        public List<ActionSourceType> SourceTypeList { get; } = new();

        public long AgentId
        {
            get => Field<long>("<AgentId>k__BackingField");
            set => Field<long>("<AgentId>k__BackingField") = value;
        }

        public long CurrentTaskBt
        {
            get => Field<long>("<CurrentTaskBt>k__BackingField");
            set => Field<long>("<CurrentTaskBt>k__BackingField") = value;
        }

        public ActionParent CurrentParent
        {
            get => _currentParent;
            set => Field<System.IntPtr>("<CurrentParent>k__BackingField") = (_currentParent = value)?.Pointer ?? default;
        }

        public ActionNode CurrentAction
        {
            get => _currentAction;
            set => Field<System.IntPtr>("<CurrentAction>k__BackingField") = (_currentAction = value)?.Pointer ?? default;
        }

        public List<long> ParentList
        {
            get => _parentList;
            set => Field<System.IntPtr>("<ParentList>k__BackingField") = (_parentList = value)?.Pointer ?? default;
        }
    }

    /// <summary>A queued order as the player gave it.</summary>
    public sealed class ActionParent : Il2CppObjectBase
    {
        public int ActionId { get; set; }
        public long ListId { get; set; }
        public ActionSourceType SourceType { get; set; }
    }

    /// <summary>The step of an order being done now.</summary>
    public sealed class ActionNode : Il2CppObjectBase
    {
        public int ActionId { get; set; }
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    /// <summary>The HUD page.</summary>
    public sealed class WebUI_CoreUI1
    {
    }

    public sealed class Ac_CoreUI1_UpdateActionList
    {
        public List<int> _ActionIdList_k__BackingField = new();
        public List<ActionSourceType> _SourceTypeList_k__BackingField = new();
        public List<long> _ParentIdList_k__BackingField = new();
    }

    public sealed class State_Web_CoreUI1
    {
        /// <summary>The HUD queue bar's text, as the game writes it.</summary>
        public ReactiveProperty<string> _ActionQueueJson_k__BackingField = new("[]");
    }

    public static class Reducer_Web_CoreUI1
    {
        /// <summary>The HUD's reducer: the game's own text is already in the state here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RA_UpdateActionList(Ac_CoreUI1_UpdateActionList ac, State_Web_CoreUI1 state)
        {
        }
    }

    public static class Ac_CoreUI0_Open
    {
        /// <summary>Opens the first page of a new game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction(GameMode mode)
        {
        }
    }

    public static class Ac_CoreUI1_QuickStoreProgress
    {
        /// <summary>How many things of a store's order are placed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SendAction(long parentId, int placed, int total)
        {
        }
    }

    public sealed class WebUILayer
    {
        public CanvasWebViewPrefab canvasWebViewPrefab = new() { WebView = new BaseWebView() };
    }

    /// <summary>The game's web UI: its pages, the top one active, and the web view that shows them.</summary>
    public sealed class ReduxUISystem : BaseSingleton<ReduxUISystem>
    {
        private readonly System.Collections.Generic.List<Il2CppSystem.Type> _pages = new();
        private readonly WebUILayer _layer = new();

        public void OpenUI(Il2CppSystem.Type page) => _pages.Add(page);

        public void CloseUI(Il2CppSystem.Type page) => _pages.Remove(page);

        public bool IsUIActive(Il2CppSystem.Type page) => _pages.Count > 0 && _pages[^1] == page;

        public WebUILayer GetWebUILayer() => _layer;
    }
}
