/*
 * Tests the mod's messages in both directions. Two tests turn the fixture into a client, then
 * check which prefixed messages it sends to the host and how it applies the host's State snapshot.
 * The third stays the host, feeds it messages as if from client 1 and checks how it reacts.
 * Payloads are written with FastBufferWriter in the same field order that the receiving side reads
 * them.
 */
using System.Linq;
using PirateShopAccess.Example;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace PirateShopAccess.Tests;

public class ClientTests : GameTest
{
    private const string Prefix = "SelriTix.PirateShop.";

    /// <summary>
    /// This unregisters Net, starts the network as client 1 and registers Net again. The first test
    /// expects that re-registration to send exactly one Request, addressed only to id 0.
    /// </summary>
    private void BecomeClient()
    {
        Net.Unregister();
        Network.StartClient(1);
        Net.Register();
    }

    /// <summary>
    /// The payload is written into a temporary 256-byte buffer, and its bytes go to the messaging
    /// manager under the prefixed name, marked as coming from sender. The assertion fails the test
    /// if Deliver returns false for that name.
    /// </summary>
    private void Deliver(string message, ulong sender, System.Action<FastBufferWriter> write)
    {
        using var writer = new FastBufferWriter(256, Allocator.Temp);
        write(writer);
        Assert.True(Network.CustomMessagingManager.Deliver(Prefix + message, sender, writer.ToArray()));
    }

    /// <summary>
    /// The snapshot layout is active flag, activation day, key count, then each key. For example,
    /// (true, 3, "i:0", "u:1") writes true, 3, 2, "i:0", "u:1". It is sent as coming from id 0, the
    /// host.
    /// </summary>
    private void DeliverState(bool active, int day, params string[] keys) => Deliver("State", 0, w =>
    {
        w.WriteValueSafe(in active);
        w.WriteValueSafe(in day);
        int count = keys.Length;
        w.WriteValueSafe(in count);
        foreach (string k in keys) w.WriteValueSafe(k);
    });

    [Fact]
    public void AClientAsksForTheStateAndTakesTheHostsSnapshotWhole()
    {
        BecomeClient();
        Assert.Equal(new ulong[] { 0 }, Network.CustomMessagingManager.Sent.Single(m => m.Name == Prefix + "Request").Recipients);

        DeliverState(true, 3, "i:0", "u:1");
        Assert.True(State.Active);
        Assert.Equal(3, State.ActivationDay);
        Assert.Equal(new[] { "i:0", "u:1" }, State.Used.OrderBy(k => k));
        Assert.Contains("Pirate Shop active!", Output);

        // A snapshot with no keys must leave Used empty, so the client replaces its whole state
        // rather than merging it with the old one.
        DeliverState(false, -1);
        Assert.False(State.Active);
        Assert.Empty(State.Used);
        Assert.Contains("Pirate Shop closed", Output);
    }

    [Fact]
    public void AClientsPickupUseAndPlunderAreReportedToTheHost()
    {
        PirateTokenItem token = SpawnToken();
        BecomeClient();
        Do("grab");
        // The fields are read back in the order the client wrote them: first the network object
        // id, then the finder's name.
        var reader = new FastBufferReader(SentTo("Found").Single(), Allocator.Temp);
        reader.ReadValueSafe(out ulong id);
        reader.ReadValueSafe(out string finder);
        Assert.Equal((token.NetworkObject.NetworkObjectId, "Host"), (id, finder));
        Assert.DoesNotContain(Object.FindObjectsOfType<Canvas>(), c => c.name == "PirateShopAccess.Banner");

        // Using the token should only ask the host: an Activate message goes out and the hand
        // empties, but State stays inactive until a host snapshot arrives.
        Do("use");
        Assert.Single(SentTo("Activate"));
        Assert.Null(Game.Player.currentlyHeldObjectServer);
        Assert.False(State.Active);

        DeliverState(true, 0);
        // On a client, plunder is expected to route the order through serverOrders, send a Use
        // message and record the key locally.
        Do("terminal", "type plunder", "key space", "enter");
        Assert.Equal(new[] { 0 }, Game.Terminal.serverOrders.Single());
        Assert.Empty(Game.Terminal.orderedItemsFromTerminal);
        Assert.Single(SentTo("Use"));
        Assert.Contains("i:0", State.Used);
    }

    [Fact]
    public void TheHostActsOnItsClientsMessages()
    {
        PirateTokenItem token = SpawnToken();
        Deliver("Activate", 1, _ => { });
        Assert.True(State.Active);
        Deliver("Use", 1, w => w.WriteValueSafe("i:2"));
        Assert.Contains("i:2", State.Used);

        // The list is cleared so that the single-message check sees only the reply to this
        // Request, which must go to client 1 alone.
        Network.CustomMessagingManager.Sent.Clear();
        Deliver("Request", 1, _ => { });
        Assert.Equal(new ulong[] { 1 }, Network.CustomMessagingManager.Sent.Single().Recipients);

        ulong id = token.NetworkObject.NetworkObjectId;
        // The payload is the token's network id and then a finder name, matching the order the
        // client test reads back.
        Deliver("Found", 1, w => { w.WriteValueSafe(id); w.WriteValueSafe("Crewmate"); });
        Assert.Contains("first pickup by Crewmate", Output);
        Assert.Single(SentTo("Reveal"));
    }
}
