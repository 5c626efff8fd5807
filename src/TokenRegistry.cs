/*
 * Builds the carryable token at runtime. Register loads the token model from an embedded asset
 * bundle. BuildPrefab, which does nothing until that model exists, clones a vanilla one-handed
 * scrap item's data, audio and scan node around it. It copies a two-handed item's hold settings,
 * adds a collider and glow light, and registers the result as a network prefab. AddToItemList and
 * TrySpawn then use the Prefab and Item it stores. The tuning constants are also read by
 * PirateTokenItem's per-frame pose, glow and hand-hold code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace PirateShopAccess;

/// <summary>
/// Builds the token item at runtime: the model comes from the asset bundle embedded in
/// this assembly, and everything else (sounds, scan node, item settings, hold pose) is
/// copied from vanilla items found in the installed game.
/// </summary>
internal static class TokenRegistry
{
    private const float ModelBuiltSize = 0.2f;
    /// <summary>
    /// Shared tuning read by PirateTokenItem and AddGlowLight. SpinSpeed is degrees per second of
    /// game time, BobHeight is the full rise of the floor bob, and HoldAhead and HoldRaise push the
    /// held pose forward and up from the midpoint between the hands.
    /// </summary>
    internal const float BobHeight     = 0.08f;
    internal const float HoverGap      = 0.1f;
    internal const float SpinSpeed     = 90f;
    internal const float GemGlow       = 6f;
    internal const float LightLumen    = 125f;
    internal const float HoldAhead     = 0.1f;
    internal const float HoldRaise     = 0f;
    private const string HoldAnim      = "HoldForward";
    internal const float LightRange    = 3f;
    internal const float GlintStrength = 3f;

    /// <summary>
    /// Vanilla scrap the token is based on. The first one that exists in the loaded game
    /// is used, otherwise any one-handed scrap.
    /// </summary>
    private static readonly string[] Templates =
    {
        "Cookie mold pan",
        "Whoopie cushion",
        "Hair brush",
        "Gold bar",
    };

    /// <summary>
    /// Two-handed vanilla items whose hold the token copies, the first one found winning,
    /// otherwise any two-handed scrap.
    /// </summary>
    private static readonly string[] HoldTemplates =
    {
        "Apparatus",
        "V-type engine",
        "Large axle",
    };

    /// <summary>
    /// One colour drives both the point light and the amber gem's emission, so the two always
    /// match.
    /// </summary>
    internal static readonly Color GlowColor = new Color(1f, 0.45f, 0.05f);

    private static GameObject _model;
    private static GameObject _container;

    /// <summary>
    /// Set only when a two-handed hold template is found; until then HoldAxis is right and
    /// HoldCentre is zero.
    /// </summary>
    public static Vector3 HoldCentre { get; private set; }
    public static Vector3 HoldAxis { get; private set; } = Vector3.right;
    public static GameObject Prefab { get; private set; }
    public static Item Item { get; private set; }

    /// <summary>Loads the token model from the embedded asset bundle.</summary>
    public static void Register()
    {
        // Both the resource read and the bundle load are guarded. On any failure _model stays
        // null, and BuildPrefab then refuses to build.
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("PirateShopAccess.pirate_token");
            if (stream == null)
            {
                Plugin.Log.LogError("Pirate Shop: the embedded token bundle is missing.");
                return;
            }

            var bundle = AssetBundle.LoadFromStream(stream);
            _model = bundle != null ? bundle.LoadAsset<GameObject>("PirateTokenModel") : null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Pirate Shop: token bundle failed to load: {ex}");
            return;
        }

        if (_model == null)
            Plugin.Log.LogError("Pirate Shop: couldn't load PirateTokenModel from the token bundle.");
        else
            Plugin.Log.LogInfo("Pirate Shop: token model loaded from the bundle.");
    }

    /// <summary>Builds the token prefab and its Item once, and registers it with the network.</summary>
    internal static void BuildPrefab()
    {
        // Makes BuildPrefab idempotent: once a prefab exists, later calls return at once.
        if (Prefab != null)
            return;

        if (_model == null)
        {
            Plugin.Log.LogError("Pirate Shop: no token model, so no token item.");
            return;
        }

        var nm = NetworkManager.Singleton;
        if (nm == null)
        {
            Plugin.Log.LogError("Pirate Shop: no NetworkManager at GameNetworkManager.Start.");
            return;
        }

        // Every registered network prefab that carries a GrabbableObject with item data is a
        // possible template.
        var candidates = nm.NetworkConfig.Prefabs.Prefabs
            .Select(p => p.Prefab != null ? p.Prefab.GetComponent<GrabbableObject>() : null)
            .Where(g => g != null && g.itemProperties != null)
            .ToList();

        // Priority follows the order of Templates, not the prefab list. Only if none of those
        // names exist does the first one-handed scrap in prefab-list order win.
        var templateItem =
            Templates.Select(n => candidates.FirstOrDefault(g => g.itemProperties.itemName == n))
                     .FirstOrDefault(g => g != null)
            ?? candidates.FirstOrDefault(g => g.itemProperties.isScrap && !g.itemProperties.twoHanded);

        if (templateItem == null)
        {
            Plugin.Log.LogError("Pirate Shop: no vanilla scrap item to base the token on.");
            return;
        }

        // The inactive, hidden, undestroyed parent keeps the prefab inert in the scene and alive
        // across scene loads. Its own components never run.
        _container = new GameObject("PirateShopAccess.Prefabs");
        _container.SetActive(false);

        _container.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(_container);

        var go = new GameObject("PirateShopToken");
        go.transform.SetParent(_container.transform, false);

        go.layer = templateItem.gameObject.layer;
        go.tag   = templateItem.gameObject.tag;

        var networkObject = go.AddComponent<NetworkObject>();
        // Writes the private id field by reflection so every peer derives the same prefab id from
        // the same string. This lets spawns match up across the network.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
                   .SetValue(networkObject, StableHash("zenlebex.lethalcompany.pirateshopaccess.PirateShopToken"));

        var templateAudio = templateItem.GetComponent<AudioSource>();
        var audio         = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;

        // If the template has no AudioSource, the token keeps Unity's defaults apart from
        // playOnAwake.
        if (templateAudio != null)
        {
            audio.outputAudioMixerGroup = templateAudio.outputAudioMixerGroup;
            audio.spatialBlend          = templateAudio.spatialBlend;
            audio.rolloffMode           = templateAudio.rolloffMode;
            audio.minDistance           = templateAudio.minDistance;
            audio.maxDistance           = templateAudio.maxDistance;
            audio.dopplerLevel          = templateAudio.dopplerLevel;
            audio.volume                = templateAudio.volume;
            audio.priority              = templateAudio.priority;

            // A custom rolloff curve is not carried by rolloffMode alone, so the curve itself is
            // copied.
            if (templateAudio.rolloffMode == AudioRolloffMode.Custom)
                audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                                     templateAudio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }

        var model = UnityEngine.Object.Instantiate(_model, go.transform, false);
        model.name = "Model";

        // Turn the model so its thin side matches the template's.
        int axis = ThinAxis(LocalBounds(templateItem.transform, templateItem.gameObject));
        // Rotating -90° about X carries the model's Z onto Y, and 90° about Y carries Z onto X.
        // When the template is thinnest along Z, the model is left unrotated.
        model.transform.localRotation = axis == 1
            ? Quaternion.Euler(-90f, 0f, 0f)
            : axis == 0
                ? Quaternion.Euler(0f, 90f, 0f)
                : Quaternion.identity;

        model.transform.localScale = Vector3.one
            * (Plugin.TokenSize.Value / ModelBuiltSize);

        // The first measure finds how far the scaled, rotated model sits off the item origin.
        Bounds modelBounds = LocalBounds(go.transform, model);
        // The model is centred on the item's origin. The bounds are then measured again, so their
        // centre is about zero.
        model.transform.localPosition = -modelBounds.center;

        // The second measure, taken after centring, feeds the collider and the vertical offset.
        modelBounds = LocalBounds(go.transform, model);

        foreach (var child in model.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = go.layer;

        var collider = go.AddComponent<BoxCollider>();
        collider.center = modelBounds.center;
        // Each side is at least 0.05, so a flat axis still gives a usable box. PirateTokenItem
        // moves and resizes this box while the token rests on the ground.
        collider.size   = Vector3.Max(modelBounds.size, Vector3.one * 0.05f);

        var templateScan = templateItem.GetComponentInChildren<ScanNodeProperties>(true);
        if (templateScan != null)
        {
            // Cloning the template's scan node keeps its settings, and only position, texts and
            // value are replaced.
            var scan = UnityEngine.Object.Instantiate(templateScan.gameObject, go.transform, false)
                                         .GetComponent<ScanNodeProperties>();
            scan.transform.localPosition = Vector3.zero;
            scan.headerText = "Pirate Token Shop Access";
            scan.subText    = "Free shop today only";
            scan.scrapValue = 0;
        }

        // Instantiate copies the template's Item asset, so the edits below do not touch the
        // vanilla item.
        Item = UnityEngine.Object.Instantiate(templateItem.itemProperties);
        Item.name        = "PirateShopToken";
        Item.itemName    = "Pirate Token Shop Access";
        Item.spawnPrefab = go;
        Item.isScrap     = true;
        Item.minValue    = Item.maxValue = 0;

        // Same priority rule as the base template: HoldTemplates order first, then the first
        // two-handed scrap in prefab-list order.
        var holdItem = HoldTemplates.Select(n => candidates.FirstOrDefault(g => g.itemProperties.itemName == n))
                              .FirstOrDefault(g => g != null)
                    ?? candidates.FirstOrDefault(g => g.itemProperties.isScrap && g.itemProperties.twoHanded);

        if (holdItem != null)
        {
            var template = holdItem.itemProperties;

            Item.twoHanded          = true;
            Item.twoHandedAnimation = template.twoHandedAnimation;
            Item.grabAnim           = HoldAnim;
            Item.positionOffset     = template.positionOffset;
            Item.rotationOffset     = template.rotationOffset;
            Item.grabSFX            = template.grabSFX;
            Item.dropSFX            = template.dropSFX;

            // Which way the two hands run, in the held item's own space: its widest side.
            var holdBounds = LocalBounds(holdItem.transform, holdItem.gameObject);
            // The widest side is taken as the hand-to-hand direction. Ties go to X, then Y, so a
            // size of (0.5, 0.5, 0.2) gives X.
            int axisRun    = holdBounds.size.x >= holdBounds.size.y && holdBounds.size.x >= holdBounds.size.z ? 0
                           : holdBounds.size.y >= holdBounds.size.z ? 1 : 2;

            HoldCentre = holdBounds.center;
            HoldAxis   = axisRun == 1 ? Vector3.up
                       : axisRun == 0 ? Vector3.right
                       :                Vector3.forward;

            Plugin.Log.LogInfo($"Pirate Shop: token carried two-handed like \"{template.itemName}\" " +
                $"(anim {HoldAnim}, its size {holdBounds.size.x:F2} x {holdBounds.size.y:F2} x {holdBounds.size.z:F2}, " +
                $"centre {holdBounds.center}, hand-to-hand axis {"XYZ"[axisRun]}).");
        }
        else
        {
            // The chained assignment clears both flags, leaving the template's one-handed grab
            // settings in place.
            Item.twoHanded = Item.twoHandedAnimation = false;
            Plugin.Log.LogWarning("Pirate Shop: no two-handed vanilla item found, so the token is one-handed.");
        }

        // The offset is half the model's extent along the template's thin axis plus 0.01, and
        // never less than the template's own value. PirateTokenItem subtracts it again when
        // lifting the resting token.
        Item.verticalOffset      = Mathf.Max(Item.verticalOffset, modelBounds.size[axis] / 2f + .01f);
        Item.requiresBattery    = false;
        Item.isConductiveMetal  = false;
        Item.isDefensiveWeapon  = false;
        Item.holdButtonUse      = false;
        Item.syncUseFunction    = false;
        Item.saveItemVariable   = false;
        Item.canBeGrabbedBeforeGameStart = true;
        Item.creditsWorth = 0;

        // No colour or wear variants, so every token looks identical to everyone.
        Item.meshVariants     = Array.Empty<Mesh>();
        Item.materialVariants = Array.Empty<Material>();

        Item.spawnPositionTypes = new List<ItemGroup>();
        Item.toolTips = new[] { "Open Pirate Shop (today only) : [LMB]" };

        // mainObjectRenderer is read in PirateTokenItem.Start to find the mesh centre and later to
        // set emission per material slot. Here it is the first MeshRenderer under the model.
        var behaviour = go.AddComponent<PirateTokenItem>();
        behaviour.itemProperties     = Item;
        behaviour.grabbable          = true;
        behaviour.grabbableToEnemies = true;
        behaviour.isInFactory        = true;
        behaviour.scrapValue         = 0;
        behaviour.mainObjectRenderer = model.GetComponentInChildren<MeshRenderer>();

        AddGlowLight(go);

        Prefab = go;
        // Prefab is stored first; the network registration follows as the last step of the build.
        nm.AddNetworkPrefab(go);

        Plugin.Log.LogInfo($"Pirate Shop: token item built from \"{templateItem.itemProperties.itemName}\" "
                         + $"(thin axis {"XYZ"[axis]}, size {modelBounds.size.x:F2} x {modelBounds.size.y:F2} x {modelBounds.size.z:F2}).");
    }

    private static void AddGlowLight(GameObject go)
    {
        var modelTransform = go.transform.Find("Model");

        var lightObject = new GameObject("Glow");
        // Parenting to Model makes the light follow the spin and bob. PirateTokenItem finds it and
        // switches it off while pocketed.
        lightObject.transform.SetParent(modelTransform != null ? modelTransform :
            go.transform, false);
        lightObject.layer = go.layer;

        var light = lightObject.AddComponent<Light>();
        light.type       = LightType.Point;
        light.color      = GlowColor;
        light.range      = LightRange;
        light.shadows    = LightShadows.None;

        // HDRP's own copy of the intensity, range and colour.
        var hd = lightObject.AddComponent<HDAdditionalLightData>();
        // HDRP keeps its own intensity, range and colour, so the plain Light values are repeated
        // here. Intensity is given in lumens.
        hd.SetIntensity(LightLumen, LightUnit.Lumen);
        hd.SetRange(LightRange);
        hd.SetColor(GlowColor, -1f);
        hd.EnableShadows(false);
    }

    /// <summary>Adds the token to the game's list of all items, once.</summary>
    internal static void AddToItemList(StartOfRound sor)
    {
        // Does nothing before the item is built or when the list is missing.
        if (Item == null || sor?.allItemsList?.itemsList == null)
            return;

        // The Contains check keeps the item from being added twice when this runs more than once.
        if (!sor.allItemsList.itemsList.Contains(Item))
            sor.allItemsList.itemsList.Add(Item);
    }

    /// <summary>Host only: spawns a token at the given position.</summary>
    public static bool TrySpawn(Vector3 position)
    {
        // Only the host spawns network objects, so clients always get false.
        if (!Net.IsHost)
            return false;

        if (Prefab == null)
        {
            Plugin.Log.LogWarning($"Pirate Shop: a token would spawn at {position}, but the token item isn't built.");
            return false;
        }

        // Tokens go under the round's spawned-scrap container when one exists, otherwise at the
        // scene root.
        Transform parent = RoundManager.Instance != null && RoundManager.Instance.spawnedScrapContainer != null
            ? RoundManager.Instance.spawnedScrapContainer
            : null;

        var token = UnityEngine.Object.Instantiate(Prefab, position, Quaternion.identity, parent);

        var grabbable = token.GetComponent<GrabbableObject>();
        if (grabbable != null)
        {
            grabbable.fallTime   = 0f;
            grabbable.scrapValue = 0;
        }

        // Spawn(false) spawns it across the network with destroyWithScene off.
        token.GetComponent<NetworkObject>().Spawn(false);
        Plugin.Log.LogInfo($"Pirate Shop: token spawned at {position}.");
        return true;
    }

    /// <summary>A hash of the name that is the same on every machine.</summary>
    private static uint StableHash(string s)
    {
        using var md5 = MD5.Create();
        // Keeps the first four bytes of the MD5 digest of the UTF-8 text as the id.
        return BitConverter.ToUInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(s)), 0);
    }

    /// <summary>0, 1 or 2 for the thinnest of X, Y and Z.</summary>
    private static int ThinAxis(Bounds b)
    {
        Vector3 size = b.size;
        // Ties go to the lower axis: (0.3, 0.05, 0.05) yields 1.
        if (size.x <= size.y && size.x <= size.z)
            return 0;
        return size.y <= size.z ? 1 : 2;
    }

    /// <summary>The bounds of every mesh under obj, in root's local space.</summary>
    private static Bounds LocalBounds(Transform root, GameObject obj)
    {
        // With no meshes found, the default result of zero centre and zero size comes back.
        Bounds bounds = default;
        bool any = false;

        void Add(Transform t, Mesh mesh)
        {
            if (mesh == null)
                return;

            Matrix4x4 toRoot = root.worldToLocalMatrix * t.localToWorldMatrix;
            Bounds meshBounds = mesh.bounds;

            // Bits 0, 1 and 2 of i pick the sign on X, Y and Z, so the eight values visit every
            // box corner. For example i = 5 gives (+, -, +).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = meshBounds.center + Vector3.Scale(meshBounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                // Corners are mapped through the mesh transform and then into root space. This
                // makes rotation and scale between them count, and the result is an axis-aligned
                // box in root space.
                Vector3 point = toRoot.MultiplyPoint3x4(corner);

                // The first corner seeds a zero-size box, so root's origin is never folded into
                // the result.
                if (!any)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }
        }

        foreach (var filter in obj.GetComponentsInChildren<MeshFilter>(true))
        {
            // Mesh filters without a renderer are not drawn, so they are left out.
            if (filter.GetComponent<MeshRenderer>() != null)
                Add(filter.transform, filter.sharedMesh);
        }

        foreach (var smr in obj.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            Add(smr.transform, smr.sharedMesh);

        return bounds;
    }
}
