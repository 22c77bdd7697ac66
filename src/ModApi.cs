/*
 * Starts the mod only when the game's main assembly matches a pinned SHA-256 digest, then applies
 * every Harmony patch in this assembly and creates the controller. The vehicle subclasses save a
 * pair id and a paired entity id after the base save data. They also extend the hold-to-interact
 * menu by adding commands after the base ones, so each added index is worked out again from the
 * base list length on every call. A SetColors postfix raises a shared Pending flag.
 * RoadmasterLiveries.Apply swaps non-lamp material slots for cloned materials whose textures come
 * from asset bundles, which are loaded on the first texture lookup. Per-vehicle state, clones and
 * textures are cached in static collections.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    /// <summary>
    /// Entry point the game's mod loader reaches through IModApi.
    /// </summary>
    public sealed class ModApi : IModApi
    {
        /// <summary>
        /// Used as the Harmony instance id for every patch applied in InitMod.
        /// </summary>
        internal const string OwnerId = "com.selrito.sevendays.smart_fifth.v1";
        /// <summary>
        /// Lowercase hex with no separators, the same format ExactBuildMatches builds, so an
        /// ordinal compare is exact; any other build of the assembly gives a different digest.
        /// </summary>
        internal const string ExpectedAssemblyCSharpSha256 = "a9b83757764db03733d994a2e4453c88793b88adb303fb1d072da5bf517bd038";

        /// <summary>
        /// The steps run in order: the guard comes first, so no patch reaches an unmatched build.
        /// ModPath is set before patching, so later bundle loading can find the Resources folder.
        /// Any exception stops the remaining steps and is only logged, never rethrown to the
        /// loader.
        /// </summary>
        public void InitMod(Mod mod)
        {
            try
            {
                if (!RuntimeBuildGuard.ExactBuildMatches())
                {
                    Debug.LogError("[SELREFEN Roadmaster] Disabled: exact V2.6 b14 Assembly-CSharp guard failed.");
                    return;
                }
                RoadmasterLiveries.ModPath = mod.Path;
                // PatchAll finds the [HarmonyPatch] classes in this assembly, such as
                // VehicleSetColorsLiveryPatch.
                new Harmony(OwnerId).PatchAll(typeof(ModApi).Assembly);
                SmartFifthController.EnsureCreated();
                Debug.Log("[SELREFEN Roadmaster] v2.0.1 runtime loaded on V2.6 b14. Backing the coupling plate onto the kingpin automatically starts the four-second secure cycle; press H, D-pad Down, or pick Release trailer in the hold-B menu for the four-second release cycle. Shift+H retains the bounded quick-couple assist. Scroll the camera fully in for the cab view.");
            }
            catch (Exception exception)
            {
                Debug.LogError("[SELREFEN Roadmaster] Initialization failed closed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }
    }

    internal static class RuntimeBuildGuard
    {
        /// <summary>
        /// Hashes the file the loaded EntityVehicle type came from, so the check follows the
        /// assembly actually in use rather than a fixed path; an empty Location or a missing file
        /// counts as a mismatch.
        /// </summary>
        internal static bool ExactBuildMatches()
        {
            string path = typeof(EntityVehicle).Assembly.Location;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;
            using (FileStream stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // BitConverter renders bytes such as 0x0F,0xAB as "0F-AB"; removing dashes and
                // lowering gives "0fab", the constant's format.
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                return string.Equals(hash, ModApi.ExpectedAssemblyCSharpSha256, StringComparison.Ordinal);
            }
        }
    }

    /// <summary>
    /// Shared pairing state for tractor and trailer; an empty guid and id -1 mean unpaired.
    /// </summary>
    public abstract class EntitySmartFifthVehicle : EntityVJeep
    {
        private const byte PairDataVersion = 1;
        public string SmartFifthPairGuid = string.Empty;
        public int SmartFifthPairedEntityId = -1;

        /// <summary>
        /// Pairing is judged by the guid alone; the entity id is not consulted.
        /// </summary>
        public bool HasSmartFifthPair => !string.IsNullOrWhiteSpace(SmartFifthPairGuid);

        public void SetSmartFifthPair(string pairGuid, int pairedEntityId)
        {
            // A null guid is stored as empty, which HasSmartFifthPair reads as unpaired.
            SmartFifthPairGuid = pairGuid ?? string.Empty;
            SmartFifthPairedEntityId = pairedEntityId;
        }

        public void ClearSmartFifthPair()
        {
            SmartFifthPairGuid = string.Empty;
            SmartFifthPairedEntityId = -1;
        }

        /// <summary>
        /// Pair data follows the base payload as a version byte, a length-prefixed string and an
        /// Int32; Read must consume the same three fields in this order.
        /// </summary>
        public override void Write(BinaryWriter writer, bool networkWrite)
        {
            base.Write(writer, networkWrite);
            writer.Write(PairDataVersion);
            writer.Write(SmartFifthPairGuid ?? string.Empty);
            writer.Write(SmartFifthPairedEntityId);
        }

        public override void Read(byte version, BinaryReader reader)
        {
            base.Read(version, reader);
            // Data that ends right after the base payload carries no pair block and loads
            // unpaired.
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
            {
                ClearSmartFifthPair();
                return;
            }
            byte pairDataVersion = reader.ReadByte();
            // On an unknown version the guid and id are left unread and the vehicle loads
            // unpaired.
            if (pairDataVersion != PairDataVersion)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Unknown pair data version " + pairDataVersion + "; the trailer loads uncoupled.");
                ClearSmartFifthPair();
                return;
            }
            SmartFifthPairGuid = reader.ReadString();
            SmartFifthPairedEntityId = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Adds one Release trailer entry after the base menu.
    /// </summary>
    public sealed class EntitySmartFifthTractor : EntitySmartFifthVehicle
    {
        public const string ReleaseCommand = "selrefen_release_trailer";

        /// <summary>
        /// An empty base list is returned as is. Otherwise the release entry sits at index base
        /// length; for example, with 5 base entries it is index 5. Its enabled state comes from the
        /// controller.
        /// </summary>
        public override EntityActivationCommand[] GetActivationCommands(Vector3i _tePos, EntityAlive _entityFocusing)
        {
            EntityActivationCommand[] vanilla = base.GetActivationCommands(_tePos, _entityFocusing);
            if (vanilla.Length == 0)
                return vanilla;
            var commands = new EntityActivationCommand[vanilla.Length + 1];
            Array.Copy(vanilla, commands, vanilla.Length);
            commands[vanilla.Length] = new EntityActivationCommand(
                ReleaseCommand,
                "hand",
                SmartFifthController.CanReleaseFromEntityMenu(this, _entityFocusing));
            return commands;
        }

        public override bool OnEntityActivated(int _indexInBlockActivationCommands, Vector3i _tePos, EntityAlive _entityFocusing)
        {
            // Rebuilds the base list only to find the release index, which must match the layout
            // GetActivationCommands produced; the release entry returns false whether or not the
            // release ran.
            int vanilla = base.GetActivationCommands(_tePos, _entityFocusing).Length;
            if (_indexInBlockActivationCommands == vanilla)
            {
                if (SmartFifthController.CanReleaseFromEntityMenu(this, _entityFocusing))
                    SmartFifthController.ReleaseFromMenu(this);
                return false;
            }
            return base.OnEntityActivated(_indexInBlockActivationCommands, _tePos, _entityFocusing);
        }
    }

    /// <summary>
    /// Adds winch, unload and five tank entries after the base menu, and blocks two base entries
    /// depending on cargo and storage state.
    /// </summary>
    public sealed class EntitySmartFifthTrailer : EntitySmartFifthVehicle
    {
        public const string WinchCommand = "selrefen_winch_vehicle";
        public const string UnloadCommand = "selrefen_unload_vehicle";
        /// <summary>
        /// Tank op codes in menu order; TankOpAllowed maps each code to its check, and the code,
        /// not the menu index, is passed to SmartFifthTanks.Ask.
        /// </summary>
        private static readonly byte[] TankOpsV26 = { 1, 2, 3, 4, 6 };
        /// <summary>
        /// Base menu indices that are disabled and refused while HasCargo or NoStorage.Hides holds,
        /// respectively.
        /// </summary>
        private const int TakeIndexV26 = 7;
        private const int StorageIndexV26 = 9;

        public override void Update()
        {
            base.Update();
            // On the server only, while paired and the paired tractor exists with something
            // attached, a full network update of this trailer is queued on each Update.
            if (HasSmartFifthPair && world != null && SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                EntityVehicle tractor = world.GetEntity(SmartFifthPairedEntityId) as EntityVehicle;
                if (tractor != null && tractor.GetFirstAttached() != null)
                {
                    world.entityDistributer.SendFullUpdateNextTick(this);
                }
            }
        }

        private bool TankOpAllowed(byte op, EntityPlayerLocal player)
        {
            // A null player denies every op; codes 2 and 3 share the same pump check.
            if (player == null) return false;
            switch (op)
            {
                case 1: return SmartFifthTanks.CanFuel(this, player);
                case 2: case 3: return SmartFifthTanks.CanPump(this, player);
                case 4: return SmartFifthTanks.CanFillJars(this, player);
                case 6: return SmartFifthTanks.CanPlant(this, player);
                default: return false;
            }
        }

        public override EntityActivationCommand[] GetActivationCommands(Vector3i _tePos, EntityAlive _entityFocusing)
        {
            EntityActivationCommand[] vanilla = base.GetActivationCommands(_tePos, _entityFocusing);
            if (vanilla.Length == 0) return vanilla;
            var player = _entityFocusing as EntityPlayerLocal;
            // Disables the entry in the array the base call returned, before it is copied.
            if (vanilla.Length > TakeIndexV26 && SmartFifthCargo.HasCargo(this)) vanilla[TakeIndexV26].enabled = false;
            if (vanilla.Length > StorageIndexV26 && SmartFifthNoStorage.Hides(this)) vanilla[StorageIndexV26].enabled = false;
            // Size is base + 2 + 5; with 10 base entries there are 17: 10 winch, 11 unload, 12 to
            // 16 the tank ops in TankOpsV26 order.
            var commands = new EntityActivationCommand[vanilla.Length + 2 + TankOpsV26.Length];
            Array.Copy(vanilla, commands, vanilla.Length);
            commands[vanilla.Length] = new EntityActivationCommand(
                WinchCommand, "hand", player != null && SmartFifthCargo.CanWinch(this, player));
            commands[vanilla.Length + 1] = new EntityActivationCommand(
                UnloadCommand, "hand", player != null && SmartFifthCargo.CanUnload(this, player));
            commands[vanilla.Length + 2] = new EntityActivationCommand("selrefen_tank_fuel", "gas", TankOpAllowed(TankOpsV26[0], player));
            commands[vanilla.Length + 3] = new EntityActivationCommand("selrefen_tank_pump_in", "hand", TankOpAllowed(TankOpsV26[1], player));
            commands[vanilla.Length + 4] = new EntityActivationCommand("selrefen_tank_pump_out", "hand", TankOpAllowed(TankOpsV26[2], player));
            commands[vanilla.Length + 5] = new EntityActivationCommand("selrefen_tank_fill_jars", "hand", TankOpAllowed(TankOpsV26[3], player));
            commands[vanilla.Length + 6] = new EntityActivationCommand("selrefen_tank_plant", "crops", TankOpAllowed(TankOpsV26[4], player));
            return commands;
        }

        /// <summary>
        /// Index mapping mirrors GetActivationCommands. With 10 base entries, index 14 gives
        /// tankIndex 2, op 3, pump out. Each added entry checks permission again before acting and
        /// returns false either way.
        /// </summary>
        public override bool OnEntityActivated(int _indexInBlockActivationCommands, Vector3i _tePos, EntityAlive _entityFocusing)
        {
            int vanilla = base.GetActivationCommands(_tePos, _entityFocusing).Length;
            var player = _entityFocusing as EntityPlayerLocal;
            if (vanilla > 0 && _indexInBlockActivationCommands == vanilla)
            {
                if (player != null && SmartFifthCargo.CanWinch(this, player)) SmartFifthCargo.Winch(this, player);
                return false;
            }
            if (vanilla > 0 && _indexInBlockActivationCommands == vanilla + 1)
            {
                if (player != null && SmartFifthCargo.CanUnload(this, player)) SmartFifthCargo.Unload(this, player);
                return false;
            }
            // Base indices give a negative tankIndex and fail the range check below.
            int tankIndex = _indexInBlockActivationCommands - vanilla - 2;
            if (vanilla > 0 && tankIndex >= 0 && tankIndex < TankOpsV26.Length)
            {
                if (TankOpAllowed(TankOpsV26[tankIndex], player)) SmartFifthTanks.Ask(this, player, TankOpsV26[tankIndex]);
                return false;
            }
            // Base entries that GetActivationCommands disabled are refused here too, so activating
            // the index directly does nothing.
            if (_indexInBlockActivationCommands == TakeIndexV26 && SmartFifthCargo.HasCargo(this)) return false;
            if (_indexInBlockActivationCommands == StorageIndexV26 && SmartFifthNoStorage.Hides(this)) return false;
            return base.OnEntityActivated(_indexInBlockActivationCommands, _tePos, _entityFocusing);
        }
    }

    // After Vehicle.SetColors runs, flag a livery pass, but only for
    // Roadmaster vehicles.
    [HarmonyPatch(typeof(Vehicle), "SetColors")]
    internal static class VehicleSetColorsLiveryPatch
    {
        /// <summary>
        /// Pending is a single shared flag: it records that some Roadmaster needs a pass, not which
        /// one.
        /// </summary>
        private static void Postfix(Vehicle __instance)
        {
            if (__instance != null && __instance.entity is EntitySmartFifthVehicle)
            {
                RoadmasterLiveries.Pending = true;
            }
        }
    }

    // Each Roadmaster carries its livery id as an item property (BwLivery),
    // with an optional fallback id (BwLiveryBase) and paint gloss
    // (BwLiveryGloss). Replacement textures named livery_<id>__<texture> are
    // loaded from the livery bundles and mirrored onto each renderer's own
    // material slots. Lamp material slots and vehicles without the property
    // keep their authored materials.
    internal static class RoadmasterLiveries
    {
        /// <summary>
        /// The add-on pattern also matches this file name, so LoadBundles skips it by name after
        /// loading it first.
        /// </summary>
        internal const string BundleFile = "SELREFENRoadmasterLiveries.unity3d";
        internal const string AddOnBundlePattern = "SELREFENRoadmasterLiveries*.unity3d";
        internal const string LiveryProperty = "BwLivery";
        internal const string GlossProperty = "BwLiveryGloss";
        internal const string BaseProperty = "BwLiveryBase";
        /// <summary>
        /// Only these texture slots are looked up for livery replacements.
        /// </summary>
        private static readonly string[] TextureProperties = { "_MainTex", "_BumpMap" };
        /// <summary>
        /// Materials whose names start with these prefixes are never rewritten.
        /// </summary>
        private static readonly string[] LampPrefixes =
        {
            "BW_Road_Lamp",
            "BW_Road_Amber",
            "BW_DryVan_Lamp",
            "BW_DryVan_Amber"
        };
        /// <summary>
        /// Only materials with these prefixes take the gloss override.
        /// </summary>
        private static readonly string[] PaintPrefixes =
        {
            "BW_Road_Paint",
            "BW_DryVan_Panel",
            "BW_DryVan_Roof"
        };
        /// <summary>
        /// Keyed by full asset name; missing holds names already searched without success, so
        /// bundles are not searched again for them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Texture2D> textures =
            new System.Collections.Generic.Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private static readonly System.Collections.Generic.HashSet<string> missing =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by source instance id, livery, base livery and gloss, so each combination is
        /// cloned once and shared between vehicles.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Material> clones =
            new System.Collections.Generic.Dictionary<string, Material>(StringComparer.Ordinal);
        private static readonly System.Collections.Generic.Dictionary<int, State> states =
            new System.Collections.Generic.Dictionary<int, State>();
        private static readonly System.Collections.Generic.List<AssetBundle> bundles =
            new System.Collections.Generic.List<AssetBundle>();
        /// <summary>
        /// Bundles are loaded at most once, on the first uncached texture lookup; a failed load is
        /// not retried.
        /// </summary>
        private static bool bundleTried;
        /// <summary>
        /// Set by any exception in Apply; from then on Apply returns at once.
        /// </summary>
        private static bool disabled;
        internal static string ModPath;
        internal static bool Pending;

        /// <summary>
        /// Per-vehicle record of the last applied livery and gloss, the renderer count, and each
        /// renderer's materials as first seen. Later passes start from those materials, so a clone
        /// is never cloned again.
        /// </summary>
        private sealed class State
        {
            public EntityVehicle Entity;
            public float NextFullCheck;
            public string Livery = "";
            public string Gloss = "";
            public int Renderers = -1;
            public readonly System.Collections.Generic.Dictionary<Renderer, Material[]> Originals =
                new System.Collections.Generic.Dictionary<Renderer, Material[]>();
        }

        /// <summary>
        /// Throttled. With livery and gloss unchanged, a call before NextFullCheck returns at once.
        /// After it, renderers are counted and the pass stops if the count is unchanged. A livery
        /// or gloss change skips both early returns.
        /// </summary>
        internal static void Apply(EntityVehicle vehicle)
        {
            if (disabled || vehicle == null || vehicle.vehicle == null) return;
            try
            {
                ItemValue itemValue = vehicle.vehicle.itemValue;
                string livery = itemValue == null ? "" : (itemValue.GetPropertyOverride(LiveryProperty, "") ?? "");
                string gloss = itemValue == null ? "" : (itemValue.GetPropertyOverride(GlossProperty, "") ?? "");
                string baseLivery = itemValue == null ? "" : (itemValue.GetPropertyOverride(BaseProperty, "") ?? "");
                State state;
                // A state whose stored entity differs from this vehicle is replaced, dropping
                // originals recorded for the old object.
                if (!states.TryGetValue(vehicle.entityId, out state) || state.Entity != vehicle)
                {
                    state = new State { Entity = vehicle };
                    states[vehicle.entityId] = state;
                }
                float now = Time.realtimeSinceStartup;
                if (state.Livery == livery && state.Gloss == gloss && now < state.NextFullCheck)
                {
                    return;
                }
                // Set before the scan, so a pass that stops on an unchanged count also waits
                // another five seconds.
                state.NextFullCheck = now + 5f;
                Renderer[] renderers = vehicle.GetComponentsInChildren<Renderer>(true);
                // A changed renderer count, from parts added or removed, forces a pass even with
                // the same livery.
                if (state.Livery == livery && state.Gloss == gloss && state.Renderers == renderers.Length)
                {
                    return;
                }
                int changedSlots = 0;
                for (int i = 0; i < renderers.Length; i++)
                {
                    Renderer renderer = renderers[i];
                    if (renderer == null) continue;
                    Material[] original;
                    if (!state.Originals.TryGetValue(renderer, out original))
                    {
                        original = renderer.sharedMaterials;
                        state.Originals[renderer] = original;
                    }
                    Material[] wanted = renderer.sharedMaterials;
                    Material[] rewrites = null;
                    // Walks only slots present in both the current and the recorded arrays.
                    for (int slot = 0; slot < wanted.Length && slot < original.Length; slot++)
                    {
                        Material source = original[slot];
                        if (source == null || IsLamp(source)) continue;
                        if (wanted[slot] != null && IsLamp(wanted[slot])) continue;
                        // An empty livery id restores the recorded material and ignores gloss.
                        Material material = livery.Length == 0 ? source : LiveryMaterial(source, livery, baseLivery, gloss);
                        // Counts slots that differ from the authored material, for the log, not
                        // slots written in this pass.
                        if (material != source) changedSlots++;
                        if (material != wanted[slot])
                        {
                            // The array is copied only when a slot must change, so renderers that
                            // already match are not reassigned.
                            if (rewrites == null)
                            {
                                rewrites = (Material[])wanted.Clone();
                            }
                            rewrites[slot] = material;
                        }
                    }
                    if (rewrites != null) renderer.sharedMaterials = rewrites;
                }
                // Logged only when livery or gloss changed, not on passes caused by the renderer
                // count.
                bool changed = state.Livery != livery || state.Gloss != gloss;
                state.Livery = livery;
                state.Gloss = gloss;
                state.Renderers = renderers.Length;
                if (changed)
                {
                    Debug.Log("[SELREFEN Roadmaster] Livery " +
                              (livery.Length == 0 ? "removed, the unit's own look restored" : "'" + livery + "' applied") +
                              " on entity " + vehicle.entityId + " (" + vehicle.GetType().Name + "): " +
                              changedSlots + " material slots, " + renderers.Length + " renderers.");
                }
            }
            catch (Exception exception)
            {
                disabled = true;
                Debug.LogError("[SELREFEN Roadmaster] Liveries disabled: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        internal static void Prune()
        {
            if (states.Count == 0) return;
            var stale = new System.Collections.Generic.List<int>();
            foreach (System.Collections.Generic.KeyValuePair<int, State> pair in states)
            {
                // Entity is a Unity object, so a destroyed vehicle compares equal to null; keys
                // are gathered first because the dictionary cannot change during enumeration.
                if (pair.Value.Entity == null) stale.Add(pair.Key);
            }
            for (int i = 0; i < stale.Count; i++) states.Remove(stale[i]);
        }

        private static bool IsLamp(Material material)
        {
            string name = material.name;
            for (int i = 0; i < LampPrefixes.Length; i++)
            {
                if (name.StartsWith(LampPrefixes[i], StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static bool IsPaint(Material material)
        {
            string name = material.name;
            for (int i = 0; i < PaintPrefixes.Length; i++)
            {
                if (name.StartsWith(PaintPrefixes[i], StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// For each texture slot, looks up the livery texture for the id, then the base id. The
        /// first hit creates the clone that all later hits and the gloss share. Gloss parses with
        /// the invariant culture and clamps to 0..1: "1.5" gives 1, and "0,4" fails to parse and is
        /// ignored.
        /// </summary>
        private static Material LiveryMaterial(Material source, string id, string baseId, string gloss)
        {
            string key = source.GetInstanceID() + "|" + id + "|" + baseId + "|" + gloss;
            Material cached;
            if (clones.TryGetValue(key, out cached)) return cached;
            Material clone = null;
            for (int p = 0; p < TextureProperties.Length; p++)
            {
                string property = TextureProperties[p];
                if (!source.HasProperty(property)) continue;
                Texture original = source.GetTexture(property);
                if (original == null) continue;
                Texture2D replacement = LiveryTexture(id, original.name);
                if (replacement == null && baseId.Length > 0) replacement = LiveryTexture(baseId, original.name);
                if (replacement == null) continue;
                if (clone == null)
                {
                    clone = new Material(source);
                    clone.name = source.name + " (livery " + id + ")";
                }
                clone.SetTexture(property, replacement);
            }
            if (gloss.Length > 0 && IsPaint(source) && source.HasProperty("_Glossiness"))
            {
                float value;
                if (float.TryParse(gloss, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out value))
                {
                    if (clone == null)
                    {
                        clone = new Material(source);
                        clone.name = source.name + " (livery " + id + ")";
                    }
                    clone.SetFloat("_Glossiness", Mathf.Clamp01(value));
                }
            }
            // When nothing applies, the source itself is cached and returned, so Apply counts no
            // change for that slot.
            Material result = clone ?? source;
            clones[key] = result;
            return result;
        }

        /// <summary>
        /// For id "red" and texture "cab", the asset name is "livery_red__cab". Bundles are
        /// searched in load order and the first match wins, so the mod's own bundle takes
        /// precedence.
        /// </summary>
        private static Texture2D LiveryTexture(string id, string original)
        {
            string name = "livery_" + id + "__" + original;
            Texture2D cached;
            if (textures.TryGetValue(name, out cached)) return cached;
            if (missing.Contains(name)) return null;
            if (!bundleTried)
            {
                bundleTried = true;
                LoadBundles();
            }
            Texture2D texture = null;
            for (int i = 0; i < bundles.Count && texture == null; i++)
            {
                texture = bundles[i].LoadAsset<Texture2D>(name);
            }
            if (texture == null) missing.Add(name);
            else textures[name] = texture;
            return texture;
        }

        /// <summary>
        /// Loads the mod's own bundle, then add-ons beside it, then matching bundles in other mods'
        /// Resources folders. A missing own bundle only logs a warning, and other mods' bundles
        /// still load.
        /// </summary>
        private static void LoadBundles()
        {
            string path = string.IsNullOrEmpty(ModPath)
                ? null
                : Path.Combine(Path.Combine(ModPath, "Resources"), BundleFile);
            if (path == null || !File.Exists(path))
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Liveries bundle missing at " + (path ?? "(no mod path)") +
                                 "; livery kits will show the Commandery livery.");
            }
            else
            {
                AddBundle(path);
                string extractionFolder = Path.GetDirectoryName(path);
                string[] extraBundles = Directory.GetFiles(extractionFolder, AddOnBundlePattern);
                for (int index = 0; index < extraBundles.Length; index++)
                {
                    if (string.Equals(Path.GetFileName(extraBundles[index]), BundleFile, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    AddBundle(extraBundles[index]);
                }
            }

            var mods = ModManager.GetLoadedMods();
            for (int modIndex = 0; mods != null && modIndex < mods.Count; modIndex++)
            {
                Mod candidateMod = mods[modIndex];
                if (candidateMod == null || string.IsNullOrEmpty(candidateMod.Path))
                {
                    continue;
                }
                string modFullPath = Path.GetFullPath(candidateMod.Path);
                // With ModPath unset this is empty, so no loaded mod is skipped as the owner.
                string ownerFullPath = string.IsNullOrEmpty(ModPath) ? string.Empty : Path.GetFullPath(ModPath);
                if (string.Equals(modFullPath, ownerFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string resourceFolder = Path.Combine(candidateMod.Path, "Resources");
                if (!Directory.Exists(resourceFolder))
                {
                    continue;
                }
                string[] bundlesFound = Directory.GetFiles(resourceFolder, AddOnBundlePattern);
                for (int bundleIndex = 0; bundleIndex < bundlesFound.Length; bundleIndex++)
                {
                    AddBundle(bundlesFound[bundleIndex]);
                }
            }
        }

        /// <summary>
        /// An unreadable bundle is logged and skipped. The log shows the folder two levels above
        /// the file (the mod folder for a Resources file) and counts every asset name as a texture.
        /// </summary>
        private static void AddBundle(string path)
        {
            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Liveries bundle could not be read: " + path);
                return;
            }
            bundles.Add(bundle);
            Debug.Log("[SELREFEN Roadmaster] Liveries bundle loaded: " + Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))) +
                      "/" + Path.GetFileName(path) + ", " + bundle.GetAllAssetNames().Length + " textures.");
        }
    }
}
