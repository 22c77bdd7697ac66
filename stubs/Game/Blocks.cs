// Stand-in for the game: block positions and values, blocks and their kinds, water, tile entities
// with storage and locks, player identities, and the game's own built-in blocks and items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Block ids index Block.list, which the static constructor fills with the built-in blocks and
/// items on first use, and which LoadXml then extends from each config's blocks; Register also
/// registers an ItemClassBlock of the same name that places the block, unless the id is 0 or an
/// item that is not a block already holds that name. A composite tile entity holds a storage
/// feature and, unless Lockable is false, a lock feature; Write and Read handle them in one fixed
/// order after the base header, so the two must change together. Player identities compare by their
/// combined string, and TryFromCombinedString parses back only those of the Local platform.
/// </summary>
public enum EnumLandClaimOwner { None, Self, Ally, Other }

public enum EnumDropEvent { Fall }

public struct Vector3i : IEquatable<Vector3i>
{
    public int x;
    public int y;
    public int z;
    public static Vector3i zero = new Vector3i(0, 0, 0);
    public static Vector3i up = new Vector3i(0, 1, 0);

    public Vector3i(int _x, int _y, int _z) { x = _x; y = _y; z = _z; }

    public Vector3 ToVector3() { return new Vector3(x, y, z); }

    public static Vector3i operator +(Vector3i a, Vector3i b) { return new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3i operator -(Vector3i a, Vector3i b) { return new Vector3i(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3i operator -(Vector3i a) { return new Vector3i(-a.x, -a.y, -a.z); }
    public static bool operator ==(Vector3i a, Vector3i b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
    public static bool operator !=(Vector3i a, Vector3i b) { return !(a == b); }
    public bool Equals(Vector3i _other) { return this == _other; }
    public override bool Equals(object _obj) { return _obj is Vector3i && this == (Vector3i)_obj; }
    public override int GetHashCode() { return (x * 73856093) ^ (y * 19349663) ^ (z * 83492791); }
    public override string ToString() { return x + ", " + y + ", " + z; }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int _x, int _y) { x = _x; y = _y; }

    public bool Equals(Vector2i _other) { return x == _other.x && y == _other.y; }
    public override bool Equals(object _obj) { return _obj is Vector2i && Equals((Vector2i)_obj); }
    public override int GetHashCode() { return (x * 73856093) ^ (y * 19349663); }
}

public struct BlockValue
{
    public static BlockValue Air;
    public int type;
    public byte rotation;
    public int damage;
    // For a multi-block's child cell: the offset from this cell to its parent cell.
    public Vector3i parent;

    public bool isair { get { return type == 0; } }
    public bool ischild { get { return parent != Vector3i.zero; } }
    public Block Block { get { return Block.GetForId(type); } }

    public override string ToString() { return Block != null ? Block.GetBlockName() + (ischild ? " (child)" : "") : "block " + type; }
}

public static class MarchingCubes
{
    public static sbyte DensityAir = sbyte.MaxValue;
    public static sbyte DensityTerrain = sbyte.MinValue;
}

public class BlockMaterial
{
    public int FertileLevel;
}

public class BlockShape
{
    // "Terrain", "Solid" (the default) or "Plant" (water flows through it).
    public string Kind = "Solid";

    public Quaternion GetRotation(BlockValue _blockValue) { return Quaternion.Euler(0f, 90f * (_blockValue.rotation & 3), 0f); }

    public bool IsTerrain() { return Kind == "Terrain"; }

    public bool IsSolid() { return Kind != "Plant"; }
}

public class Block
{
    // Index = block id; id 0 is air.
    public static readonly List<Block> list = new List<Block>();
    private static readonly Dictionary<string, Block> nameToBlock = new Dictionary<string, Block>(StringComparer.Ordinal);
    private static bool builtins;
    public int blockID;
    public string blockName;
    public bool isMultiBlock;
    public BlockShape shape = new BlockShape();
    public MultiBlockArray multiBlockPos = new MultiBlockArray(new Vector3i(1, 1, 1));
    public DynamicProperties Properties = new DynamicProperties();
    public BlockMaterial blockMaterial = new BlockMaterial();
    public bool IsTerrainDecoration;
    public int MaxDamage = 100;
    public Dictionary<EnumDropEvent, List<SItemDropProb>> itemsToDrop = new Dictionary<EnumDropEvent, List<SItemDropProb>>();
    // The folder of the mod that defined the block, for its Model path.
    public string ModFolder;

    static Block() { RegisterBuiltins(); }

    public static Block GetBlockByName(string _blockName, bool _caseInsensitive)
    {
        Block block;
        if (_blockName == null)
        {
            return null;
        }
        if (nameToBlock.TryGetValue(_blockName, out block) || !_caseInsensitive)
        {
            return block;
        }
        return list.Find(b => string.Equals(b.blockName, _blockName, StringComparison.OrdinalIgnoreCase));
    }

    internal static Block GetForId(int _id) { return _id >= 0 && _id < list.Count ? list[_id] : null; }

    public string GetBlockName() { return blockName; }

    public string GetLocalizedBlockName() { return Localization.Get(blockName, false); }

    // Every cell the block takes is inside the world and air.
    public virtual bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
        World world = _world as World;
        for (int i = 0; world != null && i < multiBlockPos.Length; i++)
        {
            Vector3i cell = _blockPos + multiBlockPos.Get(i, blockID, _blockValue.rotation);
            if (world.GetChunkFromWorldPos(cell) == null || !world.GetBlock(cell).isair)
            {
                return false;
            }
        }
        return world != null;
    }

    // What a block says and does when a player looks at it; a mod's block class overrides these.
    public virtual string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return GetLocalizedBlockName();
    }

    public virtual BlockActivationCommand[] GetBlockActivationCommands(BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return new BlockActivationCommand[0];
    }

    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        return false;
    }

