/*
 * Loads the plugin through Loader from a config file that the test writes first. It then checks
 * the bound defaults, the migration of the old drop rate, loading the model and the Harmony
 * patches. A second load checks that the migration runs only once. The assembly attribute runs all
 * tests one at a time, because they share static state such as Plugin's config entries.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PirateShopAccess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PirateShopAccess.Tests;

public class PluginLoadTests
{
    [Fact]
    public void LoadingBindsTheConfigMigratesTheOldDropRateOnceLoadsTheModelAndPatches()
    {
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        // An old target of 15 is expected to become 45 after the load.
        File.WriteAllText(Loader.ConfigFile, "[Drop rate]\nTarget days per drop = 15\n");

        string log = Loader.Load();
        Assert.Equal(45f, Plugin.TargetDaysPerDrop.Value);
        Assert.Equal((15f, 1, false, true, "token-popup.webm", 0.8f, 0.6f),
            (Plugin.BaselineScrapPerDay.Value, Plugin.MaxPerDay.Value, Plugin.SpawnWhileActive.Value, Plugin.PopupEnabled.Value,
             Plugin.PopupFile.Value, Plugin.PopupVolume.Value, Plugin.TokenSize.Value));
        Assert.Contains("token model loaded from the bundle", log);
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(RoundManager) && m.Name == "SpawnScrapInLevel");
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Terminal) && m.Name == "OnSubmit");

        // A later manual choice of 15 survives the next launch.
        Plugin.TargetDaysPerDrop.Value = 15f;
        // Unloading before loading again lets the second Load bind and patch afresh. Keeping 15 on
        // that load shows that the migration does not run again.
        Loader.Unload();
        Loader.Load();
        Assert.Equal(15f, Plugin.TargetDaysPerDrop.Value);
        Loader.Unload();
    }
}
