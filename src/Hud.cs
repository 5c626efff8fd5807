/*
 * Shows a HUD tip when Pirate Shop access opens or closes; if the HUD manager does not exist yet,
 * the announcement is quietly skipped.
 */
using GameNetcodeStuff;

namespace PirateShopAccess
{
    /// <summary>The "new state" announcement.</summary>
    internal static class Hud
    {
        public static void AnnounceStateChange(bool active)
        {
            var hud = HUDManager.Instance;
            if (hud == null) return;
            if (active)
                hud.DisplayTip("Pirate Shop active!", "One of each store entry is free today only. Access ends when the ship leaves.");
            else
                hud.DisplayTip("Pirate Shop closed", "Your Pirate Shop access has ended.");
        }
    }
}
