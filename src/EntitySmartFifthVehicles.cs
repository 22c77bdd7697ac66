/*
 * Gives tractor and trailer entities a shared pairing record, a logical id string plus the
 * partner's entity id, appended to the entity save stream after the base data and guarded by a
 * one-byte version. The tractor adds a release verb to its activation menu, and
 * SmartFifthController both gates and performs it. The trailer adds cargo, conex, tank and log
 * verbs; each is gated by a Can check in its helper class and dispatched on activation. On the
 * server the trailer requests full updates while its paired tractor has someone attached. A
 * Harmony postfix on Vehicle.SetColors raises the livery flag for these vehicles.
 */
using System;
using System.Collections.Generic;

namespace SelriTo.SmartFifth
{
    // Pair state common to both sides. The pair is identified by a
    // logical id plus the partner's entity id, and survives a save and
    // reload.
    public abstract class EntitySmartFifthVehicle : EntityVJeep
    {
        /// <summary>
        /// Written ahead of the pair fields and compared exactly on Read, so any change to the
        /// layout needs a new value here, or older saves will load uncoupled.
        /// </summary>
        private const byte PairDataVersion = 1;

        /// <summary>
        /// Empty or whitespace means unpaired; HasSmartFifthPair tests only this field.
        /// </summary>
        public string SmartFifthPairGuid = string.Empty;
        /// <summary>
        /// -1 is the cleared value.
        /// </summary>
        public int SmartFifthPairedEntityId = -1;

        public bool HasSmartFifthPair
        {
            // Pairing is decided by the id string alone; for example, an empty string with partner
            // id 42 still reports no pair.
            get { return !string.IsNullOrWhiteSpace(SmartFifthPairGuid); }
        }

        public void SetSmartFifthPair(string pairGuid, int pairedEntityId)
        {
            // Null is turned into empty, so passing null unpairs while the partner id is still
            // stored, and Write never meets null.
            SmartFifthPairGuid = pairGuid ?? string.Empty;
            SmartFifthPairedEntityId = pairedEntityId;
        }

        public void ClearSmartFifthPair()
        {
            SmartFifthPairGuid = string.Empty;
            SmartFifthPairedEntityId = -1;
        }

        // The pair data rides after the base block. A save without it -
        // or with a version this build does not know - loads uncoupled.
        public override void Write(PooledBinaryWriter writer, StreamModeWrite streamMode)
        {
            // Base data comes first; Read consumes it in the same order before looking for the
            // pair block.
            base.Write(writer, streamMode);
            // Layout after the base block: one version byte, the id string, then a 32-bit partner
            // id.
            writer.Write(PairDataVersion);
            // Guards against the public field having been set to null directly.
            writer.Write(SmartFifthPairGuid ?? string.Empty);
            writer.Write(SmartFifthPairedEntityId);
        }

        public override void Read(byte version, PooledBinaryReader reader, StreamModeRead streamMode)
        {
            base.Read(version, reader, streamMode);

            // When no bytes remain after the base block, the save was written without pair data
            // and the entity loads unpaired.
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
            {
                ClearSmartFifthPair();
                return;
            }

            // The version byte is read before anything else; on a mismatch the string and int are
            // not read at all.
            var dataVersion = reader.ReadByte();
            if (dataVersion != PairDataVersion)
            {
                // Unknown data: load uncoupled.
                UnityEngine.Debug.LogWarning("[SELREFEN Roadmaster] Unknown pair data version "
                    + dataVersion + "; the trailer loads uncoupled.");
                ClearSmartFifthPair();
                return;
            }

            // Read back in exactly the order Write emitted them.
            SmartFifthPairGuid = reader.ReadString();
            SmartFifthPairedEntityId = reader.ReadInt32();
        }
    }

    // For tractors: adds the release action, placed after "drive", which
    // is only allowed while the controller permits a release from the
    // entity menu.
    public sealed class EntitySmartFifthTractor : EntitySmartFifthVehicle
    {
        /// <summary>
        /// Both the menu gate and the activation handler compare against this id through CommandIs.
        /// </summary>
        public const string ReleaseCommand = "selrefen_release_trailer";

        public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
        {
            base.InitLocalActivationCommands(_addCallback);
            _addCallback(new EntityActivationCommand(ReleaseCommand, "hand", null));
        }

