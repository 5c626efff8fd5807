using HarmonyLib;

namespace PirateShopAccess;

/// <summary>The token item is built once the game's network manager has started.</summary>
[HarmonyPatch(typeof(GameNetworkManager), "Start")]
internal static class GameStartPatch
{
    [HarmonyPostfix]
    private static void Postfix() => TokenRegistry.BuildPrefab();
}

/// <summary>
/// When a round starts, the token joins the item list and the messages are registered; the host
/// then loads today's saved state.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class RoundStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance)
    {
        TokenRegistry.AddToItemList(__instance);
        Net.Register();
        if (Net.IsHost) State.Load(GameNetworkManager.Instance.currentSaveFileName);
    }
}

/// <summary>Leaving the game drops the message handlers and the local state.</summary>
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Disconnect))]
internal static class DisconnectPatch
{
    [HarmonyPrefix]
    private static void Prefix()
    {
        Net.Unregister();
        State.ResetLocal();
    }
}

/// <summary>The shop ends when the ship leaves, as the HUD tells the crew.</summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
internal static class ShipLeavePatch
{
    [HarmonyPostfix]
    private static void Postfix() => State.HostDeactivate("the ship left");
}

/// <summary>The host writes the shop's state whenever the game saves.</summary>
[HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame))]
internal static class SaveGamePatch
{
    [HarmonyPostfix]
    private static void Postfix(GameNetworkManager __instance)
    {
        if (Net.IsHost) State.Save(__instance.currentSaveFileName);
    }
}
