/*
 * Carries all Pirate Shop traffic as named custom messages over Netcode. Clients send used store
 * keys, activation requests and token pickups to the host, and ask for a state snapshot when they
 * register. The host applies these to State and replies with snapshots or reveal notices. When
 * running as host, the report methods call State or HostFound directly instead of sending.
 * Register must run once a NetworkManager with messaging exists, and Unregister clears the
 * handlers and the found-token record so the next session starts fresh.
 */
using System.Linq;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PirateShopAccess
{
    /// <summary>
    /// Every move that mutates shared access state funnels through the host.
    /// Clients request a snapshot when they register; the host answers with one.
    /// </summary>
    internal static class Net
    {
        const string MsgState = "SelriTix.PirateShop.State";
        const string MsgRequest = "SelriTix.PirateShop.Request";
        const string MsgUse = "SelriTix.PirateShop.Use";
        const string MsgActivate = "SelriTix.PirateShop.Activate";
        const string MsgFound = "SelriTix.PirateShop.Found";
        const string MsgReveal = "SelriTix.PirateShop.Reveal";

        /// <summary>
        /// Lists every message name so Unregister can drop the handlers whichever role registered
        /// them.
        /// </summary>
        static readonly string[] AllMessages =
        {
            MsgState, MsgRequest, MsgUse, MsgActivate, MsgFound, MsgReveal
        };

        /// <summary>Host-only record of which tokens have already been found today.</summary>
        internal static readonly FirstFind Found = new FirstFind();

        /// <summary>
        /// Guards against registering handlers twice; only Unregister clears it.
        /// </summary>
        static bool _registered;

        public static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        public static void Register()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Returns quietly when networking is not up yet, leaving _registered false so a later
            // call can still register.
            if (_registered || nm == null || nm.CustomMessagingManager == null) return;
            CustomMessagingManager mm = nm.CustomMessagingManager;
            // The host registers only the client-to-host handlers and a client only the
            // host-to-client ones, so each message name is handled on one side.
            if (nm.IsServer)
            {
                mm.RegisterNamedMessageHandler(MsgRequest, OnRequest);
                mm.RegisterNamedMessageHandler(MsgUse, OnUse);
                mm.RegisterNamedMessageHandler(MsgActivate, OnActivate);
                mm.RegisterNamedMessageHandler(MsgFound, OnFound);
            }
            else
            {
                mm.RegisterNamedMessageHandler(MsgState, OnState);
                mm.RegisterNamedMessageHandler(MsgReveal, OnReveal);
                // Sent right after the client handlers are in place, so the host's snapshot reply
                // is not missed.
                SendToHost(MsgRequest, null);
            }
            _registered = true;
        }

        public static void Unregister()
        {
            CustomMessagingManager mm = NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;
            if (mm != null)
                foreach (string m in AllMessages)
                    try { mm.UnregisterNamedMessageHandler(m); } catch (System.Exception) { }
            _registered = false;
            Found.Reset();
        }

        // ----- client -> host -----

        public static void ReportUsed(string key)
        {
            if (IsHost) { State.HostMarkUsed(key); return; }
            // The client marks the key used at once, so it reads as used before the host answers,
            // and then tells the host.
            State.LocalMarkUsed(key);
            SendToHost(MsgUse, w => w.WriteValueSafe(key));
        }

        public static void RequestActivate()
        {
            if (IsHost) { State.HostActivate(); return; }
            SendToHost(MsgActivate, null);
        }

        /// <summary>Runs on a local pickup. The host handles it directly; clients report it to the host.</summary>
        public static void ReportFound(PirateTokenItem token, string finder)
        {
            if (token == null) return;
            if (IsHost)
            {
                HostFound(token, finder);
                return;
            }
            NetworkObject netObj = token.NetworkObject;
            // Only a spawned network object has an id the host can resolve back to the same token.
            if (netObj == null || !netObj.IsSpawned)
            {
                Plugin.Log.LogWarning("Pirate token reveal: picked up a token that isn't spawned on the network.");
                return;
            }
            SendToHost(MsgFound, w => { w.WriteValueSafe(netObj.NetworkObjectId); w.WriteValueSafe(finder ?? ""); });
        }

        static void HostFound(PirateTokenItem token, string finder)
        {
            // Claim works on object identity, so a host pickup and a client report of the same
            // token resolve to one instance, and only the first of them reveals.
            if (!Found.Claim(token)) return; // not the first pickup today
            finder = string.IsNullOrEmpty(finder) ? "A crewmate" : finder;
            Plugin.Log.LogInfo($"Pirate token: first pickup by {finder}; revealing it to the whole crew.");
            BroadcastReveal(finder);
            // The host plays its own popup here because BroadcastReveal leaves the server's client
            // id out of the recipients.
            Popup.Reveal(finder);
        }

        static void BroadcastReveal(string finder)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            System.Collections.Generic.List<ulong> recipients = nm.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToList();
            if (recipients.Count == 0) return;
            // Starts at 128 bytes and may grow to 4096 to fit the finder name.
            using var writer = new FastBufferWriter(128, Allocator.Temp, 4096);
            writer.WriteValueSafe(finder ?? "");
            nm.CustomMessagingManager.SendNamedMessage(MsgReveal, recipients, writer, NetworkDelivery.ReliableSequenced);
        }

        // ----- host -> clients -----

        public static void BroadcastState(ulong? onlyClient = null)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
            var recipients = onlyClient.HasValue
                ? new System.Collections.Generic.List<ulong> { onlyClient.Value }
                : nm.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToList();
            if (recipients.Count == 0) return;
            // Snapshot layout is active flag, activation day, key count, then each key; OnState
            // must read in exactly this order.
            string[] keys = State.Used.ToArray();
            // The buffer may grow to 64 KiB, and fragmented delivery lets a long key list span
            // more than one packet.
            using (var writer = new FastBufferWriter(256, Allocator.Temp, 64 << 10))
            {
                writer.WriteValueSafe(State.Active);
                writer.WriteValueSafe(State.ActivationDay);
                writer.WriteValueSafe(keys.Length);
                foreach (string k in keys)
                    writer.WriteValueSafe(k);
                nm.CustomMessagingManager.SendNamedMessage(MsgState, recipients, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
        }

        static void OnState(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out bool active);
            reader.ReadValueSafe(out int day);
            reader.ReadValueSafe(out int count);
            // Clamps a negative or oversized count into 0 to 4096 before allocating; for example,
            // a count of 10000 reads only 4096 keys.
            count = System.Math.Max(0, System.Math.Min(count, 4096));
            string[] keys = new string[count];
            for (int i = 0; i < count; i++)
                reader.ReadValueSafe(out keys[i]);
            State.ApplyFromHost(active, day, keys);
        }

        static void OnRequest(ulong sender, FastBufferReader reader)
        {
            // Answers only the requesting client rather than everyone.
            BroadcastState(sender);
        }

        static void OnUse(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string key);
            State.HostMarkUsed(key);
        }

        static void OnActivate(ulong sender, FastBufferReader reader)
        {
            State.HostActivate();
        }

        static void OnFound(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong netId);
            reader.ReadValueSafe(out string clientName);
            NetworkManager nm = NetworkManager.Singleton;
            // Ignores ids the host does not have spawned, such as a token that has already
            // despawned.
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out NetworkObject netObj))
                return;
            if (netObj == null) return;
            PirateTokenItem token = netObj.GetComponent<PirateTokenItem>();
            if (token == null) return;
            StartOfRound round = StartOfRound.Instance;
            // Prefers the host's own record of the sender's player name, living or dead, and falls
            // back to the name the client sent.
            PlayerControllerB finder = round != null ? round.allPlayerScripts.FirstOrDefault(x => x != null && x.actualClientId == sender && (x.isPlayerControlled || x.isPlayerDead)) : null;
            HostFound(token, finder != null ? finder.playerUsername : clientName);
        }

        static void OnReveal(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out string finder);
            Popup.Reveal(finder);
        }

        // ----- helpers -----

        static void SendToHost(string name, System.Action<FastBufferWriter> write)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            using var writer = new FastBufferWriter(256, Allocator.Temp, 4096);
            // A null write action sends an empty message, as the snapshot request does.
            write?.Invoke(writer);
            nm.CustomMessagingManager.SendNamedMessage(name, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
    }
}
