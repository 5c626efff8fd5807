/*
 * Shows a scrollable terminal list of the entries that State reports as free, lets the player tick
 * up to MaxPicks of them, and then takes them. PlunderSubmitPatch catches a typed "plunder" and
 * calls Open, which builds the entries and paints the screen. Runner calls Tick every frame to
 * handle keys and repaint. Enter while the view is open calls Confirm, which orders the items,
 * buys the unlockables and then closes the view. All state sits in static fields, with a non-null
 * _entries meaning open; the quit patch closes the view, and the LoadNewNode postfix adds the hint
 * to the store page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PirateShopAccess;

/// <summary>
/// The plunder view: every free entry the crew can still take today, offered once.
///
/// One stock pool, two game calls. Items are ordered onto the drop ship through the game's own
/// order path. Ship upgrades and decor go through BuyShipUnlockableServerRpc.
///
/// Picks are a list of our own, never the game's cart. `numberOfItemsInDropship` caps how many
/// items can still be taken.
/// </summary>
internal static class Plunder
{
    /// <summary>
    /// Limits the total number of ticks, and is also the drop ship capacity that ItemSpace
    /// subtracts the current load from.
    /// </summary>
    public const int MaxPicks = 12;

    private enum Kind { Item, Unlockable }

    /// <summary>
    /// Key is "i:{index}" or "u:{id}", the string passed to State.IsFree and Net.ReportUsed. Index
    /// points into buyableItemsList or the unlockables list, and Blocked holds the reason shown for
    /// an entry, or null when it can be ticked.
    /// </summary>
    private class Entry
    {
        public string Name = "";
        public string Key = "";
        public string? Section;
        public Kind Kind;
        public int Index;
        public bool Picked;
        public string? Blocked;
    }

    /// <summary>
    /// Number of list rows visible at once; Render scrolls a window of this size around the cursor.
    /// </summary>
    private const int WindowRows = 14;

    /// <summary>
    /// Accessor for the terminal's private modifyingText flag, which Render and Confirm raise just
    /// before they replace the screen text.
    /// </summary>
    private static readonly AccessTools.FieldRef<Terminal, bool> ModifyingText =
        AccessTools.FieldRefAccess<Terminal, bool>("modifyingText");

    private static List<Entry>? _entries;
    private static int _cursor;
    /// <summary>
    /// The last text Render wrote. Tick compares it with the screen so it can repaint when
    /// something else has replaced the text.
    /// </summary>
    private static string? _rendered;
    /// <summary>
    /// The richText setting from before Open, put back by Close.
    /// </summary>
    private static bool _savedRichText;
    private static Terminal? _terminal;

    public static bool IsOpen => _entries != null;

    public static string StoreHint =>
        $"Pirate Shop: type 'plunder' to take what's free today (pick up to {MaxPicks}).";

    public static void Open(Terminal t)
    {
        _terminal = t;
        _entries = BuildEntries(t);
        _cursor = 0;
        _savedRichText = t.screenText.richText;
        t.screenText.richText = true; // for the colour on what is blocked
        Plugin.Log.LogInfo($"Pirate Shop: plunder opened with {_entries.Count} free entries.");
        Render();
    }

    /// <summary>Tears the view down and optionally goes back to the store page.</summary>
    public static void Close(bool reloadStore)
    {
        // Does nothing when already closed, so the quit patch and the error path can both call it
        // without harm.
        if (!IsOpen) return;
        var t = _terminal;
        // State is cleared before the terminal is touched, so the view counts as closed even when
        // no terminal is held.
        _entries = null;
        _rendered = null;
        _terminal = null;
        if (t == null) return;
        t.screenText.richText = _savedRichText;
        if (reloadStore)
        {
            var store = FindStoreNode(t);
            if (store != null) t.LoadNewNode(store);
        }
    }

    /// <summary>
    /// The store page is the special-keyword result of the keyword "store"; the result is null when
    /// no such keyword exists.
    /// </summary>
    internal static TerminalNode? FindStoreNode(Terminal t) =>
        t.terminalNodes?.allKeywords?.FirstOrDefault(k => k != null && k.word == "store")?.specialKeywordResult;

    private static List<Entry> BuildEntries(Terminal t)
    {
        var list = new List<Entry>();

        if (t.buyableItemsList != null)
            for (var i = 0; i < t.buyableItemsList.Length; i++)
            {
                var item = t.buyableItemsList[i];
                var key = $"i:{i}";
                // Null, unnamed and non-free items are skipped, and the key uses the array index,
                // so it depends on the order of buyableItemsList.
                if (item == null || string.IsNullOrWhiteSpace(item.itemName) || !State.IsFree(key)) continue;
                list.Add(new Entry { Name = item.itemName, Key = key, Kind = Kind.Item, Index = i, Section = "ITEMS" });
            }

        var round = StartOfRound.Instance;
        var unlockables = round != null ? round.unlockablesList?.unlockables : null;
        if (unlockables != null)
        {
            // Tracks ids already added, so an unlockable that is both always in stock and in the
            // decor selection is listed once, under SHIP UPGRADES.
            var seen = new HashSet<int>();
            void Add(int id, string section)
            {
                // Ids outside the list are ignored, and so are unlockables already owned or not
                // free.
                if (id < 0 || id >= unlockables.Count || !seen.Add(id)) return;
                var u = unlockables[id];
                var key = $"u:{id}";
                if (u == null || string.IsNullOrWhiteSpace(u.unlockableName) || u.hasBeenUnlockedByPlayer
                    || u.alreadyUnlocked || !State.IsFree(key)) return;
                list.Add(new Entry { Name = u.unlockableName, Key = key, Kind = Kind.Unlockable, Index = id, Section = section });
            }

            // Upgrades are sorted by name and follow the items, with decor after them in selection
            // order, so each section header appears once in the list.
            foreach (var id in Enumerable.Range(0, unlockables.Count)
                         .Where(i => unlockables[i] is { alwaysInStock: true })
                         .OrderBy(i => unlockables[i].unlockableName))
                Add(id, "SHIP UPGRADES");
            if (t.ShipDecorSelection != null)
                foreach (var dec in t.ShipDecorSelection)
                    if (dec != null) Add(dec.shipUnlockableID, "DECOR");
        }

        return list;
    }

    /// <summary>
    /// How many more items the drop ship can take; none while a vehicle is on the way.
    /// </summary>
    private static int ItemSpace(Terminal t) =>
        t.vehicleInDropship ? 0 : Math.Max(0, MaxPicks - t.numberOfItemsInDropship);

    /// <summary>
    /// Whether an unlockable can be taken now: the ship must be in orbit or landed, and its
    /// animator idle.
    /// </summary>
    private static bool ShipReady()
    {
        var s = StartOfRound.Instance;
        if (s == null || (!s.inShipPhase && !s.shipHasLanded)) return false;
        // A ship without an animator counts as ready; otherwise the current state on layer 0 must
        // carry the "ShipIdle" tag.
        return s.shipAnimator == null || s.shipAnimator.GetCurrentAnimatorStateInfo(0).tagHash == Animator.StringToHash("ShipIdle");
    }

    private static void UpdateBlocked(Terminal t)
    {
        var count = _entries!.Count(e => e.Picked);
        var items = _entries!.Count(e => e.Picked && e.Kind == Kind.Item);
        var space = ItemSpace(t);
        var ready = ShipReady();
        foreach (var e in _entries)
        {
            // Picked entries are never blocked, so they can always be unticked. The first matching
            // reason wins: with 2 items picked and space 2, unpicked items show "drop ship full"
            // while unlockables stay open.
            e.Blocked = null;
            if (e.Picked) continue;
            if (count >= MaxPicks) e.Blocked = $"{MaxPicks} picked";
            else if (e.Kind == Kind.Item && t.vehicleInDropship) e.Blocked = "Cruiser on the way";
            else if (e.Kind == Kind.Item && items >= space) e.Blocked = "drop ship full";
            else if (e.Kind == Kind.Unlockable && !ready) e.Blocked = "wait until the ship is still";
        }
    }

    /// <summary>Arrow keys and Space move and tick, Backspace leaves; repaints when the screen changed.</summary>
    public static void Tick()
    {
        if (!IsOpen) return;
        var t = _terminal;
        // Leaving the terminal, or State turning inactive, closes the view. The store page is
        // reloaded only when the terminal is still in use.
        if (t == null || !t.terminalInUse || !State.Active) { Close(t != null && t.terminalInUse); return; }

        var k = Keyboard.current;
        var navigated = false;
        if (k != null && _entries!.Count > 0)
        {
            // Adding Count before the modulo keeps the result non-negative, so the cursor wraps:
            // at 0 of 5 entries it becomes (0 + 5 - 1) % 5 = 4.
            if (k.upArrowKey.wasPressedThisFrame) { _cursor = (_cursor + _entries.Count - 1) % _entries.Count; navigated = true; }
            if (k.downArrowKey.wasPressedThisFrame) { _cursor = (_cursor + 1) % _entries.Count; navigated = true; }
            if (k.leftArrowKey.wasPressedThisFrame || k.rightArrowKey.wasPressedThisFrame || k.spaceKey.wasPressedThisFrame)
            {
                Toggle(t, _entries[_cursor]);
                navigated = true;
            }
        }

        // Backspace closes the view and returns to the store page, even when a tick was made on
        // the same frame.
        if (k != null && k.backspaceKey.wasPressedThisFrame) { Close(reloadStore: true); return; }

        // Also repaints when the screen no longer matches _rendered, for instance after the game
        // has written its own text.
        if (navigated || t.screenText.text != _rendered) Render();
    }

    private static void Toggle(Terminal t, Entry e)
    {
        // Unticking is always allowed. Ticking first recomputes Blocked so that the check uses the
        // current counts.
        if (e.Picked) { e.Picked = false; return; }
        UpdateBlocked(t);
        if (e.Blocked == null) e.Picked = true;
    }

    // ---------------------------------------------------------------- rendering

    private static void Render()
    {
        var t = _terminal!;
        UpdateBlocked(t);
        var sb = new StringBuilder();
        sb.Append("\n\nPIRATE SHOP: PLUNDER (TODAY ONLY)\n");
        var count = _entries!.Count(e => e.Picked);
        sb.Append($"Picked {count}/{MaxPicks}. Up/Down: move   Left/Right/Space: tick\nEnter: take them   Backspace: back\n\n");

        if (_entries.Count == 0)
        {
            sb.Append("Nothing left to plunder today.\n");
        }
        else
        {
            // Centres the window on the cursor. With 30 entries and the cursor at 20, start =
            // clamp(13, 0, 16) = 13 and end = 27; with the cursor at 28, start clamps to 16 and
            // end = 30.
            var start = Mathf.Clamp(_cursor - WindowRows / 2, 0, Math.Max(0, _entries.Count - WindowRows));
            var end = Math.Min(_entries.Count, start + WindowRows);
            if (start > 0) sb.Append("   ...\n");
            // Begins with the section of the entry just above the window, so no header is drawn
            // when the window opens partway through a section.
            string? lastSection = start > 0 ? _entries[start - 1].Section : null;
            for (var i = start; i < end; i++)
            {
                var e = _entries[i];
                if (e.Section != lastSection) { sb.Append(e.Section).Append(":\n"); lastSection = e.Section; }
                var box = e.Picked ? "[x]" : e.Blocked != null ? "[-]" : "[ ]";
                var line = $"{(i == _cursor ? ">" : " ")} {box} {e.Name}";
                if (e.Blocked != null)
                    line = $"<color=#3f6b3f>{line}{(i == _cursor ? "  (" + e.Blocked + ")" : "")}</color>";
                sb.Append(line).Append('\n');
            }
            if (end < _entries.Count) sb.Append("   ...\n");
        }
        sb.Append('\n');

        _rendered = sb.ToString();
        // Replaces the screen and current text and sets textAdded to 0, so none of the painted
        // text counts as typed input; the caret goes to the end.
        ModifyingText(t) = true;
        t.screenText.text = _rendered;
        t.currentText = _rendered;
        t.textAdded = 0;
        t.screenText.caretPosition = _rendered.Length;
    }

    /// <summary>
    /// Takes the picks: the items are ordered onto the drop ship, and each upgrade or decor is
    /// bought through BuyShipUnlockableServerRpc.
    /// </summary>
    public static void Confirm()
    {
        var t = _terminal!;
        UpdateBlocked(t);
        // Freeness is checked again here, so a pick that stopped being free after Open is dropped.
        var picks = _entries!.Where(e => e.Picked && State.IsFree(e.Key)).ToList();
        if (picks.Count == 0) { Render(); return; }

        var used = new List<string>();
        // Only the first ItemSpace(t) item picks, in list order, are ordered.
        var goods = picks.Where(e => e.Kind == Kind.Item).Take(ItemSpace(t)).ToList();
        if (goods.Count > 0)
        {
            foreach (var e in goods) { t.orderedItemsFromTerminal.Add(e.Index); t.numberOfItemsInDropship++; }
            // A client sends the whole order list with the unchanged group credits through
            // BuyItemsServerRpc, then clears it. The host pushes credits and drop ship count to
            // the clients instead.
            if (!t.IsServer)
            {
                t.useCreditsCooldown = true;
                t.BuyItemsServerRpc(t.orderedItemsFromTerminal.ToArray(), t.groupCredits, t.numberOfItemsInDropship);
                t.orderedItemsFromTerminal.Clear();
            }
            else
            {
                t.SyncGroupCreditsClientRpc(t.groupCredits, t.numberOfItemsInDropship);
            }
            // Only the items actually ordered are reported as used and listed.
            foreach (var e in goods) { Net.ReportUsed(e.Key); used.Add(e.Name); }
        }

        // Unlockables are bought, reported and listed only when the ship is ready at this moment;
        // otherwise none of them are.
        if (ShipReady())
        {
            var s = StartOfRound.Instance;
            foreach (var e in picks.Where(e => e.Kind == Kind.Unlockable))
            {
                s.BuyShipUnlockableServerRpc(e.Index, t.groupCredits);
                Net.ReportUsed(e.Key);
                used.Add(e.Name);
            }
        }

        Plugin.Log.LogInfo($"Pirate Shop: plundered {used.Count}: {string.Join(", ", used)}");

        // The terminal is kept in t because Close clears _terminal; the summary then replaces the
        // screen without a reload of the store page.
        Close(reloadStore: false);
        var msg = new StringBuilder("\n\nPIRATE SHOP: PLUNDERED\n\n");
        foreach (var n in used) msg.Append("* ").Append(n).Append('\n');
        if (goods.Count > 0) msg.Append($"\nItems arrive on the drop ship ({t.numberOfItemsInDropship} on route).\n");
        if (used.Any(n => picks.Any(p => p.Name == n && p.Kind == Kind.Unlockable)))
            msg.Append("Press B to move and place objects in the ship.\n");
        msg.Append('\n');
        ModifyingText(t) = true;
        t.screenText.text = msg.ToString();
        t.currentText = t.screenText.text;
        t.textAdded = 0;
    }
}

/// <summary>
/// Typing "plunder" at the terminal opens the view; Enter while it is open takes the picks.
/// </summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.OnSubmit))]
internal static class PlunderSubmitPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Terminal __instance)
    {
        try
        {
            // When the terminal is not in use, the game's own OnSubmit runs untouched.
            if (!__instance.terminalInUse) return true;

            // While the view is open, any Enter confirms, and returning false skips the game's
            // OnSubmit.
            if (Plunder.IsOpen)
            {
                Plunder.Confirm();
                Refocus(__instance);
                return false;
            }

            if (!State.Active || __instance.textAdded <= 0) return true;
            var line = __instance.screenText.text;
            // textAdded counts the characters typed at the end of the screen text. That tail is
            // trimmed and lower-cased, so " PLUNDER " matches.
            if (line[Math.Max(0, line.Length - __instance.textAdded)..].Trim().ToLowerInvariant() != "plunder") return true;
            Plunder.Open(__instance);
            Refocus(__instance);
            return false;
        }
        catch (Exception ex)
        {
            // On any exception the error is logged, the view is closed and the game's OnSubmit
            // runs as usual.
            Plugin.Log.LogError($"Pirate Shop plunder failed: {ex}");
            Plunder.Close(reloadStore: false);
            return true;
        }
    }

    /// <summary>
    /// Puts the input field back into editing after the submit.
    /// </summary>
    private static void Refocus(Terminal t)
    {
        t.screenText.ActivateInputField();
        t.screenText.Select();
    }
}

/// <summary>Quitting the terminal closes the view.</summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.QuitTerminal))]
internal static class PlunderQuitPatch { [HarmonyPrefix] private static void Prefix() => Plunder.Close(reloadStore: false); }

/// <summary>While the shop is open, the store page ends with the hint to type `plunder`.</summary>
[HarmonyPatch(typeof(Terminal), nameof(Terminal.LoadNewNode))]
internal static class PlunderStoreHintPatch
{
    [HarmonyPostfix]
    private static void Postfix(Terminal __instance, TerminalNode node)
    {
        // Runs after the game has written the page, and acts only for the store node while State
        // is active; currentText is kept in step with the screen.
        if (!State.Active || node == null || node != Plunder.FindStoreNode(__instance)) return;
        __instance.screenText.text += Plunder.StoreHint + "\n\n";
        __instance.currentText = __instance.screenText.text;
    }
}
