// Stand-in for the Unity engine (not Unity): the built-in components and assets the project's files
// use (Animator, ParticleSystem, NavMeshAgent, renderers, colliders, canvas types, textures).
// They hold state only; nothing is animated, simulated, navigated or drawn.
//
// Fields whose name is "m_" plus the name of a read/write property are [SerializeField], so
// Instantiate copies them the way the engine copies a component's serialized data; walking them
// by reflection gives the same member paths as the properties. Runtime-only state is not
// serialized.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    // ------------------------------------------------------------------------------------------
    // Animation
    // ------------------------------------------------------------------------------------------

    /// <summary>The controller asset an Animator plays. Holds no state graph in the stand-in.</summary>
    public class RuntimeAnimatorController : Object
    {
    }

    [Serializable]
    public class AnimatorControllerParameter
    {
        [SerializeField] internal string m_Name = string.Empty;
        [SerializeField] internal AnimatorControllerParameterType m_Type;
        [SerializeField] internal float m_DefaultFloat;
        [SerializeField] internal int m_DefaultInt;
        [SerializeField] internal bool m_DefaultBool;

        public string name { get => m_Name; set => m_Name = value; }
        public int nameHash => Animator.StringToHash(m_Name);
        public AnimatorControllerParameterType type { get => m_Type; set => m_Type = value; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal float m_NormalizedTime;

        public int fullPathHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
    }

    /// <summary>
    /// Keeps parameter values, layer weights and the state each layer is in. Play sets a layer's
    /// state directly; there are no transitions, and Update does not advance time.
    /// </summary>
    public class Animator : Behaviour
    {
        [SerializeField] RuntimeAnimatorController m_Controller;
        [SerializeField] AnimatorUpdateMode m_UpdateMode;
        [SerializeField] List<AnimatorControllerParameter> m_Parameters = new List<AnimatorControllerParameter>();
        [SerializeField] int m_LayerCount = 1;

        [NonSerialized] float m_Speed = 1f;
        [NonSerialized] bool m_FireEvents = true;
        [NonSerialized] bool m_LogWarnings = true;
        [NonSerialized] Dictionary<int, ParameterValue> m_Values = new Dictionary<int, ParameterValue>();
        [NonSerialized] List<LayerState> m_Layers = new List<LayerState>();

        struct ParameterValue
        {
            public float f;
            public int i;
            public bool b;
        }

        sealed class LayerState
        {
            public float weight;
            public int stateHash;
            public float normalizedTime;
        }

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public float speed { get => m_Speed; set => m_Speed = value; }
        public AnimatorUpdateMode updateMode { get => m_UpdateMode; set => m_UpdateMode = value; }
        public bool fireEvents { get => m_FireEvents; set => m_FireEvents = value; }
        public bool logWarnings { get => m_LogWarnings; set => m_LogWarnings = value; }

        public int layerCount => m_LayerCount;

        public AnimatorControllerParameter[] parameters => m_Parameters.ToArray();

        /// <summary>A stable hash of the name (32-bit FNV-1a over its UTF-8 bytes).</summary>
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (byte c in System.Text.Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                h ^= c;
                h *= 16777619;
            }
            return unchecked((int)h);
        }

        // ---- stand-in host API (not part of the engine) --------------------------------------
        // In the engine the parameters and layers come from the controller asset, and
        // Animator.parameters / layerCount are read-only. These let a host or test set them up.

        /// <summary>Stand-in host API: declares a parameter, as the controller asset would. Its value starts at 0 / false.</summary>
        public void AddParameter(string name, AnimatorControllerParameterType type)
        {
            if (FindParameter(StringToHash(name)) != null) return;
            m_Parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        }

        // ---- parameters ----------------------------------------------------------------------

        AnimatorControllerParameter FindParameter(int hash)
        {
            foreach (var p in m_Parameters)
                if (p != null && p.nameHash == hash) return p;
            return null;
        }

        ParameterValue ValueOf(AnimatorControllerParameter p)
        {
            if (m_Values.TryGetValue(p.nameHash, out var v)) return v;
            return new ParameterValue { f = p.m_DefaultFloat, i = p.m_DefaultInt, b = p.m_DefaultBool };
        }

        void Store(string name, AnimatorControllerParameterType type, Func<ParameterValue, ParameterValue> change)
        {
            var p = FindParameter(StringToHash(name));
            // A missing parameter, or one of another type, is left alone (the engine logs a warning).
            if (p == null || p.type != type) return;
            m_Values[p.nameHash] = change(ValueOf(p));
        }

        public void SetFloat(string name, float value) => Store(name, AnimatorControllerParameterType.Float, v => { v.f = value; return v; });
        public void SetInteger(string name, int value) => Store(name, AnimatorControllerParameterType.Int, v => { v.i = value; return v; });
        public void SetBool(string name, bool value) => Store(name, AnimatorControllerParameterType.Bool, v => { v.b = value; return v; });

        public float GetFloat(int id)
        {
            var p = FindParameter(id);
            return p != null && p.type == AnimatorControllerParameterType.Float ? ValueOf(p).f : 0f;
        }

        public int GetInteger(int id)
        {
            var p = FindParameter(id);
            return p != null && p.type == AnimatorControllerParameterType.Int ? ValueOf(p).i : 0;
        }

        public bool GetBool(int id)
        {
            var p = FindParameter(id);
            return p != null && p.type == AnimatorControllerParameterType.Bool && ValueOf(p).b;
        }

        // ---- layers and states ---------------------------------------------------------------

        LayerState Layer(int index)
        {
            if (index < 0 || index >= m_LayerCount) return null;
            while (m_Layers.Count < m_LayerCount)
                m_Layers.Add(new LayerState { weight = m_Layers.Count == 0 ? 1f : 0f });
            return m_Layers[index];
        }

        public float GetLayerWeight(int layerIndex) => Layer(layerIndex)?.weight ?? 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            var l = Layer(layerIndex);
            if (l != null) l.weight = weight;
        }

        /// <summary>Puts the layer (-1 means the base layer) in the given state at the given normalized time.</summary>
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var l = Layer(layer < 0 ? 0 : layer);
            if (l == null) return;
            l.stateHash = stateNameHash;
            l.normalizedTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            return l == null ? default : new AnimatorStateInfo { m_FullPath = l.stateHash, m_NormalizedTime = l.normalizedTime };
        }

        /// <summary>There are no transitions, so there is never a next state.</summary>
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        public bool IsInTransition(int layerIndex) => false;

        /// <summary>The stand-in has no state graph, so every state counts as present.</summary>
        public bool HasState(int layerIndex, int stateID) => true;

        /// <summary>Sets every parameter back to its default value.</summary>
        public void Rebind() => m_Values.Clear();

        /// <summary>Nothing is evaluated, so this changes nothing.</summary>
        public void Update(float deltaTime)
        {
        }
    }

    // ------------------------------------------------------------------------------------------
    // Particles
    // ------------------------------------------------------------------------------------------

    /// <summary>Keeps playback state and time; no particles exist.</summary>
    public class ParticleSystem : Component
    {
        [NonSerialized] bool m_IsPlaying;
        [NonSerialized] bool m_IsPaused;
        [NonSerialized] float m_Time;
        [NonSerialized] internal bool m_Loop = true;
        [NonSerialized] internal float m_SimulationSpeed = 1f;
        [SerializeField] bool m_UseAutoRandomSeed = true;
        [SerializeField] uint m_RandomSeed;

        public struct MainModule
        {
            readonly ParticleSystem m_ParticleSystem;

            internal MainModule(ParticleSystem particleSystem) { m_ParticleSystem = particleSystem; }

            public bool loop
            {
                get => m_ParticleSystem.m_Loop;
                set => m_ParticleSystem.m_Loop = value;
            }

            public float simulationSpeed
            {
                get => m_ParticleSystem.m_SimulationSpeed;
                set => m_ParticleSystem.m_SimulationSpeed = value;
            }
        }

        public MainModule main => new MainModule(this);

        public bool isPlaying => m_IsPlaying;
        public bool isPaused => m_IsPaused;
        public float time { get => m_Time; set => m_Time = value; }
        public bool useAutoRandomSeed { get => m_UseAutoRandomSeed; set => m_UseAutoRandomSeed = value; }
        public uint randomSeed { get => m_RandomSeed; set => m_RandomSeed = value; }

        // withChildren is accepted but only this system changes.
        public void Play(bool withChildren = true)
        {
            m_IsPlaying = true;
            m_IsPaused = false;
        }

        public void Pause(bool withChildren = true)
        {
            m_IsPlaying = false;
            m_IsPaused = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_IsPlaying = false;
            m_IsPaused = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Time = 0f;
        }

        /// <summary>Moves time forward by t (or to t when restart is set) and leaves the system paused.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            m_Time = restart ? t : m_Time + t;
            m_IsPlaying = false;
            m_IsPaused = true;
        }
    }

    // ------------------------------------------------------------------------------------------
    // Physics
    // ------------------------------------------------------------------------------------------

    public static class Physics
    {
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
    }

    public static class Physics2D
    {
        public static SimulationMode2D simulationMode { get; set; } = SimulationMode2D.FixedUpdate;
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_SharedMesh;

        public Mesh sharedMesh { get => m_SharedMesh; set => m_SharedMesh = value; }
    }

    public class Rigidbody : Component
    {
    }

    // ------------------------------------------------------------------------------------------
    // Meshes and rendering
    // ------------------------------------------------------------------------------------------

    public class Mesh : Object
    {
    }

    public class Material : Object
    {
    }

    /// <summary>
    /// materials and sharedMaterials are the same array here: no per-renderer material copies are
    /// made. Both getters hand out a copy of the array, as the engine does.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material[] materials
        {
            get => sharedMaterials;
            set => sharedMaterials = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_SharedMesh;

        public Mesh sharedMesh { get => m_SharedMesh; set => m_SharedMesh = value; }
    }

    /// <summary>mesh and sharedMesh are the same reference here: no per-filter mesh copy is made.</summary>
    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_SharedMesh;

        public Mesh sharedMesh { get => m_SharedMesh; set => m_SharedMesh = value; }
        public Mesh mesh { get => m_SharedMesh; set => m_SharedMesh = value; }
    }

    // ------------------------------------------------------------------------------------------
    // UI layout
    // ------------------------------------------------------------------------------------------

    public class Canvas : Behaviour
    {
    }

    public class CanvasGroup : Behaviour
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;

        public float alpha { get => m_Alpha; set => m_Alpha = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public bool blocksRaycasts { get => m_BlocksRaycasts; set => m_BlocksRaycasts = value; }
    }

    /// <summary>
    /// Keeps anchors, anchored position and size. offsetMin / offsetMax are worked out from them
    /// around a centred pivot, and setting an offset moves the edge by changing size and position.
    /// </summary>
    public class RectTransform : Transform
    {
        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchoredPosition;
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [NonSerialized] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x,
                               m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                var d = value - offsetMin;
                m_SizeDelta = m_SizeDelta - d;
                m_AnchoredPosition = m_AnchoredPosition + new Vector2(d.x * (1f - m_Pivot.x), d.y * (1f - m_Pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x),
                               m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                var d = value - offsetMax;
                m_SizeDelta = m_SizeDelta + d;
                m_AnchoredPosition = m_AnchoredPosition + new Vector2(d.x * m_Pivot.x, d.y * m_Pivot.y);
            }
        }
    }

    public class Sprite : Object
    {
    }

    public class Font : Object
    {
    }

    public static class GUIUtility
    {
        /// <summary>The id of the IMGUI control with keyboard focus; 0 when none. The host may set it.</summary>
        public static int keyboardControl { get; set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    // ------------------------------------------------------------------------------------------
    // Textures
    // ------------------------------------------------------------------------------------------

    public class Texture : Object
    {
        [NonSerialized] internal int m_Width;
        [NonSerialized] internal int m_Height;

        protected Texture() { }

        public int width => m_Width;
        public int height => m_Height;
    }

    /// <summary>
    /// Keeps its pixels in memory as RGBA bytes, bottom row first. Since nothing is ever drawn,
    /// pixels read from the screen or a render texture are transparent black.
    /// </summary>
    public class Texture2D : Texture
    {
        [NonSerialized] internal readonly TextureFormat m_Format;
        [NonSerialized] internal readonly byte[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_Pixels = new byte[Math.Max(0, width) * Math.Max(0, height) * 4];
        }

        /// <summary>
        /// Copies the source rectangle of the active render target (the screen when
        /// RenderTexture.active is null) to (destX, destY). Neither holds drawn pixels, so the
        /// covered area becomes transparent black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            int w = (int)source.width, h = (int)source.height;
            for (int y = Math.Max(0, destY); y < Math.Min(m_Height, destY + h); y++)
                for (int x = Math.Max(0, destX); x < Math.Min(m_Width, destX + w); x++)
                    Array.Clear(m_Pixels, (y * m_Width + x) * 4, 4);
        }

        /// <summary>Nothing is uploaded anywhere, so this changes nothing.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public class RenderTexture : Texture
    {
        [NonSerialized] internal readonly int m_Depth;
        [NonSerialized] internal readonly RenderTextureFormat m_Format;

        internal RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            m_Depth = depth;
            m_Format = format;
        }

        /// <summary>The render target that ReadPixels reads from; null means the screen.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }
    }

    public static class Graphics
    {
        /// <summary>Nothing is drawn: the destination keeps its size and holds no pixels.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Encodes the texture as a PNG file: 8-bit RGB for RGB24 textures, 8-bit RGBA otherwise.
        /// Rows are written top first, so the texture's bottom row ends up at the bottom.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.m_Width, h = tex.m_Height;
            bool rgb = tex.m_Format == TextureFormat.RGB24;
            int channels = rgb ? 3 : 4;

            var raw = new byte[(w * channels + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[o++] = 0; // filter: none
                for (int x = 0; x < w; x++)
                {
                    int p = (y * w + x) * 4;
                    for (int c = 0; c < channels; c++) raw[o++] = tex.m_Pixels[p + c];
                }
            }

            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
                    z.Write(raw, 0, raw.Length);
                idat = ms.ToArray();
            }

            var ihdr = new byte[13];
            WriteBigEndian(ihdr, 0, (uint)w);
            WriteBigEndian(ihdr, 4, (uint)h);
            ihdr[8] = 8;                     // bit depth
            ihdr[9] = (byte)(rgb ? 2 : 6);   // colour type: truecolour, or truecolour with alpha
            ihdr[10] = 0;                    // compression: deflate
            ihdr[11] = 0;                    // filter method
            ihdr[12] = 0;                    // no interlace

            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                WriteChunk(png, "IHDR", ihdr);
                WriteChunk(png, "IDAT", idat);
                WriteChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            var header = new byte[8];
            WriteBigEndian(header, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) header[4 + i] = (byte)type[i];
            s.Write(header, 0, 8);
            s.Write(data, 0, data.Length);

            uint crc = 0xFFFFFFFFu;
            crc = Crc32(crc, header, 4, 4);
            crc = Crc32(crc, data, 0, data.Length);
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc ^ 0xFFFFFFFFu);
            s.Write(tail, 0, 4);
        }

        static uint[] s_CrcTable;

        static uint Crc32(uint crc, byte[] buffer, int offset, int count)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            for (int i = offset; i < offset + count; i++)
                crc = s_CrcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void WriteBigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }
    }
}

namespace UnityEngine.AI
{
    /// <summary>
    /// Keeps the area mask and simulated position. There is no navigation mesh: every position
    /// counts as on it, so the agent is on the mesh whenever it is active and enabled.
    /// </summary>
    public class NavMeshAgent : Behaviour
    {
        [SerializeField] int m_AreaMask = -1;
        [NonSerialized] Vector3 m_NextPosition;

        public int areaMask { get => m_AreaMask; set => m_AreaMask = value; }
        public Vector3 nextPosition { get => m_NextPosition; set => m_NextPosition = value; }
        public bool isOnNavMesh => isActiveAndEnabled;

        /// <summary>Moves the agent and its transform to the position.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            m_NextPosition = newPosition;
            return true;
        }
    }

    public struct NavMeshHit
    {
        Vector3 m_Position;

        public Vector3 position { get => m_Position; set => m_Position = value; }
    }

    public static class NavMesh
    {
        /// <summary>There is no navigation mesh, so every position samples to itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }
}