        public override void ReorderActivationCommands(List<EntityActivationCommand> _commands)
        {
            base.ReorderActivationCommands(_commands);
            // Places the release verb right after the stock drive verb in the menu.
            Entity.MoveActivationCommandAfter(_commands, ReleaseCommand, "drive");
        }

        public override bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
        {
            if (CommandIs(_commandName, ReleaseCommand))
            {
                // Whether the verb is shown depends entirely on the controller's check.
                return SmartFifthController.CanReleaseFromEntityMenu(this, _playerFocusing);
            }
            return base.AllowActivationCommand(_commandName, _playerFocusing);
        }

        public override void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
        {
            if (CommandIs(_command.commandId, ReleaseCommand))
            {
                // Checked again at activation, so the release runs only if it is still allowed
                // when the player picks it.
                if (SmartFifthController.CanReleaseFromEntityMenu(this, _playerFocusing))
                {
                    SmartFifthController.ReleaseFromMenu(this);
                }
                // Returns whether or not the release ran, so the base class never sees this
                // command.
                return;
            }
            base.OnEntityActivated(_command, _playerFocusing);
        }
    }

    // For SmartFifth trailers: cargo, conex and tank actions.
    public sealed class EntitySmartFifthTrailer : EntitySmartFifthVehicle
    {
        public const string WinchCommand = "selrefen_winch_vehicle";
        public const string UnloadCommand = "selrefen_unload_vehicle";

        // On the server, while the paired tractor exists and has someone
        // attached, the trailer is sent as a full update next tick.
        public override void Update()
        {
            // Base update runs first for every trailer, paired or not.
            base.Update();
            // Unpaired trailers, and trailers with no world, skip the sync.
            if (!HasSmartFifthPair || world == null) return;
            // Only the server requests the update; clients return here.
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer) return;
            // The partner is looked up by its stored entity id; a missing entity or a non-vehicle
            // gives null and nothing is sent.
            var tractor = world.GetEntity(SmartFifthPairedEntityId) as EntityVehicle;
            if (tractor == null || tractor.GetFirstAttached() == null) return;
            // Repeats on every Update while the condition holds, so a full update is queued on
            // each frame that the tractor has someone attached.
            world.entityDistributer.SendFullUpdateNextTick(this);
        }

        public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
        {
            base.InitLocalActivationCommands(_addCallback);
            // The verbs are always registered; AllowActivationCommand decides which ones are
            // usable.
            _addCallback(new EntityActivationCommand(WinchCommand, "hand", null));
            _addCallback(new EntityActivationCommand(UnloadCommand, "hand", null));
            _addCallback(new EntityActivationCommand("selrefen_conex_down", "hand", null));
            _addCallback(new EntityActivationCommand("selrefen_conex_unpack", "hand", null));
            _addCallback(new EntityActivationCommand("selrefen_conex_unpack_all", "hand", null));
            _addCallback(new EntityActivationCommand("selrefen_tank_fuel", "gas", null));
            _addCallback(new EntityActivationCommand("selrefen_tank_pump_in", "hand", null));
            _addCallback(new EntityActivationCommand("selrefen_tank_pump_out", "hand", null));
            _addCallback(new EntityActivationCommand("selrefen_tank_fill_jars", "hand", null));
            _addCallback(new EntityActivationCommand("selrefen_tank_plant", "crops", null));
            _addCallback(new EntityActivationCommand("selrefen_log_cut", "tree", null));
        }

