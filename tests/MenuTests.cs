/*
 * Checks the controls added to the mod menu. With the menu present there are exactly ten controls,
 * and without it there are none. Each control's Use returns a line of feedback that either
 * confirms the change or explains the refusal.
 */
using System.Linq;
using GameNetcodeStuff;
using ModMenu;
using PirateShopAccess.Example;
using Xunit;

namespace PirateShopAccess.Tests;

public class MenuTests : GameTest
{
    private static MenuControl Control(string label) => MenuApi.Controls.Single(c => c.Label == label);

    [Fact]
    public void TheMenuSetsTheDropRateSpawnsATokenAndSwitchesTheShop()
    {
        Assert.Equal(10, MenuApi.Controls.Count);
        // The value entered is not used as-is: input "2" becomes a target of 90 days per token.
        Assert.Equal("set target to 90 days per token", Control("Target days per drop").Use("2"));
        Assert.Equal(90f, Plugin.TargetDaysPerDrop.Value);
        Assert.Equal("spawned a pirate token", Control("Spawn pirate token").Use());
        Assert.Single(Host.Tokens);
        Assert.Equal("opened the Pirate Shop", Control("Pirate Shop").Use());
        Assert.True(State.Active);
        Assert.Equal("closed the Pirate Shop", Control("Pirate Shop").Use());
        Assert.False(State.Active);
        Control("Most tokens per day").Use("3");
        Assert.Equal(3, Plugin.MaxPerDay.Value);
    }

    [Fact]
    public void ControlsThatCantBeUsedSayWhy()
    {
        // Each refusal is set up on its own, and the player controller is restored before the next
        // check so that only the host-only reason applies there.
        Plugin.PopupEnabled.Value = false;
        Assert.Contains("popup off in config", Control("Play token popup").Use());

        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        GameNetworkManager.Instance.localPlayerController = null;
        Assert.Contains("not in a game", Control("Pirate Shop").Use());
        GameNetworkManager.Instance.localPlayerController = player;

        // As client 1, switching the shop must be refused and must leave State inactive.
        Network.StartClient(1);
        Assert.Contains("host only", Control("Pirate Shop").Use());
        Assert.False(State.Active);
    }
}

public class NoMenuTests : GameTest
{
    /// <summary>
    /// The fixture is built without the mod menu, so no controls should be registered.
    /// </summary>
    public NoMenuTests() : base(modMenu: false) { }

    [Fact]
    public void WithoutTheModMenuNoControlsAreAdded() => Assert.Empty(MenuApi.Controls);
}
