/*
 * Entry point that binds the drop-rate, popup and token config entries, applies a one-time
 * migration of the drop target, installs every Harmony patch in the assembly, creates a persistent
 * runner object and registers the token item. Mod Menu controls are added only when that plugin is
 * loaded; the soft dependency lets BepInEx load it first when it is present.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PirateShopAccess
{
    [BepInPlugin("zenlebex.lethalcompany.pirateshopaccess", "Pirate Token Shop Access", "0.4.3")]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake, so everything that logs during startup has a logger.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Shared with the Mod Menu choice, so its 45-day option matches the config default.
        /// </summary>
        internal const float DefaultTargetDays = 45f;
        private readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.pirateshopaccess");

        // --- Config ---
        internal static ConfigEntry<float> TargetDaysPerDrop;
        internal static ConfigEntry<float> BaselineScrapPerDay;
        internal static ConfigEntry<int> MaxPerDay;
        internal static ConfigEntry<bool> SpawnWhileActive;
        internal static ConfigEntry<bool> PopupEnabled;
        internal static ConfigEntry<string> PopupFile;
        internal static ConfigEntry<float> PopupVolume;
        internal static ConfigEntry<float> TokenSize;

        private void Awake()
        {
            Log = Logger;

            TargetDaysPerDrop = Config.Bind("Drop rate", "Target days per drop", DefaultTargetDays,
                "Average number of days between tokens on a typical moon. The roll is per spawned scrap item, so moons with more scrap find it more often (the per-item rate never changes).");
            // One-time migration of the old 15-day default to the new one; the flag keeps a
            // later manual choice of 15 from being reverted on the next launch.
            var migrated = Config.Bind("Migration", "Applied 0.4.1 drop rate", false,
                "Records the one-time update of the old 15-day default.");
            // An exact 15 becomes 45 and any other stored value is left as chosen; the flag is set
            // either way, so this block runs at most once per config file.
            if (!migrated.Value)
            {
                if (TargetDaysPerDrop.Value == 15f) TargetDaysPerDrop.Value = DefaultTargetDays;
                migrated.Value = true;
            }
            BaselineScrapPerDay = Config.Bind("Drop rate", "Baseline scrap per day", 15f,
                "The scrap count of a 'typical' day. Per-item chance = 1 / (Target days per drop x Baseline scrap per day).");
            MaxPerDay = Config.Bind("Drop rate", "Max tokens per day", 1,
                "Upper limit on tokens spawned in one day.");
            SpawnWhileActive = Config.Bind("Drop rate", "Spawn while active", false,
                "Allow new tokens to spawn while a Pirate Shop is already active.");
            PopupEnabled = Config.Bind("Popup", "Enabled", true,
                "Play the 'You found Pirate Shop Access' video when you first pick up a token. Skipped quietly if the file is missing.");
            PopupFile = Config.Bind("Popup", "File", "token-popup.webm",
                "Video file next to PirateShopAccess.dll (VP8 WebM with alpha recommended).");
            PopupVolume = Config.Bind("Popup", "Volume", 0.8f,
                "Popup audio volume, 0 to 1.");
            TokenSize = Config.Bind("Token", "Size", 0.6f,
                "How wide the token medallion is, in game units (the player is about 2.6 tall).");

            // Applied before the runner and token registration, so the scrap roll postfix is in
            // place for the first level.
            _harmony.PatchAll(typeof(Plugin).Assembly);

            // Runner lives on a persistent object so it survives scene loads.
            var go = new GameObject("PirateShopAccess.Runner");
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy and out of any scene save.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();

            TokenRegistry.Register();
            if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid))
                MenuHooks.Register();
            // At the defaults the logged chance is 1/(45 x 15) = 1/675, shown as about 0.148%.
            Log.LogInfo($"Pirate Token Shop Access 0.4.3 loaded. Per-scrap token chance: {ScrapRoll.PerItemChance:P3}");
        }
    }
}
