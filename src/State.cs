using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PirateShopAccess;

/// <summary>
/// Whether the Pirate Shop is open today and which purchases have already been
/// handed out for free.
/// </summary>
internal static class State
{
    private const string SaveKey = "SelriTix_PirateShopAccess";

    /// <summary>True while the shop is open.</summary>
    public static bool Active { get; private set; }

    /// <summary>The day number the shop was opened for, or -1 while it is closed.</summary>
    public static int ActivationDay { get; private set; } = -1;

    /// <summary>The keys of the purchases already handed out today.</summary>
    private static readonly HashSet<string> UsedToday = new();
    /// <summary>
    /// This is a read-only view of the live set, not a copy, so marks made later show through it.
    /// </summary>
    public static IReadOnlyCollection<string> Used => UsedToday;

    /// <summary>True if this purchase may be handed out and paid for right now.</summary>
    public static bool IsFree(string key) => Active && key != null && !UsedToday.Contains(key);

    /// <summary>
    /// May the shop be opened right now? Not while the ship is leaving.
    /// </summary>
    internal static bool CanActivate =>
        StartOfRound.Instance != null && !StartOfRound.Instance.shipIsLeaving;

    // HOST ------------------------------------------------------------------

    /// <summary>The host has accepted a token. The shop is open for the rest of today.</summary>
    public static void HostActivate()
    {
        if (!Net.IsHost || !CanActivate)
            return;

        // A second token never reopens the shop, so today's list of used keys is not wiped.
        if (Active)
        {
            Plugin.Log.LogInfo("Pirate Shop is already active; token ignored.");
            return;
        }

        int today = StartOfRound.Instance.gameStats.daysSpent;
        // A fresh activation starts with no purchase used.
        Set(true, today, Array.Empty<string>());

        Plugin.Log.LogInfo($"Pirate Shop activated for today only (day {today}).");
        Net.BroadcastState();
    }

    /// <summary>End today's shop.</summary>
    public static void HostDeactivate(string reason)
    {
        if (!Net.IsHost || !Active)
            return;

        // Closing always empties the used keys, because Set keeps them only while active.
        Set(false, -1, Array.Empty<string>());

        // A challenge file's save is left alone.
        if (GameNetworkManager.Instance != null &&
            !StartOfRound.Instance.isChallengeFile)
        {
            DeleteSave(GameNetworkManager.Instance.currentSaveFileName);
        }

        Plugin.Log.LogInfo($"Pirate Shop ended: {reason}.");
        Net.BroadcastState();
    }

    /// <summary>
    /// The host has given a purchase away for free; the other players are told.
    /// </summary>
    public static void HostMarkUsed(string key)
    {
        if (!Net.IsHost || !Active || string.IsNullOrEmpty(key))
            return;

        // Add is false for a key already marked, so a duplicate causes no broadcast.
        if (UsedToday.Add(key))
            Net.BroadcastState();
    }

    /// <summary>
    /// The client's own record of a free purchase, made before the host's update arrives.
    /// </summary>
    public static void LocalMarkUsed(string key)
    {
        // This never broadcasts. The host's next state replaces the whole set, so a local mark the
        // host lacks is dropped then.
        if (Active && !string.IsNullOrEmpty(key))
            UsedToday.Add(key);
    }

    // CLIENT ----------------------------------------------------------------

    public static void ApplyFromHost(bool active, int day, string[] used)
    {
        // This is a full replace, not a merge: Set clears UsedToday before copying the host's keys
        // in.
        Set(active, day, used);
    }

    /// <summary>Start from nothing.</summary>
    public static void ResetLocal()
    {
        Active = false;
        ActivationDay = -1;
        UsedToday.Clear();
    }

    // ----------------------------------------------------------------------

    private static void Set(bool active, int day, IEnumerable<string> used)
    {
        // This is read before Active changes, so the HUD announces only a real open or close.
        bool wasActive = Active;

        Active = active;
        ActivationDay = active ? day : -1;
        UsedToday.Clear();

        if (active)
        {
            foreach (var key in used)
                if (!string.IsNullOrEmpty(key))
                    UsedToday.Add(key);
        }

        if (wasActive != active)
            Hud.AnnounceStateChange(active);
    }

    /// <summary>"0" while closed, otherwise the day and the used keys.</summary>
    public static string Serialize()
    {
        if (!Active)
            return "0";

        // Day 5 with keys a and b gives "day|5|a,b". With no keys it gives "day|5|", whose third
        // part is empty.
        return $"day|{ActivationDay}|{string.Join(",", UsedToday)}";
    }

    // One value rather than three, so a save can never hold the flag without the day.
    public static void Save(string saveFile)
    {
        try
        {
            ES3.Save(SaveKey, Serialize(), saveFile);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Could not save Pirate Shop state: {ex}");
        }
    }

    public static void Load(string saveFile)
    {
        // A missing key, a throwing load or a null value all end up as "0", which means closed.
        string value = "0";

        try
        {
            if (ES3.KeyExists(SaveKey, saveFile))
                value = ES3.Load<string>(SaveKey, saveFile, "0");
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Could not load Pirate Shop state: {ex}");
        }

        var parts = (value ?? "0").Split('|');

        // The state comes back only for the same day it was opened. StartOfRound.Instance must
        // already exist here.
        if (parts.Length == 3 && parts[0] == "day" &&
            int.TryParse(parts[1], out int day) &&
            day == StartOfRound.Instance.gameStats.daysSpent)
        {
            // "".Split(',') would yield one empty key, so an empty list is handled on its own.
            var used = parts[2].Length > 0 ? parts[2].Split(',') : Array.Empty<string>();

            Active = true;
            ActivationDay = day;
            UsedToday.Clear();

            foreach (var id in used.Where(id => id.Length > 0))
                UsedToday.Add(id);

            Plugin.Log.LogInfo(
                $"Pirate Shop restored from save (day {day}, {UsedToday.Count} used today).");
            return;
        }

        // Unlike Set, this makes no HUD announcement.
        ResetLocal();

        // Anything but a matching day number is out of date, so it is cleared away.
        if (value != "0")
            DeleteSave(saveFile);
    }

    public static void DeleteSave(string saveFile)
    {
        try
        {
            if (ES3.KeyExists(SaveKey, saveFile))
                ES3.DeleteKey(SaveKey, saveFile);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Could not clear Pirate Shop save: {ex}");
        }
    }
}
