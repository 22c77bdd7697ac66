/*
 * Uses reflection to test that the game still has the method signatures the rig depends on, and
 * logs a warning for each gap instead of throwing, so loading goes on.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
	// Warns when a game build has changed a method that saving a coupled rig or the
	// multiplayer coupling packages rely on.
	internal static class RoadmasterCompat
	{
		internal static void Check()
		{
			// Either signature missing (write or read) gives the single save warning.
			if (!GameCompat.HasMethod(typeof(Entity), "Write", typeof(PooledBinaryWriter), typeof(StreamModeWrite))
				|| !GameCompat.HasMethod(typeof(Entity), "Read", typeof(byte), typeof(PooledBinaryReader), typeof(StreamModeRead)))
			{
				Debug.LogWarning("[SELREFEN Roadmaster] Feature off on this game build: a coupled rig is not remembered when the world reloads (Entity.Write/Read changed).");
			}

			Type[] rigPackages = new Type[] { typeof(NetPackageSelrefenRoadmasterRig), typeof(NetPackageSelrefenRoadmasterPose) };
			foreach (Type package in rigPackages)
			{
				foreach (MethodInfo method in typeof(NetPackage).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
				{
					// Only abstract members must be overridden, so others are skipped; the lookup
					// below matches the override by name and exact parameter types.
					if (!method.IsAbstract)
					{
						continue;
					}
					MethodInfo impl = package.GetMethod(method.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
						Array.ConvertAll(method.GetParameters(), p => p.ParameterType), null);
					// Warns once per missing method per package, so one package can log several
					// lines.
					if (impl == null || impl.IsAbstract)
					{
						Debug.LogWarning("[SELREFEN Roadmaster] Feature off on this game build: multiplayer coupling (" + package.Name
							+ " does not implement NetPackage." + method.Name + ")");
					}
				}
			}
		}
	}
}
