/*
 * Covers what happens to the shop when a day ends or the game restarts. Leaving the moon closes
 * the shop and stores "0". A saved state is restored only on the day it was saved. A challenge
 * file keeps its save. The store page advertises plunder only while the shop is open. The save
 * data is one ES3 key in the first save file.
 */
using Xunit;

namespace PirateShopAccess.Tests;

public class DayEndTests : GameTest
{
    private const string SaveKey = "SelriTix_PirateShopAccess";
    private const string SaveFile = "LCSaveFile1";
    private string Screen => Game.Terminal.screenText.text;

    [Fact]
    public void TheShipLeavingClosesTheShopAndAnnouncesIt()
    {
        State.HostActivate();
        // The extra frame lets the ship's leaving be handled. By then two State messages are
        // expected, and the open plunder view must have returned to the store page.
        Do("terminal", "type plunder", "leave", "frames 1");
        Assert.False(State.Active);
        Assert.Contains("Pirate Shop closed", Output);
        Assert.Equal(2, SentTo("State").Length);
        Assert.False(Plunder.IsOpen);
        Assert.Contains("Welcome to the Company store.", Screen);
        Assert.Equal("0", ES3.Load(SaveKey, SaveFile, ""));
    }

    [Fact]
    public void SavedStateComesBackOnTheSameDayAndIsClearedOnALaterOne()
    {
        State.HostActivate();
        State.HostMarkUsed("i:1");
        Do("save");
        Restart();
        Assert.True(State.Active);
        Assert.Equal(new[] { "i:1" }, State.Used);

        // Overwriting the save with "day|0|" keeps the shop active but empties Used, so the text
        // after the second bar holds the used keys.
        ES3.Save(SaveKey, "day|0|", SaveFile);
        Restart();
        Assert.True(State.Active);
        Assert.Empty(State.Used);

        // With one day spent, the saved day 0 is now an earlier day, so the restart drops the
        // state and deletes the key.
        ES3.Save("Stats_DaysSpent", 1, SaveFile);
        Restart();
        Assert.False(State.Active);
        Assert.False(ES3.KeyExists(SaveKey, SaveFile));
    }

    [Fact]
    public void AChallengeFilesSaveIsLeftAloneWhenTheShopCloses()
    {
        State.HostActivate();
        Do("save");
        // Closing the shop after this flag is set must keep the earlier save rather than writing
        // "0".
        StartOfRound.Instance.isChallengeFile = true;
        State.HostDeactivate("test");
        Assert.StartsWith("day|0|", ES3.Load(SaveKey, SaveFile, ""));
    }

    [Fact]
    public void TheStorePageTellsOfPlunderOnlyWhileTheShopIsOpen()
    {
        Do("terminal");
        Assert.DoesNotContain("type 'plunder'", Screen);
        State.HostActivate();
        Do("type store");
        Assert.EndsWith($"{Plunder.StoreHint}\n\n", Screen);
    }
}
