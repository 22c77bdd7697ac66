// Stand-in for the game's entities (players and vehicles), written from the mod's callers: plain driving, seats,
// activation commands and saving, no rendering.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Players and vehicles get just enough to be placed, turned, saved, seated and given activation
/// commands. Each entity keeps its pose in world coordinates in `position`, while its transform
/// sits at that pose minus `Origin.position`; network pose setters go through `TurnTo`, which
/// vehicles override. Saved state is the position, then the rotation as Euler angles, with a living
/// entity's bag after it. On reading, item stacks past the bag's slot count are read but dropped.
/// Activation commands are collected from the subclass, reordered, and then marked enabled or
/// disabled one by one. Seating fills a vehicle's `attached` slot and sends the change through
/// `NetPackageEntityAttach`. The local player builds its body, head, camera and UI in `Setup`, and
/// while seated keeps its camera at the vehicle's camera offset.
/// </summary>
public enum StreamModeWrite { Persistency }
public enum StreamModeRead { Persistency }
public enum EnumRemoveEntityReason { Unloaded, Despawned }

public partial class Entity : MonoBehaviour
{
    public int entityId = -1;
    public int entityClass;
    public World world;
    public bool isEntityRemote;
    public Vector3 position;
    public Quaternion qrotation = Quaternion.identity;
    public Vector3i serverPos;
    public Entity AttachedToEntity { get; set; }
    public bool IsDespawned;

    public bool IsDead() { return IsDespawned; }
    public Vector3 GetPosition() { return position; }
    // Vehicles turn by quaternion; other entities by their Euler angles.
    public bool IsQRotationUsed() { return this is EntityVehicle; }
    public string EntityName { get { return EntityClass.list.TryGetValue(entityClass, out EntityClass c) ? c.entityClassName : GetType().Name; } }

    // The pose as the game keeps it: position includes Origin.position, the transform does not.
    public virtual void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        transform.position = _pos - Origin.position;
    }

    public virtual void SetRotation(Vector3 _rot)
    {
        qrotation = Quaternion.Euler(_rot.x, _rot.y, _rot.z);
        transform.rotation = qrotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPosAndQRotFromNetwork(Vector3 _pos, Quaternion _rot, int _steps)
    {
        SetPosition(_pos, true);
        TurnTo(_rot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPosAndRotFromNetwork(Vector3 _pos, Vector3 _rot, int _steps)
    {
        SetPosition(_pos, true);
        TurnTo(Quaternion.Euler(_rot.x, _rot.y, _rot.z));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotFromNetwork(Vector3 _rot, int _steps) { TurnTo(Quaternion.Euler(_rot.x, _rot.y, _rot.z)); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetQRotFromNetwork(Quaternion _rot, int _steps) { TurnTo(_rot); }

    // A turn from the network; a vehicle's body turns with it.
    internal virtual void TurnTo(Quaternion _rot)
    {
        qrotation = _rot;
        transform.rotation = _rot;
    }

    // Runs once the entity is in the world.
    public virtual void PostInit() { }

    public virtual void Update() { }

    public virtual void Write(PooledBinaryWriter _bw, StreamModeWrite _streamMode)
    {
        _bw.Write(position.x); _bw.Write(position.y); _bw.Write(position.z);
        Vector3 euler = qrotation.eulerAngles;
        _bw.Write(euler.x); _bw.Write(euler.y); _bw.Write(euler.z);
    }

    public virtual void Read(byte _version, PooledBinaryReader _br, StreamModeRead _streamMode)
    {
        SetPosition(new Vector3(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle()), true);
        SetRotation(new Vector3(_br.ReadSingle(), _br.ReadSingle(), _br.ReadSingle()));
    }

    // The entity's saved state as bytes (for a save, or a spawn sent to a client), and read back.
    internal byte[] SavedState() { return PooledBinaryWriter.Bytes(w => Write(w, StreamModeWrite.Persistency)); }

    internal void ReadState(byte[] _state) { Read(1, PooledBinaryReader.Over(_state), StreamModeRead.Persistency); }

    public virtual void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback) { }

    public virtual void ReorderActivationCommands(List<EntityActivationCommand> _commands) { }

    public virtual bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing) { return true; }

    public virtual void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing) { }

    // The commands the game lists for a player looking at this entity, each with whether it is allowed.
    public List<EntityActivationCommand> GetActivationCommands(EntityPlayerLocal _player)
    {
        var commands = new List<EntityActivationCommand>();
        InitLocalActivationCommands(commands.Add);
        ReorderActivationCommands(commands);
        foreach (EntityActivationCommand command in commands)
        {
            command.enabled = AllowActivationCommand(command.commandId.AsSpan(), _player);
        }
        return commands;
    }

    public static void MoveActivationCommandAfter(List<EntityActivationCommand> _commands, string _commandId, string _afterCommandId)
    {
        int from = _commands.FindIndex(c => c.commandId == _commandId);
        if (from < 0 || _commands.FindIndex(c => c.commandId == _afterCommandId) < 0) return;
        EntityActivationCommand moved = _commands[from];
        _commands.RemoveAt(from);
        _commands.Insert(_commands.FindIndex(c => c.commandId == _afterCommandId) + 1, moved);
    }

    protected static bool CommandIs(ReadOnlySpan<char> _commandName, string _commandId)
    {
        return _commandName.SequenceEqual(_commandId.AsSpan());
    }
}

public partial class EntityAlive : Entity
{
    public Bag bag;

    public override void Write(PooledBinaryWriter _bw, StreamModeWrite _streamMode)
    {
        base.Write(_bw, _streamMode);
        if (bag == null) _bw.Write(0);
        else bag.Write(_bw);
    }

    public override void Read(byte _version, PooledBinaryReader _br, StreamModeRead _streamMode)
    {
        base.Read(_version, _br, _streamMode);
        int count = _br.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            ItemStack stack = ItemStack.Read(_br);
            if (bag != null && i < bag.GetSlots().Length) bag.SetSlot(i, stack, false);
        }
    }
}

