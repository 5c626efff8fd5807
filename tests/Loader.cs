using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;
using ModMenu;
using PirateShopAccess.Example;
using Unity.Netcode;
using UnityEngine;

namespace PirateShopAccess.Tests;

/// <summary>Loads the plug-in as BepInEx does, and captures what it prints.</summary>
internal static class Loader
{
    internal const string Guid = "zenlebex.lethalcompany.pirateshopaccess";
    internal static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, Guid + ".cfg");
    internal static readonly StringWriter Output = new();

    /// <summary>Adds the plug-in to a GameObject (Awake runs) and returns what it printed.</summary>
    internal static string Load()
    {
        Output.GetStringBuilder().Clear();
        Console.SetOut(Output);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return Output.ToString();
    }

    internal static void Unload()
    {
        new Harmony(Guid).UnpatchAll(Guid);
        MenuApi.Controls.Clear();
        PlayerLoop.DestroyAll();
    }
}

/// <summary>A fresh hosted game from the example, with no config or save left from before.</summary>
public abstract class GameTest : IDisposable
{
    protected Host Game;
    protected NetworkManager Network => Game.Network;
    protected static string Output => Loader.Output.ToString();

    protected GameTest(bool modMenu = true)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.Delete(Loader.ConfigFile);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "LCSaveFile1"));
        Loader.Output.GetStringBuilder().Clear();
        Console.SetOut(Loader.Output);
        Game = new Host(modMenu);
        Network.ConnectedClientsIds.Add(1);
    }

    public void Dispose()
    {
        GameNetworkManager.Instance.Disconnect();
        Loader.Unload();
    }

    /// <summary>Leaves the game and starts it again, keeping the config and the save.</summary>
    protected void Restart()
    {
        Dispose();
        Game = new Host();
    }

    protected void Do(params string[] commands)
    {
        foreach (string c in commands) Assert.Null(Game.Run(c));
    }

    protected byte[][] SentTo(string message) =>
        Network.CustomMessagingManager.Sent.Where(m => m.Name == "SelriTix.PirateShop." + message).Select(m => m.Bytes).ToArray();

    protected static PirateTokenItem SpawnToken()
    {
        Assert.True(TokenRegistry.TrySpawn(Vector3.zero));
        return Host.Tokens.Single(t => !t.isHeld);
    }
}
