/*
 * Gives vehicles a load that grows visibly as their storage fills, and can make a trailer refuse
 * items its list does not name. SpecOf reads a per-class Spec from the vehicle's XML properties.
 * Attach then builds one of two things per trailer: stage children from a mod asset bundle, each
 * with a box collider on the rigidbody, or a FreightRig of the game's own crates and pallets. Tick
 * recounts the bag every CountEvery seconds, maps the count to the highest threshold met, and
 * shows that stage. Refuses, SweepForeign and GiveBack keep unlisted items out of selrefenLoadOnly
 * trailers and return what was lifted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    internal static class SmartFifthLoads
    {
        // Vehicle properties read from the entity XML.
        internal const string PropBundle = "selrefenLoadBundle";
        /// <summary>
        /// A comma list of "itemName:units"; SpecOf keeps only entries with a name and a positive
        /// whole number.
        /// </summary>
        internal const string PropItems = "selrefenLoadItems";
        /// <summary>
        /// A comma list of positive thresholds, in units on board or, with "slots", in percent;
        /// there must be four, or five with a leading first-log stage.
        /// </summary>
        internal const string PropStages = "selrefenLoadStages";
        internal const string PropOnly = "selrefenLoadOnly";                                     // "true" refuses whatever selrefenLoadItems does not name
        internal const string PropDenied = "selrefenLoadDeniedKey";                              // the localization key its refusals are named by
        internal const string PropFreight = "selrefenLoadFreight";                               // "true" routes to the van freight rig instead
        internal const string PropCount = "selrefenLoadCount";                                   // "slots" counts the share of slots in use

        /// <summary>
        /// Asset name loaded from the bundle, and the name the placed copy is given.
        /// </summary>
        private const string PrefabName = "SelrefenLogLoads";
        /// <summary>
        /// The van body transform; the log load is placed beside it, and the freight is built under
        /// it.
        /// </summary>
        private const string BodyRootName = "DryVanProductionBody";
        /// <summary>
        /// Seconds between bag recounts in Tick.
        /// </summary>
        private const float CountEvery = 0.5f;
        private const string PalletPath = "@:Entities/Industrial/boxesCardboardPalletPrefab.prefab";
        private const string TilePath = "@:Entities/Industrial/boxesCardboardTilePrefab.prefab";
        private const string CapMedPath = "@:Entities/Industrial/boxesCardboardCapMedPrefab.prefab";
        private const string CapSmlPath = "@:Entities/Industrial/boxesCardboardCapSmlPrefab.prefab";
        private const string CratePath = "@:Entities/LootContainers/shippingCratePrefab.prefab";
        /// <summary>
        /// Depth of one freight row along the body's z axis, used both for how many rows fit and
        /// for where each row sits.
        /// </summary>
        private const float RowPitch = 1f;

        /// <summary>
        /// Stage labels: they name the prefab's Stage_&lt;key&gt; children and the
        /// SelrefenLoadBox_&lt;key&gt; colliders, and index i pairs with Spec.Stages[i].
        /// </summary>
        private static readonly string[] StageKeys = { "25", "50", "75", "100" };
        private static readonly string[] StageKeysWithFirst = { "1", "25", "50", "75", "100" }; // the first log shows before the first full stage

        /// <summary>
        /// Parsed load settings, one per entity class and shared by every trailer of that class.
        /// </summary>
        internal sealed class Spec
        {
            internal string Bundle;
            /// <summary>
            /// Four keys by default; SpecOf switches to the five-key set when five thresholds
            /// parse.
            /// </summary>
            internal string[] Keys = StageKeys;
            /// <summary>
            /// Item name to units per item; a repeated name keeps its last value.
            /// </summary>
            internal readonly Dictionary<string, int> PerName = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Thresholds in list order; Stage picks the last index whose threshold the count
            /// reaches.
            /// </summary>
            internal int[] Stages;
            internal Dictionary<int, int> PerType;                                          // ItemValue.type -> per unit, built once from PerName
            internal string DeniedKey;
            internal string ItemsText;
            internal bool Only;
            internal bool Freight;
            internal bool BySlots;

            /// <summary>
            /// True exactly when the five-key set is in use.
            /// </summary>
            internal bool First { get { return Keys.Length == StageKeysWithFirst.Length; } }
            /// <summary>
            /// PerType is filled on the first call and kept, so names that do not resolve to an
            /// item at that time are dropped for good; a null value or an unlisted type gives 0.
            /// </summary>
            internal int Per(ItemValue value)
            {
                if (PerType == null)
                {
                    PerType = new Dictionary<int, int>();
                    foreach (KeyValuePair<string, int> k in PerName)
                    {
                        ItemValue iv = ItemClass.GetItem(k.Key, false);
                        if (iv != null && iv.type != ItemValue.None.type) PerType[iv.type] = k.Value;
                    }
                }
                int n;
                return value != null && PerType.TryGetValue(value.type, out n) ? n : 0;
            }
        }

        /// <summary>
        /// Holds null too, meaning the class has no load, so the XML is read only once per class.
        /// </summary>
        private static readonly Dictionary<int, Spec> specByClass = new Dictionary<int, Spec>();   // entity class id -> read once
        /// <summary>
        /// Keyed by entity id; an entry means Attach has already run for that trailer.
        /// </summary>
        private static readonly Dictionary<int, TrailerLoad> loads = new Dictionary<int, TrailerLoad>();
        /// <summary>
        /// Keyed by bundle name, case-insensitive; a null entry records a bundle that was not
        /// found, so the mods are searched only once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are "entityId/itemName", so each refusal is logged once.
        /// </summary>
        private static readonly HashSet<string> deniedLogged = new HashSet<string>();
        private static readonly Dictionary<string, GameObject> gameModels = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// Trailer entity id with a stack lifted by SweepForeign, waiting for the next Tick to hand
        /// it back.
        /// </summary>
        private static readonly List<KeyValuePair<int, ItemStack>> giveBack = new List<KeyValuePair<int, ItemStack>>();
        /// <summary>
        /// Set by any exception in Attach; it stops later Attach calls and the stage updates in
        /// Tick.
        /// </summary>
        private static bool disabled;
        /// <summary>
        /// Time.time before which no new refusal tooltip is shown.
        /// </summary>
        private static float nextDenyTooltip;
        /// <summary>
        /// Set when freight building fails; AttachFreight and BuildSlice then do nothing.
        /// </summary>
        private static bool freightOff;

        /// <summary>
        /// Per-trailer state: either the log stages with their boxes, or a FreightRig with both
        /// arrays empty.
        /// </summary>
        private sealed class TrailerLoad
        {
            internal EntitySmartFifthTrailer Trailer;
            internal Spec Spec;
            internal GameObject Root;
            internal GameObject[] Stages;                                                   // one per Keys stage
            internal BoxCollider[] Boxes;                                                   // "SelrefenLoadBox_<key>"
            internal FreightRig Freight;                                                    // the van's freight instead of the log stages
            internal int Shown = -2;                                                        // -2 = nothing shown yet
            internal int Wood = -1;
            /// <summary>
            /// Starts at 0, so the first Tick after Attach recounts at once.
            /// </summary>
            internal float NextCount;
        }

        // The van freight: two stacks of rows from the nose towards the doors,
        // each stage's rows built the first time that stage shows.
        internal sealed class FreightRig
        {
            internal EntitySmartFifthTrailer Van;
            internal Transform Root;                                                        // built under the body root
            internal float FloorY, FrontZ, StackX, Clear;                                   // body space: the floor, the nose, the stacks' offset, the headroom
            internal int Rows;
            internal int[] RowsAt;                                                          // rows shown by stage
            internal bool First;
            /// <summary>
            /// -1 shows nothing; Apply with -1 hides every slice.
            /// </summary>
            internal int Shown = -1;
            internal GameObject[] Slices;                                                   // one per stage, built on first show; none on a dedicated server
            /// <summary>
            /// Slices add up: each holds only its own rows, so showing stage 2 keeps slices 0, 1
            /// and 2 active. Missing slices up to the stage are built lazily, and on a dedicated
            /// server none are built or shown.
            /// </summary>
            internal void Apply(int stage)
            {
                Shown = stage;
                bool on = !GameManager.IsDedicatedServer;
                for (int i = 0; i < Slices.Length; i++)
                {
                    bool want = on && i <= stage;
                    if (want && Slices[i] == null) Slices[i] = BuildSlice(this, i);
                    if (Slices[i] != null && Slices[i].activeSelf != want) Slices[i].SetActive(want);
                }
            }
        }

        /// <summary>
        /// Returns the cached Spec for the vehicle's class, or reads it from the vehicle
        /// properties. A class is cached as having no load only once its properties exist.
        /// </summary>
        internal static Spec SpecOf(EntityVehicle vehicle)
        {
            if (vehicle == null) return null;
            Spec sp;
            if (specByClass.TryGetValue(vehicle.entityClass, out sp)) return sp;
            sp = null;
            DynamicProperties props = vehicle.vehicle != null ? vehicle.vehicle.Properties : null;
            string bundle = props != null ? props.GetString(PropBundle) : null;
            // Freight needs no bundle; either one alone creates a Spec.
            bool freight = props != null && string.Equals(props.GetString(PropFreight), "true", StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(bundle) || freight)
            {
                // props is not null here, because a bundle or "true" could only be read from it.
                sp = new Spec
                {
                    Bundle = bundle,
                    DeniedKey = props.GetString(PropDenied),
                    ItemsText = props.GetString(PropItems),
                    Only = string.Equals(props.GetString(PropOnly), "true", StringComparison.OrdinalIgnoreCase),
                    Freight = freight,
                    BySlots = string.Equals(props.GetString(PropCount), "slots", StringComparison.OrdinalIgnoreCase),
                };
                // For example "logA:2,logB:1" gives logA 2 and logB 1; "logC:0" or "logD" is
                // skipped.
                foreach (string pair in (props.GetString(PropItems) ?? "").Split(','))   // "itemName:units,itemName:units"
                {
                    string[] kv = pair.Trim().Split(':');
                    int per;
                    if (kv.Length == 2 && kv[0].Length > 0 && int.TryParse(kv[1], out per) && per > 0) sp.PerName[kv[0]] = per;
                }
                List<int> stages = new List<int>();
                // Entries that fail to parse or are not positive are dropped, so only the valid
                // thresholds are counted against the key set.
                foreach (string s in (props.GetString(PropStages) ?? "").Split(','))
                {
                    int v;
                    if (int.TryParse(s.Trim(), out v) && v > 0) stages.Add(v);
                }
                sp.Stages = stages.ToArray();
                // "1,25,50,75,100" gives five thresholds and the keys 1/25/50/75/100;
                // "25,50,75,100" keeps the four-key set.
                if (sp.Stages.Length == StageKeysWithFirst.Length) sp.Keys = StageKeysWithFirst;
                // A per-item count with no valid items, or a threshold count other than 4 or 5
                // (such as "10,20"), turns the load off for this class.
                if ((!sp.BySlots && sp.PerName.Count == 0) || sp.Stages.Length != sp.Keys.Length)
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the load on entity class " + vehicle.entityClass
                        + " (its selrefenLoadItems or selrefenLoadStages does not read: '" + sp.ItemsText + "', " + sp.Stages.Length
                        + " stages for " + StageKeys.Length + " or " + StageKeysWithFirst.Length + ").");
                    sp = null;
                }
            }
            // Properties not loaded yet: return without caching, so the next call reads them
            // again.
            if (sp == null && (vehicle.vehicle == null || vehicle.vehicle.Properties == null)) return null;   // not ready yet -- look again
            specByClass[vehicle.entityClass] = sp;
            return sp;
        }

        /// <summary>
        /// Finds the bundle in the loaded mods in their listed order; the first file that holds
        /// PrefabName wins.
        /// </summary>
        private static GameObject PrefabFor(Spec spec)
        {
            GameObject prefab;
            if (prefabs.TryGetValue(spec.Bundle, out prefab)) return prefab;
            // Records the miss before searching, so a search that finds nothing is never repeated.
            prefabs[spec.Bundle] = null;
            string file = spec.Bundle + ".unity3d";
            List<Mod> mods = ModManager.GetLoadedMods();
            for (int i = 0; mods != null && i < mods.Count && prefab == null; i++)
            {
                if (mods[i] == null || string.IsNullOrEmpty(mods[i].Path)) continue;
                string path = Path.Combine(Path.Combine(mods[i].Path, "Resources"), file);
                if (!File.Exists(path)) continue;
                AssetBundle bundle = AssetBundle.LoadFromFile(path);
                prefab = bundle != null ? bundle.LoadAsset<GameObject>(PrefabName) : null;
                // A bundle without the prefab is reported, and the search goes on to the next mod.
                if (prefab == null) { Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the load bundle " + path + " has no " + PrefabName + "."); continue; }
                string dressed = DressWithTheGamesTrees(prefab);
                // The log reports five stages when the prefab has a Stage_1 child.
                Debug.Log("[SELREFEN Roadmaster] Load bundle " + file + " read from " + Path.GetFileName(mods[i].Path) + ": "
                    + (prefab.transform.Find("Stage_1") != null ? "5 stages, the first log included" : "4 stages") + "; " + dressed + ".");
            }
            if (prefab == null) Debug.LogWarning("[SELREFEN Roadmaster] Feature off: no mod carries Resources/" + file + "; the trailer stays empty-looking.");
            prefabs[spec.Bundle] = prefab;
            return prefab;
        }

        // The bundle's bark and cut-end materials take the game's own tree
        // textures; a material with no match keeps its own.
        private static readonly string[][] GameTextures = new[]
        {
            new[] { "SELREFEN_LogBark_", "#Entities/Trees?conifer_bark_01.tga", "#Entities/Trees?conifer_bark_01_normal.tga" },
            new[] { "SELREFEN_LogEnd_", "#Entities/Trees?Prefabs/stump.tga", "#Entities/Trees?Prefabs/stump_n.tga" },
        };

        /// <summary>
        /// Gathers the distinct shared materials of every renderer, inactive ones included. For
        /// each prefix pair, it sets the game's diffuse and normal textures on every material whose
        /// name starts with that prefix. Because these are shared materials, every copy of the
        /// prefab shows the change. It returns a summary for the load log.
        /// </summary>
        private static string DressWithTheGamesTrees(GameObject prefab)
        {
            HashSet<Material> mats = new HashSet<Material>();
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material m in r.sharedMaterials) if (m != null) mats.Add(m);
            List<string> done = new List<string>();
            foreach (string[] pair in GameTextures)
            {
                Texture2D tex = null, nrm = null;
                try { tex = LoadGameAsset(pair[1]); nrm = LoadGameAsset(pair[2]); } catch (Exception) { }   // missing: keep the bundle's own textures
                // Both textures are needed; with either missing, the whole pair is left alone.
                if (tex == null || nrm == null) { done.Add(pair[0] + "* on its own textures (" + pair[1] + " not found)"); continue; }
                int n = 0;
                foreach (Material m in mats)
                    if (m.name.StartsWith(pair[0], StringComparison.Ordinal)) { m.SetTexture("_MainTex", tex); m.SetTexture("_BumpMap", nrm); n++; }
                done.Add(pair[0] + "* (" + n + ") on the game's " + tex.name);
            }
            return string.Join(", ", done.ToArray());
        }

        // DataLoader.LoadAsset<T>: the game's own shared assets.
        private static Texture2D LoadGameAsset(string uri)
        {
            // Calls the game's generic DataLoader.LoadAsset(string, bool) by reflection, closed
            // over Texture2D with false as the second argument. It gives null if the method is not
            // found or the result is not a texture. Exceptions go to the caller, which catches
            // them.
            MethodInfo m = typeof(DataLoader).GetMethod("LoadAsset", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), typeof(bool) }, null);
            return m != null ? m.MakeGenericMethod(typeof(Texture2D)).Invoke(null, new object[] { uri, false }) as Texture2D : null;
        }

        // A model part's bounds in the body's space: the mesh's corners through
        // the part, then into the body.
        private static Bounds LocalBounds(Transform body, Transform part)
        {
            MeshFilter mf = part != null ? part.GetComponent<MeshFilter>() : null;
            // Attach's catch receives this throw when a van part is missing and sets disabled.
            if (mf == null || mf.sharedMesh == null) throw new InvalidOperationException("no mesh on " + (part != null ? part.name : "a missing part"));
            Bounds b = mf.sharedMesh.bounds;
            // Starting from a real point keeps the zero-size default box from pulling the origin
            // into the bounds.
            Bounds r = new Bounds(body.InverseTransformPoint(part.TransformPoint(b.center)), Vector3.zero);
            // Bits 0, 1 and 2 of i choose min or max on x, y and z; for example i = 5 (binary 101)
            // is max x, min y, max z.
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
                r.Encapsulate(body.InverseTransformPoint(part.TransformPoint(c)));
            }
            return r;
        }

        /// <summary>
        /// Measures the van body from its mesh parts, sets up a FreightRig under the body with one
        /// empty slot per stage key, registers it, and shows the current stage. It runs inside
        /// Attach's try, so a failure here disables loads as a whole.
        /// </summary>
        private static void AttachFreight(EntitySmartFifthTrailer trailer, Spec spec)
        {
            if (freightOff) return;
            // Looks under the model transform when there is one, otherwise under the entity's own
            // transform.
            Transform body = Find(trailer.ModelTransform != null ? trailer.ModelTransform : trailer.transform, BodyRootName);
            if (body == null) { Debug.LogWarning("[SELREFEN Roadmaster] Feature off on entity " + trailer.entityId + ": the van freight (no " + BodyRootName + ")."); return; }
            // The freight's box, in the body's space: the floor's top, the nose
            // wall, the doors, the door post and the roof.
            Bounds floor = LocalBounds(body, Find(body, "van_floor"));
            Bounds nose = LocalBounds(body, Find(body, "van_front_wall"));
            Bounds doorL = LocalBounds(body, Find(body, "van_door_L"));
            Bounds post = LocalBounds(body, Find(body, "van_door_post_L"));
            Bounds roof = LocalBounds(body, Find(body, "van_roof"));
            FreightRig rig = new FreightRig
            {
                Van = trailer,
                FloorY = floor.max.y,
                FrontZ = nose.max.z,
                Clear = roof.min.y - floor.max.y - 0.08f,
            };
            // The two stacks sit at ±StackX, at most 0.53 and 0.52 inside the door post's inner
            // face; a post at x 1.00 gives 0.48.
            rig.StackX = Mathf.Min(0.53f, post.min.x - 0.52f);
            // Usable length runs from 0.03 past the nose wall to 0.04 short of the door, in whole
            // RowPitch rows, at least one. With the nose at z 0 and the door at 8.5, that is 8.43
            // m, or 8 rows.
            rig.Rows = Mathf.Max(1, Mathf.FloorToInt((doorL.min.z - 0.04f - (nose.max.z + 0.03f)) / RowPitch));
            // Rows spread even over the stages.
            rig.RowsAt = new int[StageKeys.Length];
            // Cumulative rows per full stage, rounded up: 8 rows give 2/4/6/8, and 3 rows give
            // 1/2/3/3, so there the last stage adds none.
            for (int i = 0; i < StageKeys.Length; i++) rig.RowsAt[i] = Mathf.CeilToInt((float)(rig.Rows * (i + 1)) / StageKeys.Length);
            rig.First = spec.First;
            // One slice per key, so five with the first-log set, while RowsAt always has four
            // entries; BuildSlice maps between them.
            rig.Slices = new GameObject[spec.Keys.Length];
            GameObject root = new GameObject("SelrefenFreight");
            root.transform.SetParent(body, false);
            rig.Root = root.transform;
            // Empty arrays leave Show's log-stage loop nothing to toggle; the freight adds no
            // colliders.
            TrailerLoad load = new TrailerLoad { Trailer = trailer, Spec = spec, Root = root, Stages = new GameObject[0], Boxes = new BoxCollider[0], Freight = rig };
            loads[trailer.entityId] = load;
            EntityClass ec;
            string cls = EntityClass.list.TryGetValue(trailer.entityClass, out ec) && ec != null ? ec.entityClassName : "trailer";
            Debug.Log("[SELREFEN Roadmaster] Freight on " + cls + " " + trailer.entityId + ": " + rig.Rows + " rows of two stacks from the nose (stacks at x " + rig.StackX.ToString("0.00")
                + ", " + rig.Clear.ToString("0.00") + " m clear, floor " + rig.FloorY.ToString("0.000") + "), by the slots in use, stages at "
                + string.Join("/", Array.ConvertAll(spec.Stages, delegate(int v) { return v.ToString(); }))
                + "% (" + (rig.First ? "one stack, then " : "") + string.Join("/", Array.ConvertAll(rig.RowsAt, delegate(int v) { return v.ToString(); })) + " rows); the game's own pallets of boxes and shipping crates.");
            // The first pass shows the current fill without logging it.
            Show(load, Stage(spec, Count(trailer, spec)), true);
        }

        // The game's own models by asset URI, cached.
        internal static GameObject GameModel(string uri)
        {
            // A cached null is returned as it is; only the first miss throws.
            GameObject go;
            if (gameModels.TryGetValue(uri, out go)) return go;
            MethodInfo m = typeof(DataLoader).GetMethod("LoadAsset", BindingFlags.Public | BindingFlags.Static, null,
                new[] { typeof(string), typeof(bool) }, null);
            go = m != null ? m.MakeGenericMethod(typeof(GameObject)).Invoke(null, new object[] { uri, false }) as GameObject : null;
            gameModels[uri] = go;                                                           // cache even a null: a missing model must not hit the loader again
            // The throw reaches BuildSlice's catch, which turns the freight off.
            if (go == null) throw new InvalidOperationException("the game has no " + uri);
            return go;
        }

        // A copy of a game model under a slice, without its colliders, its
        // collision child and its per-instance components.
        internal static void Place(Transform slice, string uri, Vector3 at, float yaw, int layer)
        {
            // Instantiated with local coordinates under the slice, so `at` is in body space.
            GameObject go = UnityEngine.Object.Instantiate(GameModel(uri), slice, false);
            // The copy is decoration only: its colliders are removed at once, so cargo does not
            // collide.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            // Matched by type name, so these game components need no direct type reference here.
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                string name = b.GetType().Name;
                if (name == "EntityMeshCache" || name == "RootTransformRefParent") UnityEngine.Object.DestroyImmediate(b);
            }
            // Walks the children backwards because destroying one shifts the indices of those
            // after it.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                Transform ch = go.transform.GetChild(i);
                if (ch.name == "collision") UnityEngine.Object.DestroyImmediate(ch.gameObject);
            }
            // Every piece takes the slice root's layer.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        // An FNV-1a pass over the three values, then mixed so neighbouring
        // rows and cells come out apart.
        private static uint Hash(int a, int b, int c)
        {
            // Standard 32-bit FNV-1a offset basis and prime over a, b and c in turn. For the same
            // trailer, row and side it always gives the same value, so the layout repeats whenever
            // a slice is rebuilt.
            uint h = (((((unchecked((uint)-2128831035) ^ (uint)a) * 16777619u) ^ (uint)b) * 16777619u) ^ (uint)c) * 16777619u;
            // A multiply and xor-shift finish spreads small input differences across all bits.
            h = (h ^ (h >> 13)) * 0x5bd1e995u;
            return h ^ (h >> 15);
        }

        // One stage's rows of both stacks: each cell a pair of shipping crates,
        // or a pallet with a tile and, headroom allowing, a cap.
        private static GameObject BuildSlice(FreightRig rig, int stage)
        {
            if (freightOff) return null;
            try
            {
                string key = rig.First ? StageKeysWithFirst[stage] : StageKeys[stage];
                GameObject slice = new GameObject("SelrefenFreight_" + key);
                // Left inactive; FreightRig.Apply decides whether it shows.
                slice.SetActive(false);
                slice.transform.SetParent(rig.Root, false);
                int layer = rig.Root.gameObject.layer;
                // The first slice is only the first row's first cell.
                bool firstSlice = rig.First && stage == 0;
                // With a first-log stage, key 25 is stage 1, so the row stages shift down by one.
                int rowStage = rig.First ? stage - 1 : stage;
                // With no first stage, stage 2 covers rows RowsAt[1] to RowsAt[2]; with one, stage
                // 0 covers row 0 only, and stage 1 covers rows 0 to RowsAt[0] minus that first
                // cell.
                int from = firstSlice || rowStage == 0 ? 0 : rig.RowsAt[rowStage - 1];
                int to = firstSlice ? 1 : rig.RowsAt[rowStage];
                int nPieces = 0;
                for (int r = from; r < to; r++)
                {
                    // Row centre: 0.03 m clear of the nose plus half a 0.98 m cell, then one pitch
                    // per row, so row 0 sits 0.52 m past the nose.
                    float cz = rig.FrontZ + 0.03f + 0.49f + r * RowPitch;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        bool firstPiece = r == 0 && side == -1;
                        if (rig.First && firstPiece != firstSlice) continue;                // the first cell belongs to the first slice alone
                        uint h = Hash(rig.Van.entityId, r, side);
                        // Bits 8 and up give -2..2, a sideways jitter of up to ±0.02 m; bits 12
                        // and up do the same along z.
                        float cx = side * rig.StackX + ((int)((h >> 8) % 5) - 2) * 0.01f;
                        float cellZ = cz + ((int)((h >> 12) % 5) - 2) * 0.01f;
                        // A quarter turn from the low two bits, plus up to ±1.5 degrees from bits
                        // 16 and up.
                        float yaw = (h % 4) * 90f + ((int)((h >> 16) % 5) - 2) * 0.75f;
                        int top = (int)((h >> 20) % 20);                                    // 0-2 crates, else a pallet
                        Vector3 at = new Vector3(cx, rig.FloorY, cellZ);
                        if (top < 3)
                        {
                            Place(slice.transform, CratePath, at, yaw, layer);
                            // The second crate sits 1.01 m up, turned a further quarter turn.
                            Place(slice.transform, CratePath, at + new Vector3(0f, 1.01f, 0f), yaw + 90f, layer);
                            nPieces += 2;
                        }
                        else
                        {
                            // Pallet at 0.5 m and tile at 1.5 m, the tile turned half a turn.
                            Place(slice.transform, PalletPath, at + new Vector3(0f, 0.5f, 0f), yaw, layer);
                            Place(slice.transform, TilePath, at + new Vector3(0f, 1.5f, 0f), yaw + 180f, layer);
                            nPieces += 2;
                            // A medium cap needs 2.76 m of headroom and top 12..19, which is 8 of
                            // the 17 pallet values; otherwise a small cap needs 2.45 m. Below
                            // that, the pallet gets no cap.
                            if (rig.Clear >= 2.76f && top >= 12)
                            {
                                Place(slice.transform, CapMedPath, at + new Vector3(0f, 2.5f, 0f), yaw, layer);
                                nPieces += 1;
                            }
                            else if (rig.Clear >= 2.45f)
                            {
                                // The small cap's turn depends on whether top is odd or even.
                                Place(slice.transform, CapSmlPath, at + new Vector3(0f, 2.5f, 0f), yaw + 90f * (top % 2), layer);
                                nPieces += 1;
                            }
                        }
                    }
                }
                Debug.Log("[SELREFEN Roadmaster] Freight on trailer " + rig.Van.entityId + ": " + (firstSlice ? "the first stack" : "rows " + (from + 1) + ".." + to) + " built for stage " + key + " (" + nPieces + " pieces).");
                return slice;
            }
            catch (Exception e)
            {
                // One failure stops all freight building for the session.
                freightOff = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the van freight (" + e.GetType().Name + ": " + e.Message + ").");
                return null;
            }
        }

        // A missing bag reads as no slots.
        internal static ItemStack[] Slots(Bag bag) { return bag == null ? null : bag.GetSlots(); }

        /// <summary>
        /// Sets up the load for a trailer once. Repeat calls, disabled loads, and classes without a
        /// Spec return at once. Any exception disables the log load for every trailer.
        /// </summary>
        internal static void Attach(EntitySmartFifthTrailer trailer)
        {
            if (disabled || trailer == null || loads.ContainsKey(trailer.entityId)) return;
            Spec spec = SpecOf(trailer);
            if (spec == null) return;
            try
            {
                if (spec.Freight) { AttachFreight(trailer, spec); return; }
                GameObject prefab = PrefabFor(spec);
                // The log load searches from the entity transform, the freight from the model
                // transform.
                Transform body = Find(trailer.transform, BodyRootName);
                // The stage colliders are added under the rigidbody so they move with the physics
                // body.
                Transform veh = trailer.vehicleRB != null ? trailer.vehicleRB.transform : null;
                if (prefab == null || body == null || veh == null)
                {
                    if (body == null || veh == null)
                        Debug.LogWarning("[SELREFEN Roadmaster] Feature off on entity " + trailer.entityId + ": the load (no "
                            + (body == null ? BodyRootName : "rigidbody") + ").");
                    // A missing bundle was already reported by PrefabFor.
                    return;                                                                 // bundle missing: already named above
                }
                // Placed as a sibling of the body with the same local transform, so the prefab
                // lines up with the body.
                GameObject root = UnityEngine.Object.Instantiate(prefab);
                root.name = PrefabName;
                root.transform.SetParent(body.parent, false);
                root.transform.localPosition = body.localPosition;
                root.transform.localRotation = body.localRotation;
                root.transform.localScale = body.localScale;

                // The deck: the first solid DryVanCollider box.
                BoxCollider deck = null;
                // Its layer and physics material are copied to the load boxes, so the logs behave
                // like the bed.
                foreach (BoxCollider c in veh.GetComponentsInChildren<BoxCollider>(true))
                    if (c != null && !c.isTrigger && c.name.StartsWith("DryVanCollider", StringComparison.Ordinal)) { deck = c; break; }

                string[] keys = spec.Keys;
                TrailerLoad load = new TrailerLoad { Trailer = trailer, Spec = spec, Root = root, Stages = new GameObject[keys.Length], Boxes = new BoxCollider[keys.Length] };
                string geometry = "";
                for (int i = 0; i < keys.Length; i++)
                {
                    Transform stage = root.transform.Find("Stage_" + keys[i]);
                    Transform collider = stage != null ? stage.Find("SelrefenLogLoad_" + keys[i] + "_Collider") : null;
                    MeshFilter mf = collider != null ? collider.GetComponent<MeshFilter>() : null;
                    // Five keys but no usable Stage_1: that slot is left null, and Show skips it.
                    if ((stage == null || mf == null || mf.sharedMesh == null) && keys[i] == "1")
                    {
                        // An older bundle has no Stage_1: nothing shows until stage 25.
                        Debug.LogWarning("[SELREFEN Roadmaster] The load bundle has no Stage_1 (an older bundle): nothing shows until stage 25.");
                        continue;
                    }
                    // Any other stage missing its box mesh aborts setup, and the catch turns the
                    // feature off.
                    if (stage == null || mf == null || mf.sharedMesh == null) throw new InvalidOperationException("the prefab has no Stage_" + keys[i] + " with its box");
                    stage.gameObject.SetActive(false);
                    load.Stages[i] = stage.gameObject;
                    Bounds lb = mf.sharedMesh.bounds;
                    // The collider mesh's eight corners go through the collider's transform into
                    // the rigidbody's space, giving an axis-aligned box there.
                    Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = new Vector3((k & 1) == 0 ? lb.min.x : lb.max.x, (k & 2) == 0 ? lb.min.y : lb.max.y, (k & 4) == 0 ? lb.min.z : lb.max.z);
                        Vector3 p = veh.InverseTransformPoint(collider.TransformPoint(corner));
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }
                    GameObject shape = new GameObject("SelrefenLoadBox_" + keys[i]) { layer = deck != null ? deck.gameObject.layer : veh.gameObject.layer };
                    shape.transform.SetParent(veh, false);
                    BoxCollider col = shape.AddComponent<BoxCollider>();
                    col.center = (min + max) * 0.5f;
                    col.size = max - min;
                    if (deck != null) col.sharedMaterial = deck.sharedMaterial;
                    col.enabled = false;                                                         // no collider without logs on board
                    load.Boxes[i] = col;
                    // Only the last, full stage's box is put in the log line.
                    if (i == keys.Length - 1)
                        geometry = "full box x " + min.x.ToString("0.00") + ".." + max.x.ToString("0.00") + ", y " + min.y.ToString("0.00") + ".." + max.y.ToString("0.00") + ", z " + min.z.ToString("0.00") + ".." + max.z.ToString("0.00");
                }

                loads[trailer.entityId] = load;
                EntityClass ec;
                string cls = EntityClass.list.TryGetValue(trailer.entityClass, out ec) && ec != null ? ec.entityClassName : "trailer";
                Debug.Log("[SELREFEN Roadmaster] Load on " + cls + " " + trailer.entityId + ": " + (spec.Only ? "takes only " : "counts ") + spec.ItemsText
                    + ", stages at " + string.Join("/", Array.ConvertAll(spec.Stages, delegate(int v) { return v.ToString(); })) + "; " + geometry
                    + " (deck box " + (deck != null ? deck.name : "none") + ").");
                Show(load, Stage(load.Spec, Count(trailer, spec)), true);
            }
            catch (Exception e)
            {
                disabled = true;
                Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the trailer load (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        // On board: each item's count times its units from selrefenLoadItems, or,
        // with selrefenLoadCount "slots", the percentage of slots in use.
        internal static int Count(EntityVehicle vehicle, Spec spec)
        {
            ItemStack[] slots = Slots(vehicle != null ? vehicle.bag : null);
            if (spec.BySlots)
            {
                int full = 0;
                for (int i = 0; slots != null && i < slots.Length; i++) if (slots[i] != null && !slots[i].IsEmpty()) full++;
                return slots != null && slots.Length > 0 && full > 0 ? Math.Max(1, (full * 100) / slots.Length) : 0;
            }
            int n = 0;
            for (int i = 0; slots != null && i < slots.Length; i++)
            {
                ItemStack st = slots[i];
                if (st == null || st.IsEmpty()) continue;
                n += st.count * spec.Per(st.itemValue);
            }
            return n;
        }

        /// <summary>
        /// With thresholds 25/50/75/100, 60 gives index 1, 100 gives 3, and 0 gives -1, which means
        /// empty.
        /// </summary>
        private static int Stage(Spec spec, int wood)
        {
            int stage = -1;
            for (int i = 0; i < spec.Stages.Length; i++) if (wood >= spec.Stages[i]) stage = i;                  // the highest stage met; empty below the first
            return stage;
        }

        /// <summary>
        /// Returns at once when the stage is unchanged. Log stages are exclusive, with only the
        /// chosen stage and its box on, while freight slices add up. The log line needs a fresh
        /// count and is skipped on the first show.
        /// </summary>
        private static void Show(TrailerLoad load, int stage, bool first)
        {
            if (stage == load.Shown) return;
            load.Shown = stage;
            if (load.Freight != null) load.Freight.Apply(stage);
            else
            {
                for (int i = 0; i < load.Stages.Length; i++)
                {
                    if (load.Stages[i] == null) continue;
                    load.Stages[i].SetActive(i == stage);
                    load.Boxes[i].enabled = i == stage;                                     // the bed's collider for the stage on board
                }
            }
            if (!first) Debug.Log("[SELREFEN Roadmaster] Load on trailer " + load.Trailer.entityId + ": " + Count(load.Trailer, load.Spec)
                + (load.Spec.BySlots ? "% of its slots in use -> " : " on board -> ")
                + (stage < 0 ? "empty" : "stage " + load.Spec.Keys[stage] + " (from " + load.Spec.Stages[stage] + ")") + ".");
        }

        /// <summary>
        /// Called repeatedly: it returns lifted items, drops loads whose trailer is gone, and
        /// updates stages.
        /// </summary>
        internal static void Tick()
        {
            // Runs before the disabled check, so swept items are still returned after the loads
            // are turned off.
            GiveBack();
            if (disabled || loads.Count == 0) return;
            float now = Time.time;
            List<int> gone = null;
            foreach (KeyValuePair<int, TrailerLoad> p in loads)
            {
                TrailerLoad load = p.Value;
                // Collected and removed after the loop, because a dictionary cannot change during
                // its own enumeration.
                if (load.Trailer == null || load.Root == null || load.Trailer.IsDead())
                {
                    if (gone == null) gone = new List<int>();
                    gone.Add(p.Key);
                    continue;
                }
                // Re-applied on every call, so slices missing for the shown stage are built and
                // activation stays in step.
                if (load.Freight != null) load.Freight.Apply(load.Shown);
                // The bag is counted at most once per CountEvery.
                if (now >= load.NextCount) { load.NextCount = now + CountEvery; Show(load, Stage(load.Spec, Count(load.Trailer, load.Spec)), false); }
            }
            if (gone != null) foreach (int id in gone) loads.Remove(id);
        }

        internal static bool Allows(Spec spec, ItemStack stack)
        {
            return spec == null || !spec.Only || stack == null || stack.IsEmpty() || spec.Per(stack.itemValue) > 0;                    // a selrefenLoadOnly trailer takes only what selrefenLoadItems names
        }

        // The vehicle whose storage window a slot controller belongs to.
        internal static EntityVehicle VehicleOfStorageSlot(XUiController slot)
        {
            XUiWindowGroup group = slot != null ? slot.WindowGroup : null;
            if (group == null) return null;
            XUiC_VehicleStorageWindowGroup storage = group.Controller as XUiC_VehicleStorageWindowGroup;
            return storage != null ? storage.CurrentVehicleEntity : null;
        }

        // A refusal: a tooltip at most every 1.5 s, and a log line once per
        // trailer and item.
        internal static void Deny(EntityVehicle vehicle, Spec spec, ItemStack stack)
        {
            // The tooltip needs a local player; the log line does not.
            EntityPlayerLocal player = GameManager.Instance != null && GameManager.Instance.World != null ? GameManager.Instance.World.GetPrimaryPlayer() : null;
            if (player != null && Time.time >= nextDenyTooltip)
            {
                nextDenyTooltip = Time.time + 1.5f;
                // Falls back to the selrefenLoadLogsOnly key when the class names none.
                GameManager.ShowTooltip(player, Localization.Get(string.IsNullOrEmpty(spec.DeniedKey) ? "selrefenLoadLogsOnly" : spec.DeniedKey, false), string.Empty, "ui_denied", null, false, false, 0f);
            }
            string what = stack != null && stack.itemValue != null && stack.itemValue.ItemClass != null ? stack.itemValue.ItemClass.GetItemName() : "?";
            // HashSet.Add is false for a repeat, so each trailer and item pair is logged once.
            if (deniedLogged.Add(vehicle.entityId + "/" + what))
                Debug.Log("[SELREFEN Roadmaster] Load: refused " + what + " on trailer " + vehicle.entityId + " (it takes only " + spec.ItemsText + ").");
        }

        /// <summary>
        /// True when the stack may not go into the bag. The other storage rules are asked first;
        /// then the first attached trailer owning this exact bag decides, naming the refusal. Bags
        /// of trailers not yet attached are not limited here.
        /// </summary>
        internal static bool Refuses(Bag bag, ItemStack stack)
        {
            if (bag == null || stack == null || stack.IsEmpty()) return false;
            if (SmartFifthNoStorage.RefusesInto(bag)) return true;
            if (SmartFifthTankOnly.Refuses(bag, stack)) return true;
            if (SmartFifthConex.RefusesInto(bag)) return true;
            if (loads.Count == 0) return false;
            foreach (TrailerLoad load in loads.Values)
            {
                if (load.Trailer == null || load.Spec == null || load.Trailer.bag != bag) continue;
                if (Allows(load.Spec, stack)) return false;
                Deny(load.Trailer, load.Spec, stack);                                       // named on the hover, and in the log once per trailer and item
                return true;
            }
            return false;
        }

        // A selrefenLoadOnly trailer gives back whatever its list does not name.
        internal static void SweepForeign(EntityVehicle vehicle)
        {
            Spec spec = SpecOf(vehicle);
            if (spec == null || !spec.Only || vehicle.bag == null) return;
            ItemStack[] slots = Slots(vehicle.bag);
            for (int i = 0; slots != null && i < slots.Length; i++)
            {
                ItemStack stack = slots[i];
                if (Allows(spec, stack)) continue;
                ItemStack give = stack.Clone();
                vehicle.bag.SetSlot(i, ItemStack.Empty.Clone(), true);
                giveBack.Add(new KeyValuePair<int, ItemStack>(vehicle.entityId, give));
                Deny(vehicle, spec, give);
            }
        }

        // Return what SweepForeign lifted: the player's backpack if it has the
        // room, otherwise dropped at the player (or above the trailer).
        private static void GiveBack()
        {
            // Each queued stack goes to the local player's backpack if AddItem takes it. Otherwise
            // it is dropped 1 m above the player, or 2 m above the trailer with no player, or at
            // the origin. The queue is cleared afterwards.
            if (giveBack.Count == 0) return;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            for (int i = 0; i < giveBack.Count; i++)
            {
                ItemStack give = giveBack[i].Value;
                if (give == null || give.IsEmpty() || world == null) continue;
                if (player != null && player.bag.AddItem(give))
                {
                    Debug.Log("[SELREFEN Roadmaster] Load: gave " + give.itemValue.ItemClass.GetItemName() + " back to the backpack.");
                    continue;
                }
                Entity from = world.GetEntity(giveBack[i].Key);
                Vector3 at = player != null ? player.GetPosition() + Vector3.up
                    : (from != null ? from.GetPosition() + Vector3.up * 2f : Vector3.zero);
                GameManager.Instance.ItemDropServer(give, at, Vector3.zero,
                    player != null ? player.entityId : -1, 60f, false);
                Debug.Log("[SELREFEN Roadmaster] Load: dropped " + give.itemValue.ItemClass.GetItemName() + " at the player's feet (the backpack was full).");
            }
            giveBack.Clear();
        }

        /// <summary>
        /// Depth-first, root first, then children in order; the first transform with the exact name
        /// wins.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++) { Transform t = Find(root.GetChild(i), name); if (t != null) return t; }
            return null;
        }
    }
}
