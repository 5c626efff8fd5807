// Stand-in for the game itself: its items, terminal, round, HUD, players and save files, kept plain
// but doing what their names say. Nothing is drawn; what a player would see is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName = "";
    public bool isScrap, twoHanded, twoHandedAnimation, requiresBattery, isConductiveMetal, isDefensiveWeapon,
        holdButtonUse, syncUseFunction, saveItemVariable, canBeGrabbedBeforeGameStart;
    public string grabAnim = "";
    public Vector3 positionOffset, rotationOffset;
    public AudioClip grabSFX, dropSFX;
    public GameObject spawnPrefab;
    public int minValue, maxValue, creditsWorth;
    public float verticalOffset;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public string[] toolTips = new string[0];
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
    public int scrapValue;
}

/// <summary>An item in the world. Left on its own it falls to the floor (y = 0) over its first frames.</summary>
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public MeshRenderer mainObjectRenderer;
    public bool grabbable, grabbableToEnemies, isInFactory, isInShipRoom, isInElevator, isHeld, isPocketed, hasHitGround, reachedFloorTarget;
    public int scrapValue;
    public float fallTime;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public Vector3 startFallingPosition, targetFloorPosition;

    public virtual void Start() => FallToGround();

    public void FallToGround()
    {
        startFallingPosition = transform.position;
        // The floor is always at y = 0 in this stub: the target height is just the item's
        // verticalOffset, where the game casts a ray to find the surface below the item.
        targetFloorPosition = new Vector3(startFallingPosition.x, itemProperties != null ? itemProperties.verticalOffset : 0f, startFallingPosition.z);
        fallTime = 0f;
        hasHitGround = reachedFloorTarget = false;
    }

    public virtual void Update()
    {
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
        transform.position = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = reachedFloorTarget = true;
    }

    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation;
        transform.position = parentObject.position;
    }

    public virtual void GrabItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong actualClientId;
        public bool isPlayerControlled = true, isPlayerDead;
        public Transform localItemHolder;
        public SkinnedMeshRenderer thisPlayerModelArms, thisPlayerModel;
        public Camera gameplayCamera;
        public GrabbableObject currentlyHeldObjectServer;
        private GrabbableObject _pocketed;

        public void GrabObject(GrabbableObject item)
        {
            item.playerHeldBy = this;
            item.isHeld = true;
            item.parentObject = localItemHolder;
            currentlyHeldObjectServer = item;
            item.GrabItem();
        }

        /// <summary>Puts the held item into the pocket, still held, and takes out what was in it.</summary>
        public void SwitchPocket()
        {
            (currentlyHeldObjectServer, _pocketed) = (_pocketed, currentlyHeldObjectServer);
            if (_pocketed != null) _pocketed.isPocketed = true;
            if (currentlyHeldObjectServer != null) currentlyHeldObjectServer.isPocketed = false;
        }

        public void ActivateHeldItem() => currentlyHeldObjectServer.ItemActivate(true, true);

        /// <summary>Puts the held item down in front of the player; it falls to the floor.</summary>
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            item.isHeld = false;
            item.playerHeldBy = null;
            item.parentObject = null;
            item.transform.position = transform.position + transform.forward * 0.8f + Vector3.up;
            item.FallToGround();
            currentlyHeldObjectServer = null;
        }

        /// <summary>Uses up the held item: the host destroys it, and a client asks the host to.</summary>
        public void DespawnHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            currentlyHeldObjectServer = null;
            if (item == null) return;
            if (IsServer) UnityEngine.Object.Destroy(item.gameObject);
            else NetworkManager.Singleton.Transport?.Despawn(item.NetworkObject.NetworkObjectId);
        }
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public int shipUnlockableID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject { public TerminalKeyword[] allKeywords = new TerminalKeyword[0]; }

public class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = new Item[0];
    public List<TerminalNode> ShipDecorSelection = new List<TerminalNode>();
    public bool terminalInUse, vehicleInDropship, useCreditsCooldown;
    public int groupCredits, numberOfItemsInDropship, textAdded;
    public string currentText = "";
    public List<int> orderedItemsFromTerminal = new List<int>();
    /// <summary>The orders that reached the server through BuyItemsServerRpc.</summary>
    public List<int[]> serverOrders = new List<int[]>();
    private bool modifyingText;

    public void BeginUsingTerminal() => terminalInUse = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal() => terminalInUse = false;

    /// <summary>Typing at the screen: the text goes on the end and counts as added.</summary>
    public void TypeText(string text)
    {
        screenText.text += text;
        textAdded += text.Length;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        modifyingText = true;
        screenText.text = currentText = "\n\n" + node.displayText;
        textAdded = 0;
    }

    /// <summary>Enter: loads the node of the typed keyword.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        if (!terminalInUse) return;
        string typed = screenText.text.Substring(Math.Max(0, screenText.text.Length - textAdded)).Trim().ToLowerInvariant();
        TerminalKeyword keyword = terminalNodes.allKeywords.FirstOrDefault(k => k.word == typed);
        LoadNewNode(keyword != null ? keyword.specialKeywordResult : new TerminalNode { displayText = "There was no action supplied with the word.\n\n" });
    }

    /// <summary>
    /// This is a plain method here, so it runs on whichever side calls it and records the order
    /// there. In the game it is a ServerRpc, which a client's call sends to the host.
    /// </summary>
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        serverOrders.Add(boughtItems);
        SyncGroupCreditsClientRpc(newGroupCredits, numItemsInShip);
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class UnlockableItem
{
    public string unlockableName = "";
    public bool alwaysInStock, alreadyUnlocked, hasBeenUnlockedByPlayer;
}

