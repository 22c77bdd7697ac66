using HarmonyLib;
using UnityEngine;

// Cargo and tank commands for transports. A Smart Fifth trailer keeps its own
// commands; every other transport gets these, each allowed only where the
// cargo and tank rules say so.
namespace SelriTo.SmartFifth
{
	// Adds the winch, unload and tank fill-up commands to every transport except a Smart Fifth trailer.
	[HarmonyPatch(typeof(EntityVehicle), "InitLocalActivationCommands")]
	internal static class CargoPickCommandsPatch
	{
		private static void Postfix(EntityVehicle __instance, System.Action<EntityActivationCommand> _addCallback)
		{
			// A Smart Fifth trailer adds its own commands, so adding these as well would list them
			// twice.
			if (__instance is EntitySmartFifthTrailer || _addCallback == null)
			{
				return;
			}
			// The order here sets the order of the commands in the activation menu.
			_addCallback(new EntityActivationCommand("selrefen_winch_onto", "hand", null, null));
			_addCallback(new EntityActivationCommand("selrefen_unload_off", "hand", null, null));
			_addCallback(new EntityActivationCommand("selrefen_tank_fill_up", "gas", null, null));
		}
	}

	// Decides whether each of those commands is available for the focusing player.
	// A Smart Fifth trailer is left untouched.
	[HarmonyPatch(typeof(EntityVehicle), "AllowActivationCommand")]
	internal static class CargoPickAllowPatch
	{
		// Compares the span with the string character by character.
		private static bool Is(System.ReadOnlySpan<char> name, string want)
		{
			// Compared by hand because the command name arrives as a span, so no string needs to
			// be allocated on each check.
			if (name.Length != want.Length)
			{
				return false;
			}
			for (int i = 0; i < want.Length; i++)
			{
				if (name[i] != want[i])
				{
					return false;
				}
			}
			return true;
		}

		private static void Postfix(EntityVehicle __instance, System.ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing, ref bool __result)
		{
			if (__instance is EntitySmartFifthTrailer)
			{
				return;
			}
			// Only the three commands added above are overridden; every other command keeps the
			// result the game already computed.
			if (Is(_commandName, "selrefen_winch_onto"))
			{
				__result = SmartFifthCargo.CanWinchOnto(__instance, _playerFocusing);
			}
			else if (Is(_commandName, "selrefen_unload_off"))
			{
				__result = SmartFifthCargo.CanUnloadOff(__instance, _playerFocusing);
			}
			else if (Is(_commandName, "selrefen_tank_fill_up"))
			{
				__result = SmartFifthTanks.CanFillUp(__instance, _playerFocusing);
			}
		}
	}
}
