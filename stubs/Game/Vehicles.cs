// Stand-in for the game's vehicles, written from the mod's callers: a vehicle is built from its entity class's
// placeholder model, drives plainly on a flat ground, carries a bag, seats players and saves its state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EntityClass
{
    public static Dictionary<int, EntityClass> list = new Dictionary<int, EntityClass>();
    public string entityClassName;
    public DynamicProperties Properties = new DynamicProperties();
    public Type classType;
    // The folder "#@modfolder:" stands for in this class's properties.
    public string modFolder;

    // A stable id for a class name (saves keep names, the id is only looked up).
    public static int FromString(string _name)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in _name) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public partial class VehicleEngine
{
    public bool isRunning;
    public bool soundsPlaying;

    /// <summary>
    /// Only clears the flag: this stub plays no engine sound for it to stop.
    /// </summary>
    public void stopEngineSounds() { soundsPlaying = false; }
}

public partial class Vehicle
{
    public EntityVehicle entity;
    public DynamicProperties Properties;
    public ItemValue itemValue;
    public PlatformUserIdentifierAbs OwnerId { get; set; }
    public List<PlatformUserIdentifierAbs> AllowedUsers { get; } = new List<PlatformUserIdentifierAbs>();
    public float MotorTorqueForward;
    public float MotorTorqueBackward;
    public float MotorTorqueTurboForward;
    public float MotorTorqueTurboBackward;
    public float VelocityMaxForward;
    public float VelocityMaxBackward;
    public float VelocityMaxTurboForward;
    public float VelocityMaxTurboBackward;
    public float steerAngleMax;
    public float CurrentForwardVelocity;
    public float CurrentMotorTorquePercent;
    public float Fuel, FuelMax, Health, HealthMax;

    public Vehicle(EntityVehicle _entity, DynamicProperties _properties)
    {
        entity = _entity;
        Properties = _properties;
        float[] torque = Floats("MotorTorque", 4, 0f);
        MotorTorqueForward = torque[0]; MotorTorqueBackward = torque[1];
        MotorTorqueTurboForward = torque[2]; MotorTorqueTurboBackward = torque[3];
        float[] speed = Floats("VelocityMax", 4, 0f);
        VelocityMaxForward = speed[0]; VelocityMaxBackward = speed[1];
        VelocityMaxTurboForward = speed[2]; VelocityMaxTurboBackward = speed[3];
        steerAngleMax = Floats("SteerAngleMax", 1, 0f)[0];
        FuelMax = Floats("FuelMax", 1, 0f)[0];
        HealthMax = Floats("HealthMax", 1, 1000f)[0];
        Fuel = Floats("FuelStart", 1, 0f)[0];
        Health = HealthMax;
        string item = _properties.GetString("Item");
        itemValue = item.Length > 0 ? ItemClass.GetItem(item, false) : ItemValue.None.Clone();
    }

    internal float[] Floats(string _name, int _count, float _default)
    {
        float[] values = new float[_count];
        string[] parts = Properties.GetString(_name).Split(',');
        for (int i = 0; i < _count; i++)
        {
            values[i] = i < parts.Length && float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : _default;
        }
        return values;
    }

    public float GetFuelPercent() { return FuelMax > 0f ? Fuel / FuelMax : 0f; }
    public float GetHealthPercent() { return HealthMax > 0f ? Health / HealthMax : 0f; }
    public float GetFuelLevel() { return Fuel; }
    public float GetMaxFuelLevel() { return FuelMax; }
    public void AddFuel(float _amount) { Fuel = Mathf.Clamp(Fuel + _amount, 0f, FuelMax); }
    public bool HasEnginePart() { return FuelMax > 0f; }

    // The game paints a vehicle with its colours.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColors() { }

    // The player installs an item modification on the vehicle, or takes them all off (null); the game repaints it.
    public void Modify(ItemValue _mod)
    {
        var mods = new List<ItemValue>(itemValue.Modifications);
        if (_mod == null) mods.Clear();
        else mods.Add(_mod);
        itemValue.Modifications = mods.ToArray();
        // SetColors has an empty body in this stub, so nothing is repainted and only the item's
        // modification list changes here.
        SetColors();
    }

    // The IK targets of a seat: the model's nodes named "IK_<seat>_<name>".
    public List<IKController.Target> GetIKTargets(int _slot)
    {
        var targets = new List<IKController.Target>();
        if (entity.ModelTransform == null) return targets;
        foreach (Transform t in entity.ModelTransform.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.StartsWith("IK_" + _slot + "_", StringComparison.Ordinal)) targets.Add(new IKController.Target { transform = t });
        }
        return targets;
    }
}