    // Called when the world has made the block's model (blocks with a Model property).
    public virtual void OnBlockEntityTransformAfterActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
    {
    }

    // Reads the properties this stand-in knows; called once every block of a load is registered.
    protected virtual void Init()
    {
        shape.Kind = Properties.Values.ContainsKey("Shape") ? Properties.GetString("Shape") : shape.Kind;
        blockMaterial.FertileLevel = Properties.GetInt("FertileLevel", blockMaterial.FertileLevel);
        MaxDamage = Properties.GetInt("MaxDamage", MaxDamage);
        IsTerrainDecoration = Properties.GetString("IsTerrainDecoration").ToLowerInvariant() == "true" || IsTerrainDecoration;
        string[] dim = Properties.GetString("MultiBlockDim").Split(',');
        if (dim.Length == 3)
        {
            multiBlockPos = new MultiBlockArray(new Vector3i(int.Parse(dim[0].Trim()), int.Parse(dim[1].Trim()), int.Parse(dim[2].Trim())));
            isMultiBlock = multiBlockPos.Length > 1;
        }
    }

    // Adds a block (or replaces the one of that name, keeping its id) and the item that places it.
    internal static Block Register(Block _block, string _name)
    {
        Block old;
        _block.blockName = _name;
        _block.blockID = nameToBlock.TryGetValue(_name, out old) ? old.blockID : list.Count;
        if (old == null)
        {
            list.Add(_block);
        }
        list[_block.blockID] = _block;
        nameToBlock[_name] = _block;
        ItemClass item = ItemClass.GetItemClass(_name);
        if (_block.blockID != 0 && (item == null || item is ItemClassBlock))
        {
            ItemClassBlock placer = new ItemClassBlock { BlockName = _name, Properties = _block.Properties };
            ItemClass.Register(placer, _name);
        }
        return _block;
    }

