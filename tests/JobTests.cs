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
    private const string Show = "window.__slfqPre&&window.__slfqPre(";
    private const string Clear = Show + "null,null)";

    private static string Entry(int id, bool isAuto = false) =>
        $"{{\"icon\":\"icons/{id}.png\",\"name\":\"{Host.Names[id - 1]}\",\"showIcon\":true,\"isCancellable\":true,\"isAiDriven\":{(isAuto ? "true" : "false")},\"parentId\":{100 + id}}}";

    private static ActionMode ModeAfterInitialize(WorldStateType worldState, LeadingRole role = null)
    {
        role ??= new LeadingRole();
        role.Initialize(1, 1, default, worldState);
        return AgentTools.GetAgentComponent<ActionCacheComponent>(role).Mode;
    }

    [Fact]
    public void Job01_LoadBindsTheSettingsAndLogsTheStartAndEachHook()
    {
        string config = File.ReadAllText(Path.Combine(Host.On, "config", "com.dev.survivallog.fullqueue.cfg"));
        Assert.Equal("[General]\nEnabled = true\nQueueInPrologue = true\nQueueOnExpeditions = true\nScrollQueue = true\n", config);
        const string start = "===== Full Queue 0.4.0 started: on, countdown before the disaster on, expeditions on, queue bar shows every order on";
        Assert.StartsWith(Host.Prefix + start, Host.OnLoadOutput);
        string[] lines = Host.FileLog(Host.On, "hooked BaseWebView.HandleMessageEmitted");
        Assert.EndsWith(start, lines[0]);
        Assert.Equal(6, lines.Count(line => line.Contains(" hooked ")));
    }
}
