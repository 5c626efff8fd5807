/*
 * Shows a one-off overlay when the access is found. Reveal picks a video if the configured file
 * exists beside the mod assembly, and a text banner otherwise. Both build a DontDestroyOnLoad
 * screen-space overlay canvas at sort order 32000, with volume taken from PopupVolume clamped to
 * 0..1. A BannerFade component fades the banner and then destroys it, while Finish removes the
 * video when it ends or fails. _current allows only one video at a time, and _banner lets a new
 * banner replace the old one.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace PirateShopAccess;

/// <summary>
/// The full-screen reveal shown when the access is found.
///
/// Everything here is allowed to fail: errors are logged and nothing else is touched.
/// </summary>
internal static class Popup
{
    /// <summary>
    /// Non-null while a video is preparing or playing, which makes Play return early; Finish clears
    /// it.
    /// </summary>
    private static GameObject? _current;
    /// <summary>
    /// The last banner root. Banner destroys it first, so a new reveal replaces the old banner
    /// instead of stacking on it.
    /// </summary>
    private static GameObject? _banner;

    /// <summary>Plays the optional video if it is installed; otherwise a banner that needs nothing but the HUD.</summary>
    public static void Reveal(string finder)
    {
        if (!Plugin.PopupEnabled.Value) return;
        if (File.Exists(FilePath)) Play();
        else Banner(finder);
    }

    public static void Banner(string finder)
    {
        try
        {
            if (_banner != null) UnityEngine.Object.Destroy(_banner);

            var root = new GameObject("PirateShopAccess.Banner");
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000; // same stratum as the video popup
            var scaler = root.AddComponent<CanvasScaler>();
            // Matching height fully means sizes are relative to 1080 rows: on a 2160-row screen
            // the 64-point title draws at about 128.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            var group = root.AddComponent<CanvasGroup>();
            // Starts invisible for BannerFade to raise, and neither takes input nor blocks
            // raycasts, so play goes on beneath it.
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;

            // A dark band across the upper part of the screen, behind the text.
            var strip = new GameObject("Band");
            strip.transform.SetParent(root.transform, false);
            var image = strip.AddComponent<Image>();
            image.raycastTarget = false;
            image.color = new Color(0.05f, 0.02f, 0f, 0.72f);
            var band = image.rectTransform;
            // The band covers the screen from 62% to 80% of its height, full width.
            band.anchorMin = new Vector2(0, 0.62f);
            band.anchorMax = new Vector2(1, 0.80f);
            band.offsetMin = band.offsetMax = Vector2.zero;

            var hud = HUDManager.Instance;
            // Borrows the font of the first HUD control tip line; when none is found, TextMeshPro
            // keeps its default font.
            var font = hud != null && hud.controlTipLines != null && hud.controlTipLines.Length > 0 && hud.controlTipLines[0] != null
                ? hud.controlTipLines[0].font : null;
            // The title fills the top 52% of the band (0.48 to 1.0) and the message the bottom
            // 46%.
            Line(strip.transform, "PIRATE TOKEN FOUND", 64, new Color(1f, 0.62f, 0.15f), font, 0.48f, 1.0f);
            var who = string.IsNullOrEmpty(finder) ? "A crewmate" : finder;
            Line(strip.transform, $"{who} found Pirate Shop Access. Use it to open the Pirate Shop for the crew.",
                30, new Color(1f, 0.93f, 0.82f), font, 0.00f, 0.46f);

            var audio = root.AddComponent<AudioSource>();
            audio.spatialBlend = 0f;
            audio.volume = Mathf.Clamp01(Plugin.PopupVolume.Value);

            root.AddComponent<BannerFade>().Init(group, audio);
            _banner = root;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Pirate Shop banner error: {ex}");
        }
    }

    /// <summary>Fades in, holds, fades out, then destroys itself: 0.35 + 4.5 + 0.8 seconds.</summary>
    private sealed class BannerFade : MonoBehaviour
    {
        /// <summary>
        /// Total lifetime is 0.35 + 4.5 + 0.8 = 5.65 seconds.
        /// </summary>
        private const float In = 0.35f, Hold = 4.5f, Out = 0.8f;
        private CanvasGroup? _group;
        private float _t;

        internal void Init(CanvasGroup group, AudioSource audio)
        {
            _group = group;
            var hud = HUDManager.Instance;
            // The HUD notification sound is played once when it is available; otherwise the banner
            // is silent.
            if (audio != null && hud != null && hud.globalNotificationSFX != null)
                audio.PlayOneShot(hud.globalNotificationSFX);
        }

        private void Update()
        {
            // Unscaled time keeps the fade running even when the time scale is 0.
            _t += Time.unscaledDeltaTime;
            if (_group != null)
                _group.alpha = _t < In ? _t / In
                    : _t < In + Hold ? 1f
                    : 1f - (_t - In - Hold) / Out;
            if (_t >= In + Hold + Out) Destroy(gameObject);
        }
    }

    /// <summary>
    /// yMin and yMax are fractions of the parent's height, and the text keeps a 5% margin on each
    /// side.
    /// </summary>
    private static void Line(Transform parent, string text, float size, Color colour, TMP_FontAsset? font, float yMin, float yMax)
    {
        var go = new GameObject("Text");
        go.transform.SetParent(parent, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        if (font != null) tmp.font = font;
        tmp.text = text;
        tmp.fontSize = size;
        tmp.color = colour;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = true;
        tmp.raycastTarget = false;
        var rect = tmp.rectTransform;
        rect.anchorMin = new Vector2(0.05f, yMin);
        rect.anchorMax = new Vector2(0.95f, yMax);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    /// <summary>The video file, beside the mod assembly.</summary>
    public static string FilePath =>
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", Plugin.PopupFile.Value ?? "");

    /// <summary>Plays the video if it is installed; otherwise does nothing visible.</summary>
    public static void Play()
    {
        try
        {
            // Checks PopupEnabled again because Play is public and can be called without Reveal.
            if (!Plugin.PopupEnabled.Value || _current != null) return;

            var path = FilePath;
            if (!File.Exists(path))
            {
                Plugin.Log.LogDebug($"Pirate Shop popup skipped: no video at {path}.");
                return;
            }

            var root = new GameObject("PirateShopAccess.Popup");
            UnityEngine.Object.DontDestroyOnLoad(root);

            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000; // over everything else

            var go = new GameObject("Video");
            go.transform.SetParent(root.transform, false);
            var image = go.AddComponent<RawImage>();
            image.raycastTarget = false;
            image.enabled = false; // off until the first frame is ready, so nothing flashes

            var rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            // Fit the whole frame, and if it is not 16:9, leave bars rather than crop it.
            var fitter = go.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = 16f / 9f;

            // A fixed 1920x1080 target without a depth buffer; frames are drawn here and shown
            // through the RawImage.
            const int w = 1920, h = 1080;
            var texture = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            texture.Create();
            image.texture = texture;

            var audio = root.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = 0f; // 2D
            audio.volume = Mathf.Clamp01(Plugin.PopupVolume.Value);

            var player = root.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            player.isLooping = false;
            player.source = VideoSource.Url;
            player.url = path;
            player.renderMode = VideoRenderMode.RenderTexture;
            player.targetTexture = texture;
            // A video of another shape fits inside the texture with bars too, rather than being cropped.
            player.aspectRatio = VideoAspectRatio.FitInside;
            player.audioOutputMode = VideoAudioOutputMode.AudioSource;
            // Routes the first audio track into the AudioSource, so the PopupVolume setting
            // applies to it.
            player.controlledAudioTrackCount = 1;
            player.EnableAudioTrack(0, true);
            player.SetTargetAudioSource(0, audio);

            // Preparation finishes asynchronously; the image appears and playback starts only
            // then.
            player.prepareCompleted += p => { image.enabled = true; p.Play(); };
            // The end of the clip and any error both call Finish, which tears everything down.
            player.loopPointReached += p => Finish(root, texture);
            player.errorReceived += (p, message) =>
            {
                Plugin.Log.LogWarning($"Pirate Shop popup failed to play: {message}");
                Finish(root, texture);
            };

            // Set before Prepare, so a second call while the video is still preparing returns
            // early.
            _current = root;
            player.Prepare();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Pirate Shop popup error: {ex}");
        }
    }

    /// <summary>
    /// Releases the texture's GPU memory before destroying it, then destroys the root with its
    /// player and canvas, and clears _current so that a later reveal can play again.
    /// </summary>
    private static void Finish(GameObject root, RenderTexture? texture)
    {
        if (texture != null) { texture.Release(); UnityEngine.Object.Destroy(texture); }
        if (root != null) UnityEngine.Object.Destroy(root);
        _current = null;
    }
}
