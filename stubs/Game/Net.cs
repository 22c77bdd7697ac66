// Stand-in for the game's networking, written from the mod's callers: packages are made by the manager,
// cross as the bytes of their own write/read, and are processed on the receiver with their sender set.
// A single-player game is its own server; the example host may link a host and a client (NetLink).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance { get; set; }
}

// The far end of a connection: the example host's socket link, or none in single player.
public interface INetLink
{
    void Send(int _toEntityId, byte[] _package);
}

public partial class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    public bool IsServer { get; set; } = true;
    public bool IsClient { get; set; }
    public bool IsSinglePlayer { get { return IsServer && Clients.Count == 0; } }
    // On the server: the players of the connected clients. On a client: the server's link.
    public readonly List<ClientInfo> Clients = new List<ClientInfo>();
    public INetLink Link;

    // The mod's packages are printed; the stand-in's own entity traffic is not.
    private static bool Logged(NetPackage _package) { return _package.GetType().Assembly != typeof(NetPackage).Assembly; }

    // Reads a package from its bytes (its type name first, as the base write puts it) and processes it.
    public void Receive(byte[] _bytes, ClientInfo _sender)
    {
        PooledBinaryReader reader = PooledBinaryReader.Over(_bytes);
        NetPackage package = NetPackageManager.Create(reader.ReadString());
        package.read(reader);
        package.Sender = _sender;
        if (Logged(package)) Debug.Log("NET received " + package.GetType().Name + (IsServer ? " from player " + _sender.entityId : " from the server"));
        package.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
    }

    public void SendToServer(NetPackage _package, bool _flush = false)
    {
        byte[] bytes = PooledBinaryWriter.Bytes(_package.write);
        if (Logged(_package)) Debug.Log("NET sent " + _package.GetType().Name + " to the server (" + bytes.Length + " bytes)");
        if (IsServer)
        {
            EntityPlayerLocal local = GameManager.Instance.World.GetPrimaryPlayer();
            Receive(bytes, new ClientInfo { entityId = local == null ? -1 : local.entityId });
        }
        else if (Link != null)
        {
            Link.Send(-1, bytes);
        }
    }

    // To every client, or to the one whose player is _attachedToEntityId, or to all but _allButAttachedToEntityId.
    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1, int _allButAttachedToEntityId = -1, int _entitiesInRangeOfEntity = -1, object _unknownAlwaysNull = null, int _range = 192, bool _onlyClientsNotAttachedToAnEntity = false)
    {
        byte[] bytes = PooledBinaryWriter.Bytes(_package.write);
        foreach (ClientInfo client in Clients)
        {
            if (_attachedToEntityId >= 0 && client.entityId != _attachedToEntityId) continue;
            if (_allButAttachedToEntityId >= 0 && client.entityId == _allButAttachedToEntityId) continue;
            if (Logged(_package)) Debug.Log("NET sent " + _package.GetType().Name + " to player " + client.entityId + " (" + bytes.Length + " bytes)");
            Link?.Send(client.entityId, bytes);
        }
    }

    // The game's vehicle sync: the flags that replicate.
    internal void SendVehicleSync(EntityVehicle _vehicle, ushort _flags)
    {
        Debug.Log("NET vehicle sync " + _vehicle.entityId + " flags " + _flags);
    }
}

public partial class ClientInfo
{
    public int entityId;
}

public abstract partial class NetPackage
{
    public ClientInfo Sender { get; set; }
    public virtual bool ReliableDelivery { get { return true; } }
    public abstract void read(PooledBinaryReader _reader);

    // The package's type travels first, so the receiver makes the right one.
    public virtual void write(PooledBinaryWriter _writer) { _writer.Write(GetType().AssemblyQualifiedName); }

    public abstract void ProcessPackage(World _world, GameManager _callbacks);
    public abstract int GetLength();

