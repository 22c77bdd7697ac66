// Stand-in for the game's entity replication, written for the mod's multiplayer paths: the server sends every
// entity to a client that joins and each spawn and removal after; each side streams the poses of what it
// simulates (the server: its own entities; a client: its player and the vehicle it drives), applied through
// SetPosAndQRotFromNetwork; seats travel both ways.
using System.Collections.Generic;
using UnityEngine;

public sealed class NetPackageEntity : NetPackage
{
    public const byte OpSpawn = 1, OpRemove = 2, OpPose = 3;
    public byte Op;
    public int EntityId;
    public string ClassName = string.Empty;
    public Vector3 Pos;
    public Quaternion Rot = Quaternion.identity;
    public byte[] State = new byte[0];

    private static ConnectionManager Net { get { return ConnectionManager.Instance; } }

    private static NetPackageEntity Make(byte _op, Entity _entity)
    {
        NetPackageEntity p = NetPackageManager.GetPackage<NetPackageEntity>();
        p.Op = _op;
        p.EntityId = _entity.entityId;
        p.ClassName = _entity.EntityName;
        p.Pos = _entity.position;
        p.Rot = _entity.qrotation;
        if (_op == OpSpawn) p.State = _entity.SavedState();
        return p;
    }

    // A client joins: the server makes its player and sends it every other entity.
    public static int Accept()
    {
        World world = GameManager.Instance.World;
        var client = new ClientInfo { entityId = world.NextEntityId };
        Net.Clients.Add(client);
        world.SpawnEntity("playerRemote", Vector3.zero, 0f, client.entityId, e => e.isEntityRemote = true);
        world.SendBlocks(client.entityId);
        foreach (Entity entity in world.Entities.Values)
        {
            if (entity != null && entity.entityId != client.entityId) Net.SendPackage(Make(OpSpawn, entity), false, client.entityId);
        }
        return client.entityId;
    }

    internal static void Spawned(Entity _entity)
    {
        if (Net != null && Net.IsServer && !Net.IsSinglePlayer) Net.SendPackage(Make(OpSpawn, _entity));
    }

    internal static void Removed(Entity _entity)
    {
        if (Net != null && Net.IsServer && !Net.IsSinglePlayer) Net.SendPackage(Make(OpRemove, _entity));
    }

    // Each frame: the poses this side simulates, and the full updates asked for.
    public static void Stream()
    {
        ConnectionManager net = Net;
        World world = GameManager.Instance.World;
        if (net == null || net.IsSinglePlayer) return;
        if (net.IsServer)
        {
            foreach (Entity entity in world.Entities.Values)
            {
                // What a client simulates is its own, but a full update goes to everyone.
                if (entity != null && (!entity.isEntityRemote || world.entityDistributer.FullUpdates.Contains(entity.entityId)))
                {
                    net.SendPackage(Make(OpPose, entity));
                }
            }
            world.entityDistributer.FullUpdates.Clear();
            return;
        }
        EntityPlayerLocal player = world.GetPrimaryPlayer();
        if (player == null) return;
        net.SendToServer(Make(OpPose, player));
        if (player.AttachedToEntity != null) net.SendToServer(Make(OpPose, player.AttachedToEntity));
    }

    public override void read(PooledBinaryReader _reader)
    {
        Op = _reader.ReadByte();
        EntityId = _reader.ReadInt32();
        ClassName = _reader.ReadString();
        Pos = new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        Rot = new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
        State = _reader.ReadBytes(_reader.ReadInt32());
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(Op);
        _writer.Write(EntityId);
        _writer.Write(ClassName);
        _writer.Write(Pos.x); _writer.Write(Pos.y); _writer.Write(Pos.z);
        _writer.Write(Rot.x); _writer.Write(Rot.y); _writer.Write(Rot.z); _writer.Write(Rot.w);
        _writer.Write(State.Length);
        _writer.Write(State);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        Entity entity = _world.GetEntity(EntityId);
        if (Op == OpSpawn && entity == null)
        {
            _world.SpawnEntity(ClassName, Pos, 0f, EntityId, e =>
            {
                e.isEntityRemote = true;
                e.ReadState(State);
            });
        }
        else if (Op == OpRemove && entity != null)
        {
            _world.RemoveEntity(EntityId, EnumRemoveEntityReason.Unloaded);
        }
        else if (Op == OpPose && entity != null && ValidEntityIdForSender(EntityId, true))
        {
            entity.serverPos = NetEntityDistributionEntry.EncodePos(Pos);
            entity.SetPosAndQRotFromNetwork(Pos, Rot, 3);
            // The server passes a client's moves on to the other clients.
            if (ConnectionManager.Instance.IsServer) ConnectionManager.Instance.SendPackage(this, false, -1, Sender.entityId);
        }
    }

    public override int GetLength() { return 45 + 2 * ClassName.Length + State.Length; }
}

// A player takes or leaves a seat (slot -1): a client tells the server, the server tells the others.
public sealed class NetPackageEntityAttach : NetPackage
{
    public int PlayerId, VehicleId, Slot;

    internal static void Tell(EntityPlayer _player, EntityVehicle _vehicle, int _slot)
    {
        ConnectionManager net = ConnectionManager.Instance;
        if (net == null || net.IsSinglePlayer || _player.isEntityRemote) return;
        // Whoever drives a vehicle simulates it.
        _vehicle.isEntityRemote = false;
        NetPackageEntityAttach p = NetPackageManager.GetPackage<NetPackageEntityAttach>();
        p.PlayerId = _player.entityId;
        p.VehicleId = _vehicle.entityId;
        p.Slot = _slot;
        if (net.IsServer) net.SendPackage(p);
        else
        {
            if (_slot < 0) _vehicle.isEntityRemote = true;
            net.SendToServer(p);
        }
    }

    public override void read(PooledBinaryReader _reader)
    {
        PlayerId = _reader.ReadInt32();
        VehicleId = _reader.ReadInt32();
        Slot = _reader.ReadInt32();
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(PlayerId);
        _writer.Write(VehicleId);
        _writer.Write(Slot);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        EntityPlayer player = _world.GetEntity(PlayerId) as EntityPlayer;
        EntityVehicle vehicle = _world.GetEntity(VehicleId) as EntityVehicle;
        if (player == null || vehicle == null || !ValidEntityIdForSender(PlayerId)) return;
        if (Slot >= 0)
        {
            vehicle.attached[Slot] = player;
            player.AttachedToEntity = vehicle;
            vehicle.isEntityRemote = true;
        }
        else
        {
            int slot = vehicle.FindAttachSlot(player);
            if (slot >= 0) vehicle.attached[slot] = null;
            player.AttachedToEntity = null;
            vehicle.isEntityRemote = !ConnectionManager.Instance.IsServer;
        }
        if (ConnectionManager.Instance.IsServer) ConnectionManager.Instance.SendPackage(this, false, -1, PlayerId);
    }

    public override int GetLength() { return 12; }
}
