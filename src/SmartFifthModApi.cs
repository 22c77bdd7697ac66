/*
 * At mod load this reads the game's build string and records the mod folder for the livery loader.
 * It then applies each Harmony patch class on its own, soft-checks the save and network-package
 * contracts, and makes sure the coupling controller exists. A failing patch class or a failing
 * contract check only logs a warning and the rest of start-up carries on. Any other exception
 * stops the remaining start-up and logs one error. GameCompat supplies the version lookup, the
 * per-class patching and the exact-signature probe that RoadmasterCompat uses.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // Mod entry point: applies the Harmony patches one class at a time,
    // checks the game contracts the mod relies on and starts the
    // controller that services the coupling.
    public sealed class ModApi : IModApi
    {
        /// <summary>
        /// Harmony id under which every patch of this mod is registered.
        /// </summary>
        internal const string OwnerId = "com.selrito.sevendays.smart_fifth.v1";

        public void InitMod(Mod mod)
        {
            try
            {
                // GameVersion never throws; it returns a fallback text, so this cannot reach the
                // outer catch.
                var gameVersion = GameCompat.GameVersion();
                // Must be set before the first livery texture lookup, because bundle loading
                // happens lazily on that lookup and resolves the Resources folder from this path.
                RoadmasterLiveries.ModPath = mod.Path;
                // Every Harmony patch class is applied on its own, so a
                // changed or renamed game method only switches its own
                // feature off.
                var harmony = new Harmony(OwnerId);
                // The failure count it returns is ignored here, since every failed class has
                // already logged its own warning.
                GameCompat.PatchEach(harmony, typeof(ModApi).Assembly);
                // Soft checks of the save and multiplayer contracts; a
                // failure here is logged and the rest keeps working.
                try
                {
                    // Check only logs on mismatch, so this catch covers exceptions thrown while
                    // reflecting over the game and package types.
                    RoadmasterCompat.Check();
                }
                catch (Exception err)
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] Feature off on this game build: "
                        + "multiplayer coupling (" + err.GetType().Name + ": "
                        + err.Message + ")");
                }
                // Runs only when nothing above threw; otherwise the outer catch skips it and the
                // controller is never created.
                SmartFifthController.EnsureCreated();
                Debug.Log("[SELREFEN Roadmaster] v2.1.0 runtime loaded on " + gameVersion
                    + ". Backing the coupling plate onto the kingpin "
                    + "automatically starts the four-second secure cycle; "
                    + "press H, D-pad Down, or pick Release trailer in the "
                    + "hold-B menu for the four-second release cycle. "
                    + "Shift+H retains the bounded quick-couple assist. "
                    + "Scroll the camera fully in for the cab view.");
            }
            catch (Exception err)
            {
                // Swallows the exception instead of rethrowing it, so the game keeps loading with
                // this mod inactive.
                Debug.LogError("[SELREFEN Roadmaster] Initialization failed closed: "
                    + err.GetType().Name + ": " + err.Message);
            }
        }
    }

    // Per-patch failure isolation: a patch that does not apply on the
    // installed game build only makes its own feature idle, and the
    // warning names the patch class instead of giving a raw crash trace.
    internal static class GameCompat
    {
        // The build's own version string, for the startup line; "an
        // unknown game build" when it cannot be read.
        internal static string GameVersion()
        {
            // Any reflection exception, for example from a changed member shape, ends in the
            // fallback text.
            try
            {
                // Prefer the static Constants.cVersionInformation member whose type carries the build string.
                var version = typeof(Constants)
                    .GetField("cVersionInformation", BindingFlags.Public | BindingFlags.Static)
                    ?.GetValue(null);
                // If the field is missing, version is null and the null-conditional chain carries
                // null through to the fallback.
                var type = version?.GetType();
                // LongString is tried as a field first and then as a property; the property is
                // consulted only when the field is absent or holds null.
                var value = type?.GetField("LongString", BindingFlags.Public | BindingFlags.Instance)?.GetValue(version)
                    ?? type?.GetProperty("LongString", BindingFlags.Public | BindingFlags.Instance)?.GetValue(version, null);
                // A value that is not a string also yields the fallback.
                return value as string ?? "an unknown game build";
            }
            catch (Exception) { return "an unknown game build"; }
        }

        // Applies every Harmony patch class in the assembly one at a
        // time. A class whose patching fails is skipped and logged, and
        // the number of failed classes is returned.
        internal static int PatchEach(Harmony harmony, Assembly assembly)
        {
            var failed = 0;
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only classes that carry a HarmonyPatch attribute (inherited ones included) are
                // processed; all others are skipped without a log.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try
                {
                    // Patches every method this one class targets; an exception here stops only
                    // this class, and the loop goes on.
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception err)
                {
                    failed++;
                    // Prefers the inner exception, one level deep, because it names the underlying
                    // cause instead of the wrapper.
                    var inner = err.InnerException ?? err;
                    Debug.LogWarning("[SELREFEN Roadmaster] Feature off on this game build: "
                        + type.Name + " (" + inner.GetType().Name + ": " + inner.Message + ")");
                }
            }
            // Zero means every patch class applied.
            return failed;
        }

        // Exact-signature probe for a game method; false when it is
        // missing or cannot be resolved.
        internal static bool HasMethod(Type type, string name, params Type[] args)
        {
            try
            {
                // Matches the exact parameter types, public only, instance or static; a non-public
                // or overloaded-away method gives false, and an ambiguous match throws into the
                // catch below.
                return type.GetMethod(name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static,
                    null, args, null) != null;
            }
            catch (Exception) { return false; }
        }
    }

    // Checks the contracts the save data (Entity.Write / Entity.Read) and
    // the two multiplayer packages (every abstract NetPackage method)
    // depend on, and logs a warning for each one that no longer matches.
    internal static class RoadmasterCompat
    {
        internal static void Check()
        {
            // Probes the same parameter lists that the Write and Read overrides in
            // EntitySmartFifthVehicle use.
            if (!GameCompat.HasMethod(typeof(Entity), "Write",
                    typeof(PooledBinaryWriter), typeof(StreamModeWrite))
                || !GameCompat.HasMethod(typeof(Entity), "Read",
                    typeof(byte), typeof(PooledBinaryReader), typeof(StreamModeRead)))
            {
                Debug.LogWarning("[SELREFEN Roadmaster] Feature off on this game build: "
                    + "a coupled rig is not remembered when the world "
                    + "reloads (Entity.Write/Read changed).");
            }

            Type[] packages = { typeof(NetPackageSelrefenRoadmasterRig),
                                typeof(NetPackageSelrefenRoadmasterPose) };
            const BindingFlags PublicMembers = BindingFlags.Public
                | BindingFlags.Instance | BindingFlags.Static;
            foreach (var package in packages)
            {
                // Every public abstract member of NetPackage must be overridden; non-public
                // abstract members are not checked because the flags omit NonPublic.
                foreach (var required in typeof(NetPackage).GetMethods(PublicMembers))
                {
                    if (!required.IsAbstract) continue;
                    // Looks the method up on the package type by name and exact parameter types,
                    // so either an override or the inherited abstract declaration is found.
                    var candidate = package.GetMethod(required.Name, PublicMembers,
                        null, Array.ConvertAll(required.GetParameters(), p => p.ParameterType),
                        null);
                    // An abstract result means only the base declaration was found, so there is no
                    // override; each gap gets its own warning, and one package can log several
                    // lines.
                    if (candidate == null || candidate.IsAbstract)
                    {
                        Debug.LogWarning("[SELREFEN Roadmaster] Feature off on this game build: "
                            + "multiplayer coupling (" + package.Name + " does not implement "
                            + "NetPackage." + required.Name + ")");
                    }
                }
            }
        }
    }
}
