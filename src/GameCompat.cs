using System;
using System.Reflection;
using HarmonyLib;

namespace SelriTo.SmartFifth
{
	// Helpers for keeping the add-on working across game updates: reading the game's build string,
	// patching class by class so one stale patch does not drop the rest, and checking whether a
	// method still exists before relying on it.
	internal static class GameCompat
	{
		// The build the game is running, or a fixed phrase when the game withholds it.
		internal static string GameVersion()
		{
			try
			{
				// Read by reflection so a build that renames or drops the field yields the
				// fallback phrase instead of failing to load the add-on.
				object info = typeof(Constants).GetField("cVersionInformation", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
				Type type = (info != null) ? info.GetType() : null;

				object value = (type != null) ? type.GetField("LongString", BindingFlags.Public | BindingFlags.Instance)?.GetValue(info) : null;
				// Some builds expose LongString as a property rather than a field, so a missing
				// field falls through to the property lookup.
				if (value == null)
				{
					value = type?.GetProperty("LongString", BindingFlags.Public | BindingFlags.Instance)?.GetValue(info, null);
				}

				// A value that is present but not a string is treated the same as a missing one.
				return value as string ?? "an unknown game build";
			}
			catch (Exception)
			{
				return "an unknown game build";
			}
		}

		// Patches every [HarmonyPatch] class in the given assembly one class at a time:
		// a class that fails to patch on the running game build is skipped with a warning
		// while every other class still patches normally.
		// Returns the number of classes skipped.
		internal static int PatchEach(Harmony harmony, Assembly assembly)
		{
			int skipped = 0;
			foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
			{
				// Only classes carrying [HarmonyPatch] are patch classes; everything else in the
				// assembly is passed over without counting as skipped.
				if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
				{
					continue;
				}
				try
				{
					// Each class gets its own processor, so an exception here is confined to this
					// one class.
					harmony.CreateClassProcessor(type).Patch();
				}
				catch (Exception ex)
				{
					skipped++;
					// Harmony wraps the failure; unwrap to the real cause so the warning says
					// WHY the patch did not apply on this game build, not just where it failed.
					Exception cause = (ex.InnerException != null) ? ex.InnerException : ex;
					UnityEngine.Debug.LogWarning("[SELREFEN Roadmaster] Feature off on this game build: " + type.Name + " (" + cause.GetType().Name + ": " + cause.Message + ")");
				}
			}
			return skipped;
		}

		// True when the type still declares an instance method of the given name and parameter list.
		// False when the game has renamed or removed it, or the lookup fails.
		internal static bool HasMethod(Type type, string name, params Type[] args)
		{
			try
			{
				// Passing the exact parameter types matches a single overload, so a changed
				// signature reports false even when the name survives.
				return type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null) != null;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