    // <blocks><block name="x"><property name="Class" value=".."/>..<drop event="Fall" name="item"
    // count="min,max" prob="1"/></block></blocks>
    internal static void LoadXml(XElement blocksRoot, string _modFolder = null)
    {
        List<Block> loaded = new List<Block>();
        foreach (XElement e in blocksRoot.Elements("block"))
        {
            DynamicProperties props = new DynamicProperties();
            props.Load(e);
            string name = props.GetString("Class");
            Block block = (Block)Activator.CreateInstance(name.Length == 0 ? typeof(Block) : GameData.FindType(name));
            block.Properties = props;
            block.ModFolder = _modFolder;
            foreach (XElement d in e.Elements("drop"))
            {
                string[] count = ((string)d.Attribute("count") ?? "1").Split(',');
                block.AddDrop((EnumDropEvent)Enum.Parse(typeof(EnumDropEvent), (string)d.Attribute("event") ?? "Destroy"),
                    (string)d.Attribute("name"), int.Parse(count[0]), int.Parse(count[count.Length - 1]),
                    float.Parse((string)d.Attribute("prob") ?? "1", System.Globalization.CultureInfo.InvariantCulture));
            }
            loaded.Add(Register(block, (string)e.Attribute("name")));
        }
        loaded.ForEach(b => b.Init());
    }

    internal void AddDrop(EnumDropEvent _event, string _item, int _min, int _max, float _prob)
    {
        if (!itemsToDrop.ContainsKey(_event))
        {
            itemsToDrop[_event] = new List<SItemDropProb>();
        }
        itemsToDrop[_event].Add(new SItemDropProb { name = _item, minCount = _min, maxCount = _max, prob = _prob });
    }

    private static Block Def(Block _block, string _name, params string[] _props)
    {
        foreach (string p in _props)
        {
            _block.Properties.Values[p.Substring(0, p.IndexOf('='))] = p.Substring(p.IndexOf('=') + 1);
        }
        return Register(_block, _name);
    }

    // The game's own blocks and items that the mod names.
    internal static void RegisterBuiltins()
    {
        if (builtins)
        {
            return;
        }
        builtins = true;
        List<Block> all = new List<Block>
        {
            Def(new Block(), "air"),
            Def(new Block(), "terrainDirt", "Shape=Terrain", "FertileLevel=1"),
            Def(new Block(), "terrainStone", "Shape=Terrain", "MaxDamage=1500"),
            Def(new Block(), "plantedCorn3Harvest", "Shape=Plant", "MaxDamage=1"),
            Def(new BlockPlantGrowing(), "plantedCorn1", "Shape=Plant", "MaxDamage=1", "PlantGrowing.Next=plantedCorn3Harvest"),
            Def(new BlockModelTree(), "treePlain", "MaxDamage=500")
        };
        all[all.Count - 1].AddDrop(EnumDropEvent.Fall, "resourceWood", 20, 40, 1f);
        foreach (string metal in new[] { "Wood", "Iron", "Steel" })
        {
            foreach (string kind in new[] { "", "Insecure" })
            {
                string name = "cnt" + metal + "WritableCrate" + kind;
                all.Add(Def(new BlockCompositeTileEntity(), name, "Model=Crates?" + name, "Slots=" + (metal == "Wood" ? 24 : 48)));
            }
        }
        all.ForEach(b => b.Init());
        ItemClass.Register(new ItemClass { Stacknumber = 1000 }, "ammoGasCan").ItemTags = FastTags<TagGroup.Global>.Parse("fuel,gas");
        ItemClass.Register(new ItemClass(), "drinkJarEmpty").ItemTags = FastTags<TagGroup.Global>.Parse("jar");
        ItemClass.Register(new ItemClass(), "drinkJarRiverWater").ItemTags = FastTags<TagGroup.Global>.Parse("jar,water");
        ItemClass.Register(new ItemClass { Stacknumber = 1000 }, "resourceWood").ItemTags = FastTags<TagGroup.Global>.Parse("wood");
        ItemClass.Register(new ItemClassBlock { BlockName = "plantedCorn1", Stacknumber = 64 }, "plantedCornSeed").ItemTags = FastTags<TagGroup.Global>.Parse("seed");
    }

    // The cells of a dim.x*dim.y*dim.z box: centred on the parent in x and z, rising from it in y,
    // turned with the block in 90 degree steps about y.
    public class MultiBlockArray
    {
        public int Length;
        public Vector3i dim;

