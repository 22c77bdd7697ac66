/*
 * Carries one winch request or cargo-state message between host and clients for SmartFifthCargo.
 * Setup fills the op and the two entity ids, and the sender sets any pose fields afterwards. write
 * emits the base header and then every field in a fixed order, and read takes them back in that
 * same order. ProcessPackage hands the result to SmartFifthCargo.Receive along with whether this
 * machine is the server and the sender's entity id.
 */
using System.IO;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    // Carried-cargo lifecycle package: op, trailerId, cargoId, phase, elapsed,
    // from.xyz+quat, to.xyz+quat, pathTop, slot.xyz+quat, rest, path, bay,
    // followed by seq, foot and lookTop.
    public sealed class NetPackageSelrefenRoadmasterCargo : NetPackage
    {
        /// <summary>
        /// Requests come from a client: winch, unload and query, which the host handles in Receive.
        /// Answers come from the host: start, state, released and no room, which a client handles.
        /// </summary>
        public const byte OpWinch = 1;
        public const byte OpUnload = 2;
        public const byte OpQuery = 3;
        public const byte OpStart = 4;
        public const byte OpState = 5;
        public const byte OpReleased = 6;
        public const byte OpNoRoom = 7;

        public byte Op;
        public int TrailerId;
        public int CargoId;
        public byte Phase;
        public float Elapsed;
        /// <summary>
        /// Rotations start at identity, so a package that only had Setup called still carries a
        /// valid unit quaternion rather than the all-zero default.
        /// </summary>
        public Vector3 From; public Quaternion FromRot = Quaternion.identity;
        public Vector3 To; public Quaternion ToRot = Quaternion.identity;
        public float PathTop;
        public Vector3 Slot; public Quaternion SlotRot = Quaternion.identity;
        public float Rest;
        public byte Path;
        public byte Bay;
        public int Seq;
        /// <summary>
        /// Foot and LookTop start as NaN, and Setup does not change them.
        /// </summary>
        public Vector4 Foot = new Vector4(float.NaN, 0f, 0f, 0f);
        public float LookTop = float.NaN;

        /// <summary>
        /// Only op and the two ids are set here; every other field keeps its current value. Returns
        /// this so the call chains straight into a send, or into setting the pose fields as
        /// Broadcast does.
        /// </summary>
        public NetPackageSelrefenRoadmasterCargo Setup(byte op, int trailerId, int cargoId)
        {
            Op = op;
            TrailerId = trailerId;
            CargoId = cargoId;
            return this;
        }

        /// <summary>
        /// These helpers write components in x, y, z (then w) order. Each reader must mirror its
        /// writer, or every later field shifts.
        /// </summary>
        private static Vector3 ReadV(PooledBinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static Quaternion ReadQ(PooledBinaryReader r) { return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static void WriteV(PooledBinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        private static void WriteQ(PooledBinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }

        /// <summary>
        /// Must read fields in exactly the order write emits them after the base header; moving one
        /// field misreads all that follow it.
        /// </summary>
        public override void read(PooledBinaryReader _reader)
        {
            Op = _reader.ReadByte();
            TrailerId = _reader.ReadInt32();
            CargoId = _reader.ReadInt32();
            Phase = _reader.ReadByte();
            Elapsed = _reader.ReadSingle();
            From = ReadV(_reader); FromRot = ReadQ(_reader);
            To = ReadV(_reader); ToRot = ReadQ(_reader);
            PathTop = _reader.ReadSingle();
            Slot = ReadV(_reader); SlotRot = ReadQ(_reader);
            Rest = _reader.ReadSingle();
            Path = _reader.ReadByte();
            Bay = _reader.ReadByte();
            Seq = _reader.ReadInt32();
            Foot = new Vector4(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
            LookTop = _reader.ReadSingle();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(Op);
            _writer.Write(TrailerId);
            _writer.Write(CargoId);
            _writer.Write(Phase);
            _writer.Write(Elapsed);
            WriteV(_writer, From); WriteQ(_writer, FromRot);
            WriteV(_writer, To); WriteQ(_writer, ToRot);
            _writer.Write(PathTop);
            WriteV(_writer, Slot); WriteQ(_writer, SlotRot);
            _writer.Write(Rest);
            _writer.Write(Path);
            _writer.Write(Bay);
            _writer.Write(Seq);
            _writer.Write(Foot.x); _writer.Write(Foot.y); _writer.Write(Foot.z); _writer.Write(Foot.w);
            _writer.Write(LookTop);
        }

        /// <summary>
        /// With no world loaded the package is dropped. A missing Sender becomes -1, and the server
        /// then ignores a query from it.
        /// </summary>
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            SmartFifthCargo.Receive(this, ConnectionManager.Instance.IsServer, Sender == null ? -1 : Sender.entityId);
        }

        // op(1)+trailerId(4)+cargoId(4)+phase(1)+elapsed(4)+two poses(28+28)
        // +pathTop(4)+slot(28)+rest(4)+path(1)+bay(1)+seq(4)+foot(16)+lookTop(4) = 132
        public override int GetLength() { return 132; }
    }
}
