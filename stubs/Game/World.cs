// Stand-in for the game's world and game manager, written from the mod's callers: the entity list, spawning
// entities from their classes, removing them, and saving and reloading the world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WorldBase
{
}

public partial class World : WorldBase
{
    public NetEntityDistributer entityDistributer = new NetEntityDistributer();
    public readonly SortedDictionary<int, Entity> Entities = new SortedDictionary<int, Entity>();
    public EntityPlayerLocal PrimaryPlayer;
    public int NextEntityId = 1;

    public Entity GetEntity(int _entityId)
    {
        return Entities.TryGetValue(_entityId, out Entity entity) && entity != null ? entity : null;
    }

    public EntityPlayerLocal GetPrimaryPlayer() { return PrimaryPlayer; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntity(int _entityId, EnumRemoveEntityReason _reason)
    {
        Entity entity = GetEntity(_entityId);
        if (entity == null) return;
        entity.IsDespawned = true;
        if (entity is EntityPlayerLocal player) player.Detach();
        else (entity as EntityPlayer)?.Unseat();
        if (entity is EntityVehicle vehicle)
        {
            foreach (Entity rider in vehicle.attached)
            {
                if (rider is EntityPlayerLocal seated) seated.Detach();
                else (rider as EntityPlayer)?.Unseat();
            }
        }
        Entities.Remove(_entityId);
        NetPackageEntity.Removed(entity);
        UnityEngine.Object.Destroy(entity.gameObject);
    }

    // Each entity's extent against the bounds: a vehicle's box colliders with its position, anyone else's body, a
    // box 0.6 m across and 1.8 m tall over its feet.
    public void GetEntitiesInBounds(Type _type, Bounds _bb, List<Entity> _list)
    {
        foreach (Entity entity in Entities.Values)
        {
            if (entity == null || !_type.IsInstanceOfType(entity)) continue;
            var body = new Bounds(entity.position + new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));
            if (entity is EntityVehicle vehicle)
            {
                body = new Bounds(entity.position, Vector3.zero);
                foreach (BoxCollider box in vehicle.PhysicsTransform.GetComponentsInChildren<BoxCollider>(false))
                    for (int i = 0; i < 8; i++)
                        body.Encapsulate(box.transform.TransformPoint(box.center + Vector3.Scale(box.size,
                            new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2) - 0.5f))) + Origin.position);
            }
            if (body.Intersects(_bb))
            {
                _list.Add(entity);
            }
        }
    }

    // The game's entity factory: an entity of a Config class, placed, in the world; `beforeInit` runs
    // before PostInit (a reload reads the saved state there).
    public Entity SpawnEntity(string _className, Vector3 _pos, float _yaw, int _id = -1, Action<Entity> _beforeInit = null)
    {
        if (!EntityClass.list.TryGetValue(EntityClass.FromString(_className), out EntityClass entityClass))
        {
            throw new ArgumentException("no entity class " + _className);
        }
        var go = new GameObject(_className);
        var entity = (Entity)typeof(GameObject).GetMethod("AddComponent", Type.EmptyTypes)
            .MakeGenericMethod(entityClass.classType).Invoke(go, null);
        entity.entityClass = EntityClass.FromString(_className);
        entity.entityId = _id >= 0 ? _id : NextEntityId;
        NextEntityId = Math.Max(NextEntityId, entity.entityId + 1);
        entity.world = this;
        if (entity is EntityVehicle vehicle) vehicle.Build(entityClass);
        if (entity is EntityPlayer player)
        {
            player.Identity = new UserIdentifierLocal("Local_player" + entity.entityId);
            GameManager.Instance.persistentPlayers.Add(player.Identity, entity.entityId);
            (player as EntityPlayerLocal)?.Setup();
        }
        entity.SetPosition(_pos, true);
        entity.SetRotation(new Vector3(0f, _yaw, 0f));
        if (entity is EntityVehicle body) body.PhysicsTransform.rotation = entity.qrotation;
        Entities[entity.entityId] = entity;
        _beforeInit?.Invoke(entity);
        entity.PostInit();
        NetPackageEntity.Spawned(entity);
        return entity;
    }

    private string SaveFile { get { return Path.Combine(GameIO.GetSaveGameDir(), "world.dat"); } }

    // Each entity is saved as its class, its id and its own Write, kept apart so that Read sees the end of its data.
    public void Save()
    {
        using (var w = new BinaryWriter(File.Create(SaveFile)))
        {
            w.Write(NextEntityId);
            var saved = new List<Entity>();
            foreach (Entity entity in Entities.Values) if (entity != null && !(entity is EntityPlayer)) saved.Add(entity);
            w.Write(saved.Count);
            foreach (Entity entity in saved)
            {
                byte[] state = entity.SavedState();
                w.Write(entity.EntityName);
                w.Write(entity.entityId);
                w.Write(state.Length);
                w.Write(state);
            }
            WriteBlocks(w);
        }
        Debug.Log("World saved: " + Entities.Count + " entities.");
    }

    // Unloads every entity but the players and the blocks' models, then reads the save into a new World that
    // becomes the game's (as the game loads a save afresh); the players move over to it.
    public World Reload()
    {
        foreach (Entity entity in new List<Entity>(Entities.Values))
        {
            if (entity != null && !(entity is EntityPlayer)) RemoveEntity(entity.entityId, EnumRemoveEntityReason.Unloaded);
        }
        foreach (Vector3i pos in new List<Vector3i>(models.Keys)) Clear(pos);
        var fresh = new World { PrimaryPlayer = PrimaryPlayer };
        foreach (Entity player in Entities.Values)
        {
            player.world = fresh;
            fresh.Entities[player.entityId] = player;
        }
        GameManager.Instance.World = fresh;
        Engine.Frame();
        using (var r = new BinaryReader(File.OpenRead(SaveFile)))
        {
            fresh.NextEntityId = r.ReadInt32();
            for (int count = r.ReadInt32(); count > 0; count--)
            {
                string className = r.ReadString();
                int id = r.ReadInt32();
                byte[] data = r.ReadBytes(r.ReadInt32());
                fresh.SpawnEntity(className, Vector3.zero, 0f, id, entity => entity.ReadState(data));
            }
            fresh.ReadBlocks(r);
        }
        Debug.Log("World reloaded: " + fresh.Entities.Count + " entities.");
        return fresh;
    }
}

public partial class NetEntityDistributer
{
    public readonly HashSet<int> FullUpdates = new HashSet<int>();

    public void SendFullUpdateNextTick(Entity _e) { FullUpdates.Add(_e.entityId); }
}

public static partial class NetEntityDistributionEntry
{
    // Network positions travel in 1/32 block steps.
    public static Vector3i EncodePos(Vector3 _pos)
    {
        return new Vector3i(Mathf.RoundToInt(_pos.x * 32f), Mathf.RoundToInt(_pos.y * 32f), Mathf.RoundToInt(_pos.z * 32f));
    }
}

public static partial class Origin
{
    public static Vector3 position;
}

public partial class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool IsDedicatedServer;
    public World World;

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _arg = "", string _alertSound = null, object _unknownAlwaysNull = null, bool _showImmediately = false, bool _pinTooltip = false, float _timeout = 0f)
    {
        Debug.Log("TOOLTIP " + _text + (string.IsNullOrEmpty(_arg) ? string.Empty : " " + _arg)
            + (string.IsNullOrEmpty(_alertSound) ? string.Empty : " (sound " + _alertSound + ")"));
    }
}
