// Stand-in for Unity's cameras, physics queries and rendering data (UnityEngine): rays through a
// perspective camera, raycasts against box colliders, materials as property bags and textures as
// pixel arrays with a real PNG encoder. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;

        /// <summary>
        /// The first enabled camera tagged MainCamera on an active object.
        /// </summary>
        public static Camera main =>
            EngineHost.FindAll<Camera>(false).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        private float aspect => (float)EngineHost.ScreenWidth / EngineHost.ScreenHeight;

        /// <summary>
        /// The ray starts at the camera's own position here, whereas Unity's ScreenPointToRay
        /// starts it on the near clip plane, so hit distances here are measured from the camera
        /// itself.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 position) =>
            ViewportPointToRay(new Vector3(position.x / EngineHost.ScreenWidth, position.y / EngineHost.ScreenHeight, 0f));

        public Ray ViewportPointToRay(Vector3 position)
        {
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((position.x * 2f - 1f) * tan * aspect, (position.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        internal Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float tan = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float vx = local.x / local.z / (tan * aspect) * 0.5f + 0.5f;
            float vy = local.y / local.z / tan * 0.5f + 0.5f;
            return new Vector3(vx * EngineHost.ScreenWidth, vy * EngineHost.ScreenHeight, local.z);
        }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        /// <summary>
        /// The base collider never reports a hit, so in this stub Physics.Raycast only finds
        /// BoxCollider and types that override Intersect; Unity tests every collider shape.
        /// </summary>
        internal virtual bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            return false;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// Slab test in the collider's local space; the ray parameter is kept by the affine map, so
        /// it is the world distance along the normalized ray.
        /// </summary>
        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            Vector3 origin = transform.InverseTransformPoint(ray.origin);
            Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
            Vector3 min = center - size * 0.5f;
            Vector3 max = center + size * 0.5f;
            float near = float.NegativeInfinity;
            float far = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z };
            float[] d = { direction.x, direction.y, direction.z };
            float[] lo = { min.x, min.y, min.z };
            float[] hi = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i];
                float t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || far < 0f) return false;
            // A ray that starts inside the box (near below 0, far above 0) counts as a hit at
            // distance 0 here, whereas Unity's raycasts do not detect colliders that contain the
            // ray's origin.
            distance = near >= 0f ? near : 0f;
            return true;
        }
    }

    public static class Physics
    {
        /// <summary>
        /// A layer mask of -1 takes in every layer, Ignore Raycast too, whereas Unity's overload
        /// without a mask uses Physics.DefaultRaycastLayers, which leaves that layer out.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) =>
            Raycast(ray, out hitInfo, float.PositiveInfinity, -1, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(ray, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>
        /// The nearest enabled collider on an active object in the layer mask; triggers count
        /// unless Ignore is asked for.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float best = maxDistance;
            bool found = false;
            foreach (Collider collider in EngineHost.FindAll<Collider>(false))
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (collider.Intersect(ray, out float distance) && distance <= best)
                {
                    best = distance;
                    found = true;
                    hitInfo = new RaycastHit { collider = collider, distance = distance, point = ray.GetPoint(distance) };
                }
            }
            return found;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetVector(string name, Vector4 value) => properties[name] = value;
        public Vector4 GetVector(string name) => properties.TryGetValue(name, out object v) && v is Vector4 f ? f : default;
    }

    public class Renderer : Component
    {
        private Material shared;
        private bool instanced;

        public bool enabled = true;

        /// <summary>
        /// The first read makes this renderer its own copy of the shared material.
        /// </summary>
        public Material material
        {
            get
            {
                if (!instanced)
                {
                    shared = shared != null ? new Material(shared) : new Material();
                    instanced = true;
                }
                return shared;
            }
            set
            {
                shared = value;
                instanced = false;
            }
        }

        public Material sharedMaterial
        {
            get => shared;
            set => material = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    /// <summary>
    /// Row 0 is the bottom row, as in Unity.
    /// </summary>
    public class Texture2D : Texture
    {
        private readonly TextureFormat format;
        private Color32[] pixels;

        /// <summary>
        /// mipChain is ignored and only one level of pixels is kept; in Unity true builds a mipmap
        /// chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge, whatever wrapMode says; Unity
        /// repeats them when wrapMode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// Apply does nothing here, as there is no GPU copy; in Unity it uploads the pixel changes
        /// to the graphics card.
        /// </summary>
        public void Apply() { }

        public void LoadRawTextureData(byte[] data)
        {
            int channels = format == TextureFormat.RGB24 ? 3 : 4;
            if (data.Length < pixels.Length * channels) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < pixels.Length; i++)
            {
                int o = i * channels;
                pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], channels == 4 ? data[o + 3] : (byte)255);
            }
        }

        /// <summary>
        /// An 8-bit RGBA PNG, top row first.
        /// </summary>
        public byte[] EncodeToPNG()
        {
            byte[] raw = new byte[height * (width * 4 + 1)];
            int k = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[k++] = 0;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    raw[k++] = c.r;
                    raw[k++] = c.g;
                    raw[k++] = c.b;
                    raw[k++] = c.a;
                }
            }

            using MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            using (MemoryStream compressed = new MemoryStream())
            {
                using (ZLibStream z = new ZLibStream(compressed, CompressionLevel.Fastest, true)) z.Write(raw);
                WriteChunk(png, "IDAT", compressed.ToArray());
            }
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            WriteBigEndian(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            byte[] tail = new byte[4];
            WriteBigEndian(tail, 0, ~crc);
            s.Write(tail);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        /// <summary>
        /// pivot is dropped, and the longer overload also drops pixelsPerUnit, extrude and
        /// meshType, which Unity keeps on the sprite or uses to build its mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, border = border };
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Layout is plain values here, so there is nothing to bring up to date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }
}