public partial class EntityVehicle : EntityAlive
{
    public static float cameraDistScale = 1f;
    public Rigidbody vehicleRB;
    public Vehicle vehicle;
    public Wheel[] wheels = new Wheel[0];
    public Motor[] motors = new Motor[0];
    public MovementInput movementInput = new MovementInput();
    public Transform PhysicsTransform { get; private set; }
    public Transform ModelTransform { get; private set; }
    public bool RBActive { get; set; } = true;
    public float velocityMax;
    public float wheelBrakes;
    public float brakeTorque;
    public float motorTorque;
    public float wheelMotor;
    public float RBNoDriverGndTime;
    public float RBNoDriverSleepTime;
    public bool IsEngineRunning { get; set; }
    public bool IsHeadlightOn { get; set; }
    public bool IsLockedFlag;
    internal readonly Entity[] attached = new Entity[2];
    private float wheelBase = 3f;

    public partial class Wheel
    {
        public WheelCollider wheelC;
        public Transform steerT; // the two front wheels' own (they steer), null on the rest
        public float sideStiffnessBase;
        public float forwardStiffnessBase;
        public WheelFrictionCurve sideFriction;
        public WheelFrictionCurve forwardFriction;
    }

    public partial class Motor
    {
        public VehicleEngine engine;
    }

    public bool HasDriver { get { return attached[0] != null; } }
    public Entity AttachedMainEntity { get { return attached[0]; } }

    public Entity GetFirstAttached()
    {
        foreach (Entity e in attached) if (e != null) return e;
        return null;
    }

    public EntityPlayerLocal GetAttachedPlayerLocal()
    {
        foreach (Entity e in attached) if (e is EntityPlayerLocal p) return p;
        return null;
    }

    public int FindAttachSlot(Entity _entity) { return Array.IndexOf(attached, _entity); }

    public Vehicle GetVehicle() { return vehicle; }

    // Builds the vehicle from its class: the model's "Physics" node becomes the rigid body, apart from the
    // entity as in the game, and "Model" stays under the entity.
    internal void Build(EntityClass _class)
    {
        vehicle = new Vehicle(this, GameData.VehicleProperties(_class.entityClassName));
        GameObject prefab = ModAssets.LoadPrefab(_class.Properties.GetString("Prefab"), _class.modFolder);
        GameObject root = prefab == null ? new GameObject(_class.entityClassName) : UnityEngine.Object.Instantiate(prefab);
        root.transform.SetParent(transform, false);
        Transform physics = root.transform.Find("Physics");
        if (physics == null)
        {
            physics = new GameObject("Physics").transform;
            physics.SetParent(root.transform, false);
        }
        physics.SetParent(null, true);
        PhysicsTransform = physics;
        ModelTransform = root.transform.Find("Model") ?? root.transform;
        vehicleRB = physics.gameObject.AddComponent<Rigidbody>();
        vehicleRB.mass = vehicle.Floats("Mass", 1, 1500f)[0];
        vehicleRB.interpolation = RigidbodyInterpolation.Interpolate;
        var list = new List<Wheel>();
        foreach (WheelCollider collider in physics.GetComponentsInChildren<WheelCollider>(true))
        {
            list.Add(new Wheel { wheelC = collider, steerT = list.Count < 2 ? collider.transform : null, sideFriction = collider.sidewaysFriction, forwardFriction = collider.forwardFriction, sideStiffnessBase = collider.sidewaysFriction.stiffness, forwardStiffnessBase = collider.forwardFriction.stiffness });
        }
        wheels = list.ToArray();
        if (wheels.Length >= 3)
        {
            wheelBase = Mathf.Max(1f, wheels[0].wheelC.transform.localPosition.z - wheels[wheels.Length - 1].wheelC.transform.localPosition.z);
        }
        motors = vehicle.HasEnginePart() ? new[] { new Motor { engine = new VehicleEngine() } } : new Motor[0];
        bag = new Bag((int)vehicle.Floats("StorageSlots", 1, 0f)[0]);
        bag.OnChanged = SetBagModified;
    }