        public override bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
        {
            // Checks run in order: the added verbs first, then the stock take and storage
            // overrides, then the base class.
            if (CommandIs(_commandName, WinchCommand))
            {
                return SmartFifthCargo.CanWinch(this, _playerFocusing);
            }
            if (CommandIs(_commandName, UnloadCommand))
            {
                return SmartFifthCargo.CanUnload(this, _playerFocusing);
            }
            if (CommandIs(_commandName, "selrefen_conex_down"))
            {
                return SmartFifthConex.CanSetDown(this, _playerFocusing);
            }
            if (CommandIs(_commandName, "selrefen_conex_unpack"))
            {
                return SmartFifthConex.CanUnpackDeck(this, _playerFocusing);
            }
            // The single and the all-at-once unpack verbs share one gate.
            if (CommandIs(_commandName, "selrefen_conex_unpack_all"))
            {
                return SmartFifthConex.CanUnpackDeck(this, _playerFocusing);
            }
            if (CommandIs(_commandName, "selrefen_tank_fuel"))
            {
                return SmartFifthTanks.CanFuel(this, _playerFocusing);
            }
            // Pumping in and pumping out share one gate.
            if (CommandIs(_commandName, "selrefen_tank_pump_in")
                || CommandIs(_commandName, "selrefen_tank_pump_out"))
            {
                return SmartFifthTanks.CanPump(this, _playerFocusing);
            }
            if (CommandIs(_commandName, "selrefen_tank_fill_jars"))
            {
                return SmartFifthTanks.CanFillJars(this, _playerFocusing);
            }
            if (CommandIs(_commandName, "selrefen_tank_plant"))
            {
                return SmartFifthTanks.CanPlant(this, _playerFocusing);
            }
            if (CommandIs(_commandName, "selrefen_log_cut"))
            {
                return SmartFifthTanks.CanCut(this, _playerFocusing);
            }
            // The stock take and storage verbs are hidden while cargo or
            // the conex state rules them out.
            if (CommandIs(_commandName, "take")
                && (SmartFifthCargo.HasCargo(this) || !SmartFifthConex.CanTake(this)))
            {
                return false;
            }
            if (CommandIs(_commandName, "storage")
                && (SmartFifthConex.HidesStorage(this) || SmartFifthNoStorage.Hides(this)))
            {
                return false;
            }
            // Every other verb, the stock take and storage included when not hidden, falls through
            // to the base rules.
            return base.AllowActivationCommand(_commandName, _playerFocusing);
        }

        public override void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
        {
            if (CommandIs(_command.commandId, WinchCommand))
            {
                SmartFifthCargo.Winch(this, _playerFocusing);
                return;
            }
            if (CommandIs(_command.commandId, UnloadCommand))
            {
                SmartFifthCargo.Unload(this, _playerFocusing);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_conex_down"))
            {
                SmartFifthConex.SetDown(this, _playerFocusing);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_conex_unpack"))
            {
                SmartFifthConex.UnpackDeck(this, _playerFocusing);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_conex_unpack_all"))
            {
                SmartFifthConex.UnpackAllDeck(this, _playerFocusing);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_tank_fuel"))
            {
                // Each tank verb passes its own integer to Ask: fuel 1, pump in 2, pump out 3,
                // fill jars 4, plant 6, cut 7; no verb here sends 5.
                SmartFifthTanks.Ask(this, _playerFocusing, NetPackageSelrefenRoadmasterTank.OpFuel);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_tank_pump_in"))
            {
                SmartFifthTanks.Ask(this, _playerFocusing, NetPackageSelrefenRoadmasterTank.OpPumpIn);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_tank_pump_out"))
            {
                SmartFifthTanks.Ask(this, _playerFocusing, NetPackageSelrefenRoadmasterTank.OpPumpOut);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_tank_fill_jars"))
            {
                SmartFifthTanks.Ask(this, _playerFocusing, NetPackageSelrefenRoadmasterTank.OpFillJars);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_tank_plant"))
            {
                SmartFifthTanks.Ask(this, _playerFocusing, NetPackageSelrefenRoadmasterTank.OpPlant);
                return;
            }
            if (CommandIs(_command.commandId, "selrefen_log_cut"))
            {
                SmartFifthTanks.Ask(this, _playerFocusing, NetPackageSelrefenRoadmasterTank.OpCut);
                return;
            }
            // Commands not matched above go to the base handler.
            base.OnEntityActivated(_command, _playerFocusing);
        }
    }

    // Flags the livery sweep whenever the game sets the colors of a
    // SmartFifth vehicle.
    [HarmonyLib.HarmonyPatch(typeof(Vehicle), "SetColors")]
    internal static class VehicleSetColorsLiveryPatch
    {
        /// <summary>
        /// Runs after the game's SetColors and only sets the flag; no material is changed here, and
        /// Harmony injects __instance by its parameter name.
        /// </summary>
        static void Postfix(Vehicle __instance)
        {
            if (__instance != null && __instance.entity is EntitySmartFifthVehicle)
            {
                RoadmasterLiveries.Pending = true;
            }
        }
    }
}
