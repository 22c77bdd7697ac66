// Restricts a vehicle's storage to a set of cargo prefabs.
//
// Two layers enforce the list: the storage slot refuses an item that cannot
// swap in, and the bag itself refuses any item added any other way.

using HarmonyLib;
using UnityEngine;


namespace SelriTo.SmartFifth
{
    // Blocks swapping an unlisted item into the vehicle storage.
    [HarmonyPatch(typeof(XUiC_ItemStack), "CanSwap")]
    internal static class LoadOnlyDropPatch
    {
        /// <summary>
        /// Only ever turns a true result into false. The rules run in a fixed order: no-storage,
        /// tank rule, conex size, then the cargo spec. The first rule that refuses sets false,
        /// calls its own Deny and returns, so a vehicle matched by an earlier rule never reaches
        /// the later ones.
        /// </summary>
        static void Postfix(XUiC_ItemStack __instance, ItemStack _stack, ref bool __result)
        {
            // A swap that is already refused, or a null or empty stack, is left alone, so clearing
            // a slot never raises a denial.
            if (!__result || _stack is null || _stack.IsEmpty())
            {
                return;
            }

            EntityVehicle vehicle = SmartFifthLoads.VehicleOfStorageSlot(__instance);
            if (SmartFifthNoStorage.Of(vehicle))
            {
                __result = false;
                SmartFifthNoStorage.Deny(SmartFifthNoStorage.KeyOf(vehicle));
                return;
            }

            // A null rule means the vehicle has no tank restriction and falls through to the next
            // check.
            SmartFifthTankOnly.Rule tank = SmartFifthTankOnly.Of(vehicle);
            if (tank is not null && !SmartFifthTankOnly.Allows(tank, _stack))
            {
                __result = false;
                SmartFifthTankOnly.Deny(tank);
                return;
            }

            // Any size above zero refuses every item, whatever it is; zero falls through to the
            // cargo spec.
            if (SmartFifthConex.SizeOf(vehicle) > 0)
            {
                __result = false;
                SmartFifthConex.DenyStorage();
                return;
            }

            // A null spec means no cargo list, so the swap stays allowed.
            SmartFifthLoads.Spec spec = SmartFifthLoads.SpecOf(vehicle);
            if (spec is not null && !SmartFifthLoads.Allows(spec, _stack))
            {
                __result = false;
                SmartFifthLoads.Deny(vehicle, spec, _stack);
            }
        }
    }

    // The ItemStack overload of AddItem.
    [HarmonyPatch(typeof(Bag), "AddItem", new System.Type[] { typeof(ItemStack) })]
    internal static class LoadOnlyBagAddPatch
    {
        // Returning false skips the original AddItem and reports false to the caller; returning
        // true runs the original untouched, so bags that SmartFifthLoads.Refuses accepts behave as
        // normal.
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if (!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    // Refuses to stack an item the bag does not accept.
    [HarmonyPatch(typeof(Bag), "TryStackItem", new System.Type[] { typeof(int), typeof(ItemStack) })]
    internal static class LoadOnlyBagStackPatch
    {
        // The original returns a pair of flags, and both are set to false for a refused item.
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref (bool, bool) __result)
        {
            if (!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }

            __result = (false, false);
            return false;
        }
    }

    // Refuses to report stacking room for an item the bag does not accept.
    [HarmonyPatch(typeof(Bag), "CanStack", new System.Type[] { typeof(ItemStack) })]
    internal static class LoadOnlyBagCanStackPatch
    {
        // Without this gate, stacking checks could report room that AddItem or TryStackItem would
        // then refuse.
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if (!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Applies the same Refuses gate to CanTakeItem, so room checks agree with AddItem for refused
    /// items.
    /// </summary>
    [HarmonyPatch(typeof(Bag), "CanTakeItem", new System.Type[] { typeof(ItemStack) })]
    internal static class LoadOnlyBagCanTakePatch
    {
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if (!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "SetBagModified")]
    internal static class LoadOnlyBagPatch
    {
        /// <summary>
        /// Runs before the original SetBagModified on every vehicle bag change, so SweepForeign
        /// sees the bag before the change is handled.
        /// </summary>
        static void Prefix(EntityVehicle __instance)
        {
            SmartFifthLoads.SweepForeign(__instance);
        }
    }

    // Carry the load bag flag through to clients.
    [HarmonyPatch(typeof(EntityVehicle), "GetSyncFlagsReplicated")]
    internal static class LoadBagReplicatePatch
    {
        static void Postfix(EntityVehicle __instance, ushort syncFlags, ref ushort __result)
        {
            if (SmartFifthLoads.SpecOf(__instance) is not null)
            {
                // Copies only bit 8 from syncFlags, and only for vehicles with a spec. For
                // example, syncFlags 12 gives 12 & 8 = 8, which is ORed into the result. With
                // syncFlags 4, the result is unchanged.
                __result = (ushort)(__result | (syncFlags & 8));
            }
        }
    }

    // Registers smart fifth wheel vehicles as they are constructed.
    [HarmonyPatch(typeof(EntityVehicle), "PostInit")]
    internal static class EntityVehiclePostInitPatch
    {
        /// <summary>
        /// The type checks are separate ifs, not else-ifs, so a vehicle that matches more than one
        /// type gets every matching setup step in this order.
        /// </summary>
        static void Postfix(EntityVehicle __instance)
        {
            if (__instance is EntitySmartFifthVehicle smart)
            {
                SmartFifthController.Register(smart);
            }

            if (__instance is EntitySmartFifthTractor tractor)
            {
                SmartFifthController.ApplyTractorHandling(tractor);
            }

            if (__instance is EntitySmartFifthTrailer trailer)
            {
                SmartFifthController.AddLandingGearPosts(trailer);
                SmartFifthLoads.Attach(trailer);
                SmartFifthCargo.Register(trailer);
                SmartFifthDoors.Register(trailer);
                SmartFifthNoStorage.Register(trailer);
                SmartFifthTankOnly.Register(trailer);
                SmartFifthConex.Register(trailer);
            }
        }
    }
}
