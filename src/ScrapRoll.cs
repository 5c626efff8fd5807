/*
 * Harmony postfix on level scrap spawning. On the host only, it rolls an independent chance for
 * each scrap item left in the level and spawns up to a configured number of tokens near randomly
 * chosen scrap. The roll is skipped while the shop is active unless spawning then is allowed. Any
 * exception is logged, so a failed roll cannot break the stock scrap spawning.
 */
using System;
using System.Linq;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PirateShopAccess
{
    /// <summary>
    /// After stock scrap spawning, roll once per scrap item for a chance at a token.
    /// With P = 1/(targetDays * baselineScrapPerDay): each moon's token chance is
    /// <i>proportional to its scrap count</i> (more scrap = more chances = more tokens),
    /// while the per-item chance P never changes. targetDays only sets how many days of
    /// scrap it takes for a typical (baseline-sized) moon to earn one token.
    /// Host-only.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    internal static class ScrapRoll
    {
        static readonly System.Random Rng = new System.Random();

        /// <summary>Per-item chance P at the current config settings (clamped to 1).</summary>
        public static double PerItemChance
        {
            get
            {
                // Both inputs are floored at 0.01 and the result capped at 1. For example, 15 days
                // and 15 scrap give 1/225, about 0.444%, while 0 days gives 1/(0.01 x 15), about
                // 6.7, which is capped to 1.
                double days = Math.Max(0.01, Plugin.TargetDaysPerDrop.Value);
                double baseline = Math.Max(0.01, Plugin.BaselineScrapPerDay.Value);
                return Math.Min(1.0, 1.0 / (days * baseline));
            }
        }

        [HarmonyPostfix]
        static void Postfix(RoundManager __instance)
        {
            try
            {
                if (!__instance.IsServer) return;
                if (State.Active && !Plugin.SpawnWhileActive.Value) return;

                // Scrap lying in the level: not in the ship or the elevator, and not a token itself.
                var grabbables = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                    .Where(g => g != null && g.itemProperties != null && g.itemProperties.isScrap && !g.isInShipRoom && !g.isInElevator && !(g is PirateTokenItem))
                    .ToList();

                double p = PerItemChance; // constant across the loop below
                int rolls = grabbables.Count;
                int spawned = 0;
                for (int i = 0; i < rolls; i++)
                {
                    if (Rng.NextDouble() < p)
                        spawned++;
                }
                // Successes are counted first and then capped, and a negative max yields zero; for
                // example, 3 hits with a max of 1 spawn one token.
                spawned = Math.Min(spawned, Math.Max(0, Plugin.MaxPerDay.Value));

                // Diagnostic: confirms the roll actually ran and whether it rolled and just missed.
                Plugin.Log.LogInfo($"Pirate Shop roll: {rolls} scrap x {p:P3} -> {spawned} token(s).");

                for (int i = 0; i < spawned && grabbables.Count > 0; i++)
                {
                    // Spots are picked with replacement, so two tokens can land 0.25 above the
                    // same item.
                    GrabbableObject scrap = grabbables[Rng.Next(grabbables.Count)];
                    TokenRegistry.TrySpawn(scrap.transform.position + Vector3.up * 0.25f);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Pirate Shop scrap roll failed: {e}");
            }
        }
    }
}
