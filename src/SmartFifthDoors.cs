/*
 * Makes the back doors of a van trailer swing open while someone has its storage open, and lights
 * the inside. Register builds a Rig per van: it finds the body in the model, reparents each side's
 * door parts under a new hinge transform, and hangs a point light under the roof. The
 * storage-window patches call LocalStorage, which marks the local player's van and, on the host,
 * updates the per-van opener sets directly; a client instead sends OpOpen or OpClose. The host
 * broadcasts OpState only when a van's set turns empty or non-empty, and clients keep those
 * answers in openOnHost. Update steps by Time.deltaTime, easing each hinge toward open or shut and
 * setting the lamp; any exception anywhere turns the whole feature off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    internal static class SmartFifthDoors
    {
        /// <summary>
        /// Build gives up when this node or either door panel is missing, so such a trailer gets no
        /// rig and LocalStorage ignores it.
        /// </summary>
        private const string BodyRootName = "DryVanProductionBody";

        // The hinges sit this far either side of the middle of the back.
        private const float HingeX = 1.38f;
        /// <summary>
        /// Speeds come from these: opening runs at 270/1.4, about 193 degrees a second, and closing
        /// at 270/1.1, about 245.
        /// </summary>
        private const float OpenDegrees = 270f;
        private const float OpenSeconds = 1.4f;
        private const float CloseSeconds = 1.1f;
        private const float CloseDelaySeconds = 3f;

        /// <summary>
        /// OnSide appends the side letter and an underscore, so "van_cam_" plus "L" matches a name
        /// such as "van_cam_L_1" and never a right-side part.
        /// </summary>
        private static readonly string[] SidePrefixes = {
            "van_doorseam_", "van_keeper_", "van_lockrod_",
            "van_cam_", "van_handle_", "van_handlekeep_"
        };

        /// <summary>
        /// Keyed by trailer entity id; Update drops an entry once its van or a hinge is gone.
        /// </summary>
        private static readonly Dictionary<int, Rig> rigs =
            new Dictionary<int, Rig>();
        // Who has a van's storage open: the host's view, and each client's view.
        private static readonly Dictionary<int, HashSet<int>> openers =
            new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Filled only from OpState packages; a van that is not in it counts as closed.
        /// </summary>
        private static readonly HashSet<int> openOnHost = new HashSet<int>();
        /// <summary>
        /// Scratch list so dead rigs are removed after the loop, because removing from a dictionary
        /// while enumerating it throws.
        /// </summary>
        private static readonly List<int> gone = new List<int>();
        /// <summary>
        /// The van whose storage this machine's player has open, or -1; IsOpen checks it first so
        /// local doors move without waiting for the host.
        /// </summary>
        private static int myOpenVan = -1;
        private static float nextSweep;
        /// <summary>
        /// Set only by Disable and never cleared here; every entry point returns early once it is
        /// set.
        /// </summary>
        private static bool disabled;

        private sealed class Rig
        {
            internal EntitySmartFifthTrailer Van;
            internal Transform Left, Right;
            internal Light Dome;
            /// <summary>
            /// Linear progress from 0 (shut) to OpenDegrees; the easing is applied only when the
            /// rotation is set.
            /// </summary>
            internal float Angle;
            internal int Parts;
            // Hold the doors open until this time.
            internal float HoldUntil;
            // The van's own space, for telling whether the camera stands inside it.
            internal Transform Body;
            /// <summary>
            /// Together with the body these bound the box Update uses to decide whether the camera
            /// is inside: z between front wall and door face, y below the roof.
            /// </summary>
            internal float FrontZ, FaceZ, RoofY;
        }

        private static ConnectionManager Net
        {
            get { return SingletonMonoBehaviour<ConnectionManager>.Instance; }
        }

        private static bool Server
        {
            // False when there is no connection manager at all.
            get { return Net != null && Net.IsServer; }
        }

        internal static void Register(EntitySmartFifthTrailer trailer)
        {
            if (disabled || trailer == null)
            {
                return;
            }
            try
            {
                Rig rig = Build(trailer);
                if (rig == null)
                {
                    return;
                }
                // A second registration for the same id replaces the stored rig.
                rigs[trailer.entityId] = rig;
                // A client joining a game that already has a van asks for its
                // doors, so one that has the storage open opens for us too.
                if (Net != null && !Net.IsServer && Net.IsClient)
                {
                    Net.SendToServer(NetPackageManager
                        .GetPackage<NetPackageSelrefenRoadmasterDoors>()
                        .Setup(NetPackageSelrefenRoadmasterDoors.OpQuery,
                            trailer.entityId, false));
                }
            }
            catch (Exception e)
            {
                // A failure on one van turns off the feature for every van.
                Disable("hanging the van doors", e);
            }
        }

        /// <summary>
        /// Depth-first search that tests the root itself first, returning the first match or null.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChild(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Side is "L" or "R". The door panel and its decals match by exact name; the other parts
        /// match by prefix.
        /// </summary>
        private static bool OnSide(string name, string side)
        {
            if (name == "van_door_" + side
                || name == "van_decal_mono_door_" + side
                || name == "van_decal_plate_door_" + side)
            {
                return true;
            }
            // The reveal strip rides with the right door.
            if (side == "R" && name == "van_door_reveal")
            {
                return true;
            }
            for (int i = 0; i < SidePrefixes.Length; i++)
            {
                if (name.StartsWith(SidePrefixes[i] + side + "_",
                    StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // Where the doors close, in the van's own space: the face of the body.
        private static float FrameFaceZ(Transform body)
        {
            // float.MinValue stands for "no post with a mesh", which Build treats as no van.
            float max = float.MinValue;
            // Only direct children of the body are checked for posts.
            for (int i = 0; i < body.childCount; i++)
            {
                Transform child = body.GetChild(i);
                if (child.name == "van_door_post_L" || child.name == "van_door_post_R")
                {
                    MeshFilter filter = child.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null)
                    {
                        continue;
                    }
                    Bounds bounds = filter.sharedMesh.bounds;
                    // Both ends of the post, not just its middle, which is what
                    // stops short of the face.
                    foreach (float offset in new float[] { -bounds.extents.z, bounds.extents.z })
                    {
                        // Goes from mesh space to world and back into body space, so the post's
                        // own position, rotation and scale are counted.
                        Vector3 end = body.InverseTransformPoint(
                            child.TransformPoint(bounds.center
                                + new Vector3(0f, 0f, offset)));
                        max = Mathf.Max(max, end.z);
                    }
                }
            }
            return max;
        }

        private static Rig Build(EntitySmartFifthTrailer trailer)
        {
            // Prefers the model transform and falls back to the entity's own.
            Transform source = trailer.ModelTransform != null
                ? trailer.ModelTransform : trailer.transform;
            Transform body = FindChild(source, BodyRootName);
            if (body == null || FindChild(body, "van_door_L") == null
                || FindChild(body, "van_door_R") == null)
            {
                return null;
            }
            float faceZ = FrameFaceZ(body);
            if (faceZ == float.MinValue)
            {
                return null;
            }

            Rig rig = new Rig { Van = trailer };
            // The left hinge sits at +HingeX and the right at -HingeX, both 0.01 past the face;
            // each call adds its moved parts to Parts for the log.
            rig.Left = Hinge(body, "L", HingeX, faceZ + 0.01f, ref rig.Parts);
            rig.Right = Hinge(body, "R", -HingeX, faceZ + 0.01f, ref rig.Parts);

            // The dome light: the van has no lamp of its own, so it gets one
            // hung under the roof, midway along, off until the doors come up.
            Transform roof = FindChild(body, "van_roof");
            Transform frontWall = FindChild(body, "van_front_wall");
            // Used when the roof mesh or front wall is absent: roof 3.8 up, front 8 in from the
            // face.
            float roofY = 3.8f;
            float frontZ = faceZ - 8f;
            if (roof != null && roof.GetComponent<MeshFilter>() != null
                && roof.GetComponent<MeshFilter>().sharedMesh != null)
            {
                Bounds roofBounds = roof.GetComponent<MeshFilter>().sharedMesh.bounds;
                // The underside of the roof mesh (centre minus half height), in body space.
                roofY = body.InverseTransformPoint(roof.TransformPoint(
                    roofBounds.center - new Vector3(0f, roofBounds.extents.y, 0f))).y;
            }
            if (frontWall != null)
            {
                // Uses the front wall's pivot, not its mesh bounds.
                frontZ = body.InverseTransformPoint(frontWall.position).z;
            }
            GameObject lightHolder = new GameObject("SelrefenVanDomeLight");
            lightHolder.transform.SetParent(body, false);
            lightHolder.transform.localPosition = new Vector3(
                0f, roofY - 0.35f, (faceZ + frontZ) * 0.5f);
            rig.Dome = lightHolder.AddComponent<Light>();
            rig.Dome.type = LightType.Point;
            // Sixty percent of the body length, held to 4–11: the default 8 m length gives 4.8,
            // and a 20 m body would give 12, clamped to 11.
            rig.Dome.range = Mathf.Clamp(Mathf.Abs(faceZ - frontZ) * 0.6f, 4f, 11f);
            // Starts dark; Update alone sets its brightness and turns it on.
            rig.Dome.intensity = 0f;
            rig.Dome.color = new Color(1.00f, 0.93f, 0.80f);
            rig.Dome.shadows = LightShadows.None;
            rig.Dome.enabled = false;
            rig.Body = body;
            rig.FrontZ = frontZ;
            rig.FaceZ = faceZ;
            rig.RoofY = roofY;

            Debug.Log("[SELREFEN Roadmaster] Van doors hung on trailer " + trailer.entityId
                + ": " + rig.Parts + " parts on two hinges at x " + HingeX.ToString("0.00")
                + ", z " + (faceZ + 0.01f).ToString("0.000") + "; the dome light "
                + rig.Dome.range.ToString("0.0") + " m.");
            return rig;
        }

        private static Transform Hinge(Transform body, string side, float x, float z,
            ref int parts)
        {
            // Only direct children of the body are moved, so nested pieces ride along with their
            // parent.
            Transform hinge = new GameObject("SelrefenVanDoorHinge_" + side).transform;
            hinge.SetParent(body, false);
            hinge.localPosition = new Vector3(x, 0f, z);
            hinge.localRotation = Quaternion.identity;
            // Parts are gathered first and moved afterwards, because reparenting removes them from
            // the body and would shift the indices being walked.
            List<Transform> moving = new List<Transform>();
            for (int i = 0; i < body.childCount; i++)
            {
                Transform child = body.GetChild(i);
                // The new hinge is itself a child of the body and must not be moved under itself.
                if (child != hinge && OnSide(child.name, side))
                {
                    moving.Add(child);
                }
            }
            for (int i = 0; i < moving.Count; i++)
            {
                // Keeping world position means the parts stay where they are visually and only the
                // hinge's later rotation moves them.
                moving[i].SetParent(hinge, true);
            }
            parts += moving.Count;
            return hinge;
        }

        // Called when this player's storage window opens or shuts on a vehicle.
        internal static void LocalStorage(EntityVehicle vehicle, bool open)
        {
            try
            {
                // Vehicles without a rig, such as other vehicles or vans whose build failed, are
                // ignored.
                if (disabled || vehicle == null || !rigs.ContainsKey(vehicle.entityId))
                {
                    return;
                }
                if (open)
                {
                    myOpenVan = vehicle.entityId;
                }
                else if (myOpenVan == vehicle.entityId)
                {
                    myOpenVan = -1;
                }
                World world = GameManager.Instance == null ? null : GameManager.Instance.World;
                EntityPlayerLocal local = world == null ? null : world.GetPrimaryPlayer();
                // The host writes its own player straight into the opener sets with no packet;
                // without a local player nothing is recorded.
                if (Server)
                {
                    if (local != null)
                    {
                        HostSet(vehicle.entityId, local.entityId, open);
                    }
                }
                else if (Net != null)
                {
                    Net.SendToServer(NetPackageManager
                        .GetPackage<NetPackageSelrefenRoadmasterDoors>()
                        .Setup(open ? NetPackageSelrefenRoadmasterDoors.OpOpen
                            : NetPackageSelrefenRoadmasterDoors.OpClose,
                            vehicle.entityId, open));
                }
            }
            catch (Exception e)
            {
                Disable("the van's storage", e);
            }
        }

        private static void HostSet(int vanId, int playerId, bool open)
        {
            // One set per van, created on first use and never removed; opening twice or closing a
            // player who is not in the set changes nothing.
            HashSet<int> set;
            if (!openers.TryGetValue(vanId, out set))
            {
                set = new HashSet<int>();
                openers[vanId] = set;
            }
            bool before = set.Count > 0;
            if (open)
            {
                set.Add(playerId);
            }
            else
            {
                set.Remove(playerId);
            }
            bool after = set.Count > 0;
            // Only a change between no openers and some is sent: a second player opening an
            // already open van sends nothing.
            if (before != after)
            {
                Broadcast(vanId, after);
            }
        }

        private static void Broadcast(int vanId, bool open)
        {
            // In single player there is nobody to tell, but HostSet still updates the sets that
            // IsOpen reads.
            if (Net == null || !Net.IsServer || Net.IsSinglePlayer)
            {
                return;
            }
            // Sent with no target entity, unlike the query answer in Receive, which names the
            // asker.
            Net.SendPackage(NetPackageManager
                .GetPackage<NetPackageSelrefenRoadmasterDoors>()
                .Setup(NetPackageSelrefenRoadmasterDoors.OpState, vanId, open), false);
        }

        internal static void Receive(NetPackageSelrefenRoadmasterDoors p, bool server, int senderId)
        {
            try
            {
                if (disabled)
                {
                    return;
                }
                // The host handles queries, opens and closes, and a client handles only OpState;
                // any other combination is dropped.
                if (server)
                {
                    if (p.Op == NetPackageSelrefenRoadmasterDoors.OpQuery)
                    {
                        HashSet<int> set;
                        // A query about a closed van gets no answer; the client already treats a
                        // van missing from openOnHost as closed.
                        if (openers.TryGetValue(p.VanId, out set) && set.Count > 0
                            && senderId >= 0)
                        {
                            Net.SendPackage(NetPackageManager
                                .GetPackage<NetPackageSelrefenRoadmasterDoors>()
                                .Setup(NetPackageSelrefenRoadmasterDoors.OpState,
                                    p.VanId, true), false, senderId);
                        }
                    }
                    else if (senderId >= 0
                        && (p.Op == NetPackageSelrefenRoadmasterDoors.OpOpen || p.Op == NetPackageSelrefenRoadmasterDoors.OpClose))
                    {
                        // The sender's entity id is the set member, so each player's own open and
                        // close pair up.
                        HostSet(p.VanId, senderId,
                            p.Op == NetPackageSelrefenRoadmasterDoors.OpOpen);
                    }
                }
                else if (p.Op == NetPackageSelrefenRoadmasterDoors.OpState)
                {
                    if (p.Open)
                    {
                        openOnHost.Add(p.VanId);
                    }
                    else
                    {
                        openOnHost.Remove(p.VanId);
                    }
                }
            }
            catch (Exception e)
            {
                Disable("the van doors over the network", e);
            }
        }

        /// <summary>
        /// The local mark wins; otherwise the host reads its opener sets and a client reads the
        /// last OpState it got.
        /// </summary>
        private static bool IsOpen(int vanId)
        {
            if (myOpenVan == vanId)
            {
                return true;
            }
            if (Server)
            {
                HashSet<int> set;
                return openers.TryGetValue(vanId, out set) && set.Count > 0;
            }
            return openOnHost.Contains(vanId);
        }

        internal static void Update()
        {
            if (disabled || rigs.Count == 0)
            {
                return;
            }
            try
            {
                float dt = Time.deltaTime;
                float now = Time.time;
                Camera camera = Camera.main;
                gone.Clear();
                foreach (KeyValuePair<int, Rig> item in rigs)
                {
                    Rig rig = item.Value;
                    // Rigs whose van died or lost a hinge are collected for removal rather than
                    // animated.
                    if (rig.Van == null || rig.Left == null || rig.Right == null
                        || rig.Van.IsDead())
                    {
                        gone.Add(item.Key);
                        continue;
                    }

                    // The doors stay open a little after the storage shuts, so
                    // a quick close and reopen does not swing them all the way.
                    if (IsOpen(item.Key))
                    {
                        // HoldUntil keeps moving forward while open. If the storage shuts at time
                        // 10, the doors stay targeted open until 13 and only then start to close.
                        rig.HoldUntil = now + CloseDelaySeconds;
                    }
                    float target = now < rig.HoldUntil ? OpenDegrees : 0f;
                    // Once at rest, the rotation is not rewritten.
                    if (!Mathf.Approximately(rig.Angle, target))
                    {
                        // Opening and closing use different durations over the same 270 degrees.
                        float rate = OpenDegrees /
                            (target > rig.Angle ? OpenSeconds : CloseSeconds);
                        rig.Angle = Mathf.MoveTowards(rig.Angle, target, rate * dt);
                        // Ease in and out rather than snapping from zero.
                        float t = rig.Angle / OpenDegrees;
                        // Smoothstep of the progress: at a quarter of the way (t = 0.25) this
                        // gives about 42 degrees, and at half (t = 0.5) it gives 135.
                        float eased = t * t * (3f - 2f * t) * OpenDegrees;
                        rig.Left.localRotation = Quaternion.AngleAxis(eased, Vector3.up);
                        // Opposite signs make the two doors swing outward as mirror images.
                        rig.Right.localRotation = Quaternion.AngleAxis(-eased, Vector3.up);
                    }

                    // The dome brightens as the doors come up, and shines fully
                    // whenever the camera is inside the van.
                    if (rig.Dome != null)
                    {
                        // Full brightness a third of the way through the swing (90 degrees); at 45
                        // degrees the strength is 0.5, giving intensity 0.6.
                        float strength = Mathf.Clamp01(rig.Angle / OpenDegrees * 3f);
                        if (camera != null && rig.Body != null)
                        {
                            Vector3 eye = rig.Body.InverseTransformPoint(
                                camera.transform.position);
                            // Within 1.35 either side of centre, above 1.0, no more than 0.3 over
                            // the roof underside, and between the front wall and the door face.
                            if (Mathf.Abs(eye.x) < 1.35f
                                && eye.y > 1.0f && eye.y < rig.RoofY + 0.3f
                                && eye.z > rig.FrontZ && eye.z < rig.FaceZ)
                            {
                                strength = 1f;
                            }
                        }
                        // The lamp is switched off outright once its strength is near zero.
                        rig.Dome.enabled = strength > 0.01f;
                        rig.Dome.intensity = 1.2f * strength;
                    }
                }
                for (int i = 0; i < gone.Count; i++)
                {
                    rigs.Remove(gone[i]);
                }

                // On the host, once a second, forget openers who are no longer
                // players in the world, and close the doors they left open.
                if (Server && openers.Count > 0 && Time.time >= nextSweep)
                {
                    // Fixed to once a second from now, however late this frame ran.
                    nextSweep = Time.time + 1f;
                    World world = GameManager.Instance == null
                        ? null : GameManager.Instance.World;
                    foreach (KeyValuePair<int, HashSet<int>> item in openers)
                    {
                        bool was = item.Value.Count > 0;
                        item.Value.RemoveWhere(delegate(int id)
                        {
                            // With no world every opener is dropped; otherwise any id that is no
                            // longer a player entity goes.
                            return world == null || !(world.GetEntity(id) is EntityPlayer);
                        });
                        // A close is broadcast only when the sweep itself emptied a set that had
                        // openers.
                        if (was && item.Value.Count == 0)
                        {
                            Broadcast(item.Key, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Disable("swinging the van doors", e);
            }
        }

        /// <summary>
        /// The doors and lamps stay where they last were, since Update returns early from now on.
        /// </summary>
        private static void Disable(string what, Exception exception)
        {
            disabled = true;
            Debug.LogWarning("[SELREFEN Roadmaster] Feature off: the van doors (" + what
                + ": " + exception.GetType().Name + ": " + exception.Message + ").");
        }
    }

    [HarmonyPatch(typeof(XUiC_VehicleStorageWindowGroup), "OnOpen")]
    internal static class VanDoorsStorageOpenPatch
    {
        /// <summary>
        /// Runs after the window has opened, marking its vehicle as open.
        /// </summary>
        private static void Postfix(XUiC_VehicleStorageWindowGroup __instance)
        {
            SmartFifthDoors.LocalStorage(__instance.CurrentVehicleEntity, true);
        }
    }

    [HarmonyPatch(typeof(XUiC_VehicleStorageWindowGroup), "OnClose")]
    internal static class VanDoorsStorageClosePatch
    {
        /// <summary>
        /// Runs before OnClose's own code, reading the window's vehicle ahead of it.
        /// </summary>
        private static void Prefix(XUiC_VehicleStorageWindowGroup __instance)
        {
            SmartFifthDoors.LocalStorage(__instance.CurrentVehicleEntity, false);
        }
    }
}
