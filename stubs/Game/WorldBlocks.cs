// Stand-in for the game: the world's blocks on a grid over a flat terrain, water, tile entities,
// block models, trader areas and land claims, and their saving.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class World
{
    public const int HalfSize = 4096, Height = 256, LandClaimRadius = 20;
    // Cells below this height are terrainDirt unless set otherwise.
    public int TerrainHeight = 60;
    private readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    private readonly Dictionary<Vector3i, sbyte> densities = new Dictionary<Vector3i, sbyte>();
    private readonly Dictionary<Vector3i, int> water = new Dictionary<Vector3i, int>();
    private readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();
    private readonly Dictionary<Vector3i, BlockEntityData> models = new Dictionary<Vector3i, BlockEntityData>();
    // Trader areas as (min, max) corners, both inside.
    public readonly List<KeyValuePair<Vector3i, Vector3i>> TraderAreas = new List<KeyValuePair<Vector3i, Vector3i>>();
    public readonly List<KeyValuePair<Vector3i, PlatformUserIdentifierAbs>> LandClaims = new List<KeyValuePair<Vector3i, PlatformUserIdentifierAbs>>();
    private ChunkCluster chunkCache;
    private Collider blocksCollider;

    public ChunkCluster ChunkCache { get { return chunkCache ?? (chunkCache = new ChunkCluster(this)); } }

    public static Vector3i worldToBlockPos(Vector3 _worldPos)
    {
        return new Vector3i((int)Math.Floor(_worldPos.x), (int)Math.Floor(_worldPos.y), (int)Math.Floor(_worldPos.z));
    }

    public BlockValue GetBlock(Vector3i _pos)
    {
        BlockValue bv;
        if (blocks.TryGetValue(_pos, out bv))
        {
            return bv;
        }
        // Any cell never set gives terrainDirt below TerrainHeight inside the bounds, and air
        // elsewhere, in this stub; the game instead reads the block from the loaded chunk's data.
        Block dirt = Block.GetBlockByName("terrainDirt", false);
        return _pos.y < TerrainHeight && GetChunkFromWorldPos(_pos) != null ? new BlockValue { type = dirt.blockID } : BlockValue.Air;
    }

    public void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue)
    {
        Block block = _blockValue.Block;
        SetBlockRPC(_blockPos, _blockValue, block != null && block.shape.IsTerrain() ? MarchingCubes.DensityTerrain : MarchingCubes.DensityAir, -1);
    }

    public void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue, sbyte _density)
    {
        SetBlockRPC(_blockPos, _blockValue, _density, -1);
    }

    // A multi-block fills its child cells; a child or parent set over clears its whole block.
    public void SetBlockRPC(Vector3i _blockPos, BlockValue _blockValue, sbyte _density, int _changedByEntityId)
    {
        Block block = _blockValue.Block;
        if (GetChunkFromWorldPos(_blockPos) == null || block == null)
        {
            return;
        }
        for (int i = 0; i < block.multiBlockPos.Length; i++)
        {
            Vector3i at = _blockPos + block.multiBlockPos.Get(i, block.blockID, _blockValue.rotation);
            BlockValue old = GetBlock(at);
            Clear(old.ischild ? at + old.parent : at);
        }
        _blockValue.parent = Vector3i.zero;
        for (int i = 0; i < block.multiBlockPos.Length; i++)
        {
            Vector3i offset = block.multiBlockPos.Get(i, block.blockID, _blockValue.rotation);
            BlockValue cell = _blockValue;
            cell.parent = -offset;
            blocks[_blockPos + offset] = cell;
        }
        blocks[_blockPos] = _blockValue;
        densities.Remove(_blockPos);
        if (block.shape.IsTerrain() && _density != MarchingCubes.DensityTerrain)
        {
            densities[_blockPos] = _density;
        }
        if (block is BlockCompositeTileEntity)
        {
            TileEntityComposite te = ((BlockCompositeTileEntity)block).NewTileEntity();
            te.localChunkPos = new Vector3i(_blockPos.x & 15, _blockPos.y, _blockPos.z & 15);
            te.WorldPos = _blockPos;
            te.blockValue = _blockValue;
            tileEntities[_blockPos] = te;
        }
        MakeModel(_blockPos, _blockValue);
        NetPackageBlock.Set(_blockPos, _blockValue, _density);
    }

    // Removes the block whose parent is at _pos: its children, tile entity and model.
    private void Clear(Vector3i _pos)
    {
        BlockValue old = GetBlock(_pos);
        Block block = old.Block;
        for (int i = 0; block != null && !old.ischild && i < block.multiBlockPos.Length; i++)
        {
            Vector3i offset = block.multiBlockPos.Get(i, block.blockID, old.rotation);
            BlockValue cell;
            if (blocks.TryGetValue(_pos + offset, out cell) && cell.type == old.type && cell.parent == -offset)
            {
                blocks[_pos + offset] = BlockValue.Air;
            }
        }
        tileEntities.Remove(_pos);
        BlockEntityData model;
        if (models.TryGetValue(_pos, out model))
        {
            models.Remove(_pos);
            UnityEngine.Object.Destroy(model.transform.gameObject);
        }
    }

    // A block with a Model property gets its model at its cell's bottom middle.
    private void MakeModel(Vector3i _pos, BlockValue _blockValue)
    {
        Block block = _blockValue.Block;
        string path;
        if (!block.Properties.Values.TryGetValue("Model", out path) || string.IsNullOrEmpty(path))
        {
            return;
        }
        GameObject prefab = block.ModFolder != null ? ModAssets.Load<GameObject>(path, block.ModFolder) : DataLoader.LoadAsset<GameObject>(path);
        GameObject go = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject(block.GetBlockName());
        go.transform.SetPositionAndRotation(_pos.ToVector3() + new Vector3(0.5f, 0f, 0.5f) - Origin.position, block.shape.GetRotation(_blockValue));
        BlockEntityData data = new BlockEntityData { transform = go.transform, blockValue = _blockValue, pos = _pos };
        models[_pos] = data;
        block.OnBlockEntityTransformAfterActivated(this, _pos, _blockValue, data);
    }

    public BlockEntityData GetBlockEntity(Vector3i _pos)
    {
        BlockEntityData data;
        return models.TryGetValue(_pos, out data) ? data : null;
    }

    public TileEntity GetTileEntity(Vector3i _blockPos)
    {
        TileEntity te;
        return tileEntities.TryGetValue(_blockPos, out te) ? te : null;
    }

    // The chunk's column key inside the world's bounds, null outside.
    public object GetChunkFromWorldPos(Vector3i _blockPos)
    {
        bool inside = Math.Abs(_blockPos.x) < HalfSize && Math.Abs(_blockPos.z) < HalfSize && _blockPos.y >= 0 && _blockPos.y < Height;
        // This stub returns a column key for any position inside fixed bounds; the game instead
        // returns the loaded chunk at that position, or null when none is loaded there.
        return inside ? (object)new Vector2i(_blockPos.x >> 4, _blockPos.z >> 4) : null;
    }

    // The first cell a ray meets that holds a block (not the one it starts in), as a hit on the blocks' own
    // collider; the example host hands it to Physics.RaycastAll.
    public List<RaycastHit> Raycast(Ray _ray, float _maxDistance)
    {
        var hits = new List<RaycastHit>();
        Vector3 o = _ray.origin + Origin.position, d = _ray.direction.normalized;
        int[] cell = { (int)Math.Floor(o.x), (int)Math.Floor(o.y), (int)Math.Floor(o.z) };
        float[] next = new float[3], step = new float[3];
        for (int i = 0; i < 3; i++)
        {
            step[i] = d[i] == 0f ? float.PositiveInfinity : Math.Abs(1f / d[i]);
            next[i] = d[i] == 0f ? float.PositiveInfinity : (cell[i] + (d[i] > 0f ? 1 : 0) - o[i]) / d[i];
        }
        while (true)
        {
            int axis = next[0] <= next[1] && next[0] <= next[2] ? 0 : next[1] <= next[2] ? 1 : 2;
            float t = next[axis];
            if (t > _maxDistance)
            {
                return hits;
            }
            cell[axis] += d[axis] > 0f ? 1 : -1;
            next[axis] += step[axis];
            if (!GetBlock(new Vector3i(cell[0], cell[1], cell[2])).isair)
            {
                Vector3 normal = Vector3.zero;
                normal[axis] = d[axis] > 0f ? -1f : 1f;
                if (blocksCollider == null)
                {
                    blocksCollider = new GameObject("Blocks").AddComponent<Collider>();
                }
                hits.Add(new RaycastHit(blocksCollider, t, _ray.GetPoint(t), normal));
                return hits;
            }
        }
    }

    public void AddTraderArea(Vector3i min, Vector3i max) { TraderAreas.Add(new KeyValuePair<Vector3i, Vector3i>(min, max)); }

    public bool IsWithinTraderArea(Vector3i _worldBlockPos)
    {
        Vector3i p = _worldBlockPos;
        return TraderAreas.Exists(a => p.x >= a.Key.x && p.y >= a.Key.y && p.z >= a.Key.z && p.x <= a.Value.x && p.y <= a.Value.y && p.z <= a.Value.z);
    }

    public void AddLandClaim(Vector3i pos, PlatformUserIdentifierAbs owner) { LandClaims.Add(new KeyValuePair<Vector3i, PlatformUserIdentifierAbs>(pos, owner)); }

    // Other when a claim within its radius (in x and z) belongs to neither that player nor an ally.
    public EnumLandClaimOwner GetLandClaimOwner(Vector3i _worldBlockPos, PersistentPlayerData _lpRelative)
    {
        EnumLandClaimOwner result = EnumLandClaimOwner.None;
        foreach (KeyValuePair<Vector3i, PlatformUserIdentifierAbs> claim in LandClaims)
        {
            if (Math.Abs(claim.Key.x - _worldBlockPos.x) > LandClaimRadius || Math.Abs(claim.Key.z - _worldBlockPos.z) > LandClaimRadius)
            {
                continue;
            }
            EnumLandClaimOwner owner = _lpRelative == null ? EnumLandClaimOwner.Other
                : claim.Value.Equals(_lpRelative.PrimaryId) ? EnumLandClaimOwner.Self
                : _lpRelative.IsAlly(claim.Value) ? EnumLandClaimOwner.Ally : EnumLandClaimOwner.Other;
            result = owner > result ? owner : result;
        }
        return result;
    }

    public bool CanPlaceBlockAt(Vector3i _blockPos, PersistentPlayerData _lpRelative, bool _traderAllowed)
    {
        return GetChunkFromWorldPos(_blockPos) != null && (_traderAllowed || !IsWithinTraderArea(_blockPos))
            && GetLandClaimOwner(_blockPos, _lpRelative) != EnumLandClaimOwner.Other;
    }

    // How far a decoration on the terrain below sinks: 0 on full ground, down to -1 on an empty
    // terrain cell (its density from SetBlockRPC).
    public float GetDecorationOffsetY(Vector3i _blockPos)
    {
        Vector3i below = _blockPos - Vector3i.up;
        Block ground = GetBlock(below).Block;
        sbyte density;
        if (ground == null || !ground.shape.IsTerrain() || !densities.TryGetValue(below, out density))
        {
            return 0f;
        }
        return Math.Min(1f, Math.Max(0f, -density / 128f)) - 1f;
    }

    public WaterValue GetWater(Vector3i _pos)
    {
        int mass;
        return new WaterValue(water.TryGetValue(_pos, out mass) ? mass : 0);
    }

    public void SetWater(Vector3i _pos, int _mass)
    {
        if (_mass > 0)
        {
            water[_pos] = _mass;
        }
        else
        {
            water.Remove(_pos);
        }
    }

    // Blocks (by name), densities, water, tile entities, trader areas and claims.
    internal void WriteBlocks(BinaryWriter w)
    {
        w.Write(TerrainHeight);
        w.Write(blocks.Count);
        foreach (KeyValuePair<Vector3i, BlockValue> pair in blocks)
        {
            WritePos(w, pair.Key);
            w.Write(pair.Value.Block.GetBlockName());
            w.Write(pair.Value.rotation);
            w.Write(pair.Value.damage);
            WritePos(w, pair.Value.parent);
        }
        w.Write(densities.Count);
        foreach (KeyValuePair<Vector3i, sbyte> pair in densities)
        {
            WritePos(w, pair.Key);
            w.Write(pair.Value);
        }
        w.Write(water.Count);
        foreach (KeyValuePair<Vector3i, int> pair in water)
        {
            WritePos(w, pair.Key);
            w.Write(pair.Value);
        }
        w.Write(tileEntities.Count);
        foreach (KeyValuePair<Vector3i, TileEntity> pair in tileEntities)
        {
            WritePos(w, pair.Key);
            pair.Value.Write(w);
        }
        w.Write(TraderAreas.Count);
        TraderAreas.ForEach(a => { WritePos(w, a.Key); WritePos(w, a.Value); });
        w.Write(LandClaims.Count);
        LandClaims.ForEach(c => { WritePos(w, c.Key); w.Write(c.Value.CombinedString); });
    }

    // Into the fresh world a reload makes.
    internal void ReadBlocks(BinaryReader r)
    {
        TerrainHeight = r.ReadInt32();
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            Vector3i pos = ReadPos(r);
            Block block = Block.GetBlockByName(r.ReadString(), false);
            BlockValue bv = new BlockValue { type = block != null ? block.blockID : 0, rotation = r.ReadByte(), damage = r.ReadInt32(), parent = ReadPos(r) };
            blocks[pos] = block != null ? bv : BlockValue.Air;
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            densities[ReadPos(r)] = r.ReadSByte();
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            water[ReadPos(r)] = r.ReadInt32();
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            Vector3i pos = ReadPos(r);
            TileEntityComposite te = ((BlockCompositeTileEntity)GetBlock(pos).Block).NewTileEntity();
            te.Read(r);
            te.WorldPos = pos;
            tileEntities[pos] = te;
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            AddTraderArea(ReadPos(r), ReadPos(r));
        }
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            Vector3i pos = ReadPos(r);
            PlatformUserIdentifierAbs owner;
            if (PlatformUserIdentifierAbs.TryFromCombinedString(r.ReadString(), out owner))
            {
                AddLandClaim(pos, owner);
            }
        }
        foreach (KeyValuePair<Vector3i, BlockValue> pair in new List<KeyValuePair<Vector3i, BlockValue>>(blocks))
        {
            if (!pair.Value.ischild && !pair.Value.isair)
            {
                MakeModel(pair.Key, pair.Value);
            }
        }
    }

    private static void WritePos(BinaryWriter w, Vector3i p)
    {
        w.Write(p.x);
        w.Write(p.y);
        w.Write(p.z);
    }

    private static Vector3i ReadPos(BinaryReader r) { return new Vector3i(r.ReadInt32(), r.ReadInt32(), r.ReadInt32()); }
}

// The world's cells as the game's water code reads them.
public class ChunkCluster
{
    public readonly World world;

    /// <summary>
    /// This stub's cluster keeps only the world it was made for; the game's cluster holds and
    /// serves the loaded chunks.
    /// </summary>
    public ChunkCluster(World _world) { world = _world; }
}
