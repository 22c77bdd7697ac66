using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // A car whose load class is set holds only that load. Anything else is refused when it
    // is dropped on one of the vehicle's storage slots.
    [HarmonyPatch(typeof(XUiC_ItemStack), "CanSwap")]
    internal static class LoadOnlyDropPatch
    {
        private static void Postfix(XUiC_ItemStack __instance, ItemStack _stack, ref bool __result)
        {
            if(!__result || null == _stack || _stack.IsEmpty())
            {
                return;
            }
            EntityVehicle vehicle = SmartFifthLoads.VehicleOfStorageSlot(__instance);

            // Nothing ever goes in; wins over everything else.
            if(SmartFifthNoStorage.Of(vehicle))
            {
                __result = false;
                SmartFifthNoStorage.Deny(SmartFifthNoStorage.KeyOf(vehicle));
                return;
            }

            // Tank only.
            SmartFifthTankOnly.Rule tank = SmartFifthTankOnly.Of(vehicle);
            if(null != tank && !SmartFifthTankOnly.Allows(tank, _stack))
            {
                __result = false;
                SmartFifthTankOnly.Deny(tank);
                return;
            }

            SmartFifthLoads.Spec spec = SmartFifthLoads.SpecOf(vehicle);
            if(null != spec && !SmartFifthLoads.Allows(spec, _stack))
            {
                __result = false;
                SmartFifthLoads.Deny(vehicle, spec, _stack);
            }
        }
    }

    // The chokepoint: a prefix that refuses in the bag itself closes every path that ends
    // in Bag.AddItem or Bag.TryStackItem.
    [HarmonyPatch(typeof(Bag), nameof(Bag.AddItem), new System.Type[] { typeof(ItemStack) })]
    internal static class LoadOnlyBagAddPatch
    {
        private static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if(!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Bag), nameof(Bag.TryStackItem), new System.Type[] { typeof(int), typeof(ItemStack) })]
    internal static class LoadOnlyBagStackPatch
    {
        private static bool Prefix(Bag __instance, ItemStack _itemStack, ref (bool, bool) __result)
        {
            if(!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = (false, false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Bag), nameof(Bag.CanStack), new System.Type[] { typeof(ItemStack) })]
    internal static class LoadOnlyBagCanStackPatch
    {
        private static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if(!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Bag), "CanTakeItem", new System.Type[] { typeof(ItemStack) })]
    internal static class LoadOnlyBagCanTakePatch
    {
        private static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if(!SmartFifthLoads.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    // Anything foreign already in the bag is swept out before the bag update goes out.
    [HarmonyPatch(typeof(EntityVehicle), "SetBagModified")]
    internal static class LoadOnlyBagPatch
    {
        private static void Prefix(EntityVehicle __instance)
        {
            SmartFifthLoads.SweepForeign(__instance);
        }
    }
}