        public MultiBlockArray(Vector3i _dim)
        {
            dim = _dim;
            Length = dim.x * dim.y * dim.z;
        }

        public Vector3i Get(int _idx, int _blockId, int _rotation)
        {
            int x = _idx % dim.x - dim.x / 2;
            int z = _idx / dim.x % dim.z - dim.z / 2;
            int y = _idx / (dim.x * dim.z);
            for (int r = 0; r < (_rotation & 3); r++)
            {
                int t = x;
                x = z;
                z = -t;
            }
            return new Vector3i(x, y, z);
        }
    }

    public struct SItemDropProb
    {
        public string name;
        public int minCount;
        public int maxCount;
        public float prob;
    }
}

public class BlockPlantGrowing : Block
{
    // The stage this plant grows into; air when it is grown.
    public BlockValue nextPlant;

    protected override void Init()
    {
        base.Init();
        Block next = GetBlockByName(Properties.GetString("PlantGrowing.Next"), false);
        nextPlant = next != null ? new BlockValue { type = next.blockID } : BlockValue.Air;
    }

    // A plant also needs fertile ground under it.
    public override bool CanPlaceBlockAt(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue)
    {
        BlockValue below = _world is World ? ((World)_world).GetBlock(_blockPos - Vector3i.up) : BlockValue.Air;
        return base.CanPlaceBlockAt(_world, _clrIdx, _blockPos, _blockValue) && below.Block != null
            && below.Block.blockMaterial.FertileLevel > 0;
    }
}

public class BlockModelTree : BlockPlantGrowing
{
    // The tree falls: its block goes. What it drops is the caller's business.
    public bool startToFall(WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, int _entityId)
    {
        World world = _world as World;
        if (world == null || world.GetBlock(_blockPos).type != blockID)
        {
            return false;
        }
        world.SetBlockRPC(_blockPos, BlockValue.Air, MarchingCubes.DensityAir, _entityId);
        return true;
    }
}

// A block with a tile entity of features: a crate's storage and lock.
public class BlockCompositeTileEntity : Block
{
    public int Slots = 24;
    public bool Lockable = true;

    protected override void Init()
    {
        base.Init();
        Slots = Properties.GetInt("Slots", Slots);
        Lockable = Properties.GetString("Lockable").ToLowerInvariant() != "false";
    }

    internal TileEntityComposite NewTileEntity() { return new TileEntityComposite(this); }

    private static PlatformUserIdentifierAbs IdOf(EntityAlive _entity)
    {
        GameManager gm = GameManager.Instance;
        PersistentPlayerData data = gm != null && gm.persistentPlayers != null && _entity != null
            ? gm.persistentPlayers.GetPlayerDataFromEntityID(_entity.entityId) : null;
        return data != null ? data.PrimaryId : Platform.PlatformManager.InternalLocalUserIdentifier;
    }

    private static TileEntityComposite At(WorldBase _world, Vector3i _blockPos)
    {
        World world = _world as World ?? (GameManager.Instance != null ? GameManager.Instance.World : null);
        return world != null ? world.GetTileEntity(_blockPos) as TileEntityComposite : null;
    }

