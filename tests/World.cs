// Each test starts a fresh world the way the example does: the engine reset, the level built, the plug-in loaded by the loader.
using System;
using System.IO;
using System.Reflection;
using Example;
using HarmonyLib;
using Photon.Pun;
using PortalRenderSpike;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public abstract class World : IDisposable
{
    static readonly string ConfigPath = Path.Combine("BepInEx", "config", "brarerix.portalrenderspike.cfg");
    readonly TextWriter _console = Console.Out;
    readonly StringWriter _log = new StringWriter();
    protected readonly Level Level;
    protected readonly Host Host;
    protected Plugin Plugin => (Plugin)Level.Plugin;

    protected World(string config = "[Debug]\nDevKeys = true\n")
    {
        EngineLoop.Reset();
        new Harmony("tests").UnpatchAll();
        PhotonNetwork.Reset();
        NetworkedEvent.Reset();
        Items.Reset();
        UnityEngine.Random.InitState(7);
        typeof(Plugin).Assembly.GetType("PortalRenderSpike.ShopManagerGetItemsPatch")
            .GetField("_shopsSincePortalGunSeen", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        if (config != null) File.WriteAllText(ConfigPath, config);
        else File.Delete(ConfigPath);
        Console.SetOut(_log);
        Level = Level.Build();
        Level.LoadPlugin();
        Host = new Host(Level);
        EngineLoop.RunFrame();
    }

    public void Dispose() => Console.SetOut(_console);

    /// <summary>The console so far: the plug-in's log, the game's lines and the host's answers.</summary>
    protected string Log => _log.ToString();

    protected void Do(params string[] commands)
    {
        foreach (string c in commands) Host.Execute(c);
    }

    /// <summary>A private field of the plug-in.</summary>
    protected T Get<T>(string field) => (T)typeof(Plugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(Plugin);

    protected void Set(string field, object value) => typeof(Plugin).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).SetValue(Plugin, value);

    /// <summary>Calls a private method of the plug-in.</summary>
    protected object Call(string method, params object[] args) => typeof(Plugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(Plugin, args);

    /// <summary>Holds a spawned Portal Gun in portal mode, as a player does: spawn, grab, E.</summary>
    protected void HoldGunInPortalMode()
    {
        Do("spawngun", "frames 2", "grab Portal Gun", "frames 2", "press E");
    }
}
