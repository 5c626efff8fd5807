/*
 * Drives the terminal's plunder page with typed words and arrow, space, enter and backspace keys.
 * It checks that ticked items are ordered onto the drop ship, ticked upgrades are unlocked and
 * their keys go into Used. It also checks that blocked rows explain themselves and cannot be
 * ticked, and that "plunder" is an unknown word while the shop is closed.
 */
using System.Linq;
using Xunit;

namespace PirateShopAccess.Tests;

public class PlunderTests : GameTest
{
    private string Screen => Game.Terminal.screenText.text;

    [Fact]
    public void PlunderOrdersTheItemsBuysTheUpgradesAndOffersNeitherAgain()
    {
        State.HostActivate();
        Do("terminal", "type plunder");
        Assert.True(Plunder.IsOpen);
        Assert.Contains("PIRATE SHOP: PLUNDER (TODAY ONLY)", Screen);
        // These keys leave two rows ticked, which the results show to be item 1 (Shovel) and
        // unlockable 0 (Loud horn), recorded as i:1 and u:0.
        Do("key down", "key space", "key down", "key down", "key right", "enter");

        Assert.Equal(new[] { 1 }, Game.Terminal.orderedItemsFromTerminal);
        Assert.Equal(1, Game.Terminal.numberOfItemsInDropship);
        Assert.True(StartOfRound.Instance.unlockablesList.unlockables[0].hasBeenUnlockedByPlayer);
        Assert.Equal(new[] { "i:1", "u:0" }, State.Used.OrderBy(k => k));
        Assert.Contains("PIRATE SHOP: PLUNDERED\n\n* Shovel\n* Loud horn\n", Screen);
        Assert.False(Plunder.IsOpen);

        // Rows that were already bought must not be offered again on the next visit.
        Do("type plunder");
        Assert.DoesNotContain("Shovel", Screen);
        Assert.DoesNotContain("Loud horn", Screen);
        Do("quit");
        Assert.False(Plunder.IsOpen);
    }

    [Fact]
    public void BlockedEntriesSayWhyAndCantBeTicked()
    {
        State.HostActivate();
        Do("terminal", "type plunder");
        // Each blocking condition is set in turn before pressing space on a row, and that row must
        // show its reason instead of being ticked.
        Game.Terminal.vehicleInDropship = true;
        Do("key space");
        Assert.Contains("(Cruiser on the way)", Screen);
        Game.Terminal.vehicleInDropship = false;
        Game.Terminal.numberOfItemsInDropship = Plunder.MaxPicks;
        Do("key space");
        Assert.Contains("(drop ship full)", Screen);
        StartOfRound.Instance.shipAnimator.currentStateTag = "ShipLeaving";
        // Moving three rows up reaches the Teleporter. "[-]" marks it as blocked while the ship is
        // leaving, and the pick counter stays at 0.
        Do("key up", "key up", "key up", "key space");
        Assert.Contains("> [-] Teleporter  (wait until the ship is still)", Screen);
        Assert.Contains("Picked 0/12", Screen);

        // Enter with nothing ticked keeps the view; Backspace goes back to the store page.
        Do("enter");
        Assert.True(Plunder.IsOpen);
        Do("key backspace");
        Assert.False(Plunder.IsOpen);
        Assert.Contains("Welcome to the Company store.", Screen);
    }

    [Fact]
    public void UpgradesWaitForAStillShipAndItemsForRoomOnTheDropShip()
    {
        State.HostActivate();
        // Three rows are ticked, but the drop ship has room for only one more item and the ship is
        // leaving. So only item 0 is ordered, the upgrade stays locked and the other rows are
        // offered again.
        Do("terminal", "type plunder", "key space", "key down", "key space", "key down", "key down", "key space");
        Game.Terminal.numberOfItemsInDropship = Plunder.MaxPicks - 1;
        StartOfRound.Instance.shipAnimator.currentStateTag = "ShipLeaving";
        Do("enter");

        Assert.Equal(new[] { 0 }, Game.Terminal.orderedItemsFromTerminal);
        Assert.False(StartOfRound.Instance.unlockablesList.unlockables[0].hasBeenUnlockedByPlayer);
        Assert.Equal(new[] { "i:0" }, State.Used);
        Do("type plunder");
        Assert.Contains("Shovel", Screen);
        Assert.Contains("Loud horn", Screen);
    }

    [Fact]
    public void PlunderIsAnUnknownWordWhileTheShopIsClosed()
    {
        // The shop was never activated, so the word must fall through to the terminal's
        // unknown-word reply.
        Do("terminal", "type plunder");
        Assert.False(Plunder.IsOpen);
        Assert.Contains("There was no action supplied with the word.", Screen);
    }
}