    // open, and lock or unlock, each enabled for the owner and the lock's users (open also for
    // anyone while unlocked).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override BlockActivationCommand[] GetBlockActivationCommands(BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        TileEntityComposite te = At(null, _blockPos);
        TEFeatureLockable lockable = te != null ? te.GetFeature<TEFeatureLockable>() : null;
        bool locked = lockable != null && lockable.IsLocked();
        bool allowed = lockable != null && lockable.IsUserAllowed(IdOf(_entityFocusing));
        return new[]
        {
            new BlockActivationCommand("open", "search", te != null && (!locked || allowed), false, null),
            new BlockActivationCommand(locked ? "unlock" : "lock", locked ? "unlock" : "lock", allowed || (!locked && lockable != null && te.Owner == null), false, null)
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        TileEntityComposite te = At(_world, _blockPos);
        int index = Array.FindIndex(GetBlockActivationCommands(_blockValue, _blockPos, _player), c => c.text == _commandName && c.enabled);
        if (te == null || index < 0)
        {
            return false;
        }
        TEFeatureLockable lockable = te.GetFeature<TEFeatureLockable>();
        if (_commandName == "open")
        {
            TEFeatureStorage storage = te.GetFeature<TEFeatureStorage>();
            List<string> items = new List<string>();
            for (int i = 0; i < storage.ItemGrid.Length; i++)
            {
                if (!storage.ItemGrid[i].IsEmpty())
                {
                    items.Add(i + ": " + storage.ItemGrid[i]);
                }
            }
            Debug.Log(blockName + " at " + _blockPos + " opened: " + (items.Count == 0 ? "(empty)" : string.Join(", ", items)));
            return true;
        }
        if (te.Owner == null)
        {
            te.Owner = IdOf(_player);
        }
        lockable.locked = _commandName == "lock";
        te.SetModified();
        Debug.Log(blockName + " at " + _blockPos + (lockable.locked ? " locked" : " unlocked") + " by " + IdOf(_player));
        return true;
    }
}

public class BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;
    public bool highlighted;

    public BlockActivationCommand(string _text, string _icon, bool _enabled, bool _highlighted, object _unknownAlwaysNull)
    {
        text = _text;
        icon = _icon;
        enabled = _enabled;
        highlighted = _highlighted;
    }
}

public class BlockEntityData
{
    public Transform transform;
    public BlockValue blockValue;
    public Vector3i pos;
}

public struct WaterValue
{
    private int mass;

    public WaterValue(int _mass) { mass = Math.Max(0, _mass); }

    public bool HasMass() { return mass > 0; }

    public int GetMass() { return mass; }
}

public static class WaterUtils
{
    public static bool CanWaterFlowThrough(BlockValue _blockValue)
    {
        return _blockValue.isair || _blockValue.Block == null || !_blockValue.Block.shape.IsSolid();
    }
}

public static class CollectWaterUtils
{
    // The water cells of the cube around _pos, nearest first, taken until _maxMass is reached;
    // the world is not changed. Returns the mass to take.
    public static int CollectInCube(ChunkCluster _chunks, int _maxMass, Vector3i _pos, int _range, List<WaterPoint> _points)
    {
        List<Vector3i> cells = new List<Vector3i>();
        int side = 2 * _range + 1;
        for (int i = 0; i < side * side * side; i++)
        {
            cells.Add(new Vector3i(i % side - _range, i / side % side - _range, i / (side * side) - _range));
        }
        cells.Sort((a, b) => (a.x * a.x + a.y * a.y + a.z * a.z).CompareTo(b.x * b.x + b.y * b.y + b.z * b.z));
        int total = 0;
        foreach (Vector3i offset in cells)
        {
            int mass = _chunks.world.GetWater(_pos + offset).GetMass();
            int take = Math.Min(mass, _maxMass - total);
            if (take > 0)
            {
                _points.Add(new WaterPoint { worldPos = _pos + offset, finalMass = mass - take, massToTake = take });
                total += take;
            }
        }
        return total;
    }

    public struct WaterPoint
    {
        public Vector3i worldPos;
        public int finalMass;
        public int massToTake;
    }
}

// A block's data. Its saved form starts with a fixed header: version 19 (ushort, offset 0), the
// chunk position x, y, z (ints, 2, 6, 10) and the change count (long, 14); a composite goes on
// with its version 18 (ushort, 22), its feature bits (int, 24) and the block type (int, 28).
public class TileEntity
{
    public const ushort Version = 19;
    public Vector3i localChunkPos { get; set; }
    public Vector3i WorldPos;
    public BlockValue blockValue;
    public long changes;
    public bool UserAccessing;

    public virtual void read(PooledBinaryReader _br, StreamModeRead _eStreamMode) { Read(_br); }

    public virtual void write(PooledBinaryWriter _bw, StreamModeWrite _eStreamMode) { Write(_bw); }

