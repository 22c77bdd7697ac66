// Stand-in for Unity's AssetBundle, written for this mod's callers: it reads the project's plain-text placeholder
// bundles (named node trees with the components the code looks up, and blank textures).
//
// Format: '#' comment lines; "texture <Name>"; "asset <RootName> [attributes]" followed by its nodes, indented
// two spaces per depth level ("  <Child> [attributes]" is a child of the root). Attributes, space separated:
// pos=x,y,z rot=x,y,z (Euler degrees) scale=x,y,z (local), box=cx,cy,cz,sx,sy,sz, trigger, wheel=radius,suspension,
// mesh=cx,cy,cz,sx,sy,sz (mesh bounds), materials=Mat1:tex1|Mat2 (a MeshRenderer; the texture defaults to
// <Mat>_tex), light=point|spot (disabled), particles, rigidbody, inactive, layer=N, tag=Name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();
        private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

        private AssetBundle() { }

        // Null when the file is missing or is not a placeholder bundle.
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // Each call builds a new bundle from the file, so loading the same file twice gives
            // two separate bundles. Unity instead refuses a second load of a bundle that is still
            // loaded, logging an error and giving null.
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            try { bundle.Parse(File.ReadAllLines(path)); }
            catch (FormatException e)
            {
                Debug.LogError("Unable to read the asset bundle " + path + ": " + e.Message);
                return null;
            }
            return bundle;
        }

        // By name, case-insensitive; a path is also tried by its file name without extension.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (string.IsNullOrEmpty(name)) return null;
            T found = Match<T>(name);
            string shortName = Path.GetFileNameWithoutExtension(name);
            return found == null && shortName != name ? Match<T>(shortName) : found;
        }

        /// <summary>
        /// This gives each asset's bare name in lower case. Unity gives the lower-cased project
        /// path of each asset, folders and extension included.
        /// </summary>
        public string[] GetAllAssetNames() => assets.ConvertAll(a => a.name.ToLowerInvariant()).ToArray();

        private T Match<T>(string name) where T : Object
        {
            foreach (Object a in assets) if (a is T t && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        private void Parse(string[] lines)
        {
            var path = new List<GameObject>();
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].TrimEnd();
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal)) continue;
                try
                {
                    int indent = line.Length - line.TrimStart(' ').Length;
                    string[] parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (indent == 0)
                    {
                        path.Clear();
                        if (parts[0] == "texture" && parts.Length == 2) assets.Add(Texture(parts[1]));
                        else if (parts[0] == "asset" && parts.Length >= 2)
                        {
                            GameObject root = Node(parts, 1, null);
                            assets.Add(root);
                            path.Add(root);
                        }
                        else throw new FormatException("expected 'texture <Name>' or 'asset <Name> ...'");
                    }
                    else
                    {
                        int depth = indent / 2;
                        if (indent % 2 != 0 || depth > path.Count) throw new FormatException("a node must sit two spaces below its parent");
                        path.RemoveRange(depth, path.Count - depth);
                        path.Add(Node(parts, 0, path[depth - 1]));
                    }
                }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
                {
                    throw new FormatException("line " + (n + 1) + ": " + e.Message);
                }
            }
        }

        private GameObject Node(string[] parts, int i, GameObject parent)
        {
            var g = new GameObject(parts[i], true);
            Transform t = g.transform;
            if (parent != null) t.SetParentRaw(parent.transform);
            BoxCollider box = null;
            bool trigger = false;
            for (i++; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                string key = eq < 0 ? parts[i] : parts[i].Substring(0, eq), value = eq < 0 ? null : parts[i].Substring(eq + 1);
                float[] f;
                switch (key)
                {
                    case "pos": t.localPosition = V(Numbers(value, 3), 0); break;
                    case "rot": t.localRotation = Quaternion.Euler(V(Numbers(value, 3), 0)); break;
                    case "scale": t.localScale = V(Numbers(value, 3), 0); break;
                    case "box":
                        f = Numbers(value, 6);
                        box = g.AddComponent<BoxCollider>();
                        box.center = V(f, 0);
                        box.size = V(f, 3);
                        break;
                    case "trigger": trigger = true; break;
                    case "wheel":
                        f = Numbers(value, 2);
                        WheelCollider w = g.AddComponent<WheelCollider>();
                        w.radius = f[0];
                        w.suspensionDistance = f[1];
                        break;
                    case "mesh":
                        f = Numbers(value, 6);
                        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = g.name, bounds = new Bounds(V(f, 0), V(f, 3)) };
                        break;
                    case "materials":
                        if (string.IsNullOrEmpty(value)) throw new FormatException("materials needs at least one name");
                        var list = new List<Material>();
                        foreach (string entry in value.Split('|')) list.Add(MaterialFor(entry));
                        g.AddComponent<MeshRenderer>().sharedMaterials = list.ToArray();
                        break;
                    case "light":
                        Light l = g.AddComponent<Light>();
                        l.type = value == "spot" ? LightType.Spot : value == "point" ? LightType.Point : throw new FormatException("light=point or light=spot");
                        l.enabled = false;
                        break;
                    case "particles": g.AddComponent<ParticleSystem>(); break;
                    case "rigidbody": g.AddComponent<Rigidbody>(); break;
                    case "inactive": g.SetActive(false); break;
                    case "layer": g.layer = int.Parse(value ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture); break;
                    case "tag": g.tag = value ?? throw new FormatException("tag=Name"); break;
                    default: throw new FormatException("unknown attribute " + parts[i]);
                }
            }
            if (trigger)
            {
                if (box == null) throw new FormatException("trigger without box on " + g.name);
                box.isTrigger = true;
            }
            return g;
        }

        // Materials and textures of the same name are one object within a bundle.
        private Material MaterialFor(string entry)
        {
            string[] p = entry.Split(':');
            if (p[0].Length == 0) throw new FormatException("empty material name");
            if (!materials.TryGetValue(p[0], out Material m))
            {
                materials[p[0]] = m = new Material(Shader.Find("Standard")) { name = p[0] };
                m.SetTexture("_MainTex", Texture(p.Length > 1 && p[1].Length > 0 ? p[1] : p[0] + "_tex"));
            }
            return m;
        }

        private Texture2D Texture(string name)
        {
            if (!textures.TryGetValue(name, out Texture2D tex)) textures[name] = tex = new Texture2D(1, 1) { name = name };
            return tex;
        }

        private static float[] Numbers(string value, int count)
        {
            string[] p = (value ?? "").Split(',');
            if (p.Length != count) throw new FormatException("expected " + count + " numbers in '" + value + "'");
            return Array.ConvertAll(p, s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        private static Vector3 V(float[] f, int i) => new Vector3(f[i], f[i + 1], f[i + 2]);
    }
}
