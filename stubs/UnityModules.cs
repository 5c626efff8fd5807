// Stand-ins for Unity's UI, TextMeshPro, Video, Input System, HDRP and Collections modules: plain
// fields, a video player that only raises its events, and a keyboard that the host presses.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public bool raycastTarget = true;
        public Color color;
        public RectTransform rectTransform { get; } = new RectTransform();
    }

    public class Image : Graphic { }
    public class RawImage : Graphic { public Texture texture; }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, FitInParent }
        public AspectMode aspectMode;
        public float aspectRatio;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center }
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public TMP_FontAsset font;
        public string text = "";
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping;
    }

    public class TMP_InputField : UnityEngine.Behaviour
    {
        public string text = "";
        public bool richText = true;
        public int caretPosition;
        /// <summary>
        /// Both methods are empty in this stub, so no field gains focus or a caret, unlike
        /// TextMeshPro.
        /// </summary>
        public void ActivateInputField() { }
        public void Select() { }
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }
    public enum VideoRenderMode { RenderTexture }
    public enum VideoAudioOutputMode { None, AudioSource }
    public enum VideoAspectRatio { FitHorizontally, FitInside }

    /// <summary>Decodes nothing: Prepare raises prepareCompleted, and Play reaches the end on the next frame.</summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public event EventHandler prepareCompleted, loopPointReached;
        public event ErrorEventHandler errorReceived;

        public bool playOnAwake = true, isLooping, isPlaying;
        public VideoSource source;
        public string url;
        public VideoRenderMode renderMode;
        public RenderTexture targetTexture;
        public VideoAspectRatio aspectRatio;
        public VideoAudioOutputMode audioOutputMode;
        public ushort controlledAudioTrackCount;
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }
        public void Prepare() => prepareCompleted?.Invoke(this);
        public void Play() => isPlaying = true;

        private void Update()
        {
            if (!isPlaying) return;
            isPlaying = false;
            loopPointReached?.Invoke(this);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        public bool wasPressedThisFrame { get; private set; }
        /// <summary>Presses the key for the coming frame.</summary>
        public void Press() => wasPressedThisFrame = true;
        internal void Release() => wasPressedThisFrame = false;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public readonly KeyControl upArrowKey = new KeyControl(), downArrowKey = new KeyControl(), leftArrowKey = new KeyControl(),
            rightArrowKey = new KeyControl(), spaceKey = new KeyControl(), backspaceKey = new KeyControl();

        internal void ReleaseAll()
        {
            foreach (KeyControl k in new[] { upArrowKey, downArrowKey, leftArrowKey, rightArrowKey, spaceKey, backspaceKey }) k.Release();
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen }

    public class HDAdditionalLightData : MonoBehaviour
    {
        /// <summary>
        /// This does nothing in the stub, so the intensity stays as it was, while HDRP sets it in
        /// the given unit.
        /// </summary>
        public void SetIntensity(float value, LightUnit unit) { }
        public void SetRange(float range) => GetComponent<Light>().range = range;
        /// <summary>
        /// The colour temperature is ignored in this stub, and only the Light's colour is set.
        /// </summary>
        public void SetColor(Color color, float colorTemperature = -1f) => GetComponent<Light>().color = color;
        public void EnableShadows(bool enabled) { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp }
}