    internal virtual void Read(BinaryReader _br)
    {
        if (_br.ReadUInt16() != Version)
        {
            throw new InvalidDataException("not a tile entity of version " + Version);
        }
        localChunkPos = new Vector3i(_br.ReadInt32(), _br.ReadInt32(), _br.ReadInt32());
        changes = _br.ReadInt64();
    }

    internal virtual void Write(BinaryWriter _bw)
    {
        _bw.Write(Version);
        _bw.Write(localChunkPos.x);
        _bw.Write(localChunkPos.y);
        _bw.Write(localChunkPos.z);
        _bw.Write(changes);
    }

    public void SetModified()
    {
        changes++;
        NetPackageBlock.Modified(this);
    }

    public bool IsUserAccessing() { return UserAccessing; }
}

public class TileEntityComposite : TileEntity
{
    public const ushort CompositeVersion = 18;
    private readonly List<object> features = new List<object>();
    public PlatformUserIdentifierAbs Owner { get; set; }

    public TileEntityComposite(BlockCompositeTileEntity _block)
    {
        blockValue = new BlockValue { type = _block.blockID };
        features.Add(new TEFeatureStorage(_block.Slots));
        if (_block.Lockable)
        {
            features.Add(new TEFeatureLockable(this));
        }
    }

    public T GetFeature<T>() where T : class { return (T)features.Find(f => f is T); }

    private int Bits { get { return (GetFeature<TEFeatureStorage>() != null ? 1 : 0) | (GetFeature<TEFeatureLockable>() != null ? 2 : 0); } }

    internal override void Write(BinaryWriter _bw)
    {
        base.Write(_bw);
        _bw.Write(CompositeVersion);
        _bw.Write(Bits);
        _bw.Write(blockValue.type);
        _bw.Write(Owner != null ? Owner.CombinedString : string.Empty);
        TEFeatureStorage storage = GetFeature<TEFeatureStorage>();
        _bw.Write(storage.ItemGrid.Length);
        foreach (ItemStack stack in storage.ItemGrid)
        {
            stack.Write(_bw);
        }
        TEFeatureLockable lockable = GetFeature<TEFeatureLockable>();
        if (lockable != null)
        {
            _bw.Write(lockable.locked);
            _bw.Write(lockable.users.Count);
            lockable.users.ForEach(u => _bw.Write(u.CombinedString));
        }
    }

    internal override void Read(BinaryReader _br)
    {
        base.Read(_br);
        if (_br.ReadUInt16() != CompositeVersion || _br.ReadInt32() != Bits)
        {
            throw new InvalidDataException("not a composite tile entity with these features");
        }
        blockValue.type = _br.ReadInt32();
        PlatformUserIdentifierAbs owner;
        Owner = PlatformUserIdentifierAbs.TryFromCombinedString(_br.ReadString(), out owner) ? owner : null;
        ItemStack[] grid = new ItemStack[_br.ReadInt32()];
        for (int i = 0; i < grid.Length; i++)
        {
            grid[i] = ItemStack.Read(_br);
        }
        GetFeature<TEFeatureStorage>().ItemGrid = grid;
        TEFeatureLockable lockable = GetFeature<TEFeatureLockable>();
        if (lockable != null)
        {
            lockable.locked = _br.ReadBoolean();
            lockable.users.Clear();
            for (int n = _br.ReadInt32(); n > 0; n--)
            {
                PlatformUserIdentifierAbs user;
                if (PlatformUserIdentifierAbs.TryFromCombinedString(_br.ReadString(), out user))
                {
                    lockable.users.Add(user);
                }
            }
        }
    }
}

public class TEFeatureStorage
{
    public ItemStack[] ItemGrid;

    public TEFeatureStorage(int _slots)
    {
        ItemGrid = new ItemStack[_slots];
        SetEmpty();
    }

    public void SetEmpty()
    {
        for (int i = 0; i < ItemGrid.Length; i++)
        {
            ItemGrid[i] = ItemStack.Empty.Clone();
        }
    }
}

public class TEFeatureLockable
{
    private readonly TileEntityComposite te;
    public bool locked;
    // Users let in besides the owner.
    public readonly List<PlatformUserIdentifierAbs> users = new List<PlatformUserIdentifierAbs>();

