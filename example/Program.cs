/*
 * The host's part, as BepInEx and the game play it: in a game folder beside this program, loads Full
 * Queue through the chainloader, makes the game's calls once, runs Unity's frames until the page
 * script was probed and answered, then prints what the game and the web view received and the mod's
 * own log file.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FullQueue;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;
using Vuplex.WebView.Internal;

string game = Path.Combine(AppContext.BaseDirectory, "game");
if (Directory.Exists(game)) Directory.Delete(game, true);
Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
IL2CPPChainloader.Instance.Load<Plugin>();
// The game's web UI is up, with no page open.
BaseWebView view = (BaseWebView)ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView;

// The game's tables: seven actions, each with its icon and its name's text.
string[] names = { "Chop wood", "Carry water", "Build a bed", "Cook", "Farm", "Hunt", "Sleep" };
ConfigManager config = ConfigManager.Instance;
for (int id = 1; id <= names.Length; id++)
{
    config._Config_Action_Dict.Add(id, new Config_Action
    {
        _WebIcon_k__BackingField = $"icons/{id}.png", _Name_k__BackingField = $"action_{id}", _IsStop_k__BackingField = true,
    });
    config._customCache_k__BackingField._LanguageMap_k__BackingField.Add($"action_{id}", names[id - 1]);
}

const long leadingRoleId = 7;
BattleLogicWorld world = BattleLogicWorld.Instance;
world.GameModeKey = GameMode.MainGame;
world._AgentManager.LeadingRoleId = leadingRoleId;

// The countdown before the disaster starts: the leading role is initialized and a new game opens.
LeadingRole role = new LeadingRole();
role.Initialize((int)leadingRoleId, 1, default, WorldStateType.WorldState_ExpeditionMode);
Console.WriteLine("leading role's order mode: " + AgentTools.GetAgentComponent<ActionCacheComponent>(role).Mode);
Ac_CoreUI0_Open.SendAction(GameMode.MainGame);
MonoBehaviour.RunFrame();

// Seven orders queued and synced for the leading role, the first being made with a store count.
AgentActionSource source = new AgentActionSource { AgentId = leadingRoleId, ParentList = new() };
Ac_CoreUI1_UpdateActionList update = new Ac_CoreUI1_UpdateActionList();
for (int id = 1; id <= names.Length; id++)
{
    source.ActionIdList.Add(id);
    source.ParentIdList.Add(100 + id);
    source.SourceTypeList.Add(ActionSourceType.Player);
    source.ParentList.Add(100 + id);
    update._ActionIdList_k__BackingField.Add(id);
    update._ParentIdList_k__BackingField.Add(100 + id);
    update._SourceTypeList_k__BackingField.Add(ActionSourceType.Player);
}
source.CurrentParent = new ActionParent { ActionId = 1, ListId = 101 };
Ac_CoreUI1_QuickStoreProgress.SendAction(101, 6, 14);
new ActionManager().SyncActionList(source);
MonoBehaviour.RunFrame();

// The HUD's queue bar: the game writes its first five entries, the mod adds the rest.
State_Web_CoreUI1 hud = new State_Web_CoreUI1();
string entries = string.Join(",", Array.ConvertAll(new[] { 1, 2, 3, 4, 5 }, id =>
    $"{{\"icon\":\"icons/{id}.png\",\"name\":\"{names[id - 1]}\",\"showIcon\":true,\"isCancellable\":true,\"isAiDriven\":false,\"parentId\":{100 + id}}}"));
hud._ActionQueueJson_k__BackingField.Value = "[" + entries + "]";
Reducer_Web_CoreUI1.RA_UpdateActionList(update, hud);

// The page posts a cancel click and one of the game's own messages.
view.MessageEmitted += message => Console.WriteLine("the game's screen got: " + message);
view.HandleMessageEmitted("slmod|fullqueue|cancel|103");
view.HandleMessageEmitted("{\"type\":\"game\"}");

// Frames for two seconds; the page answers each probe, the first time as a page that lost the script.
int answered = 0;
string reply = "slfq:off";
for (long end = Environment.TickCount64 + 2000; Environment.TickCount64 < end; Thread.Sleep(16))
{
    MonoBehaviour.RunFrame();
    for (; answered < view.Scripts.Count; answered++)
    {
        if (view.Scripts[answered].Callback == null) continue;
        view.Scripts[answered].Callback.Invoke(reply);
        reply = "slfq:on";
    }
}

Console.WriteLine("\nthe HUD's queue bar text: " + hud._ActionQueueJson_k__BackingField.Value);
Console.WriteLine("\nthe game received:");
foreach ((EnumNotify_Action kind, long key) in EventDispatcherTools.Received)
{
    Console.WriteLine($"  notification {(int)kind} for order {key}");
}

Console.WriteLine("\nthe web view was sent:");
foreach ((string script, _) in view.Scripts)
{
    int lastLine = script.LastIndexOf('\n');
    Console.WriteLine(lastLine < 0 ? "  " + script : $"  page.js ({lastLine} characters), then {script[(lastLine + 1)..]}");
}

Thread.Sleep(300);
Console.WriteLine("\n" + Path.Combine(Paths.BepInExRootPath, "full-queue.log") + ":");
Console.Write(File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "full-queue.log")));
