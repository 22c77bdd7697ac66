/*
 * Gives each tractor and trailer its own copies of its lamp, reverse and gauge-face materials, and
 * drives them, the dashboard needles, two added rear lights and the exhaust stacks from per-tick
 * readings. The Resolve methods bind a rig once and cache the result in trailerLamps or
 * tractorLamps, keyed by entity id. The Apply and Update methods then run each tick and push the
 * Pending values recorded in each set. The second half carries the multiplayer protocol. A client
 * that couples a trailer claims it and simulates it itself, and the host records the claim in
 * clientClaims, relays couple and detach packages, and places claimed trailers from the poses
 * their claimants stream. ReturnToHost gives simulation back to the host.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SelriTo.SmartFifth
{
    internal sealed partial class SmartFifthController : MonoBehaviour
    {
        // Finds this trailer's lamp materials once and gives the trailer its own instances of them. Handles the "BW_DryVan_*" lamp materials.
        TrailerLampSet ResolveTrailerLamps(EntitySmartFifthTrailer trailer)
        {
            // Cached sets are keyed by entity id, so a trailer is walked and its materials copied
            // only once.
            TrailerLampSet hit;
            if (trailerLamps.TryGetValue(trailer.entityId, out hit))
            {
                // The id is cached against a different trailer object, so this returns null rather
                // than rebinding. The stale entry lasts until ApplyTrailerLampLevels sees its
                // Trailer as null and drops it.
                if (hit.Trailer != trailer) { return null; }
                return hit;
            }
            var model = trailer.ModelTransform;
            // Nothing is cached when the model is missing, so a later call tries again.
            if (model == null) { return null; }
            var set = new TrailerLampSet { Trailer = trailer };
            // Inactive renderers are included, so lamp meshes that are currently hidden are
            // rebound too. Only each renderer's first material slot is checked here.
            foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                var shared = renderer.sharedMaterial;
                if (shared == null) { continue; }
                if (shared.name.StartsWith(WhiteMaterialPrefix, StringComparison.Ordinal))
                {
                    // One copy per colour is shared by every matching renderer on this trailer, so
                    // one SetColor lights all of them. Other trailers using the same source
                    // material are left alone. _EMISSION is enabled so the _EmissionColor written
                    // later can show.
                    if (set.White == null)
                    {
                        set.White = new Material(shared);
                        set.White.EnableKeyword("_EMISSION");
                    }
                    renderer.sharedMaterial = set.White;
                }
                else if (shared.name.StartsWith(LampMaterialPrefix, StringComparison.Ordinal))
                {
                    if (set.Red == null)
                    {
                        set.Red = new Material(shared);
                        set.Red.EnableKeyword("_EMISSION");
                    }
                    renderer.sharedMaterial = set.Red;
                }
                else if (shared.name.StartsWith(AmberMaterialPrefix, StringComparison.Ordinal))
                {
                    if (set.Amber == null)
                    {
                        set.Amber = new Material(shared);
                        set.Amber.EnableKeyword("_EMISSION");
                    }
                    renderer.sharedMaterial = set.Amber;
                }
            }
            // The rear lights sit between the trailer's lens pairs.
            CreateRearLights(model, set, "van_lamplens_L_0", "van_lamplens_R_0", "van_lamplens_L_2", "van_lamplens_R_2");
            // The set is cached only after all renderers are swapped and the rear lights are
            // placed.
            trailerLamps[trailer.entityId] = set;
            Debug.Log("[SELREFEN Roadmaster] Trailer lamps bound for entity " + trailer.entityId + ": red=" + (set.Red != null) + " amber=" + (set.Amber != null) + " white=" + (set.White != null));
            return set;
        }

        // ---- Analog gauges. Each ri_needle_* child is turned from its rest rotation by its reading times its sweep, slewed at a fixed rate each tick.

        /// <summary>Collects the gauge needle arbors and records their rest rotations.</summary>
        static void BindNeedles(EntitySmartFifthTractor tractor, TrailerLampSet set)
        {
            // The three arrays are indexed in parallel with NeedleNames. The order of NeedleNames
            // must match the readings built in UpdateNeedles and the angles in NeedleSweep.
            set.Needles = new Transform[NeedleNames.Length];
            set.NeedleRest = new Quaternion[NeedleNames.Length];
            set.NeedleShown = new float[NeedleNames.Length];
            // All transforms, inactive ones included, are searched once for each name, and the
            // first match wins. A name with no match leaves a null slot, which UpdateNeedles
            // skips.
            var all = tractor.GetComponentsInChildren<Transform>(true);
            int bound = 0;
            for (int n = 0; n < NeedleNames.Length; n++)
            {
                var want = "ri_needle_" + NeedleNames[n];
                for (int c = 0; c < all.Length; c++)
                {
                    if (all[c].name == want)
                    {
                        set.Needles[n] = all[c];
                        set.NeedleRest[n] = all[c].localRotation;
                        bound++;
                        break;
                    }
                }
            }
            // The tractor root is used when the model transform isn't set yet.
            var modelTransform = tractor.ModelTransform != null ? tractor.ModelTransform : tractor.transform;
            // Diagnostic: where the speedo needle tip points at rest.
            var tipDiag = "none";
            // Slot 0 is the speedo, going by the reading order in UpdateNeedles. The log gives the
            // dot products of its rest 'up' with straight down and with the driver's left. The
            // expected values show in the message itself.
            if (set.Needles[0] != null)
            {
                var tip = set.Needles[0].up;
                tipDiag = "speedo rest tip: down " + Vector3.Dot(tip, -Vector3.up).ToString("F2") +
                    " driver-left " + Vector3.Dot(tip, -modelTransform.right).ToString("F2") + " (expect ~0.71 / ~0.71)";
            }
            // The gauge-face status reads set.Gauge, which ResolveTractorLamps fills before it
            // calls this method.
            Debug.Log("[SELREFEN Roadmaster] Gauges bound for tractor " + tractor.entityId + ": " + bound + "/" + NeedleNames.Length +
                " needles, face material " + (set.Gauge != null ? "instanced" : "MISSING") + "; " + tipDiag);
        }

        /// <summary>Slews the needles toward this tick's readings: speedo, tach, fuel, air pressure, oil, coolant, volts and turbo. Each needle turns about the cab's forward axis in its parent's space.</summary>
        static void UpdateNeedles(EntitySmartFifthTractor tractor, TrailerLampSet set, bool braking)
        {
            // Nothing moves before BindNeedles has run or while the tractor has no vehicle.
            if (set.Needles == null || tractor.vehicle == null) { return; }
            var v = tractor.vehicle;
            float dt = Time.deltaTime;
            float speed = Mathf.Abs(v.CurrentForwardVelocity);
            // Converts metres per second to mph. For example, 20 m/s gives about 44.7 mph, and
            // with SpeedoMaxMph at 100 the speedo target is about 0.45.
            float mph = speed * 2.23694f;
            bool running = tractor.IsEngineRunning;
            float throttle = Mathf.Clamp01(Mathf.Abs(v.CurrentMotorTorquePercent));
            // For example, running at half throttle and 7.5 m/s gives 700 + 550 + 250 = 1500 rpm.
            // The most this formula can reach is 700 + 1100 + 500 = 2300. With the engine off, the
            // tach target is 0.
            float rpm = running ? 700f + 1100f * throttle + 500f * Mathf.Clamp01(speed / 15f) : 0f;
            // Braking draws the air down, otherwise it builds to running pressure; with the engine off it bleeds away.
            float airTarget = running ? (braking ? 0.66f : 0.82f) : Mathf.Max(0f, set.AirShown - 0.02f * dt);
            // Braking moves the air at 0.25 per second, down toward 0.66. Otherwise it moves at
            // 0.06 per second.
            set.AirShown = Mathf.MoveTowards(set.AirShown, airTarget, (braking ? 0.25f : 0.06f) * dt);
            // Coolant climbs slowly to its normal point while running and cools when off.
            set.TempShown = Mathf.MoveTowards(set.TempShown, running ? 0.72f : 0.18f, (running ? 0.006f : 0.002f) * dt);
            // Each target is a fraction from 0 to 1 of its needle's sweep. The array is built
            // fresh every call, in the same order as NeedleNames.
            float[] target = new float[] {
                Mathf.Clamp01(mph / SpeedoMaxMph),              // speedo, 100 mph full sweep
                Mathf.Clamp01(rpm / TachMaxRpm),                // tach, 2,500 rpm redline
                Mathf.Clamp01(v.GetFuelPercent()),              // fuel
                set.AirShown,                                   // air pressure
                running ? 0.48f + 0.15f * throttle : 0f,        // oil
                set.TempShown,                                  // coolant
                running ? 0.86f : 0.74f,                        // volts
                running ? Mathf.Clamp01(throttle * 0.75f * Mathf.Clamp01(speed / 6f)) : 0f, // turbo
            };
            for (int n = 0; n < set.Needles.Length; n++)
            {
                var arbor = set.Needles[n];
                if (arbor == null) { continue; }
                // NeedleSlew is a rate per second, so a needle never jumps straight to a new
                // reading. A sudden reading moves the needle at most NeedleSlew·dt each tick.
                set.NeedleShown[n] = Mathf.MoveTowards(set.NeedleShown[n], target[n], NeedleSlew * dt);
                var modelTransform = tractor.ModelTransform != null ? tractor.ModelTransform : tractor.transform;
                // The cab's forward axis is turned into the arbor parent's local space. Combined
                // with the rest rotation, this turns the needle about that axis, whatever the
                // arbor's own local axes are.
                var fwd = arbor.parent != null ? arbor.parent.InverseTransformDirection(modelTransform.forward) : Vector3.forward;
                // The angle is the shown fraction times the needle's sweep in degrees. For
                // example, 0.5 of a 240° sweep turns the needle 120° from rest.
                arbor.localRotation = Quaternion.AngleAxis(set.NeedleShown[n] * NeedleSweep[n], fwd) * set.NeedleRest[n];
            }
        }

        // Finds this tractor's lamp, reverse and gauge materials, its needles, rear lights and exhaust stacks, once. Handles the "BW_Road_*" materials.
        TrailerLampSet ResolveTractorLamps(EntitySmartFifthTractor tractor)
        {
            if (tractor == null) { return null; }
            TrailerLampSet hit;
            // A cached set is reused only when it belongs to this same tractor object. If not, the
            // tractor is bound again and its entry is overwritten.
            if (tractorLamps.TryGetValue(tractor.entityId, out hit) && hit.Tractor == tractor) { return hit; }
            var set = new TrailerLampSet { Tractor = tractor };
            // This walks every Renderer type and every material slot, so multi-material meshes and
            // non-mesh renderers are covered. The trailer path checks only one slot on each
            // MeshRenderer.
            var renderers = tractor.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var mats = renderers[i].sharedMaterials;
                for (int s = 0; s < mats.Length; s++)
                {
                    var shared = mats[s];
                    if (shared == null) { continue; }
                    // "BW_Road_LampReverse" is checked first because "BW_Road_Lamp" is a prefix of it.
                    if (shared.name.StartsWith(TractorReversePrefix, StringComparison.Ordinal))
                    {
                        // Each colour is copied once per tractor and written into each slot that
                        // uses it, so one SetColor in ApplyLampLevels lights all of them.
                        if (set.Reverse == null) { set.Reverse = new Material(shared); set.Reverse.EnableKeyword("_EMISSION"); }
                        ReplaceSharedMaterial(renderers[i], s, set.Reverse);
                    }
                    else if (shared.name.StartsWith(TractorWhitePrefix, StringComparison.Ordinal))
                    {
                        if (set.White == null) { set.White = new Material(shared); set.White.EnableKeyword("_EMISSION"); }
                        ReplaceSharedMaterial(renderers[i], s, set.White);
                    }
                    else if (shared.name.StartsWith(TractorRedPrefix, StringComparison.Ordinal))
                    {
                        if (set.Red == null) { set.Red = new Material(shared); set.Red.EnableKeyword("_EMISSION"); }
                        ReplaceSharedMaterial(renderers[i], s, set.Red);
                    }
                    else if (shared.name.StartsWith(TractorAmberPrefix, StringComparison.Ordinal))
                    {
                        if (set.Amber == null) { set.Amber = new Material(shared); set.Amber.EnableKeyword("_EMISSION"); }
                        ReplaceSharedMaterial(renderers[i], s, set.Amber);
                    }
                    // The gauge face material, instanced once; the needles bind below.
                    else if (shared.name.StartsWith(GaugeMaterialPrefix, StringComparison.Ordinal))
                    {
                        if (set.Gauge == null) { set.Gauge = new Material(shared); set.Gauge.EnableKeyword("_EMISSION"); }
                        ReplaceSharedMaterial(renderers[i], s, set.Gauge);
                    }
                }
            }
            // This runs after the renderer loop, so BindNeedles' log can report whether the gauge
            // face was found.
            BindNeedles(tractor, set);
            // The tail-lens names differ from the trailer's. If any of the four is missing, the
            // tractor gets no rear lights.
            CreateRearLights(tractor.ModelTransform != null ? tractor.ModelTransform : tractor.transform, set, "rm_taillens_L_0", "rm_taillens_R_0", "rm_taillens_L_2", "rm_taillens_R_2");
            // The exhaust stacks are the particle systems named "SmartFifthExhaust*".
            var exhaust = new List<ParticleSystem>();
            foreach (var particle in tractor.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particle.name.StartsWith("SmartFifthExhaust", StringComparison.Ordinal)) { exhaust.Add(particle); }
            }
            // An empty array, not null, is stored when no stack matches, so the log's Length is
            // safe. UpdateExhaust returns early when the array is empty.
            set.Exhaust = exhaust.ToArray();
            tractorLamps[tractor.entityId] = set;
            Debug.Log("[SELREFEN Roadmaster] Tractor lamps bound for entity " + tractor.entityId + ": red=" + (set.Red != null) + " amber=" + (set.Amber != null) + " white=" + (set.White != null) + " reverse=" + (set.Reverse != null) + " rearLights=" + (set.RedGlow != null && set.ReverseFlood != null) + " exhaust=" + set.Exhaust.Length);
            return set;
        }

        /// <summary>Adds a red taillight glow and a white reverse flood light to a rig, each centred between a pair of lenses and set back behind them.</summary>
        static void CreateRearLights(Transform model, TrailerLampSet set, string redLeft, string redRight, string whiteLeft, string whiteRight)
        {
            // No lights are created without a model, and the set's RedGlow and ReverseFlood stay
            // null, which the Apply methods skip.
            if (model == null) { return; }
            var rl = FindDescendant(model, redLeft);
            var rr = FindDescendant(model, redRight);
            var wl = FindDescendant(model, whiteLeft);
            var wr = FindDescendant(model, whiteRight);
            // All four lenses must be found. Otherwise neither light is created.
            if (rl == null || rr == null || wl == null || wr == null) { return; }
            var rear = -model.forward;
            var red = new GameObject("SmartFifthRearGlow");
            // Parenting first lets the light follow the rig. The world position set next places it
            // in the model's current pose.
            red.transform.SetParent(model, false);
            // The glow sits midway between the two red lenses, 0.3 units behind them along the
            // model's rear.
            red.transform.position = (rl.position + rr.position) * 0.5f + rear * 0.3f;
            var redLight = red.AddComponent<Light>();
            redLight.type = LightType.Point;
            redLight.range = 3.2f;
            // The glow starts dark and disabled. ApplyRearLights turns it on and sets its
            // brightness.
            redLight.intensity = 0f;
            redLight.color = new Color(0.9f, 0.12f, 0.1f);
            redLight.shadows = LightShadows.None;
            redLight.enabled = false;
            set.RedGlow = redLight;
            var flood = new GameObject("SmartFifthReverseFlood");
            flood.transform.SetParent(model, false);
            flood.transform.position = (wl.position + wr.position) * 0.5f + rear * 0.25f;
            // The flood aims back and down. The direction (0.85 back, 0.5 down) lies about 30°
            // below the horizontal, which lights the ground behind the rig.
            flood.transform.rotation = Quaternion.LookRotation((rear * 0.85f - model.up * 0.5f).normalized, model.up);
            var floodLight = flood.AddComponent<Light>();
            floodLight.type = LightType.Spot;
            floodLight.range = 10f;
            floodLight.spotAngle = 80f;
            floodLight.intensity = 2.2f;
            floodLight.color = new Color(0.95f, 0.96f, 1f);
            floodLight.shadows = LightShadows.None;
            // The flood stays off until PendingReversing switches it on.
            floodLight.enabled = false;
            set.ReverseFlood = floodLight;
        }

        /// <summary>Switches the rear lights from the recorded per-tick state: the red glow brighter when braking, the flood while reversing.</summary>
        static void ApplyRearLights(Dictionary<int, TrailerLampSet> sets)
        {
            foreach (var pair in sets)
            {
                var set = pair.Value;
                if (set.RedGlow != null)
                {
                    // The glow is lit whenever the red lamp level is above zero, at 2.2 while
                    // braking and 1.1 otherwise. When it is off, its intensity is left as it was.
                    bool on = set.PendingRed > 0f;
                    set.RedGlow.enabled = on;
                    if (on) { set.RedGlow.intensity = set.PendingBraking ? 2.2f : 1.1f; }
                }
                if (set.ReverseFlood != null) { set.ReverseFlood.enabled = set.PendingReversing; }
            }
        }

        /// <summary>Starts the stacks and sets their emission rate and colour from the throttle: light at idle, heavier and darker under load.</summary>
        static void UpdateExhaust(EntitySmartFifthTractor tractor, TrailerLampSet cab)
        {
            if (cab.Exhaust == null || cab.Exhaust.Length == 0) { return; }
            // A driver in the seat counts as running even with the engine off.
            bool running = tractor.IsEngineRunning || tractor.HasDriver;
            // Load comes from the forward input, not the vehicle's torque. Both reverse and
            // forward input raise it.
            float load = tractor.movementInput == null ? 0f : Mathf.Abs(tractor.movementInput.moveForward);
            // For example, a load of 0.5 gives 7 + 15 = 22 particles per second, and full input
            // gives 37. When not running the rate is 0, so playing systems only stop emitting.
            float rate = running ? 7f + 30f * load : 0f;
            // Color.Lerp clamps the load to 0..1, so the colour never passes ExhaustLoadColor.
            var colour = Color.Lerp(ExhaustIdleColor, ExhaustLoadColor, load);
            for (int n = 0; n < cab.Exhaust.Length; n++)
            {
                var fx = cab.Exhaust[n];
                if (fx == null) { continue; }
                // The emission and main modules are handles onto the particle system, so the
                // values set on them apply directly.
                var emission = fx.emission;
                emission.rateOverTime = rate;
                var main = fx.main;
                main.startColor = colour;
                // This only ever starts a system. Stopping is left to the zero emission rate.
                if (running && !fx.isPlaying) { fx.Play(); }
            }
        }

        /// <summary>Swaps one renderer slot to this cab's own material instance.</summary>
        static void ReplaceSharedMaterial(Renderer renderer, int slot, Material instance)
        {
            // sharedMaterials returns an array that must be assigned back for the swap to take
            // effect.
            var mats = renderer.sharedMaterials;
            // A bad slot, or a slot that already holds this instance, is left untouched, so
            // rebinding doesn't reassign materials.
            if (slot < 0 || slot >= mats.Length || mats[slot] == instance) { return; }
            mats[slot] = instance;
            renderer.sharedMaterials = mats;
        }

        /// <summary>Pushes each set's pending lamp levels onto its materials where they changed since the last tick.</summary>
        static void ApplyLampLevels(Dictionary<int, TrailerLampSet> sets)
        {
            foreach (var pair in sets)
            {
                var set = pair.Value;
                // A colour is written only when its level changed since the last write. For
                // example, PendingRed 0.5 after 0 sets LampRedEmissive·0.5 once, and later ticks
                // at 0.5 write nothing.
                if (set.Red != null && set.PendingRed != set.LastRed)
                {
                    set.LastRed = set.PendingRed;
                    set.Red.SetColor("_EmissionColor", LampRedEmissive * set.PendingRed);
                }
                if (set.Amber != null && set.PendingAmber != set.LastAmber)
                {
                    set.LastAmber = set.PendingAmber;
                    set.Amber.SetColor("_EmissionColor", LampAmberEmissive * set.PendingAmber);
                }
                if (set.White != null && set.PendingWhite != set.LastWhite)
                {
                    set.LastWhite = set.PendingWhite;
                    set.White.SetColor("_EmissionColor", LampWhiteEmissive * set.PendingWhite);
                }
                if (set.Reverse != null && set.PendingReverse != set.LastReverse)
                {
                    set.LastReverse = set.PendingReverse;
                    // The reverse lamp uses the white emissive colour, scaled by its own level.
                    set.Reverse.SetColor("_EmissionColor", LampWhiteEmissive * set.PendingReverse);
                }
                if (set.Gauge != null && set.PendingGauge != set.LastGauge)
                {
                    set.LastGauge = set.PendingGauge;
                    set.Gauge.SetColor("_EmissionColor", GaugeGlowEmissive * set.PendingGauge);
                }
            }
        }

        /// <summary>
        /// Pushes trailer lamp levels the same way as ApplyLampLevels, but only for red, amber and
        /// white. It also drops the sets whose trailer has been destroyed.
        /// </summary>
        void ApplyTrailerLampLevels()
        {
            // Sets whose trailer is gone are removed and their material instances destroyed.
            trailerLampRemovals.Clear();
            // Ids are collected first and removed after the loop, because a dictionary can't be
            // changed while it is enumerated.
            foreach (var pair in trailerLamps)
            {
                var set = pair.Value;
                if (set.Trailer == null) { trailerLampRemovals.Add(pair.Key); continue; }
                if (set.Red != null && set.PendingRed != set.LastRed)
                {
                    set.LastRed = set.PendingRed;
                    set.Red.SetColor("_EmissionColor", LampRedEmissive * set.PendingRed);
                }
                if (set.Amber != null && set.PendingAmber != set.LastAmber)
                {
                    set.LastAmber = set.PendingAmber;
                    set.Amber.SetColor("_EmissionColor", LampAmberEmissive * set.PendingAmber);
                }
                if (set.White != null && set.PendingWhite != set.LastWhite)
                {
                    set.LastWhite = set.PendingWhite;
                    set.White.SetColor("_EmissionColor", LampWhiteEmissive * set.PendingWhite);
                }
            }
            for (int i = 0; i < trailerLampRemovals.Count; i++)
            {
                int id = trailerLampRemovals[i];
                TrailerLampSet set;
                if (trailerLamps.TryGetValue(id, out set))
                {
                    // The material copies made in ResolveTrailerLamps are destroyed here along
                    // with their set.
                    if (set.Red != null) { Destroy(set.Red); }
                    if (set.Amber != null) { Destroy(set.Amber); }
                    if (set.White != null) { Destroy(set.White); }
                }
                trailerLamps.Remove(id);
            }
        }

        /// <summary>
        /// Op codes carried in rig packages. Clients send claim and reclaim to the host. Couple and
        /// detach go from a client to the host and are relayed to the other clients.
        /// </summary>
        const byte ClaimOp = 1, CoupleOp = 2, DetachOp = 3, ReclaimOp = 4;

        static ConnectionManager Net { get { return SingletonMonoBehaviour<ConnectionManager>.Instance; } }
        /// <summary>
        /// With no connection manager this machine counts as host, so single-player code takes the
        /// host paths.
        /// </summary>
        static bool IsHost { get { return Net == null || Net.IsServer; } }

        /// <summary>True for a trailer this machine claimed from the host and simulates itself.</summary>
        internal static bool IsLocallyClaimed(Entity entity)
        {
            var controller = instance;
            // localClaims (trailer id to tractor id) is filled only on clients, so on the host
            // this is false. The Count check skips the lookup while nothing is claimed.
            return controller != null && controller.localClaims.Count > 0 && entity is EntitySmartFifthTrailer &&
                   controller.localClaims.ContainsKey(entity.entityId);
        }

        static void SendToHost(byte op, int tractorId, int trailerId, string guid)
        {
            // The host never sends to itself.
            if (IsHost) { return; }
            Net.SendToServer(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterRig>().Setup(op, tractorId, trailerId, guid), false);
        }

        static void BroadcastFromHost(byte op, int tractorId, int trailerId, string guid, int exceptPlayerEntityId)
        {
            if (!IsHost || Net == null) { return; }
            // The package goes out to the clients, skipping exceptPlayerEntityId, so the player
            // who sent the change doesn't get it back.
            Net.SendPackage(NetPackageManager.GetPackage<NetPackageSelrefenRoadmasterRig>().Setup(op, tractorId, trailerId, guid), false, -1, exceptPlayerEntityId);
        }

        /// <summary>A client coupling a trailer simulates it itself; the first time, it tells the host it has claimed it.</summary>
        void ClaimLocally(EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer)
        {
            // Only clients claim, and only with both entities present.
            if (IsHost || tractor == null || trailer == null) { return; }
            // Freshness is read before the map is written. Coupling an already claimed trailer to
            // another tractor updates the map but sends no new claim.
            bool fresh = !localClaims.ContainsKey(trailer.entityId);
            localClaims[trailer.entityId] = tractor.entityId;
            // Marking the trailer as not remote makes this client simulate it.
            trailer.isEntityRemote = false;
            if (fresh)
            {
                SendToHost(ClaimOp, tractor.entityId, trailer.entityId, trailer.SmartFifthPairGuid);
                Debug.Log("[SELREFEN Roadmaster] MP: claimed trailer " + trailer.entityId + " for tractor " + tractor.entityId + "; this machine simulates it and streams its pose to the host.");
            }
        }

        /// <summary>Single dispatch for inbound rig packages: resolves both entities and hands the package to the host or client side.</summary>
        internal static void ReceiveRigPackage(NetPackageSelrefenRoadmasterRig p, bool host, int senderEntityId)
        {
            var controller = instance;
            var world = GameManager.Instance == null ? null : GameManager.Instance.World;
            if (controller == null || world == null) { return; }
            // Both ids must resolve to the expected types on this machine. Otherwise the package
            // is dropped without a log.
            var tractor = world.GetEntity(p.TractorId) as EntitySmartFifthTractor;
            var trailer = world.GetEntity(p.TrailerId) as EntitySmartFifthTrailer;
            if (tractor == null || trailer == null) { return; }
            if (host) { controller.HostReceive(p, tractor, trailer, senderEntityId); }
            else { controller.ClientReceive(p, tractor, trailer); }
        }

        void HostReceive(NetPackageSelrefenRoadmasterRig p, EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer, int senderEntityId)
        {
            switch (p.Op)
            {
            case ClaimOp:
                // The claim is refused only when the trailer is paired with a different tractor.
                // An unpaired trailer, or one paired with this tractor, is accepted.
                if (trailer.HasSmartFifthPair && trailer.SmartFifthPairedEntityId != tractor.entityId)
                {
                    Debug.LogWarning("[SELREFEN Roadmaster] MP: claim refused, trailer " + trailer.entityId + " is paired elsewhere.");
                    return;
                }
                // clientClaims maps trailer to tractor. ReceivePose accepts a pose only when the
                // sending tractor matches this map.
                clientClaims[trailer.entityId] = tractor.entityId;
                // The host stops simulating the trailer and takes its position from the claimant.
                trailer.isEntityRemote = true;
                Debug.Log("[SELREFEN Roadmaster] MP: player " + senderEntityId + " claimed trailer " + trailer.entityId + " for tractor " + tractor.entityId + ".");
                break;
            case CoupleOp:
                // Couple records the claim without the pairing check used by Claim. It pairs both
                // sides and relays the pairing to the other clients.
                clientClaims[trailer.entityId] = tractor.entityId;
                trailer.isEntityRemote = true;
                tractor.SetSmartFifthPair(p.PairGuid, trailer.entityId);
                trailer.SetSmartFifthPair(p.PairGuid, tractor.entityId);
                BroadcastFromHost(CoupleOp, tractor.entityId, trailer.entityId, p.PairGuid, senderEntityId);
                Debug.Log("[SELREFEN Roadmaster] MP: player " + senderEntityId + " coupled tractor " + tractor.entityId + " to trailer " + trailer.entityId + " (pair " + p.PairGuid + "); recorded and relayed.");
                break;
            case DetachOp:
                // The pairing is released first, then the host takes the trailer back, then the
                // other clients are told.
                ReleasePair(tractor, trailer, "released by player " + senderEntityId);
                ReturnToHost(trailer);
                BroadcastFromHost(DetachOp, tractor.entityId, trailer.entityId, p.PairGuid, senderEntityId);
                break;
            case ReclaimOp:
                // Reclaim only hands simulation back. The pairing, if any, stays.
                ReturnToHost(trailer);
                break;
            }
        }

        void ClientReceive(NetPackageSelrefenRoadmasterRig p, EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer)
        {
            // Clients act only on couple and detach, and change only pairing state, not
            // localClaims.
            if (p.Op == CoupleOp)
            {
                tractor.SetSmartFifthPair(p.PairGuid, trailer.entityId);
                trailer.SetSmartFifthPair(p.PairGuid, tractor.entityId);
                Debug.Log("[SELREFEN Roadmaster] MP: the host reports tractor " + tractor.entityId + " coupled to trailer " + trailer.entityId + ".");
            }
            else if (p.Op == DetachOp)
            {
                ReleasePair(tractor, trailer, "released on another machine");
            }
        }

        /// <summary>Ends a pairing: detaches the live rig if there is one, otherwise clears both sides' pairing and coupled visuals.</summary>
        void ReleasePair(EntitySmartFifthTractor tractor, EntitySmartFifthTrailer trailer, string reason)
        {
            CoupledRig rig;
            // When a live rig exists for the tractor, Detach handles the release and this returns.
            // Otherwise both pairings and the coupled visuals are cleared here.
            if (rigs.TryGetValue(tractor.entityId, out rig)) { Detach(rig, true, reason); return; }
            tractor.ClearSmartFifthPair();
            trailer.ClearSmartFifthPair();
            SetVisualState(tractor, trailer, false);
        }

        /// <summary>Ends a client's claim on a trailer: the host simulates it again, its body woken and at rest.</summary>
        void ReturnToHost(EntitySmartFifthTrailer trailer)
        {
            // Does nothing for a trailer no client has claimed, so a repeated reclaim or detach is
            // harmless.
            if (!clientClaims.Remove(trailer.entityId)) { return; }
            trailer.isEntityRemote = false;
            if (trailer.vehicleRB != null)
            {
                // Physics is resumed with zero velocity, so the trailer starts at rest rather than
                // keeping motion left from the streamed poses.
                trailer.RBActive = true;
                trailer.vehicleRB.isKinematic = false;
                trailer.vehicleRB.velocity = Vector3.zero;
                trailer.vehicleRB.angularVelocity = Vector3.zero;
                trailer.vehicleRB.WakeUp();
            }
            Debug.Log("[SELREFEN Roadmaster] MP: trailer " + trailer.entityId + " is the host's again" + (trailer.HasSmartFifthPair ? " (still coupled; the host holds the joint)." : "."));
        }

        /// <summary>Places a client-simulated trailer from the pose its claimant streamed, if the claim matches the sending tractor.</summary>
        internal static void ReceivePose(NetPackageSelrefenRoadmasterPose p)
        {
            var controller = instance;
            var world = GameManager.Instance == null ? null : GameManager.Instance.World;
            int claimedTractor;
            // A pose is ignored unless the trailer is claimed on this host by the same tractor the
            // package names. This keeps any other sender from moving it.
            if (controller == null || world == null || !controller.clientClaims.TryGetValue(p.TrailerId, out claimedTractor) || claimedTractor != p.TractorId) { return; }
            var e = world.GetEntity(p.TrailerId);
            if (e == null) { return; }
            // serverPos is set to the encoded pose, then the entity is placed by whichever network
            // setter matches its rotation mode.
            e.serverPos = NetEntityDistributionEntry.EncodePos(p.Pos);
            if (e.IsQRotationUsed()) { e.SetPosAndQRotFromNetwork(p.Pos, p.Rot, 3); }
            else { e.SetPosAndRotFromNetwork(p.Pos, p.Rot.eulerAngles, 3); }
        }
    }
}
