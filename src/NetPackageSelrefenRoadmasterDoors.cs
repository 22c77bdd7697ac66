/*
 * Carries one van-door message (an op byte, the van's entity id and an open flag) and hands it on
 * arrival to SmartFifthDoors.Receive along with the side it arrived on.
 */
namespace SelriTo.SmartFifth
{
    // The van doors for other players: whose storage is open, and the answer
    // to a query for the ones already open when somebody joins.
    public sealed class NetPackageSelrefenRoadmasterDoors : NetPackage
    {
        public const byte OpOpen = 1;
        public const byte OpClose = 2;
        public const byte OpQuery = 3;
        public const byte OpState = 4;

        public byte Op;
        public int VanId;
        public bool Open;

        public NetPackageSelrefenRoadmasterDoors Setup(byte op, int vanId, bool open)
        {
            Op = op;
            VanId = vanId;
            Open = open;
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            // Fields come back in the order write puts them after base.write: op, van id, then
            // flag.
            Op = _reader.ReadByte();
            VanId = _reader.ReadInt32();
            Open = _reader.ReadBoolean();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(Op);
            _writer.Write(VanId);
            _writer.Write(Open);
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null)
            {
                return;
            }
            // A missing Sender becomes -1, and Receive drops open, close and query requests from
            // -1.
            SmartFifthDoors.Receive(this,
                SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer,
                Sender == null ? -1 : Sender.entityId);
        }

        public override int GetLength()
        {
            // One op byte, plus a four-byte van id, plus a one-byte flag, makes 6.
            return 6;
        }
    }
}
