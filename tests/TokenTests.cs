/*
 * Tests for the pirate token item, driven through the GameTest harness's Do commands and checked
 * through its Output log, Host.Tokens and the messages returned by SentTo. They cover building the
 * token prefab from a template item and registering it once, and the per-day drop roll. They also
 * cover the first-pickup reveal, opening the shop by using a token, and how the token looks lying
 * down and held.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PirateShopAccess.Example;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace PirateShopAccess.Tests;

public class TokenTests : GameTest
{
    [Fact]
    public void TheTokenItemIsBuiltFromTheTemplateAndRegisteredOnce()
    {
        // BuildPrefab runs before AddToItemList so there is a TokenRegistry.Item to add, and the
        // two Single checks require exactly one entry in each list.
        TokenRegistry.BuildPrefab();
        TokenRegistry.AddToItemList(StartOfRound.Instance);

        Assert.Single(Network.NetworkConfig.Prefabs.Prefabs, p => p.Prefab.GetComponent<PirateTokenItem>() != null);
        Assert.Single(StartOfRound.Instance.allItemsList.itemsList, i => i == TokenRegistry.Item);
        Assert.Contains("built from \"Cookie mold pan\"", Output);
        Assert.Equal(("Pirate Token Shop Access", true, true, 0), (TokenRegistry.Item.itemName, TokenRegistry.Item.twoHanded, TokenRegistry.Item.isScrap, TokenRegistry.Item.maxValue));
        // The template item keeps its own name, so the token is a separate copy rather than a
        // rename.
        Assert.Equal("Cookie mold pan", Game.Items["Cookie mold pan"].itemName);
        // The hash is private on NetworkObject, so AccessTools reads it by name, and the test
        // requires it to be nonzero.
        Assert.NotEqual(0u, (uint)AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").GetValue(TokenRegistry.Prefab.GetComponent<NetworkObject>())!);

        // A spawned copy's renderer is its own, and the model lies flat like the template.
        PirateTokenItem token = SpawnToken();
        Assert.Same(token.transform.Find("Model").gameObject, token.mainObjectRenderer.gameObject);
        Assert.Equal(0.12f, token.GetComponent<BoxCollider>().size.y, 3);
    }

    [Fact]
    public void WithoutTheNamedTemplatesTheTokenCopiesAnyOneHandedScrapAndIsHeldInOneHand()
    {
        // The built prefab is destroyed and the three named templates removed, so the next build
        // has to fall back to some other one-handed scrap.
        Object.Destroy(TokenRegistry.Prefab);
        Network.NetworkConfig.Prefabs.Prefabs.RemoveAll(p => p.Prefab.name is "Cookie mold pan" or "Apparatus" or "Large axle");
        TokenRegistry.BuildPrefab();
        Assert.Contains("built from \"Gold bar\"", Output);
        Assert.False(TokenRegistry.Item.twoHanded);
    }

    [Fact]
    public void TheDropRollIsCappedAndHeldBackWhileTheShopIsOpen()
    {
        Plugin.TargetDaysPerDrop.Value = 0f; // every scrap item rolls a token
        Plugin.MaxPerDay.Value = 2;
        // With every roll succeeding, 5 scrap would give 5 tokens, but MaxPerDay cuts that to 2,
        // and the log line shows the 100.000 % chance.
        Do("land 5");
        Assert.Equal(2, Host.Tokens.Length);
        Assert.Contains("5 scrap x 100.000 % -> 2 token(s)", Output);

        State.HostActivate();
        Do("land 5");
        // While the shop is active, landing adds nothing until SpawnWhileActive is set, and then
        // the cap allows 2 more, which makes 4.
        Assert.Equal(2, Host.Tokens.Length);
        Plugin.SpawnWhileActive.Value = true;
        Do("land 5");
        Assert.Equal(4, Host.Tokens.Length);
    }

    [Fact]
    public void TheFirstPickupIsRevealedOnce()
    {
        SpawnToken();
        Do("grab");
        Assert.Contains("first pickup by Host", Output);
        Assert.Single(Object.FindObjectsOfType<Canvas>(), c => c.name == "PirateShopAccess.Banner");
        Assert.Single(SentTo("Reveal"));

        // Dropping, waiting 20 frames and grabbing again must not send a second Reveal.
        Do("drop", "frames 20", "grab");
        Assert.Single(SentTo("Reveal"));
    }

    [Fact]
    public void WithTheVideoBesideThePlugInTheFirstPickupPlaysItInsteadOfTheBanner()
    {
        // An empty file at Popup.FilePath is enough to pick the video path, and finally deletes it
        // so later tests get the banner.
        File.WriteAllText(Popup.FilePath, "");
        try
        {
            SpawnToken();
            Do("grab");
            Assert.Equal(Popup.FilePath, Object.FindObjectsOfType<VideoPlayer>().Single().url);
            Assert.DoesNotContain(Object.FindObjectsOfType<Canvas>(), c => c.name == "PirateShopAccess.Banner");
            Do("frames 1");
            Assert.Empty(Object.FindObjectsOfType<VideoPlayer>());
        }
        finally { File.Delete(Popup.FilePath); }
    }

    [Fact]
    public void UsingATokenOpensTheShopForTodayAndSendsTheState()
    {
        SpawnToken();
        Do("grab", "use");
        Assert.True(State.Active);
        Assert.Equal(0, State.ActivationDay);
        Assert.Empty(Host.Tokens);
        Assert.Single(SentTo("State"));
        Assert.Contains("Pirate Shop active!", Output);
    }

    [Fact]
    public void ATokenIsKeptWhenTheShopIsAlreadyOpenOrTheShipIsLeaving()
    {
        SpawnToken();
        Do("grab");
        State.HostActivate();
        Do("use");
        Assert.Contains("already active", Output);

        // The shop is closed first, so the only thing that refuses the second use is
        // shipIsLeaving, and the token stays in the host's hands.
        State.HostDeactivate("test");
        StartOfRound.Instance.shipIsLeaving = true;
        Do("use");
        Assert.Contains("The ship is leaving", Output);
        Assert.False(State.Active);
        Assert.Single(Host.Tokens);
    }

    [Fact]
    public void ALyingTokenHoversSpinsAndGlowsAndAHeldOneSitsBetweenTheHands()
    {
        PirateTokenItem token = SpawnToken();
        Do("frames 30");
        Transform model = token.transform.Find("Model");
        Assert.True(token.hasHitGround && token.reachedFloorTarget);
        Assert.InRange(model.position.y, 0.4f, 0.49f); // half the token's size, plus the gap and the bob
        Assert.True(token.GetComponentInChildren<Light>().enabled);
        var block = new MaterialPropertyBlock();
        // Material index 1 carries the glow, and its emissive red channel is expected at 6.
        token.mainObjectRenderer.GetPropertyBlock(block, 1);
        Assert.Equal(6f, block.GetColor("_EmissiveColor").r, 3);

        Do("grab", "frames 1");
        // Comparing the ToString forms checks the held position only to Vector3's printed
        // precision.
        Assert.Equal(new Vector3(0f, 1.2f, 0.55f).ToString(), model.position.ToString());
        Assert.Equal(1f, (model.rotation * Vector3.up).y, 3);

        // The first pocket turns the light off and the second turns it back on, and passing true
        // also finds the light on inactive objects.
        Do("pocket");
        Assert.False(token.GetComponentInChildren<Light>(true).enabled);
        Do("pocket");
        Assert.True(token.GetComponentInChildren<Light>(true).enabled);
    }
}
