// Stand-in for Unity's rendering types (shaders, materials, renderers, meshes, textures, lights, cameras, particles),
// written for this mod's callers: plain data, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Spot, Point }
    public enum LightShadows { None }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> all = new Dictionary<string, Shader>();
        private Shader() { }
        /// <summary>
        /// Find hands back one Shader object per name and makes one for any non-empty name it has
        /// not seen, so it gives null only for null or empty; Unity's Shader.Find returns null when
        /// no shader of that name exists.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!all.TryGetValue(name, out Shader s)) all[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        internal Texture2D() : this(1, 1) { }
    }

    public class Material : Object
    {
        private static readonly string[] standard = { "_Color", "_MainTex", "_EmissionColor", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionMap" };
        private static Material defaultMaterial;
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            colors["_Color"] = Color.white;
        }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
        }
        internal static Material Default => defaultMaterial ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        /// <summary>
        /// HasProperty here ignores the shader: the seven names in standard always count, and so
        /// does any name once set on this material; Unity answers from the properties the
        /// material's shader declares.
        /// </summary>
        public bool HasProperty(string name) =>
            Array.IndexOf(standard, name) >= 0 || colors.ContainsKey(name) || floats.ContainsKey(name) || textures.ContainsKey(name);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { colors[name] = value; }
        public void Clear() { colors.Clear(); }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; internal set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; internal set; }
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        private Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();

        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set
            {
                materials = materials.Length > 0 ? (Material[])materials.Clone() : new Material[1];
                materials[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // Blocks are stored per material index as copies.
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out MaterialPropertyBlock b)) Copy(b, properties);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var b = new MaterialPropertyBlock();
            Copy(properties, b);
            blocks[materialIndex] = b;
        }
        private static void Copy(MaterialPropertyBlock from, MaterialPropertyBlock to)
        {
            foreach (var kv in from.colors) to.colors[kv.Key] = kv.Value;
        }
        internal override void OnCloned()
        {
            var old = blocks;
            blocks = new Dictionary<int, MaterialPropertyBlock>();
            foreach (var kv in old) SetPropertyBlock(kv.Value, kv.Key);
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
        // The enabled Camera on the first active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (GameObject g in Engine.Scene)
                {
                    if (g.destroyed || g.tag != "MainCamera" || !g.activeInHierarchy) continue;
                    Camera c = g.GetComponent<Camera>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }
    }

    // The modules are views that write through to their system, as in Unity.
    public sealed class ParticleSystem : Component
    {
        private MinMaxCurve rate = 10f;
        private MinMaxGradient startColor = Color.white;

        public bool isPlaying { get; private set; }
        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);
        public void Play() { foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) p.isPlaying = true; }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve rateOverTime { get => ps.rate; set => ps.rate = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this.constant = constant; }
            public float constant { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; }
            public Color color { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }
}