public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new List<UnlockableItem>(); }
public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }
public class EndOfGameStats { public int daysSpent; }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public EndOfGameStats gameStats = new EndOfGameStats();
    public UnlockablesList unlockablesList;
    public AllItemsList allItemsList;
    public Animator shipAnimator;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, isChallengeFile;

    private void Awake() => Instance = this;

    /// <summary>Loads the day count of the current save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => gameStats.daysSpent = ES3.Load("Stats_DaysSpent", GameNetworkManager.Instance.currentSaveFileName, 0);

    public void BuyShipUnlockableServerRpc(int unlockableID, int newGroupCreditsAmount) =>
        unlockablesList.unlockables[unlockableID].hasBeenUnlockedByPlayer = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave() => shipIsLeaving = true;

    /// <summary>The ship is back in orbit: the day is over and the game saves.</summary>
    public void ShipHasLeft()
    {
        shipIsLeaving = shipHasLanded = false;
        inShipPhase = true;
        gameStats.daysSpent++;
        GameNetworkManager.Instance.SaveGame();
    }
}

/// <summary>Spawns the moon's scrap: scrapToSpawn items picked in turn from spawnableScrap.</summary>
public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public Transform spawnedScrapContainer;
    public List<Item> spawnableScrap = new List<Item>();
    public int scrapToSpawn;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        // Items are taken in turn, by index modulo the list, and scattered in a 40 by 40 square.
        // The game draws scrap at random, weighted by rarity; with four items, five spawns here
        // give the first item twice.
        for (int i = 0; i < scrapToSpawn; i++)
        {
            Item item = spawnableScrap[i % spawnableScrap.Count];
            var pos = new Vector3(UnityEngine.Random.value * 40f - 20f, 0.5f, UnityEngine.Random.value * 40f - 20f);
            GameObject scrap = UnityEngine.Object.Instantiate(item.spawnPrefab, pos, Quaternion.identity, spawnedScrapContainer);
            scrap.SetActive(true);
            scrap.GetComponent<GrabbableObject>().scrapValue = item.minValue;
            scrap.GetComponent<NetworkObject>().Spawn();
        }
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public AudioClip globalNotificationSFX;

    private void Awake() => Instance = this;

    /// <summary>
    /// Only prints to the console in this stub; isWarning, useSave and prefsKey are ignored, where
    /// the game shows the tip on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[HUD tip] {headerText}: {bodyText}");

    public void ClearControlTips()
    {
        foreach (TextMeshProUGUI line in controlTipLines) line.text = "";
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Console.WriteLine("[Game] main menu ready");

    /// <summary>The local player leaves the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect() => localPlayerController = null;

    /// <summary>Writes the game's own save: the day count.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame() => ES3.Save("Stats_DaysSpent", StartOfRound.Instance.gameStats.daysSpent, currentSaveFileName);
}

/// <summary>The game's save files: keys per file, kept as "key=value" lines in a file under the program's folder.</summary>
public static class ES3
{
    /// <summary>
    /// Save files sit under the program's folder as plain key=value lines in this stub, whereas ES3
    /// by default keeps them under Unity's persistent data path in its own format.
    /// </summary>
    private static string PathOf(string filePath) => Path.Combine(AppContext.BaseDirectory, filePath);

    private static Dictionary<string, string> Read(string filePath) =>
        File.Exists(PathOf(filePath))
            ? File.ReadAllLines(PathOf(filePath)).Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
            : new Dictionary<string, string>();

    private static void Write(string filePath, Dictionary<string, string> keys) =>
        File.WriteAllLines(PathOf(filePath), keys.Select(k => $"{k.Key}={k.Value}"));

    public static void Save<T>(string key, T value, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        keys[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        Write(filePath, keys);
    }

    public static T Load<T>(string key, string filePath, T defaultValue) =>
        Read(filePath).TryGetValue(key, out string v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    public static bool KeyExists(string key, string filePath) => Read(filePath).ContainsKey(key);

    public static void DeleteKey(string key, string filePath)
    {
        Dictionary<string, string> keys = Read(filePath);
        if (keys.Remove(key)) Write(filePath, keys);
    }
}
