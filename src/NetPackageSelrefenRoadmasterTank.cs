/*
 * Carries one fifth-trailer tank message: an op byte, the trailer id, a count, a string key and
 * three ints, written and read in that fixed order. Requests are filled in with Setup. Answers are
 * filled in with Reply, which stamps OpReply and stores the granted amount in Count. On arrival,
 * ProcessPackage passes the package to SmartFifthTanks.Receive with whether this side is the
 * server and the sender's entity id.
 */
namespace SelriTo.SmartFifth
{
    // One fifth, moving fuel between its tanks and its tools, and taking
    // or handing jars over. Client to host asks; host to client answers.
    public sealed class NetPackageSelrefenRoadmasterTank : NetPackage
    {
        public const byte OpFuel = 1;
        public const byte OpPumpIn = 2;
        public const byte OpPumpOut = 3;
        public const byte OpFillJars = 4;
        public const byte OpFillUp = 5;
        public const byte OpPlant = 6;
        public const byte OpCut = 7;
        public const byte OpReply = 10;

        public byte Op;
        public int TrailerId;
        public int Count;
        public string Key = string.Empty;
        public int A;
        public int B;
        public int C;

        /// <summary>
        /// Setup touches only the op, trailer and count, so Key, A, B and C keep whatever they held
        /// before.
        /// </summary>
        public NetPackageSelrefenRoadmasterTank Setup(byte op, int trailerId, int count)
        {
            Op = op;
            TrailerId = trailerId;
            Count = count;
            return this;
        }

        public NetPackageSelrefenRoadmasterTank Reply(int trailerId, string key,
            int a, int b, int c, int granted)
        {
            Op = OpReply;
            TrailerId = trailerId;
            // A null key is stored as empty so write and GetLength never see null here.
            Key = key ?? string.Empty;
            A = a;
            B = b;
            C = c;
            // Count doubles as the granted amount in a reply, so a reply carries no separate
            // request count.
            Count = granted;
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            Op = _reader.ReadByte();
            TrailerId = _reader.ReadInt32();
            Count = _reader.ReadInt32();
            Key = _reader.ReadString();
            A = _reader.ReadInt32();
            B = _reader.ReadInt32();
            C = _reader.ReadInt32();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(Op);
            _writer.Write(TrailerId);
            _writer.Write(Count);
            // Key is a public field that may be set to null after Reply, and BinaryWriter cannot
            // write a null string, hence the guard again.
            _writer.Write(Key ?? string.Empty);
            _writer.Write(A);
            _writer.Write(B);
            _writer.Write(C);
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null)
            {
                return;
            }
            // A missing Sender is passed as -1.
            SmartFifthTanks.Receive(this,
                SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer,
                Sender == null ? -1 : Sender.entityId);
        }

        public override int GetLength()
        {
            // The op byte and five four-byte ints (trailer, count, A, B, C) make 21; the key is
            // counted at two bytes per character, so a five-letter key gives 31.
            return 21 + 2 * (Key ?? string.Empty).Length;
        }
    }
}
