using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PirateShopAccess.Tests;

/// <summary>Loads the plug-in as BepInEx does, and captures what it prints.</summary>
internal static class Loader
{
    internal const string Guid = "zenlebex.lethalcompany.pirateshopaccess";
    internal static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, Guid + ".cfg");

    /// <summary>Adds the plug-in to a GameObject (Awake runs) and returns what it printed.</summary>
    internal static string Load()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return output.ToString();
    }

    internal static void Unload()
    {
        new Harmony(Guid).UnpatchAll(Guid);
        PlayerLoop.DestroyAll();
    }
}