    public TEFeatureLockable(TileEntityComposite _te) { te = _te; }

    public bool IsLocked() { return locked; }

    public bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier)
    {
        return _userIdentifier != null && (_userIdentifier.Equals(te.Owner) || users.Contains(_userIdentifier));
    }

    public List<PlatformUserIdentifierAbs> GetUsers() { return users; }
}

// Who has which tile entity open.
public class LockManager
{
    public static LockManager Instance = new LockManager();
    private readonly Dictionary<TileEntity, int> open = new Dictionary<TileEntity, int>();

    public bool Open(TileEntity _te, int _entityId)
    {
        if (IsLockedServer(_te, _entityId))
        {
            return false;
        }
        open[_te] = _entityId;
        _te.UserAccessing = true;
        return true;
    }

    public bool IsLockedServer(TileEntity _te, int _entityIdThatOpenedIt)
    {
        int by;
        return _te != null && open.TryGetValue(_te, out by) && by != _entityIdThatOpenedIt;
    }
}

public abstract class PlatformUserIdentifierAbs
{
    public abstract string PlatformIdentifierString { get; }
    public abstract string ReadablePlatformUserIdentifier { get; }
    public string CombinedString { get { return PlatformIdentifierString + "_" + ReadablePlatformUserIdentifier; } }

    public static bool TryFromCombinedString(string _combinedString, out PlatformUserIdentifierAbs _userIdentifier)
    {
        int cut = _combinedString != null ? _combinedString.IndexOf('_') : -1;
        _userIdentifier = cut > 0 && cut < _combinedString.Length - 1 && _combinedString.Substring(0, cut) == UserIdentifierLocal.Platform
            ? new UserIdentifierLocal(_combinedString.Substring(cut + 1)) : null;
        return _userIdentifier != null;
    }

    public override bool Equals(object _obj) { return _obj is PlatformUserIdentifierAbs && ((PlatformUserIdentifierAbs)_obj).CombinedString == CombinedString; }
    public override int GetHashCode() { return CombinedString.GetHashCode(); }
    public override string ToString() { return CombinedString; }
}

// A player of this machine, e.g. "Local_player1".
public class UserIdentifierLocal : PlatformUserIdentifierAbs
{
    public const string Platform = "Local";
    private readonly string id;

    // Takes "player1" or "Local_player1".
    public UserIdentifierLocal(string _id) { id = _id.StartsWith(Platform + "_", StringComparison.Ordinal) ? _id.Substring(Platform.Length + 1) : _id; }

    public override string PlatformIdentifierString { get { return Platform; } }
    public override string ReadablePlatformUserIdentifier { get { return id; } }
}

public class PersistentPlayerList
{
    public readonly Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData> Players = new Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData>();

    public PersistentPlayerData Add(PlatformUserIdentifierAbs _id, int _entityId)
    {
        return Players[_id] = new PersistentPlayerData(_id, _entityId);
    }

    public PersistentPlayerData GetPlayerData(PlatformUserIdentifierAbs _userIdentifier)
    {
        PersistentPlayerData data;
        return _userIdentifier != null && Players.TryGetValue(_userIdentifier, out data) ? data : null;
    }

    public PersistentPlayerData GetPlayerDataFromEntityID(int _entityId)
    {
        foreach (PersistentPlayerData data in Players.Values)
        {
            if (data.EntityId == _entityId && _entityId >= 0)
            {
                return data;
            }
        }
        return null;
    }
}

public class PersistentPlayerData
{
    public int EntityId;
    public PlatformUserIdentifierAbs PrimaryId { get; private set; }
    public readonly List<PlatformUserIdentifierAbs> Allies = new List<PlatformUserIdentifierAbs>();

    public PersistentPlayerData(PlatformUserIdentifierAbs _id, int _entityId)
    {
        PrimaryId = _id;
        EntityId = _entityId;
    }

    public bool IsAlly(PlatformUserIdentifierAbs _otherPlayer) { return _otherPlayer != null && Allies.Contains(_otherPlayer); }
}