    public override void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        base.SetPosition(_pos, _bUpdatePhysics);
        if (_bUpdatePhysics && PhysicsTransform != null) PhysicsTransform.position = _pos - Origin.position;
    }

    internal override void TurnTo(Quaternion _rot)
    {
        base.TurnTo(_rot);
        if (PhysicsTransform != null) PhysicsTransform.rotation = _rot;
    }

    // Places the vehicle, its body with it.
    public void Teleport(Vector3 _pos, float _yaw, float _roll = 0f)
    {
        SetPosition(_pos, true);
        SetRotation(new Vector3(0f, _yaw, _roll));
        PhysicsTransform.rotation = qrotation;
        vehicleRB.velocity = Vector3.zero;
        vehicleRB.angularVelocity = Vector3.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void PostInit()
    {
        RBActive = true;
    }

    private void FixedUpdate()
    {
        if (vehicleRB == null || isEntityRemote) return;
        PhysicsFixedUpdate();
    }

    // The game's own driving, plainly: throttle and steer become torque on the driven wheels, and the wheels'
    // torque becomes speed along the body's heading and the steer its yaw (its roll spin is kept); a
    // vehicle without a driver brakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysicsFixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        float throttle = HasDriver ? movementInput.moveForward : 0f;
        bool turbo = movementInput.running;
        bool reverse = throttle < 0f;
        motorTorque = throttle * (reverse ? (turbo ? vehicle.MotorTorqueTurboBackward : vehicle.MotorTorqueBackward)
            : (turbo ? vehicle.MotorTorqueTurboForward : vehicle.MotorTorqueForward));
        velocityMax = reverse ? (turbo ? vehicle.VelocityMaxTurboBackward : vehicle.VelocityMaxBackward)
            : (turbo ? vehicle.VelocityMaxTurboForward : vehicle.VelocityMaxForward);
        wheelMotor = throttle;
        bool braking = !HasDriver || movementInput.jump;
        wheelBrakes = braking ? 1f : 0f;
        brakeTorque = braking ? vehicleRB.mass * 6f : 0f;
        if (!HasDriver)
        {
            RBNoDriverGndTime += dt;
        }
        IsEngineRunning = HasDriver && vehicle.HasEnginePart() && vehicle.Fuel > 0f;
        foreach (Motor motor in motors) motor.engine.isRunning = IsEngineRunning;
        SetWheelsForces();

        if (vehicleRB.isKinematic) return;
        Vector3 forward = PhysicsTransform.forward;
        Vector3 velocity = vehicleRB.velocity;
        float speed = Vector3.Dot(velocity, forward);
        float drive = 0f, brake = 0f, steer = 0f;
        foreach (Wheel wheel in wheels)
        {
            if (!wheel.wheelC.isGrounded) continue;
            drive += wheel.wheelC.motorTorque / Mathf.Max(0.1f, wheel.wheelC.radius);
            brake += wheel.wheelC.brakeTorque / Mathf.Max(0.1f, wheel.wheelC.radius);
        }
        if (wheels.Length > 0) steer = wheels[0].wheelC.steerAngle;
        if (IsEngineRunning || drive == 0f)
        {
            speed += drive / vehicleRB.mass * dt;
        }
        if (velocityMax > 0f) speed = Mathf.Clamp(speed, -velocityMax, velocityMax);
        speed = Mathf.MoveTowards(speed, 0f, (brake / vehicleRB.mass + 0.2f) * dt);
        vehicleRB.velocity = forward * speed + Vector3.up * velocity.y;
        vehicleRB.angularVelocity = forward * Vector3.Dot(vehicleRB.angularVelocity, forward)
            + Vector3.up * (speed * (float)Math.Tan(steer / Mathf.Rad2Deg) / wheelBase);
        vehicle.CurrentForwardVelocity = speed;
        vehicle.CurrentMotorTorquePercent = Mathf.Abs(throttle);
        if (IsEngineRunning) vehicle.Fuel = Mathf.Max(0f, vehicle.Fuel - Mathf.Abs(throttle) * 0.01f * dt);
    }

    // Front wheels steer, the rest drive; every wheel brakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWheelsForces()
    {
        float steer = HasDriver ? movementInput.moveStrafe * vehicle.steerAngleMax : 0f;
        int driven = Mathf.Max(1, wheels.Length - 2);
        for (int i = 0; i < wheels.Length; i++)
        {
            WheelCollider collider = wheels[i].wheelC;
            if (i < 2) collider.steerAngle = steer;
            collider.motorTorque = i >= 2 || wheels.Length < 3 ? motorTorque / driven : 0f;
            collider.brakeTorque = brakeTorque / wheels.Length;
        }
    }

    // The body follows the rigid body, as the game's interpolated update does.
    public override void Update()
    {
        if (PhysicsTransform == null) return;
        position = PhysicsTransform.position + Origin.position;
        qrotation = PhysicsTransform.rotation;
        transform.SetPositionAndRotation(PhysicsTransform.position, PhysicsTransform.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraOffset(EntityPlayerLocal _player)
    {
        float[] offset = vehicle.Floats("CameraOffset", 3, 0f);
        return new Vector3(offset[0], offset[1], offset[2]) * cameraDistScale;
    }

    public void SendSyncData(ushort _syncFlags)
    {
        ushort flags = GetSyncFlagsReplicated(_syncFlags);
        ConnectionManager net = SingletonMonoBehaviour<ConnectionManager>.Instance;
        if (net != null && !net.IsSinglePlayer && flags != 0) net.SendVehicleSync(this, flags);
    }

    // Bag changes are not replicated by the sync (bit 8); fuel (1), health (2) and colour (4) are.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ushort GetSyncFlagsReplicated(ushort syncFlags)
    {
        return (ushort)(syncFlags & ~8);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBagModified()
    {
        SendSyncData(8);
    }

    public bool IsLocked() { return IsLockedFlag; }
    public PlatformUserIdentifierAbs GetOwner() { return vehicle.OwnerId; }

    public bool IsLockedForLocalPlayer(EntityPlayerLocal _player)
    {
        if (!IsLockedFlag || _player == null) return IsLockedFlag;
        return !Equals(vehicle.OwnerId, _player.Identity) && !vehicle.AllowedUsers.Contains(_player.Identity);
    }

    private bool IsOwner(EntityPlayerLocal _player)
    {
        return vehicle.OwnerId == null || Equals(vehicle.OwnerId, _player.Identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        _addCallback(new EntityActivationCommand("drive", "drive", true));
        _addCallback(new EntityActivationCommand("storage", "loot_sack", true));
        _addCallback(new EntityActivationCommand("lock", "lock", true));
        _addCallback(new EntityActivationCommand("unlock", "unlock", true));
        _addCallback(new EntityActivationCommand("take", "hand", true));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
    {
        if (CommandIs(_commandName, "drive")) return !HasDriver && !IsLockedForLocalPlayer(_playerFocusing) && vehicle.HasEnginePart();
        if (CommandIs(_commandName, "storage")) return bag.GetSlots().Length > 0 && !IsLockedForLocalPlayer(_playerFocusing);
        if (CommandIs(_commandName, "lock")) return !IsLockedFlag && IsOwner(_playerFocusing);
        if (CommandIs(_commandName, "unlock")) return IsLockedFlag && IsOwner(_playerFocusing);
        if (CommandIs(_commandName, "take")) return GetFirstAttached() == null && IsOwner(_playerFocusing);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        switch (_command.commandId)
        {
            case "drive":
                _playerFocusing.AttachToEntity(this, 0);
                break;
            case "storage":
                LocalPlayerUI.GetUIForPlayer(_playerFocusing).OpenVehicleStorage(this);
                break;
            case "lock":
            case "unlock":
                IsLockedFlag = _command.commandId == "lock";
                Debug.Log(EntityName + " " + entityId + (IsLockedFlag ? " locked" : " unlocked"));
                break;
            case "take":
                _playerFocusing.bag.AddItem(new ItemStack(vehicle.itemValue.Clone(), 1));
                foreach (ItemStack stack in bag.GetSlots())
                {
                    if (stack != null && !stack.IsEmpty()) _playerFocusing.bag.AddItem(stack.Clone());
                }
                Debug.Log("Player " + _playerFocusing.entityId + " took " + EntityName + " " + entityId);
                world.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned);
                break;
        }
    }

    public override void Write(PooledBinaryWriter _bw, StreamModeWrite _streamMode)
    {
        base.Write(_bw, _streamMode);
        _bw.Write(vehicle.Fuel);
        _bw.Write(vehicle.Health);
        _bw.Write(IsLockedFlag);
        _bw.Write(vehicle.OwnerId == null ? string.Empty : vehicle.OwnerId.CombinedString);
        _bw.Write(vehicle.AllowedUsers.Count);
        foreach (PlatformUserIdentifierAbs user in vehicle.AllowedUsers) _bw.Write(user.CombinedString);
    }

    public override void Read(byte _version, PooledBinaryReader _br, StreamModeRead _streamMode)
    {
        base.Read(_version, _br, _streamMode);
        PhysicsTransform.SetPositionAndRotation(position - Origin.position, qrotation);
        vehicle.Fuel = _br.ReadSingle();
        vehicle.Health = _br.ReadSingle();
        IsLockedFlag = _br.ReadBoolean();
        PlatformUserIdentifierAbs.TryFromCombinedString(_br.ReadString(), out PlatformUserIdentifierAbs owner);
        vehicle.OwnerId = owner;
        vehicle.AllowedUsers.Clear();
        for (int i = _br.ReadInt32(); i > 0; i--)
        {
            if (PlatformUserIdentifierAbs.TryFromCombinedString(_br.ReadString(), out PlatformUserIdentifierAbs user)) vehicle.AllowedUsers.Add(user);
        }
    }

    private void OnDestroy()
    {
        if (PhysicsTransform != null) UnityEngine.Object.Destroy(PhysicsTransform.gameObject);
    }
}

public partial class EntityVJeep : EntityVehicle
{
}
