/*
 * Remembers each vehicle renderer's original shared materials and swaps in clones whose _MainTex
 * and _BumpMap come from textures named after the livery id and the original texture name. Those
 * textures are searched for in this mod's bundle, add-on bundles beside it, and matching bundles
 * in other loaded mods' Resources folders. Apply reads the livery, base and gloss values from the
 * vehicle item, skips the work when nothing changed apart from a periodic recheck, and rebuilds
 * each renderer from its remembered originals. Clones, found textures and absent names are cached
 * for the session, and the bundles load once, on the first texture lookup. Any exception in Apply
 * turns liveries off for the rest of the session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // Repaints vehicles from the livery bundles: the vehicle item's
    // livery, base and gloss properties select replacement textures for
    // _MainTex and _BumpMap on cloned materials, and an optional gloss
    // value on paint materials. Lamp materials are never touched.
    internal static class RoadmasterLiveries
    {
        /// <summary>
        /// Main bundle, expected under the mod's Resources folder and excluded by name from the
        /// add-on scan.
        /// </summary>
        internal const string BundleFile = "SELREFENRoadmasterLiveries.unity3d";
        /// <summary>
        /// The wildcard also matches the main bundle file itself.
        /// </summary>
        internal const string AddOnBundlePattern = "SELREFENRoadmasterLiveries*.unity3d";
        internal const string LiveryProperty = "BwLivery";
        internal const string GlossProperty = "BwLiveryGloss";
        internal const string BaseProperty = "BwLiveryBase";
        /// <summary>
        /// Real-time seconds between renderer rescans while livery, base and gloss stay the same, so
        /// renderers that appear later get painted when the count changes.
        /// </summary>
        private const float MountCheckSeconds = 5f;
        /// <summary>
        /// Only these two texture slots are ever replaced.
        /// </summary>
        private static readonly string[] TextureProperties = { "_MainTex", "_BumpMap" };
        /// <summary>
        /// Compared ordinally and case-sensitively at the start of a material name; clones keep the
        /// source name as a prefix, so they still match.
        /// </summary>
        private static readonly string[] LampPrefixes = {
            "BW_Road_Lamp", "BW_Road_Amber", "BW_DryVan_Lamp", "BW_DryVan_Amber" };
        private static readonly string[] PaintPrefixes = {
            "BW_Road_Paint", "BW_DryVan_Panel", "BW_DryVan_Roof" };

        /// <summary>
        /// Set during InitMod; when it is null or empty, only other mods' bundles are searched.
        /// </summary>
        internal static string ModPath;
        /// <summary>
        /// Raised by the SetColors postfix; this class never reads it.
        /// </summary>
        internal static bool Pending;

        /// <summary>
        /// Set before LoadBundles runs, so a failed or empty load is never retried.
        /// </summary>
        private static bool bundleTried;
        /// <summary>
        /// Once true, Apply returns at once for the rest of the session.
        /// </summary>
        private static bool disabled;
        private static readonly Dictionary<string, Texture2D> textures =
            new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Negative cache, so an absent asset name queries the bundles only once.
        /// </summary>
        private static readonly HashSet<string> missing =
            new HashSet<string>(StringComparer.Ordinal);
        // source material + livery + base + gloss -> painted clone
        // (the source itself when no slot matched).
        private static readonly Dictionary<string, Material> clones =
            new Dictionary<string, Material>(StringComparer.Ordinal);

        // entityId -> paint state of that vehicle.
        private sealed class State
        {
            /// <summary>
            /// Compared on lookup, so a reused entity id on a different object starts a fresh
            /// state; Prune drops the entry once Unity reports it destroyed.
            /// </summary>
            public EntityVehicle Entity;
            public float NextFullCheck;
            public string Livery = "";
            public string Gloss = "";
            public string Base = "";
            /// <summary>
            /// -1 never equals a real renderer count, so the first due pass always walks the
            /// renderers.
            /// </summary>
            public int Renderers = -1;
            public readonly Dictionary<Renderer, Material[]> Originals =
                new Dictionary<Renderer, Material[]>();
        }
        private static readonly Dictionary<int, State> states = new Dictionary<int, State>();
        private static readonly List<AssetBundle> bundles = new List<AssetBundle>();

        internal static void Apply(EntityVehicle vehicle)
        {
            if (disabled || vehicle == null || vehicle.vehicle == null) return;
            try
            {
                var item = vehicle.vehicle.itemValue;
                // A missing item or property reads as "", which means no livery, no base or no
                // gloss.
                var livery = item != null ? (item.GetPropertyOverride(LiveryProperty, "") ?? "") : "";
                var gloss = item != null ? (item.GetPropertyOverride(GlossProperty, "") ?? "") : "";
                var baseId = item != null ? (item.GetPropertyOverride(BaseProperty, "") ?? "") : "";
                State state;
                // A new state is made when none exists or when the stored object is no longer this
                // vehicle.
                if (!states.TryGetValue(vehicle.entityId, out state)
                    || state.Entity != vehicle)
                {
                    state = new State { Entity = vehicle };
                    states[vehicle.entityId] = state;
                }
                var now = Time.realtimeSinceStartup;
                // Unchanged livery, base and gloss: only walk the renderers
                // again once the periodic check is due.
                if (livery == state.Livery && gloss == state.Gloss && baseId == state.Base
                    && now < state.NextFullCheck) return;
                // The next check time moves forward before the walk, so even an exception-free
                // early return below waits another five seconds.
                state.NextFullCheck = now + MountCheckSeconds;

                // The true argument includes inactive children in the count and the paint pass.
                var renderers = vehicle
                    .GetComponentsInChildren<Renderer>(true);
                // Unchanged color info and renderer count: this unit is
                // already painted.
                if (livery == state.Livery && gloss == state.Gloss && baseId == state.Base
                    && state.Renderers == renderers.Length) return;

                var painted = 0;
                for (var r = 0; r < renderers.Length; r++)
                {
                    var renderer = renderers[r];
                    if (renderer == null) continue;
                    Material[] originals;
                    if (!state.Originals.TryGetValue(renderer, out originals))
                    {
                        // First visit wins: every later pass derives from
                        // the game's own materials, so a recolor never
                        // paints over itself.
                        originals = renderer.sharedMaterials;
                        state.Originals[renderer] = originals;
                    }
                    var materials = renderer.sharedMaterials;
                    Material[] replaced = null;
                    // Limited by both arrays, so slots added after the first visit, beyond the
                    // originals, are left as they are.
                    for (var m = 0; m < materials.Length && m < originals.Length; m++)
                    {
                        var source = originals[m];
                        // Skipped when either the original or the material now in the slot is a
                        // lamp.
                        if (source == null || IsLamp(source)
                            || (materials[m] != null && IsLamp(materials[m])))
                        {
                            continue;
                        }
                        // An empty livery sets the original material back, which is how removing a
                        // livery restores the stock look.
                        var paint = livery.Length > 0
                            ? LiveryMaterial(source, livery, baseId, gloss)
                            : source;   // no kit - the game's own.
                        // Counts slots showing a clone instead of the original; used only in the
                        // log line.
                        if (paint != source) painted++;
                        // The array is copied only when some slot really changes, and
                        // sharedMaterials is assigned only then.
                        if (paint != materials[m])
                        {
                            if (replaced == null) replaced = (Material[])materials.Clone();
                            replaced[m] = paint;
                        }
                    }
                    if (replaced != null) renderer.sharedMaterials = replaced;
                }

                // Logs only when livery or gloss changed, not on rescans caused by the renderer
                // count; a first pass with no livery on a fresh state logs nothing.
                var changed = state.Livery != livery || state.Gloss != gloss;
                state.Livery = livery;
                state.Gloss = gloss;
                state.Base = baseId;
                state.Renderers = renderers.Length;
                if (changed)
                {
                    Debug.Log("[SELREFEN Roadmaster] Livery " + (livery.Length == 0
                        ? "removed, the unit's own look restored"
                        : "'" + livery + "' applied") + " on entity " + vehicle.entityId
                        + " (" + vehicle.GetType().Name + "): " + painted
                        + " material slots, " + renderers.Length + " renderers.");
                }
            }
            catch (Exception err)
            {
                // Partial changes already made to renderers stay in place; only further Apply
                // calls stop.
                disabled = true;
                Debug.LogError("[SELREFEN Roadmaster] Liveries disabled: " + err.GetType().Name + ": " + err.Message);
            }
        }

        // Drops tracked vehicles Unity has destroyed.
        internal static void Prune()
        {
            // Entity == null uses Unity's overloaded equality, which is true once the object is
            // destroyed.
            if (states.Count == 0) return;
            // Keys are collected first and removed afterwards, because removing from the
            // dictionary while enumerating it throws.
            List<int> dead = null;
            foreach (var entry in states)
            {
                if (entry.Value.Entity == null)
                {
                    if (dead == null) dead = new List<int>();
                    dead.Add(entry.Key);
                }
            }
            if (dead != null)
            {
                for (var i = 0; i < dead.Count; i++) states.Remove(dead[i]);
            }
        }

        private static bool IsLamp(Material material)
        {
            var name = material.name;
            for (var i = 0; i < LampPrefixes.Length; i++)
            {
                if (name.StartsWith(LampPrefixes[i], StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static bool IsPaint(Material material)
        {
            var name = material.name;
            for (var i = 0; i < PaintPrefixes.Length; i++)
            {
                if (name.StartsWith(PaintPrefixes[i], StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // The clone with the kit's textures applied (falling back to the
        // base kit's); gloss adjusts only paint materials.
        private static Material LiveryMaterial(Material source, string id, string baseId, string gloss)
        {
            // Example key: source instance id 12345, livery "red", no base, gloss "0.4" gives
            // "12345|red||0.4".
            var key = source.GetInstanceID() + "|" + id + "|" + baseId + "|" + gloss;
            Material painted;
            if (clones.TryGetValue(key, out painted)) return painted;

            Material material = null;
            // The clone is made on the first slot that finds a replacement, and later slots write
            // into the same clone.
            for (var p = 0; p < TextureProperties.Length; p++)
            {
                var property = TextureProperties[p];
                if (!source.HasProperty(property)) continue;
                var original = source.GetTexture(property);
                if (original == null) continue;
                var replacement = LiveryTexture(id, original.name);
                // The base kit is tried per slot, only when the livery's own texture for that slot
                // is absent.
                if (replacement == null && baseId.Length > 0)
                {
                    replacement = LiveryTexture(baseId, original.name);
                }
                if (replacement == null) continue;
                if (material == null)
                {
                    material = new Material(source);
                    material.name = source.name + " (livery " + id + ")";
                }
                material.SetTexture(property, replacement);
            }
            // Gloss is parsed with the invariant culture and clamped to 0..1, so "1.7" becomes 1;
            // unparsable gloss is ignored and no clone is made for it.
            if (gloss.Length > 0 && IsPaint(source) && source.HasProperty("_Glossiness"))
            {
                float value;
                if (float.TryParse(gloss, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value))
                {
                    if (material == null)
                    {
                        material = new Material(source);
                        material.name = source.name + " (livery " + id + ")";
                    }
                    material.SetFloat("_Glossiness", Mathf.Clamp01(value));
                }
            }
            // When nothing applied, the source itself is cached, so the same key does not search
            // the bundles again.
            var result = material ?? source;
            clones[key] = result;
            return result;
        }

        private static Texture2D LiveryTexture(string id, string original)
        {
            // Example: id "red" and original texture "Body_D" give the asset name
            // "livery_red__Body_D".
            var name = "livery_" + id + "__" + original;
            Texture2D texture;
            if (textures.TryGetValue(name, out texture)) return texture;
            if (missing.Contains(name)) return null;
            if (!bundleTried)
            {
                bundleTried = true;
                LoadBundles();
            }
            texture = null;
            // The first bundle holding the name wins; the order is the main bundle, the add-ons
            // beside it, then other mods in their load order.
            for (var i = 0; i < bundles.Count && texture == null; i++)
            {
                texture = bundles[i].LoadAsset<Texture2D>(name);
            }
            if (texture == null) missing.Add(name);
            else textures[name] = texture;
            return texture;
        }

        private static void LoadBundles()
        {
            var baseBundle = string.IsNullOrEmpty(ModPath) ? null
                : Path.Combine(Path.Combine(ModPath, "Resources"), BundleFile);
            // When the main bundle is missing, the add-ons beside it are skipped as well, but
            // other mods are still scanned.
            if (baseBundle == null || !File.Exists(baseBundle))
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Liveries bundle missing at "
                    + (baseBundle ?? "(no mod path)") + "; livery kits will show the Commandery livery.");
            }
            else
            {
                AddBundle(baseBundle);
                var directory = Path.GetDirectoryName(baseBundle);
                foreach (var path in Directory.GetFiles(directory, AddOnBundlePattern))
                {
                    // The pattern matches the main bundle too; skipping it by name avoids loading
                    // it a second time.
                    if (string.Equals(Path.GetFileName(path), BundleFile,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    AddBundle(path);
                }
            }

            var loadedMods = ModManager.GetLoadedMods();
            for (var i = 0; loadedMods != null && i < loadedMods.Count; i++)
            {
                var candidate = loadedMods[i];
                if (candidate == null || string.IsNullOrEmpty(candidate.Path)) continue;
                // This mod's own folder is skipped by comparing full paths without regard to case,
                // because its bundles were handled above.
                if (string.Equals(Path.GetFullPath(candidate.Path),
                    string.IsNullOrEmpty(ModPath) ? "" : Path.GetFullPath(ModPath),
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var resources = Path.Combine(candidate.Path, "Resources");
                if (!Directory.Exists(resources)) continue;
                foreach (var path in Directory.GetFiles(resources, AddOnBundlePattern))
                {
                    AddBundle(path);
                }
            }
        }

        private static void AddBundle(string path)
        {
            // Unity returns null when the file cannot be loaded as a bundle.
            var bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Liveries bundle could not be read: " + path);
                return;
            }

            bundles.Add(bundle);
            // Logs the mod folder name two levels above the file, and counts all asset names in
            // the bundle.
            Debug.Log("[SELREFEN Roadmaster] Liveries bundle loaded: "
                + Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path)))
                + "/" + Path.GetFileName(path) + ", " + bundle.GetAllAssetNames().Length
                + " textures.");
        }
    }
}
