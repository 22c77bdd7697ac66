// The example host: does the game's part for the mod on the stand-in (stubs/). It loads every mod folder the way
// the game does (DLL, IModApi.InitMod, Config), then a person plays the player by typing commands on stdin, or
// from a file named on the command line. Every line the game logs is printed as it happens.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;

internal static partial class Program
{
    private static World world;
    private static EntityPlayerLocal player;
    // The block the player last looked at, and its menu as it was shown then.
    private static Vector3i lookAt;
    private static BlockActivationCommand[] menu;

    private static int Main(string[] args)
    {
        string mods = null, script = null, save = GameIO.SaveDir;
        bool multiplayer = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--mods") mods = args[++i];
            else if (args[i] == "--save") save = args[++i];
            else if (args[i] == "--mp") multiplayer = true;
            else script = args[i];
        }
        TextReader input = script == null ? Console.In : File.OpenText(script);
        if (multiplayer) return Multiplayer(mods ?? FindMods(), save, input);
        Start(mods ?? FindMods(), save);
        SpawnPlayer(-1);
        for (string line; (line = input.ReadLine()) != null;)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            try
            {
                Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
            }
            catch (Exception e)
            {
                Console.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e).Message);
            }
        }
        return 0;
    }

    // The Mods folder beside the working directory or above the host.
    private static string FindMods()
    {
        foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                if (Directory.Exists(Path.Combine(dir.FullName, "Mods"))) return Path.Combine(dir.FullName, "Mods");
            }
        }
        throw new DirectoryNotFoundException("no Mods folder; give one with --mods");
    }

    private static void Start(string modsFolder, string save)
    {
        // Each run is a new world: its save folder starts empty.
        if (Directory.Exists(save)) Directory.Delete(save, true);
        GameIO.SaveDir = save;
        GameManager.Instance = new GameObject("GameManager").AddComponent<GameManager>();
        GameManager.Instance.World = world = new World();
        ConnectionManager.Instance = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        GameData.LoadConfig(Path.Combine(ModAssets.StandInFolder, "Config"), ModAssets.StandInFolder);
        var mods = new List<Mod>();
        foreach (string folder in Directory.GetDirectories(modsFolder).OrderBy(f => f))
        {
            if (!File.Exists(Path.Combine(folder, "ModInfo.xml"))) continue;
            var mod = new Mod { Path = Path.GetFullPath(folder), Name = Path.GetFileName(folder) };
            ModManager.Add(mod);
            mods.Add(mod);
            Console.WriteLine("Loading mod " + mod.Name);
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                // Into this host's own load context: a multiplayer host and client each have theirs.
                Assembly assembly = AssemblyLoadContext.GetLoadContext(typeof(Program).Assembly).LoadFromAssemblyPath(Path.GetFullPath(dll));
                foreach (Type type in assembly.GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
                }
            }
        }
        foreach (Mod mod in mods) GameData.LoadConfig(Path.Combine(mod.Path, "Config"), mod.Path);
        Physics.GroundHeight = p => world.TerrainHeight;
        Physics.WorldRaycast = (ray, range) => world.Raycast(ray, range);
    }

    private static void SpawnPlayer(int id)
    {
        player = (EntityPlayerLocal)world.SpawnEntity("playerLocal", new Vector3(0f, world.TerrainHeight, 0f), 0f, id);
        world.PrimaryPlayer = player;
    }

    private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    private static Entity E(string id) { return world.GetEntity(int.Parse(id)) ?? throw new ArgumentException("no entity " + id); }

    private static Vector3i Cell(string[] a, int i) { return new Vector3i(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2])); }

    private static PlatformUserIdentifierAbs Id(string playerId) { return ((EntityPlayer)E(playerId)).Identity; }

    private static EntityVehicle Driven()
    {
        return player.AttachedToEntity as EntityVehicle ?? throw new InvalidOperationException("the player is not seated");
    }

    private static void Run(string[] a)
    {
        switch (a[0])
        {
            case "spawn": // spawn <class> <x> <y> <z> [yaw]
                Entity spawned = world.SpawnEntity(a[1], new Vector3(F(a[2]), F(a[3]), F(a[4])), a.Length > 5 ? F(a[5]) : 0f);
                if (spawned is EntityVehicle owned) owned.vehicle.OwnerId = player.Identity;
                Console.WriteLine("spawned " + a[1] + " " + spawned.entityId);
                break;
            case "player": // player <x> <y> <z>
                player.SetPosition(new Vector3(F(a[1]), F(a[2]), F(a[3])), true);
                break;
            case "move": // move <id> <x> <y> <z> [yaw] [roll]
                ((EntityVehicle)E(a[1])).Teleport(new Vector3(F(a[2]), F(a[3]), F(a[4])), a.Length > 5 ? F(a[5]) : 0f, a.Length > 6 ? F(a[6]) : 0f);
                break;
            case "frames": // frames <n>
                Engine.Frames(int.Parse(a[1]));
                break;
            case "commands": // commands <id>: the entity's activation commands as the player sees them
                foreach (EntityActivationCommand c in E(a[1]).GetActivationCommands(player))
                {
                    Console.WriteLine("  " + c.commandId + (c.enabled ? string.Empty : " (disabled)"));
                }
                break;
            case "activate": // activate <id> <command>
                Entity target = E(a[1]);
                EntityActivationCommand command = target.GetActivationCommands(player).FirstOrDefault(c => c.commandId == a[2]);
                if (command == null || !command.enabled) Console.WriteLine("not available: " + a[2]);
                else target.OnEntityActivated(command, player);
                break;
            case "exit":
                player.Detach();
                break;
            case "drive": // drive <throttle> <steer> [brake]
                EntityVehicle driven = Driven();
                driven.movementInput.moveForward = F(a[1]);
                driven.movementInput.moveStrafe = a.Length > 2 ? F(a[2]) : 0f;
                driven.movementInput.jump = a.Length > 3 && a[3] == "brake";
                break;
            case "key": // key <KeyCode>: pressed during the next frame
                Input.Press(Enum.Parse<KeyCode>(a[1]));
                break;
            case "hold": // hold <KeyCode> on|off
                Input.Hold(Enum.Parse<KeyCode>(a[1]), a[2] == "on");
                break;
            case "dpad": // dpad down
                InControl.InputManager.ActiveDevice.DPadDown.Press();
                break;
            case "radial": // radial [entry]: opens the seated menu, or picks an entry of the open one
                LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
                if (a.Length == 1) ui.OpenRadial();
                else ui.Radial.Pick(int.Parse(a[1]));
                break;
            case "storage": // storage <id> | storage close
                if (a[1] == "close") LocalPlayerUI.GetUIForPlayer(player).CloseVehicleStorage();
                else LocalPlayerUI.GetUIForPlayer(player).OpenVehicleStorage((EntityVehicle)E(a[1]));
                break;
            case "drop": // drop <storage slot> <backpack slot>: onto the open storage window
                Console.WriteLine(LocalPlayerUI.GetUIForPlayer(player).Storage.DropOnSlot(int.Parse(a[1]), int.Parse(a[2])) ? "dropped" : "refused");
                break;
            case "give": // give <item> <count> [id]: into the player's bag, or an entity's
                Bag bag = a.Length > 3 ? ((EntityAlive)E(a[3])).bag : player.bag;
                Console.WriteLine(bag.AddItem(new ItemStack(ItemClass.GetItem(a[1], false), int.Parse(a[2]))) ? "added" : "not added");
                break;
            case "block": // block <x> <y> <z> [name]: places a block there (air digs), then shows the cell
                Vector3i cell = Cell(a, 1);
                if (a.Length > 4) world.SetBlockRPC(cell, new BlockValue { type = Block.GetBlockByName(a[4], false).blockID });
                Console.WriteLine("block " + cell + ": " + world.GetBlock(cell));
                break;
            case "water": // water <x> <y> <z> [mass]: sets a cell's water mass, then shows it
                Vector3i wet = Cell(a, 1);
                if (a.Length > 4) world.SetWater(wet, int.Parse(a[4]));
                Console.WriteLine("water " + wet + ": " + world.GetWater(wet).GetMass());
                break;
            case "trader": // trader <x1> <y1> <z1> <x2> <y2> <z2>: a trader area between the corners
                world.AddTraderArea(Cell(a, 1), Cell(a, 4));
                break;
            case "claim": // claim <x> <y> <z> <player>: that player's land claim block there
                world.AddLandClaim(Cell(a, 1), new UserIdentifierLocal(a[4]));
                break;
            case "put": // put <id> <slot> <item> <count>: sets a bag slot directly, unnoticed by its owner (as a save restores it)
                ((EntityAlive)E(a[1])).bag.SetSlot(int.Parse(a[2]), new ItemStack(ItemClass.GetItem(a[3], false), int.Parse(a[4])), false);
                break;
            case "fits": // fits <item> <count> <id>: asks an entity's bag if it can take and stack the items, then stacks them on
                Bag into = ((EntityAlive)E(a[3])).bag;
                var stack = new ItemStack(ItemClass.GetItem(a[1], false), int.Parse(a[2]));
                Console.WriteLine("can take " + into.CanTakeItem(stack) + ", can stack " + into.CanStack(stack) + ", stacked " + into.TryStackItem(0, stack));
                break;
            case "sync": // sync <id> <flags>: which of these sync flags the vehicle replicates
                Console.WriteLine("replicates flags " + ((EntityVehicle)E(a[1])).GetSyncFlagsReplicated(ushort.Parse(a[2])));
                break;
            case "camera": // camera <x> <y> <z>: places the player's camera
                player.playerCamera.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3])) - Origin.position;
                break;
            case "scroll": // scroll <scale>: the seated camera's distance scale
                EntityVehicle.cameraDistScale = F(a[1]);
                break;
            case "damage": // damage <id> <points>: takes health off a vehicle
                Vehicle hurt = ((EntityVehicle)E(a[1])).vehicle;
                hurt.Health = Mathf.Max(0f, hurt.Health - F(a[2]));
                break;
            case "install": // install <id> <item>|none: puts an item modification on a vehicle, or takes them all off
                ((EntityVehicle)E(a[1])).vehicle.Modify(a[2] == "none" ? null : ItemClass.GetItem(a[2], false));
                break;
            case "remove": // remove <id>
                world.RemoveEntity(int.Parse(a[1]), EnumRemoveEntityReason.Despawned);
                break;
            case "save":
                world.Save();
                break;
            case "reload":
                world = world.Reload();
                break;
            case "aim": // aim <x> <y> <z>: the player's camera looks at that place
                Transform eye = player.playerCamera.transform;
                eye.rotation = Quaternion.LookRotation(new Vector3(F(a[1]), F(a[2]), F(a[3])) - Origin.position - eye.position);
                break;
            case "press": // press activate|reload|secondary: the player's action during the next frame
                PlayerActionsLocal actions = player.playerInput;
                (a[1] == "activate" ? actions.Activate : a[1] == "reload" ? actions.Reload : a[1] == "secondary" ? actions.Secondary
                    : throw new ArgumentException("no action " + a[1])).Press();
                break;
            case "crate": // crate <x> <y> <z> [<item> <count>|lock <id>|user <id>|open <id> ...]: a writable crate, placed if none
                Vector3i spot = Cell(a, 1);
                if (!(world.GetTileEntity(spot) is TileEntityComposite crate))
                {
                    world.SetBlockRPC(spot, new BlockValue { type = Block.GetBlockByName("cntWoodWritableCrate", false).blockID });
                    crate = (TileEntityComposite)world.GetTileEntity(spot);
                }
                for (int i = 4; i + 1 < a.Length; i += 2)
                {
                    ItemStack[] grid = crate.GetFeature<TEFeatureStorage>().ItemGrid;
                    if (a[i] == "lock") (crate.Owner, crate.GetFeature<TEFeatureLockable>().locked) = (Id(a[i + 1]), true);
                    else if (a[i] == "user") crate.GetFeature<TEFeatureLockable>().users.Add(Id(a[i + 1]));
                    else if (a[i] == "open") LockManager.Instance.Open(crate, int.Parse(a[i + 1]));
                    else grid[Array.FindIndex(grid, stack => stack.IsEmpty())] = new ItemStack(ItemClass.GetItem(a[i], false), int.Parse(a[i + 1]));
                }
                crate.SetModified();
                break;
            case "look": // look <x> <y> <z> [part ...]: the player looks at a block: its text, its menu (kept for pick), crate, parts
                BlockValue bv = world.GetBlock(lookAt = Cell(a, 1));
                if (bv.ischild) bv = world.GetBlock(lookAt += bv.parent);
                Console.WriteLine(bv.Block.GetBlockName() + " at " + lookAt + " rotation " + bv.rotation + ": "
                    + string.Format(bv.Block.GetActivationText(world, bv, 0, lookAt, player), XUiUtils.GetBindingXuiMarkupString(player.playerInput.Activate)));
                menu = bv.Block.GetBlockActivationCommands(bv, lookAt, player);
                foreach (BlockActivationCommand c in menu) Console.WriteLine("  " + c.text + (c.enabled ? string.Empty : " (disabled)"));
                if (world.GetTileEntity(lookAt) is TileEntityComposite box)
                {
                    TEFeatureLockable keyed = box.GetFeature<TEFeatureLockable>();
                    Console.WriteLine("  owner " + (box.Owner?.CombinedString ?? "none") + (keyed.locked ? ", locked" : ", unlocked") + ", users "
                        + (keyed.users.Count == 0 ? "none" : string.Join(" ", keyed.users)) + ", items " + string.Join(", ", box.GetFeature<TEFeatureStorage>().ItemGrid.Where(st => !st.IsEmpty())));
                }
                Transform model = world.GetBlockEntity(lookAt)?.transform;
                foreach (string part in a.Skip(4))
                {
                    Transform found = model?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == part);
                    Console.WriteLine("  " + part + (found == null ? " missing" : " yaw " + found.localEulerAngles.y.ToString("0", CultureInfo.InvariantCulture)));
                }
                break;
            case "pick": // pick <command>: from the menu of the block looked at, as it was shown
                BlockActivationCommand pick = menu?.FirstOrDefault(c => c.text == a[1]);
                BlockValue there = world.GetBlock(lookAt);
                if (pick == null || !pick.enabled) Console.WriteLine("not available: " + a[1]);
                else there.Block.OnBlockActivated(a[1], world, lookAt, there, player);
                break;
            case "owner": // owner <vehicle id> <player id>: the vehicle becomes that player's
                ((EntityVehicle)E(a[1])).vehicle.OwnerId = Id(a[2]);
                break;
            case "state": // state <id>|me
                PrintState(a[1] == "me" ? player : E(a[1]), a.Skip(2).ToArray());
                break;
            default:
                Console.WriteLine("unknown command " + a[0]);
                break;
        }
    }

    // A part's turn and scale, and its renderer's materials (texture, emission, gloss), light and particles.
    private static void PrintPart(Transform t)
    {
        CultureInfo c = CultureInfo.InvariantCulture;
        Console.WriteLine(string.Format(c, "    rot {0}, scale {1}", t.localEulerAngles, t.lossyScale));
        foreach (Renderer r in t.GetComponents<Renderer>())
        {
            foreach (Material m in r.sharedMaterials)
            {
                Console.WriteLine(string.Format(c, "    {0}material {1}: {2}, emission {3}{4}, gloss {5:0.00}", r.enabled ? "" : "hidden ", m.name,
                    m.GetTexture("_MainTex")?.name, m.GetColor("_EmissionColor"), m.IsKeywordEnabled("_EMISSION") ? " _EMISSION" : "", m.GetFloat("_Glossiness")));
            }
        }
        foreach (Light l in t.GetComponents<Light>()) Console.WriteLine(string.Format(c, "    light {0} {1}, intensity {2:0.00}", l.type, l.enabled ? "on" : "off", l.intensity));
        foreach (ParticleSystem p in t.GetComponents<ParticleSystem>())
        {
            Console.WriteLine(string.Format(c, "    particles {0}, rate {1:0.0}, colour {2}", p.isPlaying ? "playing" : "stopped", p.emission.rateOverTime.constant, p.main.startColor.color));
        }
    }

    // An entity's state: place, heading, speed, the mod's own public fields, where the mod lists it, riders, bag,
    // and any named parts asked for.
    private static void PrintState(Entity e, string[] parts)
    {
        Console.WriteLine(e.EntityName + " " + e.entityId + " at " + e.position + " yaw " + e.qrotation.eulerAngles.y.ToString("0.0", CultureInfo.InvariantCulture));
        foreach (FieldInfo field in e.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.DeclaringType.Assembly != typeof(Entity).Assembly))
        {
            Console.WriteLine("  " + field.Name + " = " + field.GetValue(e));
        }
        GameObject controller = GameObject.Find("SelriToSmartFifthController");
        foreach (MonoBehaviour behaviour in controller == null ? new MonoBehaviour[0] : controller.GetComponentsInChildren<MonoBehaviour>(true))
        {
            foreach (FieldInfo field in behaviour.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType.IsArray))
            {
                if (field.GetValue(behaviour) is IList list && list.Contains(e)) Console.WriteLine("  listed in the controller's " + field.Name);
            }
        }
        if (e is EntityVehicle v)
        {
            Console.WriteLine("  speed " + v.vehicleRB.velocity.magnitude.ToString("0.00", CultureInfo.InvariantCulture) + " m/s, kinematic " + v.vehicleRB.isKinematic
                + ", driver " + (v.AttachedMainEntity == null ? "none" : v.AttachedMainEntity.entityId.ToString()));
            Console.WriteLine("  fuel " + v.vehicle.GetFuelLevel().ToString("0.00", CultureInfo.InvariantCulture) + " of " + v.vehicle.GetMaxFuelLevel().ToString("0.00", CultureInfo.InvariantCulture));
            string tanks = Path.Combine(GameIO.GetSaveGameDir(), "SELREFENRoadmasterTanks.txt");
            string level = File.Exists(tanks) ? File.ReadLines(tanks).FirstOrDefault(l => l.StartsWith(e.entityId + ";")) : null;
            if (level != null) Console.WriteLine("  tank level " + level.Substring(level.IndexOf(';') + 1) + " L (SELREFENRoadmasterTanks.txt)");
            float roll = (v.PhysicsTransform.eulerAngles.z + 180f) % 360f - 180f, brake = v.wheels.Select(w => w.wheelC.brakeTorque).DefaultIfEmpty(0f).Max();
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  roll {0:0.00}, wheel brake {1:0}, steer max {2:0.0}", roll, brake, v.vehicle.steerAngleMax));
        }
        if (e is EntityPlayerLocal me)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  camera at {0}, near clip {1:0.00}, driving position {2}, body {3}, distance scale {4:0.00}",
                me.playerCamera.transform.position, me.playerCamera.nearClipPlane, me.vp_FPCamera.DrivingPosition, me.emodel.visible ? "shown" : "hidden", EntityVehicle.cameraDistScale));
        }
        if (e is EntityAlive alive && alive.bag != null)
        {
            var items = alive.bag.GetSlots().Where(s => s != null && !s.IsEmpty()).Select(s => s.itemValue.ItemClass.GetItemName() + " x" + s.count);
            Console.WriteLine("  bag: " + string.Join(", ", items));
        }
        foreach (string part in parts)
        {
            Transform found = e.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == part)
                ?? (e is EntityVehicle body ? body.PhysicsTransform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == part) : null);
            Console.WriteLine("  " + part + (found == null ? " missing" : (found.gameObject.activeSelf ? " shown" : " hidden") + " at " + found.position + Parts(found)));
            if (found != null) PrintPart(found);
        }
    }

    // A part's turn about its own up axis, its light and its collider.
    private static string Parts(Transform t)
    {
        string text = " turned " + t.localEulerAngles.y.ToString("0.0", CultureInfo.InvariantCulture);
        Light light = t.GetComponent<Light>();
        if (light != null) text += ", light " + (light.enabled ? "on " + light.intensity.ToString("0.00", CultureInfo.InvariantCulture) : "off");
        Collider collider = t.GetComponent<Collider>();
        return collider == null ? text : text + ", collider " + (collider.enabled ? "on" : "off");
    }
}
