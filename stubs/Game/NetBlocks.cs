// Stand-in for the game's block replication, written for the mod's multiplayer paths: the server sends each block it
// sets and each tile entity it marks modified to its clients, and all of them to a client that joins; a client sets
// them in its own world and sends nothing on.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class NetPackageBlock : NetPackage
{
    public Vector3i Pos;
    public BlockValue Value;
    public sbyte Density;
    // A tile entity's own bytes: its update (no block then), or none.
    public byte[] Tile = new byte[0];
    public bool IsTile;

    private static bool Sends { get { ConnectionManager net = ConnectionManager.Instance; return net != null && net.IsServer && !net.IsSinglePlayer; } }

    internal static NetPackageBlock Make(Vector3i _pos, BlockValue _value, sbyte _density)
    {
        NetPackageBlock p = NetPackageManager.GetPackage<NetPackageBlock>();
        (p.Pos, p.Value, p.Density) = (_pos, _value, _density);
        return p;
    }

    internal static NetPackageBlock Make(TileEntity _te)
    {
        NetPackageBlock p = NetPackageManager.GetPackage<NetPackageBlock>();
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        _te.Write(writer);
        writer.Flush();
        (p.Pos, p.Tile, p.IsTile) = (_te.WorldPos, stream.ToArray(), true);
        return p;
    }

    internal static void Set(Vector3i _pos, BlockValue _value, sbyte _density)
    {
        if (Sends) ConnectionManager.Instance.SendPackage(Make(_pos, _value, _density));
    }

    internal static void Modified(TileEntity _te)
    {
        if (Sends && GameManager.Instance.World.GetTileEntity(_te.WorldPos) == _te) ConnectionManager.Instance.SendPackage(Make(_te));
    }

    public override void read(PooledBinaryReader _reader)
    {
        Pos = new Vector3i(_reader.ReadInt32(), _reader.ReadInt32(), _reader.ReadInt32());
        Value = new BlockValue { type = _reader.ReadInt32(), rotation = _reader.ReadByte() };
        Density = _reader.ReadSByte();
        IsTile = _reader.ReadBoolean();
        Tile = _reader.ReadBytes(_reader.ReadInt32());
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(Pos.x); _writer.Write(Pos.y); _writer.Write(Pos.z);
        _writer.Write(Value.type);
        _writer.Write(Value.rotation);
        _writer.Write(Density);
        _writer.Write(IsTile);
        _writer.Write(Tile.Length);
        _writer.Write(Tile);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (ConnectionManager.Instance.IsServer) return;
        if (!IsTile) _world.SetBlockRPC(Pos, Value, Density, -1);
        else _world.GetTileEntity(Pos)?.Read(new BinaryReader(new MemoryStream(Tile)));
    }

    public override int GetLength() { return 23 + Tile.Length; }
}

public partial class World
{
    // A client joins: every block set here, then every tile entity.
    internal void SendBlocks(int _to)
    {
        foreach (KeyValuePair<Vector3i, BlockValue> pair in blocks)
        {
            sbyte density;
            if (pair.Value.ischild || pair.Value.isair) continue;
            if (!densities.TryGetValue(pair.Key, out density)) density = MarchingCubes.DensityTerrain;
            ConnectionManager.Instance.SendPackage(NetPackageBlock.Make(pair.Key, pair.Value, density), false, _to);
        }
        foreach (TileEntity te in tileEntities.Values) ConnectionManager.Instance.SendPackage(NetPackageBlock.Make(te), false, _to);
    }
}