public partial class EntityPlayer : EntityAlive
{
    public Party Party { get; set; } = new Party();
    public PlatformUserIdentifierAbs Identity;

    // The game seats a player in a vehicle's slot; a client tells the server, which seats its copy of the player.
    public void AttachToEntity(EntityVehicle _vehicle, int _slot)
    {
        _vehicle.attached[_slot] = this;
        AttachedToEntity = _vehicle;
        Debug.Log("Player " + entityId + " seated in " + _vehicle.EntityName + " " + _vehicle.entityId + " slot " + _slot);
        NetPackageEntityAttach.Tell(this, _vehicle, _slot);
    }

    internal void Unseat()
    {
        EntityVehicle vehicle = AttachedToEntity as EntityVehicle;
        if (vehicle == null) return;
        int slot = vehicle.FindAttachSlot(this);
        if (slot >= 0) vehicle.attached[slot] = null;
        if (slot == 0) vehicle.movementInput = new MovementInput(); // the driver's input leaves with the driver
        AttachedToEntity = null;
        SetPosition(vehicle.position + vehicle.transform.right * -2f, true);
        Debug.Log("Player " + entityId + " left " + vehicle.EntityName + " " + vehicle.entityId);
        NetPackageEntityAttach.Tell(this, vehicle, -1);
    }
}

public partial class Party
{
    public readonly List<int> MemberIds = new List<int>();

    public bool ContainsMember(int _entityId) { return MemberIds.Contains(_entityId); }
}

// The local player: an entity with a camera, a body model, a backpack and the UI; the example host plays it.
public partial class EntityPlayerLocal : EntityPlayer
{
    public vp_FPCamera vp_FPCamera;
    public Camera playerCamera;
    public EModelBase emodel;
    public GUIWindowManager windowManager;
    public PlayerActionsLocal playerInput;

    internal void Setup()
    {
        bag = new Bag(45);
        // The body is the class's placeholder model (its bones), or a bare one with a head.
        GameObject prefab = ModAssets.LoadPrefab(EntityClass.list[entityClass].Properties.GetString("Prefab"), ModAssets.StandInFolder);
        var body = prefab != null ? UnityEngine.Object.Instantiate(prefab) : new GameObject("PlayerBody");
        body.transform.SetParent(transform, false);
        Transform head = Array.Find(body.GetComponentsInChildren<Transform>(true), t => t.name == "Head");
        if (head == null)
        {
            head = new GameObject("Head").transform;
            head.SetParent(body.transform, false);
            head.localPosition = new Vector3(0f, 1.6f, 0f);
        }
        emodel = new EModelBase { model = body.transform, head = head };
        var eye = new GameObject("Camera");
        eye.tag = "MainCamera";
        eye.transform.SetParent(transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        playerCamera = eye.AddComponent<Camera>();
        vp_FPCamera = eye.AddComponent<vp_FPCamera>();
        windowManager = gameObject.AddComponent<GUIWindowManager>();
        playerInput = new PlayerActionsLocal();
        gameObject.AddComponent<LocalPlayerUI>().Setup(this);
        gameObject.AddComponent<PlayerMoveController>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detach() { Unseat(); }

    // While seated the camera sits at the vehicle's camera offset from its driving position (the vehicle's pivot
    // unless the offset's caller moves it), as the game's camera does each frame.
    public override void Update()
    {
        EntityVehicle vehicle = AttachedToEntity as EntityVehicle;
        if (vehicle == null || vehicle.PhysicsTransform == null) return;
        SetPosition(vehicle.position, false);
        vp_FPCamera.DrivingPosition = vehicle.PhysicsTransform.position;
        Vector3 offset = vehicle.GetCameraOffset(this);
        playerCamera.transform.position = vp_FPCamera.DrivingPosition + vehicle.PhysicsTransform.rotation * offset;
    }
}

public partial class EModelBase
{
    public bool visible = true;
    internal Transform model, head;

    public void SetVisible(bool _bVisible, bool _isKeepColliders)
    {
        visible = _bVisible;
        model.gameObject.SetActive(_bVisible);
    }

    public Transform GetHeadTransform() { return head; }
    public Transform GetModelTransform() { return model; }
}

public partial class vp_FPCamera : MonoBehaviour
{
    public Vector3 DrivingPosition;
}

public partial class IKController : MonoBehaviour
{
    public partial class Target
    {
        public Transform transform;
        public AvatarIKGoal avatarGoal;
    }
}

public partial class MovementInput
{
    public float moveForward;
    public float moveStrafe;
    public bool jump;
    public bool running;
}

public partial class EntityActivationCommand
{
    public string commandId;
    public string icon;
    public bool enabled;

    public EntityActivationCommand(string _commandId, string _icon, bool _enabled)
    {
        commandId = _commandId;
        icon = _icon;
        enabled = _enabled;
    }

    public EntityActivationCommand(string _commandId, string _icon, object _unknownAlwaysNull, object _unknownAlwaysNull2 = null)
        : this(_commandId, _icon, true)
    {
    }
}
