/*
 * For vehicles with a load spec, bit value 8 of the requested sync flags is also replicated.
 */
using HarmonyLib;

namespace SelriTo.SmartFifth
{
    [HarmonyPatch(typeof(EntityVehicle), "GetSyncFlagsReplicated")]
    internal static class LoadBagReplicatePatch
    {
        private static void Postfix(EntityVehicle __instance, ushort syncFlags, ref ushort __result)
        {
            if(null != SmartFifthLoads.SpecOf(__instance))
            {
                // Example: syncFlags 12 and result 4 give 12.
                __result = (ushort)(__result | (syncFlags & 8));
            }
        }
    }
}
