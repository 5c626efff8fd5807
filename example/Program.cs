/*
 * Drives the plug-in from the console as the game would. The Host constructor starts a
 * NetworkManager as host or client and registers item prefabs. It then loads the plug-in and runs
 * one frame, and only after that builds the ship, terminal, HUD and player. Main reads one command
 * a line until "exit" or end of input, hands each to Run and then calls Show. Run acts only
 * through the public fields the constructor filled, calling game methods and advancing with
 * PlayerLoop.RunFrame, and returns a reason text when a command can't be done. Look and Show only
 * read the scene and print it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using ModMenu;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;

namespace PirateShopAccess.Example;

/// <summary>
/// Plays the game's part: a hosted game, or a client joined to one, with the plug-in loaded as
/// BepInEx does, then a player's actions, one command a line.
/// </summary>
public class Host
{
    /// <summary>
    /// These are filled in by the constructor and StartRound; the null! initialisers only quiet
    /// nullable warnings, so none may be read before the constructor has finished.
    /// </summary>
    public NetworkManager Network = null!;
    public StartOfRound Round = null!;
    public RoundManager Level = null!;
    public Terminal Terminal = null!;
    public PlayerControllerB Player = null!;
    public TerminalNode StoreNode = null!;
    /// <summary>
    /// Keyed by item name in the order AddItem is called, and that order also gives each prefab its
    /// hash: Cookie mold pan 1, Gold bar 2, Apparatus 3, Large axle 4, then Flashlight 5, Shovel 6,
    /// Walkie-talkie 7.
    /// </summary>
    public readonly Dictionary<string, Item> Items = new();
    /// <summary>
    /// Decides both whether LoadPlugin lists the Mod Menu among the loaded plug-ins and whether the
    /// "menu" command is accepted.
    /// </summary>
    private readonly bool _modMenu;

    /// <summary>
    /// Sets up the game up to a started round, with the plug-in loaded: hosted, and open to one more
    /// player on a port other than 0, or joined to the host on that port.
    /// </summary>
    public Host(bool modMenu = true, int port = 0, bool join = false)
    {
        _modMenu = modMenu;
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        // Set before starting, so the start call below uses it.
        Network.Port = port;
        if (join) Network.StartClient(); else Network.StartHost();
        // Its Awake sets GameNetworkManager.Instance, which StartRound and the save and leave
        // commands rely on.
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        // Vanilla items, kept inactive like assets: one- and two-handed scrap, then store items.
        AddItem("Cookie mold pan", true, false, new Vector3(0.3f, 0.05f, 0.3f));
        AddItem("Gold bar", true, false, new Vector3(0.25f, 0.08f, 0.1f));
        AddItem("Apparatus", true, true, new Vector3(0.6f, 0.5f, 0.4f));
        AddItem("Large axle", true, true, new Vector3(0.2f, 0.2f, 1.2f));
        foreach (string name in new[] { "Flashlight", "Shovel", "Walkie-talkie" })
            AddItem(name, false, false, new Vector3(0.1f, 0.1f, 0.4f));
        // The plug-in loads and one frame runs before StartRound creates any round object, as when
        // a plug-in loads ahead of a round.
        LoadPlugin();
        PlayerLoop.RunFrame();
        StartRound();
    }

    private void LoadPlugin()
    {
        // PluginInfos is static, so the entry is also removed explicitly when the menu is off, in
        // case an earlier Host in the same process added it.
        if (_modMenu) Chainloader.PluginInfos["zenlebex.lethalcompany.modmenu"] = new PluginInfo();
        else Chainloader.PluginInfos.Remove("zenlebex.lethalcompany.modmenu");
        // The plug-in component goes on a GameObject named as BepInEx names its own manager
        // object.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    private void AddItem(string name, bool scrap, bool twoHanded, Vector3 size)
    {
        var go = new GameObject(name);
        // While inactive, the template's components don't start, so its GrabbableObject never
        // begins to fall; RoundManager activates each spawned copy.
        go.SetActive(false);
        // Each vanilla prefab has a hash of its own, the same in every process.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(go.AddComponent<NetworkObject>(), (uint)Items.Count + 1);
        go.AddComponent<AudioSource>();
        // The mesh's bounds carry the item's size, the only shape data given.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>();
        var scan = new GameObject("ScanNode");
        scan.transform.SetParent(go.transform, false);
        scan.AddComponent<ScanNodeProperties>().headerText = name;
        // verticalOffset is half the height, so a falling copy comes to rest with its base on the
        // floor: the Apparatus, 0.5 tall, stops at y = 0.25. minValue 40 becomes each spawned
        // copy's scrap value.
        var item = ScriptableObject.Instantiate(new Item { name = name, itemName = name, isScrap = scrap, twoHanded = twoHanded, minValue = 40, verticalOffset = size.y / 2f, spawnPrefab = go });
        go.AddComponent<GrabbableObject>().itemProperties = item;
        Items[name] = item;
        // Registered with the NetworkManager so spawned copies can be matched to this prefab by
        // its hash.
        Network.AddNetworkPrefab(go);
    }

    private void StartRound()
    {
        var ship = new GameObject("Ship");
        Round = ship.AddComponent<StartOfRound>();
        Round.shipAnimator = ship.AddComponent<Animator>();
        Round.shipAnimator.currentStateTag = "ShipIdle";
        Round.allItemsList = new AllItemsList { itemsList = Items.Values.ToList() };
        Round.unlockablesList = new UnlockablesList
        {
            unlockables = new[] { "Loud horn", "Signal translator", "Teleporter", "Cupboard", "Record player", "Disco ball" }
                .Select((n, i) => new UnlockableItem { unlockableName = n, alwaysInStock = i < 3, alreadyUnlocked = i == 3 }).ToList()
        };

        Level = new GameObject("RoundManager").AddComponent<RoundManager>();
        Level.spawnedScrapContainer = new GameObject("Environment").transform;
        // Only the four scrap items can spawn on a moon; the tools are left to the store.
        Level.spawnableScrap = Items.Values.Where(i => i.isScrap).ToList();

        new GameObject("HUD").AddComponent<HUDManager>().controlTipLines = new[] { new GameObject("Tip").AddComponent<TextMeshProUGUI>() };

        Terminal = new GameObject("Terminal").AddComponent<Terminal>();
        Terminal.screenText = Terminal.gameObject.AddComponent<TMP_InputField>();
        // The crew starts with 60 credits.
        Terminal.groupCredits = 60;
        Terminal.buyableItemsList = Items.Values.Where(i => !i.isScrap).ToArray();
        Terminal.ShipDecorSelection = new List<TerminalNode> { new() { shipUnlockableID = 4 }, new() { shipUnlockableID = 5 } };
        // The store page lists the three buyable tools and, under ship upgrades, the three
        // unlockables that are always in stock.
        StoreNode = new TerminalNode
        {
            displayText = "Welcome to the Company store.\n" + string.Concat(Terminal.buyableItemsList.Select(i => $"* {i.itemName}\n"))
                + "\nSHIP UPGRADES:\n* Loud horn\n* Signal translator\n* Teleporter\n\n"
        };
        // "store" is the only keyword, so typing anything else at the terminal gives the no-action
        // page.
        Terminal.terminalNodes = new TerminalNodesList
        {
            allKeywords = new[] { new TerminalKeyword { word = "store", specialKeywordResult = StoreNode } }
        };

        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        // The username shows which side this process plays.
        Player.playerUsername = Network.IsServer ? "Host" : "Crewmate";
        // Positions are local to the player: the item holder sits in front at chest height and the
        // camera at eye height 1.6. The two hands sit under the arms model, 0.25 to either side.
        Player.localItemHolder = Child(Player.transform, "LocalItemHolder", new Vector3(0.2f, 1.3f, 0.5f));
        Player.gameplayCamera = Child(Player.transform, "Camera", new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<Camera>();
        Player.thisPlayerModelArms = Child(Player.transform, "Arms", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        Player.thisPlayerModelArms.bones = new[] { Child(Player.thisPlayerModelArms.transform, "hand.L", new Vector3(-0.25f, 1.2f, 0.45f)),
                                                  Child(Player.thisPlayerModelArms.transform, "hand.R", new Vector3(0.25f, 1.2f, 0.45f)) };
        // The full model and the arms are the same renderer here.
        Player.thisPlayerModel = Player.thisPlayerModelArms;
        Round.allPlayerScripts = new[] { Player };
        // Must come after the Player exists, since game code finds the local player through
        // GameNetworkManager.Instance.
        GameNetworkManager.Instance.localPlayerController = Player;
        // Gives the round objects a frame, with the player in place, before the first command.
        PlayerLoop.RunFrame();
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    /// <summary>
    /// Searched anew on every use, so it always reflects the tokens now in the scene.
    /// </summary>
    public static PirateTokenItem[] Tokens => UnityEngine.Object.FindObjectsOfType<PirateTokenItem>();

    /// <summary>Runs one command; returns why it can't be done, or null.</summary>
    public string? Run(string line)
    {
        // Split into at most two parts, the command and the rest: "menu 2 on" gives "menu" and "2
        // on". A line of only spaces gives no words, and FirstOrDefault's null then falls to the
        // default case.
        string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string arg = w.Length > 1 ? w[1] : "";
        // Both are read before the switch, so every case sees the state from before the command.
        bool atTerminal = Terminal.terminalInUse;
        GrabbableObject held = Player.currentlyHeldObjectServer;
        // Cases are tried top to bottom, so guard cases come first: a client's "land 3" stops at
        // the host-only check. When a when-clause fails and no later case matches, the line counts
        // as unknown, as with "land -1", "frames 0", a bare "type" or "key tab".
        switch (w.FirstOrDefault())
        {
            case "land" or "leave" or "save" when !Network.IsServer:
                return $"Only the host can {w[0]}.";
            case "land" when int.TryParse(arg, out int n) && n >= 0:
                Round.inShipPhase = false;
                Round.shipHasLanded = true;
                Level.scrapToSpawn = n;
                Level.SpawnScrapInLevel();
                Console.WriteLine($"Landed on a moon with {n} scrap; {Tokens.Count(t => !t.isHeld)} token(s) lying in the level.");
                return null;
            case "grab":
                // The token is looked up first, but a full hand is reported before a missing
                // token.
                PirateTokenItem? token = Tokens.FirstOrDefault(t => !t.isHeld);
                if (held != null) return "Your hands are full.";
                if (token == null) return "There is no token to grab.";
                Player.GrabObject(token);
                return null;
            // An item put in the pocket no longer counts as held, so after "pocket" these commands
            // give this message.
            case "use" or "drop" when held == null:
                return "You aren't holding anything.";
            case "use":
                Player.ActivateHeldItem();
                return null;
            case "drop":
                Player.DiscardHeldObject();
                return null;
            case "pocket":
                Player.SwitchPocket();
                // One frame after the swap lets the items update to their new state before
                // anything is shown.
                PlayerLoop.RunFrame();
                return null;
            case "frames" when int.TryParse(arg, out int n) && n > 0:
                for (int i = 0; i < n; i++) PlayerLoop.RunFrame();
                return null;
            case "look":
                Look();
                return null;
            case "terminal":
                Terminal.BeginUsingTerminal();
                Terminal.LoadNewNode(StoreNode);
                return null;
            case "type" or "enter" or "key" or "quit" when !atTerminal:
                return "You aren't at the terminal.";
            // Types the text and presses Enter in one go, so "type store" loads the store page.
            case "type" when arg.Length > 0:
                Terminal.TypeText(arg);
                Terminal.OnSubmit();
                return null;
            case "enter":
                Terminal.OnSubmit();
                return null;
            // Only keys named in Key are accepted; the frame afterwards lets whatever reads the
            // keyboard see the press.
            case "key" when Key(arg) is KeyControl key:
                key.Press();
                PlayerLoop.RunFrame();
                return null;
            case "quit":
                Terminal.QuitTerminal();
                return null;
            case "menu" when !_modMenu:
                return "The Mod Menu isn't loaded.";
            case "menu" when arg.Length == 0:
                // With no argument, lists the Mod Menu's controls with the indexes that "menu N"
                // then takes.
                for (int i = 0; i < MenuApi.Controls.Count; i++) Console.WriteLine($"{i}: {MenuApi.Controls[i]}");
                return null;
            case "menu":
                string[] m = arg.Split(' ', 2);
                // The index must name an existing control: with four controls, "menu 7" gives "No
                // such control."
                if (!int.TryParse(m[0], out int c) || c < 0 || c >= MenuApi.Controls.Count) return "No such control.";
                // The rest after the index is passed as the value, or null when there is none, as
                // in "menu 1" against "menu 1 5".
                MenuApi.Controls[c].Use(m.Length > 1 ? m[1] : null);
                return null;
            case "save":
                GameNetworkManager.Instance.SaveGame();
                return null;
            case "leave":
                // Leaving and then reaching orbit ends the day: the count goes up by one and the
                // game saves, so the printed day is the new one.
                Round.ShipLeave();
                Round.ShipHasLeft();
                Console.WriteLine($"The ship is in orbit: day {Round.gameStats.daysSpent}.");
                return null;
            default:
                return $"Unknown command: {line.Trim()}";
        }
    }

    private static KeyControl? Key(string name) => name switch
    {
        "up" => Keyboard.current.upArrowKey, "down" => Keyboard.current.downArrowKey,
        "left" => Keyboard.current.leftArrowKey, "right" => Keyboard.current.rightArrowKey,
        "space" => Keyboard.current.spaceKey, "backspace" => Keyboard.current.backspaceKey, _ => null
    };

    private static void Look()
    {
        // With no tokens this prints once and the loop below does nothing.
        if (Tokens.Length == 0) Console.WriteLine("No tokens.");
        var block = new MaterialPropertyBlock();
        foreach (PirateTokenItem token in Tokens)
        {
            Transform model = token.transform.Find("Model");
            Quaternion r = model.rotation;
            // Searches inactive children too, so a disabled light is still found and reported as
            // off.
            string light = token.GetComponentInChildren<Light>(true).enabled ? "on" : "off";
            Console.WriteLine($"Token {(token.isPocketed ? "pocketed" : token.isHeld ? "held" : "lying")}: model at {model.position}, facing {r * Vector3.forward}, up {r * Vector3.up}, light {light}");
            Material[] slots = token.mainObjectRenderer.sharedMaterials;
            for (int i = 0; i < slots.Length; i++)
            {
                // Each material slot may have its own property block; a slot without one prints
                // "none" instead of a colour.
                token.mainObjectRenderer.GetPropertyBlock(block, i);
                string glow = token.mainObjectRenderer.HasPropertyBlock(i) ? block.GetColor("_EmissiveColor").ToString() : "none";
                Console.WriteLine($"  {slots[i].name}: emission {glow}");
            }
        }
    }

    /// <summary>What the player sees: the terminal screen while at it, and a banner or the video popup on screen.</summary>
    public void Show()
    {
        if (Terminal.terminalInUse) Console.WriteLine($"---- terminal ----{Terminal.screenText.text}\n------------------");
        // Banners and the popup are found by their object names, so only objects named exactly so
        // show up.
        foreach (Canvas banner in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.name == "PirateShopAccess.Banner"))
            Console.WriteLine("[Banner] " + string.Join(" / ", banner.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text)));
        foreach (VideoPlayer video in UnityEngine.Object.FindObjectsOfType<VideoPlayer>().Where(v => v.name == "PirateShopAccess.Popup"))
            Console.WriteLine($"[Popup] playing the video {System.IO.Path.GetFileName(video.url)}");
    }

    public static void Main(string[] args)
    {
        // Option gives 0 when an option is missing. So "--join N" with N > 0 makes a client on
        // port N, and otherwise the game is hosted on the "--port" value or on 0.
        int port = Option(args, "--port"), join = Option(args, "--join");
        var host = new Host(modMenu: !args.Contains("--no-modmenu"), port: join > 0 ? join : port, join: join > 0);
        Console.WriteLine("Ready. Commands: land N, grab, use, drop, pocket, frames N, look, terminal, type TEXT, enter, key up|down|left|right|space|backspace, quit, menu [N [VALUE]], save, leave, exit");
        string? line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
        {
            if (line.Trim().Length == 0) continue;
            // When input comes from a file or pipe, each command is echoed so the output reads as
            // a transcript.
            if (Console.IsInputRedirected) Console.WriteLine($"> {line.Trim()}");
            string? error = host.Run(line);
            if (error != null) Console.WriteLine(error);
            // Runs after every command, failed ones included.
            host.Show();
        }
    }

    /// <summary>The number after the named option, or 0.</summary>
    private static int Option(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // Gives 0 when the option is absent, is the last argument, or isn't followed by a whole
        // number.
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int n) ? n : 0;
    }
}
