/*
 * Connects conex crates to the game, passing every game-facing call to SmartFifthConex. Harmony
 * patches add pack commands to composite tile entity menus and catch their activation, block
 * interaction while placing is on, and report entity removals. The conex block hands its prompt,
 * menu, activation and model to the same helper. The net package carries conex operations between
 * peers, and its read must take fields in the same order as write puts them.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    [HarmonyPatch(typeof(BlockCompositeTileEntity), nameof(BlockCompositeTileEntity.GetBlockActivationCommands))]
    internal static class ConexCrateCommandsPatch
    {
        /// <summary>
        /// Runs after the game builds the menu and replaces the result with whatever WithPack
        /// returns from the game's commands, the block and the focusing entity.
        /// </summary>
        internal static void Postfix(BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing, ref BlockActivationCommand[] __result)
        {
            __result = SmartFifthConex.WithPack(__result, _blockValue, _blockPos, _entityFocusing);
        }
    }

    /// <summary>
    /// The type list picks the OnBlockActivated overload that takes a local player, so this prefix
    /// binds to that signature only.
    /// </summary>
    [HarmonyPatch(
        typeof(BlockCompositeTileEntity),
        nameof(BlockCompositeTileEntity.OnBlockActivated),
        new System.Type[] { typeof(string), typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(EntityPlayerLocal) })]
    internal static class ConexCratePackPatch
    {
        internal static bool Prefix(string _commandName, Vector3i _blockPos, EntityPlayerLocal _player, ref bool __result)
        {
            // These strings must match the command names that WithPack adds, or the pack commands
            // will never reach here.
            if (_commandName == "selrefenConexPack") SmartFifthConex.Pack(_blockPos, _player);
            else if (_commandName == "selrefenConexPackAll") SmartFifthConex.PackAll(_blockPos, _player);
            else return true;
            // Setting the result to true reports the command as handled to the caller.
            __result = true;
            // Returning false skips the game's own OnBlockActivated for pack commands, while any
            // other name returns true above and runs the original.
            return false;
        }
    }

    // The conex blocks (blocks.xml names this class): the game asks the block for its text, its
    // menu, its activation and its model made, and each is handed on to the conex on the ground
    // at the block's parent cell.
    public class BlockSelrefenConex : Block
    {
        public override string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            return SmartFifthConex.GroundPrompt(_blockPos, _blockValue);
        }

        public override BlockActivationCommand[] GetBlockActivationCommands(BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
        {
            return SmartFifthConex.GroundCommands(_blockPos, _entityFocusing);
        }

        public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
        {
            SmartFifthConex.GroundActivated(_commandName, _blockPos, _player);
            // Reports the activation as handled whatever GroundActivated did with the command
            // name.
            return true;
        }

        public override void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
        {
            // The base setup of the block entity's transform runs before GroundModel is given the
            // same entity data.
            base.OnBlockEntityTransformAfterActivated(_world, _blockPos, _blockValue, _ebcd);
            SmartFifthConex.GroundModel(_blockPos, _ebcd);
        }
    }

    [HarmonyPatch(typeof(PlayerMoveController), nameof(PlayerMoveController.HandleInteraction))]
    internal static class ConexPlacingInteractionPatch
    {
        internal static void Prefix(ref bool _activate)
        {
            // While placing is on, clearing the activate flag stops the game's interaction
            // handling from acting on that input.
            if (SmartFifthConex.IsPlacing) _activate = false;
        }
    }

    [HarmonyPatch(typeof(World), nameof(World.RemoveEntity))]
    internal static class ConexFlatbedRemovedPatch
    {
        internal static void Prefix(int _entityId, EnumRemoveEntityReason _reason)
        {
            // As a prefix this runs before the world removes the entity, so Removing is passed the
            // id and reason first.
            SmartFifthConex.Removing(_entityId, _reason);
        }
    }

    public sealed class NetPackageSelrefenRoadmasterConex : NetPackage
    {
        /// <summary>
        /// Operation codes sent in the Op byte. Sender and receiver must agree on each value, since
        /// only the number crosses the network.
        /// </summary>
        public const byte OpQueryAll = 1;
        public const byte OpState = 2;
        public const byte OpGone = 3;
        public const byte OpSetDown = 4;
        public const byte OpLoad = 5;
        public const byte OpPack = 6;
        public const byte OpUnpack = 7;
        public const byte OpCarry = 8;
        public const byte OpPlaceCrate = 9;
        public const byte OpReturn = 10;
        public const byte OpTip = 11;
        public const byte OpUnpackAll = 12;
        /// <summary>
        /// General slots whose meaning depends on Op, read and written as one fixed record whatever
        /// the operation.
        /// </summary>
        public byte Op;
        public string Id = string.Empty, Text = string.Empty, Extra = string.Empty;
        public int Size, Home = -1, Trailer = -1, A, B;
        public bool Grounded, Doors;
        public Vector3i Pos;
        public byte Rotation;
        public List<string> Names = new List<string>();

        /// <summary>
        /// Resets every field, including a new Names list, so a reused instance carries no values
        /// from an earlier operation, and returns itself for chaining.
        /// </summary>
        public NetPackageSelrefenRoadmasterConex Setup(byte op)
        {
            Op = op; Id = string.Empty; Text = string.Empty; Extra = string.Empty;
            Size = 0; Home = -1; Trailer = -1; A = 0; B = 0;
            Grounded = false; Doors = false; Pos = Vector3i.zero; Rotation = 0; Names = new List<string>();
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            Op = _reader.ReadByte(); Id = _reader.ReadString(); Text = _reader.ReadString(); Extra = _reader.ReadString();
            Size = _reader.ReadInt32(); Home = _reader.ReadInt32(); Trailer = _reader.ReadInt32(); A = _reader.ReadInt32(); B = _reader.ReadInt32();
            Grounded = _reader.ReadBoolean(); Doors = _reader.ReadBoolean();
            Pos = new Vector3i(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32());
            Rotation = _reader.ReadByte();
            // The list capacity is clamped to the range 0 to 256, and at most 256 names are read.
            // For example, a count of -1 gives capacity 0 and no names, and 300 gives capacity
            // 256.
            int count = _reader.ReadInt32(); Names = new List<string>(System.Math.Max(0, System.Math.Min(count, 256)));
            for (int i = 0; i < count && i < 256; i++) Names.Add(_reader.ReadString());
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            // Null strings go out as empty, so a null Id arrives as an empty string.
            _writer.Write(Op); _writer.Write(Id ?? string.Empty); _writer.Write(Text ?? string.Empty); _writer.Write(Extra ?? string.Empty);
            _writer.Write(Size); _writer.Write(Home); _writer.Write(Trailer); _writer.Write(A); _writer.Write(B);
            _writer.Write(Grounded); _writer.Write(Doors);
            _writer.Write(Pos.x); _writer.Write(Pos.y); _writer.Write(Pos.z); _writer.Write(Rotation);
            // The count is written ahead of the names so read knows how many strings follow.
            _writer.Write(Names.Count);
            foreach (string name in Names) _writer.Write(name ?? string.Empty);
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            // A null Sender is passed as -1, along with whether this peer is the server, so
            // Receive can tell where the package came from.
            SmartFifthConex.Receive(this, ConnectionManager.Instance.IsServer, Sender == null ? -1 : Sender.entityId);
        }

        // op(1)+five ints(20)+two bools(2)+pos(12)+rotation(1)+count(4), plus two bytes a character
        // for the three strings and each name.
        public override int GetLength()
        {
            // For example, Id "ab", Text empty, Extra "x" and no names give 40 + 2 × 3 = 46.
            int length = 40 + 2 * ((Id ?? string.Empty).Length + (Text ?? string.Empty).Length + (Extra ?? string.Empty).Length);
            foreach (string name in Names) length += 2 * (name ?? string.Empty).Length;
            return length;
        }
    }
}
