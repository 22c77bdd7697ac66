using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // Holds carried cargo kinematic at the pose SmartFifthCargo dictates,
    // skipping the vanilla physics step while it does.
    [HarmonyPatch(typeof(EntityVehicle), "PhysicsFixedUpdate")]
    internal static class CargoPhysicsHoldPatch
    {
        static bool Prefix(EntityVehicle __instance)
        {
            Vector3 position;
            Quaternion rotation;
            if (!SmartFifthCargo.TryHold(__instance, out position, out rotation)) return true;
            Rigidbody body = __instance.vehicleRB;
            body.isKinematic = true;
            if ((body.position - position).sqrMagnitude > 1f)
            {
                body.position = position;
                body.rotation = rotation;
                __instance.PhysicsTransform.position = position;
                __instance.PhysicsTransform.rotation = rotation;
            }
            else
            {
                body.MovePosition(position);
                body.MoveRotation(rotation);
            }
            __instance.SetPosition(position + Origin.position, false);
            __instance.SetRotation(rotation.eulerAngles);
            return false;
        }
    }

    // Handles the added fill-up command and blocks the first and eighth
    // vanilla commands on carried cargo until it is unloaded.
    [HarmonyPatch(typeof(EntityVehicle), "OnEntityActivated", new Type[] { typeof(int), typeof(Vector3i), typeof(EntityAlive) })]
    internal static class CargoActivationBlockPatch
    {
        static bool Prefix(EntityVehicle __instance, int _indexInBlockActivationCommands, EntityAlive _entityFocusing, ref bool __result)
        {
            if (TankFillUpCommandPatch.IsFillUp(__instance, _indexInBlockActivationCommands))
            {
                EntityPlayerLocal fillHolder = _entityFocusing as EntityPlayerLocal;
                if (fillHolder != null && SmartFifthTanks.CanFillUp(__instance, fillHolder)) SmartFifthTanks.AskFillUp(__instance, fillHolder);
                __result = false;
                return false;
            }
            if (!SmartFifthCargo.IsCargo(__instance)) return true;
            if (_indexInBlockActivationCommands == 0 || _indexInBlockActivationCommands == 7)
            {
                EntityPlayerLocal holder = _entityFocusing as EntityPlayerLocal;
                if (holder != null)
                    GameManager.ShowTooltip(holder, Localization.Get("selrefenCargoUnloadFirst"), string.Empty, "ui_denied", null, false, false, 0.0f);
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "GetActivationCommands", new Type[] { typeof(Vector3i), typeof(EntityAlive) })]
    internal static class TankFillUpCommandPatch
    {
        private static readonly Dictionary<int, int> fillIndex = new Dictionary<int, int>();

        static void Postfix(EntityVehicle __instance, EntityAlive _entityFocusing, ref EntityActivationCommand[] __result)
        {
            if (__instance == null || __instance is EntitySmartFifthTrailer || __result == null || __result.Length == 0) return;
            bool fuelable = false;
            try
            {
                EntityPlayerLocal holder = _entityFocusing as EntityPlayerLocal;
                fuelable = holder != null && SmartFifthTanks.CanFillUp(__instance, holder);
            }
            catch (Exception)
            {
                fuelable = false;
            }
            EntityActivationCommand[] commands = new EntityActivationCommand[__result.Length + 1];
            Array.Copy(__result, commands, __result.Length);
            commands[__result.Length] = new EntityActivationCommand("selrefen_tank_fill_up", "gas", fuelable);
            fillIndex[__instance.entityId] = __result.Length;
            __result = commands;
        }

        internal static bool IsFillUp(EntityVehicle vehicle, int index)
        {
            int expected;
            return vehicle != null && !(vehicle is EntitySmartFifthTrailer) && fillIndex.TryGetValue(vehicle.entityId, out expected) && expected == index;
        }
    }

    // A locally claimed entity ignores pose and rotation updates from the network.
    [HarmonyPatch(typeof(Entity), "SetPosAndRotFromNetwork")]
    internal static class EntitySetPosAndRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

    [HarmonyPatch(typeof(Entity), "SetPosAndQRotFromNetwork")]
    internal static class EntitySetPosAndQRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

    [HarmonyPatch(typeof(Entity), "SetRotFromNetwork")]
    internal static class EntitySetRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

    [HarmonyPatch(typeof(Entity), "SetQRotFromNetwork")]
    internal static class EntitySetQRotFromNetworkPatch
    {
        private static bool Prefix(Entity __instance)
        {
            return !SmartFifthController.IsLocallyClaimed(__instance);
        }
    }

}