    // On the server a client may only speak for its own player (or, when allowed, what that player rides).
    protected bool ValidEntityIdForSender(int _entityId, bool _allowAttachedToEntity = false)
    {
        if (Sender == null || !ConnectionManager.Instance.IsServer) return true;
        if (Sender.entityId == _entityId) return true;
        Entity player = GameManager.Instance.World.GetEntity(Sender.entityId);
        return _allowAttachedToEntity && player != null && player.AttachedToEntity != null && player.AttachedToEntity.entityId == _entityId;
    }
}

public static partial class NetPackageManager
{
    public static T GetPackage<T>() where T : NetPackage
    {
        return Activator.CreateInstance<T>();
    }

    internal static NetPackage Create(string _typeName)
    {
        return (NetPackage)Activator.CreateInstance(Type.GetType(_typeName, true));
    }
}

public partial class NetPackageWaterSet : NetPackage
{
    public readonly List<KeyValuePair<Vector3i, WaterValue>> Changes = new List<KeyValuePair<Vector3i, WaterValue>>();

    public void AddChange(Vector3i _worldPos, WaterValue _waterValue) { Changes.Add(new KeyValuePair<Vector3i, WaterValue>(_worldPos, _waterValue)); }

    public override void read(PooledBinaryReader _reader)
    {
        Changes.Clear();
        for (int count = _reader.ReadInt32(); count > 0; count--)
        {
            AddChange(new Vector3i(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32()), new WaterValue(_reader.ReadInt32()));
        }
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(Changes.Count);
        foreach (KeyValuePair<Vector3i, WaterValue> change in Changes)
        {
            _writer.Write(change.Key.x); _writer.Write(change.Key.y); _writer.Write(change.Key.z); _writer.Write(change.Value.GetMass());
        }
    }

    public override void ProcessPackage(World _world, GameManager _callbacks) { _callbacks.SetWaterRPC(this); }

    public override int GetLength() { return 4 + 16 * Changes.Count; }
}

// A reader whose stream can be swapped, as the game's pooled readers are.
public partial class PooledBinaryReader : BinaryReader
{
    private BinaryReader inner = new BinaryReader(new MemoryStream());

    public PooledBinaryReader() : base(new MemoryStream()) { }

    // A reader over the bytes.
    internal static PooledBinaryReader Over(byte[] _bytes)
    {
        PooledBinaryReader reader = MemoryPools.poolBinaryReader.AllocSync(true);
        reader.SetBaseStream(new MemoryStream(_bytes));
        return reader;
    }

    public void SetBaseStream(Stream _stream) { inner = new BinaryReader(_stream, System.Text.Encoding.UTF8, true); }
    public override Stream BaseStream { get { return inner.BaseStream; } }
    public override byte ReadByte() { return inner.ReadByte(); }
    public override sbyte ReadSByte() { return inner.ReadSByte(); }
    public override bool ReadBoolean() { return inner.ReadBoolean(); }
    public override ushort ReadUInt16() { return inner.ReadUInt16(); }
    public override int ReadInt32() { return inner.ReadInt32(); }
    public override long ReadInt64() { return inner.ReadInt64(); }
    public override float ReadSingle() { return inner.ReadSingle(); }
    public override string ReadString() { return inner.ReadString(); }
    public override byte[] ReadBytes(int count) { return inner.ReadBytes(count); }
}

public partial class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter() : base(new MemoryStream()) { }
    public void SetBaseStream(Stream _stream) { OutStream = _stream; }

    // The bytes that _write puts out.
    internal static byte[] Bytes(Action<PooledBinaryWriter> _write)
    {
        var stream = new MemoryStream();
        PooledBinaryWriter writer = MemoryPools.poolBinaryWriter.AllocSync(true);
        writer.SetBaseStream(stream);
        _write(writer);
        writer.Flush();
        return stream.ToArray();
    }
}

public static partial class MemoryPools
{
    public static Pool<PooledBinaryReader> poolBinaryReader = new Pool<PooledBinaryReader>();
    public static Pool<PooledBinaryWriter> poolBinaryWriter = new Pool<PooledBinaryWriter>();

    public partial class Pool<T> where T : new()
    {
        public T AllocSync(bool _bReset) { return new T(); }
    }
}
