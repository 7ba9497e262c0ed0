/*
 * The host's part for the tests, as BepInEx and the game play it. Harmony's hooks last for the
 * process, so the plug-in is loaded once for every test: first switched off, from a game folder whose
 * log was left over 1 MiB, then with Exiled's Toolkit loaded, switched on from another folder. The
 * BepInEx log (standard output) is kept for the tests to read, and the game's web UI, tables and
 * leading role are set up.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using FullQueue;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using UnityEngine;
using Vuplex.WebView.Internal;

namespace FullQueue.Tests;

internal static class Host
{
    public const long LeadingRoleId = 7;
    public const string Prefix = "[Info:Full Queue] ";

    /// <summary>The texts of actions 1 to 7; action 1 lasts 120 game minutes.</summary>
    public static readonly string[] Names = { "Chop wood", "Carry water", "Build a bed", "Cook", "Farm", "Hunt", "Sleep" };

    public static readonly string Off = Folder("off");
    public static readonly string On = Folder("on");
    public static readonly string OffLoadOutput;
    public static readonly string OnLoadOutput;
    public static readonly Plugin Mod;
    public static readonly BaseWebView View;

    private static readonly StringWriter Buffer = new();
    private static readonly TextWriter Output = TextWriter.Synchronized(Buffer);
    private static int _answered;

    static Host()
    {
        Console.SetOut(Output);
        Directory.CreateDirectory(Path.Combine(Off, "config"));
        File.WriteAllText(Path.Combine(Off, "config", "com.dev.survivallog.fullqueue.cfg"), "[General]\nEnabled = false\n");
        File.WriteAllText(Path.Combine(Off, "full-queue.log"), string.Concat(Enumerable.Repeat(new string('x', 99) + "\n", 15000)));
        Paths.BepInExRootPath = Off;
        IL2CPPChainloader.Instance.Load<Plugin>();
        OffLoadOutput = Text();

        IL2CPPChainloader.Instance.Load<ToolkitPlugin>();
        Paths.BepInExRootPath = On;
        Mod = IL2CPPChainloader.Instance.Load<Plugin>();
        OnLoadOutput = Text()[OffLoadOutput.Length..];

        View = (BaseWebView)ReduxUISystem.Instance.GetWebUILayer().canvasWebViewPrefab.WebView;
        ConfigManager config = ConfigManager.Instance;
        for (int id = 1; id <= Names.Length; id++)
        {
            config._Config_Action_Dict.Add(id, new Config_Action
            {
                _WebIcon_k__BackingField = $"icons/{id}.png", _Name_k__BackingField = $"action_{id}",
                _IsStop_k__BackingField = true, _During_k__BackingField = id == 1 ? 120 : 0,
            });
            config._customCache_k__BackingField._LanguageMap_k__BackingField.Add($"action_{id}", Names[id - 1]);
        }
        BattleLogicWorld.Instance._AgentManager.LeadingRoleId = LeadingRoleId;
    }

    /// <summary>The lines the BepInEx log got while the call ran.</summary>
    public static string[] LogOf(Action call)
    {
        int before = Text().Length;
        call();
        return Text()[before..].Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>The countdown calls the web view was sent while the call and the next frame ran.</summary>
    public static string[] SentOf(Action call)
    {
        int before = View.Scripts.Count;
        call();
        Frame();
        return View.Scripts.Skip(before).Select(sent => sent.Script).Where(script => script.StartsWith("window.__slfqPre")).ToArray();
    }

    /// <summary>One of Unity's frames, after which the page answers every probe sent.</summary>
    public static void Frame(string reply = "slfq:on")
    {
        MonoBehaviour.RunFrame();
        for (; _answered < View.Scripts.Count; _answered++)
            View.Scripts[_answered].Callback?.Invoke(reply);
    }

    /// <summary>A new game opens, which forgets the last countdown queue.</summary>
    public static void NewGame() => SentOf(() => Ac_CoreUI0_Open.SendAction(GameMode.MainGame));

    /// <summary>The leading role's queue of these actions, the first being made.</summary>
    public static AgentActionSource Queue(params int[] actionIds)
    {
        AgentActionSource source = new AgentActionSource { AgentId = LeadingRoleId, ParentList = new() };
        foreach (int id in actionIds)
        {
            source.ActionIdList.Add(id);
            source.ParentIdList.Add(100 + id);
            source.SourceTypeList.Add(ActionSourceType.Player);
            source.ParentList.Add(100 + id);
        }
        source.CurrentParent = new ActionParent { ActionId = actionIds[0], ListId = 100 + actionIds[0] };
        return source;
    }

    /// <summary>The lines of a folder's full-queue.log, once it holds the text.</summary>
    public static string[] FileLog(string folder, string text)
    {
        string[] lines = Array.Empty<string>();
        for (int tries = 0; tries < 200 && !lines.Any(line => line.Contains(text)); tries++, Thread.Sleep(25))
        {
            try
            {
                using var reader = new StreamReader(new FileStream(Path.Combine(folder, "full-queue.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException)
            {
            }
        }
        return lines;
    }

    private static string Text()
    {
        lock (Output) return Buffer.ToString();
    }

    private static string Folder(string name) =>
        Path.Combine(Path.GetTempPath(), "full-queue-tests", Guid.NewGuid().ToString("N"), name, "BepInEx");
}
