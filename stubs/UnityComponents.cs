// Stand-in for Unity's components and assets (UnityEngine): meshes, renderers, lights, sound and
// asset bundles keep their values so they can be read back; nothing is drawn or played.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Mesh : Object { public Bounds bounds; }
    public class Material : Object { }
    public class Texture : Object { }
    public class AudioClip : Object { }
    public class AnimationCurve { }
    public enum RenderTextureFormat { ARGB32 }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The arguments are ignored, and Create allocates nothing and always returns true.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { }
        public bool Create() => true;
        public void Release() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : default;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        private Dictionary<int, Dictionary<string, Color>> _blocks = new Dictionary<int, Dictionary<string, Color>>();

        internal override void OnCopied() => _blocks = new Dictionary<int, Dictionary<string, Color>>();

        /// <summary>The world bounds of this renderer's mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = this is SkinnedMeshRenderer s ? s.sharedMesh : GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh != null ? mesh.bounds : default, world = default;
                Matrix4x4 m = transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    if (i == 0) world = new Bounds(p, Vector3.zero); else world.Encapsulate(p);
                }
                return world;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            _blocks[materialIndex] = new Dictionary<string, Color>(block.colors);

        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex) =>
            block.colors = _blocks.TryGetValue(materialIndex, out var c) ? new Dictionary<string, Color>(c) : new Dictionary<string, Color>();

        public bool HasPropertyBlock(int materialIndex) => _blocks.ContainsKey(materialIndex);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public LightShadows shadows;
    }

    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public class Camera : Behaviour { }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, volume = 1f;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        private AnimationCurve _rolloff;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _rolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _rolloff;
        /// <summary>
        /// Plays nothing, where Unity would play the clip through this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip) { }
    }

    public struct AnimatorStateInfo { public int tagHash; }

    /// <summary>Keeps the tag of its current state.</summary>
    public class Animator : Behaviour
    {
        public string currentStateTag = "";
        /// <summary>
        /// layerIndex is ignored, so every layer reports the one tag in currentStateTag, whereas
        /// Unity keeps a current state for each layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { tagHash = StringToHash(currentStateTag) };

        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }
    /// <summary>
    /// Unlike Unity's, this RectTransform is neither a Transform nor a Component, so
    /// GetComponent&lt;RectTransform&gt; never finds one.
    /// </summary>
    public class RectTransform { public Vector2 anchorMin, anchorMax, offsetMin, offsetMax; }

    /// <summary>
    /// Reads the plain-text bundle format of the placeholder art: "asset NAME", then "mesh" with a box's
    /// centre and size, then "materials" with the slot names; lines starting with # are comments.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> _assets = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            GameObject current = null;
            foreach (string line in new StreamReader(stream).ReadToEnd().Split('\n'))
            {
                string[] w = line.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0 || w[0].StartsWith("#")) continue;
                if (w[0] == "asset")
                {
                    current = new GameObject(w[1]) { asset = true };
                    GameObject.Live.Remove(current);
                    bundle._assets[w[1]] = current;
                }
                else if (w[0] == "mesh")
                {
                    float[] v = w.Skip(1).Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    current.AddComponent<MeshFilter>().sharedMesh = new Mesh
                    {
                        name = current.name, bounds = new Bounds(new Vector3(v[0], v[1], v[2]), new Vector3(v[3], v[4], v[5]))
                    };
                }
                else if (w[0] == "materials")
                    current.AddComponent<MeshRenderer>().sharedMaterials = w.Skip(1).Select(n => new Material { name = n }).ToArray();
            }
            return bundle;
        }

        /// <summary>
        /// Only the GameObjects named by asset lines can be loaded. Asking for a Mesh or Material
        /// by name gives null, where Unity can load any asset type stored in a bundle.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object => _assets.TryGetValue(name, out GameObject g) ? g as T : null;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
