/*
 * Runs after the game's own EntityVehicle.PostInit and passes each vehicle of the mod's types to
 * the setup routines for that type.
 */
using HarmonyLib;

namespace SelriTo.SmartFifth
{
    // Every vehicle of this mod is set up here, once its vanilla initialisation is done.
    [HarmonyPatch(typeof(EntityVehicle), "PostInit")]
    internal static class EntityVehiclePostInitPatch
    {
        /// <summary>
        /// Harmony binds this method by its name Postfix and passes the vehicle that has just
        /// finished PostInit as __instance.
        /// </summary>
        private static void Postfix(EntityVehicle __instance)
        {
            EntitySmartFifthVehicle truck = __instance as EntitySmartFifthVehicle;
            if(null != truck)
            {
                SmartFifthController.Register(truck);
            }
            // The type checks are separate rather than chained, so an instance that matches more
            // than one of them gets every matching setup.
            EntitySmartFifthTractor tractor = __instance as EntitySmartFifthTractor;
            if(null != tractor)
            {
                SmartFifthController.ApplyTractorHandling(tractor);
            }
            EntitySmartFifthTrailer trailer = __instance as EntitySmartFifthTrailer;
            if(null != trailer)
            {
                SmartFifthController.AddLandingGearPosts(trailer);
                SmartFifthLoads.Attach(trailer);
                SmartFifthCargo.Register(trailer);
                SmartFifthDoors.Register(trailer);
                SmartFifthNoStorage.Register(trailer);
                SmartFifthTankOnly.Register(trailer);
            }
        }
    }
}
