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
using UnityEngine;

internal static class Program
{
    private static World world;
    private static EntityPlayerLocal player;

    private static int Main(string[] args)
    {
        string mods = null, script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--mods") mods = args[++i];
            else if (args[i] == "--save") GameIO.SaveDir = args[++i];
            else script = args[i];
        }
        Start(mods ?? FindMods());
        TextReader input = script == null ? Console.In : File.OpenText(script);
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

    private static void Start(string modsFolder)
    {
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
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
                }
            }
        }
        foreach (Mod mod in mods) GameData.LoadConfig(Path.Combine(mod.Path, "Config"), mod.Path);
        Physics.GroundHeight = p => world.TerrainHeight;
        player = (EntityPlayerLocal)world.SpawnEntity("playerLocal", new Vector3(0f, world.TerrainHeight, 0f), 0f);
        world.PrimaryPlayer = player;
    }

    private static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    private static Entity E(string id) { return world.GetEntity(int.Parse(id)) ?? throw new ArgumentException("no entity " + id); }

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
                world.Reload();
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
            Console.WriteLine("  " + part + (found == null ? " missing" : (found.gameObject.activeSelf ? " shown" : " hidden") + " at " + found.position));
            if (found != null) PrintPart(found);
        }
    }
}
