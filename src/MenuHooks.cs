/*
 * Adds a Mod Menu tab where the host can pick the drop target, spawn a token in front of the local
 * player and open or close the shop, and where anyone can preview the popup; the remaining config
 * entries are then exposed as settings. Each action returns a status text, or null to report
 * nothing. Each enabled callback returns null when its control is usable, or a reason string when
 * it is not. Register must run only after the Mod Menu plugin is confirmed loaded.
 */
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModMenu;
using UnityEngine;

namespace PirateShopAccess
{
    /// <summary>
    /// Optional Mod Menu support. ModMenu.dll is soft-depended on, so this class is only called
    /// after a Chainloader.PluginInfos lookup succeeds and its methods are kept
    /// [MethodImpl(NoInlining)] so the JIT never resolves a ModMenu type when ModMenu.dll is absent.
    /// </summary>
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
        private const string Tab = "Pirate Token";

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // Indexes line up with the three choice labels below, so choice 1 maps to the 45-day
            // default; reordering either array changes which value a label sets.
            var targets = new[] { 15f, Plugin.DefaultTargetDays, 90f };
            MenuApi.Choice(Tab, "Target days per drop", new[] { "15", "45 (default)", "90" },
                i =>
                {
                    Plugin.TargetDaysPerDrop.Value = targets[i];
                    return $"set target to {targets[i]} days per token";
                },
                hostOnly: true, note: "applies to future scrap rolls");
            MenuApi.Button(Tab, "Spawn pirate token", SpawnToken, hostOnly: true, localApply: true,
                enabled: () => TokenRegistry.Prefab == null ? "token item not built" : NoPlayer());
            MenuApi.Toggle(Tab, "Pirate Shop",
                get: () => State.Active,
                set: on =>
                {
                    if (on) State.HostActivate(); else State.HostDeactivate("Mod Menu");
                    // Only report the switch when the state actually flipped.
                    return State.Active != on ? null : (on ? "opened the Pirate Shop" : "closed the Pirate Shop");
                },
                hostOnly: true, localApply: true, enabled: NoPlayer, note: "today only");
            MenuApi.Button(Tab, "Play token popup", PreviewReveal,
                enabled: () => Plugin.PopupEnabled.Value ? null : "popup off in config", note: "only you see it");
            try { AllSettings(); } catch (System.Exception) { /* the config file still works */ }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AllSettings()
        {
            MenuApi.Setting(Tab, Plugin.SpawnWhileActive, "Tokens spawn while the shop is open");
            // The three entries marked hostOnly false change only this player's own popup and
            // token display, so any player may change them.
            MenuApi.Tuning(() =>
            {
                MenuApi.Setting(Tab, Plugin.BaselineScrapPerDay, "Baseline scrap per day");
                MenuApi.Setting(Tab, Plugin.MaxPerDay, "Most tokens per day");
                MenuApi.Setting(Tab, Plugin.PopupFile, "Popup video file", hostOnly: false, note: "in the mod folder; yours alone");
                MenuApi.Setting(Tab, Plugin.PopupVolume, "Popup volume", hostOnly: false, note: "yours alone");
                MenuApi.Setting(Tab, Plugin.TokenSize, "Token size", hostOnly: false, note: "metres; yours alone");
            });
        }

        private static string PreviewReveal()
        {
            // Client-only: never broadcast.
            var me = GameNetworkManager.Instance?.localPlayerController;
            // Falls back to "You" when there is no local player or it has no name, so the preview
            // still shows a finder.
            Popup.Reveal(string.IsNullOrEmpty(me?.playerUsername) ? "You" : me.playerUsername);
            return "previewed the token popup";
        }

        private static string NoPlayer()
        {
            // Returns null when a local player exists; otherwise returns the reason text that
            // disables the controls that depend on one.
            return GameNetworkManager.Instance?.localPlayerController == null ? "not in a game" : null;
        }

        private static string SpawnToken()
        {
            PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
            // Places the token 1.5 units ahead of the player and 0.5 up; returns null, so nothing
            // is reported, when TrySpawn fails.
            return TokenRegistry.TrySpawn(
                player.transform.position + player.transform.forward * 1.5f + Vector3.up * 0.5f)
                ? "spawned a pirate token" : null;
        }
    }
}
